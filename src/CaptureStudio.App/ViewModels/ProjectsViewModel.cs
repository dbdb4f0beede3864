/*
 * Backs the project library view. LoadAsync fetches summaries from the project service into an
 * unfiltered list, builds each item with this view model as its action handler, and copies the
 * matches for the search text into the bound Projects collection. Rescan, import, rename, delete
 * and any LibraryChangedMessage all end by reloading the whole list. Failures are logged or shown
 * in toasts and dialogs rather than rethrown.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Projects;
using CaptureStudio.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.ViewModels;

public sealed partial class ProjectsViewModel : ObservableObject, IProjectActions
{
    private readonly IProjectService _projects;
    private readonly IPlatformIntegration _platform;
    private readonly DialogService _dialogs;
    private readonly ToastService _toasts;
    private readonly ISettingsStore _settings;
    private readonly ILogger<ProjectsViewModel> _logger;
    /// <summary>
    /// Holds every loaded item; it is replaced on each load, and Projects holds only the filtered
    /// subset of it.
    /// </summary>
    private List<ProjectItemViewModel> _all = new();

    public ObservableCollection<ProjectItemViewModel> Projects { get; } = new();

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _summaryText = string.Empty;

    /// <summary>Fires after the list has been reloaded.</summary>
    public event EventHandler? Reloaded;

    public IReadOnlyList<ProjectItemViewModel> All => _all;

    public ProjectsViewModel(IProjectService projects, IPlatformIntegration platform,
        DialogService dialogs, ToastService toasts, ISettingsStore settings, ILogger<ProjectsViewModel> logger)
    {
        _projects = projects;
        _platform = platform;
        _dialogs = dialogs;
        _toasts = toasts;
        _settings = settings;
        _logger = logger;

        // Anything that changes the library refreshes the list.
        WeakReferenceMessenger.Default.Register<ProjectsViewModel, LibraryChangedMessage>(this,
            static (vm, _) => vm.LoadAsync());
    }

    public async Task LoadAsync()
    {
        try
        {
            var summaries = await _projects.GetLibraryAsync();
            // Every load creates fresh item view models, and the previous instances are dropped.
            _all = summaries.Select(summary => new ProjectItemViewModel(summary, this)).ToList();
            ApplyFilter();
            // Reloaded fires only after a successful load.
            Reloaded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading projects failed");
            _toasts.Error("Projects could not be loaded", ex.Message);
        }
    }

    [RelayCommand]
    private async Task Rescan()
    {
        LibraryScanResult result;
        try
        {
            // If the scan throws, the method returns before reloading, so the list keeps its
            // previous contents.
            result = await _projects.ScanLibraryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scanning the library failed");
            _toasts.Error("Library could not be scanned", ex.Message);
            return;
        }
        await LoadAsync();
        // With 5 indexed, 0 removed and 2 interrupted, this reads "5 project(s) indexed, 2
        // interrupted recording(s) flagged."
        var summary = $"{result.Indexed} project(s) indexed"
                      + (result.Removed > 0 ? $", {result.Removed} missing folder(s) removed" : string.Empty)
                      + (result.Interrupted > 0 ? $", {result.Interrupted} interrupted recording(s) flagged" : string.Empty)
                      + ".";
        // At most the first eight errors are listed in the dialog.
        if (result.Errors.Count > 0)
            await _dialogs.ShowMessageAsync("Library scanned with problems", summary + "\n\n" + string.Join("\n", result.Errors.Take(8)));
        else
            _toasts.Show("Library up to date", summary);
    }

    [RelayCommand]
    private async Task Import()
    {
        var folder = await _dialogs.PickFolderAsync("Choose a CaptureStudio project folder");
        // A null folder means the picker was dismissed.
        if (folder is null)
            return;
        try
        {
            var summary = await _projects.ImportFolderAsync(folder);
            await LoadAsync();
            _toasts.Show("Project added", summary.Name);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("Could not add project", ex.Message);
        }
    }

    [RelayCommand]
    private void OpenProjectsFolder()
    {
        // The directory is created first so the file manager has something to show even before any
        // project exists; the call does nothing if it is already there.
        Directory.CreateDirectory(_settings.Current.ProjectsDirectory);
        _platform.RevealInFileManager(_settings.Current.ProjectsDirectory);
    }

    public void Play(ProjectItemViewModel item)
    {
        var path = item.Summary.PrimaryMediaPath;
        // A missing or deleted media file gives an error toast instead of an attempt to open it.
        if (path is not null && File.Exists(path))
            _platform.OpenWithDefaultApp(path);
        else
            _toasts.Error("Recording not found", "The media file for this project is missing. Use Show in folder to check the project.");
    }

    public void Reveal(ProjectItemViewModel item)
    {
        var path = item.Summary.PrimaryMediaPath;
        // Falls back to the project folder when the media file is gone.
        _platform.RevealInFileManager(path is not null && File.Exists(path) ? path : item.Summary.FolderPath);
    }

    public async Task RenameAsync(ProjectItemViewModel item)
    {
        var name = await _dialogs.PromptAsync("Rename project", "The project folder on disk keeps its current name.",
            item.Name, "Rename");
        // Blank names and names equal to the current one after trimming are ignored; the untrimmed
        // text is what gets passed to the service.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == item.Name)
            return;
        try
        {
            await _projects.RenameAsync(item.Summary.Id, name);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("Rename failed", ex.Message);
        }
    }

    public async Task DeleteAsync(ProjectItemViewModel item)
    {
        if (!await _dialogs.ConfirmAsync("Delete project?",
                $"“{item.Name}” and all of its media ({item.SizeText}) will be permanently deleted from:\n{item.Summary.FolderPath}",
                "Delete", true))
            return;
        try
        {
            // Listeners are told about the folder before the service deletes it, and the message
            // goes out even if the delete then fails.
            WeakReferenceMessenger.Default.Send(new ProjectDeletingMessage(item.Summary.FolderPath));
            await _projects.DeleteAsync(item.Summary.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("Delete failed", ex.Message);
        }
    }

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        // The search is a case-insensitive substring match in the current culture, so "dem"
        // matches "Demo Recording".
        var filtered = string.IsNullOrEmpty(query)
            ? _all
            : _all.Where(p => p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();

        Projects.Clear();
        foreach (var project in filtered)
            Projects.Add(project);

        // IsEmpty and SummaryText count the unfiltered list, so a search with no matches still
        // shows, say, "3 projects" and leaves IsEmpty false.
        IsEmpty = _all.Count == 0;
        SummaryText = _all.Count == 1 ? "1 project" : $"{_all.Count} projects";
    }

    /// <summary>
    /// The generated setter hook refilters on every change to SearchText.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
}
