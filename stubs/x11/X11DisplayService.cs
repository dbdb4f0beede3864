// Stands in for the Windows display service (WindowsDisplayService, 006) on an X server: the X
// screen is the one monitor, the titled top-level windows are the capturable windows.
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using CaptureStudio.Core.Capture;
using static CaptureStudio.App.Platform.X11.X11Native;

namespace CaptureStudio.App.Platform.X11;

public sealed class X11DisplayService : IDisplayService
{
    /// <summary>The X screen at its real size, named by DISPLAY (Xvfb and most X setups show one screen).</summary>
    public IReadOnlyList<MonitorInfo> GetMonitors() => [Screen()];

    public IReadOnlyList<WindowInfo> GetCapturableWindows() => EnumerateWindows();

    /// <summary>
    /// The active window (_NET_ACTIVE_WINDOW from the window manager, else the input focus) when it
    /// can be captured; otherwise the topmost capturable window, as on Windows.
    /// </summary>
    public WindowInfo? GetForegroundWindow()
    {
        nint active;
        lock (Gate)
            active = ActiveWindow(Shared);
        var windows = EnumerateWindows();
        return windows.FirstOrDefault(w => w.Handle == active) ?? windows.FirstOrDefault();
    }

    /// <summary>There is one monitor, so it holds every rectangle.</summary>
    public MonitorInfo GetMonitorForRect(PixelRect rect) => Screen();

    public PixelRect GetVirtualScreenBounds() => Screen().Bounds;

    private static MonitorInfo Screen()
    {
        lock (Gate)
        {
            var display = Shared;
            var screen = XDefaultScreen(display);
            return new MonitorInfo(screen, DisplayName,
                new PixelRect(0, 0, XDisplayWidth(display, screen), XDisplayHeight(display, screen)), true, 1.0);
        }
    }

    /// <summary>
    /// Viewable, titled top-level windows, front first, leaving out override-redirect ones (menus,
    /// tooltips) and this program's own. With a window manager its client list is used (the root's
    /// children are then its frames); without one, the root's children are the windows.
    /// </summary>
    private static List<WindowInfo> EnumerateWindows()
    {
        var windows = new List<WindowInfo>();
        // Avalonia sets no _NET_WM_PID, so this program's windows are known by their handles.
        var own = Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows.Select(w => w.TryGetPlatformHandle()?.Handle ?? 0).ToHashSet()
            : [];
        lock (Gate)
        {
            var display = Shared;
            var root = XDefaultRootWindow(display);
            var candidates = GetLongs(display, root, "_NET_CLIENT_LIST_STACKING");
            if (candidates.Length == 0 && XQueryTree(display, root, out _, out _, out var children, out var count) != 0 && children != 0)
            {
                candidates = new nint[count];
                Marshal.Copy(children, candidates, 0, (int)count);
                XFree(children);
            }

            // Both lists run bottom to top.
            foreach (var window in Enumerable.Reverse(candidates))
            {
                if (XGetWindowAttributes(display, window, out var attributes) == 0
                    || attributes.map_state != IsViewable || attributes.override_redirect != 0)
                    continue;
                var pids = GetLongs(display, window, "_NET_WM_PID");
                var title = GetTitle(display, window).Trim();
                if (title.Length == 0 || own.Contains(window)
                    || !XTranslateCoordinates(display, window, root, 0, 0, out var x, out var y, out _))
                    continue;
                windows.Add(new WindowInfo(window, title, pids.Length > 0 ? ProcessName((int)pids[0]) : string.Empty,
                    new PixelRect(x, y, attributes.width, attributes.height)));
            }
        }
        return windows;
    }

    /// <summary>The process name; empty when the process has already gone.</summary>
    private static string ProcessName(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return string.Empty;
        }
    }
}
