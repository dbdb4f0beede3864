namespace CaptureStudio.Core.Annotations;

/// <summary>
/// Rendering-only backdrop drawn behind the final screenshot.
/// </summary>
public sealed record ImageFrame
{
    /// <summary>Gradient stops (Argb).</summary>
    public required IReadOnlyList<uint> Background { get; init; }

    /// <summary>Padding around the capture, as a fraction of the shorter edge.</summary>
    public double Padding { get; init; } = 0.06;

    /// <summary>Rounded corner fraction of the shorter edge.</summary>
    public double CornerRadius { get; init; } = 0.02;

    /// <summary>
    /// Drop shadow for the capture inside the backdrop, separate from any annotation's Shadow.
    /// </summary>
    public bool Shadow { get; init; } = true;
}
