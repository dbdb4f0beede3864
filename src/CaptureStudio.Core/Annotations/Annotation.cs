namespace CaptureStudio.Core.Annotations;

using CaptureStudio.Core.Capture;

/// <summary>
/// A single editable annotation overlaid on the screenshot. All coordinates
/// are relative to the capture origin (0,0).
/// </summary>
public sealed record Annotation
{
    public required AnnotationKind Kind { get; init; }

    /// <summary>Anchor / start point.</summary>
    public double X1 { get; init; }
    public double Y1 { get; init; }

    /// <summary>End point (shapes, blur, highlight, arrows).</summary>
    public double X2 { get; init; }
    public double Y2 { get; init; }

    /// <summary>Argb stroke color.</summary>
    public uint Color { get; init; } = 0xFFEF4444;

    /// <summary>Argb fill color (rect/ellipse/callout/highlight).</summary>
    public uint Fill { get; init; }

    /// <summary>Line width / font size in logical pixels.</summary>
    public double Size { get; init; } = 4;

    /// <summary>0..1 opacity multiplier for the whole annotation.</summary>
    public double Opacity { get; init; } = 1;

    public bool Dashed { get; init; }
    public bool Shadow { get; init; }

    public ArrowHeads Heads { get; init; }

    public string? Text { get; init; }
    public string FontFamily { get; init; } = "Segoe UI";
    public bool Bold { get; init; } = true;
    public bool Italic { get; init; }
    public TextAlign Align { get; init; }

    /// <summary>Outline behind text for legibility.</summary>
    public bool Outline { get; init; } = true;
    public uint OutlineColor { get; init; } = 0xC0000000;
    public uint TextColor { get; init; } = 0xFF111827;

    /// <summary>Callout tail tip (relative coords).</summary>
    public double TailX { get; init; }
    public double TailY { get; init; }

    /// <summary>Step badge number.</summary>
    public int Number { get; init; } = 1;

    /// <summary>Blur block size / pixel block size, or line smoothing.</summary>
    public double Strength { get; init; } = 2;

    /// <summary>Polyline for pen strokes.</summary>
    public IReadOnlyList<PointD>? Points { get; init; }

    /// <summary>Axis-aligned bounds of the visible geometry.</summary>
    public RectD Bounds
    {
        get
        {
            // A pen stroke with null or empty Points falls through and uses X1..X2, Y1..Y2 like a
            // shape.
            if (Kind == AnnotationKind.Pen)
            {
                var pts = Points;
                if (pts is { Count: > 0 })
                {
                    return RectD.FromPoints(
                        pts.Min(p => p.X), pts.Min(p => p.Y),
                        pts.Max(p => p.X), pts.Max(p => p.Y));
                }
            }
            if (Kind == AnnotationKind.Step)
            {
                // Size acts as the badge radius here, floored at 4 so a tiny badge still has a hit
                // area; Size 10 at (50,50) gives bounds 40..60 on both axes.
                var r = Math.Max(4, Size);
                return RectD.FromPoints(X1 - r, Y1 - r, X1 + r, Y1 + r);
            }
            // Order of corners is left to RectD.FromPoints, so X2 may be less than X1.
            return RectD.FromPoints(X1, Y1, X2, Y2);
        }
    }

    /// <summary>
    /// Moves every coordinate set by the same delta, including the callout tail and each pen point,
    /// so the record stays consistent; returns a new record and leaves this one unchanged.
    /// </summary>
    public Annotation Offset(double dx, double dy) => this with
    {
        X1 = X1 + dx, Y1 = Y1 + dy, X2 = X2 + dx, Y2 = Y2 + dy,
        TailX = TailX + dx, TailY = TailY + dy,
        Points = Points?.Select(p => new PointD(p.X + dx, p.Y + dy)).ToArray()
    };
}
