/*
 * Avalonia user control whose only work is building its layout from markup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaptureStudio.App.Resources;

namespace CaptureStudio.App.Views;

public partial class TemplatesView : Avalonia.Controls.UserControl
{
    public TemplatesView()
    {
        // Builds the child controls from the paired markup, so it must run before they are used.
        InitializeComponent();
    }
}
