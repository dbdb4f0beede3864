namespace CaptureStudio.Core.Capture;

/// <summary>
/// Decides which captured frames become encoded output, and how sample times are
/// assigned, so the finished video plays back at the requested frame rate even
/// though screen frames arrive irregularly (only when something on screen
/// updates).
///
/// Two kinds of sample time are handled: video frames arrive with their OWN
/// capture timestamps (<see cref="TryAccept"/>), while other samples are placed
/// at the elapsed media time now (<see cref="GetOutputTime"/>). The final frame
/// before a stop is kept separately via <see cref="TryAcceptFinal"/>, so the
/// cursor's last position before stopping isn't lost.
/// </summary>
public sealed class FrameTimingController
{
    /// <summary>
    /// Minimum gap between accepted output times, shorter than one true frame interval.
    /// </summary>
    private readonly TimeSpan _minInterval;
    /// <summary>
    /// Capture time of the first accepted frame; output time 0 maps to it.
    /// </summary>
    private TimeSpan? _firstFrameTime;
    private TimeSpan? _pausedAt;
    private TimeSpan _pausedTotal;
    private TimeSpan? _lastOutput;

    public FrameTimingController(int frameRate)
    {
        // Bounds keep the minimum interval well above zero ticks.
        if (frameRate is < 1 or > 240)
            throw new ArgumentOutOfRangeException(nameof(frameRate), frameRate, "Frame rate must be between 1 and 240.");

        FrameRate = frameRate;

        // ~90% of the true interval, so scheduling jitter never causes a wrongly
        // skipped frame near the threshold.
        _minInterval = TimeSpan.FromTicks((long)(TimeSpan.TicksPerSecond / (double)frameRate * 0.9));
    }

    public int FrameRate { get; }
    public bool IsPaused => _pausedAt is not null;
    public TimeSpan PausedTotal => _pausedTotal;

    /// <summary>Output time of the last accepted frame, or null before the first one.</summary>
    public TimeSpan? LastOutputTime => _lastOutput;

    public void Pause(TimeSpan now)
    {
        // A second Pause keeps the original start, so the paused span isn't shortened.
        if (IsPaused)
            return;

        _pausedAt = now;
    }

    public void Resume(TimeSpan now)
    {
        if (_pausedAt is not { } pausedAt)
            return;

        // Pauses before the first frame aren't counted, since output time starts at that frame
        // anyway.
        if (_firstFrameTime is not null && now > pausedAt)
            _pausedTotal += now - pausedAt;

        _pausedAt = null;
    }

    /// <summary>
    /// Accepts a captured (video) frame if enough time has passed since the last
    /// one. Returns false while paused or for frames closer together than the
    /// frame interval.
    /// </summary>
    public bool TryAccept(TimeSpan captureTime, out TimeSpan outputTime)
    {
        outputTime = default;
        if (IsPaused)
            return false;

        // The first frame seen while not paused anchors the timeline and gets output time 0.
        _firstFrameTime ??= captureTime;

        // Removing paused time makes output continuous across pauses: a 3 s pause leaves no 3 s
        // gap in the video.
        var candidate = captureTime - _firstFrameTime.Value - _pausedTotal;
        // Frames captured before the anchor, such as out-of-order ones, can't map to negative
        // times.
        if (candidate < TimeSpan.Zero)
            return false;

        // Measured from the last accepted output, not the last captured frame, so dropped frames
        // don't push the next one later.
        if (_lastOutput is { } last && candidate - last < _minInterval)
            return false;

        _lastOutput = candidate;
        outputTime = candidate;
        return true;
    }

    /// <summary>
    /// The output time now: elapsed media time (excluding paused spans), measured
    /// from the first captured frame. Zero before any frame has been captured.
    /// </summary>
    public TimeSpan GetOutputTime(TimeSpan now)
    {
        if (_firstFrameTime is not { } first)
            return TimeSpan.Zero;

        // Counts the pause still in progress, so the returned time holds steady while paused.
        var pausedTotal = _pausedTotal + (_pausedAt is { } pausedAt && now > pausedAt ? now - pausedAt : TimeSpan.Zero);
        var elapsed = now - first - pausedTotal;
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    /// <summary>
    /// Accepts the final frame — elapsed media time now — if a frame has already
    /// been accepted and this is more than a millisecond after it. Unlike
    /// <see cref="TryAccept"/> this isn't subject to the minimum interval, so the
    /// cursor's final position isn't dropped when it falls within one
    /// frame-interval of the last video frame.
    /// </summary>
    public bool TryAcceptFinal(TimeSpan now, out TimeSpan outputTime)
    {
        // Elapsed media time now, independent of exactly where the last video
        // frame's interval ended.
        outputTime = GetOutputTime(now);

        // Needs at least one accepted frame, and the 1 ms margin keeps the final sample strictly
        // after the last output.
        if (_lastOutput is not { } last || outputTime <= last + TimeSpan.FromMilliseconds(1))
            return false;

        // Updating the last output makes a repeated call for the same moment return false.
        _lastOutput = outputTime;
        return true;
    }
}
