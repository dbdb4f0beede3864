/*
 * View model for the FFmpeg setup page, which uses MediaToolkit to find, download, point to or
 * remove FFmpeg and turns the toolkit's state into bindable flags and text. Checking, downloading
 * and removing all end in Update. Update reads IsReady, IsAppInstalled, Ffmpeg and Encoders from
 * the toolkit, rebuilds Summary and Details, and raises ReadyChanged. Toolkit Changed events reach
 * Update through the UI dispatcher. One CancellationTokenSource field links the Download command
 * with CancelDownload while an install is in progress.
 */
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Settings;
using CaptureStudio.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// The conversion tools page: shows where FFmpeg was found and, on Windows, offers to download it.
/// </summary>
public sealed partial class FfmpegSetupViewModel : ObservableObject
{
    private readonly MediaToolkit _toolkit;
    private readonly ISettingsStore _settings;
    private readonly DialogService _dialogs;
    private readonly IPlatformIntegration _platform;
    /// <summary>
    /// Non-null only while a confirmed Download is running; CancelDownload cancels through it, and
    /// Download's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _install;

    /// <summary>Raised when the toolkit availability changes.</summary>
    public event Action? ReadyChanged;

    /// <inheritdoc/>
    public FfmpegSetupViewModel(MediaToolkit toolkit, ISettingsStore settings, DialogService dialogs, IPlatformIntegration platform)
    {
        _toolkit = toolkit;
        _settings = settings;
        _dialogs = dialogs;
        _platform = platform;
        // Posting to the UI dispatcher means Update, which sets bound properties, runs on the UI
        // thread whichever thread raises Changed.
        toolkit.Changed += () => Dispatcher.UIThread.Post(Update);
        // Not awaited, so the constructor returns at once; IsChecking starts true, so the page
        // shows the checking state until Update clears it.
        _ = CheckAsync();
    }

    /// <summary>Whether this platform can be set up automatically.</summary>
    public bool CanAutoInstall => FfmpegInstaller.IsSupported;

    /// <summary>Whether this platform is macOS.</summary>
    public bool IsMac => _platform.IsMac;

    /// <summary>The text shown above the install controls.</summary>
    public string MissingText => !CanAutoInstall
        ? "Converting and compressing use FFmpeg, a free program that runs on this computer. Install it with Homebrew (brew install ffmpeg) and press Check again, or choose the ffmpeg file."
        : "Converting and compressing use FFmpeg, a free program that runs on this computer. CaptureStudio can download the LGPL build for you (about 80 MB from the FFmpeg-Builds project on GitHub), or you can choose an ffmpeg.exe you already have.";

