using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CaptureStudio.Core.Licensing;

/// <summary>
/// What the licence server hands a copy of the product when somebody activates
/// online: a code signed with the server's Ed25519 key, joined
/// base64url(json) "." base64url(signature), whose JSON carries
/// <c>iss</c>, <c>email</c>, <c>plan</c>, <c>trial</c>, <c>key</c>,
/// <c>until</c> and <c>iat</c>.
///
/// This verifies a code the server already signed — it does not contact the
/// server, so it is deterministic and offline-testable.
/// </summary>
public static class ServerActivationCode
{
    /// <summary>Pinned to the Licence API — a code that names another issuer is
    /// refused.</summary>
    public const string Issuer = "melvoro-capturestudio";

    /// <summary>The raw 32-byte Ed25519 key: the first line of the text that is
    /// neither blank nor a <c>#</c> comment, in base64. Null when the text is
    /// not a key at all, which makes the activation a clean refusal rather than
    /// a crash.</summary>
    public static byte[]? ParsePublicKey(string? text)
    {
        // Windows line endings are handled because Trim removes the trailing carriage return; null
        // or all-comment text yields null.
        var body = text?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
        if (body is null)
        {
            return null;
        }

        try
        {
            var raw = Convert.FromBase64String(body);
            // Ed25519 public keys are exactly 32 bytes; any other length is treated as not a key.
            return raw.Length == 32 ? raw : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// What the code asserts, once its signature checks out — or null for
    /// anything else: one that is not this issuer's shape, one whose signature
    /// will not verify, fields that will not parse.
    /// </summary>
    /// <remarks>
    /// <para>The edition is resolved from the signed <c>plan</c> by
    /// <see cref="EditionFor"/>.</para>
    /// <para><c>until</c>, when present, is the expiry; a code whose
    /// <c>until</c> will not parse is refused. <c>iat</c>, when it is a number,
    /// is when the server says it was signed, in Unix seconds; otherwise the
    /// issue time is <see cref="DateTimeOffset.MinValue"/>.</para>
    /// <para>The licence id is <c>S-</c> plus the hex of the first six bytes
    /// of a hash of the key (or, without one, of the trial).</para>
    /// </remarks>
    public static LicencePayload? Read(string code, byte[] publicKey)
    {
        // Exactly one dot is required; a code with extra segments or none is refused.
        var parts = code.Trim().Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        byte[] body;
        byte[] signature;
        try
        {
            body = SignedEnvelope.FromBase64Url(parts[0]);
            signature = SignedEnvelope.FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            return null;
        }

        // An Ed25519 signature is always 64 bytes, so anything else is refused before
        // verification.
        if (signature.Length != 64)
        {
            return null;
        }

        var verifier = new Ed25519Signer();
        // The signature covers the raw JSON bytes as sent, so the body must be verified before it
        // is parsed and never re-serialized.
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(body, 0, body.Length);
        if (!verifier.VerifySignature(signature))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // The issuer is checked after the signature, so a validly signed code from another
            // issuer is still refused.
            if (root.ValueKind != JsonValueKind.Object || Text(root, "iss") != Issuer)
            {
                return null;
            }

            DateTimeOffset? until = null;
            var deadline = Text(root, "until");
            if (!string.IsNullOrEmpty(deadline))
            {
                // Without an offset the deadline is read as UTC, not local time.
                if (!DateTimeOffset.TryParse(deadline, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    return null;
                }

                until = parsed;
            }

            // A missing or non-numeric iat becomes MinValue rather than a refusal.
            var issued = root.TryGetProperty("iat", out var at) && at.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeSeconds(at.GetInt64())
                : DateTimeOffset.MinValue;

            // An empty key falls back to trial, and with neither the id is the hash of the empty
            // string, so such codes share one id.
            var subject = Text(root, "key") is { Length: > 0 } key ? key : Text(root, "trial") ?? string.Empty;
            return new LicencePayload
            {
                LicenceId = "S-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(subject)), 0, 6),
                Edition = EditionFor(Text(root, "plan")),
                Licensee = Text(root, "email") ?? string.Empty,
                IssuedUtc = issued,
                ExpiresUtc = until,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A missing or empty plan, <c>premium</c> and <c>pro</c> resolve
    /// to <c>pro</c>; any other plan resolves to itself, lower-cased.</summary>
    public static string EditionFor(string? plan) => plan?.ToLowerInvariant() switch
    {
        null or "" or "premium" or "pro" => "pro",
        var other => other,
    };

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
