namespace Talroria.Edge.Api;

using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

internal static partial class MigrationApi
{
    // The worklist row shape: the payload itself never leaves the server on a listing.
    private const string ListColumns =
        """
id, batch_ref AS "batch", source_system AS "sourceSystem", source_table AS "sourceTable", source_id AS "sourceId", doc_type AS "docType",
source_date::text AS "sourceDate", source_number AS "sourceNumber", party_name AS "partyName", amount, reason_code AS "reasonCode",
reason_text AS "reasonText", status, posted_doc_id AS "postedDocId", last_error AS "lastError", attempt_count AS "attempts",
resolved_at AS "resolvedAt", note, (proposed_fix IS NOT NULL) AS "hasProposedFix", (corrected_payload IS NOT NULL) AS "hasCorrection"
""";

    // Text fields have bounded lengths on the original tables: cut at the door, not with an
    // opaque database error. Codes are folded to the case they are stored in.
    private static string Trunc(string v, int max) =>
        string.IsNullOrEmpty(v) ? "" : v.Length > max ? v[..max] : v;

    private static string? CleanSystem(string? v)
    {
        // Input is upper-cased before checking because codes are stored upper-case. For example, "
        // ab_1 " becomes "AB_1", while a single character or a hyphen yields null.
        var s = (v ?? "").Trim().ToUpperInvariant();
        return s.Length is >= 2 and <= 20 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? s : null;
    }

    private static string? CleanTable(string? v)
    {
        // Table names keep their case but, unlike systems, may contain '-'. They run from 1 to 60
        // characters.
        var s = (v ?? "").Trim();
        return s.Length is >= 1 and <= 60 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-') ? s : null;
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses. A single-digit month or day, or a trailing time,
    /// gives null.
    /// </summary>
    private static DateOnly? ParseDate(string? v) =>
        DateOnly.TryParseExact((v ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    // One audit_log entry for an event in an exception's life.
    private static async Task AuditAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid userId, string ev, Guid entityId, object data, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
VALUES (@CompanyId, @UserId, @Event, 'migration_exception', @EntityId, @Data::jsonb)
""",
            new
            {
                CompanyId = companyId,
                UserId = userId,
                Event = ev,
                EntityId = entityId,
                Data = JsonSerializer.Serialize(data, WebJson)
            }, tx, cancellationToken: ct));

    // A migration run leaves two bookkeepings. legacy_map says "this row of the OLD system is
    // already these records here". exceptions are the rows that could not be carried over: the
    // worklist plus the trail of what was examined and how it was dealt with.

    // ---- the mapping (legacy_map) ------------------------------------------------------
    public static async Task<IResult> MapLookupAsync(MapKeys req, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Both keys are cleaned the same way as on upsert, so a lookup matches the stored
        // upper-case system.
        var system = CleanSystem(req.SourceSystem);
        var table = CleanTable(req.SourceTable);
        if (system is null || table is null)
            return ApiErrors.Validation("sourceSystem and sourceTable are required.");
        // An empty or missing id list answers with an empty list without touching the database.
        if (req.Ids is not { Count: > 0 })
            return Results.Ok(new List<object>());
        // The 5000 cap bounds the array sent to ANY(@Ids) in one statement.
        if (req.Ids.Count > 5000)
            return ApiErrors.Validation("send at most 5000 ids per call.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
SELECT source_id AS "sourceId", status, entity_type AS "entityType", entity_id AS "entityId", content_hash AS "contentHash"
FROM legacy_map
WHERE company_id = @CompanyId AND source_system = @System AND source_table = @Table AND source_id = ANY(@Ids) AND NOT is_deleted
""",
            new { CompanyId = companyId, System = system, Table = table, Ids = req.Ids.ToArray() }, cancellationToken: ct));
        // Ids with no live mapping are simply absent from the result. The caller tells "not yet
        // migrated" from the missing ids.
        return Results.Ok(rows.ToList());
    }

