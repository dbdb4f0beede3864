using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Overlays;

/// <summary>
/// Everything the selection surface can do, as one value. <see cref="Frozen"/> maps each display to a
/// still of what it shows; leaving it empty selects over the live desktop.
/// <para/>
/// <see cref="Initial"/> restores a previous selection, so adjusting an existing crop starts from that
/// rectangle rather than from nothing. It is honoured only on the display with the same device name and
/// only where it still overlaps that display.
/// </summary>
public sealed record RegionSelectorOptions
{
    public required string Hint { get; init; }
    public int MinimumSize { get; init; } = 4;
    public IReadOnlyDictionary<MonitorInfo, CapturedImage>? Frozen { get; init; }
    public bool Adjustable { get; init; }
    public string ConfirmText { get; init; } = "Done";
    public RegionSelection? Initial { get; init; }
}

/// <summary>The area the user drew and the display it is on, in that display's own pixels.</summary>
public sealed record RegionSelection(MonitorInfo Monitor, PixelRect Region);

/// <summary>
/// Opens a selection surface on every display and resolves with the rectangle the user drew, in its display's
/// own pixel coordinates, or <see langword="null"/> when they cancel. The backdrop and the affordances on the
/// surface are set by <see cref="RegionSelectorOptions"/>.
/// </summary>
public static class RegionSelector
{
    /// <param name="anchor">A window whose screen list is the authority on positioning.</param>
    public static async Task<RegionSelection?> SelectAsync(
        Window anchor,
        IReadOnlyList<MonitorInfo> monitors,
        RegionSelectorOptions options)
    {
        Avalonia.Controls.Screens screens = anchor.Screens;
        TaskCompletionSource<RegionSelection?> completion = new();
        List<RegionSelectorWindow> windows = [];

        foreach (MonitorInfo monitor in monitors)
        {
            Avalonia.Platform.Screen? host = ScreenMap.Find(screens, monitor);
            if (host is null)
            {
                // A display with no matching screen gets no surface and cannot be selected on.
                continue;
            }

            // With no still for this display, the backdrop is null and selection happens over the
            // live desktop.
            Avalonia.Media.Imaging.Bitmap? backdrop = options.Frozen is not null && options.Frozen.TryGetValue(monitor, out CapturedImage? frozen)
                ? ImageHelpers.ToBitmap(frozen)
                : null;

            // Only a seed on this display applies here.
            PixelRect? seed = options.Initial is { Monitor: var seedMonitor } initial
                && seedMonitor.DeviceName == monitor.DeviceName
                ? initial.Region.Intersect(monitor.Bounds)
                : null;
            // A seed that no longer overlaps its display leaves this surface with no starting
            // selection.
            seed = seed is { IsEmpty: false } ? seed : null;

            RegionSelectorWindow w = new(monitor, host, backdrop, options, seed);
            // TrySetResult lets the first surface to finish decide the result; completions from
            // the others are ignored.
            w.Completed += result => completion.TrySetResult(result);
            windows.Add(w);
        }

        // With no surface there is nothing to select on, and nothing would ever finish the
        // selection: that counts as cancelled.
        if (windows.Count == 0)
        {
            return null;
        }

        // Starting a selection on one display clears it on all the others, so the result is only ever one monitor's.
        foreach (RegionSelectorWindow w in windows)
        {
            // Wired only after every surface exists, so the list each handler walks is complete.
            w.SelectionStarted += () =>
            {
                foreach (RegionSelectorWindow other in windows.Where(o => o != w))
                {
                    other.ClearSelection();
                }
            };
        }

        foreach (RegionSelectorWindow w in windows)
        {
            w.Show();
        }

        // The surface holding the restored selection takes focus; otherwise the first surface
        // does.
        RegionSelectorWindow? active = windows.FirstOrDefault(w => w.HasSelection) ?? windows.FirstOrDefault();
        active?.Activate();

        RegionSelection? result = await completion.Task;
        // Every surface is closed once a result arrives, including the one that produced it.
        foreach (RegionSelectorWindow w in windows)
        {
            w.Close();
        }

        return result;
    }
}
