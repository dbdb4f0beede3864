/*
 * Tests that drive media jobs through the toolkit's queue. Each builds a plan with
 * ConversionPlanner or EditRenderPlanner and picks a fresh file name with OutputPaths.Unique. It
 * wraps both in a MediaJob, awaits it through MediaFixture.RunAsync, then checks the job's state
 * and result fields and probes the written file. One test builds its own single-slot queue to
 * watch cancellation, and one points a new toolkit at a missing FFmpeg to check how a job fails.
 * The clip, its probed info, the folder and the encoders come from the shared MediaFixture.
 */
using CaptureStudio.Core.Editing;
using CaptureStudio.Imaging;
using CaptureStudio.Media;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.Media;

/// <summary>Conversion, compression and export jobs through the toolkit's queue, as the media pages and the editor queue them.</summary>
[Collection("Media")]
public sealed class MediaJobTests(MediaFixture media)
{
    [Theory]
    [InlineData(OutputFormat.Mp4, "mp4", "h264")]
    [InlineData(OutputFormat.WebM, "webm", "vp9")]
    [InlineData(OutputFormat.Gif, "gif", "gif")]
    [InlineData(OutputFormat.Mp3, "mp3", null)]
    public async Task ConversionRunsThroughTheQueue(OutputFormat format, string container, string? videoCodec)
    {
        var plan = ConversionPlanner.PlanConversion(media.ClipInfo, new ConversionSettings { Format = format }, media.Toolkit.Encoders!);
        // A unique name keeps the theory's cases and other tests in the shared folder from
        // overwriting one another's output.
        var output = OutputPaths.Unique(media.Folder, "clip", "converted", plan.Extension);

        var job = await MediaFixture.RunAsync(media.Toolkit.Queue,
            new MediaJob("clip.mp4", ["-i", media.Clip], plan, output, media.ClipInfo.Duration, "Convert"));

        Assert.Equal(MediaJobState.Completed, job.State);
        // A completed job reports its output path, the file's real size on disk and progress of
        // exactly 1.0.
        Assert.Equal((output, new FileInfo(output).Length, 1.0), (job.ResultPath, job.ResultBytes, job.Progress));
        var result = await media.Toolkit.ProbeAsync(output);
        // Contains rather than Equal, because a probed container name can list several aliases.
        Assert.Contains(container, result.Container);
        // For Mp3 the expected codec is null, since audio-only output has no video stream.
        Assert.Equal(videoCodec, result.VideoCodec);
        // The source clip is 2 s long, and 0.2 s of leeway is allowed.
        Assert.Equal(2.0, result.Duration.TotalSeconds, 0.2);
    }

    [Fact]
    public void WebMWithSoundNeedsAnOpusEncoder()
    {
        // The with expression yields a changed copy and leaves the fixture's encoder set as it was
        // for other tests.
        var noOpus = media.Toolkit.Encoders! with { Opus = null };

        // WebM cannot hold AAC, so FFmpeg's muxer would fail such a plan.
        var refused = Assert.Throws<NotSupportedException>(() =>
            ConversionPlanner.PlanConversion(media.ClipInfo, new ConversionSettings { Format = OutputFormat.WebM }, noOpus));
        Assert.Equal(ConversionPlanner.NoOpusForWebM, refused.Message);
        // Dropping the sound removes the need for Opus, and the plan then carries -an instead of
        // throwing.
        var silent = ConversionPlanner.PlanConversion(media.ClipInfo, new ConversionSettings { Format = OutputFormat.WebM, RemoveAudio = true }, noOpus);
        Assert.Contains("-an", silent.OutputArguments);
    }

    [Fact]
    public async Task CompressionToATargetSizeLandsUnderIt()
    {
        const long target = 120_000;
        var plan = ConversionPlanner.PlanCompression(media.ClipInfo, media.Toolkit.Encoders!, target, CompressionStrength.Medium);
        var output = OutputPaths.Unique(media.Folder, "clip", "compressed", plan.Extension);

        var job = await MediaFixture.RunAsync(media.Toolkit.Queue,
            new MediaJob("clip.mp4", ["-i", media.Clip], plan, output, media.ClipInfo.Duration, "Compress"));

        Assert.Equal(MediaJobState.Completed, job.State);
        // The lower bound of 1 rejects an empty file as well as one over the target.
        Assert.InRange(job.ResultBytes, 1, target);
        // This shows that the source really had to shrink, so a passing size is not just a small
        // input.
        Assert.True(media.ClipInfo.SizeBytes > target, "the source starts above the target");
    }

