using CaptureStudio.App.Platform;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Settings;

namespace CaptureStudio.App.Services;

/// <summary>
/// Keeps the global shortcuts in step with settings. Where the platform offers no
/// global hotkeys, <see cref="IsSupported"/> is false — the tray carries the actions instead.
/// </summary>
public sealed class HotkeyManager
{
    /// <summary>
    /// These ids key both the platform registration and Conflicts. They must stay unique and stable
    /// for the settings UI to match a conflict to its row.
    /// </summary>
    public const int StartStopId = 1, PauseResumeId = 2, RegionShotId = 3,
        FullShotId = 4, WindowShotId = 5, RecordRegionId = 6;

    private readonly IPlatformIntegration _platform;
    private readonly ISettingsStore _settings;
    private readonly CaptureCoordinator _capture;

    public IReadOnlySet<int> Conflicts { get; private set; } = new HashSet<int>();

    public HotkeyManager(IPlatformIntegration platform, ISettingsStore settings, CaptureCoordinator capture)
    {
        _platform = platform;
        _settings = settings;
        _capture = capture;
    }

    public bool IsSupported => _platform.Hotkeys is not null;

    public void Apply()
    {
        var hotkeys = _platform.Hotkeys;
        if (hotkeys is null) return;
        // Clears everything first so a changed or removed shortcut never leaves its old binding
        // active.
        hotkeys.UnregisterAll();

        var set = _settings.Current.Hotkeys;
        var conflicts = new HashSet<int>();
        void Register(int id, Hotkey key, Action action)
        {
            // A cleared shortcut (every one, until the user sets it) holds no key to register; the
            // six would all ask for the same empty combination and read as conflicts.
            if (!key.IsAssigned) return;
            // A failed registration, for example a key held by another app, is recorded and the
            // rest carry on.
            if (!hotkeys.Register(id, key, action)) conflicts.Add(id);
        }

        // No target is passed, so the coordinator's default applies, unlike the tray's explicit
        // Monitor.
        Register(StartStopId, set.StartStopRecording, () => _ = _capture.ToggleRecordingAsync());
        Register(RecordRegionId, set.RecordRegion, () => _ = _capture.ToggleRecordingAsync(CaptureTargetKind.Region));
        Register(PauseResumeId, set.PauseResumeRecording, _capture.TogglePause);
        Register(RegionShotId, set.ScreenshotRegion, () => _ = _capture.CaptureScreenshotAsync(ScreenshotMode.Region));
        Register(FullShotId, set.ScreenshotFullScreen, () => _ = _capture.CaptureScreenshotAsync(ScreenshotMode.FullScreen));
        Register(WindowShotId, set.ScreenshotActiveWindow, () => _ = _capture.CaptureScreenshotAsync(ScreenshotMode.ActiveWindow));

        // The set is replaced whole and only after all registrations, so readers never see a
        // half-built one.
        Conflicts = conflicts;
    }
}
