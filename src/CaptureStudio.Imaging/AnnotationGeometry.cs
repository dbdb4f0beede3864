using CaptureStudio.Core.Annotations;
using CaptureStudio.Core.Capture;
using SkiaSharp;

namespace CaptureStudio.Imaging;

// ════════════════════════════════ hit-testing and handles ═══════════════════
/// <summary>
/// Hit-testing and resize handles for the drawings — pure geometry over a
/// <see cref="Annotation"/>, no UI types, so it is testable and reusable by the
/// host's annotation editor.
/// </summary>
public static class AnnotationGeometry
{
    /// <summary>An annotation's hit-test bounding rectangle — the same space the
    /// editor draws selection handles in.</summary>
    public static RectD Bounds(Annotation a)
    {
        switch (a.Kind)
        {
            case AnnotationKind.Text:
                // The same minimum height as the renderer keeps very small text from collapsing to
                // an unclickable box.
                float height = (float)Math.Max(4.0, a.Size);
                AnnotationRenderer.TextLayout layout = AnnotationRenderer.Layout(a, height, 0f);
                SKRect block = AnnotationRenderer.TextBlock(a, layout);
                // Padding is only counted when the text has a fill, and vertically only 0.6 of it
                // per side, matching the drawn background box.
                float pad = a.Fill != 0 ? AnnotationRenderer.TextPadding(height) : 0f;
                return new RectD(block.Left - pad, block.Top - pad * 0.6,
                    Math.Max(8f, block.Width + pad * 2f), Math.Max(8.0, block.Height + pad * 1.2));
            case AnnotationKind.Callout:
                // The box grows to include the tail point, so clicking the pointer outside the
                // bubble still selects the callout.
                RectD b = a.Bounds;
                return RectD.FromPoints(Math.Min(b.X, a.TailX), Math.Min(b.Y, a.TailY),
                    Math.Max(b.Right, a.TailX), Math.Max(b.Bottom, a.TailY));
            default:
                return a.Bounds;
        }
    }

    /// <summary>True when a point lands on an annotation (after tolerance),
    /// shape-aware: a filled shape counts everywhere it covers; an outline counts
    /// only near its stroke.</summary>
    public static bool Hit(Annotation a, double x, double y, double tolerance)
    {
        // The stroke band is half the stroke width plus half the tolerance, never less than the
        // tolerance, and callers add the tolerance again; e.g. Size 4, tolerance 3 gives max(3, 2
        // + 1.5) = 3.5, then 6.5 px from the segment.
        double strokeHalf = Math.Max(tolerance, a.Size / 2.0 + tolerance / 2.0);
        switch (a.Kind)
        {
            case AnnotationKind.Line:
            case AnnotationKind.Arrow:
                return DistanceToSegment(x, y, a.X1, a.Y1, a.X2, a.Y2) <= strokeHalf + tolerance;
            case AnnotationKind.Pen:
                IReadOnlyList<PointD>? path = a.Points;
                if (path == null || path.Count == 0)
                {
                    return false;
                }
                for (int i = 0; i < path.Count; i++)
                {
                    PointD p = path[i];
                    // The last index pairs with itself, so a one-point stroke is tested as a
                    // zero-length segment, i.e. a dot of radius strokeHalf + tolerance.
                    PointD n = path[Math.Min(i + 1, path.Count - 1)];
                    if (DistanceToSegment(x, y, p.X, p.Y, n.X, n.Y) <= strokeHalf + tolerance)
                    {
                        return true;
                    }
                }
                return false;
            case AnnotationKind.Spotlight:
                // A spotlight is hit inside a circle around (X1, Y1) whose radius is Size but at
                // least 6, so a tiny spotlight stays grabbable.
                return Math.Sqrt(Math.Pow(x - a.X1, 2) + Math.Pow(y - a.Y1, 2))
                    <= Math.Max(6.0, a.Size) + tolerance;
            case AnnotationKind.Rectangle:
            case AnnotationKind.Ellipse:
                if (a.Fill == 0)
                {
                    // Outline: only the stroke is clickable, not the empty middle.
                    RectD outer = a.Bounds;
                    if (a.Kind == AnnotationKind.Ellipse)
                    {
                        // An ellipse's stroke is its curve: the band lies between the ellipse grown
                        // and shrunk by the same amount, and the box's empty corners are no hit.
                        return InsideEllipse(outer, strokeHalf + tolerance, x, y)
                            && !InsideEllipse(outer, -(strokeHalf + tolerance), x, y);
                    }
                    RectD o = Inflate(outer, strokeHalf + tolerance);
                    // When the band is wider than the shape, Inflate clamps this to zero size, and
                    // the size check below makes the whole outline clickable instead of leaving no
                    // hollow middle.
                    RectD inner = Inflate(outer, -(strokeHalf + tolerance));
                    return o.Contains(x, y) && !(inner.Width > 0 && inner.Height > 0 && inner.Contains(x, y));
                }
                // A filled rectangle or ellipse falls through to the bounds test, so an ellipse is
                // hit across its whole bounding box, corners included.
                break;
        }
        return Inflate(Bounds(a), tolerance).Contains(x, y);
    }

