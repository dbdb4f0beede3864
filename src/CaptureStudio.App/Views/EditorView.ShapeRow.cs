/*
 * Builds in code the visual row for one shape item. The row's DataContext is the item itself,
 * which supplies the swatch colour and the text. Its two buttons reach past the item to commands
 * on the DataContext of the nearest ItemsControl ancestor, and pass the item as the command
 * parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CaptureStudio.App.Resources;
using CaptureStudio.App.ViewModels;

namespace CaptureStudio.App.Views;
public partial class EditorView : UserControl
{
    // Row shown for each shape in the editor's shape list.
    private Control BuildShapeRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Actions are docked right and added first so they claim the right edge before the swatch
        // and text are laid out.
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);

        var goButton = new Button
        {
            Content = Strings.Editor_Go,
            Padding = new Thickness(8, 2, 8, 2),
        };
        goButton.Classes.Add("ghost");
        ToolTip.SetTip(goButton, Strings.Editor_MoveThePlayheadToThisShape);
        // EditorCommand turns "JumpToAnnotationCommand" into the path
        // "DataContext.JumpToAnnotationCommand", resolved on the enclosing ItemsControl rather
        // than on the item.
        goButton.Bind(Button.CommandProperty, EditorCommand("JumpToAnnotationCommand"));
        // A path-less Binding yields the row's DataContext, so the command receives this shape.
        goButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(goButton);

        var removeButton = new Button();
        removeButton.Classes.Add("ghost");
        removeButton.Classes.Add("icon");
        ToolTip.SetTip(removeButton, Strings.Editor_RemoveShape);
        AutomationProperties.SetName(removeButton, Strings.Editor_RemoveShape);
        removeButton.Bind(Button.CommandProperty, EditorCommand("RemoveAnnotationCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // If "Icon.Close" is missing or is not a Geometry, the cast gives null and the icon draws
        // nothing.
        removeButton.Content = new PathIcon
        {
            Data = this.FindResource("Icon.Close") as Geometry,
        };
        actions.Children.Add(removeButton);

        var swatch = new Ellipse
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        swatch.Bind(Shape.FillProperty, new Binding("Color"));
        // With no dock set, the swatch takes the default left dock.
        row.Children.Add(swatch);

        var description = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        description.Classes.Add("secondary");

        var label = new Run();
        label.Bind(Run.TextProperty, new Binding("Label"));
        var timing = new Run();
        timing.Bind(Run.TextProperty, new Binding("Range"));

        // For Label "Arrow" and Range "0:01-0:03", the line reads "Arrow · 0:01-0:03".
        var inlines = new InlineCollection();
        inlines.Add(label);
        inlines.Add(new Run { Text = " · " });
        inlines.Add(timing);
        description.Inlines = inlines;
        // As the last child, the description fills the width left between the swatch and the
        // actions.
        row.Children.Add(description);

        return row;
    }

    // Binds to a command of the editor view model that owns the shape list.
    private static Binding EditorCommand(string commandName) => new Binding("DataContext." + commandName)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl),
        },
    };
}
