using System.Diagnostics;
using System.Text.Json.Nodes;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.Capture.Mac;

/// <summary>
/// One run of <c>capturestudio-helper record</c>, which captures, composites and encodes on its
/// own; this side only starts it, watches it and tells it to finish.
///
/// <para>The conversation is the helper's line protocol (see <see cref="MacHelper"/>): the
/// <see cref="MacHelper.RecordConfig"/> JSON goes in as the first stdin line and the helper answers
/// one JSON line once it is recording (<c>width</c> and <c>height</c> of the video, or an
/// <c>error</c>). Closing stdin tells it that nothing more follows, as it does for
/// <c>devices</c>: the helper then finishes the file, answers a last JSON line (<c>frames</c>,
/// <c>dropped</c> and <c>hardware</c> when it knows them, or an <c>error</c>) and exits.
/// Its stderr is read all along, so a chatty helper never blocks on a full pipe, and its last
/// line is the message when it fails without saying why on stdout.</para>
/// </summary>
internal sealed class MacRecordingSession : IRecordingSession
{
    private readonly RecordingOptions _options;
    private readonly Stopwatch _elapsed = new();
    private readonly string? _cameraPreviewPath;
    private readonly MacCameraFeed? _camera;
    private Process? _process;
    private Task<JsonObject>? _finished;
    private DateTimeOffset _startedAt;
    private string? _lastError;
    private volatile bool _stopping;

    public MacRecordingSession(RecordingOptions options)
    {
        _options = options;
        // The helper writes the camera's frames to this file for the live preview; it is only
        // asked to when a webcam is recorded.
        if (options.WebcamId is not null)
        {
            _cameraPreviewPath = Path.Combine(Path.GetTempPath(), $"capturestudio-camera-{Guid.NewGuid():N}.bgra");
            _camera = new MacCameraFeed(_cameraPreviewPath);
        }
    }

    /// <summary>The helper's camera preview, or null when this recording has no webcam.</summary>
    public ILiveCameraFeed? Camera => _camera;

    /// <inheritdoc />
    public RecordingSessionState State { get; private set; }

    /// <inheritdoc />
    public TimeSpan Elapsed => _elapsed.Elapsed;

    /// <summary>The helper has no pause: it records until it is told to finish.</summary>
    public bool CanPause => false;

    /// <inheritdoc />
    public (int Width, int Height) FrameSize { get; private set; }

    /// <inheritdoc />
    public event EventHandler<Exception>? Faulted;

    public async Task StartAsync(CancellationToken ct)
    {
        // Built first, so a target the helper cannot record never starts it.
        var config = MacHelper.RecordConfig(_options, _cameraPreviewPath);
        _process = Process.Start(MacHelper.StartInfo("record"))!;
        _process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
                _lastError = e.Data;
        };
        _process.BeginErrorReadLine();

        await _process.StandardInput.WriteLineAsync(config);
        await _process.StandardInput.FlushAsync(ct);

        var reply = await ReadReplyAsync(ct);
        FrameSize = ((int?)reply["width"] ?? 0, (int?)reply["height"] ?? 0);
        _startedAt = DateTimeOffset.UtcNow;
        _elapsed.Start();
        State = RecordingSessionState.Recording;
        // The next line only comes when the helper finishes: after stop, or when it dies midway.
        _finished = WatchAsync();
    }

    public void Pause()
    {
    }

    public void Resume()
    {
    }

    public async Task<RecordingResult> StopAsync()
    {
        if (State == RecordingSessionState.Stopped)
            throw new InvalidOperationException("Recording already stopped.");

        _stopping = true;
        State = RecordingSessionState.Stopping;
        _elapsed.Stop();
        _process!.StandardInput.Close();

        // The timeout is a backstop so a helper that never finishes cannot strand the UI forever.
        var done = await Task.WhenAny(_finished!, Task.Delay(TimeSpan.FromSeconds(60)));
        if (!ReferenceEquals(done, _finished))
        {
            State = RecordingSessionState.Faulted;
            throw new TimeoutException("The capture helper did not finish in time.");
        }

        JsonObject reply;
        try
        {
            reply = await _finished;
        }
        catch
        {
            State = RecordingSessionState.Faulted;
            throw;
        }

        State = RecordingSessionState.Stopped;
        return new RecordingResult
        {
            OutputPath = _options.OutputPath,
            Duration = _elapsed.Elapsed,
            Width = FrameSize.Width,
            Height = FrameSize.Height,
            // The frame rate the helper was given (RecordConfig clamps it).
            FrameRate = Math.Clamp(_options.FrameRate, 1, 120),
            FramesEncoded = (long?)reply["frames"] ?? 0,
            FramesDropped = (long?)reply["dropped"] ?? 0,
            PausedDuration = TimeSpan.Zero,
            StartedAt = _startedAt,
            HardwareAccelerated = (bool?)reply["hardware"] ?? false,
            HasAudio = _options.HasAudio
        };
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is not null)
        {
            // Still running here only after a failed start or an abandoned session: end it rather
            // than leave it recording.
            if (!_process.HasExited)
                _process.Kill();
            await _process.WaitForExitAsync();
            _process.Dispose();
        }

        _camera?.Dispose();
    }

    /// <summary>The helper's last answer once it has exited; a fault if it ends untold.</summary>
    private async Task<JsonObject> WatchAsync()
    {
        try
        {
            var reply = await ReadReplyAsync(CancellationToken.None);
            await _process!.WaitForExitAsync();
            return _stopping ? reply : throw new InvalidOperationException(_lastError ?? "The capture helper stopped recording on its own.");
        }
        catch (Exception ex) when (!_stopping)
        {
            _elapsed.Stop();
            State = RecordingSessionState.Faulted;
            Faulted?.Invoke(this, ex);
            throw;
        }
    }

    /// <summary>The helper's next JSON line; its error, or its last stderr line, if it has none.</summary>
    private async Task<JsonObject> ReadReplyAsync(CancellationToken ct)
    {
        var line = await _process!.StandardOutput.ReadLineAsync(ct);
        if (line is null)
        {
            // Waiting for the exit also drains stderr, so its last line is in hand.
            await _process.WaitForExitAsync(ct);
            throw new InvalidOperationException(_lastError ?? $"The capture helper stopped (exit code {_process.ExitCode}).");
        }

        var reply = JsonNode.Parse(line) as JsonObject
            ?? throw new InvalidOperationException("The capture helper sent an unreadable answer.");
        if ((string?)reply["error"] is { } error)
            throw new InvalidOperationException(error);
        return reply;
    }
}
