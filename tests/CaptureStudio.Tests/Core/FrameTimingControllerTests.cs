/*
 * Checks FrameTimingController. At a set frame rate it decides which captured frame timestamps to
 * keep. It gives each kept frame an output time counted from the first kept frame, minus all
 * paused time.
 */
using CaptureStudio.Core.Capture;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>Which captured frames are encoded, and at what output time.</summary>
public sealed class FrameTimingControllerTests
{
    private static TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);

    [Theory]
    [InlineData(0)]
    [InlineData(241)]
    public void FrameRateOutsideOneTo240IsRefused(int frameRate) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new FrameTimingController(frameRate));

    [Fact]
    public void FramesAreSpacedAndPausedTimeIsLeftOut()
    {
        var timing = new FrameTimingController(10);

        // At 10 fps frames are 100 ms apart. 1050 ms is dropped, yet 1095 ms, 95 ms after the
        // first, is kept.
        Assert.True(timing.TryAccept(Ms(1000), out var first));
        Assert.False(timing.TryAccept(Ms(1050), out _));
        Assert.True(timing.TryAccept(Ms(1095), out var second));
        timing.Pause(Ms(1100));
        Assert.False(timing.TryAccept(Ms(1150), out _));
        // While paused from 1100 ms, output time stays at 100 ms and frames are refused. The 300
        // ms pause is subtracted, so 1500 ms gives 200 ms. The final frame is taken only 50 ms
        // later, at 250 ms, but only once.
        Assert.Equal(Ms(100), timing.GetOutputTime(Ms(1300)));
        timing.Resume(Ms(1400));
        Assert.True(timing.TryAccept(Ms(1500), out var third));
        Assert.True(timing.TryAcceptFinal(Ms(1550), out var final));
        Assert.False(timing.TryAcceptFinal(Ms(1550), out _));

        Assert.Equal([Ms(0), Ms(95), Ms(200), Ms(250)], [first, second, third, final]);
        Assert.Equal(Ms(300), timing.PausedTotal);
    }
}
