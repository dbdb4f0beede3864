/*
 * Checks ClickLog, which turns recorded clicks into zoom windows and keeps clicks in a JSON side
 * file beside a video. PlanZooms must order clicks by time, group ones close in time and place,
 * and give each group a start, end and centre. Load must return an empty list both when no file
 * exists and when the file cannot be parsed.
 */
using CaptureStudio.Core.Editing;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>The click side file and the zoom plan made from it.</summary>
public sealed class ClickLogTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));

    [Fact]
    public void ClicksAreGroupedByTimeAndPlace()
    {
        ClickEvent[] clicks =
        [
            new(S(4), 0.5, 0.5),
            new(S(0.3), 0.5, 0.5),
            new(S(1), 0.625, 0.5),
            new(S(1.2), 1.5, 0.5),
            new(S(4.5), 0.9, 0.125),
        ];

        // The clicks at 0.3 s and 1 s group together, centred at their mean x 0.5625. The window
        // runs from 0.3 - 0.6, held at 0, to 1 + 1.8 = 2.8. The 4 s and 4.5 s clicks lie far apart
        // in place, so they give two windows that overlap in time. The 1.2 s click at x 1.5
        // appears in none.
        var plans = ClickLog.PlanZooms(clicks);

        Assert.Equal(
            [(S(0), S(2.8), 0.5625, 0.5), (S(3.4), S(5.8), 0.5, 0.5), (S(3.9), S(6.3), 0.9, 0.125)],
            plans);
    }

    [Fact]
    public void SideFileRoundTripsAndADamagedOneReadsAsNone()
    {
        using var dir = new TempFolder();
        var video = dir.File("rec.mp4");
        ClickEvent[] clicks = [new(S(1.25), 0.5, 0.75)];

        Assert.Empty(ClickLog.Load(video));
        ClickLog.Save(video, clicks);
        Assert.Equal(clicks, ClickLog.Load(dir.File("rec.mp4")));
        // The side file is named after the video, rec.mp4 giving rec.clicks.json, so writing
        // broken text there damages what Load reads.
        File.WriteAllText(dir.File("rec.clicks.json"), "[{");
        Assert.Empty(ClickLog.Load(video));
    }
}
