using System.Diagnostics.CodeAnalysis;

namespace CaptureStudio.Core.Capture;

/// <summary>
/// How the captured cursor is decorated: a highlight and/or a click ripple drawn around the point
/// where a mouse button went down, plus the size, style and colour of a drawn cursor.
/// </summary>
public sealed record PointerEffectOptions
{
    /// <summary>Default ARGB of the highlight tint.</summary>
    public const uint DefaultHaloColor = 0x61FFD91A;

    /// <summary>
    /// ARGB of the left-button click ripple. Alpha is 0xFF, so the ripple starts fully opaque.
    /// </summary>
    public const uint DefaultLeftClickColor = 0xFF22D3EE;

    /// <summary>
    /// ARGB of the right-button click ripple, kept apart from the left colour so the two buttons
    /// read differently.
    /// </summary>
    public const uint DefaultRightClickColor = 0xFFEF4444;

    /// <summary>Which effects are on.</summary>
    public PointerStyle Style { get; init; }

    /// <summary>Scale factor on every radius, unity 1. Clamped to [0.5, 3] when the radii are computed.</summary>
    public double Size { get; init; } = 1;

    /// <summary>ARGB of the soft highlight tint.</summary>
    public uint Color { get; init; } = DefaultHaloColor;

    /// <summary>ARGB of the left-button ripple.</summary>
    public uint LeftClickColor { get; init; } = DefaultLeftClickColor;

    /// <summary>ARGB of the right-button ripple.</summary>
    public uint RightClickColor { get; init; } = DefaultRightClickColor;

    /// <summary>
    /// How much the cursor is scaled. 1 = the screen's real cursor size.
    /// </summary>
    public double CursorScale { get; init; } = 1;

    /// <summary>
    /// Drawn cursor style. Any value other than System makes CustomCursor true even at scale 1.
    /// </summary>
    public CursorStyle CursorStyle { get; init; }

    /// <summary>
    /// ARGB used by the Outlined, Circle and fallback styles. CursorShapes forces the alpha byte,
    /// so only its RGB part counts.
    /// </summary>
    public uint CursorColor { get; init; } = 0xFF2563EB;

    /// <summary>True when the cursor needs drawing: scaled, or a style other than the system one.</summary>
    public bool CustomCursor => CursorScale > 1.01 || CursorStyle is not CursorStyle.System;

    /// <summary>Outer halo radius for the shown style, scaled by <see cref="Size"/>.</summary>
    public double HighlightRadius => (Style switch
    {
        PointerStyle.Spotlight => 90,
        PointerStyle.Dot => 9,
        _ => 24,
    }) * Math.Clamp(Size, 0.5, 3);

    /// <summary>
    /// Ripple radius with the same clamp as the highlight. At Size 5 the clamp gives 34 × 3 = 102,
    /// and at Size 0.2 it gives 34 × 0.5 = 17.
    /// </summary>
    public double RippleRadius => 34 * Math.Clamp(Size, 0.5, 3);
}
