namespace CaptureStudio.Core.Licensing;

/// <summary>
/// What this copy of the product is entitled to right now.
/// </summary>
public sealed record LicenceState
{
    public required LicenceStatus Status { get; init; }

    public required EditionDefinition Edition { get; init; }

    /// <summary>The licence being enforced, if any.</summary>
    public LicencePayload? Licence { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>Whether a licence is enforcing a paid edition: the statuses under which
    /// <see cref="LicenceService.Evaluate"/> hands out the licence's own edition.</summary>
    public bool IsPaid => Status is LicenceStatus.Active or LicenceStatus.GracePeriod;

    /// <summary>Whether the enforced licence is a Trial — the edition read
    /// straight off the enforced licence.</summary>
    public bool IsTrial => IsPaid && Licence?.Edition == "trial";

    /// <summary>Days left on that Trial, at <c>now</c>: <c>Ceiling(days)</c>,
    /// floored at 1, returning 0 when this is not a Trial or it does not expire.</summary>
    public int TrialDaysLeft(DateTimeOffset now)
    {
        // Both conditions are needed: a non-Trial licence and a Trial without an expiry each
        // report 0, so 0 never means "expired today".
        if (!IsTrial || Licence?.ExpiresUtc is not { } expiresUtc)
        {
            return 0;
        }

        // Partial days round up and anything at or past expiry still reads 1: 2.1 days left gives
        // 3, and minus 5 days gives 1.
        return (int)Math.Max(1, Math.Ceiling((expiresUtc - now).TotalDays));
    }
}
