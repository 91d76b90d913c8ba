/*
 * Serves a recycle bin for a fixed list of master tables whose rows carry an is_deleted flag:
 * listing flagged rows, restoring one, or deleting one for good. Each handler checks a permission
 * first, then resolves the URL slug against the whitelist, whose entries supply the table name and
 * the SQL fragments spliced into every query. Restore and purge both confirm the row is in the bin
 * with LoadDeadAsync inside one transaction. Restore then rejects a clash with a live row's key,
 * and purge rejects a row that other tables still reference. The audit entry is written only after
 * the commit.
 */
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>List, restore or permanently purge soft-deleted rows (<c>/recycle-bin</c>).
/// Restore and permanent delete need <c>security.amend</c>; listing needs <c>security.view</c>.</summary>
/// <remarks>Whitelist: only masters are soft-deletable — documents carry a Draft/Submitted/Amended/Cancelled
/// status instead and ledgers are append-only. Every slug maps to a fixed table, so nothing from the client
/// reaches SQL as a name.</remarks>
public static class RecycleBinApi
{
    // Conflict predicates: t is a live row, d the deleted row being restored.
    private const string ByCompanyCode = "t.company_id = d.company_id AND t.code = d.code";
    /// <summary>
    /// Used only by entries with CompanyScoped false, whose tables have no company_id, so
    /// uniqueness is checked across the whole table.
    /// </summary>
    private const string ByCode = "t.code = d.code";

    /// <summary>
    /// Each entry gives the URL slug, the display label, the table, SQL for code and name read
    /// through alias t, whether rows carry company_id, and the conflict predicate; code and name
    /// are cast to text in every query, so COALESCE fallbacks such as bank-account's account_no
    /// work.
    /// </summary>
    private static readonly Restorable[] Whitelist =
    [
        new("item", "Item", "item", "t.code", "t.name", true, ByCompanyCode),
        new("party", "Party", "party", "t.code", "t.name", true, ByCompanyCode),
        new("account", "Account", "account", "t.code", "t.name", true, ByCompanyCode),
        new("warehouse", "Warehouse", "warehouse", "t.code", "t.name", true, ByCompanyCode),
        new("rack", "Rack", "rack", "t.code", "COALESCE(t.description, t.code)", true, "t.warehouse_id = d.warehouse_id AND t.code = d.code"),
        new("item-group", "Item Group", "item_group", "t.code", "t.name", true, ByCompanyCode),
        new("item-brand", "Item Brand", "item_brand", "t.code", "t.name", true, ByCompanyCode),
        new("item-category", "Item Category", "item_category", "t.code", "t.name", true, ByCompanyCode),
        new("price-list", "Price List", "price_list", "t.code", "t.name", true, ByCompanyCode),
        new("tax-code", "Tax Code", "tax_code", "t.code", "t.name", false, ByCode),
        new("uom", "UoM", "uom", "t.code", "t.name", false, ByCode),
        new("discount-rule", "Discount Rule", "discount_rule", "t.code", "t.name", true, ByCompanyCode),
        new("payment-mode", "Payment Mode", "payment_mode", "t.code", "t.name", true, ByCompanyCode),
        new("currency", "Currency", "currency", "t.code", "t.name", false, ByCode),
        new("employee", "Employee", "employee", "t.code", "t.name", true, ByCompanyCode),
        new("designation", "Designation", "designation", "t.code", "t.title", true, ByCompanyCode),
        new("bank-account", "Bank Account", "bank_account", "COALESCE(t.code, t.account_no)", "t.name", true, ByCompanyCode),
        new("cost-center", "Cost Center", "cost_center", "t.code", "t.name", true, ByCompanyCode),
        new("job-center", "Job Center", "job_center", "t.code", "t.name", true, ByCompanyCode),
        new("project-center", "Project Center", "project_center", "t.code", "t.name", true, ByCompanyCode),
        new("numbering-series", "Numbering Series", "numbering_series", "t.doc_type",
            "COALESCE(t.prefix, t.pattern, t.doc_type)", true,
            "t.company_id = d.company_id AND t.doc_type = d.doc_type AND t.branch_id IS NOT DISTINCT FROM d.branch_id"),
        new("app-user", "User", "app_user", "t.username", "t.full_name", false, "t.username = d.username"),
        new("role", "Role", "role", "t.name", "t.name", false, "t.name = d.name"),
    ];

