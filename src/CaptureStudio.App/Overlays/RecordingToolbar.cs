/*
 * Shows a floating, draggable recording toolbar with the elapsed time, a pulsing dot, an optional
 * shortcut hint and pause and stop buttons. The constructor builds the controls, wraps them in a
 * self-sizing window and shows it. From then on a timer calls Refresh, which polls the caller's
 * state callback for elapsed time and pause state. Button clicks are forwarded to the caller's
 * callbacks, so the recording itself is controlled outside this class. Close must be called to
 * stop the polling and dismiss the window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CaptureStudio.App.Platform;

namespace CaptureStudio.App.Overlays;

/// <summary>
/// A small floating toolbar shown while recording. It holds the elapsed time, a pulsing indicator,
/// a hint for the stop shortcut, a pause/resume button (shown only when pausing is possible) and a
/// stop button.
/// </summary>
internal sealed class RecordingToolbar
{
    private readonly Window _window;
    private readonly TextBlock _time;
    private readonly Ellipse _dot;
    private readonly Button _pause;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Polled on every refresh; the toolbar keeps no recording state of its own.
    /// </summary>
    private readonly Func<(TimeSpan Elapsed, bool Paused)> _state;
    /// <summary>
    /// Starts as null, so the first Refresh always builds the pause button's content whichever
    /// state comes back.
    /// </summary>
    private bool? _shownPaused;

    public RecordingToolbar(
        Avalonia.Platform.Screen? screen,
        bool canPause,
        Func<(TimeSpan Elapsed, bool Paused)> state,
        Action onPause,
        Action onStop,
        IPlatformIntegration platform,
        string? stopShortcut = null)
    {
        _time = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 64,
        };
        _dot = new Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = new SolidColorBrush(Color.Parse("#EF4444")),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _state = state;

        // When pausing is impossible the button stays hidden, but Refresh still fills its content.
        _pause = new Button { Classes = { "toolbar" }, IsVisible = canPause };
        ToolTip.SetTip(_pause, "Pause / resume");
        AutomationProperties.SetName(_pause, "Pause or resume recording");
        _pause.Click += (_, _) => onPause();

        var stop = new Button { Classes = { "toolbar", "stop" } };
        stop.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { Ui.Icon("Icon.Stop", 14), new TextBlock { Text = "Stop" } },
        };
        AutomationProperties.SetName(stop, "Stop recording");
        stop.Click += (_, _) => onStop();
        ToolTip.SetTip(stop, stopShortcut is null
            ? "Stop recording"
            : $"Stop recording ({stopShortcut})");

        // The shortcut badge only takes up space when a shortcut was given.
        var key = new Border
        {
            IsVisible = stopShortcut is not null,
            Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = stopShortcut,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#C3CAE0")),
            },
        };
        ToolTip.SetTip(key, "Press this shortcut in any app to stop");

        var bar = new Border
        {
            Background = Ui.PanelBrush,
            BorderBrush = Ui.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(16, 6, 6, 6),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { _dot, _time, key, _pause, stop },
            },
        };
        // Drag by the body; the buttons handle their own presses.
        bar.PointerPressed += (_, e) =>
        {
            // Only presses whose source is one of these element types start a window drag.
            if (e.Source is Border or TextBlock or Ellipse)
            {
                // _window is assigned further down the constructor, but this handler only runs on
                // a later press, by which time it is set.
                _window.BeginMoveDrag(e);
            }
        };

        // NaN sizes together with SizeToContent let the window take the size of the bar.
        _window = Ui.FloatingWindow(double.NaN, double.NaN);
        _window.SizeToContent = SizeToContent.WidthAndHeight;
        _window.Content = bar;
        if (screen is not null)
        {
            // Placement waits for Opened so that ClientSize reflects the measured bar when it is
            // centred at the top of the screen, 12 units down.
            _window.Opened += (_, _) => _window.Position = Ui.Place(
                screen, _window.ClientSize, HorizontalAlignment.Center, VerticalAlignment.Top, 12);
        }

        // Filled before Show, so the bar is measured, and placed, with its time and pause button.
        Refresh();
        _window.Show();
        platform.ExcludeFromCapture(_window);
        // Ticks every 250 ms so the half-second pulse of the dot is sampled at least twice per
        // phase; the Refresh above fills the text before the first tick.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) => Refresh());
        _timer.Start();
    }

    public void Close()
    {
        // Stopping the timer first keeps _state from being polled after the window has closed.
        _timer.Stop();
        _window.Close();
    }

    private void Refresh()
    {
        var (elapsed, paused) = _state();
        // 65 s gives 01:05; 3725 s is at least an hour and gives 1:02:05.
        _time.Text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        // When paused the dot is dimmed to 0.35. Otherwise it is at full opacity in the first half
        // of each wall-clock second and 0.45 in the second half. For example, at millisecond 200
        // it is 1 and at 700 it is 0.45.
        _dot.Opacity = paused ? 0.35 : DateTime.Now.Millisecond < 500 ? 1 : 0.45;
        // The content is rebuilt only when the pause state changes, not on every 250 ms tick.
        if (_shownPaused != paused)
        {
            _shownPaused = paused;
            _pause.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { Ui.Icon(paused ? "Icon.Play" : "Icon.Pause", 14), new TextBlock { Text = paused ? "Resume" : "Pause" } },
            };
        }
    }
}