    [Fact]
    public async Task EditWithACutASpeedChangeAndACaptionExportsToTheEditedLength()
    {
        // 0–0.6 s as recorded, then 1.2–2.0 s at double speed: 0.6 + 0.4 = 1 s.
        var edit = new EditDocument
        {
            Segments =
            [
                new EditSegment { SourceIn = TimeSpan.Zero, SourceOut = TimeSpan.FromSeconds(0.6) },
                new EditSegment { SourceIn = TimeSpan.FromSeconds(1.2), SourceOut = TimeSpan.FromSeconds(2), Speed = 2 },
            ],
        };
        var settings = new ExportSettings { Format = ExportFormat.Mp4, Quality = QualityLevel.Balanced };
        // The caption is drawn at the export's output size, so the PNG matches the frame it is
        // laid over.
        var (width, height) = EditRenderPlanner.OutputSize(media.ClipInfo, settings);
        var caption = media.File("caption.png");
        File.WriteAllBytes(caption, OverlayGraphics.Caption("Hello", CaptionPosition.Bottom, width, height));
        // The overlay shows for the first 0.5 s of the output.
        var extras = new RenderExtras { Overlays = [new OverlayImage(caption, TimeSpan.Zero, TimeSpan.FromSeconds(0.5))] };

        // The planner returns the input arguments along with the plan, and the job takes them in
        // place of the plain -i clip pair used elsewhere.
        var (inputs, plan) = EditRenderPlanner.Plan(media.Clip, media.ClipInfo, edit, settings, media.Toolkit.Encoders!, extras);
        var output = OutputPaths.Unique(media.Folder, "clip", "edited", plan.Extension);
        // The job's duration is the edited length from TotalDuration, not the source's 2 s.
        var job = await MediaFixture.RunAsync(media.Toolkit.Queue,
            new MediaJob("clip", inputs, plan, output, EditRenderPlanner.TotalDuration(edit, extras), Kind: "Export"));

        Assert.Equal(MediaJobState.Completed, job.State);
        var result = await media.Toolkit.ProbeAsync(output);
        Assert.Equal(("h264", "aac"), (result.VideoCodec, result.AudioCodec));
        Assert.Equal(1.0, result.Duration.TotalSeconds, 0.15);
    }

    [Fact]
    public async Task CancellingLeavesNoOutputAndAWaitingJobNeverStarts()
    {
        // A private queue with MaxParallel = 1 lets only one job run, so the second stays Queued.
        var queue = new MediaJobQueue(() => new FfmpegJobRunner(media.Toolkit.Ffmpeg!, NullLogger<FfmpegJobRunner>.Instance)) { MaxParallel = 1 };
        var finished = new List<MediaJob>();
        // JobFinished can fire off the test thread, so the list is locked on every access.
        queue.JobFinished += job => { lock (finished) finished.Add(job); };
        // -re reads the 30-second source in real time, so the job is still running when cancelled.
        MediaJob Slow(string name) => new(name, ["-re", "-f", "lavfi", "-i", "testsrc2=s=160x120:r=25:d=30"],
            new MediaPlan(["-c:v", "mpeg4"], ".mkv", "test", null), media.File(name + ".mkv"), TimeSpan.FromSeconds(30), "Convert");
        var running = Slow("running");
        var waiting = Slow("waiting");

        queue.Enqueue(running);
        queue.Enqueue(waiting);
        // Enqueue starts the first job at once, so it is already Running when the call returns.
        Assert.Equal((MediaJobState.Running, MediaJobState.Queued), (running.State, waiting.State));
        // A queued job that is cancelled finishes at once, without ever starting.
        waiting.Cancel();
        Assert.Equal(MediaJobState.Cancelled, waiting.State);
        while (running.Progress == 0) await Task.Delay(50);
        // Once progress has moved, the output file exists, so the later check proves it was
        // deleted, not merely never made.
        Assert.True(File.Exists(running.OutputPath));
        running.Cancel();
        while (!running.IsFinished) await Task.Delay(50);

        Assert.Equal(MediaJobState.Cancelled, running.State);
        Assert.False(File.Exists(running.OutputPath));
        Assert.False(File.Exists(waiting.OutputPath));
        // The waiting job was cancelled first, so it is reported first, and each job is reported
        // once.
        lock (finished) Assert.Equal([waiting, running], finished);
    }

    [Fact]
    public async Task WithoutFfmpegAJobFailsWithAMessage()
    {
        // A configured path is the only one tried, even with FFmpeg on PATH.
        var toolkit = new MediaToolkit(() => media.File("missing/ffmpeg"), media.File("tools"), NullLoggerFactory.Instance);
        // The configured path does not exist, so the toolkit is not ready.
        Assert.False(await toolkit.EnsureReadyAsync());

        var job = await MediaFixture.RunAsync(toolkit.Queue, new MediaJob("clip.mp4", ["-i", media.Clip],
            new MediaPlan([], ".mp4", "MP4", null), media.File("never.mp4"), media.ClipInfo.Duration, "Convert"));

        // The job still passes through the queue and ends Failed with a readable status instead of
        // throwing.
        Assert.Equal((MediaJobState.Failed, "FFmpeg is not available."), (job.State, job.Status));
        Assert.Null(job.ResultPath);
    }

    [Fact]
    public void UniqueOutputPathSkipsExistingFilesAndNamesAlreadyHandedOut()
    {
        // An empty file already takes the base name.
        File.WriteAllText(media.File("talk-converted.mp4"), "");

        var first = OutputPaths.Unique(media.Folder, "talk", "converted", ".mp4");
        var second = OutputPaths.Unique(media.Folder, "talk", "converted", ".mp4");

        // The first call skips the existing file and gets " 2". The second gets " 3" even though
        // no " 2" file exists yet, because names already handed out are remembered.
        Assert.Equal(media.File("talk-converted 2.mp4"), first);
        Assert.Equal(media.File("talk-converted 3.mp4"), second);
    }
}
