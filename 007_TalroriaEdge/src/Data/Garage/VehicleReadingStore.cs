using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using static Talroria.Edge.Api.Garage.GarageSql;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// Persistence for odometer/engine-hour readings.
///
/// A reading never changes. A mistake is corrected by <see cref="VoidAsync"/>, which inserts a void
/// marker, and by recording the real reading — so the wrong one stays in the history for the record
/// that shows what was corrected. The current reading is simply the newest one that is not voided.
///
/// <para>Always called inside the caller's transaction, which commits or rolls back. A retry presents
/// the key and the payload hash before the vehicle is locked and validated, so no check can wrongly
/// refuse it; the insert itself runs under a savepoint.</para>
/// </summary>
public static class VehicleReadingStore {
    public const decimal MaxValue = 9_999_999m;

    public static readonly IReadOnlyList<string> ReadingTypes = new[] { "ODO_KM", "HOURS" };
    public static readonly IReadOnlyList<string> Phases       = new[] { "IN", "OUT", "MANUAL" };

    private const string IdempotencyIndex = "ux_garage_vehicle_reading_idempotency";
    private const string VoidIndex        = "ux_garage_vehicle_reading_void";

    private sealed class PrevRow     { public Guid Id { get; set; } public decimal Value { get; set; } public DateTime ReadAt { get; set; } }
    private sealed class KeyRow      { public Guid Id { get; set; } public string PayloadHash { get; set; } = ""; }
    private sealed class DocRow      { public Guid? VehicleId { get; set; } }
    private sealed class TargetRow   { public Guid Id { get; set; } public bool IsVoided { get; set; } }

    // ---------------------------------------------------------------- record

