/*
 * Backs the updates page by reading the update feed from the licence catalogue, keeping only an
 * absolute HTTPS address, and checking it through UpdateChecker against the running assembly's
 * version. A check runs either on startup, where it is gated by the automatic-check setting and a
 * one-day interval, or from the check-now command, which bypasses both gates. Each completed check
 * stamps and saves the last-check time in the shared settings store. It also keeps any newer
 * release for the open-release and skip-version commands, and sets the status text. Only the
 * startup path raises a toast, and it does not do so for the skipped version.
 */
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Core.Settings;
using CaptureStudio.Core.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.ViewModels;

/// <summary>Drives <see cref="Pages.UpdatesPage"/>.</summary>
public sealed partial class UpdatesViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly UpdateChecker _checker;
    private readonly IPlatformIntegration _platform;
    private readonly ToastService _toasts;
    private readonly ILogger<UpdatesViewModel> _logger;

    /// <summary>The catalogue's update feed address; HTTPS only.</summary>
    private readonly Uri? _feed;
    /// <summary>
    /// Newer release found by the last completed check, or null when none was newer; a failed check
    /// leaves it unchanged.
    /// </summary>
    private UpdateRelease? _available;

    [ObservableProperty] private bool _checkAutomatically;
    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _hasUpdate;

    public UpdatesViewModel(
        ISettingsStore settings,
        UpdateChecker checker,
        LicenceService licence,
        IPlatformIntegration platform,
        ToastService toasts,
        ILogger<UpdatesViewModel> logger)
    {
        _settings = settings;
        _checker = checker;
        _platform = platform;
        _toasts = toasts;
        _logger = logger;

        // Take the feed from the licence catalogue. Only an HTTPS
        // address is taken.
        _feed = Uri.TryCreate(licence.Catalog.UpdateFeedUrl, UriKind.Absolute, out Uri? feed)
            && feed.Scheme == Uri.UriSchemeHttps
                ? feed
                : null;

        _checkAutomatically = settings.Current.Updates.CheckAutomatically;

        // A build published without a feed URL has nothing to check.
        Status = IsAvailable
            ? settings.Current.Updates.LastCheckUtc is { } last
                ? $"Last checked {last.LocalDateTime:g}."
                : "Not checked yet."
            : "Update checks aren't set up in this build.";
    }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly carries no version, so CurrentVersionText then shows
    /// "0.0.0".
    /// </summary>
    public static Version CurrentVersion { get; } =
        typeof(UpdatesViewModel).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public string CurrentVersionText => CurrentVersion.ToString(3);

    /// <summary>False when this build carries no HTTPS update feed.</summary>
    public bool IsAvailable => _feed is not null;

    /// <summary>Run the check on startup, at most once a day.</summary>
    public async Task CheckOnStartupAsync()
    {
        UpdateSettings updates = _settings.Current.Updates;
        if (!IsAvailable || !updates.CheckAutomatically)
        {
            return;
        }
        // For example, a check 20 hours ago is under one day, so startup skips it, while one 25
        // hours ago runs; with no recorded check it always runs.
        if (updates.LastCheckUtc is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromDays(1))
        {
            return;
        }
        await CheckAsync(notify: true);
    }

    [RelayCommand]
    private Task CheckNow() => CheckAsync(notify: false);

    /// <summary>
    /// Generated hook that runs on each toggle; the save is not awaited, so a failed save goes
    /// unobserved here.
    /// </summary>
    partial void OnCheckAutomaticallyChanged(bool value)
    {
        _settings.Current.Updates.CheckAutomatically = value;
        _ = _settings.SaveAsync();
    }

    [RelayCommand]
    private void OpenRelease()
    {
        if (_available is not null)
        {
            _platform.OpenWithDefaultApp(_available.PageUrl);
        }
    }

    [RelayCommand]
    private void SkipVersion()
    {
        if (_available is null)
        {
            return;
        }
        // The stored version is compared only when deciding on the startup toast; a later manual
        // check still shows it as an update.
        _settings.Current.Updates.SkippedVersion = _available.Version;
        _ = _settings.SaveAsync();
        HasUpdate = false;
        Status = $"Version {_available.Version} skipped. You'll be told about later versions.";
    }

    private async Task CheckAsync(bool notify)
    {
        // IsChecking stops overlapping runs, such as a click while the startup check is still
        // awaiting.
        if (_feed is null || IsChecking)
        {
            return;
        }
        IsChecking = true;
        try
        {
            UpdateCheckResult result = await _checker.CheckAsync(_feed, CurrentVersion);
            // The timestamp is written only after the checker returns, so a failed check leaves
            // the one-day gate open for the next startup.
            _settings.Current.Updates.LastCheckUtc = DateTimeOffset.UtcNow;
            await _settings.SaveAsync();

            _available = result.IsNewer ? result.Release : null;
            HasUpdate = _available is not null;
            // Notes are appended only when the release is newer and its notes are non-empty.
            Status = result.Release?.Notes is { Length: > 0 } notes && result.IsNewer
                ? $"{result.Message} {notes}"
                : result.Message;

            if (notify && _available is { } release
                && release.Version != _settings.Current.Updates.SkippedVersion)
            {
                _toasts.Show(
                    "Update available",
                    $"CaptureStudio {release.Version} is available.",
                    actions: new[] { new ToastAction("Release page", () => _platform.OpenWithDefaultApp(release.PageUrl)) });
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Update check failed");
            Status = "The update check failed. Try again later.";
        }
        finally
        {
            IsChecking = false;
        }
    }
}
