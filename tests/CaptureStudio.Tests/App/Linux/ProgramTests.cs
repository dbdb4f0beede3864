using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.App.Views;
using CaptureStudio.Core.Settings;
using CaptureStudio.Tests.App.Host;
using SkiaSharp;
using Xunit;

namespace CaptureStudio.Tests.App.Linux;

/// <summary>The program as a user on Linux runs and ends it, on the host's X display.</summary>
[Collection("Host")]
public sealed class ProgramTests(HostFixture host)
{
    /// <summary>
    /// "Run in tray" is on for a new user, but with no tray to restore the window from (none under
    /// Xvfb, none on the headless platform) closing the window must close it, not hide the program.
    /// </summary>
    [AvaloniaFact]
    public async Task ClosingTheWindowWithNoTrayIconClosesIt()
    {
        await host.StartAsync();
        Assert.True(host.Get<ISettingsStore>().Current.RunInTray);
        var tray = host.Get<TrayService>();
        tray.Apply();
        var window = new MainWindow { DataContext = host.Get<MainWindowViewModel>(), Tray = tray };
        var closed = false;
        window.Closed += (_, _) => closed = true;

        window.Show();
        window.Close();
        Assert.True(closed);
    }

    /// <summary>The built program, started in a home of its own, ends on SIGTERM once its host runs.</summary>
    [Fact]
    public async Task EndsOnSigterm()
    {
        var home = Directory.CreateTempSubdirectory("capturestudio-sigterm-").FullName;
        using var program = StartProgram(home);
        try
        {
            // The host runs once the program logs that it is starting.
            var logs = Path.Combine(home, ".local/share/CaptureStudio/logs");
            await HostFixture.Until(() => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => ReadShared(f).Contains("starting on")));

            Assert.Equal(0, kill(program.Id, 15));
            Assert.True(program.WaitForExit(20_000), "The program kept running after SIGTERM.");
        }
        finally
        {
            if (!program.HasExited) program.Kill();
            Directory.Delete(home, recursive: true);
        }
    }

    /// <summary>
    /// A full-screen screenshot by its shortcut after a delay, in the built program: the countdown
    /// bubble in the middle of the screen is gone before the capture. The window keeps to the top
    /// right in compact mode, as no window manager minimises it here.
    /// </summary>
    [Fact]
    public async Task DelayedScreenshotLeavesOutTheCountdown()
    {
        var home = Directory.CreateTempSubdirectory("capturestudio-countdown-").FullName;
        var data = Directory.CreateDirectory(Path.Combine(home, ".local/share/CaptureStudio")).FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), """
            { "compactMode": true, "screenshot": { "delaySeconds": 3 },
              "hotkeys": { "screenshotFullScreen": { "modifiers": "control, shift", "virtualKey": 120 } } }
            """);
        using var program = StartProgram(home);
        try
        {
            // Pressed until the program holds the shortcut; the history thumbnail is written after the screenshot.
            var thumbnails = Path.Combine(data, "thumbnails");
            await HostFixture.Until(() =>
            {
                Process.Start("xdotool", ["key", "ctrl+shift+F9"]).WaitForExit();
                return Directory.Exists(thumbnails) && Directory.GetFiles(thumbnails).Length > 0;
            });
            using var shot = SKBitmap.Decode(Directory.GetFiles(Path.Combine(home, "Pictures/CaptureStudio")).Min());
            for (int x = shot.Width / 2 - 90; x < shot.Width / 2 + 90; x++)
                for (int y = shot.Height / 2 - 90; y < shot.Height / 2 + 90; y++)
                    Assert.Equal(shot.GetPixel(0, 0), shot.GetPixel(x, y));
        }
        finally
        {
            program.Kill();
            Directory.Delete(home, recursive: true);
        }
    }

    /// <summary>The log file is still open for writing in the program.</summary>
    private static string ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    /// <summary>The built program, started as a user would, with <paramref name="home"/> as its home.</summary>
    private static Process StartProgram(string home) =>
        Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "CaptureStudio.dll")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["HOME"] = home, ["XDG_DATA_HOME"] = Path.Combine(home, ".local/share"), ["XDG_CONFIG_HOME"] = Path.Combine(home, ".config") },
        })!;

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);
}