    /// <summary>The top-most index under the cursor, or <c>-1</c> — drawn order is
    /// back-to-front, so scanning down finds the visually-frontmost hit first.</summary>
    public static int HitTest(IReadOnlyList<Annotation> items, double x, double y, double tolerance)
    {
        // Scans from the end so the front-most drawing wins when several overlap.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (Hit(items[i], x, y, tolerance))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>The resize handles an annotation shows when selected. Lines have
    /// start/end endpoints; text, freehand strokes and spotlights are movable-only
    /// (no resize); and a callout has its four corners plus its pointer
    /// <see cref="MarkHandle.Tail"/> — the shape analogue of a line's endpoints,
    /// grabbed and unclamped (it may sit outside its bubble).</summary>
    public static IReadOnlyList<(MarkHandle Handle, double X, double Y)> Handles(Annotation a)
    {
        switch (a.Kind)
        {
            case AnnotationKind.Line:
            case AnnotationKind.Arrow:
                return new[] { (MarkHandle.Start, a.X1, a.Y1), (MarkHandle.End, a.X2, a.Y2) };
            case AnnotationKind.Text:
            case AnnotationKind.Pen:
            case AnnotationKind.Spotlight:
                return Array.Empty<(MarkHandle, double, double)>();
            case AnnotationKind.Callout:
                return new List<(MarkHandle, double, double)>
                {
                    (MarkHandle.TopLeft, a.Bounds.X, a.Bounds.Y),
                    (MarkHandle.TopRight, a.Bounds.Right, a.Bounds.Y),
                    (MarkHandle.BottomLeft, a.Bounds.X, a.Bounds.Bottom),
                    (MarkHandle.BottomRight, a.Bounds.Right, a.Bounds.Bottom),
                    (MarkHandle.Tail, a.TailX, a.TailY),
                };
        }
        RectD b = a.Bounds;
        return new[]
        {
            (MarkHandle.TopLeft, b.X, b.Y),
            (MarkHandle.TopRight, b.Right, b.Y),
            (MarkHandle.BottomLeft, b.X, b.Bottom),
            (MarkHandle.BottomRight, b.Right, b.Bottom),
        };
    }

    /// <summary>
    /// Recomputes an annotation's geometry after dragging <paramref name="handle"/>
    /// by (<paramref name="dx"/>,<paramref name="dy"/>) image pixels, from the
    /// snapshot taken when the drag began so it is cumulative — UI-free, so the
    /// host's annotation editor uses it directly.
    /// </summary>
    public static Annotation Drag(Annotation original, MarkHandle handle, double dx, double dy)
    {
        // Corner drags rebuild X1..Y2 from the normalized bounds and move only the grabbed corner,
        // so dragging past the opposite corner swaps the points rather than producing a negative
        // size.
        RectD b = original.Bounds;
        switch (handle)
        {
            case MarkHandle.Body:
                // Offset is relied on to move every part of the drawing, including freehand points
                // and a callout tail.
                return original.Offset(dx, dy);
            case MarkHandle.Start:
                return original with { X1 = original.X1 + dx, Y1 = original.Y1 + dy };
            case MarkHandle.End:
                return original with { X2 = original.X2 + dx, Y2 = original.Y2 + dy };
            case MarkHandle.Tail:
                // The callout pointer is grabbed and unclamped — it may sit
                // anywhere, outside its bubble, like a sticker's callout arrow.
                return original with { TailX = original.TailX + dx, TailY = original.TailY + dy };
            case MarkHandle.TopLeft:
                return original with { X1 = b.X + dx, Y1 = b.Y + dy, X2 = b.Right, Y2 = b.Bottom };
            case MarkHandle.TopRight:
                return original with { X1 = b.X, Y1 = b.Y + dy, X2 = b.Right + dx, Y2 = b.Bottom };
            case MarkHandle.BottomLeft:
                return original with { X1 = b.X + dx, Y1 = b.Y, X2 = b.Right, Y2 = b.Bottom + dy };
            case MarkHandle.BottomRight:
                return original with { X1 = b.X, Y1 = b.Y, X2 = b.Right + dx, Y2 = b.Bottom + dy };
            default:
                // Handles that do not apply leave the annotation unchanged.
                return original;
        }
    }

    // ──────────────────────────────── tiny geometry ────────────────────────────

    /// <summary>Expands a rectangle by <paramref name="by"/> on every side, never
    /// collapsing to a negative size.</summary>
    public static RectD Inflate(RectD r, double by) => new(r.X - by, r.Y - by,
        Math.Max(0, r.Width + 2 * by), Math.Max(0, r.Height + 2 * by));

    /// <summary>
    /// Whether a point lies in the ellipse inscribed in <paramref name="r"/> with both radii grown by
    /// <paramref name="by"/>; a radius shrunk to nothing holds no point.
    /// </summary>
    private static bool InsideEllipse(RectD r, double by, double x, double y)
    {
        double rx = r.Width / 2 + by, ry = r.Height / 2 + by;
        if (rx <= 0 || ry <= 0)
        {
            return false;
        }
        double dx = (x - (r.X + r.Width / 2)) / rx, dy = (y - (r.Y + r.Height / 2)) / ry;
        return dx * dx + dy * dy <= 1;
    }

    /// <summary>Distance from a point to a line segment.</summary>
    public static double DistanceToSegment(double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay;
        double len2 = dx * dx + dy * dy;
        // Segments shorter than about 3e-5 px are treated as a point to avoid dividing by
        // near-zero; otherwise t is the projection clamped to the segment, e.g. (0,0)–(10,0) with
        // point (15,4) gives t = 1 and distance sqrt(25 + 16) ≈ 6.4.
        double t = len2 < 1e-9 ? 0 : Math.Clamp(((px - ax) * dx + (py - ay) * dy) / len2, 0, 1);
        double nx = ax + t * dx, ny = ay + t * dy;
        return Math.Sqrt((px - nx) * (px - nx) + (py - ny) * (py - ny));
    }
}
