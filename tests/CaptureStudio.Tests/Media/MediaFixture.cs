using System.Diagnostics;
using CaptureStudio.Media;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.Media;

[CollectionDefinition("Media")]
public sealed class MediaCollection : ICollectionFixture<MediaFixture>;

/// <summary>
/// FFmpeg found as the program finds it (the repository's stubs/ffmpeg first on PATH, so no caller
/// has to set PATH), one toolkit for all media tests, and a 2-second 320×240 clip with sound made
/// from ffmpeg's test sources.
/// </summary>
public sealed class MediaFixture : IAsyncLifetime
{
    static MediaFixture()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!System.IO.File.Exists(Path.Combine(root.FullName, "CaptureStudio.sln"))) root = root.Parent!;
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(root.FullName, "stubs", "ffmpeg") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("capturestudio-media-").FullName;
    public MediaToolkit Toolkit { get; private set; } = null!;
    public string Clip { get; private set; } = null!;
    public MediaInfo ClipInfo { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Toolkit = new MediaToolkit(() => null!, Path.Combine(Folder, "tools"), NullLoggerFactory.Instance);
        Assert.True(await Toolkit.EnsureReadyAsync());
        Clip = Path.Combine(Folder, "clip.mp4");
        Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=320x240:r=25:d=2", "-f", "lavfi", "-i", "sine=f=440:d=2",
            "-c:v", "libx264", "-crf", "12", "-pix_fmt", "yuv420p", "-c:a", "aac", Clip);
        ClipInfo = await Toolkit.ProbeAsync(Clip);
    }

    public Task DisposeAsync()
    {
        Directory.Delete(Folder, recursive: true);
        return Task.CompletedTask;
    }

    public string File(string name) => Path.Combine(Folder, name);

    /// <summary>Runs the located ffmpeg to make test material.</summary>
    public void Ffmpeg(params string[] arguments)
    {
        using var process = Process.Start(Toolkit.Ffmpeg!.FfmpegPath, ["-hide_banner", "-v", "error", "-y", .. arguments]);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>Queues the job and waits for the queue to report it finished.</summary>
    public static async Task<MediaJob> RunAsync(MediaJobQueue queue, MediaJob job)
    {
        var finished = new TaskCompletionSource();
        queue.JobFinished += j => { if (j == job) finished.TrySetResult(); };
        queue.Enqueue(job);
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return job;
    }
}
