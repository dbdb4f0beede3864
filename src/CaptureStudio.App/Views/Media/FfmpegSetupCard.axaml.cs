using Avalonia.Controls;

namespace CaptureStudio.App.Views.Media;

/// <summary>
/// Shown on the media pages until FFmpeg is ready: the search, the ways to set it up and the
/// download's progress. Its DataContext is the page's <see cref="ViewModels.FfmpegSetupViewModel"/>.
/// </summary>
public partial class FfmpegSetupCard : UserControl
{
    public FfmpegSetupCard()
    {
        InitializeComponent();
    }
}