    public static async Task<IResult> MapUpsertAsync(MapUpsertRequest req, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // An empty batch returns zero counts before any company lookup or connection.
        if (req.Items is null || req.Items.Count == 0)
            return Results.Ok(new { written = 0, refusedCount = 0 });
        if (req.Items.Count > 5000)
            return ApiErrors.Validation("send at most 5000 items per call.");
        // Every item is validated before the transaction opens. One bad item rejects the whole
        // batch and nothing is written, so a partial upsert is never committed.
        foreach (var m in req.Items)
        {
            if (CleanSystem(m.SourceSystem) is null || CleanTable(m.SourceTable) is null ||
                string.IsNullOrWhiteSpace(m.SourceId))
                return ApiErrors.Validation("every item needs sourceSystem, sourceTable and sourceId.");
            if (!MapStatuses.Contains((m.Status ?? "").Trim().ToUpperInvariant()))
                return ApiErrors.Validation($"{m.SourceId}: status must be CREATED, UNCHANGED, REJECTED or SKIPPED.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // UNLESS the row currently records CREATED or UNCHANGED: those are facts (a document
        // stands, or the import has been verified), never downgraded by a later status step.
        // A row that is not overwritten counts as refused.
        var written = 0;
        foreach (var i in req.Items)
        {
            // Status cannot be null here: the validation loop already rejected any item whose
            // trimmed, upper-cased status is not in MapStatuses.
            var status = i.Status.Trim().ToUpperInvariant();
            // ExecuteAsync returns 1 whether the row was inserted or updated, and 0 when the ON
            // CONFLICT guard keeps a CREATED or UNCHANGED row. That 0 is how a refused item shows
            // up in the reply without a separate query.
            written += await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO legacy_map (company_id, source_system, source_table, source_id, entity_type, entity_id, status, content_hash, batch_ref, message, updated_by)
VALUES (@CompanyId, @System, @Table, @SourceId, @EntityType, @EntityId, @Status, @Hash, @Batch, @Message, @UserId)
ON CONFLICT (company_id, source_system, source_table, source_id) WHERE NOT is_deleted DO UPDATE SET
  entity_type = EXCLUDED.entity_type, entity_id = EXCLUDED.entity_id, status = EXCLUDED.status,
  content_hash = EXCLUDED.content_hash, batch_ref = EXCLUDED.batch_ref, message = EXCLUDED.message,
  updated_by = EXCLUDED.updated_by, updated_at = now()
WHERE legacy_map.status NOT IN ('CREATED', 'UNCHANGED') OR EXCLUDED.status IN ('CREATED', 'UNCHANGED')
""",
                new
                {
                    CompanyId = companyId,
                    System = CleanSystem(i.SourceSystem),
                    Table = CleanTable(i.SourceTable),
                    SourceId = Trunc(i.SourceId, 120),
                    EntityType = string.IsNullOrWhiteSpace(i.EntityType) ? null : Trunc(i.EntityType, 40),
                    EntityId = i.EntityId,
                    Status = status,
                    Hash = Trunc(i.ContentHash, 80),
                    Batch = Trunc(i.BatchRef, 80),
                    Message = Trunc(i.Message, 600),
                    UserId = userId
                }, tx, cancellationToken: ct));

            // A CREATED mapping is proof the document stands, whatever the exception list says:
            // an exception row for the same source that is still OPEN or CORRECTED is closed as
            // POSTED, so the worklist never shows a row that is already on the books.
            if (status == "CREATED" && string.Equals(i.EntityType, "doc", StringComparison.OrdinalIgnoreCase))
                await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE migration_exception SET status = 'POSTED', posted_doc_id = @EntityId, resolved_at = now(), resolved_by = @UserId,
       note = CASE WHEN note = '' THEN 'replayed clean by the migration tool' ELSE note END, updated_by = @UserId, updated_at = now()
WHERE company_id = @CompanyId AND source_system = @System AND source_table = @Table AND source_id = @SourceId
  AND status IN ('OPEN', 'CORRECTED') AND NOT is_deleted
""",
                    new
                    {
                        CompanyId = companyId,
                        System = CleanSystem(i.SourceSystem),
                        Table = CleanTable(i.SourceTable),
                        SourceId = Trunc(i.SourceId, 120),
                        i.EntityId,
                        UserId = userId
                    }, tx, cancellationToken: ct));
        }
        // Mappings and the exception closures they trigger commit together. A CREATED mapping
        // never exists without its matching exception being closed.
        await tx.CommitAsync(ct);
        // refusedCount is derived, not counted. With 10 items and 7 rows affected, the reply is
        // written 7, refusedCount 3.
        return Results.Ok(new { written, refusedCount = req.Items.Count - written });
    }

