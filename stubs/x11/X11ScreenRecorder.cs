// Stands in for the Windows screen recorder (WgcScreenRecorder and WgcRecordingSession, 006):
// `ffmpeg -f x11grab` of the recorded rectangle into an H.264 MP4, with the stand-in camera
// overlaid and the stand-in microphone as the audio track when they are chosen. FFmpeg is the
// `ffmpeg` on PATH (stubs/ffmpeg first, so `libopenh264` is there).
using System.Diagnostics;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Platform.X11;

public sealed class X11ScreenRecorder : IScreenRecorder
{
    public bool IsSupported => true;

    public string OutputExtension => ".mp4";

    public async Task<IRecordingSession> StartAsync(RecordingOptions options, CancellationToken cancellationToken = default)
    {
        // Checked before ffmpeg runs, so an existing file is never touched.
        if (File.Exists(options.OutputPath))
            throw new IOException($"Refusing to overwrite existing file '{options.OutputPath}'.");

        var session = new X11RecordingSession(options);
        try
        {
            await session.StartAsync(cancellationToken);
            return session;
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }
}

/// <summary>
/// One recording. Each stretch between a start or resume and a pause or stop is its own ffmpeg
/// run writing its own part; stop joins the parts (concat demuxer, no re-encode), so paused time
/// is left out of the file as it is of <see cref="Elapsed"/>. ffmpeg is told to finish a part by
/// a `q` on its stdin, and reports its frame counts through `-progress`.
/// </summary>
internal sealed class X11RecordingSession : IRecordingSession
{
    private readonly RecordingOptions _options;
    private readonly object _gate = new();
    private readonly Stopwatch _elapsed = new();
    private readonly Stopwatch _paused = new();
    private readonly List<Segment> _segments = [];
    private readonly string[] _arguments;
    private StandInCameraFeed? _camera;
    private Segment? _current;
    private DateTimeOffset _startedAt;
    private string? _lastError;

    public X11RecordingSession(RecordingOptions options)
    {
        _options = options;
        var target = options.Target;
        var screen = new X11DisplayService().GetVirtualScreenBounds();
        PixelRect area;
        if (target.Kind == CaptureTargetKind.Region)
        {
            area = RegionMath.NormaliseForVideo(target.Region.GetValueOrDefault(), target.Monitor?.Bounds ?? screen)
                ?? throw new ArgumentException("The selected region is too small to record (minimum 64×64 pixels).");
        }
        else
        {
            var rect = target.Kind switch
            {
                CaptureTargetKind.Window => target.Window?.Bounds ?? throw new ArgumentException("Window target requires a window."),
                CaptureTargetKind.AllDisplays => Union(target.Monitors ?? throw new ArgumentException("No displays to record.")),
                _ => target.Monitor?.Bounds ?? throw new ArgumentException("Monitor target requires a monitor."),
            };
            // x11grab refuses an area that leaves the X screen, and H.264 wants even sizes.
            var visible = rect.Intersect(screen);
            if (visible.IsEmpty) throw new ArgumentException("What is to be recorded is not on the screen.");
            var (width, height) = RegionMath.EvenSize(visible.Width, visible.Height);
            area = visible with { Width = width, Height = height };
        }
        FrameSize = (area.Width, area.Height);

        List<string> args =
        [
            "-f", "x11grab", "-framerate", options.FrameRate.ToString(), "-draw_mouse", options.CaptureCursor ? "1" : "0",
            "-video_size", $"{area.Width}x{area.Height}", "-i", $"{X11Native.DisplayName}+{area.X},{area.Y}",
        ];
        // Every input comes before the options of the output.
        if (options.WebcamId is not null) args.AddRange(StandInDevices.CameraInput);
        if (options.MicrophoneId is not null) args.AddRange(StandInDevices.MicrophoneInput);
        if (options.WebcamId is not null)
        {
            var (x, y, width, height) = options.Webcam.Layout(area.Width, area.Height, StandInDevices.CameraWidth, StandInDevices.CameraHeight);
            int Even(double value) => (int)Math.Round(value / 2) * 2;
            args.AddRange(["-filter_complex",
                $"[1:v]scale={Even(width)}:{Even(height)}:force_original_aspect_ratio=increase,crop={Even(width)}:{Even(height)}[cam];" +
                $"[0:v][cam]overlay={Math.Round(x)}:{Math.Round(y)}[v]", "-map", "[v]"]);
        }
        else args.AddRange(["-map", "0:v"]);
        if (options.MicrophoneId is not null)
            args.AddRange(["-map", $"{(options.WebcamId is null ? 1 : 2)}:a", "-c:a", "aac"]);
        var bitrate = RegionMath.SuggestBitrate(area.Width, area.Height, options.FrameRate, options.Quality);
        args.AddRange(["-c:v", "libopenh264", "-b:v", bitrate.ToString(), "-pix_fmt", "yuv420p",
            "-progress", "pipe:1", "-nostats", "-f", "mp4", "-n"]);
        _arguments = [.. args];
    }

