/*
 * Builds the caption and zoom list rows in code rather than markup. Each row's DataContext is its
 * list item, so every button reads its command from the enclosing ItemsControl's DataContext
 * through EditorBinding. An empty Binding passes the row's item as the command parameter. Both row
 * kinds share the same close icon factory.
 */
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
        /// <summary>
        /// Builds a caption row with two parts. The header holds the time range, with Go and remove
        /// buttons docked right. Below it is a wrapping text box where Enter runs
        /// ApplyCaptionTextCommand for this caption.
        /// </summary>
        public static Control BuildCaptionItem()
        {
            var goButton = new Button
            {
                Content = Strings.Editor_Go,
                Padding = new Thickness(8, 2, 8, 2),
            };
            goButton.Classes.Add("ghost");
            ToolTip.SetTip(goButton, Strings.Editor_MoveThePlayheadToThisCaption);
            goButton.Bind(Button.CommandProperty, EditorBinding("JumpToCaptionCommand"));
            // A Binding with no path resolves to the row's own DataContext, so
            // JumpToCaptionCommand receives the caption item itself.
            goButton.Bind(Button.CommandParameterProperty, new Binding());

            var removeButton = new Button();
            removeButton.Classes.Add("ghost");
            removeButton.Classes.Add("icon");
            ToolTip.SetTip(removeButton, Strings.Editor_RemoveCaption);
            AutomationProperties.SetName(removeButton, Strings.Editor_RemoveCaption);
            removeButton.Bind(Button.CommandProperty, EditorBinding("RemoveCaptionCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            // Each button gets its own icon instance because a control can have only one visual
            // parent.
            removeButton.Content = CreateCloseIcon();

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            actions.Children.Add(goButton);
            actions.Children.Add(removeButton);

            var timeText = new TextBlock();
            timeText.Bind(TextBlock.TextProperty, new Binding("Range"));
            timeText.Classes.Add("muted");
            timeText.VerticalAlignment = VerticalAlignment.Center;

            var header = new DockPanel();
            // Order matters here: DockPanel lets its last child fill the remaining space, so
            // actions must be added before timeText. Otherwise the range text would not take up
            // the leftover width.
            header.Children.Add(actions);
            header.Children.Add(timeText);

            var textBox = new TextBox();
            textBox.Bind(TextBox.TextProperty, new Binding("Text"));
            textBox.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetName(textBox, Strings.Editor_CaptionText);

            var commit = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            // The text box is passed as the anchor because a KeyBinding is not in the visual tree
            // and cannot find the ItemsControl ancestor by itself. Bind's anchor argument is ignored
            // in Avalonia 11, so each binding is initiated with the anchor and then applied.
            BindingOperations.Apply(commit, KeyBinding.CommandProperty,
                EditorBinding("ApplyCaptionTextCommand").Initiate(commit, KeyBinding.CommandProperty, textBox)!);
            // The parameter binding is anchored the same way, so it resolves to the text box's
            // DataContext, which is the caption item.
            BindingOperations.Apply(commit, KeyBinding.CommandParameterProperty,
                new Binding().Initiate(commit, KeyBinding.CommandParameterProperty, textBox)!);
            // The binding is attached to the text box, so the Enter gesture is handled only while
            // the caption's text box has focus.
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
        /// Builds a single-line zoom row in which the range label fills the space left of a remove
        /// button docked right.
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
            label.Bind(TextBlock.TextProperty, new Binding("Range"));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Classes.Add("secondary");

            var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The button is added first so the label, as the last child, fills the rest of the
            // DockPanel.
            panel.Children.Add(removeButton);
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// Prefixes the path with DataContext and walks up to the nearest ItemsControl, so
        /// "RemoveZoomCommand" becomes DataContext.RemoveZoomCommand on the list's data. Rows
        /// hosted outside an ItemsControl leave their commands unbound.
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
            // A dynamic resource lookup lets the icon pick up later changes to the "Icon.Close"
            // resource, for example after a theme switch. The key must be defined in a resource
            // scope visible to the icon.
            icon.Bind(PathIcon.DataProperty, new DynamicResourceExtension("Icon.Close"));
            return icon;
        }
    }
}
