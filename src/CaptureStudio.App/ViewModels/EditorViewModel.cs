/*
 * Drives the video editor page. It opens a recording, optionally with its project folder, and
 * keeps one EditSession for it. It turns the session's document into timeline data, list rows,
 * overlay state and preview frames. Commands from the view call into the session, and each session
 * Changed event goes through OnSessionChanged. That handler refreshes the bound state, asks for a
 * still frame and restarts an 800 ms timer that writes the document back into the project.
 * Playback either takes frames from a live PreviewStream or, when none starts, seeks a still on
 * each tick, while a stopwatch moves the playhead.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CaptureStudio.App.Editor;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Core.Projects;
using CaptureStudio.App.Platform;
using CaptureStudio.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// The video editor: preview with zoom/caption overlays, a timeline with the cuts, speed and zoom
/// regions and captions, and export with format and quality choices. Every change is recorded in the
/// session (so it can be undone) and saved into the open project a moment later.
/// </summary>
public sealed partial class EditorViewModel : ObservableObject
{
    /// <summary>
    /// Injected services, all set once in the constructor; _licence answers feature checks by key
    /// string, and _projects loads and saves the project that edits are written into.
    /// </summary>
    private readonly LicenceService _licence;
    private readonly IPlatformIntegration _platform;
    private readonly MediaToolkit _toolkit;
    private readonly IProjectService _projects;
    private readonly DialogService _dialogs;
    private readonly EditExportService _exports;
    private readonly TemplateStore _templates;
    private readonly ILogger<EditorViewModel> _logger;
    /// <summary>
    /// Debounce timer for saving: OnSessionChanged stops and restarts it on every edit, so a burst
    /// of edits leads to one SaveAsync 800 ms after the last one. SaveAsync stops it again, so each
    /// burst causes at most one timed save.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// Fires Tick about every 15 ms at render priority while playing; StopPlayback and Close stop
    /// it.
    /// </summary>
    private readonly DispatcherTimer _playTimer;
    /// <summary>
    /// Decoded still frames keyed by source time in tenths of a second (see RequestFrame);
    /// _frameOrder keeps insertion order so Cache can evict the oldest once more than 120 are held.
    /// </summary>
    private readonly Dictionary<long, Bitmap> _frameCache = [];
    private readonly Queue<long> _frameOrder = new();
    /// <summary>
    /// Click events read next to the open video by ClickLog.Load; empty when nothing is open or no
    /// clicks were logged, which hides auto-zoom through HasClickLog.
    /// </summary>
    private IReadOnlyList<ClickEvent> _clicks = Array.Empty<ClickEvent>();
    /// <summary>
    /// Cancellation source of the newest still-frame decode; each RequestFrame cancels the one
    /// before, and the finally block compares against it to tell whether its decode is still the
    /// newest.
    /// </summary>
    private CancellationTokenSource? _frameRequest;
    /// <summary>
    /// Set while a still-frame decode is running; during playback without a stream, new requests
    /// are skipped while it is set, so ticks do not pile up decodes.
    /// </summary>
    private bool _frameBusy;
    /// <summary>
    /// Playhead seconds where the current play run began; the position during play is this value
    /// plus the elapsed time on _playClock.
    /// </summary>
    private double _playStart;
    private readonly Stopwatch _playClock = new();
    /// <summary>
    /// Set while OnSelectedSegmentChanged copies the segment's speed into SelectedSpeed, so
    /// OnSelectedSpeedChanged does not write that value back into the session as an edit.
    /// </summary>
    private bool _syncingSpeed;

    // A live preview stream replaces seeking per tick while playback is running.
    private PreviewStream? _stream;
    /// <summary>
    /// Two bitmaps for stream frames: ShowStreamFrame writes into the back one and then swaps them,
    /// so PreviewFrame points at a bitmap that is not being written.
    /// </summary>
    private WriteableBitmap? _streamFront;
    private WriteableBitmap? _streamBack;

    // False until the first decoded frame of a play run has arrived; the position clock starts AT that frame so
    // decoder warm-up does not strand the playhead ahead of the picture.
    private bool _clockStarted;

    // True while Playhead is advancing from the stream/clock — the seek path then stays out.
    private bool _ticking;
    /// <summary>
    /// Built from EditSession.Speeds with labels such as "1.5×"; the constructor picks the fourth
    /// entry as the starting choice, so the order of that list decides the default speed.
    /// </summary>
    public IReadOnlyList<Choice<double>> Speeds { get; } = EditSession.Speeds.Select(s => new Choice<double>(s, $"{s:0.##}×")).ToList();
    public IReadOnlyList<Choice<ExportFormat>> Formats { get; } =
    [
        new(ExportFormat.Mp4, "MP4 (H.264)"), new(ExportFormat.WebM, "WebM (VP9)"), new(ExportFormat.Gif, "Animated GIF")
    ];
    public IReadOnlyList<Choice<QualityLevel>> Qualities { get; } =
    [
        new(QualityLevel.High, "High"), new(QualityLevel.Balanced, "Balanced"), new(QualityLevel.Small, "Smaller file")
    ];
    /// <summary>
    /// Values are maximum output heights; 0 means keep the recording's height, which Export
    /// resolves against Info.Height before the 1080p licence check.
    /// </summary>
    public IReadOnlyList<Choice<int>> Resolutions { get; } =
    [
        new(0, "Same as recording"), new(2160, "4K (2160p)"), new(1440, "1440p"), new(1080, "1080p"), new(720, "720p"), new(480, "480p")
    ];
    public IReadOnlyList<CaptionPosition> CaptionPositions { get; } = [CaptionPosition.Bottom, CaptionPosition.Top, CaptionPosition.Middle];
    public ObservableCollection<ZoomRow> Zooms { get; } = [];
    public ObservableCollection<CaptionRow> Captions { get; } = [];
    public ObservableCollection<Choice<string?>> Templates { get; } = [];
    public ObservableCollection<AnnotationRow> Annotations { get; } = [];
    public IReadOnlyList<Choice<AnnotationKind>> AnnotationKinds { get; } =
    [
        new(AnnotationKind.Arrow, "Arrow"), new(AnnotationKind.Line, "Line"), new(AnnotationKind.Rect, "Box"), new(AnnotationKind.Ellipse, "Circle"),
        new(AnnotationKind.Highlight, "Highlight"), new(AnnotationKind.Text, "Text"), new(AnnotationKind.Bubble, "Bubble"), new(AnnotationKind.Step, "Step"),
        new(AnnotationKind.Blur, "Blur"), new(AnnotationKind.Dim, "Spotlight")
    ];
    /// <summary>
    /// Hex values with labels; the first entry is the default for NewAnnotationColor, while shapes
    /// added by AddAnnotation take their colour from NewShapeColor.
    /// </summary>
    public IReadOnlyList<Choice<string>> AnnotationColors { get; } =
    [
        new("#EF4444", "Red"), new("#F59E0B", "Amber"), new("#22C55E", "Green"), new("#22D3EE", "Cyan"),
        new("#3B82F6", "Blue"), new("#FFFFFF", "White"), new("#111827", "Black")
    ];

    public FfmpegSetupViewModel Setup { get; }
    public MediaQueueViewModel Queue { get; }

    /// <summary>
    /// Wires the services, builds both timers, sets default choices and registers for messenger
    /// events; nothing is open until an OpenMediaMessage for the editor page arrives or OpenAsync
    /// is called.
    /// </summary>
    public EditorViewModel(MediaToolkit toolkit, FfmpegSetupViewModel setup, MediaQueueViewModel queue, IProjectService projects, DialogService dialogs,
        EditExportService exports, TemplateStore templates, LicenceService licence, IPlatformIntegration platform, ILogger<EditorViewModel> logger)
    {
        _licence = licence;
        _platform = platform;
        _toolkit = toolkit;
        Setup = setup;
        Queue = queue;
        _projects = projects;
        _dialogs = dialogs;
        _exports = exports;
        _templates = templates;
        _logger = logger;
        // The handler awaits SaveAsync, which stops this timer first, so it works as a one-shot
        // until the next session change starts it again.
        _saveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(800), DispatcherPriority.Background, async (_, _) => await SaveAsync());
        _playTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Render, (_, _) => Tick());
        // The defaults are assigned to the backing fields rather than the properties, so the
        // generated change hooks (speed, template, estimate) do not run before a session exists.
        _selectedFormat = Formats[0];
        _selectedQuality = Qualities[0];
        _selectedResolution = Resolutions[0];
        _selectedSpeed = Speeds[3];
        _newAnnotationKind = AnnotationKinds[0];
        _newAnnotationColor = AnnotationColors[0];

        // Registered weakly against this instance, and the handler receives the view model as vm,
        // so the lambda captures nothing. Only messages for the "editor" page open a file here;
        // the task is not awaited, so OpenAsync reports its own failures in a dialog.
        WeakReferenceMessenger.Default.Register<EditorViewModel, OpenMediaMessage>(this, (vm, m) =>
        {
            if (m.PageKey == "editor")
            {
                vm.OpenAsync(m.MediaPath, m.ProjectPath);
            }
        });
        // The project this editor shows is going away — letting the save timer re-save it would bring back
        // the deleted project.json as an orphan.
        WeakReferenceMessenger.Default.Register<EditorViewModel, ProjectDeletingMessage>(this, (vm, m) =>
        {
            if (vm.Shows(m.FolderPath))
            {
                vm.Close(save: false);
                vm.Status = "The video was deleted, so it was closed in the editor.";
            }
        });
        // The library changed on disk — if the open video's file is gone, drop the preview instead of
        // holding a dead source.
        WeakReferenceMessenger.Default.Register<EditorViewModel, LibraryChangedMessage>(this, (vm, _) =>
        {
            // Only reacts when a video is open and its file has vanished; closing without saving
            // keeps a save from writing edits for a source that no longer exists.
            if (vm.HasVideo && vm.SourcePath is { } sp && !File.Exists(sp))
            {
                vm.Close(save: false);
                vm.Status = "The video is no longer on disk, so it was closed in the editor.";
            }
        });
        // When FFmpeg setup becomes ready, a file that OpenAsync parked in PendingPath because the
        // toolkit was missing is opened now, together with the project folder that came with it.
        setup.ReadyChanged += () =>
        {
            if (PendingPath is { } pending)
            {
                OpenAsync(pending, PendingProject);
            }
        };
        // Fills Templates so that the "No template" entry exists before OpenAsync looks up a
        // template by id.
        LoadTemplates();
    }

    /// <summary>
    /// Bindable state generated by the toolkit: each field becomes a public property, and where a
    /// partial On...Changed method exists further down, that method runs when the value actually
    /// changes.
    /// </summary>
    [ObservableProperty] private bool _hasVideo;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _title = "No video open";
    [ObservableProperty] private string _sourceSummary = string.Empty;
    [ObservableProperty] private TimelineData _timeline = TimelineData.Empty;
    /// <summary>
    /// Position on the output timeline in seconds, after cuts and speed changes, not source time;
    /// RequestFrame maps it back to the source with OutputToSource.
    /// </summary>
    [ObservableProperty] private double _playhead;
    [ObservableProperty] private string _timeText = "0:00.0 / 0:00.0";
    [ObservableProperty] private Bitmap? _previewFrame;
    /// <summary>
    /// Zoom transform for the preview, set by UpdateOverlayPreview from the zoom regions at the
    /// playhead; the centre is in normalised frame coordinates.
    /// </summary>
    [ObservableProperty] private double _previewScale = 1;
    [ObservableProperty] private double _previewCenterX = 0.5;
    [ObservableProperty] private double _previewCenterY = 0.5;
    [ObservableProperty] private string? _activeCaption;
    [ObservableProperty] private CaptionPosition _activeCaptionPosition;
    /// <summary>
    /// Index of the segment under the playhead, or -1 before one is located;
    /// OnSelectedSegmentChanged copies that segment's speed into SelectedSpeed.
    /// </summary>
    [ObservableProperty] private int _selectedSegment = -1;
    [ObservableProperty] private Choice<double>? _selectedSpeed;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private string _newCaptionText = string.Empty;
    [ObservableProperty] private CaptionPosition _newCaptionPosition;
    [ObservableProperty] private double _newCaptionSeconds = 3;
    [ObservableProperty] private double _zoomScale = 2;
    [ObservableProperty] private double _zoomSeconds = 3;
    [ObservableProperty] private Choice<string?>? _selectedTemplate;
    [ObservableProperty] private Choice<ExportFormat>? _selectedFormat;
    [ObservableProperty] private Choice<QualityLevel>? _selectedQuality;
    [ObservableProperty] private Choice<int>? _selectedResolution;
    [ObservableProperty] private bool _reduceNoise;
    [ObservableProperty] private string _exportEstimate = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;
    /// <summary>
    /// Shapes active at the playhead; UpdateOverlayPreview replaces the list only when the old or
    /// new one is non-empty, which avoids change notifications while no shapes are on screen.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<VideoAnnotation> _visibleAnnotations = Array.Empty<VideoAnnotation>();
    [ObservableProperty] private Guid? _selectedAnnotationId;
    [ObservableProperty] private Choice<AnnotationKind>? _newAnnotationKind;
    [ObservableProperty] private Choice<string>? _newAnnotationColor;
    [ObservableProperty] private double _newAnnotationSeconds = 3;

    /// <summary>Hex colour for new shapes; the picker sets it, so the shape colour choice is separate
    /// from the shared list above.</summary>
    public string NewShapeColor { get; set; } = "#EF4444";
    [ObservableProperty] private bool _hasMusic;
    [ObservableProperty] private string _musicName = string.Empty;
    /// <summary>
    /// Volume as a percentage for the slider; the document stores it as a fraction, so 30 here
    /// becomes 0.3 in ChooseMusic and UpdateMusic, and Refresh turns 0.3 back into 30.
    /// </summary>
    [ObservableProperty] private double _musicVolume = 30;
    [ObservableProperty] private bool _musicLoop = true;
    [ObservableProperty] private bool _musicDuck = true;

    /// <summary>Where new zooms point, in normalised frame coordinates; clicking the preview sets
    /// it and the inspector shows it for any zoom.</summary>
    public (double X, double Y) ZoomTarget { get; private set; } = (0.5, 0.5);

    // Inspector fields for the selected shape.
    [ObservableProperty] private string _selectedText = string.Empty;
    /// <summary>
    /// Inspector values in display units: the font size is the stored value times 100 and the
    /// thickness the stored value times 1000, rounded to one decimal by LoadSelection; the change
    /// hooks divide back, so 5 here stores 0.05.
    /// </summary>
    [ObservableProperty] private double _selectedFontSize = 5;
    [ObservableProperty] private double _selectedThickness = 6;
    [ObservableProperty] private double _selectedStrength = 6;
    [ObservableProperty] private double _selectedSeconds = 3;
    [ObservableProperty] private bool _selectedBold = true;

    /// <summary>Clicks were recorded for this video, so auto-zoom has something to follow.</summary>
    public bool HasClickLog => _clicks.Count > 0;

    /// <summary>
    /// Singular wording only for exactly one click; with no clicks the plural branch reads "0
    /// clicks were recorded."
    /// </summary>
    public string ClickCountText => _clicks.Count == 1 ? "1 click was recorded." : $"{_clicks.Count} clicks were recorded.";

    /// <summary>
    /// Adds a zoom around every recorded click that is not already zoomed in.
    /// </summary>
    [RelayCommand]
    private async Task AutoZoom()
    {
        // Returns without a message when no video is open or no clicks were logged.
        if (Session is null || _clicks.Count == 0)
        {
            return;
        }

        // The licence check runs after the cheap checks, so the explanation appears only when
        // there is something to zoom.
        if (!_licence.IsEnabled("editor.autozoom"))
        {
            await _dialogs.ShowMessageAsync("Auto-zoom is a Pro feature",
                $"Auto-zoom on clicks is not included in the {_licence.State.Edition.Name} edition. You can still add zooms by hand with Add zoom. See the Licence page to get Pro.");
            return;
        }

        // Scale follows the zoom controls, as with Add zoom.
        var added = Session.AutoZoom(_clicks, ZoomScale);
        // Session.AutoZoom returns how many zooms it added; the plural branch covers every count
        // other than 0 and 1.
        Status = added switch
        {
            0 => "No new zooms: every click is already inside a zoom or was cut out.",
            1 => "Added 1 zoom that follows your clicks. Ctrl+Z undoes it.",
            _ => $"Added {added} zooms that follow your clicks. Ctrl+Z undoes them."
        };
    }

    /// <summary>
    /// State of the open video; all are null when nothing is open, and ProjectFolder is null for a
    /// file outside any project, which makes SaveAsync return without writing.
    /// </summary>
    public MediaInfo? Info { get; private set; }
    public string? SourcePath { get; private set; }
    public string? ProjectFolder { get; private set; }
    public EditSession? Session { get; private set; }
    /// <summary>
    /// Set at the start of OpenAsync and cleared once an open succeeds; while FFmpeg is missing it
    /// holds the file so ReadyChanged can retry, and Shows checks it as well.
    /// </summary>
    private string? PendingPath { get; set; }
    private string? PendingProject { get; set; }

    /// <summary>True when <paramref name="path"/> sits inside the project folder <paramref name="folder"/> — a path-prefix check (both trailing separator, case-insensitive, absolute-normalised) so a sibling folder that merely shares a name prefix never matches, e.g. "C:/Proj" vs "C:/Project".</summary>
    internal static bool Under(string? path, string folder) =>
        path is not null
        && Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the timeline cursor is inside a zoom region right now.</summary>
    public bool InsideZoom => Session is not null && Session.ZoomAt(TimeSpan.FromSeconds(Playhead)) >= 0;

    /// <summary>
    /// Stops any running playback and saves the previous video's edits before anything changes;
    /// PendingPath and PendingProject are recorded first, so a missing FFmpeg can be retried later
    /// through the ReadyChanged hook.
    /// </summary>
    public async Task OpenAsync(string path, string? projectFolder)
    {
        StopPlayback();
        await SaveAsync(); // keep the edits of whatever was open before
        PendingPath = path;
        PendingProject = projectFolder;
        // EnsureReadyAsync is awaited only when the toolkit is not ready yet; if it fails, the
        // editor shows the file name but stays without a video.
        if (!_toolkit.IsReady && !await _toolkit.EnsureReadyAsync())
        {
            Title = Path.GetFileName(path);
            Status = "Set up FFmpeg above to open this video in the editor.";
            HasVideo = false;
            return;
        }

        IsLoading = true;
        try
        {
            var info = await _toolkit.ProbeAsync(path);
            // A file with no video stream or no length goes to the catch below, which logs it and
            // shows the message in a dialog; the previous session has not been replaced at that
            // point.
            if (!info.HasVideo || info.Duration <= TimeSpan.Zero)
            {
                throw new InvalidDataException("This file has no video to edit.");
            }

            // Load the saved document BEFORE touching any displayed state: a corrupt sidecar throwing after the
            // session/title were already set would leave the editor showing the project but backed by the wrong one,
            // and a save would then overwrite it (data loss). So a load failure happens while the prior project is intact.
            EditDocument? document = null;
            var title = Path.GetFileNameWithoutExtension(path);
            if (projectFolder is not null)
            {
                var loaded = await _projects.LoadAsync(projectFolder);
                document = loaded.Project.Edit;
                title = loaded.Project.Name;
            }

            // From here on the new video replaces the old one; cached frames are keyed by the old
            // file's times, so they are disposed first.
            ClearFrames();
            Info = info;
            SourcePath = path;
            ProjectFolder = projectFolder;
            // The click log is read from the media path; the two notifications refresh the
            // bindings of properties that are computed from _clicks.
            _clicks = ClickLog.Load(path);
            OnPropertyChanged(nameof(ClickCountText));
            OnPropertyChanged(nameof(HasClickLog));
            // The old session's handler is detached before the replacement, so late Changed events
            // from it cannot refresh or save the new video.
            if (Session is not null)
            {
                Session.Changed -= OnSessionChanged;
            }

            // The session is built from the probed duration and the saved document; document is
            // null when there is no project or the project holds no edit.
            Session = new EditSession(info.Duration, document);
            Session.Changed += OnSessionChanged;
            Title = title;
            SourceSummary = info.Summary;
            HasVideo = true;
            PendingPath = null;
            Playhead = 0;
            // When the document's template id is found, the ids match and
            // OnSelectedTemplateChanged makes no edit; when it is missing from the store, the
            // fallback "No template" differs and is recorded as a template change.
            SelectedTemplate = Templates.FirstOrDefault(t => t.Value == Session.Document.TemplateId) ?? Templates[0];
            Refresh();
            RequestFrame();
            Status = projectFolder is null
                ? "Edits to files outside a project are kept until you close the app."
                : "Edits are saved in the project automatically.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Path} in the editor", path);
            await _dialogs.ShowMessageAsync("The video could not be opened", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenVideo()
    {
        // Single-file pick; the project folder is found by walking up from the file to a
        // project.json, so a video inside a project reopens with its saved edits.
        var paths = await _dialogs.PickMediaFilesAsync("Open a video to edit", multiple: false);
        if (paths.Count == 1)
        {
            await OpenAsync(paths[0], ProjectFolderFor(paths[0]));
        }
    }

    [RelayCommand]
    private async Task CloseVideo()
    {
        // Flushes only when a save is pending (timer running) and there is a project to write to,
        // because Close(save: false) would otherwise drop that pending save.
        if (Session is not null && ProjectFolder is not null && _saveTimer.IsEnabled)
        {
            await SaveAsync(); // flush pending edits before closing
        }

        Close(save: false);
        Status = string.Empty;
    }

    /// <summary>
    /// Decides whether a folder being deleted concerns this editor: either the project folder
    /// matches it exactly after normalising, or the open or pending media file lies inside it.
    /// </summary>
    private bool Shows(string folder)
    {
        if (ProjectFolder is not null
            && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(ProjectFolder)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The open video, or one waiting to be opened, may also sit inside the folder.
        return Under(SourcePath, folder) || Under(PendingPath, folder);
    }

    /// <summary>Resets the editor to empty; unless <paramref name="save"/> is set, a pending save is dropped.</summary>
    private void Close(bool save)
    {
        // Stopping the debounce timer means a queued SaveAsync cannot write project data after the
        // editor was reset.
        if (!save)
        {
            _saveTimer.Stop();
        }

        // Playback is taken down here directly rather than through StopPlayback, which would end
        // by requesting a frame for the video being closed.
        _playTimer.Stop();
        _playClock.Stop();
        StopStream();
        IsPlaying = false;
        _frameRequest?.Cancel(); // an in-flight frame decode must not repaint a closed editor with a dead video
        if (Session is not null)
        {
            Session.Changed -= OnSessionChanged;
        }

        Session = null;
        Info = null;
        SourcePath = null;
        ProjectFolder = null;
        PendingPath = null;
        PendingProject = null;
        _clicks = Array.Empty<ClickEvent>();
        OnPropertyChanged(nameof(ClickCountText));
        OnPropertyChanged(nameof(HasClickLog));
        // PreviewFrame is cleared inside ClearFrames before the cached and stream bitmaps are
        // disposed, so the view no longer points at one of them.
        ClearFrames();
        Zooms.Clear();
        Captions.Clear();
        Annotations.Clear();
        VisibleAnnotations = Array.Empty<VideoAnnotation>();
        SelectedAnnotationId = null;
        ActiveCaption = null;
        HasMusic = false;
        MusicName = string.Empty;
        Timeline = TimelineData.Empty;
        Playhead = 0;
        CanUndo = CanRedo = false;
        Title = "No video open";
        SourceSummary = string.Empty;
        HasVideo = false;
        UpdateTimeText();
    }

    /// <summary>
    /// Walks from the file's folder up to the root, and the nearest folder holding a project.json
    /// wins; for C:/P/rec/a.mp4 it checks C:/P/rec, then C:/P, then C:/. Returns null when none of
    /// them has one.
    /// </summary>
    private static string? ProjectFolderFor(string path)
    {
        for (var dir = Path.GetDirectoryName(path); dir is not null; dir = Path.GetDirectoryName(dir))
        {
            if (File.Exists(Path.Combine(dir, "project.json")))
            {
                return dir;
            }
        }

        return null;
    }

    [RelayCommand]
    private void Split()
    {
        // Only an explicit false shows the hint; with no session the result is null, which is not
        // false, so the command does nothing.
        if (Session?.Split(Now) == false)
        {
            Status = "Move the playhead away from a cut to split here.";
        }
    }

    [RelayCommand]
    private void DeleteSegment()
    {
        if (Session is null)
        {
            return;
        }

        // The selected segment wins; otherwise the segment under the playhead is used. A false
        // result from Delete means the part cannot go, and the status explains why.
        var index = SelectedSegment >= 0 ? SelectedSegment : Session.Locate(Now).Index;
        if (!Session.Delete(index))
        {
            Status = "Split the video first: the only remaining part cannot be deleted.";
        }
    }

    [RelayCommand]
    private void TrimStart()
    {
        // After a successful start trim the playhead returns to 0, the start of the trimmed
        // output.
        if (Session?.TrimStartTo(Now) ?? false)
        {
            Playhead = 0;
        }
    }

    [RelayCommand]
    private void TrimEnd() => Session?.TrimEndTo(Now);

    [RelayCommand]
    private void Undo() => Session?.Undo();

    [RelayCommand]
    private void Redo() => Session?.Redo();

    [RelayCommand]
    private async Task Reset()
    {
        // Asks before resetting; the dialog text states the reset can be undone, so Session.Reset
        // is expected to be an undoable step.
        if (Session is not null && await _dialogs.ConfirmAsync(
                "Start over?", "All cuts, speed changes, zooms and captions are removed. You can undo this.", "Start over", destructive: true))
        {
            Session.Reset();
        }
    }

    [RelayCommand]
    private void AddZoom()
    {
        if (Session is null)
        {
            return;
        }

        // The new zoom starts at the playhead with the chosen length and scale and points at the
        // last clicked target; a false result leaves the document unchanged and only sets the
        // status.
        if (!Session.AddZoom(Now, TimeSpan.FromSeconds(ZoomSeconds), ZoomTarget.X, ZoomTarget.Y, ZoomScale))
        {
            Status = "No room for a zoom here: move the playhead outside the existing zoom.";
            return;
        }

        Status = "Zoom added. Click the preview to choose where it points.";
    }

    /// <summary>
    /// ZoomRow carries the zoom's position in document.Zooms; Refresh rebuilds the rows after every
    /// change, so the index matches the current list.
    /// </summary>
    [RelayCommand]
    private void RemoveZoom(ZoomRow row) => Session?.RemoveZoom(row.Index);

    [RelayCommand]
    private void AddCaption()
    {
        if (Session is null)
        {
            return;
        }

        // A null result means the caption was refused; the typed text is cleared only on success,
        // so a failed attempt keeps it for another try.
        if (Session.AddCaption(Now, TimeSpan.FromSeconds(NewCaptionSeconds), NewCaptionText, NewCaptionPosition) is null)
        {
            Status = "Type the caption text first (and leave room before the end of the video).";
            return;
        }

        NewCaptionText = string.Empty;
    }

    [RelayCommand]
    private void RemoveCaption(CaptionRow row) => Session?.RemoveCaption(row.Id);

    /// <summary>
    /// Writes the row's edited text back to the caption with the same id.
    /// </summary>
    [RelayCommand]
    private void ApplyCaptionText(CaptionRow row) => Session?.UpdateCaption(row.Id, row.Text);

    [RelayCommand]
    private void JumpToCaption(CaptionRow row)
    {
        // Looks the caption up by id instead of trusting the row, so a caption removed in the
        // meantime is ignored; setting Playhead then seeks through OnPlayheadChanged.
        if (Session?.Document.Captions.FirstOrDefault(c => c.Id == row.Id) is { } caption)
        {
            Playhead = caption.Start.TotalSeconds;
        }
    }

    // ----- Annotations: overlays pinned to the same output timeline as zooms & captions -----

    [RelayCommand]
    private async Task AddAnnotation()
    {
        if (Session is null)
        {
            return;
        }

        // Falls back to Arrow when no kind is chosen. Advanced kinds go through the current
        // ProGate, whose prompt is awaited; a refusal returns without adding anything.
        var kind = NewAnnotationKind?.Value ?? AnnotationKind.Arrow;
        if (CaptureStudio.App.Services.ProFeatureCheck.IsAdvanced(kind)
            && CaptureStudio.App.Services.ProGate.Current is { } gate
            && !await gate.RequireAsync("annotations.advanced",
                AnnotationKinds.First(k => k.Value == kind).Label))
        {
            return;
        }

        // The kind checked above is the one added, even if another was picked while the prompt was open.
        var added = Session.AddAnnotation(kind, Now,
            TimeSpan.FromSeconds(NewAnnotationSeconds), NewShapeColor);
        if (added is null)
        {
            Status = "No room for a shape here: move the playhead away from the end of the video.";
            return;
        }

        // Selecting the new shape loads it into the inspector straight away through
        // OnSelectedAnnotationIdChanged.
        SelectedAnnotationId = added.Id;
        Status = "Shape added. Drag it, or its handles, on the preview.";
    }

    [RelayCommand]
    private void RemoveAnnotation(AnnotationRow row)
    {
        // The selection is cleared only when the removed shape was the selected one.
        Session?.RemoveAnnotation(row.Id);
        if (SelectedAnnotationId == row.Id)
        {
            SelectedAnnotationId = null;
        }
    }

    [RelayCommand]
    private void JumpToAnnotation(AnnotationRow row)
    {
        if (Session?.Document.Annotations.FirstOrDefault(a => a.Id == row.Id) is { } annotation)
        {
            // Playback stops first, so the playhead move below requests a still frame instead of
            // restarting a stream, and the shape is shown paused and selected.
            StopPlayback();
            Playhead = annotation.Start.TotalSeconds;
            SelectedAnnotationId = annotation.Id;
        }
    }

    /// <summary>Adds a shape of the given type straight from a preview tool button — one click
    /// picks the tool, places a shape with the current defaults and selects it for inspector edits.</summary>
    [RelayCommand]
    private void AddAnnotationOfKind(AnnotationKind kind)
    {
        // Setting NewAnnotationKind first makes AddAnnotation read this kind; its task is
        // discarded, so the licence prompt and the status are handled inside AddAnnotation.
        NewAnnotationKind = AnnotationKinds.First(k => k.Value == kind);
        _ = AddAnnotation();
    }

    [RelayCommand]
    private void DuplicateAnnotation()
    {
        // The copy becomes the selection only when the session returns one.
        if (SelectedAnnotationId is { } id && Session?.DuplicateAnnotation(id) is { } copy)
        {
            SelectedAnnotationId = copy.Id;
        }
    }

    [RelayCommand]
    private void DeleteSelectedAnnotation()
    {
        if (SelectedAnnotationId is { } id)
        {
            Session?.RemoveAnnotation(id);
            SelectedAnnotationId = null;
        }
    }

    /// <summary>
    /// Looked up in the document on every read, so it is null once the shape is gone even if the id
    /// remains; SyncSelection relies on that to detect a removed shape.
    /// </summary>
    public VideoAnnotation? SelectedAnnotation =>
        SelectedAnnotationId is { } id ? Session?.Document.Annotations.FirstOrDefault(a => a.Id == id) : null;

    public bool HasSelectedAnnotation => SelectedAnnotation is not null;
    /// <summary>
    /// These flags decide which inspector sections are shown; each derives from SelectedAnnotation,
    /// so LoadSelection raises change notifications for all of them together.
    /// </summary>
    public bool SelectedHasText => SelectedAnnotation?.Kind is AnnotationKind.Text or AnnotationKind.Bubble or AnnotationKind.Step;
    public bool SelectedHasStroke => SelectedAnnotation?.Kind
        is AnnotationKind.Arrow or AnnotationKind.Rect or AnnotationKind.Ellipse or AnnotationKind.Line or AnnotationKind.Bubble;
    public bool SelectedHasStrength => SelectedAnnotation?.Kind is AnnotationKind.Blur or AnnotationKind.Dim;
    public bool SelectedHasFill => SelectedAnnotation?.Kind is AnnotationKind.Rect or AnnotationKind.Ellipse or AnnotationKind.Text or AnnotationKind.Bubble;
    public bool SelectedIsBubble => SelectedAnnotation?.Kind == AnnotationKind.Bubble;
    public bool SelectedIsStep => SelectedAnnotation?.Kind == AnnotationKind.Step;
    /// <summary>
    /// Uses the kind's label from AnnotationKinds, falls back to the enum name, and is empty with
    /// no selection.
    /// </summary>
    public string SelectedTitle => AnnotationKinds.FirstOrDefault(k => k.Value == SelectedAnnotation?.Kind)?.Label
        ?? SelectedAnnotation?.Kind.ToString() ?? string.Empty;

    /// <summary>The preview is interactive: dragging a shape or one of its handles reports the new
    /// normalised position here so the shape updates as you move it.</summary>
    public event Action? SelectedAnnotationChanged;

    /// <summary>
    /// Name of the last inspector property edited; EditSelected compares against it so repeated
    /// edits of the same property merge into one undo step, and LoadSelection clears it so another
    /// shape starts a fresh step.
    /// </summary>
    private string? _lastEdit;
    /// <summary>
    /// True while LoadSelection copies shape values into the inspector fields, so their change
    /// hooks do not write those same values back as edits.
    /// </summary>
    private bool _loadingSelection;

    /// <summary>
    /// Called from Refresh after each session change to keep the inspector in step with the
    /// document.
    /// </summary>
    private void SyncSelection()
    {
        // The selected shape may have been erased (own row, clip removal or a template change). Clearing
        // the id goes through OnSelectedAnnotationIdChanged, which is the single place that notifies the
        // preview, timeline and inspector — an extra notification here fired after the id was already null
        // and, being undo-skipped, could erase a fresh selection made in response.
        if (SelectedAnnotationId is not null && SelectedAnnotation is null)
        {
            SelectedAnnotationId = null;
            return;
        }

        var lastEdit = _lastEdit; // kept: LoadSelection clears the marker, and this is the Changed→OnChanged path
        LoadSelection();
        _lastEdit = lastEdit;
    }

    /// <summary>
    /// With no shape selected, the inspector fields keep their last values; the notifications and
    /// the SelectedAnnotationChanged event still run so the view can hide the sections.
    /// </summary>
    private void LoadSelection()
    {
        _loadingSelection = true;
        _lastEdit = null;
        if (SelectedAnnotation is { } shape)
        {
            SelectedText = shape.Text ?? string.Empty;
            // For example, a stored font size of 0.05 shows as 5 and a stored thickness of 0.006
            // shows as 6.
            SelectedFontSize = Math.Round(shape.FontSize * 100, 1);
            SelectedThickness = Math.Round(shape.Thickness * 1000, 1);
            SelectedStrength = shape.Strength;
            // Length in seconds, rounded to tenths, e.g. a shape from 2.0 s to 5.04 s shows 3.
            SelectedSeconds = Math.Round((shape.End - shape.Start).TotalSeconds, 1);
            SelectedBold = shape.Bold;
        }

        // The flag is cleared before the notifications because they only raise events and do not
        // set inspector fields.
        _loadingSelection = false;
        foreach (var name in new[]
        {
            nameof(SelectedAnnotation), nameof(HasSelectedAnnotation), nameof(SelectedHasText), nameof(SelectedHasStroke),
            nameof(SelectedHasStrength), nameof(SelectedHasFill), nameof(SelectedIsBubble), nameof(SelectedIsStep), nameof(SelectedTitle)
        })
        {
            OnPropertyChanged(name);
        }

        SelectedAnnotationChanged?.Invoke();
    }

    /// <summary>Applies an edit to the selected shape; consecutive edits of the same property
    /// coalesce into one undo step (typing a caption, dragging the size).</summary>
    public void EditSelected(string property, Action<VideoAnnotation> change)
    {
        // Ignored while the inspector is being loaded, with no selection, or with no session.
        if (_loadingSelection || SelectedAnnotationId is not { } id || Session is null)
        {
            return;
        }

        // Dragging the font size 5 → 6 → 7 gives three edits with coalesce false, then true, then
        // true: one undo step. An edit to the thickness in between starts a new step.
        var coalesce = _lastEdit == property;
        Session.EditAnnotation(id, change, coalesce);
        _lastEdit = property;
    }

    /// <summary>A bubble's tail tip — moved by dragging its arrowhead in the preview.</summary>
    public void MoveAnnotationTail(Guid id, double x, double y, bool firstMove)
    {
        var coalesce = !firstMove; // a drag of the arrowhead is ONE undo step, not one per drag-event.
        // The lambda captures this event's x and y, so the merged undo step ends at the drag's
        // final tail position.
        Session?.EditAnnotation(id, a => { a.TailX = x; a.TailY = y; }, coalesce);
    }

    /// <summary>Moves a shape by dragging it: corners plus, for lines/arrows, the tail.</summary>
    public void MoveAnnotation(Guid id, double x1, double y1, double x2, double y2, bool firstMove)
    {
        Session?.UpdateAnnotation(id, x1: x1, y1: y1, x2: x2, y2: y2, merge: !firstMove); // drag = one undo step
    }

    // ----- Background music: one track mixed under the whole video on top of its own sound -----

    [RelayCommand]
    private async Task ChooseMusic()
    {
        if (Session is null)
        {
            return;
        }

        // The gate is asked before the file picker, so a refused prompt never opens the picker.
        if (ProGate.Current is { } gate && !await gate.RequireAsync("editor.advanced", "Background music"))
        {
            return;
        }

        var path = await _dialogs.PickFileAsync("Choose background music", "Audio",
            ["*.mp3", "*.m4a", "*.aac", "*.wav", "*.flac", "*.ogg", "*.opus"]);
        if (path is null)
        {
            return;
        }

        // The slider percentage becomes a fraction, e.g. 30 → 0.3; loop and duck come from the
        // current toggles.
        Session.SetMusic(new MusicTrack { Path = path, Volume = MusicVolume / 100.0, Loop = MusicLoop, DuckUnderVoice = MusicDuck });
        Status = "Music added. It plays under the whole video, quieter while the recording has sound.";
    }

    /// <summary>
    /// Passing null clears the track; Refresh then sets HasMusic to false and empties MusicName.
    /// </summary>
    [RelayCommand]
    private void RemoveMusic() => Session?.SetMusic(null);

    /// <summary>
    /// Set by Refresh while it copies the document's music into the slider and toggles, so
    /// UpdateMusic does not turn that copy into a new edit.
    /// </summary>
    private bool _syncingMusic;

    /// <summary>
    /// Runs on each volume, loop or duck change; with no track it does nothing, otherwise it
    /// replaces the track with one that keeps the path and fade-out and takes the new values.
    /// </summary>
    private void UpdateMusic()
    {
        if (_syncingMusic || Session?.Document.Music is not { } current)
        {
            return;
        }

        Session.SetMusic(new MusicTrack
        {
            Path = current.Path,
            Volume = MusicVolume / 100.0,
            Loop = MusicLoop,
            DuckUnderVoice = MusicDuck,
            FadeOutSeconds = current.FadeOutSeconds
        });
    }

    /// <summary>Called when the preview video is clicked, so "where it points" is visual too.</summary>
    public void PointPreview(double x, double y)
    {
        // Clamped to the frame, so a click reported at x = 1.2 becomes 1. Inside a zoom the click
        // retargets that zoom at once; otherwise the point is kept for the next Add zoom.
        ZoomTarget = (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        if (Session is not null && Session.ZoomAt(Now) is var index and >= 0)
        {
            Session.UpdateZoom(index, ZoomTarget.X, ZoomTarget.Y);
        }
        else
        {
            Status = $"Next zoom will point at {ZoomTarget.X:P0} across, {ZoomTarget.Y:P0} down.";
        }
    }

    // ----- Playback -----

    [RelayCommand]
    private void PlayPause()
    {
        if (IsPlaying)
        {
            StopPlayback();
            return;
        }

        if (Session is null)
        {
            return;
        }

        // Within 50 ms of the end, play starts again from 0 instead of stopping on the first tick.
        if (Playhead >= Session.OutputDuration.TotalSeconds - 0.05)
        {
            Playhead = 0;
        }

        // The position during play is _playStart plus the elapsed clock; the clock is reset and
        // held until the stream delivers its first frame.
        _playStart = Playhead;
        _playClock.Reset();
        _clockStarted = false;
        StartStream();
        if (_stream is null)
        {
            // No stream: the clock runs at once and each tick seeks a frame.
            _playClock.Start();
            _clockStarted = true;
        }

        // The timer starts in both cases; with a stream, Tick waits for the first frame before
        // moving the playhead.
        _playTimer.Start();
        IsPlaying = true;
    }

    private void StartStream()
    {
        // Any previous stream is disposed first, so a reseek never leaves two streams running.
        StopStream();
        if (Session is null || Info is null || SourcePath is null || _toolkit.Ffmpeg is null)
        {
            return;
        }

        try
        {
            // The stream gets a clone of the document and starts at the current playhead, with
            // audio going to the platform's PCM output.
            _stream = PreviewStream.Start(_toolkit.Ffmpeg, SourcePath, Info, Session.Document.Clone(), Now, 1280, _platform.CreatePcmOutput());
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            _logger.LogWarning(ex, "Preview playback could not start");
            _stream = null;
        }
    }

    private void StopStream()
    {
        _stream?.Dispose();
        _stream = null;
    }

    /// <summary>
    /// Copies a BGRA frame whose rows are packed at width × 4 bytes (5120 bytes for width 1280)
    /// into the bitmap row by row, because the locked buffer's rows are buffer.RowBytes apart and
    /// may be padded.
    /// </summary>
    private void ShowStreamFrame(byte[] frame, int width, int height)
    {
        // The back buffer is reallocated only when the stream's frame size changes.
        if (_streamBack is null || _streamBack.PixelSize.Width != width || _streamBack.PixelSize.Height != height)
        {
            _streamBack?.Dispose();
            _streamBack = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        }

        using (var buffer = _streamBack.Lock())
        {
            var rowBytes = width * 4;
            for (var row = 0; row < height; row++)
            {
                Marshal.Copy(frame, row * rowBytes, buffer.Address + row * buffer.RowBytes, rowBytes);
            }
        }

        // Swap, so the bitmap on screen is never the one being written.
        (_streamFront, _streamBack) = (_streamBack, _streamFront);
        PreviewFrame = _streamFront;
    }

    [RelayCommand]
    private void StepBack() => Playhead = Math.Max(0, Playhead - FrameStep);

    [RelayCommand]
    private void StepForward() => Playhead = Math.Min(Timeline.Duration, Playhead + FrameStep);

    [RelayCommand]
    private void JumpBack() => Playhead = Math.Max(0, Playhead - 5);

    [RelayCommand]
    private void JumpForward() => Playhead = Math.Min(Timeline.Duration, Playhead + 5);

    /// <summary>
    /// One frame in seconds from the probed rate; a missing rate, or one of 1 or below, falls back
    /// to 30 fps. For example, 60 fps gives about 0.0167 s.
    /// </summary>
    private double FrameStep => 1.0 / (Info?.FrameRate is { } rate && rate > 1 ? rate : 30);

    private void Tick()
    {
        if (Session is null)
        {
            StopPlayback();
            return;
        }

        if (_stream is { } stream)
        {
            // Before the clock starts, the stream is asked for the frame at zero; the first frame
            // that arrives restarts the clock, so the position counts from when the picture
            // appears.
            var frame = stream.TakeFrameFor(_clockStarted ? _playClock.Elapsed : TimeSpan.Zero);
            if (frame is not null)
            {
                if (!_clockStarted)
                {
                    _playClock.Restart();
                    _clockStarted = true;
                }

                ShowStreamFrame(frame, stream.Width, stream.Height);
            }
            else if (stream.IsFinished)
            {
                Playhead = Session.OutputDuration.TotalSeconds;
                StopPlayback();
                return;
            }
        }

        // Until the first frame arrives, the playhead does not move.
        if (!_clockStarted)
        {
            return;
        }

        // Playing from 12.0 s with 3.5 s elapsed gives 15.5 s; any position at or past the output
        // length stops playback at the end.
        var position = _playStart + _playClock.Elapsed.TotalSeconds;
        if (position >= Session.OutputDuration.TotalSeconds)
        {
            Playhead = Session.OutputDuration.TotalSeconds;
            StopPlayback();
            return;
        }

        // _ticking tells OnPlayheadChanged that this move came from playback, so a running stream
        // is not restarted; without a stream, OnPlayheadChanged still requests a still per tick,
        // and RequestFrame drops ticks while a decode is busy.
        _ticking = true;
        Playhead = position;
        _ticking = false;
    }

    /// <summary>
    /// Ends with RequestFrame, so the paused preview shows a decoded still for the stopped position
    /// in place of the last stream frame.
    /// </summary>
    private void StopPlayback()
    {
        _playTimer.Stop();
        _playClock.Stop();
        StopStream();
        IsPlaying = false;
        RequestFrame();
    }

    // ----- Export -----

    [RelayCommand]
    private async Task Export()
    {
        if (Session is null || Info is null || SourcePath is null)
        {
            return;
        }

        // Playback stops and the edits are saved first, so the project on disk and the export
        // agree.
        StopPlayback();
        await SaveAsync();
        // LockedIn lists features in the document that the licence does not allow; export is
        // refused until they are removed, and the dialog can send the user to the licence page.
        var locked = ProFeatureCheck.LockedIn(Session.Document, _licence);
        if (locked.Count > 0)
        {
            if (await _dialogs.ConfirmAsync("This edit uses Pro features",
                    $"It uses {string.Join(", ", locked)}, which are part of CaptureStudio Pro and the free trial. Remove them from the edit to export on the {_licence.State.Edition.Name} edition, or get Pro.",
                    "See Pro", destructive: false))
            {
                WeakReferenceMessenger.Default.Send(new NavigateMessage("licence"));
            }

            return;
        }

        var settings = ExportSettings();
        // A chosen limit caps the recording's height, and 0 keeps it. A 1440p recording with 2160
        // chosen gives min(2160, 1440) = 1440, which is above 1080 and so still needs the
        // export.4k feature.
        var height = settings.MaxHeight > 0 ? Math.Min(settings.MaxHeight, Info.Height) : Info.Height;
        if (height > 1080 && !_licence.IsEnabled("export.4k"))
        {
            if (!await _dialogs.ConfirmAsync("Export at 1080p?",
                    $"Exports above 1080p are not included in the {_licence.State.Edition.Name} edition. Export at 1080p instead, or see the Licence page for editions with 4K export.",
                    "Export at 1080p", destructive: false))
            {
                return;
            }

            // With the user's consent the limit is forced to 1080 through a with-expression,
            // leaving the other settings as chosen.
            settings = settings with { MaxHeight = 1080 };
        }

        try
        {
            // The queued request carries a clone of the document along with the title and project
            // folder; argument and IO errors from queueing are shown in a dialog.
            var job = _exports.Queue(new EditExportService.ExportRequest(SourcePath, Info, Session.Document.Clone(), settings, Title, ProjectFolder));
            Status = $"Exporting to {Path.GetFileName(job.OutputPath)}. Progress is shown below.";
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or IOException or ArgumentException)
        {
            await _dialogs.ShowMessageAsync("Export could not start", ex.Message);
        }
    }

    /// <summary>
    /// The three choices are not null after the constructor set them. Noise reduction reaches the
    /// settings only when the licence allows it, even if the toggle is on.
    /// </summary>
    private CaptureStudio.Media.ExportSettings ExportSettings() => new()
    {
        Format = SelectedFormat!.Value,
        Quality = SelectedQuality!.Value,
        MaxHeight = SelectedResolution!.Value,
        ReduceNoise = ReduceNoise && _licence.IsEnabled("audio.denoise")
    };

    /// <summary>
    /// Keeps the current choice across a reload by id; if that template no longer exists, the
    /// selection falls back to "No template", which OnSelectedTemplateChanged records as clearing
    /// it from the document.
    /// </summary>
    public void LoadTemplates()
    {
        var current = SelectedTemplate?.Value ?? Session?.Document.TemplateId;
        Templates.Clear();
        Templates.Add(new Choice<string?>(null, "No template"));
        foreach (var template in _templates.LoadAll())
        {
            Templates.Add(new Choice<string?>(template.Id, template.Name));
        }

        SelectedTemplate = Templates.FirstOrDefault(t => t.Value == current) ?? Templates[0];
    }

    private void UpdateEstimate()
    {
        // Cleared when nothing is open or FFmpeg is not ready, because planning reads the
        // toolkit's encoder list.
        if (Session is null || Info is null || !_toolkit.IsReady)
        {
            ExportEstimate = string.Empty;
            return;
        }

        try
        {
            var template = _templates.Find(Session.Document.TemplateId);
            // Only the card lengths count for the estimate, so the card images are not rendered here.
            var extras = new RenderExtras
            {
                Intro = template?.Intro is { } intro && !string.IsNullOrWhiteSpace(intro.Title)
                    ? new CardClip("intro.png", TimeSpan.FromSeconds(intro.Seconds))
                    : null,
                Outro = template?.Outro is { } outro && !string.IsNullOrWhiteSpace(outro.Title)
                    ? new CardClip("outro.png", TimeSpan.FromSeconds(outro.Seconds))
                    : null
            };
            // Only the plan is needed for the description and size, not its input arguments.
            var plan = EditRenderPlanner.Plan(SourcePath!, Info, Session.Document, ExportSettings(), _toolkit.Encoders, extras).Plan;
            // The total includes the intro and outro card lengths as well as the edited output.
            var total = EditRenderPlanner.TotalDuration(Session.Document, extras);
            ExportEstimate = plan.Description + " · " + TimelineControl.FormatTime(total.TotalSeconds)
                + (plan.EstimatedBytes is { } bytes ? " · about " + FileSystemHelper.FormatBytes(bytes) : string.Empty);
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException)
        {
            // Planner errors for unsupported choices take the place of the estimate text instead
            // of opening a dialog.
            ExportEstimate = ex.Message;
        }
    }

    // ----- Timeline state -----

    private TimeSpan Now => TimeSpan.FromSeconds(Playhead);

    /// <summary>
    /// The single path every edit takes: playback stops because the running stream renders an older
    /// copy of the document, then state is rebuilt, a frame is requested and the save timer
    /// restarts, so three quick edits within 800 ms lead to one save.
    /// </summary>
    private void OnSessionChanged()
    {
        if (IsPlaying)
        {
            StopPlayback();
        }

        Refresh();
        RequestFrame();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Refresh()
    {
        if (Session is null)
        {
            return;
        }

        var document = Session.Document;
        // Segments are laid end to end on the output timeline, e.g. segments with 4 s and 2 s of
        // output become (0, 4) and (4, 6).
        var segments = new List<(double Start, double End, double Speed)>();
        var at = 0.0;
        foreach (var segment in document.Segments)
        {
            segments.Add((at, at + segment.OutputDuration.TotalSeconds, segment.Speed));
            at += segment.OutputDuration.TotalSeconds;
        }

        Timeline = new TimelineData(Session.OutputDuration.TotalSeconds, segments,
            document.Zooms.Select(z => (z.Start.TotalSeconds, z.End.TotalSeconds)).ToList(),
            document.Captions.Select(c => (c.Start.TotalSeconds, c.End.TotalSeconds, c.Text)).ToList(),
            document.Annotations.Select(a => (a.Start.TotalSeconds, a.End.TotalSeconds, a.Color)).ToList());

        // Rows are rebuilt from scratch on every change, which keeps ZoomRow indexes in step with
        // document.Zooms.
        Zooms.Clear();
        for (var i = 0; i < document.Zooms.Count; i++)
        {
            var zoom = document.Zooms[i];
            Zooms.Add(new ZoomRow(i,
                $"{TimelineControl.FormatTime(zoom.Start.TotalSeconds)} – {TimelineControl.FormatTime(zoom.End.TotalSeconds)} · {zoom.Scale:0.##}×",
                zoom.Scale));
        }

        Captions.Clear();
        foreach (var caption in document.Captions)
        {
            Captions.Add(new CaptionRow(caption));
        }

        Annotations.Clear();
        foreach (var annotation in document.Annotations)
        {
            var label = AnnotationKinds.FirstOrDefault(k => k.Value == annotation.Kind)?.Label ?? annotation.Kind.ToString();
            Annotations.Add(new AnnotationRow(annotation.Id, label,
                $"{TimelineControl.FormatTime(annotation.Start.TotalSeconds)} – {TimelineControl.FormatTime(annotation.End.TotalSeconds)}",
                annotation.Color));
        }

        // Guarded so the slider and toggle hooks do not call UpdateMusic while the document's
        // values are copied in.
        _syncingMusic = true;
        HasMusic = document.Music is not null;
        MusicName = document.Music is { } music ? Path.GetFileName(music.Path) : string.Empty;
        if (document.Music is { } track)
        {
            // 0.3 becomes 30; the value is rounded to a whole percent.
            MusicVolume = Math.Round(track.Volume * 100);
            MusicLoop = track.Loop;
            MusicDuck = track.DuckUnderVoice;
        }

        _syncingMusic = false;
        // A cut or speed-up can make the output shorter than the playhead position, so the
        // playhead is pulled back to the new end.
        if (Playhead > Session.OutputDuration.TotalSeconds)
        {
            Playhead = Session.OutputDuration.TotalSeconds;
        }

        CanUndo = Session.CanUndo;
        CanRedo = Session.CanRedo;
        SyncSelection();
        // When the index does not change, the generated hook does not run, so
        // OnSelectedSegmentChanged is called directly to resync the speed choice after a speed
        // edit on the same segment.
        SelectedSegment = Session.Locate(Now).Index;
        OnSelectedSegmentChanged(SelectedSegment);
        UpdateTimeText();
        UpdateOverlayPreview();
        UpdateEstimate();
        OnPropertyChanged(nameof(InsideZoom));
    }

    /// <summary>
    /// Both times are rounded to tenths before formatting.
    /// </summary>
    private void UpdateTimeText() =>
        TimeText = $"{TimelineControl.FormatTime(Math.Round(Playhead, 1))} / {TimelineControl.FormatTime(Math.Round(Timeline.Duration, 1))}";

    private void UpdateOverlayPreview()
    {
        if (Session is null)
        {
            return;
        }

        var (scale, centerX, centerY) = EditRenderPlanner.ZoomAt(Session.Document.Zooms, Now);
        PreviewScale = scale;
        PreviewCenterX = centerX;
        PreviewCenterY = centerY;
        // The first caption whose [Start, End) interval holds the playhead is shown; with none,
        // the position falls back to Bottom.
        var caption = Session.Document.Captions.FirstOrDefault(c => Now >= c.Start && Now < c.End);
        ActiveCaption = caption?.Text;
        ActiveCaptionPosition = caption?.Position ?? CaptionPosition.Bottom;
        var annotations = Session.AnnotationsAt(Now).ToList();
        if (annotations.Count > 0 || VisibleAnnotations.Count > 0)
        {
            VisibleAnnotations = annotations;
        }
    }

    // ----- Still frames for the paused preview -----

    private void RequestFrame()
    {
        if (Session is null || SourcePath is null || _toolkit.Ffmpeg is null)
        {
            return;
        }

        // The playhead is output time, so the frame is grabbed at the matching source time. The
        // key is source time in tenths, e.g. 12.34 s → 123, so nearby positions share a cached
        // frame.
        var source = Session.OutputToSource(Now);
        var key = (long)Math.Round(source.TotalSeconds * 10);
        if (_frameCache.TryGetValue(key, out var cached))
        {
            PreviewFrame = cached;
            return;
        }

        // While playing without a stream, a tick that finds a decode running is dropped; when
        // paused, the new request cancels the old one instead.
        if (IsPlaying && _frameBusy)
        {
            return;
        }

        _frameRequest?.Cancel();
        var cts = _frameRequest = new CancellationTokenSource();
        // The path is captured so the result can be matched against SourcePath once back on the UI
        // thread.
        var path = SourcePath;
        _frameBusy = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // The grab runs on the thread pool; a null result or a cancelled request leaves
                // the preview unchanged.
                var png = await new FrameGrabber(_toolkit.Ffmpeg).GrabAsync(path, source, 1280, cts.Token);
                if (png is null || cts.IsCancellationRequested)
                {
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The file may have changed while the grab ran. A frame for another path is
                    // dropped: cached, its time key would stand for the new file's frame.
                    if (path != SourcePath)
                    {
                        return;
                    }

                    // The bitmap is built on the UI thread from the PNG bytes, then cached and
                    // shown.
                    using var stream = new MemoryStream(png);
                    var bitmap = new Bitmap(stream);
                    Cache(key, bitmap);
                    PreviewFrame = bitmap;
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Preview frame failed");
            }
            finally
            {
                // This runs after every outcome, including cancellation, so playback's busy check
                // cannot stay stuck. Only the latest decode clears it, on the UI thread that sets it,
                // so a superseded one cannot free the slot while a newer decode still runs.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_frameRequest == cts)
                    {
                        _frameBusy = false;
                    }
                });
            }
        });
    }

    /// <summary>
    /// An existing key keeps its first bitmap, so a second decode for the same key is shown but not
    /// cached. Past 120 entries the oldest leave first, and the bitmap on screen is not disposed
    /// even when evicted.
    /// </summary>
    private void Cache(long key, Bitmap bitmap)
    {
        if (_frameCache.ContainsKey(key))
        {
            return;
        }

        _frameCache[key] = bitmap;
        _frameOrder.Enqueue(key);
        while (_frameOrder.Count > 120)
        {
            var oldest = _frameOrder.Dequeue();
            if (_frameCache.Remove(oldest, out var old) && !ReferenceEquals(old, PreviewFrame))
            {
                old.Dispose();
            }
        }
    }

    private void ClearFrames()
    {
        // The preview reference is cleared before any bitmap is disposed, so the view never holds
        // a disposed one.
        PreviewFrame = null;
        _streamFront?.Dispose();
        _streamBack?.Dispose();
        _streamFront = _streamBack = null;
        foreach (var bitmap in _frameCache.Values)
        {
            bitmap.Dispose();
        }

        _frameCache.Clear();
        _frameOrder.Clear();
    }

    private async Task SaveAsync()
    {
        // The debounce timer stops first, so a timer tick and a direct call do not both save.
        _saveTimer.Stop();
        if (Session is null || ProjectFolder is null)
        {
            return;
        }

        try
        {
            // The project is read from disk again and only its Edit part is replaced; an unedited
            // session stores null, so an untouched video leaves no edit in the project.
            var handle = await _projects.LoadAsync(ProjectFolder);
            handle.Project.Edit = Session.IsUnedited ? null : Session.Document.Clone();
            await _projects.SaveAsync(handle);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save edits to {Folder}", ProjectFolder);
            // A failed save is logged and reported in the status; the session keeps the edits in
            // memory.
            Status = "Edits could not be saved to the project. They are kept while the app is open.";
        }
    }

    partial void OnSelectedSegmentChanged(int value)
    {
        // Out-of-range indexes and -1 leave the speed choice alone. The closest listed speed is
        // picked: if the list held 1.25 and 1.5, a stored 1.4 would select 1.5.
        if (Session is not null && value >= 0 && value < Session.Document.Segments.Count)
        {
            var speed = Session.Document.Segments[value].Speed;
            _syncingSpeed = true;
            SelectedSpeed = Speeds.OrderBy(s => Math.Abs(s.Value - speed)).First();
            _syncingSpeed = false;
        }
    }

    partial void OnSelectedSpeedChanged(Choice<double>? value)
    {
        // Without the advanced licence, a change to any speed other than 1 is reverted by
        // resyncing from the segment, posted so it runs after the current binding update, and the
        // gate prompt is started without awaiting it.
        if (!_syncingSpeed && Session is not null && SelectedSegment >= 0 && value.Value != 1 && !_licence.IsEnabled("editor.advanced"))
        {
            // Discrete value change, not the intermediate unset null — .Wait() here would deadlock the UI thread
            // before the dialog shows.
            Dispatcher.UIThread.Post(() => OnSelectedSegmentChanged(SelectedSegment));
            ProGate.Current?.RequireAsync("editor.advanced", "Changing the speed");
            return;
        }

        if (!_syncingSpeed && Session is not null && SelectedSegment >= 0)
        {
            // A permitted change sets the speed of the selected segment; a change made by the
            // resync above is skipped through _syncingSpeed.
            Session.SetSpeed(SelectedSegment, value.Value);
        }
    }

    partial void OnSelectedTemplateChanged(Choice<string?>? value)
    {
        // Only a real difference from the document's template id becomes an edit, so reselecting
        // the current template records nothing.
        if (Session is not null && value is not null && Session.Document.TemplateId != value.Value)
        {
            Session.SetTemplate(value.Value);
        }
    }

    /// <summary>
    /// Each export choice recomputes the estimate right away.
    /// </summary>
    partial void OnSelectedFormatChanged(Choice<CaptureStudio.Media.ExportFormat>? value) => UpdateEstimate();
    partial void OnSelectedQualityChanged(Choice<CaptureStudio.Media.QualityLevel>? value) => UpdateEstimate();
    partial void OnSelectedResolutionChanged(Choice<int>? value) => UpdateEstimate();

    partial void OnPlayheadChanged(double value)
    {
        if (Session is null)
        {
            return;
        }

        // The segment under the playhead, the time text and the overlays follow every move,
        // whether from playback, a command or the view.
        SelectedSegment = Session.Locate(Now).Index;
        UpdateTimeText();
        UpdateOverlayPreview();
        OnPropertyChanged(nameof(InsideZoom));

        if (_stream is not null && !_ticking)
        {
            // A manual move mid-play reseeks the preview; playback resumes from the new position.
            _playStart = value;
            _playClock.Reset();
            _clockStarted = false;
            StartStream();
        }
        else if (_stream is null)
        {
            RequestFrame();
        }
        // else: the stream's picture is already under the moved playhead.
    }

    partial void OnSelectedAnnotationIdChanged(Guid? value)
    {
        // Switching the selected shape reloads the inspector and resets the undo-merging marker
        // through LoadSelection.
        LoadSelection();
    }

    /// <summary>
    /// Any music control change rewrites the track, unless Refresh is copying values in.
    /// </summary>
    partial void OnMusicVolumeChanged(double value) => UpdateMusic();
    partial void OnMusicLoopChanged(bool value) => UpdateMusic();
    partial void OnMusicDuckChanged(bool value) => UpdateMusic();

    /// <summary>
    /// Each hook passes a property key to EditSelected, which decides which edits merge, and
    /// converts back to stored units: font size ÷ 100, thickness ÷ 1000, strength rounded to a
    /// whole number.
    /// </summary>
    partial void OnSelectedTextChanged(string value) => EditSelected("text", a => a.Text = value);
    partial void OnSelectedFontSizeChanged(double value) => EditSelected("font", a => a.FontSize = value / 100);
    partial void OnSelectedThicknessChanged(double value) => EditSelected("thickness", a => a.Thickness = value / 1000);
    partial void OnSelectedStrengthChanged(double value) => EditSelected("strength", a => a.Strength = (int)Math.Round(value));

    partial void OnSelectedSecondsChanged(double value)
    {
        if (Session is null)
        {
            return;
        }

        var end = Session.OutputDuration;
        // The length is at least 0.3 s and is cut at the output end: start 9 s, 3 s wanted, 10 s
        // of output → end at 10 s.
        EditSelected("length", a =>
        {
            var wanted = a.Start + TimeSpan.FromSeconds(Math.Max(0.3, value));
            a.End = wanted < end ? wanted : end;
        });
    }

    partial void OnSelectedBoldChanged(bool value) => EditSelected("bold", a => a.Bold = value);

    partial void OnReduceNoiseChanged(bool value)
    {
        // Turning noise reduction on without the licence switches it back off, which runs this
        // hook again with false and does nothing; the message is shown without awaiting it.
        if (value && !_licence.IsEnabled("audio.denoise"))
        {
            ReduceNoise = false;
            _ = _dialogs.ShowMessageAsync("Noise reduction is a Pro feature",
                $"Removing background noise is not included in the {_licence.State.Edition.Name} edition. See the Licence page to get Pro.");
        }
    }
}
