using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using CaptureStudio.App;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Media;
using CaptureStudio.Tests.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace CaptureStudio.Tests.App.Host;

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;

/// <summary>
/// The host AppHost.Build makes on this machine: on an Xvfb display of its own (the X11 stand-in
/// connects when it is made), its data folder and the user's Videos and Pictures in a temporary home,
/// FFmpeg and the 2-second clip from <see cref="MediaFixture"/>.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    private Process _xvfb = null!;
    private IHost? _host;

    public string Home { get; } = Directory.CreateTempSubdirectory("capturestudio-home-").FullName;
    public MediaFixture Media { get; } = new();

    public IServiceProvider Services => _host!.Services;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Called first by every test. The host is built by the first, on the UI thread (AppHost reads its
    /// assets through Avalonia); as a headless test drops what is still queued on that thread when it
    /// ends, the FFmpeg check the media pages start is waited for in the same test.
    /// </summary>
    public async Task StartAsync()
    {
        _host ??= AppHost.Build();
        await Until(() => Get<FfmpegSetupViewModel>().IsReady);
    }

    public async Task InitializeAsync()
    {
        await Media.InitializeAsync();
        foreach (var (name, value) in new[] { ("HOME", Home), ("XDG_DATA_HOME", Path.Combine(Home, ".local/share")), ("XDG_CONFIG_HOME", Path.Combine(Home, ".config")) })
            Environment.SetEnvironmentVariable(name, value);
        Assert.StartsWith(Home, AppPaths.DataDirectory);

        // -displayfd: Xvfb takes a free display and writes its number once it accepts clients.
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", ["-displayfd", "1", "-screen", "0", "1280x800x24", "-nolisten", "tcp"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _xvfb.ErrorDataReceived += (_, _) => { };
        _xvfb.BeginErrorReadLine();
        var display = ":" + (await _xvfb.StandardOutput.ReadLineAsync())!.Trim();
        // Xlib reads DISPLAY from the native environment, ffmpeg's x11grab from the managed one.
        Environment.SetEnvironmentVariable("DISPLAY", display);
        setenv("DISPLAY", display, 1);
    }

    public async Task DisposeAsync()
    {
        if (_host is not null)
        {
            // As the program shuts down: hotkeys released before the host stops, and before the display goes.
            _host.Services.GetRequiredService<IPlatformIntegration>().Hotkeys?.Dispose();
            await _host.StopAsync();
            _host.Dispose();
        }
        _xvfb.Kill();
        await _xvfb.WaitForExitAsync();
        await Media.DisposeAsync();
        Directory.Delete(Home, recursive: true);
    }

    /// <summary>Waits for something the program does in the background, failing after 60 seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var timeout = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(timeout.Elapsed < TimeSpan.FromSeconds(60), "Timed out waiting for the program.");
            await Task.Delay(50);
        }
    }

    /// <summary>The next job the program's media queue finishes.</summary>
    public Task<MediaJob> NextFinishedJob()
    {
        var finished = new TaskCompletionSource<MediaJob>();
        Get<MediaToolkit>().Queue.JobFinished += job => finished.TrySetResult(job);
        return finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

/// <summary>One of the program's services with a single call failing as a full disk would fail it; every other call goes through.</summary>
public class FailingCall : DispatchProxy
{
    private object _inner = null!;
    private string _failing = null!;

    public static T Of<T>(T inner, string failing) where T : class
    {
        var proxy = Create<T, FailingCall>();
        ((FailingCall)(object)proxy)._inner = inner;
        ((FailingCall)(object)proxy)._failing = failing;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        method!.Name == _failing ? throw new IOException("There is not enough space on the disk.") : method.Invoke(_inner, args);
}
