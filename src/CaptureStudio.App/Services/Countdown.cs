using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;

namespace CaptureStudio.App.Services;

/// <summary>
/// The seconds counted down on screen before a recording or a delayed screenshot, so the user
/// can get the screen ready. It is off the screen, and the window that was active before it active
/// again, by the time it returns, so the capture that follows holds neither the bubble nor its window.
/// </summary>
public static class Countdown
{
    /// <summary>False when the user cancels (a click on it, or Esc); true once the time is up, at once for none.</summary>
    public static async Task<bool> RunAsync(Screen? screen, int seconds, IPlatformIntegration platform)
    {
        if (seconds <= 0) return true;

        var number = new TextBlock
        {
            FontSize = 64,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var window = Ui.FloatingWindow(180, 180);
        window.Content = new Border
        {
            Background = Ui.PanelBrush,
            BorderBrush = Ui.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(90),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    number,
                    new TextBlock
                    {
                        Text = "Click or Esc to cancel",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.Parse("#C3CAE0")),
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            },
        };
        if (screen is not null)
            window.Opened += (_, _) => window.Position = Ui.Place(
                screen, window.Bounds.Size, HorizontalAlignment.Center, VerticalAlignment.Center, 0);

        var done = new TaskCompletionSource<bool>();
        window.PointerPressed += (_, _) => done.TrySetResult(false);
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) done.TrySetResult(false); };

        int left = seconds;
        number.Text = left.ToString();
        var timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) =>
        {
            if (--left <= 0) done.TrySetResult(true);
            else number.Text = left.ToString();
        });

        var active = platform.ActiveWindow;
        window.Show();
        platform.ExcludeFromCapture(window);
        // Activated so Esc reaches it; a click works either way.
        window.Activate();
        timer.Start();

        bool finished = await done.Task;
        timer.Stop();
        // Activating it took the focus from the user's window, which gets it back unless the user
        // has gone to another window meanwhile; and where it cannot be kept out of the capture
        // (X11) it must be gone before that starts.
        bool focused = window.IsActive;
        window.Close();
        if (focused) platform.ActiveWindow = active;
        await Task.Delay(400); // Let the compositor remove it before capturing.
        return finished;
    }
}
