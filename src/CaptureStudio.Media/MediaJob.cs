using System.ComponentModel;

namespace CaptureStudio.Media;

/// <summary>
/// One FFmpeg run in the queue: what to run and where the result goes, plus its live progress and
/// outcome. <see cref="PropertyChanged"/> fires on whichever thread moved the job on, so views
/// post to their own thread.
/// </summary>
/// <param name="InputArguments">Everything before the output options, usually <c>-i source</c>.</param>
/// <param name="Duration">Length of the result, for progress; zero leaves progress at 0.</param>
/// <param name="Kind">"Convert", "Compress" or "Export"; the toasts name the job by it.</param>
public sealed class MediaJob(
    string Title,
    IReadOnlyList<string> InputArguments,
    MediaPlan Plan,
    string OutputPath,
    TimeSpan Duration,
    string Kind) : INotifyPropertyChanged
{
    private readonly object _gate = new();
    // Cancelled by Cancel(); the queue drops a waiting job on it and the runner kills FFmpeg on it.
    private readonly CancellationTokenSource _cancel = new();
    private MediaJobState _state = MediaJobState.Queued;
    private double _progress;
    private string _status = "Waiting";

    public string Title { get; } = Title;
    public IReadOnlyList<string> InputArguments { get; } = InputArguments;
    public MediaPlan Plan { get; } = Plan;
    public string OutputPath { get; } = OutputPath;
    public TimeSpan Duration { get; } = Duration;
    public string Kind { get; } = Kind;

    public MediaJobState State { get { lock (_gate) return _state; } }

    /// <summary>0 to 1.</summary>
    public double Progress { get { lock (_gate) return _progress; } }

    /// <summary>A word on the state; for a failed job, FFmpeg's last error lines.</summary>
    public string Status { get { lock (_gate) return _status; } }

    /// <summary>The finished file; null unless the job completed.</summary>
    public string? ResultPath { get; private set; }

    public long ResultBytes { get; private set; }

    public bool IsFinished => State is MediaJobState.Completed or MediaJobState.Failed or MediaJobState.Cancelled;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal CancellationToken CancellationToken => _cancel.Token;

    /// <summary>Stops a waiting or running job; a finished job is left as it is.</summary>
    public void Cancel()
    {
        if (!IsFinished) _cancel.Cancel();
    }

    internal void ReportProgress(double progress)
    {
        lock (_gate) _progress = Math.Clamp(progress, 0, 1);
        Raise(nameof(Progress));
    }

    internal void MarkRunning() => Move(MediaJobState.Running, "Running…");

    internal void Complete(string path, long bytes)
    {
        ResultPath = path;
        ResultBytes = bytes;
        lock (_gate) _progress = 1;
        Move(MediaJobState.Completed, "Done");
    }

    internal void Fail(string message) => Move(MediaJobState.Failed, message);

    internal void MarkCancelled() => Move(MediaJobState.Cancelled, "Cancelled");

    private void Move(MediaJobState state, string status)
    {
        lock (_gate)
        {
            _state = state;
            _status = status;
        }
        Raise(nameof(State));
        Raise(nameof(Status));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
