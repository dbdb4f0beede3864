using Avalonia;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.Core.Editing;

namespace CaptureStudio.App.Services;

/// <summary>
/// Notes every mouse press inside the recorded area while a recording runs, as the click log that
/// auto-zoom reads. Positions are kept as fractions of the area, so they map onto the video
/// whatever size it is exported at.
/// </summary>
public sealed class ClickRecorder
{
    private readonly IPlatformIntegration _platform;
    private readonly Func<(TimeSpan Elapsed, bool Paused)> _state;
    private readonly (int X, int Y, int W, int H) _area;
    private readonly List<ClickEvent> _clicks = [];
    private readonly DispatcherTimer _timer;
    private bool _wasDown;

    public ClickRecorder(IPlatformIntegration platform, Func<(TimeSpan Elapsed, bool Paused)> state, (int X, int Y, int W, int H) area)
    {
        _platform = platform;
        _state = state;
        _area = area;
        // The pointer is polled at the pointer overlay's rate, fast enough not to miss a short click.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Input, (_, _) => Poll());
        _timer.Start();
    }

    /// <summary>Ends the log and hands over the clicks in the order they happened.</summary>
    public IReadOnlyList<ClickEvent> Stop()
    {
        _timer.Stop();
        return _clicks;
    }

    private void Poll()
    {
        if (!_platform.TryGetPointer(out PixelPoint position, out bool left, out bool right)) return;

        // Only the moment a button goes down counts, so a held button is one click.
        bool down = left || right;
        bool pressed = down && !_wasDown;
        _wasDown = down;
        if (!pressed) return;

        // A press while paused is not in the video; one outside the area is not on it.
        var (elapsed, paused) = _state();
        double x = (position.X - _area.X) / (double)_area.W;
        double y = (position.Y - _area.Y) / (double)_area.H;
        if (paused || x is < 0 or >= 1 || y is < 0 or >= 1) return;

        _clicks.Add(new ClickEvent(elapsed, x, y));
    }
}
