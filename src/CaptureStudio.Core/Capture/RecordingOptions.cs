namespace CaptureStudio.Core.Capture;

/// <summary>Where and how the webcam picture is composited over the screen.</summary>
public sealed record WebcamOverlayOptions
{
    public WebcamCorner Corner { get; init; } = WebcamCorner.BottomRight;

    public WebcamShape Shape { get; init; } = WebcamShape.Circle;

    /// <summary>Height of the picture as a fraction of the frame height.</summary>
    public double Size { get; init; } = 0.25;

    /// <summary>
    /// The picture's rectangle in frame pixels. A circle is square; a rounded picture keeps the
    /// camera's aspect. The margin scales with the frame so the picture sits alike at any size.
    /// </summary>
    public (double X, double Y, double Width, double Height) Layout(int frameWidth, int frameHeight, int cameraWidth, int cameraHeight)
    {
        var height = frameHeight * Size;
        var width = Shape == WebcamShape.Circle || cameraHeight <= 0 ? height : height * cameraWidth / cameraHeight;
        // Never wider than the frame itself, e.g. a wide camera in a narrow window.
        if (width > frameWidth * 0.9)
        {
            height *= frameWidth * 0.9 / width;
            width = frameWidth * 0.9;
        }
        var margin = Math.Round(frameHeight * 0.03);
        var x = Corner is WebcamCorner.TopLeft or WebcamCorner.BottomLeft ? margin : frameWidth - margin - width;
        var y = Corner is WebcamCorner.TopLeft or WebcamCorner.TopRight ? margin : frameHeight - margin - height;
        return (x, y, width, height);
    }
}

/// <summary>Everything a platform recorder needs to start one recording.</summary>
public sealed record RecordingOptions
{
    public required CaptureTarget Target { get; init; }

    /// <summary>The file to write; the recorder refuses to overwrite an existing one.</summary>
    public required string OutputPath { get; init; }

    /// <summary>Frames per second, 1 to 240.</summary>
    public int FrameRate { get; init; } = 30;

    public VideoQuality Quality { get; init; } = VideoQuality.Standard;

    public bool CaptureCursor { get; init; } = true;
    public bool HighlightPointer { get; init; }
    public bool ShowClicks { get; init; }
    public bool RecordSystemAudio { get; init; }

    /// <summary>Microphone to record, <see cref="AudioDevice.DefaultId"/> for the default one, or null for none.</summary>
    public string? MicrophoneId { get; init; }

    /// <summary>Camera to composite, or null for none.</summary>
    public string? WebcamId { get; init; }

    public WebcamOverlayOptions Webcam { get; init; } = new();

    public PointerEffectOptions Pointer { get; init; } = new();

    /// <summary>Whether the file gets an audio track at all.</summary>
    public bool HasAudio => RecordSystemAudio || MicrophoneId is not null;
}
