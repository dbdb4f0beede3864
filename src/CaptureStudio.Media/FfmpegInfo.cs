namespace CaptureStudio.Media;

/// <summary>
/// What was observed while probing an FFmpeg executable.
/// </summary>
public sealed record FfmpegInfo
{
    public required string FfmpegPath { get; init; }
    public required string FfprobePath { get; init; }
    public required string Version { get; init; }
    public required string Configuration { get; init; }

    /// <summary>Encoder short names reported by <c>ffmpeg -encoders</c>.</summary>
    public required IReadOnlySet<string> Encoders { get; init; }

    /// <summary>
    /// Any build configured with --enable-gpl or --enable-nonfree counts as not LGPL.
    /// </summary>
    public bool IsLgpl => !Configuration.Contains("--enable-gpl", StringComparison.Ordinal)
        && !Configuration.Contains("--enable-nonfree", StringComparison.Ordinal);

    /// <summary>
    /// Non-free wins over GPL when both flags are present.
    /// </summary>
    public string LicenceText => IsLgpl
        ? "LGPL"
        : Configuration.Contains("--enable-nonfree", StringComparison.Ordinal) ? "Non-free" : "GPL";
}
