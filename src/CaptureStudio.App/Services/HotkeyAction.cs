namespace CaptureStudio.App.Services;

/// <summary>
/// The ids the settings rows carry. They are <see cref="HotkeyManager"/>'s registration ids, so a
/// conflict the manager reports lands on the row of the shortcut it belongs to.
/// </summary>
public static class HotkeyAction
{
    public const int StartStopRecording = HotkeyManager.StartStopId;
    public const int PauseResumeRecording = HotkeyManager.PauseResumeId;
    public const int ScreenshotRegion = HotkeyManager.RegionShotId;
    public const int ScreenshotFullScreen = HotkeyManager.FullShotId;
    public const int ScreenshotActiveWindow = HotkeyManager.WindowShotId;
    public const int RecordRegion = HotkeyManager.RecordRegionId;
}
