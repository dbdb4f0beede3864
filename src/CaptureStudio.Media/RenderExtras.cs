namespace CaptureStudio.Media;

/// <summary>The compositing inputs: image overlays and intro/outro cards.</summary>
public sealed record RenderExtras
{
    /// <summary>
    /// Defaults to empty rather than null; record equality compares this list by reference, not
    /// items.
    /// </summary>
    public IReadOnlyList<OverlayImage> Overlays { get; init; } = Array.Empty<OverlayImage>();
    public CardClip? Intro { get; init; }
    public CardClip? Outro { get; init; }
}
