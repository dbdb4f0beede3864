#region File Header
//=============================================================================
//  CaptureStudio
//-----------------------------------------------------------------------------
//  File            : Services/RecordingService.cs
//  Project         : CaptureStudio.Core
//  Description     : Orchestrates screen recording end to end: creates the
//                    project, asks the platform recorder to capture, tracks
//                    state (idle / recording / paused) and, on stop, finalises
//                    the file and builds the project manifest with its media,
//                    tracks and clips. One recording at a time.
//=============================================================================
#endregion

using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Projects;
using CaptureStudio.Core.Settings;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.Core.Services;

#region Class RecordingService

/// <summary>
/// Runs recordings. Callers provide the target; this service fills in all the
/// options from <see cref="AppSettings"/>, creates a project for the capture and
/// keeps it in sync as the recording progresses. Only one recording may run at a
/// time - <see cref="IsRecording"/> guards against a second start.
/// </summary>
public sealed class RecordingService
{
    #region Constants

    /// <summary>Refuse to start a recording when free space on the projects drive is under this.</summary>
    public const long MinimumFreeBytes = 500L * 1024 * 1024;   // 500 MB

    #endregion

    #region Fields

    private readonly IScreenRecorder _recorder;
    private readonly IScreenshotCapturer _capturer;
    private readonly IImageEncoder _encoder;
    private readonly IProjectService _projects;
    private readonly ISettingsStore _settings;
    private readonly ILogger<RecordingService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    #endregion

    #region Constructors

    public RecordingService(
        IScreenRecorder recorder,
        IScreenshotCapturer capturer,
        IImageEncoder encoder,
        IProjectService projects,
        ISettingsStore settings,
        ILogger<RecordingService> logger)
    {
        _recorder = recorder;
        _capturer = capturer;
        _encoder = encoder;
        _projects = projects;
        _settings = settings;
        _logger = logger;
    }

    #endregion

    #region Events

    /// <summary>Fires when recording starts, pauses, resumes or stops. Raised on the calling thread.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Fires when an in-progress recording fails (e.g. the display it was capturing disappeared).</summary>
    public event EventHandler<Exception>? Faulted;

    /// <summary>
    /// The session's cursor options, built from its <see cref="RecordingSettings"/>. Public so the
    /// picker's live preview can render with exactly the values a recording would use - WYSIWYG.
    /// </summary>
    public static PointerEffectOptions PointerOptions(RecordingSettings r) => new()
    {
        Style = r.PointerStyle,
        Size = r.PointerSize,
        Color = r.PointerColor,
        LeftClickColor = r.LeftClickColor,
        RightClickColor = r.RightClickColor,
        CursorScale = r.CaptureCursor ? r.CursorScale : 1,
        CursorStyle = r.CaptureCursor ? r.CursorStyle : CursorStyle.System,
        CursorColor = r.CursorColor
    };

    #endregion

    #region Properties

    /// <summary>The recording in progress, or <c>null</c> when idle.</summary>
    public ActiveRecording? Current { get; private set; }

    /// <summary>True while a recording (or a pause of one) is running.</summary>
    public bool IsRecording => Current is not null;

    /// <summary>
    /// Whether the camera may be used this session, evaluated as the session starts. False keeps
    /// the webcam out of the recording. Defaults to allowed, which is right for headless callers (CLI, tests).
    /// </summary>
    public Func<bool> CameraAllowed { get; set; } = () => true;

    #endregion

    #region Operations

