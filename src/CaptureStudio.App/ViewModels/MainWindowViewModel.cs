using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CaptureStudio.App.Resources;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CaptureStudio.App.ViewModels;

/// <summary>One entry in the sidebar navigation.</summary>
public sealed partial class NavItem : ObservableObject
{
    public NavItem(string key, string title, string iconKey, object? page, string? badge = null)
    {
        Key = key;
        Title = title;
        IconKey = iconKey;
        Page = page;
        Badge = badge;
    }

    public string Key { get; }
    public string Title { get; }

    /// <summary>Resource key of the icon geometry (<c>StreamGeometry</c>).</summary>
    public string IconKey { get; }

    /// <summary>The page this entry shows.</summary>
    public object? Page { get; }

    public string? Badge { get; }

    /// <summary>False while no page is registered.</summary>
    public bool IsAvailable => Page is not null;

    public bool HasBadge => Badge is not null;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// Root view model. Owns the navigation list and exposes global state (recording indicator,
/// recording controls). New modules register their page here and add a
/// <see cref="NavItem"/> — no other change is needed.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly RecordingService _recording;
    private readonly CaptureCoordinator _capture;

    /// <summary>Polls the recorder while one runs to refresh the elapsed time.</summary>
    private readonly DispatcherTimer _timer;

    /// <summary>Application version shown next to the title.</summary>
    public string Version { get; } = typeof(MainWindowViewModel).Assembly
        .GetName().Version?.ToString(3) ?? "0.1.0";

