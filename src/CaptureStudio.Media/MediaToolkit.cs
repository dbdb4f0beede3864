using Microsoft.Extensions.Logging;

namespace CaptureStudio.Media;

/// <summary>
///     The media side of the application as one object the services and the UI share: where FFmpeg is (or should be),
///     which encoders it has, the conversion queue, and installing or removing a copy for this user.
/// </summary>
public sealed class MediaToolkit
{
    private readonly Func<string> _configuredPath;
    private readonly string _toolsDirectory;
    private readonly ILoggerFactory _loggers;
    private FfmpegInfo? _ffmpeg;
    private EncoderSet? _encoders;
    private bool _searched;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MediaToolkit(Func<string> configuredPath, string toolsDirectory, ILoggerFactory loggers)
    {
        _configuredPath = configuredPath;
        _toolsDirectory = toolsDirectory;
        _loggers = loggers;
        // The runner is built on demand so the queue can exist before FFmpeg is found; a job
        // started while FFmpeg is missing throws here.
        Queue = new MediaJobQueue(() => new FfmpegJobRunner(_ffmpeg ?? throw new InvalidOperationException("FFmpeg is not available."),
            _loggers.CreateLogger<FfmpegJobRunner>()));
    }

    public MediaJobQueue Queue { get; }
    public FfmpegInfo? Ffmpeg => _ffmpeg;
    public EncoderSet? Encoders => _encoders;
    /// <summary>
    /// Ready needs both a located FFmpeg and a finished encoder test.
    /// </summary>
    public bool IsReady => _ffmpeg is not null && _encoders is not null;

    /// <summary>Tools folder; downloaded copies live in its <c>ffmpeg</c> subfolder.</summary>
    public string ToolsDirectory => _toolsDirectory;

    /// <summary>True when the copy in use is the one this app downloaded (so it can remove it again).</summary>
    public bool IsAppInstalled =>
        _ffmpeg is not null && Path.GetFullPath(_ffmpeg.FfmpegPath).StartsWith(
            Path.GetFullPath(Path.Combine(_toolsDirectory, "ffmpeg")), StringComparison.OrdinalIgnoreCase);

    public event Action? Changed;

    /// <summary>Find FFmpeg and test its encoders. Cheap after the first call unless <paramref name="refresh"/> is set.</summary>
    public async Task<bool> EnsureReadyAsync(bool refresh = false, CancellationToken ct = default)
    {
        // The gate stops two callers from locating and testing encoders at once and leaving mixed
        // results.
        await _gate.WaitAsync(ct);
        try
        {
            if (_searched && !refresh) return IsReady;

            // Set before the search so a failed lookup is not retried on every call; only refresh
            // searches again.
            _searched = true;
            _ffmpeg = await FfmpegLocator.LocateAsync(_configuredPath(), _toolsDirectory, ct);
            _encoders = _ffmpeg is null ? null : await EncoderSet.DetectAsync(_ffmpeg, ct);
            _loggers.CreateLogger<MediaToolkit>().LogInformation("FFmpeg: {Path} {Version} ({Licence}); H.264 {H264}, HEVC {Hevc}, VP9 {Vp9}",
                _ffmpeg?.FfmpegPath ?? "not found", _ffmpeg?.Version, _ffmpeg?.LicenceText,
                _encoders?.H264, _encoders?.Hevc, _encoders?.Vp9);
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released so handlers can call back into this object without
        // waiting on it.
        Changed?.Invoke();
        return IsReady;
    }

    /// <summary>Download the build into the tools folder, replacing any copy already there, then switch to it.</summary>
    public async Task InstallAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        await new FfmpegInstaller().InstallAsync(_toolsDirectory, progress, ct);
        await EnsureReadyAsync(refresh: true, ct);
    }

    /// <summary>Remove the downloaded copy. A PATH or configured copy the user installed themselves is never touched.</summary>
    public async Task UninstallAsync()
    {
        // Removing the files while a conversion runs would pull the executable out from under it,
        // so unfinished jobs block this.
        if (Queue.Jobs.Any(j => !j.IsFinished)) throw new InvalidOperationException("Wait for the running conversions to finish first.");
        FfmpegInstaller.Uninstall(_toolsDirectory);
        // Re-locates afterwards, so a PATH or configured copy can take over, or the toolkit
        // becomes not ready.
        await EnsureReadyAsync(refresh: true);
    }

    /// <summary>Probe a single file with the located FFmpeg (cheaper than going through the locator again each time).</summary>
    public Task<MediaInfo> ProbeAsync(string path, CancellationToken ct = default) =>
        new MediaProbe(_ffmpeg ?? throw new InvalidOperationException("FFmpeg is not available.")).ProbeAsync(path, ct);
}