    /// <summary>
    /// Ordinal lookup works because TryResolve lowercases the slug and turns underscores into
    /// dashes first, so "Item_Group" finds "item-group".
    /// </summary>
    private static readonly Dictionary<string, Restorable> BySlug =
        Whitelist.ToDictionary(e => e.Slug, StringComparer.Ordinal);

    /// <summary>
    /// Example: a missing limit gives 200, limit=5000 is clamped to 1000, and limit=0 or a negative
    /// value becomes 1.
    /// </summary>
    private const int DefaultLimit = 200;
    private const int MaxLimit = 1000;
    private const string PermView = "security.view";
    private const string PermAmend = "security.amend";

    public static void MapTalroriaRecycleBin(this IEndpointRouteBuilder api)
    {
        // Minimal API binding takes entity and limit from the query string, since neither is a
        // route segment.
        api.MapGet("recycle-bin", ListAsync);
        // The guid route constraint means a malformed id matches no route and never reaches the
        // handler.
        api.MapPost("recycle-bin/{entity}/{id:guid}/restore", RestoreAsync);
        api.MapDelete("recycle-bin/{entity}/{id:guid}/purge", PurgeAsync);
    }

    // ----- list -----

    public static async Task<IResult> ListAsync(
        string? entity, int? limit,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        SecuritySchema schema, CancellationToken ct)
    {
        // The permission check runs before the slug is validated, so a caller without the
        // permission gets 403 even for an unknown entity.
        var denied = await DenyAsync(users, schema, PermView, "view deleted records", ct);
        if (denied is not null) return denied;

        // Validated before opening a connection, so a bad slug costs no round-trip.
        IEnumerable<Restorable> selected = Whitelist;
        if (!string.IsNullOrWhiteSpace(entity))
        {
            // On the list endpoint an unknown slug is a validation error; restore and purge answer
            // 404 for the same input.
            if (!TryResolve(entity, out var one)) return ApiErrors.Validation(UnknownEntityMessage(entity!));
            selected = [one];
        }

        // Math.Clamp keeps the LIMIT between 1 and MaxLimit whatever the client sends.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // The company id is looked up even when no selected table is company-scoped; it is bound
        // as a parameter only when one is.
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Materialized once because the array is read both to build the UNION branches and to
        // decide whether @CompanyId is needed.
        var selectedList = selected.ToArray();

        // Server-side, so a limit that cuts across entity types keeps the newest deletions overall.
        var sql = "SELECT x.entity AS Entity, x.label AS Label, x.id AS Id, x.code AS Code,\r\n" +
                  "       x.name AS Name, x.deleted_at AS DeletedAt, x.deleted_by AS DeletedBy\r\n" +
                  "FROM (\r\n" +
                  string.Join("\n  UNION ALL\n", selectedList.Select(ListBranch)) + "\r\n" +
                  ") x\r\n" +
                  "ORDER BY x.deleted_at DESC, x.entity, x.code\r\n" +
                  "LIMIT @Limit";

        var args = new DynamicParameters();
        args.Add("Limit", take);
        // Only company-scoped branches reference @CompanyId, so the parameter is added only when
        // at least one of them is in the query.
        if (selectedList.Any(e => e.CompanyScoped)) args.Add("CompanyId", companyId);
        var rows = (await conn.QueryAsync<RecycleBinRowDto>(new CommandDefinition(sql, args, cancellationToken: ct))).AsList();

        // The entity catalogue is always the full whitelist, even when the rows were filtered to
        // one entity.
        var entities = Whitelist.Select(e => new RecycleBinEntityDto(e.Slug, e.Label)).ToList();
        return Results.Ok(new RecycleBinListDto(entities, rows));
    }

