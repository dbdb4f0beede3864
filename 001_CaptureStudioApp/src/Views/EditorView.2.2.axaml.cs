using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CaptureStudio.App.Resources;

namespace CaptureStudio.App.Views;

public partial class EditorView : UserControl
{
    private partial class ItemTemplates
    {
        public static Control BuildCaptionItem()
        {
            var goButton = new Button
            {
                Content = Strings.Editor_Go,
                Padding = new Thickness(8, 2, 8, 2),
            };
            goButton.Classes.Add("ghost");
            ToolTip.SetTip(goButton, Strings.Editor_MoveThePlayheadToThisCaption);
            // Item templates cannot reach the editor's view model directly, so the command is
            // taken from the DataContext of the enclosing ItemsControl.
            goButton.Bind(Button.CommandProperty, EditorBinding("SeekToCaptionCommand"));
            // The empty binding hands the current caption item to the command as its parameter.
            goButton.Bind(Button.CommandParameterProperty, new Binding());

            var removeButton = new Button();
            removeButton.Classes.Add("ghost");
            removeButton.Classes.Add("icon");
            ToolTip.SetTip(removeButton, Strings.Editor_RemoveCaption);
            AutomationProperties.SetName(removeButton, Strings.Editor_RemoveCaption);
            removeButton.Bind(Button.CommandProperty, EditorBinding("RemoveCaptionCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Content = CreateCloseIcon();

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            actions.Children.Add(goButton);
            actions.Children.Add(removeButton);

            var timeText = new TextBlock();
            timeText.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
            timeText.Classes.Add("muted");
            timeText.VerticalAlignment = VerticalAlignment.Center;

            var header = new DockPanel();
            // Order matters: the docked actions go first so the time text, added last, fills what
            // is left.
            header.Children.Add(actions);
            header.Children.Add(timeText);

            var textBox = new TextBox();
            textBox.Bind(TextBox.TextProperty, new Binding("Text"));
            textBox.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetName(textBox, Strings.Editor_CaptionText);

            var commit = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            // The KeyBinding has no place in the visual tree, so the text box serves as the anchor
            // for the ancestor lookup.
            commit.Bind(KeyBinding.CommandProperty, EditorBinding("CommitCaptionCommand"), textBox);
            // With no path, the parameter is the text box's caption item, so Enter commits that
            // caption.
            commit.Bind(KeyBinding.CommandParameterProperty, new Binding(), textBox);
            textBox.KeyBindings.Add(commit);

            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 6, 0, 0),
            };
            panel.Children.Add(header);
            panel.Children.Add(textBox);
            return panel;
        }

        /// <summary>
        /// Builds one zoom row: its label with a remove button docked to the right.
        /// </summary>
        public static Control BuildZoomItem()
        {
            var removeButton = new Button();
            DockPanel.SetDock(removeButton, Dock.Right);
            removeButton.Classes.Add("ghost");
            removeButton.Classes.Add("icon");
            ToolTip.SetTip(removeButton, Strings.Editor_RemoveZoom);
            AutomationProperties.SetName(removeButton, Strings.Editor_RemoveZoom);
            removeButton.Bind(Button.CommandProperty, EditorBinding("RemoveZoomCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Content = CreateCloseIcon();

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Classes.Add("secondary");

            var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            panel.Children.Add(removeButton);
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// Any row built here must sit inside an ItemsControl whose DataContext holds the named
        /// command, or the binding stays unresolved.
        /// </summary>
        private static Binding EditorBinding(string path) =>
            new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            };

        private static PathIcon CreateCloseIcon()
        {
            var icon = new PathIcon();
            // Bound as a dynamic resource so the icon geometry can change with the theme without
            // rebuilding rows.
            icon.Bind(PathIcon.DataProperty, new DynamicResourceExtension("Icon.Close"));
            return icon;
        }
    }
}
