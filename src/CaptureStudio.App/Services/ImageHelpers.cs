using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;

namespace CaptureStudio.App.Services;

/// <summary>Moves captured pixels into Avalonia bitmaps, and loads thumbnails off the UI thread.</summary>
public static class ImageHelpers
{
    /// <summary>The pixels as a bitmap to show; they are copied, so the image can be dropped afterwards.</summary>
    public static Bitmap ToBitmap(this CapturedImage image)
    {
        var pin = GCHandle.Alloc(image.Pixels, GCHandleType.Pinned);
        try
        {
            // Premultiplied, as the renderer that draws the annotations writes them.
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, pin.AddrOfPinnedObject(),
                new PixelSize(image.Width, image.Height), new Vector(96, 96), image.Stride);
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// The part of <paramref name="image"/> in the rectangle, clipped to the image: a rectangle
    /// scaled from another pixel grid can overrun it by a rounding pixel.
    /// </summary>
    public static CapturedImage Crop(CapturedImage image, int x, int y, int width, int height) =>
        AnnotationRenderer.Crop(image, new CaptureStudio.Core.Capture.PixelRect(x, y, width, height));

    /// <summary>The picture scaled to <paramref name="width"/>, or null when there is none to show.</summary>
    public static async Task<Bitmap?> LoadThumbnailAsync(string? path, int width)
    {
        if (path is null || !File.Exists(path)) return null;
        try
        {
            return await Task.Run(() =>
            {
                using var stream = File.OpenRead(path);
                return Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.MediumQuality);
            });
        }
        catch (Exception)
        {
            // An unreadable or half-written picture only leaves its card without a thumbnail.
            return null;
        }
    }
}