    /// <summary>Validate, then save the reading. The caller commits or rolls back.</summary>
    public static async Task<ReadingWriteOutcome> RecordAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid userId, ReadingWrite w, CancellationToken ct) {
        if (!ReadingTypes.Contains(w.ReadingType)) return Error("READING_TYPE_INVALID", "readingType must be ODO_KM or HOURS.");
        if (!Phases.Contains(w.Phase))             return Error("READING_PHASE_INVALID", "phase must be IN, OUT or MANUAL.");
        // The bounds are inclusive: 0 and 9,999,999 are accepted.
        if (w.Value < 0 || w.Value > MaxValue)     return Error("READING_VALUE_INVALID", "value must be between 0 and 9,999,999.");

        // A retry of an accepted save is recognised before anything else is judged — it must not be
        // refused because it is now also the highest value on record.
        if (w.IdempotencyKey != null) {
            // Runs before the vehicle lock and the below-last check, so a retry whose value is now
            // the highest on record still gets its original answer.
            var replay = await ReplayAsync(conn, tx, companyId, w, ct);
            if (replay != null) return replay;
        }

        // Lock the vehicle: it must exist, be ours, and be allowed to take a reading right now.
        var active = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition("""
SELECT is_active FROM garage_vehicle
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
FOR NO KEY UPDATE
""", new { Id = w.AssetId, CompanyId = companyId }, tx, cancellationToken: ct));
        // Null means no visible row (missing, deleted or another company's); false means the row
        // exists but is inactive.
        if (active == null) return Error("VEHICLE_NOT_FOUND", $"Vehicle {w.AssetId} not found.");
        if (active == false) return Error("VEHICLE_INACTIVE", "This vehicle is inactive. Reactivate it before recording a reading.");

        // The document shown in the forecourt is normally a document of this vehicle. A reading
        // recorded from a work order is linked to the order, so only a document of another vehicle
        // is refused — never one that has no vehicle on it.
        if (w.DocId is Guid docId) {
            var doc = await conn.QuerySingleOrDefaultAsync<DocRow>(new CommandDefinition("""
SELECT garage_vehicle_id AS VehicleId FROM doc
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""", new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
            if (doc == null) return Error("READING_DOC_NOT_FOUND", $"docId: document {docId} not found.");
            // A document with no vehicle passes; only one tied to a different vehicle is refused.
            if (doc.VehicleId is Guid owner && owner != w.AssetId)
                return Error("READING_DOC_ASSET_MISMATCH", "docId: that document is for another vehicle.");
        }

        var readAtUtc = w.ReadAt.UtcDateTime;

        // The reading immediately before this one decides whether a lower value is believable.
        var prev = await conn.QuerySingleOrDefaultAsync<PrevRow>(new CommandDefinition($"""
SELECT r.id AS Id, r.reading_value AS Value, r.read_at AS ReadAt
FROM garage_vehicle_reading r
WHERE r.company_id = @CompanyId AND r.garage_vehicle_id = @AssetId AND r.reading_type = @Type
  AND r.read_at <= @ReadAt AND {LiveReading("r")}
ORDER BY r.read_at DESC, r.row_version DESC
LIMIT 1
""", new { CompanyId = companyId, AssetId = w.AssetId, Type = w.ReadingType, ReadAt = readAtUtc }, tx, cancellationToken: ct));

        var warnings = new List<string>();
        // Equal values pass without a warning; only a strictly lower value needs confirmation.
        if (prev != null && w.Value < prev.Value) {
            // read_at comes back without a kind; it was stored from UtcDateTime, so it is marked
            // UTC before being shown.
            var prevAt = new DateTimeOffset(DateTime.SpecifyKind(prev.ReadAt, DateTimeKind.Utc));
            // Confirming the odd value with a note turns it into a business fact: replaced
            // hour-meter, corrected typo, or a genuinely new reference point after a repair.
            if (!w.ConfirmBelowLast)
                return new ReadingWriteOutcome(null, false, "READING_BELOW_LAST",
                    $"This reading ({Show(w.Value)}) is lower than the last one ({Show(prev.Value)} on {prevAt:yyyy-MM-dd}). " +
                    "Confirm it with a note (e.g. odometer replaced, last reading was a typo).",
                    prev.Id, prev.Value, prevAt, []);
            // A confirmed lower value still needs a non-blank note, because the note is what
            // explains it in the history.
            if (string.IsNullOrWhiteSpace(w.Note))
                return Error("NOTE_REQUIRED", "note: say why the reading is lower than the last one.");
            warnings.Add("READING_BELOW_LAST");
        }

        // SAVEPOINT so a duplicate-key race (two concurrent first calls with one key) can be turned
        // into the replay result instead of failing the whole request.
        await tx.SaveAsync("garage_reading_insert", ct);
        try {
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO garage_vehicle_reading (company_id, garage_vehicle_id, doc_id, reading_type, reading_value, phase, read_at,
                                   note, recorded_by, idempotency_key, payload_hash, updated_by)
VALUES (@CompanyId, @AssetId, @DocId, @Type, @Value, @Phase, @ReadAt,
        @Note, @UserId, @IdempotencyKey, @PayloadHash, @UserId)
RETURNING id
""", new {
                CompanyId = companyId, AssetId = w.AssetId, DocId = w.DocId, Type = w.ReadingType, Value = w.Value,
                Phase = w.Phase, ReadAt = readAtUtc, Note = w.Note ?? "", UserId = userId,
                w.IdempotencyKey, PayloadHash = w.PayloadHash ?? ""
            }, tx, cancellationToken: ct));
            await tx.ReleaseAsync("garage_reading_insert", ct);

            return new ReadingWriteOutcome(id, false, null, null, prev?.Id, prev?.Value,
                prev == null ? null : new DateTimeOffset(DateTime.SpecifyKind(prev.ReadAt, DateTimeKind.Utc)),
                warnings);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505" && ex.ConstraintName == IdempotencyIndex && w.IdempotencyKey != null) {
            // Rolling back to the savepoint clears the failed insert so the transaction can still
            // run the replay lookup; without it every later statement would fail as aborted.
            await tx.RollbackAsync("garage_reading_insert", ct);
            var replay = await ReplayAsync(conn, tx, companyId, w, ct);
            // A null replay here means the key row is not visible to this company, so the key is
            // reported as used rather than retried.
            return replay ?? Error("IDEMPOTENCY_CONFLICT", "idempotencyKey was already used for another reading.");
        }
    }

    /// <summary>Find the accepted reading, if this exact request was already saved.</summary>
    private static async Task<ReadingWriteOutcome?> ReplayAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, ReadingWrite w, CancellationToken ct) {
        var row = await conn.QuerySingleOrDefaultAsync<KeyRow>(new CommandDefinition("""
SELECT id AS Id, payload_hash AS PayloadHash FROM garage_vehicle_reading
WHERE company_id = @CompanyId AND idempotency_key = @Key
""", new { CompanyId = companyId, Key = w.IdempotencyKey }, tx, cancellationToken: ct));
        if (row == null) return null;
        // The hash is compared ordinally; the same key with any other payload is a conflict, never
        // a second reading.
        return StringComparer.Ordinal.Equals(row.PayloadHash, w.PayloadHash)
            ? new ReadingWriteOutcome(row.Id, true, null, null, null, null, null, [])
            : Error("IDEMPOTENCY_CONFLICT", "idempotencyKey was already used with a different reading.");
    }

    // ---------------------------------------------------------------- void

    /// <summary>Void one reading by recording a marker that points at it.</summary>
    public static async Task<ReadingWriteOutcome> VoidAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid userId, Guid readingId, string? reason, CancellationToken ct) {
        string why = reason?.Trim() ?? "";
        // The reason is measured after trimming, so whitespace alone counts as missing.
        if (why.Length == 0 || why.Length > 200)
            return Error("REASON_REQUIRED", "reason is required (up to 200 characters).");

        // Only non-marker readings can be voided; a void marker itself is reported as not found.
        var target = await conn.QuerySingleOrDefaultAsync<TargetRow>(new CommandDefinition("""
SELECT r.id AS Id,
       EXISTS (SELECT 1 FROM garage_vehicle_reading m
               WHERE m.corrects_id = r.id AND m.is_void AND NOT m.is_deleted) AS IsVoided
FROM garage_vehicle_reading r
WHERE r.id = @Id AND r.company_id = @CompanyId AND NOT r.is_void AND NOT r.is_deleted
""", new { Id = readingId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (target == null) return Error("READING_NOT_FOUND", $"Reading {readingId} not found.");
        if (target.IsVoided) return Error("READING_ALREADY_VOIDED", "This reading is already voided.");

        await tx.SaveAsync("garage_reading_void", ct);
        try {
            // The marker copies the target's fields and points at it through corrects_id, so the
            // voided reading itself is never changed.
            var markerId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
INSERT INTO garage_vehicle_reading (company_id, garage_vehicle_id, doc_id, reading_type, reading_value, phase, read_at,
                                   corrects_id, is_void, note, recorded_by, updated_by)
SELECT r.company_id, r.garage_vehicle_id, r.doc_id, r.reading_type, r.reading_value, r.phase, now(),
       r.id, true, @Reason, @UserId, @UserId
FROM garage_vehicle_reading r
WHERE r.id = @Id AND r.company_id = @CompanyId AND NOT r.is_void AND NOT r.is_deleted
RETURNING id
""", new { Id = readingId, CompanyId = companyId, Reason = why, UserId = userId }, tx, cancellationToken: ct));
            await tx.ReleaseAsync("garage_reading_void", ct);

            // A null id means the target vanished between the check and the insert, and is
            // reported as not found.
            return markerId is Guid m
                ? new ReadingWriteOutcome(m, false, null, null, null, null, null, [])
                : Error("READING_NOT_FOUND", $"Reading {readingId} not found.");
        }
        catch (PostgresException ex) when (ex.SqlState == "23505" && ex.ConstraintName == VoidIndex) {
            await tx.RollbackAsync("garage_reading_void", ct);
            return Error("READING_ALREADY_VOIDED", "This reading is already voided.");
        }
    }

    // Helpers

    private static string LiveReading(string alias)                    => GarageSql.LiveReading(alias);
    /// <summary>
    /// Up to four decimals, grouped, invariant culture: 12345.5 shows as "12,345.5".
    /// </summary>
    private static string Show(decimal value)                          => value.ToString("#,0.####", CultureInfo.InvariantCulture);
    private static ReadingWriteOutcome Error(string code, string message) => new(null, false, code, message, null, null, null, []);
}
