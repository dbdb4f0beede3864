using CaptureStudio.Core.Capture;

namespace CaptureStudio.Tests.Imaging;

/// <summary>Test images and pixel reads for the Imaging tests.</summary>
internal static class Pixels
{
    /// <summary>An opaque image whose pixels come from <paramref name="argb"/>(x, y).</summary>
    public static CapturedImage Make(int width, int height, Func<int, int, uint> argb)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var c = argb(x, y) | 0xFF000000;
            var i = (y * width + x) * 4;
            pixels[i] = (byte)c; pixels[i + 1] = (byte)(c >> 8); pixels[i + 2] = (byte)(c >> 16); pixels[i + 3] = 0xFF;
        }
        return new CapturedImage(width, height, pixels);
    }

    /// <summary>The pixel as 0xAARRGGBB.</summary>
    public static uint At(CapturedImage image, int x, int y)
    {
        var i = y * image.Stride + x * 4;
        var p = image.Pixels;
        return (uint)(p[i + 3] << 24 | p[i + 2] << 16 | p[i + 1] << 8 | p[i]);
    }

    /// <summary>True when every channel is within <paramref name="tolerance"/>.</summary>
    public static bool Near(uint a, uint b, int tolerance = 6) =>
        Enumerable.Range(0, 4).All(k => Math.Abs((int)(a >> (8 * k) & 0xFF) - (int)(b >> (8 * k) & 0xFF)) <= tolerance);
}
