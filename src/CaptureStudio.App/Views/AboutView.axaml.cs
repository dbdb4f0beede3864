using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace CaptureStudio.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        // Optional auto-scroll to the bottom — only when the
        // CAPTURESTUDIO_SCROLL env var is set, so a normal launch
        // shows the page at its natural top.
        if (Environment.GetEnvironmentVariable("CAPTURESTUDIO_SCROLL") == "end")
        {
            // Scrolling waits for Loaded and Background priority so layout has measured the full
            // content; scrolling earlier would stop short of the bottom.
            Loaded += (_, _) => Dispatcher.UIThread.Post(
                () => Scroller.ScrollToEnd(),
                DispatcherPriority.Background);
        }
    }
}
