/*
 * Serves the HTTP handlers for import runs, which a client drives in order: start a batch, report
 * per-row outcomes in chunks, complete it, then list, read or roll it back. StartAsync inserts an
 * import_batch row and points out an earlier completed run of the same file hash. AddRowsAsync
 * appends import_batch_row records while the batch is RUNNING, and CompleteAsync tallies those
 * rows into the batch counts. RollbackAsync plans and applies undo for CREATED rows. Row intake
 * and rollback share the Undo map and CreatedByRunAsync, and every handler scopes its batch lookup
 * to the company id from the request scope.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Import runs: start a run, send rows, complete, roll back.</summary>
internal static class ImportApi
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// These are the accepted row outcomes. The comparison is ordinal, so AddRowsAsync trims and
    /// upper-cases each action before the lookup, and CompleteAsync later counts REJECTED and
    /// SKIPPED together as rejected.
    /// </summary>
    private static readonly HashSet<string> Actions = new(StringComparer.Ordinal)
    { "CREATED", "UPDATED", "UNCHANGED", "REJECTED", "SKIPPED" };

    /// <summary>
    /// This is the body for StartAsync. Entity is passed through NormalizeEntity, Mode defaults to
    /// CREATE and Source to FILE (cut to 12 characters). FileName is trimmed and cut to 200
    /// characters, and a missing or negative RowCount is stored as 0.
    /// </summary>
    public sealed record ImportBatchStart(string Entity, string? Source = null, string? Mode = null,
        string? FileName = null, string? FileHash = null, int? RowCount = null);

    /// <summary>
    /// Line is the key that makes re-sent rows idempotent, and Action must be one of Actions.
    /// EntityId is required when Action is CREATED, and Before is stored as jsonb unless it is JSON
    /// null or absent.
    /// </summary>
    public sealed record ImportRowReport(int Line, string Key, string Action, Guid? EntityId = null,
        JsonElement? Before = null, string? Message = null);

    /// <summary>
    /// A null or empty Rows list makes AddRowsAsync answer inserted 0 without opening a connection.
    /// </summary>
    public sealed record ImportRowsRequest(List<ImportRowReport>? Rows = null);

    /// <summary>How each importable record type is undone: the table to delete, and of course the
    ///  "is it used elsewhere" check that turns such a delete into a deactivation instead.</summary>
    private sealed record EntityUndo(string Table, string UsedSql);

    private static readonly Dictionary<string, EntityUndo> Undo = new(StringComparer.Ordinal)
    {
        ["customers"] = new("party",
            "SELECT EXISTS (SELECT 1 FROM doc WHERE party_id = @Id AND NOT is_deleted) OR EXISTS (SELECT 1 FROM gl_entry WHERE party_id = @Id)"),
        ["suppliers"] = new("party",
            "SELECT EXISTS (SELECT 1 FROM doc WHERE party_id = @Id AND NOT is_deleted) OR EXISTS (SELECT 1 FROM gl_entry WHERE party_id = @Id)"),
        ["items"] = new("item",
            "SELECT EXISTS (SELECT 1 FROM stock_ledger WHERE item_id = @Id) OR EXISTS (SELECT 1 FROM doc_line WHERE item_id = @Id AND NOT is_deleted)"),
        ["accounts"] = new("account",
            "SELECT EXISTS (SELECT 1 FROM gl_entry WHERE account_id = @Id) OR EXISTS (SELECT 1 FROM account WHERE parent_id = @Id AND NOT is_deleted)"),
        ["item-groups"] = new("item_group",
            "SELECT EXISTS (SELECT 1 FROM item WHERE group_id = @Id AND NOT is_deleted) OR EXISTS (SELECT 1 FROM item_group WHERE parent_id = @Id AND NOT is_deleted)"),
        ["item-categories"] = new("item_category",
            "SELECT EXISTS (SELECT 1 FROM item WHERE category_id = @Id AND NOT is_deleted) OR EXISTS (SELECT 1 FROM item_category WHERE parent_id = @Id AND NOT is_deleted)"),
        ["payment-terms"] = new("payment_term",
            "SELECT EXISTS (SELECT 1 FROM doc d JOIN payment_term t ON t.id = @Id WHERE d.company_id = t.company_id AND d.extra->>'paymentTermCode' = t.code AND NOT d.is_deleted) OR EXISTS (SELECT 1 FROM payment_term WHERE id = @Id AND is_default)"),
        ["cost-centers"] = new("cost_center",
            "SELECT EXISTS (SELECT 1 FROM gl_entry WHERE cost_center_id = @Id) OR EXISTS (SELECT 1 FROM cost_center WHERE parent_id = @Id AND NOT is_deleted)"),
        ["bank-accounts"] = new("bank_account",
            "SELECT EXISTS (SELECT 1 FROM pdc WHERE bank_account_id = @Id AND NOT is_deleted)"),
        ["territories"] = new("territory",
            "SELECT EXISTS (SELECT 1 FROM party WHERE territory_id = @Id AND NOT is_deleted) OR EXISTS (SELECT 1 FROM fact_sales_line WHERE territory_id = @Id)"),
        ["price-lists"] = new("price_list",
            "SELECT EXISTS (SELECT 1 FROM doc WHERE price_list_id = @Id AND NOT is_deleted) OR EXISTS (SELECT 1 FROM party WHERE price_list_id = @Id AND NOT is_deleted)"),
        ["units"] = new("uom",
            "SELECT EXISTS (SELECT 1 FROM item WHERE base_uom = @Id AND NOT is_deleted)"),
    };

    /// <summary>
    /// Returns the trimmed, lower-cased name only when it has 2 to 40 characters, all ASCII
    /// letters, digits or '-', and returns null otherwise. For example, ' Item-Groups ' becomes
    /// 'item-groups', while 'items_x' gives null. In ListAsync a null result means no filter, so an
    /// invalid name lists every type.
    /// </summary>
    private static string? NormalizeEntity(string? value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        return v.Length >= 2 && v.Length <= 40 && v.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? v : null;
    }

    /// <summary>Which right a given import type needs to undo it - tied to the same rights
    ///  as the import itself (the WHOLE import is one activity).</summary>
    private static string RollbackPermission(string entity) => entity switch
    {
        "customers" => "sales.amend",
        "suppliers" => "purchase.amend",
        "items" or "units" or "item-groups" or "price-lists" or "item-categories" => "inventory.amend",
        "accounts" or "cost-centers" or "bank-accounts" => "accounting.amend",
        "territories" or "payment-terms" => "settings.amend",
        _ => entity.StartsWith("opening-", StringComparison.Ordinal) ? "accounting.cancel" : "settings.amend"
    };

    /// <summary>True when this record can have been created by this batch's run and exists
    ///  in the record type's table.</summary>
    private static async Task<bool> CreatedByRunAsync(NpgsqlConnection conn, string entity,
        Guid batchId, Guid companyId, Guid entityId, CancellationToken ct)
    {
        // Opening imports are checked against doc and other entities against their Undo table; an
        // entity in neither place gets no table.
        var table = IsOpeningEntity(entity) ? "doc"
            : Undo.TryGetValue(entity, out var u) ? u.Table : null;
        // With no table, both the prefix test and the existence query below are skipped and the id
        // is accepted.
        if (table is null)
            return true;                 // no table to check against
        // Ids are ordered by their leading part: a record whose id sorts before the batch's
        // own id was minted before this run started, so the run cannot have created it.
        const int prefix = 12;      // 48 bits
        // Both Guids are formatted as 32 lowercase hex digits without dashes, and their first 12
        // digits are compared ordinally. An entity id starting 0190a1b2c3d4 against a batch id
        // starting 0190a1b2c3d5 compares lower, so it is refused. Equal or higher prefixes go on
        // to the table check.
        if (string.CompareOrdinal(entityId.ToString("N")[..prefix], batchId.ToString("N")[..prefix]) < 0)
            return false;
        // Go back to the source table to prove the id...
        var sql = table == "uom"         // units are global
            ? "SELECT EXISTS (SELECT 1 FROM uom WHERE id = @Id)"
            : $"SELECT EXISTS (SELECT 1 FROM {table} WHERE id = @Id AND company_id = @CompanyId)";
        // The table name is either the literal doc or a value from the fixed Undo map, so the
        // interpolated SQL can only name one of those tables. CompanyId is bound even for the uom
        // query, which does not reference it.
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(sql,
            new { Id = entityId, CompanyId = companyId }, cancellationToken: ct));
    }

    /// <summary>
    /// Any entity beginning with opening- is treated as a document in doc. It is undone by
    /// cancellation instead of through the Undo map, and RollbackPermission asks accounting.cancel
    /// for it.
    /// </summary>
    private static bool IsOpeningEntity(string entity) => entity.StartsWith("opening-", StringComparison.Ordinal);

    /// <summary>Start a run: name the file (the FileHash heads off a double-click re-import)
    ///  and state the mode: CREATE, UPDATE or UPSERT.</summary>
    public static async Task<IResult> StartAsync(ImportBatchStart req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // All request validation happens before any database work, so a bad entity, mode or
        // over-long hash returns without opening a connection.
        var entity = NormalizeEntity(req.Entity);
        if (entity is null)
            return ApiErrors.Validation("entity is required (letters, digits and '-').");
        // The mode is upper-cased after trimming, so ' upsert ' is accepted as UPSERT.
        var mode = (req.Mode ?? "CREATE").Trim().ToUpperInvariant();
        if (mode is not ("CREATE" or "UPDATE" or "UPSERT"))
            return ApiErrors.Validation("mode must be CREATE, UPDATE or UPSERT.");
        // Source is free text: a blank value becomes FILE, and anything longer than 12 characters
        // is cut rather than rejected.
        var source = string.IsNullOrWhiteSpace(req.Source) ? "FILE" : req.Source!.Trim().ToUpperInvariant();
        if (source.Length > 12)
            source = source[..12];
        // The hash is lower-cased so that hex digests written in either case match earlier runs.
        // An empty hash skips the duplicate lookup entirely.
        var hash = (req.FileHash ?? "").Trim().ToLowerInvariant();
        if (hash.Length > 80)
            return ApiErrors.Validation("fileHash is too long.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Same file, same type -> hand back the earlier run instead of importing it again.
        // Only finished runs that actually DID something count - a run that never completed (or
        // one that ends ROLLED_BACK) must not block you when you've fixed the file and retry.
        object? duplicate = null;
        if (hash.Length > 0)
        {
            // Picks the newest matching batch. Because only created plus updated counts are
            // tested, a completed run whose rows were all UNCHANGED or REJECTED is not reported as
            // a duplicate.
            var prior = await conn.QueryFirstOrDefaultAsync(new CommandDefinition(
                @"SELECT id, started_at, status, created_count, updated_count FROM import_batch
WHERE company_id = @CompanyId AND entity = @Entity AND file_hash = @Hash AND NOT is_deleted
  AND status IN ('COMPLETED', 'PARTLY_ROLLED_BACK') AND (created_count + updated_count) > 0
ORDER BY started_at DESC LIMIT 1",
                new { CompanyId = companyId, Entity = entity, Hash = hash }, cancellationToken: ct));
            // The dynamic row is cast field by field into an anonymous object that becomes the
            // duplicate member of the response.
            if (prior is not null)
                duplicate = new { batchId = (Guid)prior.id, startedAt = (DateTime)prior.started_at,
                    created = (int)prior.created_count, updated = (int)prior.updated_count };
        }

        // A new batch is inserted even when a duplicate was found, so the caller receives both the
        // new id and the earlier run and decides whether to go on. Status and started_at are not
        // set here and so come from the table.
        var batchId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            @"INSERT INTO import_batch (company_id, entity, source, mode, file_name, file_hash, row_count, updated_by)
VALUES (@CompanyId, @Entity, @Source, @Mode, @FileName, @Hash, @RowCount, @UserId)
RETURNING id", new
        {
            CompanyId = companyId, Entity = entity, Source = source, Mode = mode,
            FileName = (req.FileName ?? "").Trim().Length > 200
                ? (req.FileName ?? "").Trim()[..200] : (req.FileName ?? "").Trim(),
            Hash = hash, RowCount = Math.Max(0, req.RowCount ?? 0), UserId = userId
        }, cancellationToken: ct));

        return Results.Ok(new { batchId, entity, duplicate });
    }

    /// <summary>Report the outcome of a chunk of rows (max 2000 per call). Re-sending the same
    ///  rows is safe: an already reported row number is ignored.</summary>
    public static async Task<IResult> AddRowsAsync(Guid id, ImportRowsRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (req.Rows is null || req.Rows.Count == 0)
            return Results.Ok(new { inserted = 0 });
        // The 2000-row cap is checked before any database work; a larger file has to be sent in
        // several calls to the same batch id.
        if (req.Rows.Count > 2000)
            return ApiErrors.Validation("send at most 2000 rows per call.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The batch is read as a nullable tuple, so a missing batch or one owned by another
        // company gives null and a 404. The stored entity drives the created-by-run check, not
        // anything in the request.
        var batch = await conn.QuerySingleOrDefaultAsync<(string Status, string Entity)?>(new CommandDefinition(
            "SELECT status, entity FROM import_batch WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (batch is null)
            return ApiErrors.NotFound($"Import batch {id} not found.");
        if (batch.Value.Status != "RUNNING")
            return ApiErrors.Conflict("IMPORT_BATCH_CLOSED",
                $"This import run is {batch.Value.Status}; start a new one.");
        // Every row is validated before anything is written, so a single bad action rejects the
        // whole chunk and stores none of it.
        foreach (var r in req.Rows)
            if (!Actions.Contains((r.Action ?? "").Trim().ToUpperInvariant()))
                return ApiErrors.Validation($"line {r.Line}: action must be CREATED, UPDATED, UNCHANGED, REJECTED or SKIPPED.");

        // A run may only mark CREATED records that it itself created - otherwise replaying a
        // bundled file (or crafted rows) points undo at unrelated seeded records and "rollback"
        // would wipe the company. Proved against the source table, not just the batch id.
        foreach (var r in req.Rows.Where(x => ((x.Action ?? "").Trim().ToUpperInvariant()) == "CREATED"))
            if (r.EntityId is null)
                return ApiErrors.Validation($"line {r.Line}: a CREATED row needs its entityId.");
            else if (!await CreatedByRunAsync(conn, batch.Value.Entity, id, companyId, r.EntityId.Value, ct))
                return ApiErrors.Validation($"line {r.Line}: that record was not created by this import run, so it is not recorded as created.");

        // Only the inserts share this transaction; the validation reads above run outside it. Each
        // insert is its own statement and adds 1 or 0 to inserted.
        var tx = await conn.BeginTransactionAsync(ct);
        var inserted = 0;
        try
        {
            foreach (var r in req.Rows)
            {
                // ON CONFLICT on (batch_id, line_no) for non-deleted rows turns a re-sent line
                // into a no-op that affects 0 rows. For example, re-sending a 500-row chunk of
                // which 200 were already stored gives inserted 300 and duplicates 200. A line
                // number repeated within one chunk keeps only its first row.
                inserted += await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO import_batch_row (company_id, batch_id, line_no, row_key, action, entity_id, before_values, message, updated_by)
VALUES (@CompanyId, @BatchId, @Line, @Key, @Action, @EntityId, @Before::jsonb, @Message, @UserId)
ON CONFLICT (batch_id, line_no) WHERE NOT is_deleted DO NOTHING",
                    new
                    {
                        CompanyId = companyId,
                        BatchId = id,
                        Line = r.Line,
                        Key = Trunc(r.Key, 120),
                        Action = r.Action.Trim().ToUpperInvariant(),
                        EntityId = r.EntityId,
                        Before = r.Before is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) }
                            ? r.Before.Value.GetRawText() : null,
                        Message = Trunc(r.Message, 600),
                        UserId = userId
                    }, transaction: tx, cancellationToken: ct));
            }
            await tx.CommitAsync(ct);
            return Results.Ok(new { inserted, duplicates = req.Rows.Count - inserted });
        }
        finally
        {
            // If an insert throws, disposing the uncommitted transaction rolls it back, so a
            // failed chunk leaves no partial rows behind. After a commit, disposing changes
            // nothing.
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Null or empty input becomes the empty string, never null. For example, a 700-character
    /// message with max 600 keeps its first 600 characters.
    /// </summary>
    private static string Trunc(string? v, int max) => string.IsNullOrEmpty(v) ? "" : v.Length <= max ? v : v[..max];

    /// <summary>Close a run and record its summary (counted from the rows that came in).</summary>
    public static async Task<IResult> CompleteAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The counts are recomputed from the stored rows in a single UPDATE, with SKIPPED folded
        // into rejected_count. The status = 'RUNNING' guard makes a second call match nothing, so
        // it returns 404 instead of counting again.
        var updated = await conn.ExecuteAsync(new CommandDefinition(@"UPDATE import_batch b SET
  created_count = c.created, updated_count = c.updated, unchanged_count = c.unchanged, rejected_count = c.rejected,
  status = 'COMPLETED', finished_at = now(), updated_by = @UserId
FROM (SELECT COUNT(*) FILTER (WHERE action = 'CREATED')::int AS created, COUNT(*) FILTER (WHERE action = 'UPDATED')::int AS updated,
             COUNT(*) FILTER (WHERE action = 'UNCHANGED')::int AS unchanged, COUNT(*) FILTER (WHERE action IN ('REJECTED', 'SKIPPED'))::int AS rejected
      FROM import_batch_row WHERE batch_id = @Id AND NOT is_deleted) c
WHERE b.id = @Id AND b.company_id = @CompanyId AND b.status = 'RUNNING' AND NOT b.is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        if (updated == 0)
            return ApiErrors.NotFound($"Import batch {id} not found or already closed.");
        // Return the same shape GetAsync returns so the front end can re-read either one uniformly.
        return await GetCoreAsync(conn, companyId, id, 1, 200, false, ct, canSeeDetail: true);
    }

    /// <summary>Recent import runs, newest first - optionally for one import type only.</summary>
    public static async Task<IResult> ListAsync(string? entity, int? limit, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor? users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var canSeeDetail = await CanSeeImportDetailAsync(scope, users, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // file_name is nulled in SQL unless the caller may see detail. The limit defaults to 50
        // and is clamped to 1..200, so a limit of 0 gives 1 and a limit of 1000 gives 200.
        var rows = await conn.QueryAsync(new CommandDefinition(@"
SELECT id, entity, source, mode, CASE WHEN @Detail THEN file_name END AS ""fileName"", row_count AS ""rowCount"", created_count AS ""created"", updated_count AS ""updated"",
       unchanged_count AS ""unchanged"", rejected_count AS ""rejected"", status, started_at AS ""startedAt"", finished_at AS ""finishedAt""
FROM import_batch
WHERE company_id = @CompanyId AND NOT is_deleted AND (@Entity::text IS NULL OR entity = @Entity)
ORDER BY started_at DESC LIMIT @Limit",
            new { CompanyId = companyId, Entity = NormalizeEntity(entity), Limit = Math.Clamp(limit ?? 50, 1, 200), Detail = canSeeDetail },
            cancellationToken: ct));
        return Results.Ok(rows.ToList());
    }

    /// <summary>Detailed import logs (which file, row by row, and the original values the
    ///  rollback restores from) are administrator-level - everyone else sees which run this
    ///  is, what was created and in what order, but not the file contents and not the
    ///  before-values (how the system arrived at a total is among what stays private).</summary>
    private static async Task<bool> CanSeeImportDetailAsync(RequestScope scope, IUserContextAccessor? users, CancellationToken ct)
    {
        // Uses the injected user accessor when one is present and falls back to the request scope
        // otherwise. A null user, or one without settings.create, sees no detail.
        var me = users is not null ? await users.GetAsync(ct) : await scope.UserAsync(ct);
        return me is not null && me.Has("settings.create");
    }

    /// <summary>One run with its row-by-row report and the outcome of any undo so far.</summary>
    public static async Task<IResult> GetAsync(Guid id, int? page, int? size, bool? rejectsOnly,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor? users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var canSeeDetail = await CanSeeImportDetailAsync(scope, users, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A page below 1 becomes 1, size defaults to 200 and is clamped to 1..5000, and
        // rejectsOnly defaults to false.
        return await GetCoreAsync(conn, companyId, id, Math.Max(1, page ?? 1), Math.Clamp(size ?? 200, 1, 5000),
            rejectsOnly ?? false, ct, canSeeDetail);
    }

    /// <summary>
    /// Shared by GetAsync and CompleteAsync. canSeeDetail defaults to true, so a caller that omits
    /// it sees the file name, the hash and the before-values.
    /// </summary>
    private static async Task<IResult> GetCoreAsync(NpgsqlConnection conn, Guid companyId, Guid id,
        int page, int size, bool rejectsOnly, CancellationToken ct, bool canSeeDetail = true)
    {
        var batch = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(@"
SELECT id, entity, source, mode, CASE WHEN @Detail THEN file_name END AS ""fileName"", CASE WHEN @Detail THEN file_hash END AS ""fileHash"", row_count AS ""rowCount"", created_count AS ""created"",
       updated_count AS ""updated"", unchanged_count AS ""unchanged"", rejected_count AS ""rejected"", status,
       started_at AS ""startedAt"", finished_at AS ""finishedAt"", rolled_back_at AS ""rolledBackAt""
FROM import_batch WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, Detail = canSeeDetail }, cancellationToken: ct));
        if (batch is null)
            return ApiErrors.NotFound($"Import batch {id} not found.");
        // Offset is (page - 1) * size, so page 3 with size 200 skips 400 rows. Rows are selected
        // by batch id only, because the company check was already made on the batch above. With
        // rejectsOnly, both REJECTED and SKIPPED rows are returned.
        var rows = await conn.QueryAsync(new CommandDefinition(@"
SELECT line_no AS ""line"", row_key AS ""key"", action, entity_id AS ""entityId"", CASE WHEN @Detail THEN before_values::text END AS ""before"", message,
       undone_at AS ""undoneAt"", undo_note AS ""undoNote""
FROM import_batch_row
WHERE batch_id = @Id AND NOT is_deleted AND (NOT @RejectsOnly OR action IN ('REJECTED', 'SKIPPED'))
ORDER BY line_no OFFSET @Offset LIMIT @Size",
            new { Id = id, RejectsOnly = rejectsOnly, Offset = (page - 1) * size, Size = size, Detail = canSeeDetail }, cancellationToken: ct));
        return Results.Ok(new { batch, rows = rows.ToList(), page, size });
    }

    /// <summary>Undo a run: CREATED records are deleted again - unless something has used them
    ///  since (then only a deactivation, with the note 'kept'). UPDATED records keep their new
    ///  values; their before-values are in the rows report (import them in Update mode to put
    ///  them back). Without confirm=true this only reports what WOULD happen.</summary>
    public static async Task<IResult> RollbackAsync(Guid id, bool? confirm, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, IUserContextAccessor? users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // Only serialise the destructive step - the dry run is read-only.
        var held = confirm == true ? await ActionLock.TryAcquireAsync(db, "import-rollback", id, ct) : null;
        try
        {
        // A confirmed call that cannot get the lock returns a conflict at once rather than
        // waiting. The finally block still runs, but held is null.
        if (confirm == true && held is null)
            return ApiErrors.Conflict("IMPORT_BUSY", "This import run is being rolled back by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var batch = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            "SELECT entity, status FROM import_batch WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (batch is null)
            return ApiErrors.NotFound($"Import batch {id} not found.");
        // Undoing an import needs the same right as amending the records it brought in.
        var entity0 = (string)batch.entity;
        var need = RollbackPermission(entity0);
        var me = users is not null ? await users.GetAsync(ct) : await scope.UserAsync(ct);
        // The permission check comes before the status checks, so a caller without the right gets
        // 403 whatever state the run is in.
        if (me is null || !me.Has(need))
            return Results.Json(new ApiError("PERMISSION_DENIED",
                $"Undoing a {entity0} import needs the {need} permission.", null, null), statusCode: 403);
        // PARTLY_ROLLED_BACK is let through, so a later rollback retries only the rows whose
        // undone_at is still null.
        if ((string)batch.status == "ROLLED_BACK")
            return ApiErrors.Conflict("IMPORT_ROLLED_BACK", "This import run was already rolled back.");
        if ((string)batch.status == "RUNNING")
            return ApiErrors.Conflict("IMPORT_RUNNING", "This import run is still running; complete it first.");
        var entity = (string)batch.entity;
        var opening = IsOpeningEntity(entity);
        // Only the opening- prefix or an Undo entry makes a run undoable; any other entity stops
        // here, before any rows are read.
        if (!opening && !Undo.ContainsKey(entity))
            return ApiErrors.Validation($"A '{entity}' import cannot be rolled back automatically.");

        // Rows are read newest line first, so records created later are undone before earlier
        // ones. Rows already stamped by an earlier rollback are excluded by undone_at IS NULL.
        var created = (await conn.QueryAsync<(Guid Id, int Line, string? Key, Guid EntityId)>(new CommandDefinition(@"
SELECT id, line_no, row_key, entity_id FROM import_batch_row
WHERE batch_id = @Id AND NOT is_deleted AND action = 'CREATED' AND entity_id IS NOT NULL AND undone_at IS NULL
ORDER BY line_no DESC", new { Id = id }, cancellationToken: ct))).AsList();
        // UPDATED rows are only counted; nothing in this method reverts them. Any count above zero
        // keeps the final status at PARTLY_ROLLED_BACK.
        var updated = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM import_batch_row WHERE batch_id = @Id AND NOT is_deleted AND action = 'UPDATED' AND undone_at IS NULL",
            new { Id = id }, cancellationToken: ct));

        var plan = new List<(Guid RowId, int Line, string? Key, Guid EntityId, string Verb, string Note)>();
        // Each CREATED row is proved again with CreatedByRunAsync. A row that fails is left out of
        // the plan without notice, so it is neither counted nor marked undone.
        foreach (var r in created)
        {
            // An opening document is undone with the engine's own reversal (entries swapped,
            // sides preserved) - deleting it would orphan the GL entries it posted.
            if (!await CreatedByRunAsync(conn, entity, id, companyId, r.EntityId, ct))
                continue;
            if (opening)
            {
                plan.Add((r.Id, r.Line, r.Key, r.EntityId, "CANCEL", "opening document cancelled (reversal posted)"));
                continue;
            }
            // This lookup cannot miss, because non-opening entities that are absent from the map
            // were rejected above.
            var u = Undo[entity];
            // Any hit from the usage query turns a delete into a deactivation. The query runs once
            // per row, so the plan reflects usage at the moment of this call.
            var used = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(u.UsedSql,
                new { Id = r.EntityId }, cancellationToken: ct));
            plan.Add(used
                ? (r.Id, r.Line, r.Key, r.EntityId, "DEACTIVATE", "already used by transactions or other records - kept, switched to inactive")
                : (r.Id, r.Line, r.Key, r.EntityId, "DELETE", "removed to the Recycle Bin"));
        }

        // The summary is built the same way for dry runs and confirmed calls. The changes list
        // shows at most 500 plan entries, but the counts cover the whole plan.
        var summary = new
        {
            batchId = id,
            entity,
            dryRun = confirm != true,
            deleted = plan.Count(p => p.Verb == "DELETE"),
            deactivated = plan.Count(p => p.Verb == "DEACTIVATE"),
            cancelled = plan.Count(p => p.Verb == "CANCEL"),
            updated,
            note = updated > 0
                ? $"{updated} record(s) this run UPDATED keep their new values; their previous values are in the run's rows - import them in Update mode to restore."
                : null,
            changes = plan.Take(500).Select(p => new { line = p.Line, key = p.Key, action = p.Verb, result = p.Note }).ToList()
        };
        // Without confirm=true the method returns here, having only read data and without taking
        // the lock.
        if (confirm != true)
            return Results.Ok(summary);

        var done = 0;
        var deleted = 0;
        var deactivated = 0;
        var cancelled = 0;
        var failed = new List<string>();
        // Each plan entry is applied and stamped on its own, with no surrounding transaction, so a
        // failure on one entry leaves the entries before it done.
        foreach (var p in plan)
        {
            try
            {
                if (p.Verb == "CANCEL")
                {
                    // Goes through the regular cancel endpoint: one code path for reversals.
                    var r = await DocsApi.CancelAsync(p.EntityId, ent, db, scope, users, posting, ct);
                    // A cancel that returns an ApiError value is recorded as failed and skips the
                    // undone stamp, so the row stays eligible for the next rollback.
                    if (r is IValueHttpResult { Value: ApiError bad })
                    { failed.Add($"line {p.Line} {p.Key}: {bad.Message}"); continue; }
                }
                else
                {
                    var table = Undo[entity].Table;
                    // DELETE only sets is_deleted and does not remove the row; DEACTIVATE only
                    // clears is_active.
                    var sql = p.Verb == "DELETE"
                        ? $"UPDATE {table} SET is_deleted = true, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId"
                        : $"UPDATE {table} SET is_active = false, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId";
                    // uom rows have no company scope, so the company filter is stripped from the
                    // SQL text before it runs.
                    if (table == "uom")
                        sql = sql.Replace(" AND company_id = @CompanyId", ""); // global table
                    await conn.ExecuteAsync(new CommandDefinition(sql,
                        new { Id = p.EntityId, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
                }
                // A row is stamped only after its undo has succeeded, which is what lets a later
                // rollback skip it.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE import_batch_row SET undone_at = now(), undo_note = @Note, updated_by = @UserId WHERE id = @RowId",
                    new { RowId = p.RowId, Note = p.Note, UserId = userId }, cancellationToken: ct));
                done++;
                // Anything that is neither DELETE nor DEACTIVATE is counted as cancelled, which
                // matches the three verbs the plan can hold.
                if (p.Verb == "DELETE") deleted++; else if (p.Verb == "DEACTIVATE") deactivated++; else cancelled++;
            }
            catch (TalroriaPostingException ex)
            {
                // Only TalroriaPostingException is caught per entry. Any other exception ends the
                // loop, the batch status is not updated, and the finally block still releases the
                // lock.
                failed.Add($"line {p.Line} {p.Key}: {ex.Message}");
            }
        }
        // For example, 10 planned entries with 1 failure and 0 updated rows give
        // PARTLY_ROLLED_BACK, while 10 clean entries with 0 updated rows give ROLLED_BACK.
        var finalStatus = failed.Count == 0 && updated == 0 ? "ROLLED_BACK" : "PARTLY_ROLLED_BACK";
        // The batch is matched by id alone, because the company check was made when it was read.
        // The summary stores the undone and failed counts.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE import_batch SET status = @Status, rolled_back_at = now(), rolled_back_by = @UserId, updated_by = @UserId,
       summary = jsonb_build_object('undone', @Done::int, 'failed', @Failed::int)
WHERE id = @Id",
            new { Id = id, Status = finalStatus, UserId = userId, Done = done, Failed = failed.Count }, cancellationToken: ct));
        return Results.Ok(new { batchId = id, status = finalStatus, undone = done, failed, updated, deleted, deactivated, cancelled });
        }
        finally
        {
            // The lock is held only for confirmed calls and is released on every return path,
            // including the early conflict and permission exits.
            if (held is not null)
                await held.DisposeAsync();
        }
    }
}
