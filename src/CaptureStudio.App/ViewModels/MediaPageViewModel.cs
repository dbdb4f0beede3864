using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Core.Settings;
using CaptureStudio.Media;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// Shared behaviour of the media pages: a file list (drag-and-drop and Browse), an
/// output setting, and a Start button that turns each file into a queued job. Each
/// page adds only its own settings and defines its <see cref="Plan"/> and <see cref="JobKind"/>.
/// </summary>
public abstract partial class MediaPageViewModel : ObservableObject
{
    protected virtual void OnReady() { }

    protected void RefreshEstimates()
    {
        foreach (var item in Files) UpdateEstimate(item);
    }

    private void UpdateEstimate(MediaFileItem item)
    {
        // An unprobed file or a missing ffmpeg leaves the estimate blank instead of guessing from
        // the plan.
        if (item.Info is null || !Toolkit.IsReady) { item.Estimate = string.Empty; return; }
        try
        {
            // Plan throws NotSupportedException when the current settings cannot apply to this
            // file, and its message takes the place of the estimate.
            var plan = Plan(item.Info);
            item.Estimate = "→ " + plan.Description + (plan.EstimatedBytes is { } bytes ? " · about " + FileSystemHelper.FormatBytes(bytes) : "");
        }
        catch (NotSupportedException ex) { item.Estimate = ex.Message; }
    }

