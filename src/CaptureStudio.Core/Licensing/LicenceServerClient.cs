using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaptureStudio.Core.Licensing;

/// <summary>
/// The licence server's HTTP side: seat checks and activation, seat release and the
/// email-verified trial, each a JSON POST to the address the signed catalog names, each
/// answered with <c>{ "status", "code", "message" }</c>.
/// </summary>
/// <remarks>
/// A server that cannot be reached is never an error here: the licence held locally stays as it
/// is (<see cref="CheckAsync"/> gives null, which <see cref="LicenceService.ApplyServerAnswer"/>
/// is never called with), and the trial calls give an answer the Licence page can show.
/// </remarks>
public sealed class LicenceServerClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _base;

    /// <exception cref="ArgumentException">The address is not absolute HTTPS, or plain HTTP to
    /// this machine.</exception>
    public LicenceServerClient(HttpClient http, string baseAddress)
    {
        // Relative paths are resolved against the base, which only keeps its last segment when it
        // ends with a slash.
        var address = baseAddress.EndsWith('/') ? baseAddress : baseAddress + "/";
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            throw new ArgumentException($"'{baseAddress}' is not a licence server address: HTTPS, or HTTP on this machine.", nameof(baseAddress));
        _http = http;
        _base = uri;
    }

    /// <summary>
    /// The id this machine's seat is known by on the server. Hashed with its own prefix, so the
    /// server never learns the machine secret nor the device code that licences are bound to.
    /// </summary>
    public static string DeviceIdFor(string machineSecret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("CaptureStudio-seat-v1:" + machineSecret))).ToLowerInvariant();

    /// <summary>
    /// Asks about <paramref name="code"/> on this device; with <paramref name="activating"/> the
    /// server binds a seat to it.
    /// </summary>
    /// <returns>Null when no licence server answered: offline, down, or something else replying.</returns>
    public Task<ServerAnswer?> CheckAsync(string code, string deviceId, string deviceName, string platform, bool activating) =>
        PostAsync("check", new { code, deviceId, deviceName, platform, activating });

    /// <summary>Frees this device's seat.</summary>
    /// <returns>Whether the server answered; whatever it said, the seat is no longer held by this
    /// device afterwards.</returns>
    public async Task<bool> ReleaseAsync(string code, string deviceId) =>
        await PostAsync("release", new { code, deviceId }) is not null;

    /// <summary>Has the server email a six-digit code to <paramref name="email"/>; "code_sent"
    /// when it did.</summary>
    public async Task<ServerAnswer> RequestTrialCodeAsync(string email, string deviceId) =>
        await PostAsync("trial/request", new { email, deviceId }) ?? NoAnswer;

    /// <summary>Trades the emailed code for a trial code; "active" with the code when it worked.</summary>
    public async Task<ServerAnswer> ConfirmTrialAsync(string email, string code, string deviceId, string deviceName, string platform) =>
        await PostAsync("trial/confirm", new { email, code, deviceId, deviceName, platform }) ?? NoAnswer;

    /// <summary>What the trial calls give when no answer came, since the Licence page shows the
    /// message rather than handling a failure.</summary>
    private static ServerAnswer NoAnswer =>
        new("unavailable", null, "The licence server could not be reached. Check your connection and try again.");

    private async Task<ServerAnswer?> PostAsync(string path, object body)
    {
        try
        {
            // Sent as a string so the request carries a length rather than a chunked body, which
            // small servers (the stand-in among them) do not read.
            using var content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            // The answer is read whatever the HTTP status: the server says no with an error status
            // and still explains why in the body.
            using var response = await _http.PostAsync(new Uri(_base, path), content);
            var answer = await response.Content.ReadFromJsonAsync<ServerAnswer>(Json);
            // Something that is not this server (a captive portal, a proxy's error page) gives
            // no status, and counts as no answer.
            return answer is { Status.Length: > 0 } ? answer with { Message = answer.Message ?? string.Empty } : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
            or NotSupportedException or IOException)
        {
            return null;
        }
    }
}
