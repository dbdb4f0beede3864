/*
 * Code-behind for a user control; its constructor loads the matching AXAML layout via
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace CaptureStudio.App.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();
}