    protected MediaPageViewModel(MediaToolkit toolkit, FfmpegSetupViewModel setup, MediaQueueViewModel queue,
        ISettingsStore settings, DialogService dialogs, LicenceService licence)
    {
        Licence = licence;
        Toolkit = toolkit; Setup = setup; Queue = queue; Settings = settings; Dialogs = dialogs;

        // Re-evaluate when ffmpeg is installed, removed or repaired.
        setup.ReadyChanged += () => { StartCommand.NotifyCanExecuteChanged(); OnReady(); _ = ProbeAllAsync(); };

        // Files can arrive from another page.
        WeakReferenceMessenger.Default.Register<MediaPageViewModel, OpenMediaMessage>(this, (vm, m) =>
        {
            // Every media page receives every OpenMediaMessage, so only the page whose PageKey
            // matches takes the file.
            if (m.PageKey == vm.PageKey) vm.AddFiles([m.MediaPath]);
        });

        // HasFiles and the Start button both depend on the file count, so any add, remove or clear
        // must refresh both.
        Files.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasFiles)); StartCommand.NotifyCanExecuteChanged(); };
    }

    protected MediaToolkit Toolkit { get; }
    protected ISettingsStore Settings { get; }
    protected DialogService Dialogs { get; }

    public FfmpegSetupViewModel Setup { get; }
    public MediaQueueViewModel Queue { get; }

    /// <summary>Suffix appended to output file names, e.g. "converted".</summary>
    protected abstract string Suffix { get; }

    /// <summary>Builds the ffmpeg plan for one probed file; throws when not possible.</summary>
    protected abstract MediaPlan Plan(MediaInfo info);

    /// <summary>Kind recorded with each queued job, e.g. "Convert".</summary>
    protected abstract string JobKind { get; }

    protected abstract string PageKey { get; }

    public ObservableCollection<MediaFileItem> Files { get; } = [];

    public bool HasFiles => Files.Count > 0;

    public string OutputFolderText => Settings.Current.Media.OutputFolder ?? "Next to each original file";

    /// <summary>Adds files (paths or a drag-and-drop payload); non-files are ignored.</summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // File.Exists drops folders and missing paths from a drop payload, and duplicates are
        // matched by path without regard to case.
        foreach (var path in paths.Where(File.Exists))
        {
            if (Files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            var item = new MediaFileItem(path);
            Files.Add(item);
            // Probing is not awaited, so the item shows up at once and its Info fills in later.
            _ = ProbeAsync(item);
        }
    }

    [RelayCommand]
    private async Task Browse() => AddFiles(await Dialogs.PickMediaFilesAsync("Add videos or audio", multiple: true));

    [RelayCommand]
    private void RemoveFile(MediaFileItem item) => Files.Remove(item);

    [RelayCommand]
    private void ClearFiles() => Files.Clear();

    [RelayCommand]
    private async Task ChooseOutputFolder()
    {
        var folder = await Dialogs.PickFolderAsync("Save converted files to");
        if (folder is null) return;
        Settings.Current.Media.OutputFolder = folder;
        await Settings.SaveAsync();
        OnPropertyChanged(nameof(OutputFolderText));
    }

    [RelayCommand]
    private async Task UseSourceFolder()
    {
        Settings.Current.Media.OutputFolder = null;
        await Settings.SaveAsync();
        OnPropertyChanged(nameof(OutputFolderText));
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task Start()
    {
        var queued = 0;
        var problems = new List<string>();
        // Batch conversion is a Pro feature: the free tier takes a few files per run.
        var all = Files.ToList();
        // Without the batch licence only the first three files are taken, and the rest stay in the
        // list for a later run.
        if (!Licence.IsEnabled("media.batch") && all.Count > 3)
            all = all.Take(3).ToList();
        foreach (var item in all)
        {
            // A file that failed probing or is still being probed is reported and left in the list
            // rather than queued.
            if (item.Info is null) { problems.Add($"{item.Name}: {item.Error ?? "still being read"}"); continue; }
            try
            {
                var plan = Plan(item.Info);
                // With no output folder set, each output goes next to its original, and Unique
                // picks a name that does not clash.
                var output = OutputPaths.Unique(Settings.Current.Media.OutputFolder ?? Path.GetDirectoryName(item.Path),
                    Path.GetFileNameWithoutExtension(item.Path), Suffix, plan.Extension);
                Toolkit.Queue.Enqueue(new MediaJob(item.Name, ["-i", item.Path], plan, output, item.Info.Duration, JobKind));
                // Removing from Files is fine here because the loop walks the copy in all, and
                // only queued files leave the list.
                Files.Remove(item);
                queued++;
            }
            catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException)
            {
                problems.Add($"{item.Name}: {ex.Message}");
            }
        }
        // The dialog title tells a partial success apart from a run that queued nothing.
        if (problems.Count > 0)
            await Dialogs.ShowMessageAsync(queued > 0 ? "Some files were skipped" : "Nothing to do", string.Join("\n", problems));
    }

    /// <summary>
    /// Start needs ffmpeg to be ready and at least one file, and is re-checked after every probe
    /// and list change.
    /// </summary>
    private bool CanStart() => Setup.IsReady && Files.Count > 0;

    /// <summary>Probes the file when ffmpeg is ready and fills in the size-guess line; otherwise shows only the file size.</summary>
    private async Task ProbeAsync(MediaFileItem item)
    {
        // Without ffmpeg only the file size is shown and Info stays null, so ProbeAllAsync probes
        // the file again once ffmpeg becomes ready.
        if (!Toolkit.IsReady) { item.Summary = FileSystemHelper.FormatBytes(new FileInfo(item.Path).Length); return; }
        try
        {
            item.Info = await Toolkit.ProbeAsync(item.Path);
            item.Summary = item.Info.Summary + " · " + FileSystemHelper.FormatBytes(item.Info.SizeBytes);
            item.Error = null;
            UpdateEstimate(item);
        }
        catch (Exception ex)
        {
            item.Error = ex.Message;
            item.Summary = string.Empty;
        }
        // A probe changes whether a file can be queued, so the Start button is re-evaluated
        // whether it succeeded or failed.
        StartCommand.NotifyCanExecuteChanged();
    }

    private async Task ProbeAllAsync()
    {
        // The list is copied first because files can be added or removed during the awaits, and
        // probes run one at a time.
        foreach (var item in Files.Where(f => f.Info is null).ToList())
            await ProbeAsync(item);
    }

    protected LicenceService Licence { get; }
}
