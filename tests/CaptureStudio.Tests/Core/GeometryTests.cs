/*
 * Checks RegionMath, which fits a capture region to a monitor for video and suggests a bitrate.
 * Also checks SelectionMath, which hit-tests, moves, resizes and aspect-fits the overlay's
 * selection rectangle inside given bounds, with a minimum size.
 */
using CaptureStudio.Core.Capture;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>Capture regions (RegionMath) and the selection overlay's drag maths (SelectionMath).</summary>
public sealed class GeometryTests
{
    private static readonly PixelRect Monitor = new(0, 0, 1920, 1080);
    private static readonly RectD Selection = new(100, 100, 200, 100);
    private static readonly RectD Bounds = new(0, 0, 1000, 500);

    [Fact]
    public void VideoRegionIsClippedToTheMonitorAndEvenSized()
    {
        // -100,10,501,301 is clipped at the left to width 401, then both sides are made even,
        // giving 400 by 300. 65 becomes 64 while width 63 gives null. A rect lying wholly past the
        // 1920 edge also gives null.
        Assert.Equal(new PixelRect(0, 10, 400, 300), RegionMath.NormaliseForVideo(new PixelRect(-100, 10, 501, 301), Monitor));
        Assert.Equal(new PixelRect(0, 0, 64, 64), RegionMath.NormaliseForVideo(new PixelRect(0, 0, 65, 65), Monitor));
        Assert.Null(RegionMath.NormaliseForVideo(new PixelRect(0, 0, 63, 200), Monitor));
        Assert.Null(RegionMath.NormaliseForVideo(new PixelRect(1920, 0, 100, 100), Monitor));
        // FromPoints accepts corners in any order and returns the top-left with a positive size.
        Assert.Equal(new PixelRect(10, 5, 20, 30), RegionMath.FromPoints(30, 35, 10, 5));
    }

    [Fact]
    public void BitrateGrowsWithQualityWithinItsLimits()
    {
        uint Rate(VideoQuality q) => RegionMath.SuggestBitrate(1920, 1080, 30, q);

        // Standard at 1920×1080 and 30 fps gives about 5.6 million. An unknown quality value falls
        // back to Standard, and results stay between 1 and 120 million.
        Assert.InRange(Rate(VideoQuality.Standard), 5_598_000u, 5_599_000u);
        Assert.True(Rate(VideoQuality.Low) < Rate(VideoQuality.Standard));
        Assert.True(Rate(VideoQuality.High) < Rate(VideoQuality.Lossless));
        Assert.Equal(Rate(VideoQuality.Standard), Rate((VideoQuality)99));
        Assert.Equal(1_000_000u, RegionMath.SuggestBitrate(64, 64, 1, VideoQuality.Lossless));
        Assert.Equal(120_000_000u, RegionMath.SuggestBitrate(7680, 4320, 240, VideoQuality.Lossless));
    }

    /// <summary>
    /// With grip 8 around the 100,100–300,200 selection, corners and edge midpoints match within
    /// the grip, even just outside, as at 305,95. Inside is Move and far outside is None.
    /// </summary>
    [Theory]
    [InlineData(100, 100, SelectionHandle.TopLeft)]
    [InlineData(305, 95, SelectionHandle.TopRight)]
    [InlineData(100, 200, SelectionHandle.BottomLeft)]
    [InlineData(300, 200, SelectionHandle.BottomRight)]
    [InlineData(200, 100, SelectionHandle.Top)]
    [InlineData(200, 200, SelectionHandle.Bottom)]
    [InlineData(100, 150, SelectionHandle.Left)]
    [InlineData(300, 150, SelectionHandle.Right)]
    [InlineData(200, 150, SelectionHandle.Move)]
    [InlineData(50, 50, SelectionHandle.None)]
    public void HitTestFindsTheGrabbedPart(double x, double y, SelectionHandle expected) =>
        Assert.Equal(expected, SelectionMath.HitTest(Selection, x, y, grip: 8));

    [Fact]
    public void MoveAndResizeStayInsideTheBounds()
    {
        // Move keeps the size and stops at the bounds: x goes to 0 and y to 500 - 100. A corner
        // dragged far stops at 1000,500, giving 900×400. The left edge dragged past the right
        // stops at minimum width 50, at x 250.
        Assert.Equal(new RectD(0, 400, 200, 100), SelectionMath.Move(Selection, -500, 1000, Bounds));
        Assert.Equal(new RectD(100, 100, 900, 400), SelectionMath.Resize(Selection, SelectionHandle.BottomRight, 1000, 1000, Bounds, null, 50));
        Assert.Equal(new RectD(250, 100, 50, 100), SelectionMath.Resize(Selection, SelectionHandle.Left, 500, 0, Bounds, null, 50));
    }

    [Fact]
    public void AspectIsKeptWhenResizingAndFitting()
    {
        // With aspect 2, dragging the corner 100 right gives width 300, so the height becomes 150.
        Assert.Equal(new RectD(100, 100, 300, 150), SelectionMath.Resize(Selection, SelectionHandle.BottomRight, 100, 0, Bounds, 2, 50));
        // The right edge drags past the bounds; the height, centred, then limits both.
        Assert.Equal(new RectD(100, 0, 450, 300), SelectionMath.Resize(Selection, SelectionHandle.Right, 800, 0, Bounds, 1.5, 50));
        // FitAspect turns 400×400 into 400×200 for aspect 2, centred vertically at y 100.
        Assert.Equal(new RectD(0, 100, 400, 200), SelectionMath.FitAspect(new RectD(0, 0, 400, 400), 2, new RectD(0, 0, 1000, 1000)));
    }
}
