/*
 * Holds the converter page's choices and turns them into conversion plans. The selected format,
 * quality, resolution and frame rate come from fixed choice lists. Plan packs them into
 * ConversionSettings for ConversionPlanner, together with the toolkit's encoders. The constructor
 * restores format, quality and maximum height from saved media settings. Every selection change
 * re-runs the base class's estimate for each listed file. Format, quality and resolution changes
 * are also written to settings and saved without awaiting, and a format change refreshes
 * IsVideoFormat and the encoder warning.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Core.Settings;
using CaptureStudio.Media;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// Converter page: pick files and a target format, a quality, and optionally a smaller
/// resolution / frame rate or no audio.
/// </summary>
public sealed partial class ConverterViewModel : MediaPageViewModel
{
    public IReadOnlyList<Choice<OutputFormat>> Formats { get; } =
    [
        new(OutputFormat.Mp4, "MP4 (H.264) — plays everywhere"),
        new(OutputFormat.Mp4Hevc, "MP4 (HEVC / H.265) — smaller, newer devices"),
        new(OutputFormat.WebM, "WebM (VP9) — for the web"),
        new(OutputFormat.Mov, "MOV (H.264) — Apple editing apps"),
        new(OutputFormat.Mkv, "MKV (H.264)"),
        new(OutputFormat.Gif, "Animated GIF"),
        new(OutputFormat.Mp3, "MP3 audio only"),
        new(OutputFormat.M4a, "M4A (AAC) audio only"),
        new(OutputFormat.Wav, "WAV audio only (uncompressed)"),
    ];

    public IReadOnlyList<Choice<QualityLevel>> Qualities { get; } =
    [
        new(QualityLevel.High, "High"),
        new(QualityLevel.Balanced, "Balanced"),
        new(QualityLevel.Small, "Smaller file"),
    ];

    /// <summary>
    /// A value of 0 ("Keep original") is passed to the planner as MaxHeight unchanged, as are the
    /// pixel heights.
    /// </summary>
    public IReadOnlyList<Choice<int>> Resolutions { get; } =
    [
        new(0, "Keep original"), new(2160, "4K (2160p)"), new(1440, "1440p"),
        new(1080, "1080p"), new(720, "720p"), new(480, "480p"), new(360, "360p"),
    ];

    /// <summary>
    /// As with resolutions, 0 means keep the source frame rate and is passed straight through as
    /// MaxFrameRate.
    /// </summary>
    public IReadOnlyList<Choice<int>> FrameRates { get; } =
    [
        new(0, "Keep original"), new(60, "60 fps"), new(30, "30 fps"), new(24, "24 fps"), new(15, "15 fps"),
    ];

    [ObservableProperty] private Choice<OutputFormat> _selectedFormat;
    [ObservableProperty] private Choice<QualityLevel> _selectedQuality;
    [ObservableProperty] private Choice<int> _selectedResolution;
    [ObservableProperty] private Choice<int> _selectedFrameRate;
    [ObservableProperty] private bool _removeAudio;
    [ObservableProperty] private string? _formatWarning;

    public ConverterViewModel(MediaToolkit toolkit, FfmpegSetupViewModel setup, MediaQueueViewModel queue,
        ISettingsStore settings, DialogService dialogs, LicenceService licence)
        : base(toolkit, setup, queue, settings, dialogs, licence)
    {
        var media = settings.Current.Media;
        // Saved format and quality are matched by enum name text, so a missing or unknown stored
        // value falls back to MP4 (H.264) here and to Balanced on the next line.
        _selectedFormat = Formats.FirstOrDefault(f => f.Value.ToString() == media.ConvertFormat) ?? Formats[0];
        _selectedQuality = Qualities.FirstOrDefault(q => q.Value.ToString() == media.ConvertQuality) ?? Qualities[1];
        _selectedResolution = Resolutions.FirstOrDefault(r => r.Value == media.ConvertMaxHeight) ?? Resolutions[0];
        // Frame rate is not read from settings, so each new instance starts at "Keep original".
        _selectedFrameRate = FrameRates[0];
    }

    public bool IsVideoFormat => !ConversionPlanner.IsAudioOnly(SelectedFormat.Value);

    protected override string Suffix => "converted";
    protected override string JobKind => "Convert";
    protected override string PageKey => "converter";

    protected override MediaPlan Plan(MediaInfo info) => ConversionPlanner.PlanConversion(info, new ConversionSettings
    {
        Format = SelectedFormat.Value,
        Quality = SelectedQuality.Value,
        MaxHeight = SelectedResolution.Value,
        MaxFrameRate = SelectedFrameRate.Value,
        RemoveAudio = RemoveAudio,
    }, Toolkit.Encoders);

    protected override void OnReady() => UpdateWarning();

    private void UpdateWarning()
    {
        var encoders = Toolkit.Encoders;
        // While the encoder list is still null, no warning is shown rather than one based on
        // unknown encoders.
        FormatWarning = encoders is null ? null : ConversionPlanner.Unavailable(SelectedFormat.Value, encoders, null);
    }

    /// <summary>
    /// IsVideoFormat depends on the format, so its change is raised by hand before the warning and
    /// estimates are recomputed.
    /// </summary>
    partial void OnSelectedFormatChanged(Choice<OutputFormat> value)
    {
        Settings.Current.Media.ConvertFormat = value.Value.ToString();
        _ = Settings.SaveAsync();
        OnPropertyChanged(nameof(IsVideoFormat));
        UpdateWarning();
        RefreshEstimates();
    }

    partial void OnSelectedQualityChanged(Choice<QualityLevel> value) { Settings.Current.Media.ConvertQuality = value.Value.ToString(); _ = Settings.SaveAsync(); RefreshEstimates(); }

    partial void OnSelectedResolutionChanged(Choice<int> value) { Settings.Current.Media.ConvertMaxHeight = value.Value; _ = Settings.SaveAsync(); RefreshEstimates(); }

    /// <summary>
    /// Frame rate and audio removal only affect estimates; unlike the choices above they are not
    /// saved to settings.
    /// </summary>
    partial void OnSelectedFrameRateChanged(Choice<int> value) => RefreshEstimates();

    partial void OnRemoveAudioChanged(bool value) => RefreshEstimates();
}
