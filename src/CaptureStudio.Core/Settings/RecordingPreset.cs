using CaptureStudio.Core.Capture;

namespace CaptureStudio.Core.Settings;

/// <summary>
/// A named bundle of the user-facing <see cref="RecordingSettings"/>: the handful of
/// choices people actually make. Applying one then lets them adjust any single field
/// freely, which the state panel records as "Custom".
/// </summary>
public sealed record RecordingPreset(
    string Name,
    string Description,
    int FrameRate,
    VideoQuality Quality,
    bool CaptureCursor,
    bool HighlightPointer,
    bool ShowClicks,
    bool SystemAudio,
    bool Microphone)
{
    /// <summary>What the preset name reads as once the user has adjusted a setting.</summary>
    public const string Custom = "Custom";

    /// <summary>Writes the preset's choices into <paramref name="settings"/>.</summary>
    public void ApplyTo(RecordingSettings settings)
    {
        settings.FrameRate = FrameRate;
        settings.Quality = Quality;
        settings.CaptureCursor = CaptureCursor;
        settings.HighlightPointer = HighlightPointer;
        settings.ShowClicks = ShowClicks;
        settings.RecordSystemAudio = SystemAudio;
        // Microphone on keeps any device the user already chose and only falls back to "default"
        // when none is set; off clears it, so Matches reads microphone use purely from
        // MicrophoneId being non-null.
        settings.MicrophoneId = Microphone ? settings.MicrophoneId ?? "default" : null;
        // Set last so the stored name describes exactly the fields just written; a later edit to
        // any one field is what turns it into Custom.
        settings.Preset = Name;
    }

    /// <summary>True when <paramref name="settings"/> agrees with this preset on every field it owns.</summary>
    public bool Matches(RecordingSettings settings) =>
        settings.FrameRate == FrameRate &&
        settings.Quality == Quality &&
        settings.CaptureCursor == CaptureCursor &&
        settings.HighlightPointer == HighlightPointer &&
        settings.ShowClicks == ShowClicks &&
        settings.RecordSystemAudio == SystemAudio &&
        settings.MicrophoneId is not null == Microphone;
}
