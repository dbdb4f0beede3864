using Avalonia.Controls;

namespace CaptureStudio.App.Views;

/// <summary>Regions, window, fullscreen, open & annotate, and screenshot history.</summary>
public partial class ScreenshotView : UserControl
{
    public ScreenshotView()
    {
        // Loads the paired markup, whose compiled bindings expect a ScreenshotViewModel
        // DataContext.
        InitializeComponent();
    }
}
