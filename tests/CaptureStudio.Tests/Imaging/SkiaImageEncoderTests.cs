using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using SkiaSharp;
using Xunit;

namespace CaptureStudio.Tests.Imaging;

public sealed class SkiaImageEncoderTests
{
    /// <summary>
    /// Red rises 4 per column, green 8 per row, blue fixed at 0x40.
    /// </summary>
    private static readonly CapturedImage Gradient = Pixels.Make(64, 32, (x, y) => (uint)(x * 4 << 16 | y * 8 << 8 | 0x40));

    private static byte[] Encode(CapturedImage image, ImageFormat format, int quality)
    {
        using var stream = new MemoryStream();
        new SkiaImageEncoder().Encode(image, format, quality: quality, stream);
        return stream.ToArray();
    }

    [Fact]
    public void PngRoundTripsExactlyAndJpegClosely()
    {
        var png = SkiaImageEncoder.Decode(Encode(Gradient, ImageFormat.Png, 100));
        // PNG is lossless, so the bytes match exactly.
        Assert.Equal(Gradient.Pixels, png.Pixels);

        var jpeg = SkiaImageEncoder.Decode(Encode(Gradient, ImageFormat.Jpg, 95));
        Assert.Equal((64, 32), (jpeg.Width, jpeg.Height));
        // JPEG is lossy: one pixel within 12 per channel.
        Assert.True(Pixels.Near(Pixels.At(Gradient, 40, 20), Pixels.At(jpeg, 40, 20), 12));
        Assert.True(Encode(Gradient, ImageFormat.Jpg, 10).Length < Encode(Gradient, ImageFormat.Jpg, 95).Length);
    }

    [Fact]
    public void DecodeGivesOpaquePixelsAndRefusesNonImages()
    {
        // Premultiplied BGRA, blue at alpha 128, so the PNG carries transparency.
        using var clear = new SKBitmap(new SKImageInfo(4, 4, SKColorType.Bgra8888, SKAlphaType.Premul));
        clear.Erase(new SKColor(0, 0, 255, 128));
        var image = SkiaImageEncoder.Decode(clear.Encode(SKEncodedImageFormat.Png, 100).ToArray());

        // Every decoded pixel has alpha 255.
        Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(0xFF, image.Pixels[i * 4 + 3]));
        Assert.Throws<InvalidDataException>(() => SkiaImageEncoder.Decode("not an image"u8.ToArray()));
    }

    /// <summary>
    /// 400×300 fitted to 100 wide keeps 4:3, giving 75; 80×60 is narrower than 320 and stays as is.
    /// </summary>
    [Theory]
    [InlineData(400, 300, 100, 100, 75)]
    [InlineData(80, 60, 320, 80, 60)]
    public void ThumbnailFitsTheWidthWithoutUpscaling(int width, int height, int maxWidth, int expectedWidth, int expectedHeight)
    {
        var thumb = new SkiaImageEncoder().CreateThumbnail(Pixels.Make(width, height, (_, _) => 0xFF336699), maxWidth: maxWidth);

        Assert.Equal((expectedWidth, expectedHeight), (thumb.Width, thumb.Height));
        Assert.True(Pixels.Near(0xFF336699, Pixels.At(thumb, thumb.Width / 2, thumb.Height / 2), 1));
    }
}
