/*
 * Builds the view's controls, then hooks media drop handling onto its DropZone element.
 */
using Avalonia.Controls;

namespace CaptureStudio.App.Views;
public partial class ConverterView : UserControl
{
    public ConverterView()
    {
        InitializeComponent();
        // The lambda reads DataContext each time it is called, and yields null unless it is a
        // MediaPageViewModel.
        MediaDrop.Attach(DropZone, () => DataContext as ViewModels.MediaPageViewModel);
    }
}