    /// <summary>Checks for FFmpeg in the background.</summary>
    public async Task CheckAsync(bool refresh = false)
    {
        IsChecking = true;
        Summary = "Looking for FFmpeg…";

        try
        {
            // Recheck, Locate and UseAutomatic pass refresh as true; only this constructor's
            // startup check passes false.
            await _toolkit.EnsureReadyAsync(refresh, CancellationToken.None);
            // Found, FFmpeg leaves no earlier failure on screen.
            if (_toolkit.IsReady)
            {
                Error = null;
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        // Runs after success and failure alike, clearing IsChecking and rebuilding the text from
        // whatever the toolkit now holds.
        Update();
    }

    [RelayCommand]
    private Task Recheck() => CheckAsync(true);

    [RelayCommand]
    private async Task Download()
    {
        // Refuses a second start while one runs, which would otherwise replace _install and leave
        // the first download without a way to cancel.
        if (!CanAutoInstall || IsInstalling)
        {
            return;
        }

        bool confirmed = await _dialogs.ConfirmAsync("Download FFmpeg?",
            "CaptureStudio will download the LGPL build of FFmpeg (about 80 MB) from github.com/FFmpeg-Builds, "
            + "check it against the published SHA-256 checksum, and keep it in this app's data folder. "
            + "Nothing about you or your files is sent. FFmpeg is free software by the FFmpeg developers under "
            + "the GNU LGPL; its licence is saved with it.",
            "Download", destructive: false);
        if (!confirmed)
        {
            return;
        }

        // Created only after confirmation, so CancelDownload does nothing while the dialog is
        // open.
        _install = new CancellationTokenSource();
        IsInstalling = true;
        Error = null;

        IProgress<DownloadProgress> progress = new Progress<DownloadProgress>(p =>
        {
            // Progress<T> runs this on the context that was current when Download started. For
            // example, 40 MB received of 80 MB gives InstallProgress 50; a null or zero total
            // shows only the stage text, with InstallProgressKnown false and progress 0.
            InstallStatus = p.TotalBytes is > 0
                ? $"{p.Stage} {FileSystemHelper.FormatBytes(p.BytesReceived)} of {FileSystemHelper.FormatBytes(p.TotalBytes.Value)}"
                : p.Stage;
            InstallProgressKnown = p.TotalBytes is > 0;
            InstallProgress = p.TotalBytes is > 0 ? p.BytesReceived * 100.0 / p.TotalBytes.Value : 0;
        });

        try
        {
            await _toolkit.InstallAsync(progress, _install.Token);
        }
        catch (OperationCanceledException)
        {
            // Caught before the general handler, so a user cancel shows this short message rather
            // than the install failure text.
            Error = "Download cancelled.";
        }
        catch (Exception ex)
        {
            Error = "FFmpeg could not be installed: " + ex.Message;
        }
        finally
        {
            // Cleared before Update, because Update computes IsMissing from IsInstalling and would
            // otherwise keep the missing panel hidden.
            IsInstalling = false;
            _install.Dispose();
            _install = null;
            Update();
        }
    }

    [RelayCommand]
    private void CancelDownload() => _install?.Cancel();

    [RelayCommand]
    private async Task Locate()
    {
        string? path = await _dialogs.PickFileAsync("Choose the ffmpeg program",
            "FFmpeg", OperatingSystem.IsWindows() ? ["ffmpeg.exe"] : ["ffmpeg", "*"]);
        if (path is null)
        {
            return;
        }

        // ffprobe has to be next to it.
        string? folder = Path.GetDirectoryName(path);
        // The chosen path is saved only when the probe executable sits in the same folder;
        // otherwise the setting is left unchanged.
        if (!File.Exists(Path.Combine(folder!, FfmpegLocator.ProbeExecutableName)))
        {
            await _dialogs.ShowMessageAsync("ffprobe not found",
                $"{FfmpegLocator.ProbeExecutableName} must be in the same folder as ffmpeg.");
            return;
        }

        // The path is stored and saved before the refreshed check, and stays saved even if that
        // check fails; only Error reports the failure.
        _settings.Current.Media.FfmpegPath = path;
        await _settings.SaveAsync(CancellationToken.None);
        await CheckAsync(refresh: true);

        if (!IsReady)
        {
            // Replaces any message CheckAsync set, so the user sees why the chosen file was not
            // accepted.
            Error = "That file did not run as FFmpeg.";
        }
    }

    [RelayCommand]
    private async Task UseAutomatic()
    {
        // Clearing the stored path and rechecking drops the manual choice.
        _settings.Current.Media.FfmpegPath = null;
        await _settings.SaveAsync(CancellationToken.None);
        await CheckAsync(refresh: true);
    }

    [RelayCommand]
    private async Task Remove()
    {
        if (!await _dialogs.ConfirmAsync("Remove FFmpeg?",
                "The copy of FFmpeg that CaptureStudio downloaded will be deleted. You can download it again at any time.",
                "Remove", destructive: true))
        {
            return;
        }

        try
        {
            await _toolkit.UninstallAsync();
            // Uninstalling searches again; a copy found elsewhere leaves no earlier failure on screen.
            if (_toolkit.IsReady)
            {
                Error = null;
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        Update();
    }

    [RelayCommand]
    private void OpenLicence()
    {
        FfmpegInfo? info = _toolkit.Ffmpeg;
        if (info is not null)
        {
            // Goes two folders above the executable, so a file at x/bin/ffmpeg.exe gives
            // x/LICENSE.txt; if that file is absent, the builds project page is opened instead.
            string licence = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(info.FfmpegPath))!, "LICENSE.txt");
            _platform.OpenWithDefaultApp(File.Exists(licence) ? licence : "https://github.com/FFmpeg-Builds/FFmpeg-Builds");
        }
    }

    // ---- state ------------------------------------------------------------------

    private void Update()
    {
        IsChecking = false;
        IsReady = _toolkit.IsReady;
        // Missing is shown only when FFmpeg isn't ready and no download is in progress, so the
        // install controls hide during a download.
        IsMissing = !IsReady && !IsInstalling;
        CanRemove = _toolkit.IsAppInstalled;

        // Both the FFmpeg info and the encoder list must be present; if either is null, the page
        // reports FFmpeg as not set up.
        if (_toolkit.Ffmpeg is { } info && _toolkit.Encoders is { } encoders)
        {
            Summary = $"FFmpeg {info.Version} · {info.LicenceText}{(_toolkit.IsAppInstalled ? " · downloaded by CaptureStudio" : string.Empty)}";
            // A null H.264 encoder shows "none"; a hardware encoder gets " (hardware)" after its
            // name.
            string h264 = encoders.H264 is null ? "none" : encoders.H264 + (encoders.H264IsHardware ? " (hardware)" : string.Empty);
            Details = $"{info.FfmpegPath}\nH.264: {h264} · HEVC: {encoders.Hevc ?? "none"} · VP9: {encoders.Vp9 ?? "none"} · MP3: {encoders.Mp3 ?? "none"}";
        }
        else
        {
            Summary = "FFmpeg is not set up";
            Details = string.Empty;
        }

        // MissingText has no backing field, so bindings are told to read it again here.
        OnPropertyChanged(nameof(MissingText));
        // Raised on every Update, whether or not readiness actually changed.
        ReadyChanged?.Invoke();
    }

    /// <summary>
    /// Starts true to match the check the constructor starts; the initial Summary matches the text
    /// CheckAsync sets.
    /// </summary>
    [ObservableProperty] private bool _isChecking = true;
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _isMissing;
    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private double _installProgress;
    [ObservableProperty] private bool _installProgressKnown;
    [ObservableProperty] private string _installStatus = string.Empty;
    [ObservableProperty] private string _summary = "Looking for FFmpeg…";
    [ObservableProperty] private string _details = string.Empty;
    [ObservableProperty] private bool _canRemove;
    [ObservableProperty] private string? _error;
}
