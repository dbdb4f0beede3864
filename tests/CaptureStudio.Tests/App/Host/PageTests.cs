/*
 * Each test takes a page's view model and the services it is joined to from the shared host, runs
 * the page's main command, and checks what the program then does, waiting through
 * HostFixture.Until or NextFinishedJob for work done in the background. Screenshots, recordings,
 * settings and the licence file land in the fixture's temporary home on its Xvfb display, which
 * every test in the collection shares, so counts are compared with those before the command rather
 * than with zero. One test swaps a single service call for a failing one through FailingCall to
 * check that the page reports the failure in a toast.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Projects;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using CaptureStudio.Media;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.App.Host;

/// <summary>Each page's main command through its view model, with the services the program joins.</summary>
[Collection("Host")]
public sealed class PageTests(HostFixture host)
{
    [AvaloniaFact]
    public async Task ConverterQueuesAnAddedFileAndTheJobCompletes()
    {
        await host.StartAsync();
        var vm = host.Get<ConverterViewModel>();
        vm.AddFiles([host.Media.Clip]);
        // The file is probed in the background; starting only becomes possible once its Info is
        // filled in.
        await HostFixture.Until(() => vm.Files[0].Info is not null);
        Assert.True(vm.StartCommand.CanExecute(null));
        // Subscribed before the command runs so the job's finish cannot be missed.
        var finished = host.NextFinishedJob();

        await vm.StartCommand.ExecuteAsync(null);

        Assert.Empty(vm.Files);
        var job = await finished;
        Assert.Equal((MediaJobState.Completed, "Convert"), (job.State, job.Kind));
        Assert.True(File.Exists(job.ResultPath));
        // The queue page may list the job after it finishes, hence the wait.
        await HostFixture.Until(() => vm.Queue.Jobs.Any(j => j.Job == job));
    }

    [AvaloniaFact]
    public async Task ScreenshotPageCapturesTheScreenAndListsIt()
    {
        await host.StartAsync();
        var vm = host.Get<ScreenshotViewModel>();
        await vm.LoadAsync();
        var before = vm.History.Count;

        // The timeout keeps a capture that never returns from hanging the test.
        await vm.CaptureFullScreenCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(60));

        // History is shared across the collection's tests, so a new entry is detected by its count
        // growing past the count taken before.
        await HostFixture.Until(() => vm.History.Count > before);
        var shot = vm.History[0];
        Assert.True(shot.Exists);
        // The full screen is the fixture's 1280×800 Xvfb screen.
        Assert.Equal((1280, 800), (shot.Record.Width, shot.Record.Height));
    }

    [AvaloniaFact]
    public async Task ProjectsPageFindsASavedRecording()
    {
        await host.StartAsync();
        var display = host.Get<IDisplayService>();
        var recording = host.Get<RecordingService>();
        await recording.StartAsync(CaptureTarget.ForMonitor(display.GetMonitors()[0]));
        // About a second of recording, so a saved project exists to be found.
        await Task.Delay(1000);
        var saved = await recording.StopAsync();
        var vm = host.Get<ProjectsViewModel>();

        await vm.RescanCommand.ExecuteAsync(null);

        var project = Assert.Single(vm.Projects, p => p.Summary.FolderPath == saved!.FolderPath);
        Assert.True(File.Exists(project.Summary.PrimaryMediaPath));

        // A scan that fails is reported, not thrown out of the command.
        Window? toast = null;
        // Records the toast window when it opens; the handler is removed at the end of the test.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => toast = w);
        // The same page, built by hand, with ScanLibraryAsync throwing a disk-full IOException and
        // every other call reaching the host's services.
        var failing = new ProjectsViewModel(FailingCall.Of(host.Get<IProjectService>(), nameof(IProjectService.ScanLibraryAsync)),
            host.Get<IPlatformIntegration>(), host.Get<DialogService>(), host.Get<ToastService>(), host.Get<ISettingsStore>(),
            NullLogger<ProjectsViewModel>.Instance);
        await failing.RescanCommand.ExecuteAsync(null);
        // Runs the queued UI work that opens the toast.
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(toast);
        toast.Close();
    }

    [AvaloniaFact]
    public async Task SettingsPageChangesTheThemeAndAHotkey()
    {
        await host.StartAsync();
        var vm = host.Get<SettingsViewModel>();
        var screenshots = host.Get<ScreenshotViewModel>();
        await screenshots.LoadAsync();
        var before = screenshots.History.Count;

        vm.IsLightTheme = true;
        vm.Hotkeys.Single(h => h.Id == HotkeyAction.ScreenshotFullScreen).Assign(HotkeyModifiers.Control | HotkeyModifiers.Shift, 'S');

        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        // The settings are written in the background; Saved reads the file anew, so this checks
        // what is on disk.
        await HostFixture.Until(() => Saved().Hotkeys.ScreenshotFullScreen == new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, 'S'));
        Assert.Equal(AppTheme.Light, Saved().Theme);
        // The combination pressed on the display takes the screenshot.
        await HostFixture.Until(() =>
        {
            // The key is pressed again on every poll, so presses made before the new hotkey takes
            // effect do not fail the test.
            Process.Start("xdotool", ["key", "ctrl+shift+s"]).WaitForExit();
            return screenshots.History.Count > before;
        });
    }

    [AvaloniaFact]
    public async Task LicencePageRefusesAMadeUpKey()
    {
        await host.StartAsync();
        var vm = host.Get<LicenceViewModel>();
        vm.KeyText = "CSPRO-7F3K-Q9ZX-2M4T-8HBW";

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.NotNull(vm.Error);
        Assert.False(vm.IsPaid);
        // A refused key leaves no licence file in the data folder.
        Assert.False(File.Exists(Path.Combine(AppPaths.DataDirectory, "licence.key")));
    }

    [AvaloniaFact]
    public async Task EditorOpensAClipAndExportsIt()
    {
        await host.StartAsync();
        var vm = host.Get<EditorViewModel>();
        await vm.OpenAsync(host.Media.Clip, null).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(vm.HasVideo);
        // Subscribed before export so the job's finish cannot be missed.
        var finished = host.NextFinishedJob();

        await vm.ExportCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(60));

        var job = await finished;
        Assert.Equal(MediaJobState.Completed, job.State);
        var info = await host.Get<MediaToolkit>().ProbeAsync(job.ResultPath!);
        // The export of the 2-second clip should last about as long, within 0.2 s.
        Assert.InRange(info.Duration.TotalSeconds, 1.8, 2.2);
    }

    [AvaloniaFact]
    public async Task FfmpegFoundAgainAfterABadPickLeavesNoError()
    {
        await host.StartAsync();
        var vm = host.Get<FfmpegSetupViewModel>();
        // What choosing a file that is not FFmpeg leaves behind: its path saved, and the card's message.
        host.Get<ISettingsStore>().Current.Media.FfmpegPath = "/bin/ls";
        await vm.CheckAsync(refresh: true);
        Assert.False(vm.IsReady);
        // Sets the message the card shows after such a pick, so the next step can be seen to clear
        // it.
        vm.Error = "That file did not run as FFmpeg.";

        await vm.UseAutomaticCommand.ExecuteAsync(null);

        // Choosing automatic detection must find FFmpeg again and clear the stale message.
        Assert.True(vm.IsReady);
        Assert.Null(vm.Error);
    }

    /// <summary>
    /// A new store on each call, so values come from the settings file rather than from the host's
    /// copy in memory.
    /// </summary>
    private static AppSettings Saved() => new JsonSettingsStore(AppPaths.SettingsFile, NullLogger<JsonSettingsStore>.Instance).Current;
}