    /// <summary>
    /// Start recording the target, using the options saved in settings for everything else.
    /// Creates a project folder up front so the video has a place to land even if the recording
    /// is long - the project is then finalised once the recording stops.
    /// </summary>
    /// <param name="target">What to record. Build it from a monitor, region or window enumerator.</param>
    public async Task<ActiveRecording> StartAsync(CaptureTarget target, CancellationToken ct = default)
    {
        // The gate serialises StartAsync and StopAsync, so the Current check below and the
        // assignment of Current cannot interleave with another start or a stop.
        await _gate.WaitAsync(ct);
        try
        {
            if (Current is not null)
                throw new InvalidOperationException("A recording is already in progress.");
            if (!_recorder.IsSupported)
                throw new PlatformNotSupportedException(
                    "Screen recording requires Windows 10 version 2004 or later.");

            var settings = _settings.Current;
            EnsureFreeSpace(settings.ProjectsDirectory);

            var startedAt = DateTimeOffset.Now;
            var name = $"Recording {startedAt:yyyy-MM-dd HH.mm.ss}";
            var handle = await _projects.CreateAsync(name, ProjectStatus.Recording, ct);

            IRecordingSession session;
            try
            {
                // Thumbnail first, before the encoder takes the screen.
                TryWriteThumbnail(handle, target);
                // The file name comes from the recorder's extension; Finalise rebuilds the same
                // relative path, so the manifest entry points at this file only while both use
                // ProjectLayout.ScreenVideoPath with that extension.
                var outputPath = handle.Resolve(ProjectLayout.ScreenVideoPath(_recorder.OutputExtension));
                session = await _recorder.StartAsync(new RecordingOptions
                {
                    Target = target,
                    OutputPath = outputPath,
                    FrameRate = settings.Recording.FrameRate,
                    Quality = settings.Recording.Quality,
                    CaptureCursor = settings.Recording.CaptureCursor,
                    HighlightPointer = settings.Recording.HighlightPointer,
                    ShowClicks = settings.Recording.ShowClicks,
                    RecordSystemAudio = settings.Recording.RecordSystemAudio,
                    MicrophoneId = settings.Recording.MicrophoneId,
                    WebcamId = CameraAllowed() ? settings.Recording.WebcamId : null,
                    Webcam = new WebcamOverlayOptions
                    {
                        Corner = settings.Recording.WebcamCorner,
                        Shape = settings.Recording.WebcamShape,
                        Size = settings.Recording.WebcamSize
                    },
                    Pointer = PointerOptions(settings.Recording)
                }, ct);
            }
            catch
            {
                // Any failure between creating the project and the session starting removes the
                // half-made project, so a failed start leaves no empty recording in the library.
                // Cleanup errors are logged, never thrown, so the original exception is the one
                // rethrown.
                await TryDeleteAsync(handle.Project.Id);
                throw;
            }
            // Subscribed only after the recorder has started; StopAsync unsubscribes before
            // stopping, so Faulted reports only breaks of a live session.
            session.Faulted += OnSessionFaulted;

            // CameraAllowed is evaluated again here rather than reused from the options above, so
            // a delegate that changes its answer between the two calls can make the manifest
            // disagree with what was passed to the recorder.
            handle.Project.Recording = new RecordingInfo
            {
                SourceKind = target.Kind,
                SourceDescription = target.Describe(),
                SourceBounds = GetTargetBounds(target),
                FrameRate = settings.Recording.FrameRate,
                Quality = settings.Recording.Quality,
                CursorCaptured = settings.Recording.CaptureCursor,
                SystemAudio = settings.Recording.RecordSystemAudio,
                Microphone = settings.Recording.MicrophoneId is not null,
                WebcamOverlay = settings.Recording.WebcamId is not null && CameraAllowed(),
                StartedUtc = startedAt.ToUniversalTime()
            };
            // Saved while the project is still in Recording status, so a crash mid-capture leaves
            // a manifest describing the source and settings.
            try
            {
                await _projects.SaveAsync(handle, ct);
            }
            catch
            {
                // The session is already capturing: it is ended and the project removed, so a
                // failed save leaves nothing recording behind an idle service.
                session.Faulted -= OnSessionFaulted;
                await session.DisposeAsync();
                await TryDeleteAsync(handle.Project.Id);
                throw;
            }

            // Current is set last, after the manifest save; if anything above throws, the service
            // stays idle and a new start is allowed.
            Current = new ActiveRecording(handle, session, target, startedAt);
            _logger.LogInformation("Recording started: {Target} -> {Folder}", target.Describe(), handle.FolderPath);
            StateChanged?.Invoke(this, EventArgs.Empty);
            return Current;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Pause the recording, or resume it if already paused. No-op when idle.</summary>
    public void TogglePause()
    {
        // TogglePause does not take the gate, so it may run during a start or stop; it only
        // touches the session it reads here and does nothing when idle.
        var session = Current?.Session;
        if (session is null) return;

        // Only the Paused and Recording states change anything; in any other session state this is
        // a no-op apart from the StateChanged event below.
        if (session.State == RecordingSessionState.Paused) session.Resume();
        else if (session.State == RecordingSessionState.Recording) session.Pause();

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stop the recording, finalise the file and write the project manifest.
    /// The project is marked <see cref="ProjectStatus.Ready"/> on success; if finalising the
    /// file fails the project is kept and marked <see cref="ProjectStatus.Interrupted"/>.
    /// </summary>
    /// <returns>The saved project, or <c>null</c> if nothing was recording.</returns>
    public async Task<ProjectHandle?> StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var active = Current;
            if (active is null) return null;

            // Detach first: Faulted means "the recording broke" and must not fire for an orderly stop.
            var handle = active.Project;
            active.Session.Faulted -= OnSessionFaulted;

            try
            {
                // Stop uses no caller token: once stopping has begun, finalising and saving run to
                // completion so the file and manifest are not left half-written.
                var result = await active.Session.StopAsync();
                Finalise(handle, result);
                await _projects.SaveAsync(handle, CancellationToken.None);
                _logger.LogInformation("Recording saved: {Path} ({Duration}, {Frames} frames, {Dropped} dropped)",
                    result.OutputPath, result.Duration, result.FramesEncoded, result.FramesDropped);
                return handle;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Recording failed to finalise for project {ProjectId}", handle.Project.Id);
                // The project is kept, not deleted, on a failed finalise, since the captured file
                // may still be partly usable; its status records that it is incomplete.
                handle.Project.Status = ProjectStatus.Interrupted;
                await _projects.SaveAsync(handle, CancellationToken.None);
                throw new RecordingFailedException("The recording could not be finalised. The project was kept and marked as interrupted.", ex);
            }
            finally
            {
                // Runs on success and failure alike, so the session is always disposed, the
                // service always returns to idle and listeners always hear of the stop.
                await active.Session.DisposeAsync();
                Current = null;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    #endregion

    #region Private Methods

    /// <summary>Record the captured file as a media asset and place a clip for it on a fresh screen track.</summary>
    private void Finalise(ProjectHandle handle, RecordingResult result)
    {
        var project = handle.Project;
        var info = new FileInfo(result.OutputPath);

        var asset = new MediaAsset
        {
            Kind = MediaKind.ScreenVideo,
            RelativePath = ProjectLayout.ScreenVideoPath(_recorder.OutputExtension),
            Duration = result.Duration,
            Width = result.Width,
            Height = result.Height,
            FrameRate = result.FrameRate,
            SizeBytes = info.Exists ? info.Length : null,
            HasAudio = result.HasAudio
        };
        // Removing any asset with the same path first keeps exactly one screen-video entry if a
        // project is finalised more than once.
        project.Media.RemoveAll(m => m.RelativePath == asset.RelativePath);
        project.Media.Add(asset);

        if (project.Recording is { } recording)
        {
            recording.Duration = result.Duration;
            recording.PausedDuration = result.PausedDuration;
            recording.FramesEncoded = result.FramesEncoded;
            recording.FramesDropped = result.FramesDropped;
            recording.HardwareAccelerated = result.HardwareAccelerated;
            recording.HasAudio = result.HasAudio;
        }

        // Seed the timeline with the full recording on one track, trimmed to its length.
        project.Timeline.Tracks.Clear();
        project.Timeline.Tracks.Add(new Track
        {
            Kind = TrackKind.ScreenVideo,
            Name = "Screen",
            Clips =
            {
                new Clip
                {
                    // The clip covers the whole source, for example a 90 s recording gives
                    // SourceIn 0 and SourceOut 90 s placed at timeline 0.
                    MediaId = asset.Id,
                    TimelineStart = TimeSpan.Zero,
                    SourceIn = TimeSpan.Zero,
                    SourceOut = result.Duration
                }
            }
        });
        // Ready is set only after media, stats and timeline are all filled in; if anything above
        // throws, StopAsync marks the project Interrupted instead.
        project.Status = ProjectStatus.Ready;
    }

    private void OnSessionFaulted(object? sender, Exception ex)
    {
        _logger.LogError(ex, "Recording session faulted");
        // Raised on whatever thread the session faults on, not necessarily the caller's.
        Faulted?.Invoke(this, ex);
    }

    /// <summary>Grab a small PNG of what's being recorded, for the library grid.</summary>
    /// <remarks>
    /// Best-effort: a missing thumbnail is cosmetic. Skipped when the target's bounds
    /// cannot be worked out up front.
    /// </remarks>
    private void TryWriteThumbnail(ProjectHandle handle, CaptureTarget target)
    {
        try
        {
            var bounds = GetTargetBounds(target);
            // An empty rectangle is the default produced when the target lacks a region, window or
            // monitor, so nothing is captured for it.
            if (bounds.IsEmpty) return;

            // The thumbnail is at most 480 pixels wide, at full PNG quality.
            var thumbnail = _encoder.CreateThumbnail(_capturer.CaptureRect(bounds), maxWidth: 480);
            using var stream = File.Create(handle.Resolve(ProjectLayout.ThumbnailPath));
            _encoder.Encode(thumbnail, ImageFormat.Png, quality: 100, stream);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not create project thumbnail");
        }
    }

    /// <summary>Bounding box of a target, in physical pixels, if it can be worked out up front.</summary>
    private static PixelRect GetTargetBounds(CaptureTarget target) => target.Kind switch
    {
        CaptureTargetKind.Region => target.Region ?? default,
        CaptureTargetKind.Window => target.Window?.Bounds ?? default,
        // Multi-display recordings span the union of all monitors.
        CaptureTargetKind.AllDisplays when target.Monitors is { Count: > 0 } monitors =>
            monitors.Skip(1).Aggregate(monitors[0].Bounds, (a, m) => Union(a, m.Bounds)),
        _ => target.Monitor?.Bounds ?? default
    };

    /// <summary>
    /// Right and Bottom are exclusive edges, so width is the rightmost edge minus the leftmost X.
    /// </summary>
    private static PixelRect Union(PixelRect a, PixelRect b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        return new PixelRect(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }

    /// <summary>
    /// Refuse to start a recording onto a nearly-full drive: a long recording on a full disk
    /// loses the whole file at finalisation, which is worse than not starting at all.
    /// </summary>
    /// <remarks>
    /// Best-effort - an unresolvable volume or a drive that is not ready proceeds; the encoder's own
    /// first write reports the real failure.
    /// </remarks>
    private static void EnsureFreeSpace(string directory)
    {
        try
        {
            // Resolves relative paths against the current directory first, so a relative projects
            // folder still finds its drive.
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            if (string.IsNullOrEmpty(root)) return;
            var drive = new DriveInfo(root);
            // A drive that is not ready is let through; only a ready drive below 500 MB blocks the
            // start.
            if (drive.IsReady && drive.AvailableFreeSpace < MinimumFreeBytes)
                throw new IOException(
                    $"Only {FileSystemHelper.FormatBytes(drive.AvailableFreeSpace)} free on {drive.Name}. " +
                    "Free up space or choose another projects folder in Settings.");
        }
        catch (ArgumentException)
        {
            // Unresolvable path - let the encoder produce its own error at first write.
        }
    }

    private async Task TryDeleteAsync(Guid projectId)
    {
        try { await _projects.DeleteAsync(projectId, CancellationToken.None); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not clean up project {ProjectId} after failed start", projectId); }
    }

    #endregion
}

/// <summary>A recording could not be finalised into a complete file.</summary>
public sealed class RecordingFailedException : Exception
{
    public RecordingFailedException(string message, Exception inner) : base(message, inner) { }
}

#endregion

#region Record ScreenshotResult

/// <summary>What a screenshot produced: the saved record and the pixels it was made from.</summary>
/// <param name="Record">Where it landed.</param>
/// <param name="Image">The captured pixels, for anything that wants to show them without reading the file back.</param>
public sealed record ScreenshotResult(ScreenshotRecord Record, CapturedImage Image);

#endregion

#region Class ScreenshotService

/// <summary>
/// Captures still images and records them in the screenshot history.
/// </summary>
public sealed class ScreenshotService
{
    #region Fields

    private readonly IScreenshotCapturer _capturer;
    private readonly IImageEncoder _encoder;
    private readonly IScreenshotRepository _repository;
    private readonly ISettingsStore _settings;
    private readonly string _thumbnailsDirectory;
    private readonly ILogger<ScreenshotService> _logger;

    #endregion

    #region Constructors

    public ScreenshotService(
        IScreenshotCapturer capturer,
        IImageEncoder encoder,
        IScreenshotRepository repository,
        ISettingsStore settings,
        string thumbnailsDirectory,
        ILogger<ScreenshotService> logger)
    {
        _capturer = capturer;
        _encoder = encoder;
        _repository = repository;
        _settings = settings;
        _thumbnailsDirectory = thumbnailsDirectory;
        _logger = logger;
    }

    #endregion

    #region Events

    /// <summary>Fires after a screenshot has been saved and recorded. Raised on the capturing thread.</summary>
    public event EventHandler<ScreenshotRecord>? Captured;

    #endregion

    #region Operations

    /// <summary>Grab still pixels from the screen. Cheap and synchronous - the slow part is <see cref="SaveAsync"/>.</summary>
    public CapturedImage Grab(PixelRect rect) => _capturer.CaptureRect(rect);

    /// <param name="image">Source pixels, caller-owned; not disposed here.</param>
    /// <param name="sourceDescription">Human-readable label for history, e.g. "Primary display".</param>
    /// <param name="baseName">File name to save under (extension comes from settings, the name is uniquified). Null = timestamped.</param>
    public async Task<ScreenshotResult> SaveAsync(CapturedImage image, string sourceDescription,
        CancellationToken ct = default, string? baseName = null)
    {
        var settings = _settings.Current.Screenshot;
        var folder = _settings.Current.ScreenshotsDirectory;
        // Both folders are created on every save, so a deleted or changed folder in settings is
        // recreated rather than failing.
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(_thumbnailsDirectory);

        var id = Guid.NewGuid();
        var now = DateTimeOffset.Now;
        var baseFileName = baseName ?? $"Screenshot {now:yyyy-MM-dd HH.mm.ss}";
        // The base name is uniquified here, and CreateNew below still throws instead of
        // overwriting if another file takes the path in between.
        var path = FileSystemHelper.GetUniqueFilePath(folder, baseFileName, settings.Format.FileExtension());
        // Thumbnails are named by the record id, so they never collide even when two screenshots
        // share a base name.
        var thumbnailPath = Path.Combine(_thumbnailsDirectory, $"{id:N}.png");

        // Encoding runs off the calling thread; the token only prevents the work from starting and
        // does not stop an encode in progress.
        await Task.Run(() =>
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                _encoder.Encode(image, settings.Format, settings.JpegQuality, stream);

            using var thumbStream = new FileStream(thumbnailPath, FileMode.Create, FileAccess.Write);
            // History thumbnails are at most 320 pixels wide and always PNG, whatever format the
            // screenshot itself uses.
            _encoder.Encode(_encoder.CreateThumbnail(image, maxWidth: 320), ImageFormat.Png, quality: 100, thumbStream);
        }, ct);

        var record = new ScreenshotRecord
        {
            Id = id,
            FilePath = path,
            ThumbnailPath = thumbnailPath,
            Width = image.Width,
            Height = image.Height,
            Format = settings.Format,
            SizeBytes = new FileInfo(path).Length,
            CreatedUtc = now.ToUniversalTime(),
            SourceDescription = sourceDescription
        };
        // The history record is added only after both files are written; if encoding throws,
        // nothing is recorded, though a file already written stays on disk.
        await _repository.AddAsync(record, ct);
        _logger.LogInformation("Screenshot saved: {Path} ({Width}x{Height})", path, image.Width, image.Height);
        Captured?.Invoke(this, record);
        return new ScreenshotResult(record, image);
    }

    /// <summary>Capture a region of the screen, save it as configured and record it in history.</summary>
    public Task<ScreenshotResult> CaptureAsync(PixelRect rect, string sourceDescription, CancellationToken ct = default) =>
        SaveAsync(Grab(rect), sourceDescription, ct);

    /// <summary>Most recent screenshots first.</summary>
    public Task<IReadOnlyList<ScreenshotRecord>> GetHistoryAsync(int limit = 200, CancellationToken ct = default) =>
        _repository.GetRecentAsync(limit, ct);

    /// <summary>Remove a screenshot from history and delete its files.</summary>
    public async Task DeleteAsync(ScreenshotRecord record, bool deleteFile, CancellationToken ct = default)
    {
        // The history entry is removed before the files, so a file that cannot be deleted never
        // leaves a record pointing at it.
        await _repository.RemoveAsync(record.Id, ct);
        TryDelete(record.ThumbnailPath);
        if (deleteFile) TryDelete(record.FilePath);
    }

    private void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Only IOException is logged and ignored; other failures such as denied access propagate
        // after the record is already gone.
        try { File.Delete(path); }
        catch (IOException ex) { _logger.LogWarning(ex, "Could not delete {Path}", path); }
    }

    #endregion
}

#endregion
