/*
 * Draws pointer effects in a small floating window that follows the mouse. A 15 ms timer reads the
 * native pointer position and button state, maps the position onto the matching Avalonia screen,
 * and moves the window so its centre sits on the pointer. It then hands the button states to the
 * nested view, which turns presses into timed ripples and redraws the highlight, ripples and
 * cursor around its centre. After it is shown, the window is passed to the platform's
 * capture-exclusion and click-through calls. Close stops the timer before closing the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CaptureStudio.App.Controls;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Overlays;

/// <summary>An always-on-top effects layer: optional highlight ring, click ripples, and a styled cursor drawn around the pointer.</summary>
internal sealed class PointerOverlay
{
    private readonly Window _window;
    private readonly PointerEffectView _view;
    private readonly DispatcherTimer _timer;
    private readonly IPlatformIntegration _platform;
    private readonly IReadOnlyList<MonitorInfo> _monitors;
    /// <summary>
    /// Half the window's side, sized to fit the largest enabled effect.
    /// </summary>
    private readonly double _extent;

    public PointerOverlay(PointerEffectOptions options, bool highlight, bool clicks, bool styledCursor,
        IReadOnlyList<MonitorInfo> monitors, IPlatformIntegration platform)
    {
        _platform = platform;
        _monitors = monitors;

        // The styled cursor counts as 24 units times its scale, so scale 1.5 reserves 36.
        double cursorExtent = styledCursor ? 24 * options.CursorScale : 0;
        // With highlight radius 40, ripple radius 30 and cursor 36, the largest is 40. Adding the
        // 6-unit margin gives an extent of 46, so the window is 92 units square.
        _extent = Math.Max(Math.Max(highlight ? options.HighlightRadius : 0, clicks ? options.RippleRadius : 0), cursorExtent) + 6;

        _view = new PointerEffectView(options, highlight, clicks, styledCursor) { Width = _extent * 2, Height = _extent * 2 };
        _window = Ui.FloatingWindow(_extent * 2, _extent * 2);
        _window.Content = _view;
        _window.IsHitTestVisible = false;
        _window.Show();
        platform.ExcludeFromCapture(_window);
        platform.MakeClickThrough(_window);

        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Render, (_, _) => Tick());
        _timer.Start();
    }

    public void Close()
    {
        _timer.Stop();
        _window.Close();
    }

    private void Tick()
    {
        // When the pointer can't be read, the window is hidden through opacity rather than closed,
        // so a later successful tick can show it again.
        if (!_platform.TryGetPointer(out PixelPoint nativePos, out bool left, out bool right))
        {
            _window.Opacity = 0;
            return;
        }

        // Locate the monitor under the native pointer position (falling back to the first one), then
        // find the matching Avalonia screen and map the offset into its coordinates.
        MonitorInfo? nativeMonitor = _monitors.FirstOrDefault(m => nativePos.X >= m.Bounds.X && nativePos.X < m.Bounds.Right
                                                              && nativePos.Y >= m.Bounds.Y && nativePos.Y < m.Bounds.Y + m.Bounds.Height)
                                     ?? _monitors.FirstOrDefault();
        // Without a matching screen, the native position is used unchanged with a scaling of 1.
        Avalonia.Platform.Screen? screen = nativeMonitor is null ? null : ScreenMap.Find(_window.Screens, nativeMonitor);
        double avX = nativePos.X;
        double avY = nativePos.Y;
        double scaling = screen?.Scaling ?? 1.0;
        if (nativeMonitor is not null && screen is not null)
        {
            // The ratio of the two bounds widths converts a native offset into Avalonia's screen coordinates.
            double matchScale = (double)screen.Bounds.Width / nativeMonitor.Bounds.Width;
            avX = screen.Bounds.X + (nativePos.X - nativeMonitor.Bounds.X) * matchScale;
            avY = screen.Bounds.Y + (nativePos.Y - nativeMonitor.Bounds.Y) * matchScale;
        }

        _window.Opacity = 1;
        // The top-left corner is pulled back by the extent in device pixels so the view's centre
        // lands on the pointer. With extent 46 and scaling 2, that is 92 pixels left and up.
        _window.Position = new PixelPoint(
            (int)Math.Round(avX - _extent * scaling),
            (int)Math.Round(avY - _extent * scaling));
        _view.Update(left, right);
    }

    private sealed class PointerEffectView : Control
    {
        /// <summary>
        /// Update prunes ripples older than this, and Render fades them across it.
        /// </summary>
        private static readonly TimeSpan RippleDuration = TimeSpan.FromMilliseconds(450);
        private readonly PointerEffectOptions _options;
        private readonly bool _highlight;
        private readonly bool _clicks;
        private readonly bool _cursor;
        /// <summary>
        /// Button states from the previous tick, so a ripple starts only on an up-to-down change
        /// and not on every tick the button is held.
        /// </summary>
        private bool _leftWasDown;
        private bool _rightWasDown;
        private readonly List<(DateTime When, bool Right)> _ripples = [];

        public PointerEffectView(PointerEffectOptions options, bool highlight, bool clicks, bool cursor)
        {
            _options = options;
            _highlight = highlight;
            _clicks = clicks;
            _cursor = cursor;
        }

        public void Update(bool left, bool right)
        {
            DateTime now = DateTime.UtcNow;
            if (_clicks && left && !_leftWasDown)
            {
                _ripples.Add((now, false));
            }

            if (_clicks && right && !_rightWasDown)
            {
                _ripples.Add((now, true));
            }

            _leftWasDown = left;
            _rightWasDown = right;
            // Pruning runs after adding, so a ripple added this tick is kept.
            _ripples.RemoveAll(r => now - r.When > RippleDuration);
            // Redraws every tick even with no new clicks, because ripples animate with elapsed
            // time.
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            Point center = new(Bounds.Width / 2, Bounds.Height / 2);

            if (_highlight)
            {
                double radius = _options.HighlightRadius;
                Color color = ToColor(_options.Color);
                // Ring draws a 3-wide outline in the option colour. Spotlight draws a thin dashed
                // translucent white outline that ignores that colour. Any other style draws a
                // filled disc.
                switch (_options.Style)
                {
                    case PointerStyle.Ring:
                        context.DrawEllipse(null, new Pen(new SolidColorBrush(color), 3), center, radius, radius);
                        break;
                    case PointerStyle.Spotlight:
                        context.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(176, 255, 255, 255), 1), 2, new DashStyle([4, 3], 0)), center, radius, radius);
                        break;
                    default:
                        context.DrawEllipse(new SolidColorBrush(color), null, center, radius, radius);
                        break;
                }
            }

            DateTime now = DateTime.UtcNow;
            foreach ((DateTime when, bool isRight) in _ripples)
            {
                // age runs from 0 to 1 over the ripple's life; at 225 ms it is 0.5.
                double age = Math.Clamp((now - when).TotalMilliseconds / RippleDuration.TotalMilliseconds, 0, 1);
                double eased = 1 - (1 - age) * (1 - age); // ease-out: a fast pop that settles.
                // At age 0.5, eased is 0.75, so with RippleRadius 30 the radius is 6 + 24 × 0.75 =
                // 24.
                double radius = 6 + (_options.RippleRadius - 6) * eased;
                Color c = ToColor(isRight ? _options.RightClickColor : _options.LeftClickColor);
                // Alpha fades linearly with age: an alpha of 255 at age 0.5 becomes 127 after
                // truncation.
                c = Color.FromArgb((byte)(c.A * (1 - age)), c.R, c.G, c.B);
                context.DrawEllipse(null, new Pen(new SolidColorBrush(c), 3), center, radius, radius);
            }

            if (_cursor)
            {
                // Drawn last, so it sits above the highlight and the ripples.
                CursorPreview.Draw(context, center, _options.CursorStyle, _options.CursorScale, _options.CursorColor);
            }
        }

        /// <summary>
        /// Options hold colours as packed 32-bit ARGB values.
        /// </summary>
        private static Color ToColor(uint argb) => Color.FromUInt32(argb);
    }
}
