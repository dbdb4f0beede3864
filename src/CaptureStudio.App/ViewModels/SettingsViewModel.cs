using System.Collections.ObjectModel;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// The settings page. Every chosen value is written straight back through the
/// <see cref="ISettingsStore"/>, so changes persist without a save button. FFmpeg and
/// updates are nested views, kept beside the rest because both are application-level
/// concerns rather than features in their own right.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly ThemeService _theme;
    private readonly DialogService _dialogs;
    private readonly IPlatformIntegration _platform;
    private readonly HotkeyManager _hotkeys;
    private readonly TrayService _tray;

    public SettingsViewModel(ISettingsStore settings, ThemeService theme, DialogService dialogs,
                             IPlatformIntegration platform, HotkeyManager hotkeys,
                             FfmpegSetupViewModel ffmpeg, UpdatesViewModel updates,
                             TrayService tray)
    {
        _tray = tray;
        Ffmpeg = ffmpeg;
        Updates = updates;
        _settings = settings;
        _theme = theme;
        _dialogs = dialogs;
        _platform = platform;
        _hotkeys = hotkeys;

        Themes = new[]
        {
            new Choice<AppTheme>(AppTheme.System, "Match system"),
            new Choice<AppTheme>(AppTheme.Light, "Light"),
            new Choice<AppTheme>(AppTheme.Dark, "Dark"),
        };

        // The "Match system" entry is always first with a null value; the Languages[0] fallback
        // and the Count > 2 check below both rely on that position.
        Languages = new[] { new Choice<string?>(null, "Match system") }
            .Concat(Localisation.Available().Select(c => new Choice<string?>(c.Name, c.NativeName)))
            .ToList();

        var settingsNow = settings.Current;
        // First throws if the stored theme matches none of the three choices, so every AppTheme
        // value read from settings must have an entry in Themes.
        _selectedTheme = Themes.First(t => t.Value == settingsNow.Theme);
        // A stored language no longer among the available cultures falls back to the "Match
        // system" entry rather than leaving the picker empty.
        _selectedLanguage = Languages.FirstOrDefault(l => l.Value == settingsNow.Language) ?? Languages[0];
        _hideMainWindow = settingsNow.HideMainWindowDuringCapture;
        _compactMode = settingsNow.CompactMode;
        _compactOnTop = settingsNow.CompactAlwaysOnTop;
        _runInTray = settingsNow.RunInTray;
        _startWithSystem = settingsNow.StartWithSystem;
        _projectsDirectory = settingsNow.ProjectsDirectory;
        _screenshotsDirectory = settingsNow.ScreenshotsDirectory;

        var keys = settingsNow.Hotkeys;
        Hotkeys = new ObservableCollection<HotkeyEntry>
        {
            new(HotkeyAction.StartStopRecording, "Start / stop recording", () => keys.StartStopRecording, v => keys.StartStopRecording = v),
            new(HotkeyAction.RecordRegion, "Record an area", () => keys.RecordRegion, v => keys.RecordRegion = v),
            new(HotkeyAction.PauseResumeRecording, "Pause / resume recording", () => keys.PauseResumeRecording, v => keys.PauseResumeRecording = v),
            new(HotkeyAction.ScreenshotRegion, "Screenshot: region", () => keys.ScreenshotRegion, v => keys.ScreenshotRegion = v),
            new(HotkeyAction.ScreenshotFullScreen, "Screenshot: full screen", () => keys.ScreenshotFullScreen, v => keys.ScreenshotFullScreen = v),
            new(HotkeyAction.ScreenshotActiveWindow, "Screenshot: active window", () => keys.ScreenshotActiveWindow, v => keys.ScreenshotActiveWindow = v),
        };
        foreach (var entry in Hotkeys)
        {
            // Each entry writes through its setter into the shared Hotkeys settings object
            // captured above, so saving Current persists it; re-registering after the save also
            // refreshes the conflict marks.
            entry.Changed += async (_, _) =>
            {
                await _settings.SaveAsync();
                ApplyHotkeys();
            };
        }
    }

    public FfmpegSetupViewModel Ffmpeg { get; }

    public UpdatesViewModel Updates { get; }

    /// <summary>The shortcuts, in display order.</summary>
    public ObservableCollection<HotkeyEntry> Hotkeys { get; }

    /// <summary>Whether global hotkeys can be registered on this platform.</summary>
    public bool HotkeysSupported => _hotkeys.IsSupported;

    /// <summary>The inverse of <see cref="HotkeysSupported"/>.</summary>
    public bool HotkeysUnsupported => !_hotkeys.IsSupported;

    public string Version { get; } =
        typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    public string PlatformName => _platform.IsMac ? "macOS" : OperatingSystem.IsWindows() ? "Windows" : "Linux";
    public string DataDirectory => AppPaths.DataDirectory;

    public IReadOnlyList<Choice<AppTheme>> Themes { get; }
    public IReadOnlyList<Choice<string?>> Languages { get; }

    /// <summary>Only offer the language picker when there is more than one to choose from.</summary>
    public bool HasLanguageChoice => Languages.Count > 2;

    /// <summary>The theme as three mutually exclusive radio options.</summary>
    public bool IsSystemTheme { get => SelectedTheme.Value == AppTheme.System; set { if (value) SelectTheme(AppTheme.System); } }
    /// <summary>See <see cref="IsSystemTheme"/>.</summary>
    public bool IsLightTheme { get => SelectedTheme.Value == AppTheme.Light; set { if (value) SelectTheme(AppTheme.Light); } }
    /// <summary>See <see cref="IsSystemTheme"/>.</summary>
    public bool IsDarkTheme { get => SelectedTheme.Value == AppTheme.Dark; set { if (value) SelectTheme(AppTheme.Dark); } }

    private void SelectTheme(AppTheme theme) => SelectedTheme = Themes.First(t => t.Value == theme);

    public string TrayLabel => _platform.IsMac
        ? "Keep CaptureStudio in the menu bar when I close the window"
        : "Keep CaptureStudio in the notification area when I close the window";

    [ObservableProperty] private Choice<AppTheme> _selectedTheme;
    [ObservableProperty] private Choice<string?> _selectedLanguage;
    [ObservableProperty] private bool _hideMainWindow;
    [ObservableProperty] private string _projectsDirectory;

    /// <summary>
    /// Assigning here persists the change immediately, so no save button is needed.
    /// </summary>
    partial void OnSelectedThemeChanged(Choice<AppTheme> value)
    {
        OnPropertyChanged(nameof(IsSystemTheme));
        OnPropertyChanged(nameof(IsLightTheme));
        OnPropertyChanged(nameof(IsDarkTheme));
        // The theme is stored first and then applied from the stored value, so what is shown
        // always matches what was saved.
        _settings.Current.Theme = value.Value;
        _theme.Apply(_settings.Current.Theme);
        // Saves here and in the other handlers are not awaited, so a failing save does not surface
        // in the UI and two quick changes can overlap.
        _ = _settings.SaveAsync();
    }

    partial void OnSelectedLanguageChanged(Choice<string?> value)
    {
        // Skipping an unchanged value avoids a save and a restart notice when the same language is
        // picked again; a null choice is ignored.
        if (value == null || value.Value == _settings.Current.Language) return;

        _settings.Current.Language = value.Value;
        _ = _settings.SaveAsync();
        _ = _dialogs.ShowMessageAsync("Language",
            "The new language is used the next time CaptureStudio starts.");
    }

    partial void OnHideMainWindowChanged(bool value)
    {
        _settings.Current.HideMainWindowDuringCapture = value;
        _ = _settings.SaveAsync();
    }

    /// <summary>Where screenshots are saved.</summary>
    [ObservableProperty] private string _screenshotsDirectory;

    [RelayCommand]
    private async Task BrowseScreenshotsDirectory()
    {
        var folder = await _dialogs.PickFolderAsync("Choose where screenshots are saved");
        // A cancelled picker returns null and leaves the current folder and settings unchanged.
        if (folder == null) return;

        ScreenshotsDirectory = folder;
        _settings.Current.ScreenshotsDirectory = folder;
        await _settings.SaveAsync();
    }

    [ObservableProperty] private bool _compactMode;
    [ObservableProperty] private bool _compactOnTop;
    [ObservableProperty] private bool _runInTray;
    [ObservableProperty] private bool _startWithSystem;

    partial void OnCompactModeChanged(bool value)
    {
        _settings.Current.CompactMode = value;
        _ = _settings.SaveAsync();
    }

    partial void OnCompactOnTopChanged(bool value)
    {
        _settings.Current.CompactAlwaysOnTop = value;
        _ = _settings.SaveAsync();
    }

    partial void OnRunInTrayChanged(bool value)
    {
        _settings.Current.RunInTray = value;
        _ = _settings.SaveAsync();
        // The tray is refreshed after RunInTray is set, so it reads the new value rather than the
        // old one.
        _tray.Apply();
    }

    partial void OnStartWithSystemChanged(bool value)
    {
        // The registration has to succeed before the stored value is trusted, otherwise the
        // setting would claim something that did not happen.
        try
        {
            // If registration throws, the stored value stays as it was and the checkbox goes back
            // to it below.
            _platform.SetStartWithSystem(value);
            _settings.Current.StartWithSystem = value;
            _ = _settings.SaveAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                                or System.Security.SecurityException)
        {
            // Only the listed exception types are caught; any other failure propagates out of the
            // property setter.
            _ = _dialogs.ShowMessageAsync("Could not change the start-up setting", ex.Message);
            // The checkbox goes back to the stored value once its own write has finished, as a change
            // during that write does not reach it; set through the field, nothing is registered again.
            Dispatcher.UIThread.Post(() =>
            {
                _startWithSystem = _settings.Current.StartWithSystem;
                OnPropertyChanged(nameof(StartWithSystem));
            });
        }
    }

    /// <summary>
    /// Registers the shortcuts with the operating system and marks those that conflict.
    /// </summary>
    public void ApplyHotkeys()
    {
        _hotkeys.Apply();
        // Every entry is reset on each apply, so a conflict that has gone away is cleared as well
        // as new ones being marked.
        foreach (var entry in Hotkeys) entry.HasConflict = _hotkeys.Conflicts.Contains(entry.Id);
    }

    [RelayCommand]
    private async Task BrowseProjectsDirectory()
    {
        var folder = await _dialogs.PickFolderAsync("Choose where new projects are saved");
        // A cancelled picker returns null and leaves the current folder and settings unchanged.
        if (folder == null) return;

        ProjectsDirectory = folder;
        _settings.Current.ProjectsDirectory = folder;
        await _settings.SaveAsync();
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        // The folder is created first so there is always something to reveal, even before anything
        // has been written there.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        _platform.RevealInFileManager(AppPaths.DataDirectory);
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        // The folder is created first so there is always something to reveal, even before any log
        // has been written.
        Directory.CreateDirectory(AppPaths.LogsDirectory);
        _platform.RevealInFileManager(AppPaths.LogsDirectory);
    }
}
