using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CaptureStudio.App.ViewModels;

namespace CaptureStudio.App.Views;

/// <summary>
/// A reusable "drop your videos or images here" zone: attaches the drag and drop events to a
/// border (e.g. <c>drop-zone</c>) and hands the dropped files to a page through <see cref="MediaPageViewModel.AddFiles"/>.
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
