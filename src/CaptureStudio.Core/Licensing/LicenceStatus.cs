namespace CaptureStudio.Core.Licensing;

/// <summary>
/// How the key held right now was judged by <see cref="LicenceService.Evaluate"/>. Only
/// <see cref="Active"/> and <see cref="GracePeriod"/> enforce a paid edition; every other
/// status runs the catalog's free edition.
/// </summary>
public enum LicenceStatus
{
    /// <summary>No key is held: the free edition, with no time limit.</summary>
    Free,

    Active,

    /// <summary>A paid licence past its end but within the catalog's grace days, so a renewal
    /// that is late by a few days does not take anything away.</summary>
    GracePeriod,

    /// <summary>A trial past its end, or a paid licence past its grace days.</summary>
    Expired,

    /// <summary>Not signed by a key this copy trusts, or for an edition it doesn't know.</summary>
    Invalid,

    /// <summary>Signed, but bound to another machine's device code.</summary>
    WrongDevice,
}
