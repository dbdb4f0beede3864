using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CaptureStudio.App.Controls;
using CaptureStudio.App.ViewModels;

namespace CaptureStudio.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Enregistrement des extensions quand la fenêtre est ouverte (même contexte que les VM).
        Loaded += static (_, _) => CaptureStudio.Extensions.ExtensionHost.Instance?.DiscoverAndConnect();
        InitializeComponent();
    }

    /// <summary>
    /// Built in code and shared by every side-menu entry; each item is a radio button in group
    /// "nav", so checking one unchecks the others while IsSelected stays bound.
    /// </summary>
    private static readonly FuncDataTemplate<NavItem> NavItemTemplate = new((_, _) =>
    {
        var icon = new PathIcon { Width = 17, Height = 17 };
        icon[!PathIcon.DataProperty] = new Binding("Icon") { Converter = IconConverter.Instance };

        var label = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 1);
        label[!TextBlock.TextProperty] = new Binding("Title");

        var badgeText = new TextBlock();
        badgeText[!TextBlock.TextProperty] = new Binding("Badge");

        var badge = new Border { Child = badgeText };
        Grid.SetColumn(badge, 2);
        badge.Classes.Add("badge");
        // The badge border is hidden through HasBadge rather than by an empty Badge text, so the
        // count pill never shows empty.
        badge[!Visual.IsVisibleProperty] = new Binding("HasBadge");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        grid.Children.Add(icon);
        grid.Children.Add(label);
        grid.Children.Add(badge);

        var button = new RadioButton { GroupName = "nav", Content = grid };
        button.Classes.Add("nav");
        button[!ToggleButton.IsCheckedProperty] = new Binding("IsSelected");
        button[!InputElement.IsEnabledProperty] = new Binding("IsEnabled");
        return button;
    });
}

/// <summary>
/// Zone "lâchez vos vidéos/images ici" réutilisable : attache les événements de drag & drop sur une
/// bordure (ex. <c>drop-zone</c>) et transmet les fichiers déposés à une page via <see cref="MediaPageViewModel.AddFiles"/>.
/// </summary>
internal static class MediaDrop
{
    public static void Attach(Border zone, System.Func<MediaPageViewModel?> target)
    {
        zone.AddHandler(DragDrop.DragEnterEvent, (_, e) =>
        {
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
            // The "dragover" class is set only when files are offered, and cleared again on leave
            // and on drop so the highlight never sticks.
            zone.Classes.Set("dragover", e.Data.Contains(DataFormats.Files));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // DragOver must repeat the effect decision, otherwise the copy cursor set on enter would
        // not hold while the pointer moves.
        zone.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        zone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => zone.Classes.Set("dragover", false), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        zone.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            zone.Classes.Set("dragover", false);
            // Only drops that resolve to a local filesystem path are kept; items where
            // TryGetLocalPath returns null are filtered out rather than passed on as null entries.
            var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Cast<string>().ToList();
            // The target is resolved at drop time, not at attach time, so the zone follows
            // whichever page view model is current; nothing happens if it is null or no paths
            // survived.
            if (paths is { Count: > 0 }) target()?.AddFiles(paths!);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
}
