using CaptureStudio.Core.Capture;
using SkiaSharp;

namespace CaptureStudio.Imaging;

/// <summary>
/// Image files and thumbnails through SkiaSharp. Holds no state, so the one registered instance
/// can be used from several threads at once.
/// </summary>
public sealed class SkiaImageEncoder : IImageEncoder
{
    public void Encode(CapturedImage image, ImageFormat format, int quality, Stream output)
    {
        var encoding = format switch
        {
            ImageFormat.Jpg => SKEncodedImageFormat.Jpeg,
            ImageFormat.Webp => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png
        };
        using var picture = AnnotationRenderer.ToSkImage(image);
        // Skia's PNG encoder ignores the quality, as the interface allows.
        using var data = picture.Encode(encoding, Math.Clamp(quality, 0, 100))
            ?? throw new InvalidOperationException($"The image could not be encoded as {format}.");
        data.SaveTo(output);
    }

    public CapturedImage CreateThumbnail(CapturedImage image, int maxWidth)
    {
        // Never wider than the source, so a small image is copied at its own size, not enlarged.
        var width = Math.Min(maxWidth, image.Width);
        var height = Math.Max(1, (int)Math.Round(image.Height * (double)width / image.Width));
        using var picture = AnnotationRenderer.ToSkImage(image);
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var pixels = bitmap.PeekPixels())
        {
            picture.ScalePixels(pixels, SKFilterQuality.High);
        }
        return AnnotationRenderer.ToCapturedImage(bitmap);
    }

    /// <summary>
    /// Reads any image Skia can decode (PNG, JPEG, WebP, BMP, …) into tightly packed, opaque BGRA.
    /// Throws on data that is not an image; callers show the message.
    /// </summary>
    public static CapturedImage Decode(byte[] data)
    {
        using var decoded = SKImage.FromEncodedData(data)
            ?? throw new InvalidDataException("The file is not an image in a format that can be read.");
        using var bitmap = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            // Reading back as opaque keeps any alpha byte as it is, so transparency is flattened
            // here: onto white, as an image viewer shows it.
            canvas.Clear(SKColors.White);
            canvas.DrawImage(decoded, 0, 0);
        }
        return AnnotationRenderer.ToCapturedImage(bitmap);
    }
}
