using System.Text.Json.Serialization;

namespace CaptureStudio.Core.Capture;

/// <summary>
/// An axis-aligned rectangle in integer pixel coordinates. This is the coordinate
/// type all capture math works in — backends own any DPI translation at their
/// boundary. Y grows downward, matching Win32, DXGI and Direct3D.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>Right and bottom are exclusive: X + Width and Y + Height.</summary>
    [JsonIgnore]
    public int Right => X + Width;

    /// <summary>
    /// Exclusive edge, like Right: a rect at Y 10 with Height 5 covers rows 10 to 14 and Bottom is
    /// 15.
    /// </summary>
    [JsonIgnore]
    public int Bottom => Y + Height;

    /// <summary>
    /// Negative sizes count as empty too, so a rect built from inverted edges never reads as having
    /// area.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// The overlapping area of this and <paramref name="other"/>, or
    /// <c>default</c> when they only touch edges or don't overlap at all.
    /// </summary>
    public PixelRect Intersect(PixelRect other)
    {
        // Overlap is the larger of the two left/top edges and the smaller of the two right/bottom
        // edges; (0,0,10,10) with (5,5,10,10) gives 5×5 @ (5, 5).
        var left = Math.Max(X, other.X);
        var top = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        // Strict comparison: rects that share only an edge produce zero width or height and fall
        // through to default, which IsEmpty reports as empty.
        return right > left && bottom > top
            ? new PixelRect(left, top, right - left, bottom - top)
            : default;
    }

    /// <summary>A copy shifted by (<paramref name="dx"/>, <paramref name="dy"/>).</summary>
    public PixelRect Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>
    /// Size comes first so log lines read as resolution then origin, e.g. "1920×1080 @ (0, 0)".
    /// </summary>
    public override string ToString() => $"{Width}×{Height} @ ({X}, {Y})";
}

/// <summary>
/// A physical display attached to the system, as seen by <c>MonitorProvider</c>
/// and the capture backends. <see cref="Bounds"/> is in global virtual-desktop
/// pixel coordinates, the same space valid for every other type in this file.
/// </summary>
/// <param name="Handle">Win32 HMONITOR.</param>
/// <param name="DeviceName">GDI display name, e.g. <c>\\.\DISPLAY1</c>; stable-ish across enumerations.</param>
/// <param name="Bounds">Full monitor rectangle in virtual-desktop pixels.</param>
/// <param name="IsPrimary">True for the monitor with origin (0, 0).</param>
/// <param name="ScaleFactor">Effective DPI scale: 1.0 at 96 DPI, 2.0 at 192 DPI. Always resolved to a real value (falls back to 1.0 if the OS query fails).</param>
public sealed record MonitorInfo(
    nint Handle,
    string DeviceName,
    PixelRect Bounds,
    bool IsPrimary,
    double ScaleFactor)
{
    /// <summary>Human-readable line for pickers, e.g. "Primary display — 2560×1440 (125%)".</summary>
    public string DisplayName
    {
        // The scale suffix is dropped only at exactly 1.0; 1.25 formats as "(125%)" via P0, which
        // rounds to whole percents.
        get
        {
            // Bounds.Width/Bounds.Height are physical pixels — already scaled,
            // not logical. Shown alongside the actual factor so a user isn't
            // confused when "2560×1440" has DPI scaling applied on top of it.
            var scale = ScaleFactor == 1.0 ? "" : $" ({ScaleFactor:P0})";
            // Uses Bounds dimensions directly, so the label shows physical pixels rather than
            // logical size.
            return $"{(IsPrimary ? "Primary display" : "Display")} — {Bounds.Width}×{Bounds.Height}{scale}";
        }
    }
}

/// <summary>
/// A top-level capturable window, as seen by <c>WindowProvider</c> and
/// <c>WindowsCaptureService</c>.
/// </summary>
/// <param name="Handle">Win32 HWND.</param>
/// <param name="Title">Current window title, or empty.</param>
/// <param name="ProcessName">Owning process name without the ".exe" suffix, e.g. "notepad"; empty if unknown.</param>
/// <param name="Bounds">DWM extended frame bounds converted to virtual-desktop pixels (excludes the drop-shadow border that GetWindowRect rects otherwise include).</param>
public sealed record WindowInfo(
    nint Handle,
    string Title,
    string ProcessName,
    PixelRect Bounds)
{
    /// <summary>"Title — ProcessName", falling back to just the title when the process name isn't known.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(ProcessName) ? Title : $"{Title} — {ProcessName}";
}

/// <summary>
/// What a recording captures. Constructed via the static factories rather than
/// object-initializer-by-kind, so each shape stays impossible to construct
/// half-valid (e.g. a Window target with no WindowInfo).
/// </summary>
public sealed record CaptureTarget
{
    /// <summary>
    /// Kind decides which of the optional members below are meaningful; Describe falls back to
    /// placeholder text when the matching member is null.
    /// </summary>
    public required CaptureTargetKind Kind { get; init; }

    /// <summary>Set for Monitor and Region; null for Window and AllDisplays.</summary>
    public MonitorInfo? Monitor { get; init; }

    /// <summary>Set for Window; null otherwise.</summary>
    public WindowInfo? Window { get; init; }

    /// <summary>Set for Region: rect in virtual-desktop pixel coordinates. Must lie within <see cref="Monitor"/>.Bounds.</summary>
    public PixelRect? Region { get; init; }

    /// <summary>Set for AllDisplays: the full set to composite, in enumeration order.</summary>
    public IReadOnlyList<MonitorInfo>? Monitors { get; init; }

    /// <summary>Composite of every monitor. <paramref name="monitors"/> must be non-empty.</summary>
    public static CaptureTarget ForAllDisplays(IReadOnlyList<MonitorInfo> monitors) => new()
    {
        Kind = CaptureTargetKind.AllDisplays,
        Monitors = monitors,
        // Keep a primary/first monitor reference even in multi-monitor mode so
        // code paths that only know "the target monitor" (still-frame attach
        // sizing, preview base rect) have something coherent to anchor to.
        Monitor = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault(),
    };

    /// <summary>
    /// Region, Window and Monitors stay null for this kind.
    /// </summary>
    public static CaptureTarget ForMonitor(MonitorInfo monitor) => new()
    {
        Kind = CaptureTargetKind.Monitor,
        Monitor = monitor,
    };

    /// <summary>
    /// Monitor stays null, so code needing a monitor for a Window target has to derive one from
    /// Window.Bounds.
    /// </summary>
    public static CaptureTarget ForWindow(WindowInfo window) => new()
    {
        Kind = CaptureTargetKind.Window,
        Window = window,
    };

    /// <summary>
    /// The region is stored as given; nothing here checks it against monitor.Bounds.
    /// </summary>
    public static CaptureTarget ForRegion(MonitorInfo monitor, PixelRect region) => new()
    {
        Kind = CaptureTargetKind.Region,
        Monitor = monitor,
        Region = region,
    };

    /// <summary>Human-readable target description for logs and UI (e.g. recording history).</summary>
    public string Describe() => Kind switch
    {
        CaptureTargetKind.Monitor => Monitor?.DisplayName ?? "Display",
        CaptureTargetKind.Window => Window?.DisplayName ?? "Window",
        CaptureTargetKind.Region => $"Region {Region}",
        CaptureTargetKind.AllDisplays => $"All displays ({Monitors?.Count ?? 0})",
        _ => Kind.ToString()
    };
}
