/*
 * Records holding the user's conversion settings and the resulting plan of output arguments, file
 * extension, description and an optional size estimate.
 */
namespace CaptureStudio.Media;

/// <summary>The user's conversion choices.</summary>
public sealed record ConversionSettings
{
    public OutputFormat Format { get; init; }
    /// <summary>
    /// Quality is the only member given an explicit default.
    /// </summary>
    public QualityLevel Quality { get; init; } = QualityLevel.Balanced;
    public int MaxHeight { get; init; }
    public int MaxFrameRate { get; init; }
    public bool RemoveAudio { get; init; }
}

public sealed record MediaPlan(IReadOnlyList<string> OutputArguments, string Extension, string Description, long? EstimatedBytes);
