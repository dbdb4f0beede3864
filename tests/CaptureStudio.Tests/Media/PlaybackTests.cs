/*
 * Tests of the editor's playback. PreviewStream plays an edited timeline from a given point, hands
 * out frames by playback time and writes sound to an IPcmOutput. FrameGrabber returns a single PNG
 * still, or null past the end. PcmSink receives the sound and records the bytes written and the
 * Start and Dispose calls.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using CaptureStudio.Core.Editing;
using CaptureStudio.Media;
using Xunit;

namespace CaptureStudio.Tests.Media;

/// <summary>The editor's live playback and paused stills.</summary>
[Collection("Media")]
public sealed class PlaybackTests(MediaFixture media)
{
    [Fact]
    public async Task PreviewStreamPlaysTheEditedTimelineFromTheStartPoint()
    {
        // 1.5 s of output (1 s, then 1 s at double speed); playing from 0.5 s leaves 1 s.
        var edit = new EditDocument
        {
            Segments =
            [
                new EditSegment { SourceIn = TimeSpan.Zero, SourceOut = TimeSpan.FromSeconds(1) },
                new EditSegment { SourceIn = TimeSpan.FromSeconds(1), SourceOut = TimeSpan.FromSeconds(2), Speed = 2 },
            ],
        };
        var sound = new PcmSink();
        // Only a width of 160 is asked for, and the height of 120 follows from the clip's shape.
        var stream = PreviewStream.Start(media.Toolkit.Ffmpeg!, media.Clip, media.ClipInfo, edit, TimeSpan.FromSeconds(0.5), 160, sound);

        Assert.Equal((160, 120), (stream.Width, stream.Height));
        var frames = 0;
        var clock = Stopwatch.StartNew();
        while (!stream.IsFinished && clock.Elapsed < TimeSpan.FromSeconds(30))
        {
            // The frame asked for is the one due at frames/25 s, so the loop is clocked by the
            // frame count rather than wall time.
            if (stream.TakeFrameFor(TimeSpan.FromSeconds(frames / 25.0)) is { } frame)
            {
                // Each frame holds 4 bytes per pixel.
                Assert.Equal(160 * 120 * 4, frame.Length);
                frames++;
            }
            else await Task.Delay(5);
        }
        while (!sound.Started && clock.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(5);
        stream.Dispose();

        Assert.True(stream.IsFinished);
        // The 1 s left at 25 frames a second gives about 25 frames, give or take 2.
        Assert.InRange(frames, 23, 27);
        // About 192,000 bytes of sound are expected for that 1 s, with 10% leeway.
        Assert.InRange(sound.Bytes, 0.9 * 192_000, 1.1 * 192_000);
        // Disposing the stream also disposes its sound output.
        Assert.True(sound.Disposed);
    }

    [Fact]
    public async Task FrameGrabberReturnsAPngNoWiderThanAskedOrNullPastTheEnd()
    {
        var grabber = new FrameGrabber(media.Toolkit.Ffmpeg!);

        var png = await grabber.GrabAsync(media.Clip, TimeSpan.FromSeconds(1), 160, CancellationToken.None);
        // 10 s is past the end of the 2 s clip.
        var none = await grabber.GrabAsync(media.Clip, TimeSpan.FromSeconds(10), 160, CancellationToken.None);

        // These four bytes open every PNG file.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png![..4]);
        // The IHDR chunk holds the width and height at bytes 16 and 20.
        Assert.Equal((160, 120), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        Assert.Null(none);
    }

    /// <summary>Counts what the stream writes; reports nothing buffered, so it never holds the stream back.</summary>
    private sealed class PcmSink : IPcmOutput
    {
        /// <summary>
        /// Bytes is added to with Interlocked because the stream writes from its own thread, and
        /// Started is volatile because the test polls it.
        /// </summary>
        public long Bytes;
        public volatile bool Started;
        public bool Disposed;

        /// <summary>
        /// Reporting zero buffered bytes means the stream is never made to wait for the sink.
        /// </summary>
        public int BufferedBytes => 0;
        public void Start() => Started = true;
        public void Write(byte[] buffer, int count) => Interlocked.Add(ref Bytes, count);
        public void Dispose() => Disposed = true;
    }
}
