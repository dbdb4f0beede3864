using System.Security.Cryptography;
using System.Text.Json;
using CaptureStudio.Core.Licensing;

namespace CaptureStudio.Core.Updates;

/// <summary>
/// Asks the catalog's update feed whether a newer release is out. The feed is a
/// <see cref="SignedEnvelope"/> over <c>{ "version", "pageUrl", "notes" }</c>, signed with the
/// same key as licences and the catalog, because the page it names is opened in the browser and
/// must not be something a network in between made up.
/// </summary>
/// <remarks>
/// Failures come back as <see cref="IOException"/> (the feed could not be fetched, or timed out)
/// or <see cref="InvalidOperationException"/> (it was fetched but is not a signed release), the
/// two the Updates page reports rather than crashing on.
/// </remarks>
public sealed class UpdateChecker
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ECDsa _publicKey;

    public UpdateChecker(HttpClient http, string publicKeyPem)
    {
        _http = http;
        _publicKey = SignedEnvelope.LoadPublicKey(publicKeyPem);
    }

    /// <exception cref="IOException">The feed could not be fetched.</exception>
    /// <exception cref="InvalidOperationException">The feed is not a release signed by the publisher.</exception>
    public async Task<UpdateCheckResult> CheckAsync(Uri feed, Version current)
    {
        string signed;
        try
        {
            signed = await _http.GetStringAsync(feed);
        }
        catch (HttpRequestException e)
        {
            throw new IOException("The update feed could not be fetched.", e);
        }
        catch (TaskCanceledException e)
        {
            // HttpClient reports its timeout as a cancellation.
            throw new IOException("The update feed did not answer in time.", e);
        }

        var payload = SignedEnvelope.Verify(signed, _publicKey)
            ?? throw new InvalidOperationException("The update feed is not signed by the publisher.");

        UpdateRelease? release;
        try
        {
            release = JsonSerializer.Deserialize<UpdateRelease>(payload, Json);
        }
        catch (JsonException e)
        {
            throw new InvalidOperationException("The update feed could not be read.", e);
        }

        // The page is opened with the default app, so only an HTTPS page is taken, as with the
        // catalog's own links.
        if (release is null
            || !System.Version.TryParse(release.Version, out var version)
            || !Uri.TryCreate(release.PageUrl, UriKind.Absolute, out var page)
            || page.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The update feed does not name a release.");

        return Comparable(version) > Comparable(current)
            ? new UpdateCheckResult(true, release, $"CaptureStudio {release.Version} is available.")
            : new UpdateCheckResult(false, release, "You're up to date.");
    }

    /// <summary>Missing parts count as 0: the running version has four parts and a feed usually
    /// three, and <see cref="Version"/> ranks 1.4.0 below 1.4.0.0.</summary>
    private static Version Comparable(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
