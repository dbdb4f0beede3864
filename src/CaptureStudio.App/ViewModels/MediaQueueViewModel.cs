/*
 * Keeps the list of job rows for the toolkit's queue and turns queue events into UI updates and
 * notifications. JobAdded puts a new row at the top, and JobFinished shows a toast for the result;
 * both handlers are posted to the UI thread. ClearFinished prunes the queue itself and then drops
 * the inactive rows from this list.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Common;
using CaptureStudio.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaptureStudio.App.ViewModels;

public sealed partial class MediaQueueViewModel : ObservableObject
{
    private readonly MediaToolkit _toolkit;
    private readonly IPlatformIntegration _platform;
    private readonly ToastService _toasts;

    public ObservableCollection<MediaJobItemViewModel> Jobs { get; } = new();

    public MediaQueueViewModel(MediaToolkit toolkit, IPlatformIntegration platform, ToastService toasts)
    {
        _toolkit = toolkit;
        _platform = platform;
        _toasts = toasts;

        // New jobs go to index 0, so the list shows the newest first; HasJobs is raised by hand
        // because it is computed from Count.
        toolkit.Queue.JobAdded += job => Dispatcher.UIThread.Post(() =>
        {
            Jobs.Insert(0, new MediaJobItemViewModel(job, platform));
            OnPropertyChanged(nameof(HasJobs));
        });
        toolkit.Queue.JobFinished += job => Dispatcher.UIThread.Post(() => Notify(job));
    }

    public bool HasJobs => Jobs.Count > 0;

    [RelayCommand]
    private void ClearFinished()
    {
        _toolkit.Queue.ClearFinished();
        // The ToList snapshot is needed because removing from the collection while enumerating it
        // would throw.
        foreach (var item in Jobs.Where(j => !j.IsActive).ToList())
            Jobs.Remove(item);
        OnPropertyChanged(nameof(HasJobs));
    }

    [RelayCommand]
    private void CancelAll()
    {
        // Cancelled rows stay in the list until ClearFinished removes them.
        foreach (var item in Jobs.Where(j => j.IsActive))
            item.Job.Cancel();
    }

    private void Notify(MediaJob job)
    {
        var path = job.ResultPath;
        // A completed job without a result path, and any state other than Completed or Failed,
        // produces no toast.
        if (job.State == MediaJobState.Completed && path is not null)
        {
            var file = Path.GetFileName(path);
            // The toast actions capture the result path, so they act on that file even after the
            // row has been cleared.
            _toasts.Show($"{job.Kind} finished", $"{file} · {FileSystemHelper.FormatBytes(job.ResultBytes)}",
                actions: new[]
                {
                    new ToastAction("Open", () => _platform.OpenWithDefaultApp(path)),
                    new ToastAction("Show in folder", () => _platform.RevealInFileManager(path)),
                });
        }
        else if (job.State == MediaJobState.Failed)
        {
            _toasts.Error($"{job.Kind} failed", $"{job.Title}: {job.Status}");
        }
    }
}
