using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Migration work queue: the exception items a migration run holds for a human. The people fix an
/// item (or skip it, with a reason) and re-post the fixed document.
/// </summary>
internal static partial class MigrationApi
{
    /// <summary>
    /// Corrects an item: the operator submits the fixed document; it waits there (CORRECTED)
    /// until the next post. The correction is its own column and its own audit row.
    /// </summary>
    public static async Task<IResult> CorrectAsync(Guid id, CorrectRequest req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (req.Request.ValueKind != JsonValueKind.Object)
            return ApiErrors.Validation("request must be the corrected document (an object).");
        var parsed = ParseRequest(req.Request, out var parseError);
        if (parsed is null) return ApiErrors.Validation(parseError!);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var cur = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT status FROM migration_exception WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (cur is null) return ApiErrors.NotFound($"Migration item {id} not found.");
        if (cur is not ("OPEN" or "CORRECTED"))
            return ApiErrors.Conflict("MIGRATION_ITEM_CLOSED", $"This item is {cur} and can no longer be edited.");

        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE migration_exception SET corrected_payload = @Payload::jsonb, status = 'CORRECTED', note = CASE WHEN @Note = '' THEN note ELSE @Note END,
                   last_error = '', updated_by = @UserId, updated_at = now()
            WHERE id = @Id
            """,
            new { Id = id, Payload = req.Request.GetRawText(), Note = Trunc(req.Note, 600), UserId = userId }, tx, cancellationToken: ct));

        await AuditAsync(conn, tx, companyId, userId, "migration.exception.corrected", id, new { note = req.Note }, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = "CORRECTED" });
    }

    /// <summary>Parses the submitted document with the same serializer settings the live endpoint uses.</summary>
    private static DocSubmitRequest? ParseRequest(JsonElement el, out string? error)
    {
        try
        {
            var doc = el.Deserialize<DocSubmitRequest>(WebJson);
            if (doc is null) { error = "request is empty."; return null; }
            error = null;
            return doc;
        }
        catch (JsonException ex)
        {
            error = $"request is not a valid document: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Re-posts an item: the request's company and user are handed to the shared posting worker,
    /// whose result is returned as is.
    /// </summary>
    public static async Task<IResult> PostAsync(Guid id, HttpContext http, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, IUserContextAccessor users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var outcome = await PostOneAsync(id, db, companyId, userId, ent, scope, posting, users, ct);
        return outcome.Result;
    }

    private static Guid? FindGuid(System.Text.Json.Nodes.JsonNode n, string name)
        => Guid.TryParse(FindString(n, name), out var g) ? g : null;

    private static string? FindString(System.Text.Json.Nodes.JsonNode n, string name)
    {
        if (n is not System.Text.Json.Nodes.JsonObject o)
            return null;

        foreach (var kv in o)
        {
            if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                continue;

            if (kv.Value is System.Text.Json.Nodes.JsonValue v)
                return v.ToString();
        }

        return null;
    }

    /// <summary>
    /// Skips an item — or, with writeOff, writes it off: SKIPPED (or WRITTEN_OFF) with a reason,
    /// and the legacy import gets a terminal mapping.
    /// </summary>
    public static async Task<IResult> SkipAsync(Guid id, SkipRequest req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Reason) || req.Reason.Trim().Length < 5)
            return ApiErrors.Validation("A reason (at least 5 characters) is required to skip or write off an item.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var n = await CloseOutAsync(conn, tx, companyId, userId, new[] { id }, req.WriteOff, req.Reason.Trim(), ct);
        if (n == 0)
            return ApiErrors.Conflict("MIGRATION_ITEM_CLOSED", "The item does not exist or is already closed.");

        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = req.WriteOff ? "WRITTEN_OFF" : "SKIPPED" });
    }

    /// <summary>
    /// Closes items out of the queue — the shared path behind skip, write-off and bulk: status + the
    /// reason, the legacy-import mapping (a terminal not-posted) and an audit row per item. Returns
    /// how many of the named items were still closable; callers that want a not-closed answer check
    /// that — the bulk path just reports what it did.
    /// </summary>
    private static async Task<int> CloseOutAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid[] ids, bool writeOff, string reason, CancellationToken ct)
    {
        var status = writeOff ? "WRITTEN_OFF" : "SKIPPED";
        var done = (await conn.QueryAsync<(Guid Id, string System, string Table, string Sid)>(new CommandDefinition(
            """
            UPDATE migration_exception SET status = @Status, note = @Reason, resolved_by = @UserId, resolved_at = now(), updated_by = @UserId, updated_at = now()
            WHERE company_id = @CompanyId AND id = ANY(@Ids) AND status IN ('OPEN', 'CORRECTED') AND NOT is_deleted
            RETURNING id, source_system, source_table, source_id
            """,
            new { CompanyId = companyId, Ids = ids, Status = status, Reason = Trunc(reason, 600), UserId = userId }, tx, cancellationToken: ct))).ToList();

        foreach (var d in done)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO legacy_map (company_id, source_system, source_table, source_id, entity_type, entity_id, status, batch_ref, message, updated_by)
                VALUES (@CompanyId, @System, @Table, @Sid, NULL, NULL, 'SKIPPED', 'review', @Message, @UserId)
                ON CONFLICT (company_id, source_system, source_table, source_id) WHERE NOT is_deleted DO UPDATE SET
                  status = 'SKIPPED', message = EXCLUDED.message, updated_at = now()
                WHERE legacy_map.status NOT IN ('CREATED', 'UNCHANGED')
                """,
                new { CompanyId = companyId, System = d.System, Table = d.Table, Sid = d.Sid, Message = Trunc(status + ": " + reason, 600), UserId = userId }, tx, cancellationToken: ct));

            await AuditAsync(conn, tx, companyId, userId, writeOff ? "migration.exception.written_off" : "migration.exception.skipped", d.Id, new { reason }, ct);
        }
        return done.Count;
    }

    /// <summary>
    /// Bulk queue work: skip or write off a filtered group — a reason code, or an explicit
    /// list of ids — in one commit, or apply the proposed fixes. The action is always explicit; nothing
    /// happens to the queue as a whole.
    /// </summary>
    public static async Task<IResult> BulkAsync(BulkRequest req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var action = (req.Action ?? "").Trim().ToLowerInvariant();
        if (action is not ("skip" or "write-off" or "apply-proposed"))
            return ApiErrors.Validation("action must be skip, write-off or apply-proposed.");
        if (string.IsNullOrWhiteSpace(req.ReasonCode) && (req.Ids is null || req.Ids.Count == 0))
            return ApiErrors.Validation("Name a reasonCode or a list of ids: a bulk action never runs on the whole queue.");
        if (action is "skip" or "write-off" && (string.IsNullOrWhiteSpace(req.Note) || req.Note.Trim().Length < 5))
            return ApiErrors.Validation("A reason (at least 5 characters) is required to skip or write off items.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var ids = (await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT id FROM migration_exception
            WHERE company_id = @CompanyId AND NOT is_deleted AND status = 'OPEN'
              AND (@Reason::text IS NULL OR reason_code = @Reason) AND (@Ids::uuid[] IS NULL OR id = ANY(@Ids))
              AND (@Action <> 'apply-proposed' OR proposed_fix IS NOT NULL)
            """,
            new { CompanyId = companyId, Reason = string.IsNullOrWhiteSpace(req.ReasonCode) ? null : req.ReasonCode!.Trim().ToUpperInvariant(),
                   Ids = req.Ids is { Count: > 0 } ? req.Ids.ToArray() : null, Action = action }, tx, cancellationToken: ct))).ToArray();

        int affected;
        if (action == "apply-proposed")
        {
            affected = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE migration_exception SET corrected_payload = proposed_fix->'request', status = 'CORRECTED', updated_by = @UserId, updated_at = now(),
                       note = CASE WHEN @Note = '' THEN note ELSE @Note END
                WHERE company_id = @CompanyId AND id = ANY(@Ids) AND proposed_fix ? 'request'
                """,
                new { CompanyId = companyId, Ids = ids, UserId = userId, Note = Trunc(req.Note, 600) }, tx, cancellationToken: ct));
            foreach (var id in ids)
                await AuditAsync(conn, tx, companyId, userId, "migration.exception.proposed_applied", id, new { }, ct);
        }
        else
            affected = await CloseOutAsync(conn, tx, companyId, userId, ids, action == "write-off", req.Note!.Trim(), ct);

        await tx.CommitAsync(ct);
        return Results.Ok(new { action, selected = ids.Length, affected });
    }

    /// <summary>
    /// Ingests legacy archive rows: stored as payload with search text, at most 2000 per
    /// call; rows already archived are skipped.
    /// </summary>
    public static async Task<IResult> ArchiveIngestAsync(ArchiveIngest req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var system = CleanSystem(req.SourceSystem);
        var table = CleanTable(req.SourceTable);
        if (system is null || table is null)
            return ApiErrors.Validation("sourceSystem and sourceTable are required.");
        if (req.Rows is null || req.Rows.Count == 0)
            return Results.Ok(new { stored = 0, skipped = 0 });
        if (req.Rows.Count > 2000)
            return ApiErrors.Validation("send at most 2000 rows per call.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        int stored = 0;
        foreach (var row in req.Rows)
        {
            if (string.IsNullOrWhiteSpace(row.Key))
                return ApiErrors.Validation("every row needs a key.");
            stored += await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO legacy_archive (company_id, source_system, source_table, source_key, payload, search_text, updated_by)
                VALUES (@CompanyId, @System, @Table, @Key, @Payload::jsonb, @Text, @UserId)
                ON CONFLICT (company_id, source_system, source_table, source_key) WHERE NOT is_deleted DO NOTHING
                """,
                new { CompanyId = companyId, System = system, Table = table, Key = Trunc(row.Key, 120), Payload = row.Payload.GetRawText(), Text = Trunc(row.Text, 4000), UserId = userId }, tx, cancellationToken: ct));
        }
        await tx.CommitAsync(ct);
        return Results.Ok(new { stored, skipped = req.Rows.Count - stored });
    }

    /// <summary>The archived tables of this company with their row counts — the browse page's overview.</summary>
    public static async Task<IResult> ArchiveTablesAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT source_system AS \"sourceSystem\", source_table AS \"table\", COUNT(*)::int AS \"rows\" FROM legacy_archive\r\nWHERE company_id = @CompanyId AND NOT is_deleted GROUP BY 1, 2 ORDER BY 2",
            new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(rows.ToList());
    }

    /// <summary>Searches the archived rows, optionally within one table, by their search text, a page at a time.</summary>
    public static async Task<IResult> ArchiveSearchAsync(string? table, string? q, int? page, int? size, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var pg = Math.Max(1, page ?? 1);
        var sz = Math.Clamp(size ?? 50, 1, 200);
        var args = new
        {
            CompanyId = companyId,
            Table = string.IsNullOrWhiteSpace(table) ? null : table!.Trim(),
            Q = string.IsNullOrWhiteSpace(q) ? null : "%" + q!.Trim().Replace("%", "").Replace("_", "") + "%",
            Offset = (pg - 1) * sz, Size = sz
        };
        await using var conn = await db.OpenConnectionAsync(ct);
        int total = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            @"SELECT COUNT(*) FROM legacy_archive WHERE company_id = @CompanyId AND NOT is_deleted
              AND (@Table::text IS NULL OR source_table = @Table) AND (@Q::text IS NULL OR search_text ILIKE @Q)", args, cancellationToken: ct));
        var rows = (await conn.QueryAsync(new CommandDefinition(
            @"SELECT source_table AS ""table"", source_key AS ""key"", payload::text AS ""payload"" FROM legacy_archive WHERE company_id = @CompanyId AND NOT is_deleted
              AND (@Table::text IS NULL OR source_table = @Table) AND (@Q::text IS NULL OR search_text ILIKE @Q) ORDER BY source_table, source_key OFFSET @Offset LIMIT @Size", args, cancellationToken: ct))).ToList();
        return Results.Ok(new
        {
            total,
            page = pg,
            size = sz,
            rows = rows.Select(r => new
            {
                table = (string)r.table,
                key = (string)r.key,
                payload = ParseJson((string)r.payload)
            }).ToList()
        });
    }
}