    public static async Task<IResult> MapSummaryAsync(string? sourceSystem, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A sourceSystem that fails CleanSystem becomes NULL, and the summary then covers every
        // system rather than returning nothing.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
SELECT source_system AS "sourceSystem", source_table AS "sourceTable", status, COUNT(*)::int AS "count"
FROM legacy_map WHERE company_id = @CompanyId AND NOT is_deleted AND (@System::text IS NULL OR source_system = @System)
GROUP BY 1, 2, 3 ORDER BY 1, 2, 3
""",
            new { CompanyId = companyId, System = CleanSystem(sourceSystem) }, cancellationToken: ct));
        return Results.Ok(rows.ToList());
    }

    // ---- the exception list ------------------------------------------------------------
    // One call per batch of rejected rows. A new source row opens an exception, an OPEN one is
    // refreshed with the new details, and re-sending a row that is no longer OPEN does not touch
    // it, so a corrected row is never reopened by a late retry. Intake never creates a document.
    public static async Task<IResult> IntakeAsync(IntakeRequest req, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // The intake cap of 1000 is lower than the mapping cap. Each item costs a locked lookup, a
        // write, an audit entry and two draft statements.
        if (req.Items is null || req.Items.Count == 0)
            return Results.Ok(new { created = 0, refreshed = 0, kept = 0 });
        if (req.Items.Count > 1000)
            return ApiErrors.Validation("send at most 1000 items per call.");
        foreach (var i in req.Items)
        {
            // A reason code is required because it is upper-cased and grouped on in the summary
            // and list filters.
            if (CleanSystem(i.SourceSystem) is null || CleanTable(i.SourceTable) is null ||
                string.IsNullOrWhiteSpace(i.SourceId) || string.IsNullOrWhiteSpace(i.ReasonCode))
                return ApiErrors.Validation("every item needs sourceSystem, sourceTable, sourceId and reasonCode.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        var created = 0; var refreshed = 0; var kept = 0;
        foreach (var i in req.Items)
        {
            // An open exception OWNS its (system, table, id): a rerun of the same source row
            // refreshes the exam instead of opening a second one, and the reconciliation
            // "what is left to carry over?" has exactly one honest answer per source row.
            var system = CleanSystem(i.SourceSystem)!;
            var table = CleanTable(i.SourceTable)!;
            var sid = Trunc(i.SourceId, 120);
            // FOR UPDATE locks the existing exception until commit. A concurrent intake of the
            // same source row waits here instead of reading the same status and writing over the
            // same row. When no row exists yet, nothing is locked.
            var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Status)?>(new CommandDefinition(
                """
SELECT id, status FROM migration_exception
WHERE company_id = @CompanyId AND source_system = @System AND source_table = @Table AND source_id = @Sid AND NOT is_deleted
FOR UPDATE
""",
                new { CompanyId = companyId, System = system, Table = table, Sid = sid }, tx, cancellationToken: ct));

            // The same cleaned values feed both the insert and the refresh, so an exception reads
            // identically whichever path wrote it.
            var args = new
            {
                CompanyId = companyId,
                System = system,
                Table = table,
                Sid = sid,
                Batch = Trunc(i.BatchRef, 80),
                DocType = Trunc(i.DocType, 12).ToUpperInvariant(),
                SourceDate = ParseDate(i.SourceDate),
                Number = Trunc(i.SourceNumber, 60),
                Party = Trunc(i.PartyName, 200),
                i.Amount,
                Reason = Trunc(i.ReasonCode, 60).ToUpperInvariant(),
                ReasonText = Trunc(i.ReasonText, 800),
                Original = i.Original is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } o ? o.GetRawText() : "{}",
                Proposed = i.Proposed is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } pp ? pp.GetRawText() : null,
                UserId = userId
            };
            // No live row for this source means a new exception. Soft-deleted rows are excluded by
            // the lookup, so a deleted exception does not block a new one.
            if (existing == null)
            {
                var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    """
INSERT INTO migration_exception (company_id, batch_ref, source_system, source_table, source_id, doc_type, source_date, source_number,
                                 party_name, amount, reason_code, reason_text, original_payload, proposed_fix, updated_by)
VALUES (@CompanyId, @Batch, @System, @Table, @Sid, @DocType, @SourceDate, @Number, @Party, @Amount, @Reason, @ReasonText,
        @Original::jsonb, @Proposed::jsonb, @UserId)
RETURNING id
""",
                    args, tx, cancellationToken: ct));
                // The birth of an exception is logged with its source row and reason: the verb
                // already says what happened.
                await AuditAsync(conn, tx, companyId, userId, "migration.exception.opened", id,
                    new { system, table, sid, args.Reason }, ct);
                // created, refreshed and kept always add up to the number of items, since every
                // item takes exactly one branch.
                created++;
            }
            else if (existing.Value.Status == "OPEN")
            {
                // A refresh replaces every examined field, including a proposed fix absent from
                // the new payload, which becomes NULL. The last rerun wins.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE migration_exception SET batch_ref = @Batch, doc_type = @DocType, source_date = @SourceDate, source_number = @Number,
       party_name = @Party, amount = @Amount, reason_code = @Reason, reason_text = @ReasonText,
       original_payload = @Original::jsonb, proposed_fix = @Proposed::jsonb, updated_by = @UserId, updated_at = now()
WHERE id = @Id
""",
                    new { Id = existing.Value.Id, args.Batch, args.DocType, args.SourceDate, args.Number, args.Party,
                          args.Amount, args.Reason, args.ReasonText, args.Original, args.Proposed, args.UserId }, tx, cancellationToken: ct));
                refreshed++;
            }
            else
                kept++;

            // A refused attempt may have staged an unposted draft: it stood for an invoice that
            // is not on the books, and would sit next to the row the human corrects. This retires
            // its draft and frees its key, so the corrected attempt under a fresh key is a
            // genuinely fresh attempt. A draft with a journal entry fails the guarded soft-delete.
            if (!string.IsNullOrWhiteSpace(i.IdempotencyKey))
                await RetireOrphanDraftAsync(conn, tx, companyId, i.IdempotencyKey.Trim(), ct);
        }
        // Exceptions, their audit entries and draft retirements commit as one unit. A failure on
        // any item leaves the whole batch unwritten.
        await tx.CommitAsync(ct);
        return Results.Ok(new { created, refreshed, kept });
    }

    // An unposted draft taken for an attempt the client is now refusing is a second, unposted
    // document for the same invoice: left standing, it duplicates the next correction. It is
    // soft-deleted only while genuinely unposted and the key is freed, so the human's correction,
    // resubmitting under a fresh key, posts cleanly. The draft and its idempotency row go
    // together: the two always describe the same attempt.
    private static async Task RetireOrphanDraftAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string key, CancellationToken ct)
    {
        // The draft is retired before the key row is deleted. The draft is found only through
        // doc_submit_idempotency.doc_id, so reversing the two steps would lose the link and leave
        // the draft standing.
        await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE doc SET is_deleted = true, updated_at = now()
WHERE company_id = @CompanyId AND status = 'DRAFT' AND NOT is_deleted
  AND id IN (SELECT doc_id FROM doc_submit_idempotency WHERE company_id = @CompanyId AND idempotency_key = @Key AND doc_id IS NOT NULL AND status <> 'POSTED')
  AND NOT EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = doc.id)
