// Stands in for a real camera and microphone (WebcamSource and AudioMixer in 006): one camera and
// one microphone made from FFmpeg's test sources (lavfi testsrc and sine), their live frames for
// the preview and their peaks for the level meter. FFmpeg is the `ffmpeg` on PATH.
using System.Diagnostics;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Platform.X11;

internal static class StandInDevices
{
    public const string CameraId = "lavfi-testsrc", MicrophoneId = "lavfi-sine";
    public const int CameraWidth = 640, CameraHeight = 480;

    /// <summary>The camera as an FFmpeg input: a moving test pattern, read at its own pace.</summary>
    public static readonly string[] CameraInput = ["-re", "-f", "lavfi", "-i", $"testsrc=size={CameraWidth}x{CameraHeight}:rate=30"];

    /// <summary>The microphone as an FFmpeg input: a 440 Hz tone at 48 kHz.</summary>
    public static readonly string[] MicrophoneInput = ["-re", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000"];

    /// <summary>Starts ffmpeg with stdout (and stdin when asked) redirected; stderr is read into <paramref name="onError"/>.</summary>
    public static Process Start(IEnumerable<string> args, bool input = false, Action<string>? onError = null)
    {
        var info = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false,
            RedirectStandardInput = input,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add("-hide_banner");
        info.ArgumentList.Add("-loglevel");
        info.ArgumentList.Add("error");
        if (!input) info.ArgumentList.Add("-nostdin");
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        // Read all along, so a chatty ffmpeg never blocks on a full pipe.
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data)) onError?.Invoke(e.Data);
        };
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Ends a helper process that runs until it is told otherwise.</summary>
    public static void Kill(Process process)
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}

/// <summary>The stand-in camera's frames, BGRA, as the recording's preview polls them.</summary>
internal sealed class StandInCameraFeed : ILiveCameraFeed, IDisposable
{
    private readonly Process _process;
    private CameraFrame? _latest;

    public StandInCameraFeed()
    {
        _process = StandInDevices.Start([.. StandInDevices.CameraInput, "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"]);
        new Thread(Read) { IsBackground = true, Name = "Stand-in camera" }.Start();
    }

    public CameraFrame? Latest => Volatile.Read(ref _latest);

    public void Dispose() => StandInDevices.Kill(_process);

    private void Read()
    {
        var output = _process.StandardOutput.BaseStream;
        for (long sequence = 0; ; sequence++)
        {
            var pixels = new byte[StandInDevices.CameraWidth * StandInDevices.CameraHeight * 4];
            try
            {
                output.ReadExactly(pixels);
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
            {
                return;
            }
            Volatile.Write(ref _latest, new CameraFrame(pixels, StandInDevices.CameraWidth, StandInDevices.CameraHeight, sequence));
        }
    }
}

/// <summary>
/// Peaks of the stand-in microphone, read from ffmpeg's 16-bit samples. There is no system audio,
/// so its peak is always 0; without a microphone no ffmpeg runs.
/// </summary>
internal sealed class StandInMicrophoneMeter : IAudioMeter
{
    private readonly Process? _process;
    private float _peak;

    public StandInMicrophoneMeter(bool microphone)
    {
        if (!microphone) return;
        _process = StandInDevices.Start([.. StandInDevices.MicrophoneInput, "-f", "s16le", "-ac", "1", "pipe:1"]);
        new Thread(Read) { IsBackground = true, Name = "Stand-in microphone" }.Start();
    }

    public float ReadSystemPeak() => 0;

    public float ReadMicrophonePeak() => Interlocked.Exchange(ref _peak, 0);

    public void Dispose()
    {
        if (_process is not null) StandInDevices.Kill(_process);
    }

    private void Read()
    {
        var output = _process!.StandardOutput.BaseStream;
        // A fiftieth of a second of mono samples at a time, so every 60 ms read of the meter finds a peak.
        var buffer = new byte[1920];
        while (true)
        {
            try
            {
                output.ReadExactly(buffer);
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
            {
                return;
            }
            var peak = 0;
            for (var i = 0; i < buffer.Length; i += 2)
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buffer, i)));
            var level = peak / 32768f;
            float seen;
            do seen = Volatile.Read(ref _peak);
            while (level > seen && Interlocked.CompareExchange(ref _peak, level, seen) != seen);
        }
    }
}
