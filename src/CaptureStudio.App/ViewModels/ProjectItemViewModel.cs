/*
 * Wraps a ProjectSummary as a library card, with formatted text for binding and a status note.
 * Play, reveal, rename and delete hand the card to an IProjectActions implementation. Edit,
 * convert and compress message the tool page with the media path and then navigate to it. The
 * thumbnail starts loading in the background when the card is built.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Projects;

namespace CaptureStudio.App.ViewModels;

/// <summary>A project card in the Projects library view.</summary>
public sealed partial class ProjectItemViewModel : ObservableObject
{
    private readonly IProjectActions _actions;

    [ObservableProperty] private Bitmap? _thumbnail;

    public ProjectItemViewModel(ProjectSummary summary, IProjectActions actions)
    {
        Summary = summary;
        _actions = actions;
        // The load is not awaited, so the constructor returns with Thumbnail still null, and the
        // card updates when the bitmap arrives.
        _ = LoadThumbnailAsync();
    }

    public ProjectSummary Summary { get; }

    public string Name => Summary.Name;

    public string DurationText => FileSystemHelper.FormatDuration(Summary.Duration);

    public string SizeText => FileSystemHelper.FormatBytes(Summary.SizeBytes);

    public string DateText => Summary.CreatedUtc.LocalDateTime.ToString("d MMM yyyy, HH:mm");

    /// <summary>
    /// This checks the disk on every read rather than using a cached value.
    /// </summary>
    public bool CanPlay => Summary.PrimaryMediaPath is { } path && File.Exists(path);

    /// <summary>A short note for the card when something needs attention.</summary>
    public string? StatusText => Summary.MissingMediaCount > 0
        ? "Missing media"
        : Summary.Status == ProjectStatus.Interrupted
            ? "Interrupted"
            : Summary.Status == ProjectStatus.Recording
                ? "Recording"
                : null;

    public bool HasStatus => StatusText is not null;

    [RelayCommand]
    private void Play() => _actions.Play(this);

    [RelayCommand]
    private void Reveal() => _actions.Reveal(this);

    [RelayCommand]
    private Task Rename() => _actions.RenameAsync(this);

    [RelayCommand]
    private Task Delete() => _actions.DeleteAsync(this);

    [RelayCommand]
    private void Edit() => Send("editor");

    [RelayCommand]
    private void Convert() => Send("converter");

    [RelayCommand]
    private void Compress() => Send("compressor");

    /// <summary>
    /// When the primary media is absent or gone from disk, nothing is sent and the page does not
    /// change. Otherwise the OpenMediaMessage, carrying the page key, file and project folder, is
    /// sent before the NavigateMessage.
    /// </summary>
    private void Send(string page)
    {
        if (Summary.PrimaryMediaPath is not { } path || !File.Exists(path))
        {
            return;
        }

        WeakReferenceMessenger.Default.Send(new OpenMediaMessage(page, path, Summary.FolderPath));
        WeakReferenceMessenger.Default.Send(new NavigateMessage(page));
    }

    private async Task LoadThumbnailAsync()
    {
        // Passes the summary's thumbnail path and 320 to the helper and stores whatever it
        // returns.
        Thumbnail = await ImageHelpers.LoadThumbnailAsync(Summary.ThumbnailPath, 320);
    }
}
