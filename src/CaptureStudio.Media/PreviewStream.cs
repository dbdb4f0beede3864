using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Channels;
using CaptureStudio.Core.Editing;

namespace CaptureStudio.Media;

/// <summary>
/// The editor's live playback: FFmpeg decodes the edit's timeline (cuts and speed, nothing drawn on
/// it; the view lays zoom, captions and annotations over the picture itself) into BGRA frames that
/// are handed out by the player's clock, and its sound into an <see cref="IPcmOutput"/>.
/// </summary>
public sealed class PreviewStream : IDisposable
{
    // A few frames of look-ahead absorb decoder hiccups; each 1280×720 frame is 3.7 MB.
    private const int FramesAhead = 6;
    private const int PcmBytesPerSecond = 48000 * 2 * 2;

    private readonly Channel<(TimeSpan Time, byte[] Pixels)> _frames =
        Channel.CreateBounded<(TimeSpan Time, byte[] Pixels)>(FramesAhead);
    private readonly CancellationTokenSource _stop = new();
    private readonly Process _video;
    private readonly Process? _sound;
    private readonly IPcmOutput? _audio;
    private readonly Task? _soundPump;

    private PreviewStream(Process video, Process? sound, IPcmOutput? audio, int width, int height, double frameRate)
    {
        _video = video;
        _sound = sound;
        _audio = audio;
        Width = width;
        Height = height;
        // On the thread pool, so no pipe is read on the caller's (UI) thread.
        _ = Task.Run(() => PumpFramesAsync(frameRate));
        if (sound is not null) _soundPump = Task.Run(() => PumpSoundAsync(sound, audio!));
    }

    /// <summary>Frame width: within the requested maximum, the source's aspect ratio, even.</summary>
    public int Width { get; }

    public int Height { get; }

    /// <summary>The decoder has ended and every frame has been taken.</summary>
    public bool IsFinished => _frames.Reader.Completion.IsCompleted;

    /// <summary>Starts decoding <paramref name="edit"/> from <paramref name="outputStart"/> on the timeline.</summary>
    /// <param name="audio">Where the sound goes, or null for none; the stream disposes it.</param>
    public static PreviewStream Start(FfmpegInfo ffmpeg, string sourcePath, MediaInfo info, EditDocument edit,
        TimeSpan outputStart, int maxWidth, IPcmOutput? audio)
    {
        // The parts of each segment that lie after outputStart, as source ranges.
        var pieces = new List<(TimeSpan In, TimeSpan Out, double Speed)>();
        var position = TimeSpan.Zero;
        foreach (var segment in edit.Segments)
        {
            var end = position + segment.OutputDuration;
            if (end > outputStart)
            {
                var skipped = outputStart > position
                    ? TimeSpan.FromTicks((long)((outputStart - position).Ticks * segment.Speed))
                    : TimeSpan.Zero;
                pieces.Add((segment.SourceIn + skipped, segment.SourceOut, segment.Speed));
            }
            position = end;
        }
        if (pieces.Count == 0)
            throw new InvalidOperationException("Nothing is left to play from this point.");

        int width = Math.Min(maxWidth, info.Width);
        width -= width % 2;
        int height = (int)Math.Round((double)info.Height * width / info.Width / 2) * 2;
        // The export's frame rate rules, so playback moves as the export will.
        double frameRate = EditRenderPlanner.OutputFrameRate(info, new ExportSettings());

        // Each piece is its own seeked input, so playing from late in a long recording starts at
        // once instead of decoding everything before it.
        var inputs = new List<string>();
        foreach (var (sourceIn, sourceOut, _) in pieces)
            inputs.AddRange(["-ss", F(sourceIn.TotalSeconds), "-t", F((sourceOut - sourceIn).TotalSeconds), "-i", sourcePath]);

        var videoGraph = new StringBuilder();
        for (int i = 0; i < pieces.Count; i++)
            videoGraph.Append($"[{i}:v]setpts=(PTS-STARTPTS)/{F(pieces[i].Speed)}[v{i}];");
        for (int i = 0; i < pieces.Count; i++)
            videoGraph.Append($"[v{i}]");
        videoGraph.Append($"concat=n={pieces.Count}:v=1:a=0,fps={F(frameRate)},scale={width}:{height}[out]");
        var video = Run(ffmpeg, [.. inputs, "-filter_complex", videoGraph.ToString(), "-map", "[out]",
            "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"]);

        Process? sound = null;
        if (audio is not null && info.HasAudio && !edit.Muted)
        {
            var audioGraph = new StringBuilder();
            for (int i = 0; i < pieces.Count; i++)
            {
                audioGraph.Append($"[{i}:a]asetpts=PTS-STARTPTS");
                foreach (double tempo in EditRenderPlanner.AtempoChain(pieces[i].Speed))
                    audioGraph.Append($",atempo={F(tempo)}");
                audioGraph.Append($",aformat=sample_rates=48000:channel_layouts=stereo[a{i}];");
            }
            for (int i = 0; i < pieces.Count; i++)
                audioGraph.Append($"[a{i}]");
            audioGraph.Append($"concat=n={pieces.Count}:v=0:a=1,volume={F(edit.Volume)}[out]");
            sound = Run(ffmpeg, [.. inputs, "-filter_complex", audioGraph.ToString(), "-map", "[out]",
                "-f", "s16le", "-ar", "48000", "-ac", "2", "pipe:1"]);
        }

        return new PreviewStream(video, sound, audio, width, height, frameRate);
    }

