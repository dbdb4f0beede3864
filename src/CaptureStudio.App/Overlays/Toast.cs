/*
 * Shows a notification card with a title, a message, an optional thumbnail and action buttons in
 * the bottom-right of a screen, closing any card that is still open. The card last opened is kept
 * in _current. Its Closed handler clears _current only while it still points at that same window,
 * so closing an older card never forgets a newer one. Pressing an action button closes the card
 * and then runs the action. A timer closes the card after 7 seconds, or 10 for errors, but keeps
 * waiting while the pointer is over it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;

namespace CaptureStudio.App.Overlays;

/// <summary>A small bottom-right card with a message and quick actions.</summary>
internal static class Toast
{
    /// <summary>
    /// The card opened most recently, or null once that card has closed.
    /// </summary>
    private static Window? _current;

    public static void Show(string title, string message, Bitmap? thumbnail,
        IReadOnlyList<ToastAction> actions, IPlatformIntegration platform, bool isError)
    {
        _current?.Close();

        // At least one column even with no actions, although the row is only added when actions
        // exist.
        var buttons = new UniformGrid { Rows = 1, Columns = Math.Max(1, actions.Count), Margin = new Thickness(0, 12, 0, 0) };
        // Declared before the buttons so the click handlers capture this variable. It is assigned
        // further down, hence the null-conditional calls.
        Window? window = null;
        foreach (var action in actions)
        {
            // The first action gets the "primary" style and no left margin. Later actions get
            // "secondary" and a 4-unit gap, judged by how many buttons have been added so far.
            var b = new Button
            {
                Content = new TextBlock { Text = action.Label, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center },
                Classes = { buttons.Children.Count == 0 ? "primary" : "secondary" },
                Padding = new Thickness(8, 6),
                FontSize = 12,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(buttons.Children.Count == 0 ? 0 : 4, 0, 0, 0),
            };
            // The tooltip repeats the label because long labels are trimmed with an ellipsis.
            ToolTip.SetTip(b, action.Label);
            b.Click += (_, _) =>
            {
                // The card is closed before the action runs.
                window?.Close();
                action.Execute();
            };
            buttons.Children.Add(b);
        }

        var close = new Button
        {
            Content = Ui.Icon("Icon.Close", 12),
            Classes = { "ghost", "icon" },
            Width = 26, Height = 26,
            Padding = new Thickness(4),
            Foreground = Brushes.LightGray,
            VerticalAlignment = VerticalAlignment.Top,
        };
        close.Click += (_, _) => window?.Close();

        var text = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 14, Foreground = isError ? Brush.Parse("#FB7185") : Brushes.White },
                new TextBlock { Text = message, FontSize = 12, Foreground = Brush.Parse("#C3CAE0"), TextWrapping = TextWrapping.Wrap },
            },
        };

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        // The thumbnail goes in column 0, the default. Without one, that Auto column has nothing
        // in it.
        if (thumbnail is not null)
        {
            content.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Width = 88, Height = 56,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Image { Source = thumbnail, Stretch = Avalonia.Media.Stretch.UniformToFill },
            });
        }
        Grid.SetColumn(text, 1);
        Grid.SetColumn(close, 2);
        content.Children.Add(text);
        content.Children.Add(close);

        var stack = new StackPanel { Children = { content } };
        if (actions.Count > 0) stack.Children.Add(buttons);

        window = Ui.FloatingWindow(400, 130);
        // The initial height of 130 gives way to the content's height, while the width stays at
        // 400.
        window.SizeToContent = SizeToContent.Height;
        window.Content = new Border
        {
            Background = Ui.PanelBrush,
            BorderBrush = Ui.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = stack,
        };

        // An X server with no screen marked primary (Xvfb) has no Primary, and the card unplaced
        // would be wherever the window manager puts it.
        var screen = window.Screens.Primary ?? window.Screens.All.FirstOrDefault();
        // Placement waits for Opened, when ClientSize reflects the content-sized height, so the
        // card's bottom edge sits 16 units from the corner as passed to Ui.Place.
        window.Opened += (_, _) =>
        {
            if (screen is not null)
                window.Position = Ui.Place(screen, window.ClientSize, HorizontalAlignment.Right, VerticalAlignment.Bottom, 16);
        };
        _current = window;
        // The reference check keeps a newer card in _current when this one closes after it was
        // replaced.
        window.Closed += (_, _) => { if (ReferenceEquals(_current, window)) _current = null; };
        window.Show();
        platform.ExcludeFromCapture(window);

        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(isError ? 10 : 7) };
        // The timer stops only when it closes the card. While the pointer is over the card, each
        // tick checks again, so hovering delays the close by whole intervals.
        timer.Tick += (_, _) => { if (!window.IsPointerOver) { timer.Stop(); window.Close(); } };
        timer.Start();
    }
}
