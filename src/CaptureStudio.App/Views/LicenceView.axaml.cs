using Avalonia.Controls;

namespace CaptureStudio.App.Views;

/// <summary>The Licence page; its compiled bindings expect a <see cref="ViewModels.LicenceViewModel"/>.</summary>
public partial class LicenceView : UserControl
{
    public LicenceView()
    {
        InitializeComponent();
    }
}
