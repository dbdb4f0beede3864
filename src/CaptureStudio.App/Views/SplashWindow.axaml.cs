/*
 * Splash window with a status line; each SetStatus call replaces its text.
 */
using Avalonia.Controls;
using CaptureStudio.App.Resources;

namespace CaptureStudio.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        // Loads the markup, which creates the Status control that SetStatus writes to.
        InitializeComponent();
    }

    public void SetStatus(string text)
    {
        Status.Text = text;
    }
}
