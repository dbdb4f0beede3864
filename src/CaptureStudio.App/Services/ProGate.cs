using CaptureStudio.Core.Licensing;
using CommunityToolkit.Mvvm.Messaging;

namespace CaptureStudio.App.Services;

/// <summary>
/// Turns a feature id into "may you?" — the single question the presentation layer asks before offering a
/// Pro affordance.
/// </summary>
/// <remarks>
/// A presenter, not a barrier: when asked, it explains the gate and offers the relevant upgrade. These checks
/// exist so locked controls stay readable.
/// </remarks>
public sealed class ProGate
{
    private readonly LicenceService _licence;
    private readonly DialogService _dialogs;

    public ProGate(LicenceService licence, DialogService dialogs)
    {
        _licence = licence;
        _dialogs = dialogs;
        // Each new instance replaces Current, so Current is whichever gate was constructed last.
        Current = this;
    }

    /// <summary>The most recent gate, so a control that can't reach DI directly can still consult it.</summary>
    public static ProGate? Current { get; private set; }

    /// <summary>Raised when the licence changes.</summary>
    public event Action Changed
    {
        // Handlers attach directly to the licence's event, so removing one needs the same delegate
        // that was added.
        add => _licence.Changed += value;
        remove => _licence.Changed -= value;
    }

    /// <summary>Whether <paramref name="feature"/> is available in the active plan.</summary>
    public bool Has(string feature) => _licence.IsEnabled(feature);

    /// <summary>
    /// Returns <c>true</c> when the feature is enabled; otherwise explains it and offers an upgrade path,
    /// returning <c>false</c> so the caller can stop quietly rather than erroring.
    /// </summary>
    public async Task<bool> RequireAsync(string feature, string what)
    {
        if (Has(feature)) return true;

        // The catalog's feature name wins; the caller's wording is used only when the id isn't
        // listed.
        var name = _licence.Catalog.Features.FirstOrDefault(f => f.Id == feature)?.Name ?? what;
        // The trial is offered only when a licence server is configured and the active licence
        // isn't already a trial.
        var offer = _licence.Catalog.LicenceApiUrl is not null
                    && _licence.State.Licence?.Edition != "trial"
            ? " Start the free 7-day trial to use every Pro feature, or get Pro."
            : " Get Pro to keep using it.";
        if (await _dialogs.ConfirmAsync(what + " is part of Pro",
                $"{name} is included in CaptureStudio Pro and the free trial. You're on the {_licence.State.Edition.Name} edition.{offer}",
                "See Pro", destructive: false))
        {
            // Take them to the Licence page, where they can start the trial or upgrade.
            WeakReferenceMessenger.Default.Send(new NavigateMessage("licence"));
            AppWindows.Main?.Activate();
        }
        // Always false here, even after navigating to the Licence page, so the caller stops
        // whatever it was doing.
        return false;
    }
}
