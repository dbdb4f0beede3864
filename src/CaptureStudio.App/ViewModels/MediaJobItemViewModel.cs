/*
 * Wraps one MediaJob as a row in the media queue, exposing its title, output file name, progress
 * as a percentage and state flags, plus commands to cancel the job or to open or reveal its result
 * file. Any change on the job re-raises the derived values on the UI thread.
 */
using System.IO;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.Core.Common;
using CaptureStudio.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaptureStudio.App.ViewModels;

public sealed partial class MediaJobItemViewModel : ObservableObject
{
    private readonly IPlatformIntegration _platform;

    public MediaJobItemViewModel(MediaJob job, IPlatformIntegration platform)
    {
        Job = job;
        _platform = platform;
        job.PropertyChanged += OnJobChanged;
    }

    public MediaJob Job { get; }

    public string Title => Job.Title;
    public string Kind => Job.Kind;
    public string Target => Path.GetFileName(Job.OutputPath);
    public string Description => Job.Plan.Description;
    /// <summary>
    /// The job's fraction is scaled for display, so a progress of 0.42 shows as 42.
    /// </summary>
    public double Progress => Job.Progress * 100.0;

    /// <summary>
    /// Only completed jobs get the formatted result size appended to the status text.
    /// </summary>
    public string Status => Job.State == MediaJobState.Completed
        ? $"{Job.Status} · {FileSystemHelper.FormatBytes(Job.ResultBytes)}"
        : Job.Status;

    public bool IsRunning => Job.State == MediaJobState.Running;
    public bool IsActive => !Job.IsFinished;
    public bool IsCompleted => Job.State == MediaJobState.Completed;
    public bool IsFailed => Job.State == MediaJobState.Failed;

    [RelayCommand]
    private void Cancel() => Job.Cancel();

    [RelayCommand]
    private void Open()
    {
        var path = Job.ResultPath;
        // If the job has no result path, or the file has since been removed, the command does
        // nothing.
        if (path is not null && File.Exists(path))
            _platform.OpenWithDefaultApp(path);
    }

    [RelayCommand]
    private void Reveal()
    {
        var path = Job.ResultPath;
        if (path is not null && File.Exists(path))
            _platform.RevealInFileManager(path);
    }

    private void OnJobChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any job property change re-raises all six state-dependent properties on the UI thread,
        // whichever thread the job raised its event on; Title, Kind, Target and Description are
        // never re-raised.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsFailed));
        });
    }
}