    public MainWindowViewModel(HomeViewModel home, RecordViewModel record, ScreenshotViewModel screenshot,
        ProjectsViewModel projects, SettingsViewModel settings, EditorViewModel editor,
        TemplatesViewModel templates, ConverterViewModel converter, CompressorViewModel compressor,
        LicenceViewModel licence, AboutViewModel about, RecordingService recording,
        CaptureCoordinator capture, IPlatformIntegration platform)
    {
        _recording = recording;
        _capture = capture;
        IsMac = platform.IsMac;
        Licence = licence;
        Record = record;
        Screenshot = screenshot;
        Settings = settings;

        NavItems =
        [
            new NavItem("home", Strings.Nav_Home, "Icon.Home", home),
            new NavItem("record", Strings.Nav_Record, "Icon.Record", record),
            new NavItem("screenshot", Strings.Nav_Screenshot, "Icon.Camera", screenshot),
            new NavItem("editor", Strings.Nav_Editor, "Icon.Edit", editor),
            new NavItem("converter", Strings.Nav_Converter, "Icon.Convert", converter),
            new NavItem("compressor", Strings.Nav_Compressor, "Icon.Compress", compressor),
            new NavItem("projects", Strings.Nav_Projects, "Icon.Folder", projects),
            new NavItem("templates", Strings.Nav_Templates, "Icon.Templates", templates),
            new NavItem("settings", Strings.Nav_Settings, "Icon.Settings", settings),
            new NavItem("licence", Strings.Nav_Licence, "Icon.Account", licence),
            new NavItem("about", Strings.Nav_About, "Icon.Info", about),
        ];

        // The sidebar groups are fixed slices of NavItems by position: the first four, the next
        // four, then the rest. Inserting or reordering an entry shifts it into a different group.
        NavCreate = [.. NavItems.Take(4)];
        NavTools = [.. NavItems.Skip(4).Take(4)];
        NavApp = [.. NavItems.Skip(8)];

        foreach (var item in NavItems)
        {
            // Selection drives the page. Navigate only flips IsSelected, and this handler sets
            // CurrentPage for the entry that became selected. Deselection events are ignored, so
            // CurrentPage never goes null through here.
            item.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(NavItem.IsSelected)
                    && s is NavItem selected && selected.IsSelected)
                {
                    CurrentPage = selected.Page;
                }
            };
        }

        // Home is selected first so a missing or unknown test start page still leaves a page
        // shown.
        Navigate("home");

        // Tests can start on a chosen page without driving the UI.
        var startPage = Environment.GetEnvironmentVariable("CAPTURESTUDIO_PAGE");
        if (startPage is { Length: > 0 })
        {
            Navigate(startPage);
        }

        // Tests can also open the editor on a recording. The project file sits two levels up
        // from the media file, so it is resolved here rather than guessed by the editor itself.
        var editPath = Environment.GetEnvironmentVariable("CAPTURESTUDIO_EDIT");
        if (editPath is { Length: > 0 } && File.Exists(editPath))
        {
            // Two GetDirectoryName calls climb from the media file to its project folder. The
            // folder is kept only when it holds project.json, otherwise the editor gets a null
            // project.
            var project = Path.GetDirectoryName(Path.GetDirectoryName(editPath));
            project = project is not null
                      && File.Exists(Path.Combine(project, "project.json"))
                ? project : null;

            // Posted at background priority so the navigation and the message run after
            // construction finishes. By then the editor has had a chance to register for
            // OpenMediaMessage.
            Dispatcher.UIThread.Post(() =>
            {
                Navigate("editor");
                WeakReferenceMessenger.Default.Send(new OpenMediaMessage("editor", editPath, project));
            }, DispatcherPriority.Background);
        }

        // Pages (home, templates, …) navigate by sending a message, which keeps them independent
        // of the main view model: adding a page never rewires this class.
        WeakReferenceMessenger.Default.Register<NavigateMessage>(this, (_, m) => Navigate(m.PageKey));

        // StateChanged may be raised off the UI thread, so the refresh is marshalled to it before
        // touching bound properties or the timer.
        _recording.StateChanged += (_, _) => Dispatcher.UIThread.Post(RefreshRecordingState);
        // The timer is created stopped. RefreshRecordingState starts it when a session appears and
        // stops it when none remains, so it ticks every 500 ms only while recording.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            (_, _) => RefreshRecordingState());
    }

    public ObservableCollection<NavItem> NavItems { get; }

    public IReadOnlyList<NavItem> NavCreate { get; }
    public IReadOnlyList<NavItem> NavTools { get; }
    public IReadOnlyList<NavItem> NavApp { get; }

    public bool IsMac { get; }

    public LicenceViewModel Licence { get; }

    public RecordViewModel Record { get; }

    public SettingsViewModel Settings { get; }

    [ObservableProperty]
    private object? _currentPage;

    /// <summary>Selects the nav entry with the given key (no-op for unknown keys).</summary>
    public void Navigate(string key)
    {
        // Entries without a page are skipped, so navigating to them is a no-op, just like an
        // unknown key.
        var item = NavItems.FirstOrDefault(n => n.Key == key && n.IsAvailable);
        if (item is null)
        {
            return;
        }
        foreach (var other in NavItems)
        {
            // Every entry is written, which deselects the old one and keeps at most one selected.
            other.IsSelected = ReferenceEquals(other, item);
        }
    }

    [RelayCommand]
    private void ToggleCompact() => Settings.CompactMode = !Settings.CompactMode;

    [RelayCommand]
    private void ShowCompact() => Settings.CompactMode = true;

    [RelayCommand]
    private void ShowFull() => Settings.CompactMode = false;

    public ScreenshotViewModel Screenshot { get; }

    [RelayCommand]
    private Task RecordScreen() => _capture.StartRecordingAsync(Core.Capture.CaptureTargetKind.Monitor);

    [RelayCommand]
    private Task RecordArea() => _capture.StartRecordingAsync(Core.Capture.CaptureTargetKind.Region);

    [RelayCommand]
    private Task ScreenshotArea() => _capture.CaptureScreenshotAsync(ScreenshotMode.Region);

    [RelayCommand]
    private Task ScreenshotScreen() => _capture.CaptureScreenshotAsync(ScreenshotMode.FullScreen);

    [RelayCommand]
    private void OpenLicence() => Navigate("licence");

    [RelayCommand]
    private Task StopRecording() => _capture.StopRecordingAsync();

    [RelayCommand]
    private void TogglePause() => _capture.TogglePause();

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private bool _isPaused;

    /// <summary>False when the engine cannot pause and the control should stay disabled.</summary>
    [ObservableProperty]
    private bool _canPause;

    [ObservableProperty]
    private string _recordingText = string.Empty;

    /// <summary>
    /// Runs on the UI thread, from a posted StateChanged or a timer tick. With no session it clears
    /// IsRecording and stops the timer, leaving the other recording fields at their last values.
    /// </summary>
    private void RefreshRecordingState()
    {
        var session = _recording.Current?.Session;
        IsRecording = session is not null;
        if (session is null)
        {
            _timer.Stop();
            return;
        }
        // Guarded so repeated state changes don't restart the timer's interval.
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }

        IsPaused = session.State == Core.Capture.RecordingSessionState.Paused;
        CanPause = session.CanPause;
        var elapsed = session.Elapsed;
        // Format switches at one hour so short takes stay compact: 75 seconds shows "01:15", 3725
        // seconds shows "1:02:05". Hours past 24 wrap, since the h specifier shows only the hours
        // component.
        RecordingText = (IsPaused ? "Paused" : "Recording") + "  "
                        + (elapsed.TotalHours >= 1
                            ? elapsed.ToString(@"h\:mm\:ss")
                            : elapsed.ToString(@"mm\:ss"));
    }
}
