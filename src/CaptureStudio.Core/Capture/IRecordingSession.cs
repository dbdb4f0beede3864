namespace CaptureStudio.Core.Capture;

/// <summary>
/// An in-progress recording: the capture loop is running and frames are being encoded as they arrive.
/// </summary>
public interface IRecordingSession : IAsyncDisposable
{
    /// <summary>Where the session is in its lifecycle.</summary>
    RecordingSessionState State { get; }

    /// <summary>Time recorded so far — excludes time spent paused.</summary>
    TimeSpan Elapsed { get; }

    /// <summary>Width and height of the encoded video in pixels.</summary>
    (int Width, int Height) FrameSize { get; }

    /// <summary>
    /// The live camera feed this session composites, or null when no camera layer was requested.
    /// </summary>
    ILiveCameraFeed? Camera => null;

    /// <summary>
    /// True while <see cref="Pause"/> actually stops the frame source and
    /// <see cref="Resume"/> would restart it, so the UI must not claim otherwise.
    /// </summary>
    bool CanPause { get; }

    /// <summary>Raised if the capture loop dies midway.</summary>
    event EventHandler<Exception>? Faulted;

    /// <summary>
    /// Only has a real effect while CanPause is true. Time spent paused is left out of Elapsed and
    /// counted in PausedDuration.
    /// </summary>
    void Pause();
    /// <summary>
    /// Restarts the frame source after Pause. Elapsed picks up again from where it stopped.
    /// </summary>
    void Resume();

    /// <summary>Flushes the encoder, finalizes the file, and releases all resources.</summary>
    Task<RecordingResult> StopAsync();
}

/// <summary>The outcome of a completed recording: the file and what is in it.</summary>
public sealed record RecordingResult
{
    /// <summary>
    /// Path of the finalized file written by StopAsync.
    /// </summary>
    public required string OutputPath { get; init; }
    /// <summary>
    /// Recorded time with paused time left out, matching Elapsed.
    /// </summary>
    public required TimeSpan Duration { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// Target cadence in frames per second. Frames the encoder cannot keep up with are counted as
    /// dropped rather than delaying the rest.
    /// </summary>
    public required int FrameRate { get; init; }

    /// <summary>Frames actually written to the file.</summary>
    public required long FramesEncoded { get; init; }

    /// <summary>Frames skipped to hold the realtime cadence (encoder couldn't keep up).</summary>
    public required long FramesDropped { get; init; }

    /// <summary>Total time spent paused and excluded from the output.</summary>
    public required TimeSpan PausedDuration { get; init; }

    /// <summary>
    /// Moment the session began, with its offset kept so the local time can be shown.
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Whether frames travelled through a hardware encoder. False means the software encoder ran.
    /// </summary>
    public required bool HardwareAccelerated { get; init; }

    /// <summary>
    /// Not required, so it stays false unless an audio track was actually set.
    /// </summary>
    public bool HasAudio { get; init; }
}
