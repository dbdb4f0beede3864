using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CaptureStudio.Capture.Windows.Interop;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.Capture.Windows;

/// <summary>
/// Monitors and top-level windows through Win32. Coordinates are physical virtual-desktop pixels,
/// which the process sees because it runs per-monitor DPI aware.
/// </summary>
public sealed class WindowsDisplayService : IDisplayService
{
    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();
        NativeMethods.EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            monitors.Add(Describe(monitor));
            return true;
        }, 0);
        // The primary display sorts first, then the others from left to right.
        return monitors.OrderByDescending(m => m.IsPrimary).ThenBy(m => m.Bounds.X).ToList();
    }

    public IReadOnlyList<WindowInfo> GetCapturableWindows() => EnumerateWindows();

    /// <summary>
    /// The foreground window when it can be captured; otherwise (this program's own window, the
    /// desktop or the taskbar is in front) the topmost capturable window under it.
    /// </summary>
    public WindowInfo? GetForegroundWindow()
    {
        var foreground = NativeMethods.GetForegroundWindow();
        var windows = EnumerateWindows();
        return windows.FirstOrDefault(w => w.Handle == foreground) ?? windows.FirstOrDefault();
    }

    public MonitorInfo GetMonitorForRect(PixelRect rect)
    {
        // Windows picks the monitor with the largest overlap, or the nearest one when none overlaps.
        var r = new NativeMethods.RECT { Left = rect.X, Top = rect.Y, Right = rect.Right, Bottom = rect.Bottom };
        return Describe(NativeMethods.MonitorFromRect(ref r, NativeMethods.MONITOR_DEFAULTTONEAREST));
    }

    public PixelRect GetVirtualScreenBounds() => new(
        NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));

    private static MonitorInfo Describe(nint monitor)
    {
        var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
        NativeMethods.GetMonitorInfo(monitor, ref info);
        var r = info.rcMonitor;
        // 96 DPI is 100 %; a failed query counts as 100 %.
        double scale = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpi, out _) == 0
            ? dpi / 96.0
            : 1.0;
        return new MonitorInfo(monitor, info.szDevice,
            new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top),
            (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0, scale);
    }

    /// <summary>
    /// Visible, titled top-level windows in z-order (front first), leaving out tool windows,
    /// cloaked ones (other virtual desktops, suspended store apps) and this program's own.
    /// </summary>
    private static List<WindowInfo> EnumerateWindows()
    {
        var windows = new List<WindowInfo>();
        uint self = (uint)Environment.ProcessId;
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (!NativeMethods.IsWindowVisible(hwnd)
                || (NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TOOLWINDOW) != 0
                || NativeMethods.DwmGetWindowAttributeInt(hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            int length = NativeMethods.GetWindowTextLength(hwnd);
            if (processId == self || length == 0)
                return true;

            var title = new StringBuilder(length + 1);
            NativeMethods.GetWindowText(hwnd, title, title.Capacity);
            // The visible frame, without the invisible resize border GetWindowRect includes.
            if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                    out NativeMethods.RECT frame, Marshal.SizeOf<NativeMethods.RECT>()) != 0
                || frame.Right <= frame.Left || frame.Bottom <= frame.Top)
                return true;

            windows.Add(new WindowInfo(hwnd, title.ToString().Trim(), ProcessName(processId),
                new PixelRect(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top)));
            return true;
        }, 0);
        return windows;
    }

    /// <summary>The process name without ".exe"; empty when the process has already gone.</summary>
    private static string ProcessName(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return string.Empty;
        }
    }
}
