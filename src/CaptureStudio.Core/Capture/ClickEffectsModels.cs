namespace CaptureStudio.Core.Capture;

/// <summary>
/// One in-flight click-highlight ripple: where the cursor was clicked (in
/// virtual-desktop pixel space, the same coordinate space <see cref="PixelRect"/>
/// and the mouse hook report) and how far its expand/fade animation has
/// progressed. <see cref="Progress"/> is intentionally a plain 0..1 fraction,
/// not an opacity or scale — how that maps to visuals is the caller's choice.
/// </summary>
public readonly record struct ClickRipple(
    double X,
    double Y,
    double Progress,
    bool IsRightButton);

/// <summary>
/// Tracks recent mouse clicks and how long each has been on screen, for the
/// click-highlight effect. Hardware-free and testable with a mocked clock: feed
/// it the current (cursor position, button state) once per frame via
/// <see cref="Update"/> and ask it for the ripples that should still be visible.
///
/// Deliberately poll-based, not hook-only: reading the cursor position and
/// button state once per frame works the same whether we're just previewing or
/// actually recording, for all three targets (monitor, window, region).
/// </summary>
public sealed class ClickRippleTracker
{
    /// <summary>
    /// How long a ripple stays visible after the click that spawned it.
    /// </summary>
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(450);

    /// <summary>
    /// Caps memory during rapid clicking; at the cap the oldest ripple is evicted first.
    /// </summary>
    private const int MaxRipples = 16;

    /// <summary>
    /// Kept in click order, so index 0 is always the oldest ripple.
    /// </summary>
    private readonly List<(double X, double Y, TimeSpan StartedAt, bool Right)> _ripples = [];
    /// <summary>
    /// Previous poll's button state, so a held button spawns one ripple on its press edge, not one
    /// per frame.
    /// </summary>
    private bool _leftWasDown;
    private bool _rightWasDown;

    /// <summary>
    /// Clock target for driving this tracker: called with a monotonically
    /// increasing clock (e.g. Recorder's internal stopwatch) plus the poll
    /// this frame.
    /// </summary>
    public void Update(TimeSpan now, double x, double y, bool leftDown, bool rightDown)
    {
        // Both buttons pressed in the same poll spawn two ripples at the same point.
        if (leftDown && !_leftWasDown)
            Add(x, y, now, right: false);
        if (rightDown && !_rightWasDown)
            Add(x, y, now, right: true);

        // Stored even when no ripple was added, so the next poll compares against this frame.
        _leftWasDown = leftDown;
        _rightWasDown = rightDown;
    }

    /// <summary>Ripples still within <see cref="Duration"/> of when they started.</summary>
    public IReadOnlyList<ClickRipple> Active(TimeSpan now)
    {
        // Expired ripples are pruned here, not in Update; ones timestamped after now are also
        // dropped, so a clock that moves backward clears them rather than giving negative
        // progress.
        _ripples.RemoveAll(r => now - r.StartedAt >= Duration || now < r.StartedAt);
        // Progress is elapsed over Duration, e.g. 225 ms into 450 ms gives 0.5; it stays below 1
        // because expired entries were just removed.
        return _ripples
            .Select(r => new ClickRipple(r.X, r.Y, (now - r.StartedAt).TotalMilliseconds / Duration.TotalMilliseconds, r.Right))
            .ToList();
    }

    private void Add(double x, double y, TimeSpan now, bool right)
    {
        // Equality is enough since Add is the only place entries are added and it keeps the count
        // at most MaxRipples.
        if (_ripples.Count == MaxRipples)
            _ripples.RemoveAt(0);
        _ripples.Add((x, y, now, right));
    }
}
