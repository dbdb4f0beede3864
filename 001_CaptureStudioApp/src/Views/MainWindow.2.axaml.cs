using Avalonia.Controls;

namespace CaptureStudio.App.Views;

public partial class MainWindow : Window
{
}
