namespace CaptureStudio.Core.Capture;

/// <summary>
/// The vector art for a drawn cursor: the arrow outline, the circle size and the colours per style.
/// Shared so every drawing path uses the same point arrays.
/// </summary>
public static class CursorShapes
{
    /// <summary>
    /// The classic arrow pointer, from the tip.
    /// </summary>
    public static readonly (double X, double Y)[] Arrow =
    [
        (0, 0), (0, 18.5), (4.6, 14.3), (7.7, 21.4), (10.9, 20), (7.9, 13.1), (13.6, 13.1),
    ];

    /// <summary>Radius of a <see cref="CursorStyle.Circle"/> at scale 1.</summary>
    public const double CircleRadius = 9;

    /// <summary>
    /// The fill and outline ARGB of a drawn style — `(Fill, Outline)`. The preset arrows use
    /// near-black and white; <see cref="CursorStyle.Outlined"/> has no fill and an outline in the chosen colour.
    /// </summary>
    public static (uint Fill, uint Outline) Colours(CursorStyle style, uint colour) => style switch
    {
        CursorStyle.BlackArrow => (0xFF111111, 0xFFFFFFFF),
        CursorStyle.WhiteArrow => (0xFFFFFFFF, 0xFF111111),
        CursorStyle.Outlined => (0x00000000, colour | 0xFF000000),
        CursorStyle.Circle => ((colour & 0xFFFFFF) | 0xB0000000, 0xFFFFFFFF),
        _ => (colour | 0xFF000000, 0xFFFFFFFF),
    };
}
