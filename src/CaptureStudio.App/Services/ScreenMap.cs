using Avalonia.Controls;
using Avalonia.Platform;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Services;

/// <summary>Pairs a display the capture backend reports with the screen Avalonia places windows on.</summary>
public static class ScreenMap
{
    /// <summary>
    /// The screen with the monitor's native handle (HMONITOR, CGDirectDisplayID), else the one with
    /// its bounds; null when the display is not among the screens.
    /// </summary>
    public static Screen? Find(Screens screens, MonitorInfo monitor)
        => screens.All.FirstOrDefault(s => monitor.Handle != 0 && s.TryGetPlatformHandle()?.Handle == monitor.Handle)
           ?? screens.All.FirstOrDefault(s => s.Bounds.X == monitor.Bounds.X && s.Bounds.Y == monitor.Bounds.Y
                                              && s.Bounds.Width == monitor.Bounds.Width && s.Bounds.Height == monitor.Bounds.Height);
}
