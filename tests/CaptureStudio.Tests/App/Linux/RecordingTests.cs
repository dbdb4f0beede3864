using System.Diagnostics;
using System.Globalization;
using Avalonia.Headless.XUnit;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Projects;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using CaptureStudio.Tests.App.Host;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.App.Linux;

/// <summary>A recording made as the program makes it on Linux (the X11 host and FFmpeg with OpenH264).</summary>
[Collection("Host")]
public sealed class RecordingTests(HostFixture host)
{
    /// <summary>
    /// A recording with the microphone has its sound to the end: the H.264 encoder held frames back,
    /// and stopping lost the last second and more of the audio track.
    /// </summary>
    [AvaloniaFact]
    public async Task WithTheMicrophoneHasSoundToTheEnd()
    {
        await host.StartAsync();
        var settings = host.Get<ISettingsStore>().Current.Recording;
        settings.MicrophoneId = host.Get<IMediaDeviceService>().GetMicrophones()[0].Id;
        try
        {
            var recording = host.Get<RecordingService>();
            await recording.StartAsync(CaptureTarget.ForMonitor(host.Get<IDisplayService>().GetMonitors()[0]));
            await Task.Delay(3000);
            var saved = (await recording.StopAsync())!;

            var durations = await StreamDurations(saved.Resolve(saved.Project.Media[0].RelativePath));
            Assert.Equal(2, durations.Length);
            Assert.InRange(Math.Abs(durations[0] - durations[1]), 0, 0.5);
        }
        finally
        {
            settings.MicrophoneId = null;
        }
    }

    /// <summary>
    /// A start whose manifest cannot be saved ends the capture it began and leaves no project: the
    /// session went on recording behind an idle service.
    /// </summary>
    [AvaloniaFact]
    public async Task AStartThatCannotSaveItsProjectEndsTheCapture()
    {
        await host.StartAsync();
        var folder = host.Get<ISettingsStore>().Current.ProjectsDirectory;
        var before = Directory.Exists(folder) ? Directory.GetDirectories(folder) : [];
        var recording = new RecordingService(host.Get<IScreenRecorder>(), host.Get<IScreenshotCapturer>(), host.Get<IImageEncoder>(),
            FailingCall.Of(host.Get<IProjectService>(), nameof(IProjectService.SaveAsync)), host.Get<ISettingsStore>(),
            NullLogger<RecordingService>.Instance);

        await Assert.ThrowsAsync<IOException>(() =>
            recording.StartAsync(CaptureTarget.ForMonitor(host.Get<IDisplayService>().GetMonitors()[0])));

        Assert.False(recording.IsRecording);
        Assert.Equal(before, Directory.GetDirectories(folder));
        // No FFmpeg is left writing into the projects folder.
        Assert.DoesNotContain(Process.GetProcessesByName("ffmpeg"), p => CommandLine(p).Contains(folder));
    }

    private static string CommandLine(Process process)
    {
        try { return File.ReadAllText($"/proc/{process.Id}/cmdline"); }
        catch (IOException) { return string.Empty; }
    }

    /// <summary>The length in seconds of each stream in the file, as ffprobe reads it.</summary>
    private static async Task<double[]> StreamDurations(string path)
    {
        var info = new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "stream=duration", "-of", "csv=p=0", path])
            { RedirectStandardOutput = true };
        using var ffprobe = Process.Start(info)!;
        var output = await ffprobe.StandardOutput.ReadToEndAsync();
        await ffprobe.WaitForExitAsync();
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(d => double.Parse(d, CultureInfo.InvariantCulture)).ToArray();
    }
}
