/*
 * Builds a fixed-width modal dialog whose height follows its content, with a title, a wrapped
 * message, an optional prefilled text field and one or two buttons. After it closes, callers read
 * Confirmed and InputValue. Confirmed is true only when the confirm button closed the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CaptureStudio.App.Services;

namespace CaptureStudio.App.Overlays;

/// <summary>A themed modal dialog with a message, an optional value field and confirm/cancel buttons.</summary>
internal sealed class DialogWindow : Window
{
    /// <summary>
    /// Stays null when no inputValue is passed, so InputValue is then null as well.
    /// </summary>
    private readonly TextBox? _input;
    /// <summary>
    /// Only the confirm button sets this. Closing through cancel, Esc or the title bar leaves it
    /// false.
    /// </summary>
    private bool _confirmed;

    public DialogWindow(string title, string message, string confirmText, string? cancelText, bool danger, string? inputValue = null)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Themed(BackgroundProperty, "Brush.Surface");

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = title, Classes = { "h2" } });
        panel.Children.Add(new TextBlock { Text = message, Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap });
        if (inputValue is not null)
        {
            _input = new TextBox { Text = inputValue };
            // Runs once the box is in the visual tree, so that focus can take effect. The
            // prefilled text is selected so that typing replaces it.
            _input.AttachedToVisualTree += (_, _) => { _input.Focus(); _input.SelectAll(); };
            panel.Children.Add(_input);
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        // A null cancelText gives a single-button dialog, as for a plain notice.
        if (cancelText is not null)
        {
            var cancel = new Button { Content = cancelText, Classes = { "secondary" }, IsCancel = true };
            cancel.Click += (_, _) => Close();
            buttons.Children.Add(cancel);
        }
        // When danger is set, the "record" style class is used instead of "primary". IsDefault
        // lets Enter confirm.
        var confirm = new Button { Content = confirmText, Classes = { danger ? "record" : "primary" }, IsDefault = true };
        // The flag is set before Close, so it already reads true when anything reacts to the
        // window closing.
        confirm.Click += (_, _) => { _confirmed = true; Close(); };
        buttons.Children.Add(confirm);
        panel.Children.Add(buttons);

        Content = panel;
    }

    public bool Confirmed => _confirmed;
    public string? InputValue => _input?.Text;
}
