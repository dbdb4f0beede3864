using System;

namespace CaptureStudio.Media;

/// <summary>
/// Settings for an edited export, recorded as immutable values so they can be compared and copied
/// with "with".
/// </summary>
public sealed record ExportSettings
{
    public ExportFormat Format { get; init; }

    public QualityLevel Quality { get; init; }

    /// <summary>0 keeps the source resolution.</summary>
    public int MaxHeight { get; init; }

    /// <summary>
    /// Asks for noise reduction during export.
    /// </summary>
    public bool ReduceNoise { get; init; }
}

/// <summary>An image composited over the edited video for a time window.</summary>
public sealed record OverlayImage(
    string Path,
    TimeSpan? Start = null,
    TimeSpan? End = null);

/// <summary>A pre-rendered card clip and its length.</summary>
public sealed record CardClip(string Path, TimeSpan Duration);
