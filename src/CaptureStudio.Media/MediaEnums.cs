namespace CaptureStudio.Media;

/// <summary>What the converter can produce; <see cref="ConversionPlanner"/> maps each to a container and codecs.</summary>
public enum OutputFormat
{
    Mp4,
    Mp4Hevc,
    WebM,
    Mov,
    Mkv,
    Gif,
    Mp3,
    M4a,
    Wav,
}

/// <summary>Quality against size; the planners turn it into bitrates and CRF values.</summary>
public enum QualityLevel
{
    High,
    Balanced,
    Small,
}

/// <summary>How hard the compressor squeezes when no target size is given.</summary>
public enum CompressionStrength
{
    Light,
    Medium,
    Strong,
}

/// <summary>What the editor exports. Mp4 comes first because it is what a new export defaults to.</summary>
public enum ExportFormat
{
    Mp4,
    WebM,
    Gif,
}

/// <summary>Where a queued job is; Completed, Failed and Cancelled are final.</summary>
public enum MediaJobState
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
}
