/*
 * Shows a borderless, topmost, transparent window over one monitor, where a SelectionSurface draws
 * the selection and a Canvas layer above it holds an optional toolbar. The selection is kept in
 * window units, and _scale converts between those and monitor pixels when an initial pixel
 * rectangle is seeded and when Confirm reports the result. Surface events drive the flow. In
 * non-adjustable mode, releasing the pointer confirms at once. Otherwise the toolbar follows the
 * selection until Enter, the surface's Confirmed event or the confirm button finishes. Completed
 * fires with a RegionSelection, or with null on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CaptureStudio.Core.Capture;
using PixelRect = CaptureStudio.Core.Capture.PixelRect;

namespace CaptureStudio.App.Overlays;

/// <summary>
/// Fullscreen-of-one-monitor overlay to choose a region.
/// Supports aspect locking, exact pixel sizes centered on the selection, full display,
/// and an action toolbar placed next to the selection.
/// </summary>
internal sealed partial class RegionSelectorWindow : Window
{
    /// <summary>
    /// Aspect presets, where null means unconstrained; each becomes a toggle button whose highlight
    /// follows _surface.Aspect.
    /// </summary>
    static readonly (string Name, double? Aspect)[] Aspects =
    [
        ("Free", null),
        ("16:9", 16d / 9),
        ("4:3", 4d / 3),
        ("1:1", 1d),
        ("9:16", 9d / 16)
    ];

    /// <summary>
    /// Exact pixel presets; a button is disabled when its size exceeds the monitor in either
    /// dimension.
    /// </summary>
    static readonly (string Name, string Detail, int Width, int Height)[] Sizes =
    [
        ("1080p", "1920 × 1080", 1920, 1080),
        ("720p", "1280 × 720", 1280, 720)
    ];

    readonly MonitorInfo _monitor;
    readonly RegionSelectorOptions _options;
    readonly SelectionSurface _surface;
    readonly Border? _toolbar;
    readonly Canvas _layer = new();
    readonly List<(Button Button, double? Aspect)> _aspectButtons = [];
    /// <summary>
    /// Monitor pixels per window unit: a 3840-pixel-wide screen at scaling 2 gives Width 1920, so
    /// _scale is 2 when the monitor bounds match the screen bounds.
    /// </summary>
    readonly double _scale;

    public RegionSelectorWindow(MonitorInfo monitor, Avalonia.Platform.Screen screen, Bitmap background,
                                RegionSelectorOptions options, PixelRect? initial)
    {
        _monitor = monitor;
        _options = options;

        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = screen.Bounds.Position;
        Width = screen.Bounds.Width / screen.Scaling;
        Height = screen.Bounds.Height / screen.Scaling;

        // Taken from the width alone and used for both axes wherever _scale appears.
        _scale = monitor.Bounds.Width / Width;
        _surface = new SelectionSurface(background, options.Hint, _scale, options.MinimumSize, options.Adjustable);
        _surface.Released += OnReleased;
        // Cancelling on the surface reports the same null result as Escape.
        _surface.Cancelled += () => Completed?.Invoke(null);
        _surface.Confirmed += Confirm;
        _surface.Started += () =>
        {
            SetToolbarVisible(false);
            SelectionStarted?.Invoke();
        };

        // In non-adjustable mode _toolbar stays null, and SetToolbarVisible and PlaceToolbar both
        // check for that.
        if (options.Adjustable)
        {
            _toolbar = BuildToolbar();
            _layer.Children.Add(_toolbar);
            SetToolbarVisible(false);

            _surface.Changed += PlaceToolbar;
            _surface.SizeChanged += (_, _) => PlaceToolbar();
        }

        // Children of a Panel overlap, so the toolbar layer draws on top of the surface.
        var stack = new Panel();
        stack.Children.Add(_surface);
        stack.Children.Add(_layer);
        Content = stack;

        if (initial is { } seed)
        {
            // Pixel to window units: subtract the monitor origin, then divide. A seed X of 2120 on
            // a monitor at X 1920 with _scale 2 becomes 100.
            _surface.Selection = new RectD(
                (seed.X - monitor.Bounds.X) / _scale,
                (seed.Y - monitor.Bounds.Y) / _scale,
                seed.Width / _scale,
                seed.Height / _scale);
        }

        // Position and size are set again once the window is open, focus goes to the surface, and
        // a seeded selection gets its toolbar placed.
        Opened += (_, _) =>
        {
            Position = screen.Bounds.Position;
            Width = screen.Bounds.Width / screen.Scaling;
            Height = screen.Bounds.Height / screen.Scaling;
            _surface.Focus();
            PlaceToolbar();
        };
    }

    /// <summary>
    /// Carries the selection in monitor pixels, or null when cancelled or when a non-adjustable
    /// release leaves no selection.
    /// </summary>
    public event Action<RegionSelection?>? Completed;

    /// <summary>Raised when a selection starts on this monitor.</summary>
    public event Action? SelectionStarted;

    /// <summary>True while this monitor holds a drawn or restored selection.</summary>
    public bool HasSelection => _surface.Selection is not null;

    /// <summary>Clears the selection on this monitor.</summary>
    public void ClearSelection()
    {
        _surface.Selection = null;
        SetToolbarVisible(false);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Completed?.Invoke(null);
                e.Handled = true;
                break;
            case Key.Enter:
                if (_options.Adjustable && HasSelection)
                {
                    Confirm();
                    e.Handled = true;
                }
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down when _options.Adjustable:
                if (_surface.Selection is { } selection)
                {
                    // One pixel per press, or ten with Shift, converted to window units; with
                    // _scale 2, Shift moves by 5 units, and Move keeps the rectangle inside Area.
                    var step = (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1) / _scale;
                    var dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                    var dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                    _surface.Selection = SelectionMath.Move(selection, dx, dy, _surface.Area);
                    PlaceToolbar();
                    e.Handled = true;
                }
                break;
        }

        // The base handler runs even when the key was handled here.
        base.OnKeyDown(e);
    }

    void OnReleased()
    {
        if (!_options.Adjustable) Confirm();
        else PlaceToolbar();
    }

    void Confirm()
    {
        // If there is no selection or the window has no width yet, non-adjustable mode reports
        // null, while adjustable mode leaves the window open.
        if (_surface.Selection is not { } rect || Bounds.Width <= 0)
        {
            if (!_options.Adjustable) Completed?.Invoke(null);
            return;
        }

        // Separate factors come from the laid-out Bounds; rect X 100 with sx 2 on a monitor at X
        // 1920 gives 2120. Intersecting with the monitor bounds trims any overhang from rounding.
        var sx = _monitor.Bounds.Width / Bounds.Width;
        var sy = _monitor.Bounds.Height / Bounds.Height;
        var pixels = new PixelRect(
            _monitor.Bounds.X + (int)Math.Round(rect.X * sx),
            _monitor.Bounds.Y + (int)Math.Round(rect.Y * sy),
            (int)Math.Round(rect.Width * sx),
            (int)Math.Round(rect.Height * sy));

        Completed?.Invoke(new RegionSelection(_monitor, pixels.Intersect(_monitor.Bounds)));
    }

    /// <summary>One rounded panel holding a single row: shapes, sizes, full display and actions.</summary>
    Border BuildToolbar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var (name, aspect) in Aspects)
        {
            var button = Chip(name, aspect is null ? "Any shape" : $"Lock to {name}");
            button.Click += (_, _) =>
            {
                // Picking a ratio sets the lock and refits an existing selection within Area; Free
                // only clears the lock.
                _surface.Aspect = aspect;
                if (aspect is { } a && _surface.Selection is { } current)
                {
                    _surface.Selection = SelectionMath.FitAspect(current, a, _surface.Area);
                }
                UpdateAspectButtons();
                PlaceToolbar();
                _surface.Focus();
            };
            _aspectButtons.Add((button, aspect));
            row.Children.Add(button);
        }

        row.Children.Add(Divider());

        foreach (var (name, detail, width, height) in Sizes)
        {
            var button = Chip(name, $"Exactly {detail} pixels");
            button.IsEnabled = width <= _monitor.Bounds.Width && height <= _monitor.Bounds.Height;
            // Pixel sizes are divided by _scale because the surface works in window units.
            button.Click += (_, _) => ApplySize(width / _scale, height / _scale);
            row.Children.Add(button);
        }

        var full = Chip("Full display", "Select the whole display");
        full.Click += (_, _) =>
        {
            // Clearing the lock first means the whole Area is taken as is, at any ratio.
            _surface.Aspect = null;
            UpdateAspectButtons();
            _surface.Selection = _surface.Area;
            PlaceToolbar();
            _surface.Focus();
        };
        row.Children.Add(full);

        row.Children.Add(Divider());

        var cancel = Chip("Cancel", "Esc");
        cancel.Click += (_, _) => Completed?.Invoke(null);
        row.Children.Add(cancel);

        // The label comes from the options, so callers choose the wording of the action.
        var confirm = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    Ui.Icon("Icon.Record", 12),
                    new TextBlock { Text = _options.ConfirmText }
                }
            },
            Classes = { "record" },
            Padding = new Thickness(12, 5),
            Margin = new Thickness(4, 0, 0, 0)
        };
        ToolTip.SetTip(confirm, "Enter, or double-click inside the area");
        confirm.Click += (_, _) => Confirm();
        row.Children.Add(confirm);

        // Sets the initial highlight before the toolbar is shown.
        UpdateAspectButtons();

        return new Border
        {
            Background = Ui.PanelBrush,
            BorderBrush = Ui.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Child = row,
            Cursor = new Cursor(StandardCursorType.Arrow)
        };
    }

    /// <summary>
    /// Clears any aspect lock and centres the requested size on the current selection, or on the
    /// area centre if nothing is selected; Centered is given Area as its bounds.
    /// </summary>
    void ApplySize(double width, double height)
    {
        _surface.Aspect = null;
        UpdateAspectButtons();

        var current = _surface.Selection ?? _surface.Area;
        _surface.Selection = SelectionMath.Centered(
            current.CenterX, current.CenterY, width, height, _surface.Area);
        PlaceToolbar();
        _surface.Focus();
    }

    void UpdateAspectButtons()
    {
        foreach (var (button, aspect) in _aspectButtons)
        {
            // Null equals null here, so Free is highlighted whenever no lock is set.
            var on = aspect == _surface.Aspect;
            button.Classes.Set("primary", on);
            button.Classes.Set("ghost", !on);
        }
    }

    static Button Chip(string label, string tip)
    {
        var button = new Button
        {
            Content = label,
            Classes = { "ghost" },
            Padding = new Thickness(10, 5),
            FontSize = 12,
            Foreground = Brushes.White
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    static Control Divider() => new Border
    {
        Width = 1,
        Margin = new Thickness(4, 4),
        Background = Ui.PanelBorder
    };

    void SetToolbarVisible(bool visible)
    {
        if (_toolbar is not null) _toolbar.IsVisible = visible;
    }

    /// <summary>Below the selection, flipped above if there is no room, clamped horizontally.</summary>
    void PlaceToolbar()
    {
        // The toolbar stays hidden while dragging and when nothing is selected.
        if (_toolbar is null) return;
        if (_surface.Selection is not { } rect || _surface.IsDragging)
        {
            SetToolbarVisible(false);
            return;
        }

        SetToolbarVisible(true);

        // Measuring with unlimited space gives the toolbar's natural size before it is positioned.
        _toolbar.Measure(Size.Infinity);
        var size = _toolbar.DesiredSize;
        var area = _surface.Area;

        // Below with a 10 gap if it fits above the 8 margin, else above the selection, else inside
        // its bottom edge. With area bottom 1080, height 40 and rect bottom 1000, it goes at 1010;
        // with rect bottom 1050 and top 20, it goes inside at 1000.
        var y = rect.Bottom + 10 + size.Height <= area.Bottom - 8
            ? rect.Bottom + 10
            : rect.Y - 10 - size.Height >= 8
                ? rect.Y - 10 - size.Height
                : rect.Bottom - 10 - size.Height;
        // Centred under the selection with 8 margins; Math.Max keeps the upper bound from dropping
        // below 8 when the toolbar is wider than the area, which Math.Clamp would reject.
        var x = Math.Clamp(rect.CenterX - size.Width / 2, 8, Math.Max(8, area.Width - size.Width - 8));

        Canvas.SetLeft(_toolbar, x);
        // The top is never placed above the 8 margin, even when the inside placement lands higher.
        Canvas.SetTop(_toolbar, Math.Max(8, y));
    }
}
