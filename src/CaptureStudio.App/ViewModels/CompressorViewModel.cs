/*
 * Shrinks a video either toward a target size in megabytes or by a chosen strength preset, with
 * one flag, UseTargetSize, choosing the mode and UseStrength as its inverse. Changing the target,
 * the mode or the strength asks the base page to refresh its estimates. A target inside the
 * accepted range is also saved to settings as the next default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaptureStudio.Media;

namespace CaptureStudio.App.ViewModels;

/// <summary>A preset compress size.</summary>
public sealed record SizePreset(double Megabytes, string Label);

/// <summary>Shrinks a video toward a target size, or by a chosen strength.</summary>
public sealed partial class CompressorViewModel : MediaPageViewModel
{
    public CompressorViewModel(
        CaptureStudio.Media.MediaToolkit toolkit,
        FfmpegSetupViewModel setup,
        MediaQueueViewModel queue,
        CaptureStudio.Core.Settings.ISettingsStore settings,
        CaptureStudio.App.Services.DialogService dialogs,
        CaptureStudio.Core.Licensing.LicenceService licence)
        : base(toolkit, setup, queue, settings, dialogs, licence)
    {
        // A stored target outside 1–4000 MB is pulled into range, so a saved 0 starts at 1.
        _targetMb = Math.Clamp(settings.Current.Media.CompressTargetMb, 1.0, 4000.0);
        // Strengths is filled by its initializer before this body runs, so index 1 selects Medium
        // as the default.
        _selectedStrength = Strengths[1];
    }

    public IReadOnlyList<SizePreset> SizePresets { get; } =
    [
        new(8, "8 MB"), new(10, "10 MB · email"), new(25, "25 MB"), new(50, "50 MB"), new(100, "100 MB"),
    ];

    public IReadOnlyList<Choice<CompressionStrength>> Strengths { get; } =
    [
        new(CompressionStrength.Light, "Light — about 70 % of the original"),
        new(CompressionStrength.Medium, "Medium — about 45 %"),
        new(CompressionStrength.Strong, "Strong — about 25 %"),
    ];

    [ObservableProperty]
    private double _targetMb;

    [ObservableProperty]
    private Choice<CompressionStrength> _selectedStrength;

    [ObservableProperty]
    private bool _useTargetSize = true;

    /// <summary>Bound to the strength cards.</summary>
    public bool UseStrength
    {
        get => !UseTargetSize;
        set => UseTargetSize = !value;
    }

    protected override string Suffix => "compressed";
    protected override string JobKind => "Compress";
    protected override string PageKey => "compressor";

    protected override MediaPlan Plan(MediaInfo info)
    {
        // Megabytes count as decimal units, so 25 MB becomes 25,000,000 bytes; a null target makes
        // the planner use the strength instead.
        long? target = UseTargetSize ? (long)(TargetMb * 1_000_000) : null;
        // An unknown size of 0 skips this check; a 20,000,000-byte file with a 25 MB target is
        // refused.
        if (target.HasValue && info.SizeBytes > 0 && target.Value >= info.SizeBytes)
            throw new NotSupportedException("Already smaller than the target size.");
        return ConversionPlanner.PlanCompression(info, Toolkit.Encoders, target, SelectedStrength.Value);
    }

    [RelayCommand]
    private void SetTarget(double mb)
    {
        UseTargetSize = true;
        TargetMb = mb;
    }

    partial void OnUseTargetSizeChanged(bool value)
    {
        // UseStrength has no field of its own, so its bindings learn of the change only through
        // this notification.
        OnPropertyChanged(nameof(UseStrength));
        RefreshEstimates();
    }

    partial void OnTargetMbChanged(double value)
    {
        // Only values from 1 to 4000 are stored, and the save starts without being awaited;
        // estimates refresh for any value.
        if (value is >= 1 and <= 4000)
        {
            // Remember what the user picked — this becomes the default target.
            Settings.Current.Media.CompressTargetMb = value;
            _ = Settings.SaveAsync();
        }
        RefreshEstimates();
    }

    partial void OnSelectedStrengthChanged(Choice<CompressionStrength> value) => RefreshEstimates();
}
