/*
 * Loads a signed `.zlic` license and decides which features and limits the process may use. The
 * text is split by `LicenseFile.TryParse` and its JSON is rewritten into canonical bytes. The
 * Ed25519 signature is checked over those canonical bytes, then the payload is read into
 * `LicensePayload` and its product and expiry are checked. `Seal` publishes the resulting
 * features, caps and state under `_gate`, and any failure goes through `Fail`, which empties them.
 * `Has`, `Cap` and `Info` read that published state under the same lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

public sealed class LicenseAgent : IEntitlements
{
    public const string ExpectedProduct = "TALRORIA-GARAGE";

    private readonly ISeatCounter _seats;
    private readonly ClockAnchor _anchor;
    private readonly ILogger<LicenseAgent>? _log;
    /// <summary>
    /// Injectable time source, so tests can fix "now" for the expiry, grace and rollback checks.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Guards the swap of features, caps, grace end, `State`, `Reason` and `ExpiresAt`, so a reader
    /// holding the lock never sees values from two different loads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole by `Seal` or `Fail` and never changed in place, so a reader holding the
    /// lock sees one complete set.
    /// </summary>
    private HashSet<Feature> _features = new();
    private Dictionary<Limit, int> _caps = new();
    private DateTimeOffset? _graceEndsAt;

    public LicenseState State { get; private set; } = LicenseState.Invalid;
    public string Reason { get; private set; } = "no license loaded";
    public DateOnly ExpiresAt { get; private set; } = DateOnly.MinValue;

    public LicenseInfo Info
    {
        // Taking the lock makes the four values in the record belong to the same load.
        get { lock (_gate) return new LicenseInfo(State, Reason, ExpiresAt, _graceEndsAt); }
    }

    /// <summary>
    /// L'agent di licenza deve poter funzionare anche senza contatore seat reale
    /// (dev/test headless), quindi il contatore seats è opzionale e default in-memory.
    /// </summary>
    public LicenseAgent(ISeatCounter? seats = null, ClockAnchor? anchor = null,
        ILogger<LicenseAgent>? logger = null, Func<DateTimeOffset>? utcNow = null)
    {
        _seats = seats ?? new InMemorySeatCounter();
        _anchor = anchor ?? new ClockAnchor();
        _log = logger;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public bool Has(Feature f)
    {
        lock (_gate)
            return State is LicenseState.Valid or LicenseState.Grace or LicenseState.ReadOnly && _features.Contains(f);
    }

    public int Cap(Limit l)
    {
        // A limit that the license does not name, or any limit after a failed load, reads as 0.
        lock (_gate) return _caps.TryGetValue(l, out var v) ? v : 0;
    }

    /// <summary>
    /// Delegates to the seat counter without taking `_gate`.
    /// </summary>
    public int InUse(Limit l) => _seats.InUse(l);

    // ---------------------------------------------------------------- Load

    public LicenseState Load(string path, string publicKeyBase64)
    {
        try
        {
            if (!File.Exists(path))
                return Fail($"license file not found: {path}");
            return LoadFromText(File.ReadAllText(path), publicKeyBase64);
        }
        catch (Exception ex)
        {
            // Only the exception type name goes into `Reason`, not its message.
            return Fail($"license file unreadable: {ex.GetType().Name}");
        }
    }

    public LicenseState LoadFromText(string zlicContent, string publicKeyBase64)
    {
        try
        {
            if (!LicenseFile.TryParse(zlicContent, out var payloadUtf8, out var signature, out var parseError))
                return Fail(parseError ?? "malformed license file");

            JsonNode? obj;
            try { obj = JsonNode.Parse(LicenseFile.PayloadText(payloadUtf8)); }
            catch (Exception) { return Fail("license payload is not valid JSON"); }

            if (obj is null)
                return Fail("license payload is empty JSON");

            byte[] canonical;
            // The signature covers this canonical form, not the raw payload bytes. A payload that
            // differs only in whitespace or key order still verifies.
            try { canonical = Jcs.CanonicalizeToUtf8(obj); }
            catch (Exception) { return Fail("license payload cannot be canonicalized"); }

            if (!VerifySignature(canonical, signature, publicKeyBase64, out var sigError))
                return Fail($"{sigError}");

            LicensePayload? payload;
            // Deserialization reads the original bytes. Only the signature check uses the
            // canonical bytes.
            try { payload = JsonSerializer.Deserialize<LicensePayload>(payloadUtf8); }
            catch (Exception) { return Fail("license payload does not match the expected schema"); }

            if (payload is null)
                return Fail("license payload deserialized to null");

            if (!string.Equals(payload.Product, ExpectedProduct, StringComparison.Ordinal))
                return Fail($"wrong product '{payload.Product}' (expected {ExpectedProduct})");

            var now = _utcNow();

            // Anti-rollback di sistema (prima, così un clock tirato indietro forza READ-ONLY).
            var rollback = _anchor.IsRolledBack(now);
            // The rollback check runs before `Advance(now)`, so it sees the anchor as it stood
            // before this load.
            _anchor.Advance(now);

            // A negative `GraceDays` is clamped to 0, which makes `graceEnd` equal `ExpiresAt`.
            // With 14 grace days, a load 10 days after expiry gives Grace. A load 15 days after
            // expiry fails and records both dates.
            var graceDays = Math.Max(0, payload.GraceDays);
            var graceEnd = payload.ExpiresAt.AddDays(graceDays);

            LicenseState state;
            string? reason;
            // Both bounds are inclusive: `now` exactly at `ExpiresAt` is Valid, and exactly at
            // `graceEnd` is Grace.
            if (now <= payload.ExpiresAt)
            {
                state = LicenseState.Valid;
                reason = null;
            }
            else if (now <= graceEnd)
            {
                state = LicenseState.Grace;
                reason = $"license expired {payload.ExpiresAt:yyyy-MM-dd}; grace until {graceEnd:yyyy-MM-dd}";
            }
            else
            {
                return Fail(
                    $"license expired {payload.ExpiresAt:yyyy-MM-dd}; grace ended {graceEnd:yyyy-MM-dd}",
                    DateOnly.FromDateTime(payload.ExpiresAt.UtcDateTime),
                    graceEnd);
            }

            // This can only downgrade a Valid or Grace result, because a license past its grace
            // period has already returned through `Fail`. `Has` still grants features in ReadOnly.
            if (rollback)
            {
                // rollback override anche su scadenza colta come Grace/Valid
                state = LicenseState.ReadOnly;
                reason = "system clock is more than 24h behind the last known time (possible rollback)";
            }

            // Collections are built outside the lock and swapped in inside it.
            Seal(payload, state, reason, graceEnd);

            if (reason is not null)
                _log?.LogWarning("License state {State}: {Reason}", state, reason);
            else
                _log?.LogInformation("License {LicenseId} valid until {ExpiresAt:yyyy-MM-dd}",
                    payload.LicenseId, payload.ExpiresAt);

            return state;
        }
        catch (Exception ex)
        {
            return Fail($"license verification error: {ex.GetType().Name}");
        }
    }

    // ------------------------------------------------------------- helpers

    private static bool VerifySignature(byte[] canonicalPayload, byte[] signature, string publicKeyBase64,
        out string error)
    {
        error = "invalid signature";
        try
        {
            // Bad base64 throws here and is reported as "invalid public key". A decoded key of the
            // wrong size is reported the same way, before any verification.
            var raw = Convert.FromBase64String(publicKeyBase64);
            if (raw.Length != Ed25519PublicKeyParameters.KeySize)
            {
                error = $"invalid public key";
                return false;
            }
            var pub = new Ed25519PublicKeyParameters(raw, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(forSigning: false, pub);
            verifier.BlockUpdate(canonicalPayload, 0, canonicalPayload.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            error = "invalid public key";
            return false;
        }
    }

    /// <summary>
    /// Names the enums do not know are skipped with a debug log instead of failing the load.
    /// Duplicate features collapse in the set. Two limit names that map to the same member, such as
    /// "max_users" and "MaxUsers", leave the value of the one enumerated last.
    /// </summary>
    private void Seal(LicensePayload payload, LicenseState state, string? reason, DateTimeOffset graceEnd)
    {
        var features = new HashSet<Feature>();
        foreach (var raw in payload.Features ?? Array.Empty<string>())
            if (TryMapEnum(raw, out Feature mapped))
            {
                features.Add(mapped);
            }
            else
                _log?.LogDebug("Ignoring unknown feature '{Name}' in license", raw);

        foreach (var pack in payload.Packs ?? Array.Empty<string>())
            if (TryMapEnum("Pack" + pack, out Feature packed))
                features.Add(packed);
            else
                _log?.LogDebug("Ignoring unknown pack '{Name}' in license", pack);

        var limits = new Dictionary<Limit, int>();
        foreach (var (raw, count) in payload.Limits ?? new Dictionary<string, int>())
            if (TryMapEnum(raw, out Limit mapped))
                limits[mapped] = count;
            else
                _log?.LogDebug("Ignoring unknown limit '{Name}' in license", raw);

        lock (_gate)
        {
            _features = features;
            _caps = limits;
            _graceEndsAt = graceEnd;
            State = state;
            Reason = reason!;
            ExpiresAt = DateOnly.FromDateTime(payload.ExpiresAt.UtcDateTime);
        }
    }

    /// <summary>
    /// Qualsiasi fallimento di verifica chiude tutto e porta a READ-ONLY.
    /// </summary>
    private LicenseState Fail(string reason, DateOnly? expiresAt = null, DateTimeOffset? graceEndsAt = null)
    {
        lock (_gate)
        {
            _features = new HashSet<Feature>();
            _caps = new Dictionary<Limit, int>();
            _graceEndsAt = graceEndsAt;
            State = LicenseState.Invalid;
            Reason = reason;
            if (expiresAt is { } exp)
                ExpiresAt = exp;
        }
        // Logged after releasing the lock, so logging does not hold `_gate`.
        _log?.LogError("License verification failed → READ-ONLY: {Reason}", reason);
        return LicenseState.Invalid;
    }

    /// <summary>
    /// Converte un nome PascalCase (es. <c>RemoteMaintenance</c>) in un membro
    /// di un <see cref="Enum"/>. Normalizza anche nomi con trattini/underscore
    /// e case misto. Restituisce <c>false</c> se il nome non corrisponde a
    /// nessun membro noto o è vuoto.
    /// </summary>
    private static bool TryMapEnum<TEnum>(string? name, out TEnum value) where TEnum : struct, Enum
    {
        value = default!;
        // Trimming happens after the separators are removed, so inner spaces remain and "Remote
        // Maintenance" does not match.
        if (string.IsNullOrWhiteSpace(name)) return false;

        // Normalizza: togli separatori comuni e spazi, mantieni Pascal.
        var normalised = name.Replace("_", "", StringComparison.Ordinal)
                             .Replace("-", "", StringComparison.Ordinal)
                             .Trim();
        if (normalised.Length == 0) return false;

        // Il primo carattere deve essere una lettera (esclude valori numerici).
        if (!char.IsLetter(normalised[0])) return false;

        // `IsDefined` rejects values that parse but are not a single declared member. For example,
        // "remote-maintenance" becomes "remotemaintenance" and matches `RemoteMaintenance`
        // ignoring case.
        return Enum.TryParse(normalised, ignoreCase: true, out value) && Enum.IsDefined(value);
    }
}