    // Slug and Label are ours, so they ride in as literals; everything else is a column or a parameter.
    private static string ListBranch(Restorable e) =>
        $"  SELECT '{e.Slug}' AS entity, '{e.Label}' AS label, t.id AS id,\r\n" +
        $"         ({e.CodeSql})::text AS code, ({e.NameSql})::text AS name,\r\n" +
        "         t.updated_at AS deleted_at, u.username::text AS deleted_by\r\n" +
        $"  FROM {e.Table} t\r\n  LEFT JOIN app_user u ON u.id = t.updated_by\r\n" +
        $"  WHERE t.is_deleted{(e.CompanyScoped ? " AND t.company_id = @CompanyId" : "")}";

    // ----- restore -----

    public static async Task<IResult> RestoreAsync(
        string entity, Guid id,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        SecuritySchema schema, IAuditWriter audit, CancellationToken ct)
    {
        // Restore and purge share the amend permission; listing needs only view.
        var denied = await DenyAsync(users, schema, PermAmend, "restore deleted records", ct);
        if (denied is not null) return denied;

        // An unknown slug on restore is treated as a missing resource rather than a validation
        // error.
        if (!TryResolve(entity, out var e)) return ApiErrors.NotFound(UnknownEntityMessage(entity));

        var companyId = await scope.CompanyIdAsync(ct);
        // The restoring user is stamped into updated_by, which the list reads back as deleted_by,
        // so a restored-then-deleted row shows whoever touched it last.
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Loading, the conflict check and the update share one transaction; any early return
        // disposes it without committing.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Null covers a row that is live, absent, or deleted in another company, and all three
        // give the same 404.
        var dead = await LoadDeadAsync(conn, tx, e, id, companyId, ct);
        if (dead is null) return NotInBin(e, id);

        // Name who holds the code, not their id — that is what someone deciding whether to rename or delete needs.
        var conflictSql =
            $"SELECT ({e.CodeSql})::text\r\n" +
            $"FROM {e.Table} t\r\n" +
            $"JOIN {e.Table} d ON d.id = @Id\r\n" +
            $"WHERE t.id <> d.id AND NOT t.is_deleted AND ({e.ConflictSql})\r\n" +
            $"LIMIT 1";

        // The query joins the table to itself: d is the row being restored and t is any other live
        // row matching the conflict predicate. Example: restoring item 'A1' while a live item 'A1'
        // exists in the same company returns 409 naming 'A1'.
        var holder = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(conflictSql, new { Id = id }, tx, cancellationToken: ct));
        if (holder is not null)
            return ApiErrors.Conflict("RESTORE_CONFLICT",
                $"{e.Label} '{dead.Code}' cannot be restored: a live {e.Label.ToLowerInvariant()} " +
                $"already uses the code '{holder}'. Rename or delete that one first, then restore this.");

