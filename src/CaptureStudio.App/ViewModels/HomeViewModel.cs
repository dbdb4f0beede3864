/*
 * Backs the start page: its commands either send a NavigateMessage through the default
 * weak-reference messenger to switch pages, or start a capture through the shared
 * CaptureCoordinator. The recent lists are refilled whenever the projects or screenshot view
 * models raise Reloaded, which copies the first four projects or six screenshots into observable
 * collections that the page binds to. After every refill, both Has flags are recomputed from both
 * collections.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.ViewModels;

/// <summary>The start page: one-click actions, tool tiles and recents.</summary>
public sealed partial class HomeViewModel : ObservableObject
{
    private readonly CaptureCoordinator _capture;

    /// <summary>
    /// Fill sets both flags together, so a refill of either list also refreshes the other list's
    /// flag.
    /// </summary>
    [ObservableProperty] private bool _hasRecentProjects;
    [ObservableProperty] private bool _hasRecentScreenshots;

    public HomeViewModel(
        CaptureCoordinator capture,
        ProjectsViewModel projects,
        ScreenshotViewModel screenshots,
        RecordViewModel record,
        SettingsViewModel settings)
    {
        _capture = capture;
        Record = record;
        Settings = settings;

        // Each list stays empty until its source raises Reloaded, because these handlers are the
        // only place that fills it.
        projects.Reloaded += (_, _) =>
            Fill(RecentProjects, projects.All.Take(4));
        screenshots.Reloaded += (_, _) =>
            Fill(RecentScreenshots, screenshots.History.Take(6));
    }

    public RecordViewModel Record { get; }
    public SettingsViewModel Settings { get; }

    public ObservableCollection<ProjectItemViewModel> RecentProjects { get; } = new();
    public ObservableCollection<ScreenshotItemViewModel> RecentScreenshots { get; } = new();

    /// <summary>Time-of-day greeting shown in the header.</summary>
    public string Greeting
    {
        get
        {
            // Uses the local clock, so hour 17 gives "Good afternoon" and hour 18 gives "Good
            // evening". No change notification is raised, so the text changes only when the
            // binding reads it again.
            var hour = DateTime.Now.Hour;
            return hour switch
            {
                < 12 => "Good morning",
                < 18 => "Good afternoon",
                _ => "Good evening"
            };
        }
    }

    [RelayCommand]
    private void NewRecording() => WeakReferenceMessenger.Default.Send(new NavigateMessage("record"));

    [RelayCommand]
    private Task RecordFullScreen() => _capture.StartRecordingAsync(CaptureTargetKind.Monitor);

    [RelayCommand]
    private Task RecordArea() => _capture.StartRecordingAsync(CaptureTargetKind.Region);

    [RelayCommand]
    private Task NewScreenshot() => _capture.CaptureScreenshotAsync(ScreenshotMode.Region);

    /// <summary>
    /// The key arrives as the command parameter and is forwarded as it is.
    /// </summary>
    [RelayCommand]
    private void OpenPage(string key) =>
        WeakReferenceMessenger.Default.Send(new NavigateMessage(key));

    [RelayCommand]
    private void OpenProjects() =>
        WeakReferenceMessenger.Default.Send(new NavigateMessage("projects"));

    [RelayCommand]
    private void OpenScreenshots() =>
        WeakReferenceMessenger.Default.Send(new NavigateMessage("screenshot"));

    /// <summary>
    /// Clearing and then re-adding sends bound views a reset followed by one add per item. The
    /// items are the same instances that the source view models hold.
    /// </summary>
    private void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }

        // Both collections are checked whichever one was just filled.
        HasRecentProjects = RecentProjects.Count > 0;
        HasRecentScreenshots = RecentScreenshots.Count > 0;
    }
}
