using CaptureStudio.Core.Capture;

namespace CaptureStudio.Capture.Mac;

/// <summary>
/// Microphones and cameras as the capture helper sees them (<see cref="MacHelper.Devices"/>).
/// Without the helper there are none, and the webcam overlay and system audio are off.
/// </summary>
public sealed class MacMediaDeviceService : IMediaDeviceService
{
    // Whether system audio can be recorded does not change while the app runs, so the helper is
    // asked once; the device lists are asked again on every refresh.
    private readonly Lazy<bool> _systemAudio = new(() => MacHelper.Devices()?.SystemAudio ?? false);

    public bool SupportsSystemAudio => _systemAudio.Value;

    /// <summary>The helper composites the webcam, so the overlay is there exactly when it is.</summary>
    public bool SupportsWebcamOverlay => MacHelper.IsAvailable;

    /// <summary>The helper reports no input levels.</summary>
    public bool SupportsLevelMeters => false;

    public IReadOnlyList<AudioDevice> GetMicrophones() => MacHelper.Devices()?.Microphones ?? [];

    public Task<IReadOnlyList<VideoDevice>> GetCamerasAsync() =>
        Task.Run(() => MacHelper.Devices()?.Cameras ?? []);

    public IAudioMeter StartMeter(bool systemAudio, string? microphoneId) =>
        throw new PlatformNotSupportedException("Level meters are not available on macOS.");
}