        // "AND is_deleted" makes this a no-op if the row was restored in the meantime. A zero row
        // count (restored or purged in the meantime) ends in 404 without committing or auditing.
        var sql = $"UPDATE {e.Table}\r\nSET is_deleted = false, updated_by = @UserId\r\nWHERE id = @Id AND is_deleted";
        var updated = await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = id, UserId = userId }, tx, cancellationToken: ct));
        // A zero count means another request restored or purged the row after it was loaded.
        if (updated == 0) return NotInBin(e, id);
        // Committed before auditing, so if the audit write throws, the restore still stands.
        await tx.CommitAsync(ct);

        await WriteAuditAsync(audit, "recycle.restore", e, id, dead, ct);
        return Results.Ok(new RecycleBinActionDto(e.Slug, e.Label, id, dead.Code, dead.Name, "restored"));
    }

    // ----- purge -----

    public static async Task<IResult> PurgeAsync(
        string entity, Guid id,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        SecuritySchema schema, IAuditWriter audit, CancellationToken ct)
    {
        // The action text only fills the 403 message.
        var denied = await DenyAsync(users, schema, PermAmend, "permanently delete", ct);
        if (denied is not null) return denied;

        // Unknown slugs are answered as 404, as in restore.
        if (!TryResolve(entity, out var e)) return ApiErrors.NotFound(UnknownEntityMessage(entity));

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var dead = await LoadDeadAsync(conn, tx, e, id, companyId, ct);
        if (dead is null) return NotInBin(e, id);

        // Read after the row is confirmed to be in the bin — there is no point scanning every
        // referencing table for something that was never in ours to lose.
        var blockers = await FindReferencesAsync(conn, tx, e, id, ct);
        // Returning here without a commit leaves the row untouched in the bin and lets the
        // transaction roll back on disposal.
        if (blockers.Count > 0) return Referenced(e, dead, blockers);

        try
        {
            // The is_deleted guard keeps a row restored in the meantime from being deleted.
            var sql = $"DELETE FROM {e.Table} WHERE id = @Id AND is_deleted";
            var n = await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = id }, tx, cancellationToken: ct));
            // This return sits inside the try and skips the commit, so nothing is written.
            if (n == 0) return ApiErrors.NotFound($"{e.Label} '{dead.Code}' disappeared while being purged. Nothing was deleted.");

            await tx.CommitAsync(ct);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.ForeignKeyViolation)
        {
            // The FK refused the delete anyway.
            await tx.RollbackAsync(ct);
            // TableName can be null on the exception, in which case the Postgres message text
            // stands in for the blocker list.
            return Referenced(e, dead, [ex.TableName ?? ex.MessageText]);
        }

        // As with restore, the audit follows the commit.
        await WriteAuditAsync(audit, "recycle.purge", e, id, dead, ct);
        return Results.Ok(new RecycleBinActionDto(e.Slug, e.Label, id, dead.Code, dead.Name, "purged"));
    }

    // ---------------------------------------------------------------------------------- helpers

    private static bool TryResolve(string slug, out Restorable entity)
    {
        // Assigned only so the out parameter is definitely set; callers read it only when the
        // method returns true.
        entity = null!;
        if (string.IsNullOrWhiteSpace(slug)) return false;

        // Example: " Price_List " becomes "price-list" and resolves; anything not in the whitelist
        // fails.
        var key = slug.Trim().ToLowerInvariant().Replace('_', '-');
        if (!BySlug.TryGetValue(key, out var e)) return false;

        entity = e;
        return true;
    }

    /// <summary>
    /// Lists every whitelisted slug so the caller can correct the request.
    /// </summary>
    private static string UnknownEntityMessage(string slug) =>
        $"'{slug}' has no recycle bin. Only masters are soft-deletable — documents use " +
        $"their status (Draft/Submitted/Amended/Cancelled) and ledgers are append-only. " +
        $"Restorable entities: {string.Join(", ", Whitelist.Select(x => x.Slug))}.";

    /// <summary>
    /// The wording names all three causes because LoadDeadAsync cannot tell them apart.
    /// </summary>
    private static IResult NotInBin(Restorable e, Guid id) =>
        ApiErrors.NotFound($"{e.Label} {id} is not in the recycle bin (it is live, purged, or in another company).");

    /// <summary>
    /// Each blocker arrives as "table (column)" from FindReferencesAsync, or as the table or
    /// message from a foreign-key violation.
    /// </summary>
    private static IResult Referenced(Restorable e, DeadRow dead, IReadOnlyList<string> blockers) =>
        ApiErrors.Conflict("REFERENCED",
            $"{e.Label} '{dead.Code}' cannot be permanently deleted: it is still referenced by {string.Join(", ", blockers)}. " +
            "It stays in the recycle bin — restore it, or remove the rows that point at it first.");

    /// <summary>The SELECT shared by restore and purge: no row is the 404. It pins the row to
    /// <c>@CompanyId</c> (for company-scoped masters) and to <c>is_deleted</c> — a live row, or another
    /// company's deleted row, is simply absent.</summary>
    private static Task<DeadRow?> LoadDeadAsync(DbConnection conn, DbTransaction tx, Restorable e, Guid id, Guid companyId, CancellationToken ct)
    {
        // Uses the same is_deleted and company filter as the list branches, so anything the list
        // shows can be loaded here.
        var sql =
            $"SELECT ({e.CodeSql})::text AS Code, ({e.NameSql})::text AS Name\r\n" +
            $"FROM {e.Table} t\r\nWHERE t.id = @Id AND t.is_deleted{(e.CompanyScoped ? " AND t.company_id = @CompanyId" : "")}";
        // Npgsql rejects parameters the SQL does not use, so the anonymous object carries
        // CompanyId only when the filter references it.
        return conn.QuerySingleOrDefaultAsync<DeadRow>(
            new CommandDefinition(sql, e.CompanyScoped ? (object)new { Id = id, CompanyId = companyId } : new { Id = id }, tx, cancellationToken: ct));
    }

    /// <summary>Every table carrying a single-column FK to this master's <c>id</c>, found in <c>pg_constraint</c>,
    /// listed when any of its rows still points at the given row.</summary>
    private static async Task<List<string>> FindReferencesAsync(DbConnection conn, DbTransaction tx, Restorable e, Guid id, CancellationToken ct)
    {
        // The catalog query keeps only single-column foreign keys whose target column is named id,
        // so composite keys are not inspected here; the FK violation caught during delete covers
        // what this misses. @Table::regclass resolves the table name inside Postgres.
        const string FkSql =
            "SELECT c.conrelid::regclass::text AS RefTable, a.attname::text AS RefColumn\r\n" +
            "FROM pg_constraint c\r\nJOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = c.conkey[1]\r\n" +
            "JOIN pg_attribute f ON f.attrelid = c.confrelid AND f.attnum = c.confkey[1]\r\n" +
            "WHERE c.contype = 'f'\r\n  AND c.confrelid = @Table::regclass\r\n  AND array_length(c.conkey, 1) = 1\r\n" +
            "  AND f.attname = 'id'\r\n" +
            "ORDER BY 1, 2";

        // The anonymous object's Table property binds to @Table.
        var fks = (await conn.QueryAsync<ForeignKey>(new CommandDefinition(FkSql, new { e.Table }, tx, cancellationToken: ct))).AsList();
        var blockers = new List<string>();
        foreach (var fk in fks)
        {
            // One EXISTS query per referencing foreign key, each inside the same transaction as
            // the delete that follows.
            var count = await conn.ExecuteScalarAsync<bool>(
                new CommandDefinition($"SELECT EXISTS (SELECT 1 FROM {fk.RefTable} WHERE \"{fk.RefColumn}\" = @Id)", new { Id = id }, tx, cancellationToken: ct));
            // The label keeps table and column together, because one table can reference the same
            // master through several columns.
            if (count) blockers.Add(fk.RefTable + " (" + fk.RefColumn + ")");
        }
        return blockers;
    }

    /// <summary>
    /// The payload repeats the table and the row's code and name, since after a purge the row
    /// itself no longer exists.
    /// </summary>
    private static Task WriteAuditAsync(IAuditWriter audit, string eventKey, Restorable e, Guid rowId, DeadRow row, CancellationToken ct) =>
        audit.WriteAsync(eventKey, e.Table, rowId,
            new { e.Slug, e.Table, Label = e.Label, Code = row.Code, Name = row.Name }, ct);

    /// <summary>Absent permission catalog → the gate stays open; present catalog → the named permission is required.</summary>
    private static async Task<IResult?> DenyAsync(IUserContextAccessor users, SecuritySchema schema, string permKey, string action, CancellationToken ct)
    {
        // Without a permission catalogue every caller passes; once it exists, the named key is
        // required.
        if (!await schema.HasPermCatalogAsync(ct)) return null;

        var user = await users.GetAsync(ct);
        // A request with no resolved user is denied whenever the catalogue exists.
        if (user is not null && user.Has(permKey)) return null;

        // The 403 body uses the same ApiError shape as the other error responses.
        return Results.Json(new ApiError(
            "PERMISSION_DENIED",
            $"Permission '{permKey}' is required to {action}.",
            null, null), statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Private because its SQL fragments are spliced into queries and must come only from the
    /// whitelist above.
    /// </summary>
    private sealed record Restorable(string Slug, string Label, string Table, string CodeSql, string NameSql, bool CompanyScoped, string ConflictSql);

    /// <summary>Code and name of a row in the bin, for messages and the audit entry.</summary>
    internal sealed record DeadRow(string Code, string Name);
    /// <summary>
    /// Property names match the RefTable and RefColumn aliases in FkSql, which is how Dapper maps
    /// the rows.
    /// </summary>
    internal sealed record ForeignKey(string RefTable, string RefColumn);
}
