/*
 * Builds and owns the tray icon and its native menu, which Apply creates or tears down according
 * to the RunInTray setting. Menu items call the capture coordinator directly. Refresh rewrites the
 * items' labels, icons, visibility and shortcut hints from the current recording session and the
 * hotkey settings whenever the menu raises NeedsUpdate. Menu icons are rendered from theme
 * geometry into cached 32×32 bitmaps. Quit sets Quitting, which turns KeepsRunning false, closes
 * the main window, and shuts the app down only after that window's Closed event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.Services;

/// <summary>
/// The system tray / menu bar item. With "Run in tray" on, closing the window hides
/// CaptureStudio here instead of quitting — so the shortcuts stay available and a
/// recording can keep going with nothing but the indicator showing.
/// </summary>
public sealed class TrayService
{
    private readonly ISettingsStore _settings;
    private readonly CaptureCoordinator _capture;
    private readonly RecordingService _recording;
    private readonly IPlatformIntegration _platform;
    private readonly ToastService _toasts;
    private readonly ILogger<TrayService> _logger;
    /// <summary>
    /// Null before Create, after a failed Create and after switching the tray off, which is what
    /// lets Apply build the icon again later.
    /// </summary>
    private TrayIcon? _icon;
    /// <summary>
    /// Kept so Refresh can change these items after the menu has been built.
    /// </summary>
    private NativeMenuItem? _record, _pause, _recordArea, _shotArea, _shotScreen, _shotWindow;
    /// <summary>
    /// Rendered glyph bitmaps keyed by resource key, plus a ":stop" suffix for the Stop brush, so
    /// each one is drawn only once.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _glyphs = new();

    private static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#6366F1"));
    private static readonly IBrush Stop = new SolidColorBrush(Color.Parse("#EF4444"));

    public TrayService(
        ISettingsStore settings,
        CaptureCoordinator capture,
        RecordingService recording,
        IPlatformIntegration platform,
        ToastService toasts,
        ILogger<TrayService> logger)
    {
        _settings = settings;
        _capture = capture;
        _recording = recording;
        _platform = platform;
        _toasts = toasts;
        _logger = logger;
    }

    /// <summary>
    /// True while the tray icon is there to restore the window from. An icon the platform cannot
    /// show (X11 with no D-Bus session, as under Xvfb) has no native menu.
    /// </summary>
    public bool KeepsRunning => _icon?.NativeMenuExporter is not null && !Quitting;

    public bool Quitting { get; private set; }

    public void Apply()
    {
        if (_settings.Current.RunInTray)
        {
            if (_icon is null)
            {
                // A failure is logged rather than thrown, and _icon is left null so a later Apply
                // call tries again.
                try { Create(); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not show the tray icon");
                    _icon = null;
                }
            }
        }
        else if (_icon is not null)
        {
            // The icon is hidden and disposed, and the application's icon set is replaced with an
            // empty one; clearing _icon lets a later switch-on build a fresh icon.
            _icon.IsVisible = false;
            _icon.Dispose();
            TrayIcon.SetIcons(Application.Current!, new TrayIcons());
            _icon = null;
        }
    }

    /// <summary>
    /// A window hidden into the tray would otherwise make the app look like it didn't
    /// close — say so once, in a toast, rather than on every close.
    /// </summary>
    public void NoteHiddenToTray()
    {
        // The flag is set before the toast, so only the first hide into the tray shows it.
        if (_settings.Current.TrayNoticeShown) return;

        _settings.Current.TrayNoticeShown = true;
        _settings.SaveAsync();

        var where = _platform.IsMac ? "menu bar" : "notification area";
        _toasts.Show("CaptureStudio is still running",
            $"Find it in the {where}. Your shortcuts keep working. Choose Quit there to exit, or turn this off in Settings.");
    }

    // -------- window --------

    public static void ShowMainWindow()
    {
        var window = AppWindows.Main;
        if (window is null) return;

        // Show comes before the state check because a window hidden into the tray is not visible
        // at all; Activate then brings it forward.
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    // -------- the icon --------

    private void Create()
    {
        using var icon = AssetLoader.Open(new Uri("avares://CaptureStudio/Assets/CaptureStudio.ico"));

        var menu = new NativeMenu();
        menu.Add(Item("Open CaptureStudio", ShowMainWindow, Logo()));
        menu.Add(new NativeMenuItemSeparator());
        _record = Item("Record full screen", () => _ = _capture.ToggleRecordingAsync(CaptureTargetKind.Monitor), Glyph("Icon.Monitor"));
        menu.Add(_record);
        _recordArea = Item("Record an area", () => _ = _capture.ToggleRecordingAsync(CaptureTargetKind.Region), Glyph("Icon.Region"));
        menu.Add(_recordArea);
        _pause = Item("Pause recording", _capture.TogglePause, Glyph("Icon.Pause"));
        menu.Add(_pause);
        menu.Add(new NativeMenuItemSeparator());
        _shotArea = Item("Screenshot of an area", () => _ = _capture.CaptureScreenshotAsync(ScreenshotMode.Region), Glyph("Icon.Select"));
        menu.Add(_shotArea);
        _shotScreen = Item("Screenshot of the full screen", () => _ = _capture.CaptureScreenshotAsync(ScreenshotMode.FullScreen), Glyph("Icon.Camera"));
        menu.Add(_shotScreen);
        _shotWindow = Item("Screenshot of the active window", () => _ = _capture.CaptureScreenshotAsync(ScreenshotMode.ActiveWindow), Glyph("Icon.Window"));
        menu.Add(_shotWindow);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("Settings", () =>
        {
            ShowMainWindow();
            // The main window is shown, then a NavigateMessage is broadcast through the default
            // weak-reference messenger.
            WeakReferenceMessenger.Default.Send(new NavigateMessage("settings"));
        }, Glyph("Icon.Settings")));
        menu.Add(Item("Quit CaptureStudio", Quit, Glyph("Icon.WinClose", stroke: true)));
        // NeedsUpdate re-runs Refresh, so the labels follow a recording that was started or
        // stopped elsewhere; the direct call below sets them for the first time.
        menu.NeedsUpdate += (_, _) => Refresh();
        Refresh();

        _icon = new TrayIcon
        {
            Icon = new WindowIcon(icon),
            ToolTipText = "Melvoro CaptureStudio",
            Menu = menu,
            IsVisible = true
        };
        _icon.Clicked += (_, _) => ShowMainWindow();
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { _icon });
    }

    private void Refresh()
    {
        // Guards against a NeedsUpdate that arrives before Create has assigned the items. The
        // screenshot items are assigned in the same Create call, hence the null-forgiving
        // operators below.
        if (_record is null || _recordArea is null || _pause is null) return;

        var hotkeys = _settings.Current.Hotkeys;
        var session = _recording.Current?.Session;
        var recording = session is not null;
        var paused = session?.State == RecordingSessionState.Paused;

        // While recording, the full-screen item becomes the stop item drawn with the Stop brush,
        // and the area item is hidden, leaving a single stop entry.
        _record.Header = recording ? "Stop recording" : "Record full screen";
        _record.Icon = recording ? Glyph("Icon.Stop", Stop) : Glyph("Icon.Monitor");
        _record.Gesture = Gesture(hotkeys.StartStopRecording);
        _recordArea.IsVisible = !recording;
        _recordArea.Gesture = Gesture(hotkeys.RecordRegion);

        _pause.IsVisible = recording;
        // Pause is visible for any session but enabled only when the session reports that it can
        // pause.
        _pause.IsEnabled = session?.CanPause == true;
        _pause.Header = paused ? "Resume recording" : "Pause recording";
        _pause.Icon = paused ? Glyph("Icon.Play") : Glyph("Icon.Pause");
        _pause.Gesture = Gesture(hotkeys.PauseResumeRecording);

        _shotArea!.Gesture = Gesture(hotkeys.ScreenshotRegion);
        _shotScreen!.Gesture = Gesture(hotkeys.ScreenshotFullScreen);
        _shotWindow!.Gesture = Gesture(hotkeys.ScreenshotActiveWindow);
    }

    /// <summary>
    /// The tray's own icons, drawn from the same geometry as everything else:
    /// resolving a theme resource inside a native menu doesn't happen, so SVG paths
    /// stood in and came out blurred to pixels in a coloured box.
    /// </summary>
    private Bitmap? Glyph(string key, IBrush? brush = null, bool stroke = false)
    {
        brush ??= Ink;
        // Only the Stop brush gets its own cache entry; any other brush shares the plain key with
        // Ink.
        var cacheKey = key + (ReferenceEquals(brush, Stop) ? ":stop" : "");
        if (_glyphs.TryGetValue(cacheKey, out var cached)) return cached;

        // A missing resource, or one that is not a Geometry, gives null and caches nothing, so the
        // next call looks it up again.
        if (Application.Current?.TryGetResource(key, null, out var value) != true
            || value is not Geometry geometry) return null;

        var bitmap = new RenderTargetBitmap(new PixelSize(32, 32), new Vector(96, 96));
        using (var dc = bitmap.CreateDrawingContext())
        {
            // Fill glyphs are treated as 24-unit geometry scaled to the full 32 pixels (factor
            // 1.333, origin 0). Stroke glyphs are treated as 10-unit geometry scaled to 22 pixels
            // (factor 2.2) and centred with a margin of (32 − 22) / 2 = 5 pixels.
            var source = stroke ? 10d : 24d;
            var factor = (stroke ? 22d : 32d) / source;
            var origin = stroke ? (32d - source * factor) / 2 : 0;
            using (dc.PushTransform(Matrix.CreateScale(factor, factor) * Matrix.CreateTranslation(origin, origin)))
            {
                // The pen width is divided by the factor because the transform scales it as well:
                // 3.2 / 2.2 ≈ 1.45 units comes out as 3.2 pixels.
                if (stroke)
                    dc.DrawGeometry(null, new Pen(brush, 3.2 / factor, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter, miterLimit: 10), geometry);
                else
                    dc.DrawGeometry(brush, null, geometry);
            }
        }
        _glyphs[cacheKey] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// Draws the logo PNG into a 32×32 bitmap; any failure gives null, and the menu item then has
    /// no icon.
    /// </summary>
    private static Bitmap? Logo()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://CaptureStudio/Assets/logo-128.png"));
            using var source = new Bitmap(stream);
            var bitmap = new RenderTargetBitmap(new PixelSize(32, 32), new Vector(96, 96));
            using var dc = bitmap.CreateDrawingContext();
            dc.DrawImage(source, new Rect(0, 0, 32, 32));
            return bitmap;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The shortcut as the menu should display it.</summary>
    private static KeyGesture? Gesture(Hotkey hotkey)
    {
        // Only letters, digits and function keys map. 0x41–0x5A count up from Key.A, so 0x43 gives
        // Key.C; 0x30–0x39 count up from Key.D0; 0x70–0x87 count up from Key.F1, so 0x87 gives
        // F24. Any other code returns null, and the item shows no shortcut.
        Key? key = hotkey.VirtualKey switch
        {
            >= 0x41 and <= 0x5A => (Key)((int)Key.A + (hotkey.VirtualKey - 0x41)),
            >= 0x30 and <= 0x39 => (Key)((int)Key.D0 + (hotkey.VirtualKey - 0x30)),
            >= 0x70 and <= 0x87 => (Key)((int)Key.F1 + (hotkey.VirtualKey - 0x70)),
            _ => null
        };
        if (key is null) return null;

        var modifiers = KeyModifiers.None;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Control)) modifiers |= KeyModifiers.Control;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) modifiers |= KeyModifiers.Alt;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) modifiers |= KeyModifiers.Shift;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Cmd)) modifiers |= KeyModifiers.Meta;
        return new KeyGesture(key.Value, modifiers);
    }

    public void Quit()
    {
        // Set first, so KeepsRunning reads false while the window closes.
        Quitting = true;
        var window = AppWindows.Main;
        if (window is not null)
        {
            // Letting the window close first keeps its position saving and the
            // recording prompt behaving exactly as they do from the X.
            window.Closed += (_, _) =>
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            window.Close();
        }
        else
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private static NativeMenuItem Item(string header, Action action, Bitmap? icon = null)
    {
        var item = new NativeMenuItem(header) { Icon = icon };
        item.Click += (_, _) => action();
        return item;
    }
}
