namespace CaptureStudio.Core.Licensing;

/// <summary>
/// What a licence asserts once its signature has been checked: read from the camelCase JSON
/// inside a <see cref="SignedEnvelope"/>, or built by <see cref="ServerActivationCode"/> from a
/// server code.
/// </summary>
public sealed record LicencePayload
{
    /// <summary>Required, like <see cref="Edition"/>, so that a signed payload which is not a
    /// licence (the catalog, an update feed) fails to read as one instead of passing with
    /// empty fields.</summary>
    public required string LicenceId { get; init; }

    /// <summary>An edition id of the catalog; <c>trial</c> for the time-limited trial.</summary>
    public required string Edition { get; init; }

    public string Licensee { get; init; } = string.Empty;

    public DateTimeOffset IssuedUtc { get; init; }

    /// <summary>Null for a licence that never lapses.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>The <see cref="DeviceIdentity"/> code the licence is bound to; null when it is
    /// good on any machine.</summary>
    public string? DeviceCode { get; init; }
}