""",
            new { CompanyId = companyId, Key = key }, tx, cancellationToken: ct));
        // Rows whose status is POSTED survive both statements. A key that really posted keeps
        // blocking a duplicate post.
        await conn.ExecuteAsync(new CommandDefinition(
            """
DELETE FROM doc_submit_idempotency -- not soft-deleted: a retired key would block the corrected re-post (unique key), and a refused attempt posted nothing
WHERE company_id = @CompanyId AND idempotency_key = @Key AND status <> 'POSTED'
""",
            new { CompanyId = companyId, Key = key }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Filters that are blank are passed as NULL, and each SQL predicate treats NULL as "no
    /// filter". A from or to date that does not parse is also dropped to NULL rather than rejected.
    /// </summary>
    public static async Task<IResult> ListAsync(string? status, string? reason, string? docType, string? q,
        string? from, string? to, int? page, int? size, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        // page 0 or a negative page becomes 1, and size is kept between 1 and 500. For example,
        // page 3 with size 50 gives Offset (3-1)*50 = 100.
        var pg = Math.Max(1, page ?? 1);
        var sz = Math.Clamp(size ?? 50, 1, 500);
        var args = new
        {
            CompanyId = companyId,
            Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant(),
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim().ToUpperInvariant(),
            DocType = string.IsNullOrWhiteSpace(docType) ? null : docType.Trim().ToUpperInvariant(),
            // ILIKE wildcards typed by the caller are stripped rather than escaped: this is a
            // maintenance screen of an internal tool.
            Q = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim().Replace("%", "").Replace("_", "") + "%",
            From = ParseDate(from),
            To = ParseDate(to),
            Offset = (pg - 1) * sz,
            Size = sz
        };
        await using var conn = await db.OpenConnectionAsync(ct);
        var total = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
SELECT COUNT(*) FROM migration_exception WHERE company_id = @CompanyId AND NOT is_deleted
AND (@Status::text IS NULL OR status = @Status) AND (@Reason::text IS NULL OR reason_code = @Reason)
AND (@DocType::text IS NULL OR doc_type = @DocType)
AND (@Q::text IS NULL OR source_number ILIKE @Q OR party_name ILIKE @Q OR source_id ILIKE @Q OR reason_text ILIKE @Q)
AND (@From::date IS NULL OR source_date >= @From) AND (@To::date IS NULL OR source_date <= @To)
""", args, cancellationToken: ct));
        // The count and the page are two separate statements outside any transaction. A write in
        // between can make total disagree with the items returned.
        var rows = await conn.QueryAsync(new CommandDefinition("SELECT " + ListColumns +
            """
 FROM migration_exception WHERE company_id = @CompanyId AND NOT is_deleted
AND (@Status::text IS NULL OR status = @Status) AND (@Reason::text IS NULL OR reason_code = @Reason)
AND (@DocType::text IS NULL OR doc_type = @DocType)
AND (@Q::text IS NULL OR source_number ILIKE @Q OR party_name ILIKE @Q OR source_id ILIKE @Q OR reason_text ILIKE @Q)
AND (@From::date IS NULL OR source_date >= @From) AND (@To::date IS NULL OR source_date <= @To) ORDER BY source_date NULLS FIRST, source_number, id OFFSET @Offset LIMIT @Size
""", args, cancellationToken: ct));
        // The ORDER BY ends in id, which makes the order total. Rows with equal date and number
        // therefore do not shift between pages as OFFSET advances.
        return Results.Ok(new { total, page = pg, size = sz, items = rows.ToList() });
    }

    public static async Task<IResult> SummaryAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // COALESCE makes a group whose amounts are all NULL report 0 rather than null.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
SELECT reason_code AS "reasonCode", doc_type AS "docType", status, COUNT(*)::int AS "count", COALESCE(SUM(amount), 0) AS "amount"
FROM migration_exception WHERE company_id = @CompanyId AND NOT is_deleted
GROUP BY 1, 2, 3 ORDER BY 1, 2, 3
""",
            new { CompanyId = companyId }, cancellationToken: ct));
        // closedOut counts SKIPPED and WRITTEN_OFF together. Any other status appears only in
        // byReason.
        var totals = await conn.QuerySingleAsync(new CommandDefinition(
            """
SELECT COUNT(*) FILTER (WHERE status = 'OPEN')::int AS "open", COUNT(*) FILTER (WHERE status = 'CORRECTED')::int AS "corrected",
       COUNT(*) FILTER (WHERE status = 'POSTED')::int AS "posted", COUNT(*) FILTER (WHERE status IN ('SKIPPED', 'WRITTEN_OFF'))::int AS "closedOut"
FROM migration_exception WHERE company_id = @CompanyId AND NOT is_deleted
""",
            new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(new { totals, byReason = rows.ToList() });
    }
}