    public ILiveCameraFeed? Camera => _camera;

    public RecordingSessionState State { get; private set; }

    public TimeSpan Elapsed => _elapsed.Elapsed;

    public (int Width, int Height) FrameSize { get; }

    public bool CanPause => true;

    public event EventHandler<Exception>? Faulted;

    /// <summary>
    /// Done when ffmpeg reports its first progress: the file is being written. The clock runs from
    /// ffmpeg's start, as the file does (its first progress can come most of a second later).
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        if (_options.WebcamId is not null) _camera = new StandInCameraFeed();
        Segment segment;
        lock (_gate)
        {
            segment = StartSegment();
            _startedAt = DateTimeOffset.Now;
            _elapsed.Start();
        }
        await segment.Started.Task.WaitAsync(ct);
        lock (_gate) State = RecordingSessionState.Recording;
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (State != RecordingSessionState.Recording) return;
            _elapsed.Stop();
            _paused.Start();
            State = RecordingSessionState.Paused;
            End(_current!);
        }
    }

    /// <summary>A new part, and the clock runs again.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            if (State != RecordingSessionState.Paused) return;
            _paused.Stop();
            _elapsed.Start();
            State = RecordingSessionState.Recording;
            StartSegment();
        }
    }

    public async Task<RecordingResult> StopAsync()
    {
        if (State == RecordingSessionState.Stopped)
            throw new InvalidOperationException("Recording already stopped.");

        lock (_gate)
        {
            if (State == RecordingSessionState.Recording) End(_current!);
            State = RecordingSessionState.Stopping;
            _elapsed.Stop();
            _paused.Stop();
        }

        // The timeout is a backstop so an ffmpeg that never finishes cannot strand the UI forever.
        var finished = Task.WhenAll(_segments.Select(s => s.Done));
        if (await Task.WhenAny(finished, Task.Delay(TimeSpan.FromSeconds(60))) != finished)
        {
            State = RecordingSessionState.Faulted;
            throw new TimeoutException("FFmpeg did not finish the recording in time.");
        }
        try
        {
            await finished;
            await JoinAsync();
        }
        catch
        {
            State = RecordingSessionState.Faulted;
            throw;
        }
        _camera?.Dispose();
        _camera = null;

        State = RecordingSessionState.Stopped;
        return new RecordingResult
        {
            OutputPath = _options.OutputPath,
            Duration = _elapsed.Elapsed,
            Width = FrameSize.Width,
            Height = FrameSize.Height,
            FrameRate = _options.FrameRate,
            FramesEncoded = _segments.Sum(s => s.Frames),
            FramesDropped = _segments.Sum(s => s.Dropped),
            PausedDuration = _paused.Elapsed,
            StartedAt = _startedAt,
            HardwareAccelerated = false,
            HasAudio = _options.MicrophoneId is not null
        };
    }

    public async ValueTask DisposeAsync()
    {
        // Still running here only after a failed start or an abandoned session: end it rather
        // than leave it recording.
        foreach (var segment in _segments)
        {
            if (!segment.Process.HasExited) segment.Process.Kill();
            await segment.Process.WaitForExitAsync();
            segment.Process.Dispose();
        }
        _camera?.Dispose();
    }

    private Segment StartSegment()
    {
        var segment = new Segment(StandInDevices.Start([.. _arguments, $"{_options.OutputPath}.part{_segments.Count}"], input: true,
            onError: line => _lastError = line), $"{_options.OutputPath}.part{_segments.Count}");
        _segments.Add(segment);
        _current = segment;
        segment.Done = WatchAsync(segment);
        return segment;
    }

    private static void End(Segment segment)
    {
        segment.Ending = true;
        if (segment.Process.HasExited) return;
        segment.Process.StandardInput.Write('q');
        segment.Process.StandardInput.Flush();
    }

    /// <summary>Reads the part's progress until ffmpeg exits; an exit nobody asked for is a fault.</summary>
    private async Task WatchAsync(Segment segment)
    {
        while (await segment.Process.StandardOutput.ReadLineAsync() is { } line)
        {
            if (line.StartsWith("frame=", StringComparison.Ordinal)) long.TryParse(line[6..], out segment.Frames);
            else if (line.StartsWith("drop_frames=", StringComparison.Ordinal)) long.TryParse(line[12..], out segment.Dropped);
            else if (line.StartsWith("progress=", StringComparison.Ordinal)) segment.Started.TrySetResult();
        }
        await segment.Process.WaitForExitAsync();
        if (segment.Ending && segment.Process.ExitCode == 0) return;

        var error = new InvalidOperationException(_lastError ?? $"FFmpeg stopped recording (exit code {segment.Process.ExitCode}).");
        // Before the first frame StartAsync reports it; after that, the recording has broken.
        segment.Started.TrySetException(error);
        var broken = false;
        lock (_gate)
        {
            if (!segment.Ending && State == RecordingSessionState.Recording)
            {
                _elapsed.Stop();
                State = RecordingSessionState.Faulted;
                broken = true;
            }
        }
        if (broken) Faulted?.Invoke(this, error);
        throw error;
    }

    /// <summary>Moves a single part into place, or joins several without re-encoding.</summary>
    private async Task JoinAsync()
    {
        if (_segments.Count == 1)
        {
            File.Move(_segments[0].Path, _options.OutputPath);
            return;
        }
        var list = _options.OutputPath + ".parts.txt";
        await File.WriteAllLinesAsync(list, _segments.Select(s => $"file '{s.Path.Replace("'", "'\\''")}'"));
        using var join = StandInDevices.Start(["-f", "concat", "-safe", "0", "-i", list, "-c", "copy", "-f", "mp4", "-n", _options.OutputPath],
            onError: line => _lastError = line);
        await join.WaitForExitAsync();
        if (join.ExitCode != 0)
            throw new InvalidOperationException(_lastError ?? $"FFmpeg could not join the recording's parts (exit code {join.ExitCode}).");
        File.Delete(list);
        foreach (var segment in _segments) File.Delete(segment.Path);
    }

    private static PixelRect Union(IReadOnlyList<MonitorInfo> monitors)
    {
        var left = monitors.Min(m => m.Bounds.X);
        var top = monitors.Min(m => m.Bounds.Y);
        return new PixelRect(left, top, monitors.Max(m => m.Bounds.Right) - left, monitors.Max(m => m.Bounds.Bottom) - top);
    }

    private sealed class Segment(Process process, string path)
    {
        public Process Process { get; } = process;
        public string Path { get; } = path;
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Done { get; set; } = Task.CompletedTask;
        public bool Ending { get; set; }
        public long Frames, Dropped;
    }
}
