using CaptureStudio.Capture.Windows.Audio;
using CaptureStudio.Core.Capture;
using NAudio.CoreAudioApi;
using Windows.Devices.Enumeration;

namespace CaptureStudio.Capture.Windows;

/// <summary>
/// Microphones through WASAPI, cameras through WinRT device enumeration, and level meters from
/// the same <see cref="AudioMixer"/> a recording uses, so the meter shows what will be recorded.
/// </summary>
public sealed class WindowsMediaDeviceService : IMediaDeviceService
{
    /// <summary>WASAPI loopback records what the speakers play.</summary>
    public bool SupportsSystemAudio => true;

    /// <summary>The recorder composites a MediaCapture camera into the frame.</summary>
    public bool SupportsWebcamOverlay => true;

    public bool SupportsLevelMeters => true;

    /// <summary>The default entry first (its id follows the system's choice), then each active input.</summary>
    public IReadOnlyList<AudioDevice> GetMicrophones()
    {
        var microphones = new List<AudioDevice> { new(AudioDevice.DefaultId, "Default microphone") };
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            using (device)
                microphones.Add(new AudioDevice(device.ID, device.FriendlyName));
        }
        return microphones;
    }

    /// <summary>The ids are the ones WebcamSource opens through MediaCapture.</summary>
    public async Task<IReadOnlyList<VideoDevice>> GetCamerasAsync()
    {
        var cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        return cameras.Select(c => new VideoDevice(c.Id, c.Name)).ToList();
    }

    public IAudioMeter StartMeter(bool systemAudio, string? microphoneId)
    {
        var mixer = new AudioMixer(systemAudio, microphoneId);
        mixer.Start();
        return mixer;
    }
}
