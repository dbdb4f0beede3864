namespace CaptureStudio.Core.Capture;

/// <summary>What a recording or screenshot is aimed at. Monitor comes first: it is the default source.</summary>
public enum CaptureTargetKind
{
    Monitor,
    Window,
    Region,
    AllDisplays,
}

/// <summary>How the cursor is drawn into a recording. System keeps the screen's own cursor.</summary>
public enum CursorStyle
{
    System,
    BlackArrow,
    WhiteArrow,
    Outlined,
    ColourArrow,
    Circle,
}

/// <summary>The highlight drawn around the pointer. The halo is the default.</summary>
public enum PointerStyle
{
    Halo,
    Ring,
    Spotlight,
    Dot,
}

/// <summary>Encoder quality; <see cref="RegionMath.SuggestBitrate"/> turns it into a bitrate.</summary>
public enum VideoQuality
{
    Low,
    Standard,
    High,
    Lossless,
}

/// <summary>Where the webcam picture sits in the frame.</summary>
public enum WebcamCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>Outline of the webcam picture.</summary>
public enum WebcamShape
{
    Circle,
    Rounded,
}

/// <summary>Lifecycle of an <see cref="IRecordingSession"/>. Starting is the state before the first frame.</summary>
public enum RecordingSessionState
{
    Starting,
    Recording,
    Paused,
    Stopping,
    Stopped,
    Faulted,
}

/// <summary>File format of a saved still. The name is stored in the history and shown upper-cased.</summary>
public enum ImageFormat
{
    Png,
    Jpg,
    Webp,
}

public static class ImageFormatExtensions
{
    /// <summary>The file extension with its dot, e.g. ".png".</summary>
    public static string FileExtension(this ImageFormat format) => format switch
    {
        ImageFormat.Jpg => ".jpg",
        ImageFormat.Webp => ".webp",
        _ => ".png",
    };
}
