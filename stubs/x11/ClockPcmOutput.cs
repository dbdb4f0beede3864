// Stands in for the Windows preview audio output (NAudioPcmOutput over WASAPI): a silent sink that
// takes 48 kHz 16-bit stereo PCM and lets it drain by the clock, so the preview's writer is paced
// as it would be by a sound card.
using System.Diagnostics;
using CaptureStudio.Media;

namespace CaptureStudio.App.Platform.X11;

internal sealed class ClockPcmOutput : IPcmOutput
{
    private const int BytesPerSecond = 48000 * 2 * 2;

    /// <summary>As the WASAPI output's buffer: 3 seconds, and what does not fit is dropped.</summary>
    private const double Capacity = 3.0 * BytesPerSecond;

    private readonly Stopwatch _clock = new();
    private TimeSpan _drainedTo;
    private double _buffered;

    public int BufferedBytes
    {
        get
        {
            lock (_clock) return (int)Drain();
        }
    }

    public void Start()
    {
        lock (_clock) _clock.Start();
    }

    public void Write(byte[] buffer, int count)
    {
        lock (_clock) _buffered = Math.Min(Drain() + count, Capacity);
    }

    public void Dispose()
    {
        lock (_clock) _clock.Stop();
    }

    /// <summary>Plays out what the time since the last look allows; nothing before Start.</summary>
    private double Drain()
    {
        var now = _clock.Elapsed;
        _buffered = Math.Max(0, _buffered - (now - _drainedTo).TotalSeconds * BytesPerSecond);
        _drainedTo = now;
        return _buffered;
    }
}
