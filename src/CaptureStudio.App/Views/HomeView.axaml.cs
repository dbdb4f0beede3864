/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace CaptureStudio.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Builds the child controls from the paired markup file.
        InitializeComponent();
    }
}