    /// <summary>
    /// The newest decoded frame due by <paramref name="elapsed"/> (time since the start point),
    /// dropping the older ones a slow tick skipped; null when none is due yet.
    /// </summary>
    public byte[]? TakeFrameFor(TimeSpan elapsed)
    {
        byte[]? newest = null;
        while (_frames.Reader.TryPeek(out var next) && next.Time <= elapsed && _frames.Reader.TryRead(out next))
            newest = next.Pixels;
        return newest;
    }

    public void Dispose()
    {
        _stop.Cancel();
        Kill(_video);
        if (_sound is not null) Kill(_sound);
        // The output goes only once its pump has stopped writing to it; a pump that failed has
        // stopped too, so WaitAny (which does not rethrow) is enough.
        if (_soundPump is not null) Task.WaitAny([_soundPump], TimeSpan.FromSeconds(1));
        _audio?.Dispose();
    }

    private async Task PumpFramesAsync(double frameRate)
    {
        try
        {
            var stream = _video.StandardOutput.BaseStream;
            for (long index = 0; ; index++)
            {
                var pixels = new byte[Width * Height * 4];
                if (await stream.ReadAtLeastAsync(pixels, pixels.Length, throwOnEndOfStream: false, _stop.Token) < pixels.Length)
                    break;
                await _frames.Writer.WriteAsync((TimeSpan.FromSeconds(index / frameRate), pixels), _stop.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _frames.Writer.TryComplete();
            _video.Dispose();
        }
    }

    private async Task PumpSoundAsync(Process sound, IPcmOutput audio)
    {
        try
        {
            var stream = sound.StandardOutput.BaseStream;
            var buffer = new byte[PcmBytesPerSecond / 10];
            var started = false;
            int read;
            while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
            {
                audio.Write(buffer, read);
                // Start once a quarter second is buffered, then stay about a second ahead: the
                // output drops what overflows its buffer. What is still buffered when FFmpeg ends
                // plays out while the last frames show.
                if (!started && audio.BufferedBytes >= PcmBytesPerSecond / 4)
                {
                    audio.Start();
                    started = true;
                }
                while (audio.BufferedBytes > PcmBytesPerSecond)
                    await Task.Delay(20, _stop.Token);
            }
            // A clip shorter than the priming amount still plays.
            if (!started) audio.Start();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            sound.Dispose();
        }
    }

    private static Process Run(FfmpegInfo ffmpeg, IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo(ffmpeg.FfmpegPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var argument in (string[])["-hide_banner", "-nostdin", "-v", "error", .. arguments])
            start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new InvalidOperationException("Could not start " + ffmpeg.FfmpegPath + ".");
    }

    private static void Kill(Process process)
    {
        // Already exited, or already disposed by its pump.
        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
    }

    private static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
