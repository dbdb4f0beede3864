/*
 * Reads the active displays and on-screen windows from Core Graphics and turns them into the
 * capture layer's monitor and window records. The rectangle lookup and virtual-screen helpers call
 * GetMonitors again on each use. Window enumeration copies the window list and drops unwanted
 * entries. It releases every Core Foundation object it created before it yields any result.
 */
using CaptureStudio.Capture.Mac.Interop;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.Capture.Mac;

public sealed class MacDisplayService : IDisplayService
{
    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        uint[] ids = new uint[16];
        // At most 16 displays are read, and any nonzero error code returns an empty list.
        if (MacNative.CGGetActiveDisplayList((uint)ids.Length, ids, out uint count) != 0) return [];
        uint main = MacNative.CGMainDisplayID();
        var list = new List<MonitorInfo>();
        for (int i = 0; i < count; i++)
        {
            uint id = ids[i];
            MacNative.CGRect b = MacNative.CGDisplayBounds(id);
            nint mode = MacNative.CGDisplayCopyDisplayMode(id);
            double pxW = mode != 0 ? MacNative.CGDisplayModeGetPixelWidth(mode) : b.Size.Width;
            if (mode != 0) MacNative.CGDisplayModeRelease(mode);
            // Scale is pixel width over point width, rounded to two places: a mode 2880 pixels
            // wide on bounds 1440 wide gives 2.0. With no mode, or a zero width, it is 1.
            double scale = b.Size.Width > 0 ? Math.Round(pxW / b.Size.Width, 2) : 1;
            list.Add(new MonitorInfo((nint)id, $"Display {id}", new PixelRect((int)b.Origin.X, (int)b.Origin.Y, (int)b.Size.Width, (int)b.Size.Height), id == main, scale));
        }
        return list.OrderByDescending(m => m.IsPrimary).ThenBy(m => m.Bounds.X).ToList();
    }
    public IReadOnlyList<WindowInfo> GetCapturableWindows() => EnumerateWindows().ToList();
    public WindowInfo? GetForegroundWindow() => EnumerateWindows().FirstOrDefault();
    /// <summary>
    /// When nothing overlaps, every area is 0 and the stable sort keeps GetMonitors order, so the
    /// primary display is returned.
    /// </summary>
    public MonitorInfo GetMonitorForRect(PixelRect rect) => GetMonitors().OrderByDescending(m => Area(m.Bounds.Intersect(rect))).FirstOrDefault() ?? throw new InvalidOperationException("No displays found.");
    public PixelRect GetVirtualScreenBounds() { var mons = GetMonitors(); int x = mons.Min(m => m.Bounds.X), y = mons.Min(m => m.Bounds.Y), r = mons.Max(m => m.Bounds.Right), b = mons.Max(m => m.Bounds.Bottom); return new(x, y, r - x, b - y); }
    /// <summary>
    /// Multiplying as long keeps a large width times height from overflowing int.
    /// </summary>
    private static long Area(PixelRect r) => r.IsEmpty ? 0L : (long)r.Width * r.Height;
    private static IEnumerable<WindowInfo> EnumerateWindows()
    {
        nint windows = MacNative.CGWindowListCopyWindowInfo(17u, 0);
        if (windows == 0) yield break;
        nint kNumber = MacNative.CreateCFString("kCGWindowNumber"), kOwner = MacNative.CreateCFString("kCGWindowOwnerName"), kName = MacNative.CreateCFString("kCGWindowName"), kBounds = MacNative.CreateCFString("kCGWindowBounds"), kLayer = MacNative.CreateCFString("kCGWindowLayer"), kPid = MacNative.CreateCFString("kCGWindowOwnerPID");
        var result = new List<WindowInfo>();
        try
        {
            for (nint n = MacNative.CFArrayGetCount(windows), i = 0; i < n; i++)
            {
                nint item = MacNative.CFArrayGetValueAtIndex(windows, i);
                // A missing layer reads as null, which is not 0, so such entries are skipped as
                // well.
                if (MacNative.ReadCFNumber(MacNative.CFDictionaryGetValue(item, kLayer)) != 0 || MacNative.ReadCFNumber(MacNative.CFDictionaryGetValue(item, kPid)) == Environment.ProcessId) continue;
                string? title = MacNative.ReadCFString(MacNative.CFDictionaryGetValue(item, kName));
                string owner = MacNative.ReadCFString(MacNative.CFDictionaryGetValue(item, kOwner)) ?? string.Empty;
                // Windows with no title, with unreadable bounds, or under 32 points on either side
                // are dropped.
                if (string.IsNullOrWhiteSpace(title) || !MacNative.CGRectMakeWithDictionaryRepresentation(MacNative.CFDictionaryGetValue(item, kBounds), out MacNative.CGRect b) || b.Size.Width < 32 || b.Size.Height < 32) continue;
                result.Add(new((nint)(MacNative.ReadCFNumber(MacNative.CFDictionaryGetValue(item, kNumber)) ?? 0), title.Trim(), owner, new((int)b.Origin.X, (int)b.Origin.Y, (int)b.Size.Width, (int)b.Size.Height)));
            }
        }
        finally { foreach (var k in new[] { kNumber, kOwner, kName, kBounds, kLayer, kPid }) MacNative.CFRelease(k); MacNative.CFRelease(windows); }
        // Yielding starts only after the finally block has run, so a caller that stops early
        // leaves no Core Foundation object unreleased.
        foreach (var w in result) yield return w;
    }
}
