/*
 * Shows the current licence on the settings page and runs the trial, activation and removal
 * actions. Update copies one snapshot of LicenceService.State into the bound properties and
 * rebuilds the Features list; it runs once in the constructor and again whenever the service
 * raises Changed. The trial flow has two steps through LicenceSync: request a code for an email,
 * then confirm that code. IsAwaitingTrialCode selects the step, and TrialCodeSentTo carries the
 * address from the first step to the second. Pasted keys go to LicenceService.Activate and are
 * then checked with the server.
 */
using System.Collections.ObjectModel;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Resources;
using System.Threading.Tasks;
using CaptureStudio.App.Services;
using CaptureStudio.App.Overlays;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaptureStudio.Core;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// The Licence settings page: what edition is active, what is included, and where
/// to enter an activation key.
/// </summary>
public sealed partial class LicenceViewModel : ObservableObject
{
    private readonly LicenceService _licence;
    private readonly DialogService _dialogs;
    private readonly IPlatformIntegration _platform;
    private readonly ToastService _toasts;
    private readonly LicenceSync _sync;

    public ObservableCollection<FeatureRow> Features { get; } = new();

    [ObservableProperty]
    private string _editionName = string.Empty;
    [ObservableProperty]
    private string _editionTitle = string.Empty;
    [ObservableProperty]
    private string _editionDescription = string.Empty;
    [ObservableProperty]
    private string _statusText = string.Empty;
    [ObservableProperty]
    private string? _licensee;
    [ObservableProperty]
    private bool _isPaid;
    [ObservableProperty]
    private bool _hasLicence;
    [ObservableProperty]
    private bool _isWarning;

    // The activation key the user types.
    [ObservableProperty]
    private string _keyText = string.Empty;
    [ObservableProperty]
    private string? _error;

    // The Plan card: what the user is on (trial, free or a paid edition).
    [ObservableProperty]
    private bool _isTrial;
    [ObservableProperty]
    private bool _canBuy;
    [ObservableProperty]
    private bool _canStartTrial;
    [ObservableProperty]
    private string _planBadge = string.Empty;

    // Trial: email first, then the code that email contains.
    [ObservableProperty]
    private string _trialEmail = string.Empty;
    [ObservableProperty]
    private string? _trialError;
    [ObservableProperty]
    private bool _isStartingTrial;
    [ObservableProperty]
    private bool _isAwaitingTrialCode;
    [ObservableProperty]
    private string _trialCode = string.Empty;
    [ObservableProperty]
    private string _trialCodeSentTo = string.Empty;

    public LicenceViewModel(
        LicenceService licence,
        DialogService dialogs,
        IPlatformIntegration platform,
        ToastService toasts,
        LicenceSync sync)
    {
        _sync = sync;
        _licence = licence;
        _dialogs = dialogs;
        _platform = platform;
        _toasts = toasts;
        // Post queues Update on the UI thread, whatever thread raises Changed, because Update
        // writes bound properties and clears and refills the Features collection.
        _licence.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(Update);
        // Fills the page once at construction, before any change event has arrived.
        Update();

        // Check the licence again every six hours while the app stays open.
        new Avalonia.Threading.DispatcherTimer(
            TimeSpan.FromHours(6), Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => _licence.Refresh()).Start();
    }

    /// <summary>
    /// A null, empty or whitespace URL counts as no link; OpenHttps still checks the scheme when
    /// the link is used.
    /// </summary>
    public bool HasPlansLink => !string.IsNullOrWhiteSpace(_licence.Catalog.PlansUrl);

