// Stands in for the Windows media device service (WindowsMediaDeviceService, 006): the stand-in
// camera and microphone from FFmpeg test sources (StandInDevices), and a level meter on the
// microphone. There is no system audio.
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Platform.X11;

public sealed class X11MediaDeviceService : IMediaDeviceService
{
    public bool SupportsSystemAudio => false;

    /// <summary>The recorder overlays the stand-in camera.</summary>
    public bool SupportsWebcamOverlay => true;

    public bool SupportsLevelMeters => true;

    public IReadOnlyList<AudioDevice> GetMicrophones() =>
        [new(StandInDevices.MicrophoneId, "Stand-in microphone (440 Hz tone)")];

    public Task<IReadOnlyList<VideoDevice>> GetCamerasAsync() =>
        Task.FromResult<IReadOnlyList<VideoDevice>>([new(StandInDevices.CameraId, "Stand-in camera (test pattern)")]);

    /// <summary>Any chosen microphone is the stand-in one.</summary>
    public IAudioMeter StartMeter(bool systemAudio, string? microphoneId) => new StandInMicrophoneMeter(microphoneId is not null);
}
