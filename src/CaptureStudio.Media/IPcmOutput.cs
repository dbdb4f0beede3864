namespace CaptureStudio.Media;

/// <summary>
/// Where the preview's sound goes: 48 kHz, 16-bit, stereo PCM. The platform supplies it, so the
/// media side needs no audio API of its own.
/// </summary>
public interface IPcmOutput : IDisposable
{
    /// <summary>Bytes written but not yet played; the writer waits while this is high.</summary>
    int BufferedBytes { get; }

    /// <summary>Starts playback once the first samples are buffered.</summary>
    void Start();

    void Write(byte[] buffer, int count);
}
