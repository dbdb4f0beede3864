using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace CaptureStudio.Core.Licensing;

/// <summary>
/// Decides, right now, which edition a user is entitled to — and which features
/// follow from that. Reads its catalog from a signed file, its key from storage,
/// and the clock from wherever it is told to, which is what keeps the
/// time-limited editions testable.
/// </summary>
public sealed class LicenceService
{
	public const string TrialEdition = "trial";

	/// <summary>
	/// Enums are read and written as their names, so a catalog or key naming an enum member by
	/// string still deserializes.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
	};

	private readonly ECDsa _publicKey;
	private readonly byte[]? _serverKey;
	private readonly ILicenceStore _store;
	private readonly Func<DateTimeOffset> _clock;

	public EntitlementCatalog Catalog { get; }

	/// <summary>This machine's code, as given when the service was created.</summary>
	public string DeviceCode { get; }

	public LicenceState State { get; private set; }

	/// <summary>Raised when the licence state changes.</summary>
	public event Action? Changed;

	public LicenceService(
		string publicKeyPem,
		string signedCatalog,
		ILicenceStore store,
		string deviceCode,
		Func<DateTimeOffset>? clock = null,
		string? serverPublicKey = null)
	{
		_publicKey = SignedEnvelope.LoadPublicKey(publicKeyPem);
		_serverKey = ServerActivationCode.ParsePublicKey(serverPublicKey);
		_store = store;
		_clock = clock ?? (() => DateTimeOffset.UtcNow);
		DeviceCode = deviceCode;

		// The catalog is an asset rather than the user's file, but still worth
		// refusing to run on if it has been tampered with — every feature's
		// decision flows through it.
		var payload = SignedEnvelope.Verify(signedCatalog, _publicKey)
			?? throw new CryptographicException("The entitlement catalog signature is not valid.");

		// A signed but empty payload still yields no catalog, so it is refused the same way a bad
		// signature is.
		Catalog = JsonSerializer.Deserialize<EntitlementCatalog>(payload, Json)
			?? throw new CryptographicException("The entitlement catalog is empty.");

		// Every fallback in Evaluate hands out the free edition, so the service cannot start
		// without one.
		if (Catalog.Edition(Catalog.FreeEdition) is null)
			throw new CryptographicException("The entitlement catalog has no free edition.");

		// A stored key that no longer checks out does not stop startup; it only yields a non-paid
		// state.
		State = Evaluate(_store.Load());
	}

	/// <summary>Is this feature turned on right now?</summary>
	public bool IsEnabled(string feature) =>
		State.Edition.Features.TryGetValue(feature, out var on) && on;

	/// <summary>
	/// Checks and, when the key is good for this machine, stores it.
	/// The outcome is returned rather than thrown — an unusable key is something
	/// the person enters and the app must be able to explain, not something gone
	/// wrong.
	/// </summary>
	public LicenceState Activate(string licenceKey)
	{
		var result = Evaluate(licenceKey);
		// Invalid, wrong-device and expired keys are reported but never stored, so a mistyped key
		// cannot replace a working one.
		if (result.Status is LicenceStatus.Active or LicenceStatus.GracePeriod)
		{
			// Stored trimmed, so keys pasted with surrounding whitespace compare equal in
			// ServerCode and ApplyServerAnswer.
			_store.Save(licenceKey.Trim());
			State = result;
			Changed?.Invoke();
		}
		return result;
	}

	public void Deactivate()
	{
		_store.Delete();
		// Evaluating null always gives the free state, whatever the catalog holds.
		State = Evaluate(null);
		Changed?.Invoke();
	}

	/// <summary>
	/// The stored key when it is a code issued by the activation server, for
	/// checking with that server. Null otherwise, or when there is no server side.
	/// </summary>
	public string? ServerCode
	{
		get
		{
			var key = _store.Load();
			return key is not null
				&& _serverKey is not null
				&& ServerActivationCode.Read(key, _serverKey) is not null
				? key.Trim()
				: null;
		}
	}

	/// <summary>
	/// Adopts the server's answer about the key this machine sent, when that key
	/// is still the one held.
	/// <para>
	/// Comparing the key rather than watching for the reply is what makes this
	/// safe to call more than once: the second check, or one that took too long
	/// and was repeated, is a no-op.</para>
	/// <para>
	/// An answer nobody could get — offline, a server that is down, something
	/// that is not CaptureStudio answering — has to leave the answer already
	/// given standing.</para>
	/// </summary>
	public bool ApplyServerAnswer(string checkedCode, ServerAnswer answer)
	{
		// A null stored key compares unequal to any code, so after Deactivate every late answer is
		// ignored.
		if (!string.Equals(_store.Load()?.Trim(), checkedCode.Trim(), StringComparison.Ordinal))
			return false;

		var before = State;

		if (answer.Status == "active")
		{
			// Already carrying a signed key this machine accepts: nothing needs
			// writing. Otherwise adopt the key the server sent instead.
			var superseded = answer.Code is { Length: > 0 } code && code.Trim() != checkedCode.Trim();
			// When the server echoes the same code, nothing is rewritten and State stays as it
			// was.
			if (superseded)
			{
				var looked = Evaluate(answer.Code);
				// A replacement code is adopted only if it evaluates as paid here; anything else
				// leaves the held key in place.
				if (looked.IsPaid)
				{
					_store.Save(answer.Code!.Trim());
					State = looked;
				}
			}
		}

		// And the trial the server has closed off for good: its key is withdrawn
		// rather than revoked. The date is not acted on — it comes from this
		// machine's clock.
		else if (answer.Withdrawn
			|| (answer.Status == "expired" && State.Licence?.Edition == TrialEdition))
		{
			// The server's own message is shown when it sent one; otherwise the
			// free edition's message stands.
			_store.Delete();
			// Evaluate(null) is the free state; only its message is swapped for the server's.
			var after = Evaluate(null);
			State = after with
			{
				Message = string.IsNullOrWhiteSpace(answer.Message) ? after.Message : answer.Message,
			};
		}

		// LicenceState is compared by value, so an answer that changes nothing raises no event.
		if (State != before)
		{
			Changed?.Invoke();
			return true;
		}
		return false;
	}

	/// <summary>Re-evaluates, which is how a time-limited edition walks into its end.</summary>
	public void Refresh()
	{
		var before = State;
		State = Evaluate(_store.Load());
		// Only a status change raises the event; the trial's day count in the message can change
		// without one.
		if (before.Status != State.Status)
			Changed?.Invoke();
	}

	/// <summary>
	/// The licence question on its own, without touching storage or raising events —
	/// which is what makes it testable.
	/// </summary>
	public LicenceState Evaluate(string? licenceKey)
	{
		var free = Catalog.Edition(Catalog.FreeEdition)!;

		if (string.IsNullOrWhiteSpace(licenceKey))
			return new LicenceState
			{
				Status = LicenceStatus.Free,
				Edition = free,
				Message = "No licence key needed. Free to use, with no time limit.",
			};

		var payload = SignedEnvelope.Verify(licenceKey, _publicKey);
		LicencePayload? licence = null;
		if (payload is not null)
		{
			// A signed payload that is not a licence falls through to the server-code reader
			// rather than throwing.
			try { licence = JsonSerializer.Deserialize<LicencePayload>(payload, Json); }
			catch (JsonException) { }
		}
		// A key issued by the activation server, checked against that server's
		// own public key.
		if (licence is null && _serverKey is not null)
			licence = ServerActivationCode.Read(licenceKey, _serverKey);
		if (licence is null)
			return new LicenceState
			{
				Status = LicenceStatus.Invalid,
				Edition = free,
				Message = "This licence key is not valid. Check that it was copied completely.",
			};

		// The key is validly signed at this point, so an unknown edition means a newer catalog,
		// not a forgery.
		var edition = Catalog.Edition(licence.Edition);
		if (edition is null)
			return new LicenceState
			{
				Status = LicenceStatus.Invalid,
				Edition = free,
				Licence = licence,
				Message = "This licence is for an edition this version doesn't know. Update CaptureStudio.",
			};

		// A licence bound to a device works only on that device.
		if (licence.DeviceCode is { } mustBe && !string.Equals(mustBe, DeviceCode, StringComparison.OrdinalIgnoreCase))
			return new LicenceState
			{
				Status = LicenceStatus.WrongDevice,
				Edition = free,
				Licence = licence,
				Message = "This licence was issued for a different device.",
			};

		var now = _clock();

		// A trial that has run its course falls back to the free edition and
		// says why.
		if (licence.Edition == TrialEdition && licence.ExpiresUtc is { } trialEnds && now > trialEnds)
			return new LicenceState
			{
				Status = LicenceStatus.Expired,
				Edition = free,
				Licence = licence,
				Message = $"Your free trial ended on {trialEnds.LocalDateTime:d}. You are on the {free.Name} edition.",
			};

		// Days left, rounded up and never fewer than one.
		if (licence.Edition == TrialEdition)
		{
			// Rounded up and floored at one, so 0.2 days left reads "1 day" and a trial with no
			// end date reads "1 day" too.
			var left = Math.Max(1, (int)Math.Ceiling(((licence.ExpiresUtc ?? now) - now).TotalDays));
			return new LicenceState
			{
				Status = LicenceStatus.Active,
				Edition = edition,
				Licence = licence,
				Message = $"Free trial · {left} {(left == 1 ? "day" : "days")} left" +
					$" (until {licence.ExpiresUtc?.LocalDateTime:d})",
			};
		}

		// Trials never reach here; they expire with no grace period.
		if (licence.ExpiresUtc is { } ends && now > ends)
		{
			// Expiry restricts rather than shutting anything off: a grace period
			// first, then the free edition.
			var graceEnds = ends.AddDays(Catalog.GraceDays);
			// Inclusive: with GraceDays of 14 and expiry on the 1st, the 15th is still grace.
			if (now <= graceEnds)
				return new LicenceState
				{
					Status = LicenceStatus.GracePeriod,
					Edition = edition,
					Licence = licence,
					Message = $"Expired on {ends.LocalDateTime:d}. Keeps working until {graceEnds.LocalDateTime:d}; please renew.",
				};

			return new LicenceState
			{
				Status = LicenceStatus.Expired,
				Edition = free,
				Licence = licence,
				Message = $"Expired on {ends.LocalDateTime:d}. Using the {free.Name} edition.",
			};
		}

		// No expiry date means the licence never lapses.
		var validity = licence.ExpiresUtc is { } until ? $"valid until {until.LocalDateTime:d}" : "perpetual";
		return new LicenceState
		{
			Status = LicenceStatus.Active,
			Edition = edition,
			Licence = licence,
			Message = $"{edition.Name} · {validity}",
		};
	}
}
