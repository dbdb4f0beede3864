using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Resources;
using CaptureStudio.App.ViewModels;

namespace CaptureStudio.App.Views;

/// <summary>
/// Lists the monitors as the display service reports them, the selected one highlighted; picking
/// one selects it on the Record page and closes the window.
/// </summary>
public sealed class MonitorPickerWindow : Window
{
    public MonitorPickerWindow(MonitorPickerViewModel vm)
    {
        Title = Strings.Record_Display;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Themed(BackgroundProperty, "Brush.Surface");

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = Strings.Record_Display, Classes = { "h2" } });
        foreach (var monitor in vm.Monitors)
        {
            var button = new Button
            {
                Content = monitor.DisplayName,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Classes = { monitor == vm.Selected ? "primary" : "secondary" },
            };
            button.Click += (_, _) => { vm.Pick(monitor); Close(); };
            panel.Children.Add(button);
        }
        Content = panel;
    }
}
