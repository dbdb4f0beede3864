/*
 * Wraps a ScreenshotRecord as a gallery card, formatting its name, dimensions, format and size for
 * display. Every command is delegated to an IScreenshotActions implementation. The thumbnail loads
 * in the background from construction.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Projects;

namespace CaptureStudio.App.ViewModels;

/// <summary>A screenshot card in the Screenshot tool's history gallery.</summary>
public sealed partial class ScreenshotItemViewModel : ObservableObject
{
    private readonly IScreenshotActions _actions;

    [ObservableProperty] private Bitmap? _thumbnail;

    public ScreenshotItemViewModel(ScreenshotRecord record, IScreenshotActions actions)
    {
        Record = record;
        _actions = actions;
        // The load is not awaited, so Thumbnail stays null until the helper finishes.
        _ = LoadThumbnailAsync();
    }

    public ScreenshotRecord Record { get; }

    public string Name => Path.GetFileName(Record.FilePath);

    /// <summary>
    /// A 1920 by 1080 PNG renders as "1920 × 1080  ·  PNG  ·  " followed by the formatted size. The
    /// format is the enum name upper-cased.
    /// </summary>
    public string Details =>
        $"{Record.Width} × {Record.Height}  ·  {Record.Format.ToString().ToUpperInvariant()}  ·  {FileSystemHelper.FormatBytes(Record.SizeBytes)}";

    public string DateText => Record.CreatedUtc.LocalDateTime.ToString("d MMM, HH:mm");

    /// <summary>
    /// Exists and IsMissing query the disk on each read.
    /// </summary>
    public bool Exists => File.Exists(Record.FilePath);

    public bool IsMissing => !Exists;

    [RelayCommand]
    private void Open() => _actions.Open(this);

    [RelayCommand]
    private void Reveal() => _actions.Reveal(this);

    [RelayCommand]
    private void Copy() => _actions.Copy(this);

    [RelayCommand]
    private void Annotate() => _actions.Annotate(this);

    [RelayCommand]
    private Task Delete() => _actions.DeleteAsync(this);

    private async Task LoadThumbnailAsync()
    {
        // Falls back to the full image file when the record has no separate thumbnail path.
        Thumbnail = await ImageHelpers.LoadThumbnailAsync(Record.ThumbnailPath ?? Record.FilePath, 320);
    }
}
