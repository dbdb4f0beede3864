/*
 * Holds the fixed list of bundled presets and two lookups over it: Find picks a preset by name
 * ignoring case, and Matching returns the first preset that Matches reports agreement with, or
 * null when none does. Since no preset is named "Custom", Find returns null for it.
 */
using CaptureStudio.Core.Capture;

namespace CaptureStudio.Core.Settings;

/// <summary>
/// The bundled presets, ordered the way the picker lists them: most wanted intent first,
/// the minimal option last.
/// </summary>
public static class RecordingPresets
{
    /// <summary>
    /// No two entries share all seven compared fields, so Matching finds at most one preset. For
    /// example, settings at 30 fps, Low quality, cursor on, no halo, no clicks, no system audio and
    /// a null MicrophoneId match only "Quick share". Raising that to 60 fps matches nothing, and
    /// Matching returns null.
    /// </summary>
    public static IReadOnlyList<RecordingPreset> All { get; } =
    [
        new RecordingPreset(
            Name: "Tutorial",
            Description: "30 fps, pointer halo and clicks, microphone",
            FrameRate: 30, Quality: VideoQuality.Standard,
            CaptureCursor: true, HighlightPointer: true, ShowClicks: true,
            SystemAudio: false, Microphone: true),
        new RecordingPreset(
            Name: "Presentation",
            Description: "30 fps, high quality, system audio and microphone",
            FrameRate: 30, Quality: VideoQuality.High,
            CaptureCursor: true, HighlightPointer: false, ShowClicks: false,
            SystemAudio: true, Microphone: true),
        new RecordingPreset(
            Name: "Gameplay",
            Description: "60 fps, high quality, system audio, no pointer",
            FrameRate: 60, Quality: VideoQuality.High,
            CaptureCursor: false, HighlightPointer: false, ShowClicks: false,
            SystemAudio: true, Microphone: false),
        new RecordingPreset(
            Name: "Meeting",
            Description: "24 fps, compact files, system audio and microphone",
            FrameRate: 24, Quality: VideoQuality.Low,
            CaptureCursor: true, HighlightPointer: false, ShowClicks: false,
            SystemAudio: true, Microphone: true),
        new RecordingPreset(
            Name: "Quick share",
            Description: "30 fps, compact files, silent",
            FrameRate: 30, Quality: VideoQuality.Low,
            CaptureCursor: true, HighlightPointer: false, ShowClicks: false,
            SystemAudio: false, Microphone: false),
    ];

    /// <summary>Preset by name, ignoring case; null for <see cref="RecordingPreset.Custom"/> and unknowns.</summary>
    public static RecordingPreset? Find(string name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The preset whose fields <paramref name="settings"/> currently agrees with.</summary>
    public static RecordingPreset? Matching(RecordingSettings settings) =>
        All.FirstOrDefault(p => p.Matches(settings));
}
