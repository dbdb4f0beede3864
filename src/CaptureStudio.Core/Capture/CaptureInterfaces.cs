namespace CaptureStudio.Core.Capture;

/// <summary>The platform's screen recorder: starts sessions that write one video file each.</summary>
public interface IScreenRecorder
{
    /// <summary>False where this machine cannot record (an OS too old, a missing API).</summary>
    bool IsSupported { get; }

    /// <summary>Extension of the files the recorder writes, with its dot, e.g. ".mp4".</summary>
    string OutputExtension { get; }

    /// <summary>Starts a session that is already recording when the task completes.</summary>
    Task<IRecordingSession> StartAsync(RecordingOptions options, CancellationToken cancellationToken = default);
}

/// <summary>Takes still pictures of the screen.</summary>
public interface IScreenshotCapturer
{
    /// <summary>
    /// The pixels of <paramref name="rect"/>, given in virtual-desktop pixels (it may start at
    /// negative coordinates); the image has the rectangle's size.
    /// </summary>
    CapturedImage CaptureRect(PixelRect rect);
}

/// <summary>Writes captured pixels as image files and makes thumbnails.</summary>
public interface IImageEncoder
{
    /// <summary>Encodes to <paramref name="output"/>. Quality is 0–100; PNG ignores it.</summary>
    void Encode(CapturedImage image, ImageFormat format, int quality, Stream output);

    /// <summary>A copy no wider than <paramref name="maxWidth"/>, aspect kept, never upscaled.</summary>
    CapturedImage CreateThumbnail(CapturedImage image, int maxWidth);
}

/// <summary>The displays and windows that can be captured.</summary>
public interface IDisplayService
{
    /// <summary>The primary monitor first, then the others from left to right.</summary>
    IReadOnlyList<MonitorInfo> GetMonitors();

    /// <summary>Titled top-level windows, not this program's own.</summary>
    IReadOnlyList<WindowInfo> GetCapturableWindows();

    /// <summary>The window the user is working in, or null.</summary>
    WindowInfo? GetForegroundWindow();

    /// <summary>The monitor that holds most of <paramref name="rect"/>.</summary>
    MonitorInfo GetMonitorForRect(PixelRect rect);

    /// <summary>The union of all monitors.</summary>
    PixelRect GetVirtualScreenBounds();
}

/// <summary>Microphones, cameras and level meters for the recording page.</summary>
public interface IMediaDeviceService
{
    bool SupportsSystemAudio { get; }
    bool SupportsWebcamOverlay { get; }
    bool SupportsLevelMeters { get; }

    IReadOnlyList<AudioDevice> GetMicrophones();

    Task<IReadOnlyList<VideoDevice>> GetCamerasAsync();

    /// <summary>Opens the chosen sources for metering; throws when a device cannot be opened.</summary>
    IAudioMeter StartMeter(bool systemAudio, string? microphoneId);
}

/// <summary>Live input levels for the recording page's meters.</summary>
public interface IAudioMeter : IDisposable
{
    /// <summary>The linear peak (0..1) since the last read; reading resets it.</summary>
    float ReadSystemPeak();

    /// <summary>The linear peak (0..1) since the last read; reading resets it.</summary>
    float ReadMicrophonePeak();
}

/// <summary>A camera that is running, polled for its newest frame by the preview.</summary>
public interface ILiveCameraFeed
{
    /// <summary>The newest BGRA frame, or null before the first one.</summary>
    CameraFrame? Latest { get; }
}
