using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CaptureStudio.App.Overlays;

namespace CaptureStudio.App.Services;

/// <summary>
/// Where the main window is. Dialogues parent themselves to it so Linux window
/// managers — which never put a dialogue above its owner on their own — always show one.
/// </summary>
public static class AppWindows
{
    /// <summary>
    /// Null before the desktop lifetime has a main window, or under a lifetime that is not classic
    /// desktop. Every caller has to allow for that.
    /// </summary>
    public static Window? Main =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