    [RelayCommand]
    private async Task StartTrial()
    {
        TrialError = null;
        var email = IsAwaitingTrialCode ? TrialCodeSentTo : TrialEmail.Trim();
        // This is only a loose shape check: "a@b" passes, while "ab" and "a b@c" fail.
        if (email.Length < 3 || !email.Contains('@') || email.Contains(' '))
        {
            TrialError = "Enter your email address to start the trial.";
            return;
        }
        // The same busy flag covers both trial steps. An exception from the request is not caught
        // here, but the finally block still clears the flag.
        IsStartingTrial = true;
        try
        {
            var answer = await _sync.RequestTrialCodeAsync(email);
            // Only "code_sent" moves the page to the code step, and any stale code is cleared;
            // every other status shows the server's message.
            if (answer.Status == "code_sent")
            {
                TrialCodeSentTo = email;
                TrialCode = string.Empty;
                IsAwaitingTrialCode = true;
            }
            else
            {
                TrialError = answer.Message;
            }
        }
        finally
        {
            IsStartingTrial = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmTrial()
    {
        TrialError = null;
        // Non-digits are stripped, so "123 456" and "123-456" both become "123456"; "12345" fails
        // the length check.
        var code = new string(TrialCode.Where(char.IsDigit).ToArray());
        if (code.Length != 6)
        {
            TrialError = "Enter the 6-digit code from the email.";
            return;
        }
        IsStartingTrial = true;
        try
        {
            // The confirmation uses the address stored when the code was requested, not the
            // current contents of the email field.
            var answer = await _sync.ConfirmTrialAsync(TrialCodeSentTo, code);
            if (answer.Status == "active")
            {
                // On "active" the trial inputs are reset and the page returns to the email step.
                TrialEmail = string.Empty;
                TrialCode = string.Empty;
                IsAwaitingTrialCode = false;
                _toasts.Show("Your 7-day Pro trial has started", "Every Pro feature is unlocked. After the trial, CaptureStudio keeps working on the Free plan.");
            }
            else
            {
                TrialError = answer.Message;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // The trial could not be written on this computer: say so.
            TrialError = "The trial could not be saved on this computer: " + ex.Message;
        }
        finally
        {
            IsStartingTrial = false;
        }
    }

    [RelayCommand]
    private void ChangeTrialEmail()
    {
        // Returns to the email step. TrialEmail is kept, so the user can correct the address and
        // request a new code.
        TrialError = null;
        TrialCode = string.Empty;
        IsAwaitingTrialCode = false;
    }

    [RelayCommand]
    private async Task Activate()
    {
        Error = null;
        // A blank or whitespace-only key is rejected before LicenceService is called.
        if (string.IsNullOrWhiteSpace(KeyText))
        {
            Error = "Paste your licence key first.";
            return;
        }
        LicenceState state;
        try
        {
            // Save failures of these three exception types appear in a dialog rather than in
            // Error; any other exception propagates.
            state = _licence.Activate(KeyText);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            await _dialogs.ShowMessageAsync("The licence could not be saved", ex.Message);
            return;
        }
        if (state.IsPaid)
        {
            // The key box is cleared only once the state reports a paid edition.
            KeyText = string.Empty;
            // Check the new key with the server: a withdrawn key shows why
            // instead of a success message.
            var answer = await _sync.CheckAsync(true);
            // A null answer is treated the same as a key that was not withdrawn, so the success
            // toast still appears.
            if (answer is not null && answer.Withdrawn)
            {
                Error = answer.Message;
                return;
            }
            _toasts.Show(state.Edition.Name + " activated", state.Message);
        }
        else
        {
            // A key that does not yield a paid state leaves the text in the box and shows the
            // state's message.
            Error = state.Message;
        }
    }

    [RelayCommand]
    private async Task Remove()
    {
        // The removal request is sent only after the user confirms.
        if (await _dialogs.ConfirmAsync("Remove licence?", "CaptureStudio will switch to the free edition on this computer, and the computer is taken off your licence so you can use it on another one. Keep your activation code to activate again.", "Remove", true))
            await _sync.RemoveAsync();
    }

    /// <summary>
    /// Pricing and order page from the catalog. Opens only an HTTPS URL,
    /// with the user's default app.
    /// </summary>
    [RelayCommand]
    private void OpenPlans() => OpenHttps(_licence.Catalog.PlansUrl);

    public bool HasAccountLink => !string.IsNullOrWhiteSpace(_licence.Catalog.AccountUrl);

    /// <summary>Where the user manages their own account.</summary>
    [RelayCommand]
    private void OpenAccount() => OpenHttps(_licence.Catalog.AccountUrl);

    private void OpenHttps(string? url)
    {
        if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps)
            _platform.OpenWithDefaultApp(uri.ToString());
    }

    private void Update()
    {
        // Reading State once means every property below is set from the same snapshot.
        var state = _licence.State;
        EditionName = state.Edition.Name;
        EditionTitle = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Edition_Format, state.Edition.Name);
        EditionDescription = state.Edition.Description;
        StatusText = state.Message;
        Licensee = state.Licence?.Licensee;
        IsPaid = state.IsPaid;
        // Any status other than Free counts as holding a licence, including Invalid or Expired,
        // so the remove option stays available for a bad licence.
        HasLicence = state.Status is not LicenceStatus.Free;
        // Only Invalid and Expired are flagged as warnings; an active or free licence is not.
        IsWarning = state.Status is LicenceStatus.Invalid
            or LicenceStatus.Expired;
        IsTrial = state.IsTrial;
        // Buying is offered on the free plan and during a trial, but not on a paid edition that is
        // not a trial.
        CanBuy = !state.IsPaid || state.IsTrial;
        CanStartTrial = !state.IsPaid && _sync.CanStartTrial;
        // Days left are computed against the current UTC time: 1 gives "1 day left in your trial"
        // and 3 gives "3 days left in your trial". The badge changes only when Update runs again.
        var daysLeft = state.TrialDaysLeft(DateTimeOffset.UtcNow);
        PlanBadge = state.IsTrial
            ? $"{daysLeft} {(daysLeft == 1 ? "day" : "days")} left in your trial"
            : CanStartTrial && state.Status == LicenceStatus.Free
                ? "Free forever. Try every Pro feature free for 7 days."
                : state.Message;
        // The list is rebuilt from the catalog each time, and each row's enabled flag comes from
        // IsEnabled for that feature's id.
        Features.Clear();
        foreach (var feature in _licence.Catalog.Features)
            Features.Add(new FeatureRow(feature.Name, feature.Description, _licence.IsEnabled(feature.Id)));
    }
}
