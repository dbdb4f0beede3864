namespace CaptureStudio.Media;

/// <summary>
/// Runs media jobs first in, first out, at most <see cref="MaxParallel"/> at a time. Jobs are added
/// from the UI and finish on worker threads, so every change happens under one lock and the events
/// are raised outside it.
/// </summary>
public sealed class MediaJobQueue
{
    private readonly Func<FfmpegJobRunner> _runnerFactory;
    private readonly object _gate = new();
    private readonly List<MediaJob> _jobs = [];
    private readonly LinkedList<MediaJob> _waiting = new();
    private int _running;
    // Two at once keeps a machine busy without running out of hardware encoder sessions, which
    // consumer GPUs limit.
    private int _maxParallel = 2;

    /// <param name="runnerFactory">Called as each job starts; it throws while FFmpeg is missing.</param>
    public MediaJobQueue(Func<FfmpegJobRunner> runnerFactory) => _runnerFactory = runnerFactory;

    /// <summary>Every job added and not cleared, finished ones included, oldest first.</summary>
    public IReadOnlyList<MediaJob> Jobs
    {
        get { lock (_gate) return _jobs.ToArray(); }
    }

    /// <summary>At least 1.</summary>
    public int MaxParallel
    {
        get { lock (_gate) return _maxParallel; }
        set
        {
            lock (_gate) _maxParallel = Math.Max(1, value);
            Pump();
        }
    }

    public event Action<MediaJob>? JobAdded;

    /// <summary>Raised once for every job, whether it completed, failed or was cancelled, waiting or running.</summary>
    public event Action<MediaJob>? JobFinished;

    public void Enqueue(MediaJob job)
    {
        lock (_gate)
        {
            _jobs.Add(job);
            _waiting.AddLast(job);
        }
        JobAdded?.Invoke(job);
        // A job cancelled while it waits never starts; once it runs, the runner handles the cancel.
        job.CancellationToken.Register(() => DropWaiting(job));
        Pump();
    }

    public void ClearFinished()
    {
        lock (_gate) _jobs.RemoveAll(j => j.IsFinished);
    }

    private void DropWaiting(MediaJob job)
    {
        lock (_gate)
        {
            if (!_waiting.Remove(job)) return;
        }
        job.MarkCancelled();
        JobFinished?.Invoke(job);
    }

    private void Pump()
    {
        var starting = new List<MediaJob>();
        lock (_gate)
        {
            while (_running < _maxParallel && _waiting.First is { } first)
            {
                _waiting.RemoveFirst();
                _running++;
                starting.Add(first.Value);
            }
        }
        foreach (var job in starting)
        {
            job.MarkRunning();
            _ = Task.Run(() => RunAsync(job));
        }
    }

    private async Task RunAsync(MediaJob job)
    {
        try
        {
            FfmpegJobRunner runner;
            try
            {
                runner = _runnerFactory();
            }
            catch (InvalidOperationException ex)
            {
                job.Fail(ex.Message);
                return;
            }
            await runner.RunAsync(job);
        }
        finally
        {
            lock (_gate) _running--;
            JobFinished?.Invoke(job);
            Pump();
        }
    }
}
