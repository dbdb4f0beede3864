/*
 * Checks EditSession, which edits a list of segments over a source of fixed length without
 * changing the source. Split, Delete, the trims and SetSpeed reshape the segments. Times map both
 * ways between source and output, and captions, zooms and annotations move to follow each edit.
 * Each edit, AutoZoom included, undoes as one step.
 */
using CaptureStudio.Core.Editing;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>Cuts, trims and speed on the edit decision list; the source is never touched.</summary>
public sealed class EditSessionTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));

    [Fact]
    public void CutRemovesTheSpanShiftsLaterItemsAndUndoes()
    {
        var session = new EditSession(S(10));
        session.AddCaption(S(7), S(2), "after the cut");

        // A split 50 ms from the start is refused. Splits at 4 s and 6 s succeed, making segments
        // 0–4, 4–6 and 6–10.
        Assert.False(session.Split(TimeSpan.FromMilliseconds(50)));
        Assert.True(session.Split(S(4)));
        Assert.True(session.Split(S(6)));
        Assert.True(session.Delete(1));

        // Deleting segment 1 removes 2 s, so output is 8 s. Source 5 s then has no output time,
        // and output 4 s maps to source 6 s. The caption at 7 s moves back to 5 s.
        Assert.Equal(S(8), session.OutputDuration);
        Assert.Null(session.SourceToOutput(S(5)));
        Assert.Equal(S(6), session.OutputToSource(S(4)));
        Assert.Equal(S(5), session.Document.Captions[0].Start);
        Assert.True(session.Undo());
        Assert.Equal(S(10), session.OutputDuration);
        Assert.Equal(S(7), session.Document.Captions[0].Start);
    }

    [Fact]
    public void TrimsKeepTheMiddleAndEachUndoesAsOneStep()
    {
        var session = new EditSession(S(10));
        session.AddZoom(S(5), S(2), 0.5, 0.5);

        Assert.False(session.TrimStartTo(TimeSpan.FromMilliseconds(50)));
        // Trimming the start to 2 s moves the zoom from 5 s to 3 s. TrimEndTo takes output time: 6
        // s of output ends at source 8 s.
        Assert.True(session.TrimStartTo(S(2)));
        Assert.Equal(S(3), session.Document.Zooms[0].Start);
        Assert.True(session.TrimEndTo(S(6)));

        Assert.Equal(S(6), session.OutputDuration);
        Assert.Equal(S(2), session.Document.Segments[0].SourceIn);
        Assert.Equal(S(8), session.Document.Segments[^1].SourceOut);
        // Each trim undoes alone. The first Undo gives back 8 s, and the second restores one whole
        // segment with the zoom at 5 s.
        session.Undo();
        Assert.Equal(S(8), session.OutputDuration);
        session.Undo();
        Assert.Single(session.Document.Segments);
        Assert.Equal(S(5), session.Document.Zooms[0].Start);
    }

    [Fact]
    public void TrimAtAnExistingCutIsItsOwnUndoStep()
    {
        var session = new EditSession(S(10));
        // The trim at 2 s falls on the cut already made there. Its Undo still removes only the
        // trim, keeping the split and the annotation edit.
        var mark = session.AddAnnotation(AnnotationKind.Rect, S(5), S(2))!;
        session.Split(S(2));
        session.UpdateAnnotation(mark.Id, x1: 0.1);

        Assert.True(session.TrimStartTo(S(2)));
        session.Undo();

        Assert.Equal(S(10), session.OutputDuration);
        Assert.Equal(0.1, session.Document.Annotations[0].X1);
    }

    [Fact]
    public void SpeedScalesItsSegmentAndMovesLaterItems()
    {
        var session = new EditSession(S(20));
        session.Split(S(10));
        session.Split(S(14));
        session.AddZoom(S(16), S(2), 0.5, 0.5);
        session.AddCaption(S(11), S(1), "inside");

        // Segment 1 covers source 10–14 s, so at speed 2 it lasts 2 s and output is 18 s. Output
        // 11 s is 1 s into it, which is source 12 s. The zoom at 16–18 s moves 2 s earlier, and
        // the caption at 11–12 s is scaled to 10.5–11 s.
        session.SetSpeed(1, 2);

        Assert.Equal(S(18), session.OutputDuration);
        Assert.Equal(S(12), session.OutputToSource(S(11)));
        Assert.Equal((S(14), S(16)), (session.Document.Zooms[0].Start, session.Document.Zooms[0].End));
        Assert.Equal((S(10.5), S(11)), (session.Document.Captions[0].Start, session.Document.Captions[0].End));
        // Speed 10 is held at 4. Segment 1 then lasts 1 s and output is 17 s.
        session.SetSpeed(1, 10);
        Assert.Equal(4, session.Document.Segments[1].Speed);
        Assert.Equal(S(17), session.OutputDuration);
    }

    [Fact]
    public void AutoZoomAddsOnlyNonOverlappingZoomsAsOneStep()
    {
        var session = new EditSession(S(10));
        ClickEvent[] clicks = [new(S(1), 0.25, 0.25), new(S(1.5), 0.375, 0.25), new(S(2), 0.9, 0.9), new(S(6), 0.5, 0.5)];

        // The clicks at 1 s and 1.5 s group, centred at 0.3125, giving 0.4–3.3 s. The 2 s click at
        // 0.9 gives a window overlapping that one, so it is skipped. The 6 s click gives 5.4–7.8
        // s, and one Undo removes both zooms.
        Assert.Equal(2, session.AutoZoom(clicks));

        Assert.Equal([(S(0.4), S(3.3), 0.3125), (S(5.4), S(7.8), 0.5)],
            session.Document.Zooms.Select(z => (z.Start, z.End, z.CenterX)));
        session.Undo();
        Assert.Empty(session.Document.Zooms);
    }
}
