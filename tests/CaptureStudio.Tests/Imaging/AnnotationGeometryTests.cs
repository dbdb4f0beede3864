/*
 * Checks AnnotationGeometry, which finds the mark under a point within a tolerance, lists a mark's
 * drag handles and moves a mark when a handle is dragged. Outlined shapes are hit only near their
 * stroke and filled ones anywhere inside. Among overlapping marks the one latest in the list wins.
 */
using CaptureStudio.Core.Annotations;
using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using Xunit;

namespace CaptureStudio.Tests.Imaging;

public sealed class AnnotationGeometryTests
{
    /// <summary>
    /// The fixed marks are an outline box 10,10–110,60, a V-shaped pen stroke 200,10 → 240,50 →
    /// 280,10 and a level arrow along y 100.
    /// </summary>
    private static readonly Annotation Outline = new() { Kind = AnnotationKind.Rectangle, X1 = 10, Y1 = 10, X2 = 110, Y2 = 60 };
    private static readonly Annotation Pen = new() { Kind = AnnotationKind.Pen, Points = [new(200, 10), new(240, 50), new(280, 10)] };
    private static readonly Annotation Arrow = new() { Kind = AnnotationKind.Arrow, X1 = 0, Y1 = 100, X2 = 100, Y2 = 100 };

    [Fact]
    public void HitTestFindsTheFrontMostMarkUnderThePoint()
    {
        Annotation filled = Outline with { Fill = 0xFFFFFFFF };
        var items = new[] { Outline, Pen, Arrow, filled };

        // 60,35 is inside the box, where only the filled copy at index 3 counts; the outline alone
        // gives -1. 11,35 is 1 from the left edge, within tolerance 3.
        Assert.Equal(3, AnnotationGeometry.HitTest(items, 60, 35, 3));
        Assert.Equal(0, AnnotationGeometry.HitTest([Outline], 11, 35, 3));
        Assert.Equal(-1, AnnotationGeometry.HitTest([Outline], 60, 35, 3));
        // 241,49 lies next to the pen's corner at 240,50. 240,20 lies between the V's arms and
        // misses, and 50,104, 4 below the arrow, still hits it.
        Assert.Equal(1, AnnotationGeometry.HitTest(items, 241, 49, 3));
        Assert.Equal(-1, AnnotationGeometry.HitTest(items, 240, 20, 3));
        Assert.Equal(2, AnnotationGeometry.HitTest(items, 50, 104, 3));

        // An outlined ellipse is hit on its curve, at a diagonal too, and not in its box's empty corners.
        Annotation ellipse = new() { Kind = AnnotationKind.Ellipse, X1 = 0, Y1 = 0, X2 = 400, Y2 = 200, Size = 4 };
        // This point lies at 45 degrees on the ellipse of radii 200 and 100 centred at 200,100.
        // The box corner 5,5 and the centre both miss.
        Assert.True(AnnotationGeometry.Hit(ellipse, 200 + 200 * Math.Cos(Math.PI / 4), 100 + 100 * Math.Sin(Math.PI / 4), 3));
        Assert.False(AnnotationGeometry.Hit(ellipse, 5, 5, 3));
        Assert.False(AnnotationGeometry.Hit(ellipse, 200, 100, 3));
    }

    [Fact]
    public void HandlesDragTheGrabbedPart()
    {
        // Arrows have start and end handles, pen strokes have none, and boxes include a
        // bottom-right corner handle at 110,60.
        Assert.Equal([MarkHandle.Start, MarkHandle.End], AnnotationGeometry.Handles(Arrow).Select(h => h.Handle));
        Assert.Empty(AnnotationGeometry.Handles(Pen));
        Assert.Contains((MarkHandle.BottomRight, 110.0, 60.0), AnnotationGeometry.Handles(Outline));

        // Dragging the bottom-right corner by 30,20 grows the box to 130×70.
        Assert.Equal(new RectD(10, 10, 130, 70), AnnotationGeometry.Drag(Outline, MarkHandle.BottomRight, 30, 20).Bounds);
        // Past the opposite corner the rectangle turns over rather than taking a negative size.
        Assert.Equal(new RectD(110, 10, 20, 50), AnnotationGeometry.Drag(Outline, MarkHandle.TopLeft, 120, 0).Bounds);
        // A body drag shifts the stroke, taking its first point from 200,10 to 205,15.
        Assert.Equal(new PointD(205, 15), AnnotationGeometry.Drag(Pen, MarkHandle.Body, 5, 5).Points![0]);
        // Dragging End moves only the end point, and the start stays at 0,100.
        var end = AnnotationGeometry.Drag(Arrow, MarkHandle.End, 0, 50);
        Assert.Equal((0.0, 100.0, 100.0, 150.0), (end.X1, end.Y1, end.X2, end.Y2));
    }
}
