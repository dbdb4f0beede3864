using Avalonia.Controls;

namespace CaptureStudio.App.Views.Media;

public partial class JobList : UserControl
{
    public JobList()
    {
        InitializeComponent();
    }
}
