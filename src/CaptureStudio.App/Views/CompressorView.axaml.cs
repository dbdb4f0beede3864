using Avalonia.Controls;

namespace CaptureStudio.App.Views;

public partial class CompressorView : UserControl
{
    public CompressorView()
    {
        // Must run first: it assigns the DropZone field that MediaDrop.Attach receives below.
        InitializeComponent();
        // DataContext may not be set yet at construct-time; resolve lazily.
        MediaDrop.Attach(DropZone, () => DataContext as CaptureStudio.App.ViewModels.MediaPageViewModel);
    }
}
