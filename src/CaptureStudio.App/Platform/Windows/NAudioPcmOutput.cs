/*
 * Plays 48 kHz, 16-bit stereo PCM through WASAPI in shared mode: Write queues bytes into a
 * three-second buffer that drops whatever overflows, and the output, bound to that buffer in the
 * constructor, drains it once Start is called.
 */
using CaptureStudio.Media;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CaptureStudio.App.Platform.Windows;

/// <summary>PCM straight into WASAPI — no codec, so this is just play and fill.</summary>
internal sealed class NAudioPcmOutput : IPcmOutput
{
    private readonly BufferedWaveProvider _buffer = new(new WaveFormat(48000, 16, 2))
    {
        BufferDuration = TimeSpan.FromSeconds(3),
        DiscardOnBufferOverflow = true
    };

    /// <summary>
    /// Event-driven output with a 120 ms latency.
    /// </summary>
    private readonly WasapiOut _output = new(AudioClientShareMode.Shared, true, 120);

    public NAudioPcmOutput()
    {
        _output.Init(_buffer);
    }

    public int BufferedBytes => _buffer.BufferedBytes;

    public void Start() => _output.Play();

    public void Write(byte[] buffer, int count) => _buffer.AddSamples(buffer, 0, count);

    public void Dispose()
    {
        _output.Stop();
        _output.Dispose();
    }
}
