namespace CaptureStudio.Core.Capture;

/// <summary>Pure geometry and sizing helpers for capture regions.</summary>
public static class RegionMath
{
    /// <summary>Smallest width or height a video region may have, in pixels.</summary>
    public const int MinimumVideoDimension = 64;

    /// <summary>Build a rectangle from two drag points in any order.</summary>
    public static PixelRect FromPoints(int x1, int y1, int x2, int y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));

    /// <summary>Intersect with the monitor and trim odd edges (4:2:0 chroma needs even sizes).</summary>
    public static PixelRect? NormaliseForVideo(PixelRect region, PixelRect monitorBounds)
    {
        // Intersect returns default (all zero) when the region lies fully off the monitor, so
        // IsEmpty catches it here.
        var clipped = region.Intersect(monitorBounds);
        if (clipped.IsEmpty)
        {
            return null;
        }

        // Clearing bit 0 rounds down to even, e.g. 1921×1081 becomes 1920×1080; trimming never
        // grows past the clipped area.
        var even = clipped with { Width = clipped.Width & ~1, Height = clipped.Height & ~1 };
        // Checked after trimming, so a clipped 65-pixel edge that becomes 64 still passes, while
        // 63 becomes 62 and the region is rejected.
        return even.Width >= MinimumVideoDimension && even.Height >= MinimumVideoDimension ? even : null;
    }

    /// <summary>Force both dimensions even, at least 2.</summary>
    public static (int Width, int Height) EvenSize(int width, int height) =>
        (Math.Max(2, width & ~1), Math.Max(2, height & ~1));

    /// <summary>
    /// A sane default bitrate for the chosen quality: bits per pixel per frame,
    /// clamped to 1 to 120 Mbit/s.
    /// </summary>
    public static uint SuggestBitrate(int width, int height, int frameRate, VideoQuality quality)
    {
        // Values outside the enum fall back to the Standard rate.
        var bitsPerPixel = quality switch
        {
            VideoQuality.Low => 0.05,
            VideoQuality.Standard => 0.09,
            VideoQuality.High => 0.14,
            VideoQuality.Lossless => 0.30,
            _ => 0.09,
        };

        // The multiplication is done in double so large sizes cannot overflow int; e.g.
        // 1920×1080×30×0.09 ≈ 5.6 Mbit/s.
        return (uint)Math.Clamp(width * (double)height * frameRate * bitsPerPixel, 1e6, 120e6);
    }
}
