using CaptureStudio.App.Platform;
using CaptureStudio.Core.Licensing;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.Services;

/// <summary>
/// Talks to the licence server on the app's behalf: checks the stored code, binds and frees seats, and
/// runs the email-verified free trial (<see cref="LicenceServerClient"/>).
/// </summary>
/// <remarks>
/// Checked periodically while the app stays open, shortly after launch, and again when someone pastes a code,
/// so a code that was revoked elsewhere stops unlocking here.
/// </remarks>
public sealed class LicenceSync
{
    /// <summary>Every four hours, at background priority — a code check has no urgency once the app is open.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(4);

    /// <summary>
    /// Returned in place of a server answer when no licence server is configured.
    /// </summary>
    private static readonly ServerAnswer Unavailable = new("unavailable", null, "The free trial isn't available in this build.");

    private readonly LicenceService _licence;
    private readonly LicenceServerClient? _client;
    private readonly IPlatformIntegration _platform;
    private readonly ILogger<LicenceSync> _logger;
    private readonly string _deviceId;
    private DispatcherTimer? _timer;
    private bool _checking;

    public LicenceSync(LicenceService licence, IPlatformIntegration platform, ILogger<LicenceSync> logger)
    {
        _licence = licence;
        _platform = platform;
        _logger = logger;
        // The device id comes from the machine secret, so it stays the same across launches and
        // the server sees one seat per computer.
        _deviceId = LicenceServerClient.DeviceIdFor(platform.MachineSecret);

        // An empty or unusable address leaves _client null, which turns every server call below
        // into a no-op or an "unavailable" answer.
        var address = licence.Catalog.LicenceApiUrl;
        if (!string.IsNullOrEmpty(address))
        {
            try
            {
                _client = new LicenceServerClient(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, address);
            }
            catch (ArgumentException exception)
            {
                logger.LogWarning(exception, "Licence server address is not usable");
            }
        }
    }

    /// <summary>Whether a licence server is configured — only then can anyone start the free trial.</summary>
    public bool CanStartTrial => _client is not null;

    private string Platform => _platform.IsMac ? "mac" : OperatingSystem.IsWindows() ? "windows" : "linux";

    /// <summary>The name the server shows for this computer's seat.</summary>
    private static string DeviceName => Environment.MachineName;

    /// <summary>Begins the periodic check. No-op without a configured server, so offline use is untouched.</summary>
    public void Start()
    {
        // A second Start is ignored, so timers never stack up.
        if (_client is null || _timer is not null) return;
        _timer = new DispatcherTimer(Interval, DispatcherPriority.Background,
            async (_, _) => await CheckAsync(activating: false));
        _timer.Start();
        // And once, shortly after launch, so a revoked code is noticed without waiting for the timer.
        DispatcherTimer.RunOnce(async () => await CheckAsync(activating: false), TimeSpan.FromSeconds(8));
    }

    /// <summary>
    /// Asks the server about the stored code and applies the answer. Call with <paramref name="activating"/>
    /// true when a code has just been pasted, so the server can bind a seat to it.
    /// </summary>
    /// <returns>The raw answer, for any caller that wants to say more about how it went.</returns>
    public async Task<ServerAnswer?> CheckAsync(bool activating = false)
    {
        // _checking lets only one request run at a time; an overlapping call returns null instead
        // of waiting.
        if (_client is null || _checking) return null;
        var code = _licence.ServerCode;
        if (code is null) return null;

        _checking = true;
        try
        {
            // Capture the server code up front: if the user removes their licence while the request is in
            // flight, the answer must not be written back against an empty state.
            var answer = await _client.CheckAsync(code, _deviceId, activating ? DeviceName : "", Platform, activating);
            if (answer is not null)
            {
                // Apply on the UI thread: the licence raises its Changed event there.
                Dispatcher.UIThread.Post(() =>
                {
                    // The captured code goes along with the answer, so the licence can tell
                    // whether the answer still belongs to the current code.
                    if (_licence.ApplyServerAnswer(code, answer))
                        _logger.LogInformation("Licence server answered {Status}; licence state updated", answer.Status);
                });
            }
            return answer;
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// Removes the licence here, freeing this computer's seat first while the code is still at hand — losing
    /// the code without releasing the seat is exactly the case that fills it up.
    /// </summary>
    public async Task RemoveAsync()
    {
        if (_client is not null && _licence.ServerCode is { } code)
        {
            // A failed release is logged, but deactivation still goes ahead.
            if (!await _client.ReleaseAsync(code, _deviceId))
                _logger.LogWarning("Could not reach the licence server to free this computer's seat");
        }
        _licence.Deactivate();
    }

    /// <summary>Sends the verification code for <paramref name="email"/>. Never locks anything.</summary>
    public Task<ServerAnswer> RequestTrialCodeAsync(string email)
        => _client is null
            ? Task.FromResult(Unavailable)
            : _client.RequestTrialCodeAsync(email.Trim(), _deviceId);

    /// <summary>
    /// Exchanges the emailed code for the trial licence and applies it, so the rest of the app sees a normal
    /// pasted licence from now on.
    /// </summary>
    public async Task<ServerAnswer> ConfirmTrialAsync(string email, string emailedCode)
    {
        if (_client is null) return Unavailable;

        var answer = await _client.ConfirmTrialAsync(email.Trim(), emailedCode.Trim(), _deviceId, DeviceName, Platform);
        // The server's answer is returned unchanged unless the code it issued fails to activate
        // locally. In that case the local reason is passed back as an error.
        if (answer is { Status: "active", Code: { } code })
        {
            var state = _licence.Activate(code);
            if (!state.IsPaid)
                return new ServerAnswer("error", null, state.Message);
        }
        return answer;
    }
}
