using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using Xunit;

namespace CaptureStudio.Tests.App.Linux;

public sealed class RecordingToolbarTests
{
    /// <summary>
    /// The recording toolbar is a dark bar in either theme, so its Pause button must be drawn light on
    /// it: in the light theme it took the light theme's dark button text and looked disabled.
    /// </summary>
    [AvaloniaFact]
    public void PauseButtonIsLightOnTheDarkBarInTheLightTheme()
    {
        var label = new TextBlock { Text = "Pause" };
        // As RecordingToolbar builds its Pause button (Ui.Icon and a label) on its dark bar.
        var icon = new PathIcon { Data = (Geometry)Avalonia.Application.Current!.FindResource("Icon.Pause")! };
        var pause = new Button { Classes = { "toolbar" }, Content = new StackPanel { Children = { icon, label } } };
        var window = new Window { RequestedThemeVariant = ThemeVariant.Light, Content = new Border { Background = Brushes.Black, Child = pause } };
        window.Show();

        foreach (var foreground in new[] { label.Foreground, icon.Foreground })
            Assert.Equal(Colors.White, Assert.IsAssignableFrom<ISolidColorBrush>(foreground).Color);
        window.Close();
    }
}
