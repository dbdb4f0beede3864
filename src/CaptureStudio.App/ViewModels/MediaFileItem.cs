using CommunityToolkit.Mvvm.ComponentModel;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// A file loaded into the Convert / Compress / Info pages.
/// </summary>
public sealed partial class MediaFileItem : ObservableObject
{
    /// <inheritdoc/>
    public MediaFileItem(string path)
    {
        Path = path;
    }

    /// <summary>Full path.</summary>
    public string Path { get; }

    /// <summary>File name.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>Probed information.</summary>
    [ObservableProperty] private CaptureStudio.Media.MediaInfo? _info;

    /// <summary>Error message if probing failed.</summary>
    [ObservableProperty] private string? _error;

    /// <summary>Whether probing failed.</summary>
    public bool HasError => Error is not null;

    /// <summary>
    /// HasError is computed from Error, so bindings only see it change when it is raised alongside
    /// Error.
    /// </summary>
    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Shows until probing fills in a real summary or sets Error.
    /// </summary>
    [ObservableProperty] private string _summary = "Reading…";
    [ObservableProperty] private string _estimate = string.Empty;
}
