/*
 * Serves the garage shop-supplies endpoints: job-level consumables listing and issue, a quick pick
 * list of consumable stock items, and standalone workshop-use issues with a recent-issues list.
 * Job routes delegate to GarageMaterialsApi with its boolean argument set to true. Workshop-use
 * issue validates the request lines, resolves an expense account and a store, and posts through
 * InventoryTransactionsApi.AdjustmentCoreAsync as an ADJ document tagged WORKSHOP_USE. The
 * idempotency key stored in the document's extra JSON ties together the duplicate check, the draft
 * cleanup after a failed post, and the lookup of earlier issues. Every handler first calls
 * GarageAccess.Gate and returns its result when it is non-null.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Shop supplies (consumables) helpers.
/// Quick pick lists, standalone workshop-use (consumables) issue, recent uses list.
/// </summary>
public static class GarageConsumablesApi
{
    public const int QuickCount = 8;
    /// <summary>
    /// Caps how many workshop-use documents the recent list loads; lines are then fetched only for
    /// those documents.
    /// </summary>
    public const int WorkshopListMax = 100;

    /// <summary>
    /// Applied to the key after trimming: 12 to 120 characters from the listed set, so inner spaces
    /// or other symbols are rejected.
    /// </summary>
    private static readonly Regex KeyPattern =
        new(@"^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Extracts the number that precedes " on hand" inside parentheses in a NEGATIVE_STOCK message;
    /// for "(3.50 on hand" the group n is "3.50".
    /// </summary>
    private static readonly Regex OnHand =
        new(@"\((?<n>-?[0-9.]+) on hand", RegexOptions.CultureInvariant);

    /// <summary>
    /// The job routes accept only GUID job ids through the route constraint, so other values never
    /// reach the handlers.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{jobId:guid}/consumables", ListAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/consumables", IssueAsync);
        api.MapGet("/garage/consumables/quick", QuickAsync);
        api.MapGet("/garage/workshop-use", WorkshopListAsync);
        api.MapPost("/garage/workshop-use", WorkshopIssueAsync);
    }

    /// <summary>
    /// Loads the job with the caller's user so access problems come back as jobError, then builds
    /// the same materials DTO shape with its boolean argument set to true.
    /// </summary>
    public static async Task<IResult> ListAsync(Guid jobId, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // job is only dereferenced after jobError is known to be null.
        var (job, jobError) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (jobError is not null) return jobError;
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        var dto = await GarageMaterialsApi.DtoAsync(conn, companyId, job!, user, allBranches, allowed, true, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Pure delegation: all validation, posting and audit happen in IssueCoreAsync, with true as
    /// its boolean argument.
    /// </summary>
    public static Task<IResult> IssueAsync(Guid jobId, JobMaterialsRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, IAuditWriter audit, CancellationToken ct) =>
        GarageMaterialsApi.IssueCoreAsync(jobId, req, ent, db, scope, posting, audit, true, ct);

    /// <summary>
    /// Quick pick list for the Consumables issue screen.
    /// </summary>
    public static async Task<IResult> QuickAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Uses counts distinct documents, not lines or quantities, so two lines of one item on one
        // document count once. A line with no direction defaults to OUT. On-hand is summed across
        // every warehouse in the ledger. Items never used get 0 and fall back to name, then code,
        // order. A missing consumable flag is treated as false.
        const string sql = """
            WITH used AS (
              SELECT l.item_id, count(DISTINCT d.id)::int AS uses
              FROM doc d JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
              WHERE d.company_id = @CompanyId AND d.doc_type = 'ADJ' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                AND d.extra->>'garageKind' = 'CONSUMABLE' AND upper(COALESCE(l.extra->>'direction', 'OUT')) = 'OUT'
              GROUP BY l.item_id)
            SELECT i.code AS Code, i.name AS Name, i.name_ar AS NameAr, u.code AS Uom, COALESCE(used.uses, 0) AS Uses,
                   COALESCE((SELECT SUM(s.qty_in - s.qty_out) FROM stock_ledger s
                             WHERE s.company_id = i.company_id AND s.item_id = i.id AND NOT s.is_deleted), 0) AS OnHand,
                   i.reorder_level AS ReorderLevel
            FROM item i
            LEFT JOIN uom u ON u.id = i.base_uom
            LEFT JOIN used ON used.item_id = i.id
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.is_active AND i.item_type = 'STOCK'
              AND COALESCE(i.extra->'garage'->>'consumable' = 'true', false)
            ORDER BY COALESCE(used.uses, 0) DESC, i.name, i.code
            LIMIT @Count
            """;
        var rows = (await conn.QueryAsync<QuickRow>(new CommandDefinition(sql, new { CompanyId = companyId, Count = QuickCount }, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        // Low-stock is true only when a reorder level is set and on-hand is at or below it;
        // on-hand 2 with level 5 gives true, while a null level always gives false.
        return Results.Ok(rows.Select(r => new ConsumableQuickItemDto(
            r.Code, r.Name, r.NameAr, r.Uom, r.Uses,
            r.OnHand,
            r.ReorderLevel is { } rl && r.OnHand <= rl)).ToList());
    }

    /// <summary>
    /// Recent standalone workshop-use docs for the current shop/branch.
    /// </summary>
    public static async Task<IResult> WorkshopListAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // The branch id feeds only the default-store lookup; document visibility comes from the
        // branch scope.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        var dto = await WorkshopDtoAsync(conn, companyId, user, await scope.BranchIdAsync(ct), allBranches, allowed, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Runs one query for document heads and one for all their lines, then groups the lines in
    /// memory, so the query count does not grow with the number of documents.
    /// </summary>
    private static async Task<WorkshopUseDto> WorkshopDtoAsync(NpgsqlConnection conn, Guid companyId, TalroriaUser? user,
        Guid? branchId, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // The note prefers the extra JSON notes over the notes column, and blank values count as
        // missing. The issuer is the last updating user, using the full name or else the username.
        const string headSql = """
            SELECT d.id AS Id, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
                   COALESCE(NULLIF(btrim(d.extra->>'notes'), ''), NULLIF(btrim(d.notes), '')) AS Note,
                   COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS IssuedBy
            FROM doc d LEFT JOIN app_user u ON u.id = d.updated_by
            WHERE d.company_id = @CompanyId AND d.doc_type = 'ADJ' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND d.extra->>'garageKind' = 'WORKSHOP_USE' AND (@AllBranches OR d.branch_id = ANY(@Allowed))
            ORDER BY d.doc_date DESC, d.doc_no DESC
            LIMIT @Max
            """;
        var heads = (await conn.QueryAsync<DocRow>(new CommandDefinition(headSql, new
        {
            CompanyId = companyId,
            AllBranches = allBranches,
            Allowed = allowed.ToArray(),
            Max = WorkshopListMax
        }, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        // When no heads are found, the line query is skipped and an empty collection is used.
        var ids = heads.Select(h => h.Id).ToArray();
        // The lateral subquery aggregates the ledger rows per line, taking the highest rate and
        // the absolute sum of value deltas. A line with no ledger rows gets null rate and value.
        var lines = ids.Length == 0
            ? []
            : (await conn.QueryAsync<LineRow>(new CommandDefinition(
                """
                SELECT l.doc_id AS DocId, i.code AS ItemCode, COALESCE(NULLIF(btrim(l.description), ''), i.name) AS Description,
                       l.qty AS Qty, u.code AS Uom, sl.rate AS Rate, abs(sl.value) AS Value
                FROM doc_line l
                JOIN item i ON i.id = l.item_id
                LEFT JOIN uom u ON u.id = l.uom_id
                LEFT JOIN LATERAL (SELECT max(s.rate) AS rate, sum(s.value_delta) AS value FROM stock_ledger s
                                   WHERE s.doc_line_id = l.id AND NOT s.is_deleted) sl ON TRUE
                WHERE l.doc_id = ANY(@Ids) AND NOT l.is_deleted
                ORDER BY l.doc_id, l.line_no
                """,
                new { Ids = ids }, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        // The account and store are returned in the header so the screen can show where the next
        // issue would post.
        var account = await WorkshopAccountAsync(conn, companyId, ct);
        var warehouse = await DefaultWarehouseAsync(conn, companyId, branchId, ct);
        // Rates, values and the document total are shown only when the user has both price and
        // cost rights; otherwise they are null, and !show tells the client they were hidden.
        var show = GarageAccess.CanSeePrices(user) && GarageAccess.CanSeeCost(user);
        var list = heads.Select(h =>
        {
            // Linear scan per head, bounded by WorkshopListMax documents.
            var doc = lines.Where(l => l.DocId == h.Id).ToList();
            // The "0.####" format trims trailing zeros and keeps up to four decimals; 2.50000
            // becomes "2.5".
            return new WorkshopUseDocDto(h.Id, h.DocNo, h.Date, h.Note, h.IssuedBy,
                [.. doc.Select(l => new JobMaterialLineDto(l.ItemCode, l.Description,
                    l.Qty.ToString("0.####", CultureInfo.InvariantCulture), l.Uom,
                    show ? l.Rate : null, show ? l.Value : null, null))],
                show ? JobCostView.MaterialsDocValue(doc.Select(l => l.Value)) : null);
        }).ToList();
        return new WorkshopUseDto(account?.Code, account?.Name, warehouse, list, !show, null);
    }

    /// <summary>
    /// Workshop-used expense account. Order: garage.consumables setting, account code 6950,
    /// then the default materials account.
    /// </summary>
    internal static async Task<(string Code, string Name)?> WorkshopAccountAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // A blank setting becomes NULL through NULLIF, so the loop skips it. A configured code
        // that fails ValidMaterialsAccountAsync falls through to 6950, then to the default. The
        // result is null only when that default is null too.
        const string settingsSql = "SELECT NULLIF(btrim(value->>'workshopAccountCode'), '') FROM app_setting\n" +
            "WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var configured = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(settingsSql, new { CompanyId = companyId, Key = "garage.consumables" }, flags: CommandFlags.Buffered, cancellationToken: ct));
        foreach (var code in new[] { configured, "6950" })
        {
            if (string.IsNullOrWhiteSpace(code)) continue;
            if (await GarageWorkshopSettings.ValidMaterialsAccountAsync(conn, null, companyId, code, ct) is { } acc)
                return acc;
        }
        return await GarageWorkshopSettings.DefaultMaterialsAccountAsync(conn, null, companyId, ct);
    }

    /// <summary>
    /// Prefers the branch's default warehouse when it is active and not deleted, otherwise the
    /// active warehouse with the lowest code. A null branch id matches no branch, so it goes
    /// straight to the fallback. The result is null when the company has no active warehouse.
    /// </summary>
    private static Task<string?> DefaultWarehouseAsync(NpgsqlConnection conn, Guid companyId, Guid? branchId, CancellationToken ct)
    {
        const string sql = "SELECT COALESCE(\n" +
            "  (SELECT w.code FROM branch b JOIN warehouse w ON w.id = b.default_warehouse_id\n" +
            "   WHERE b.id = @BranchId AND w.is_active AND NOT w.is_deleted),\n" +
            "  (SELECT code FROM warehouse WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1))";
        return conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql, new { CompanyId = companyId, BranchId = branchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Standalone workshop-use (consumables): issue without a job card.
    /// </summary>
    public static async Task<IResult> WorkshopIssueAsync(WorkshopUseRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } featureGate) return featureGate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Both create and submit are checked because one request creates and posts the adjustment.
        foreach (var action in new[] { "create", "submit" })
        {
            var p = PermissionCatalog.DocPermission("ADJ", action);
            if (user is not null && !user.Has(p)) return ApiErrors.Forbidden($"Missing permission {p}.");
        }
        // Rejected before any connection is opened.
        if (req.Lines is null || req.Lines.Count == 0)
            return GarageErrors.Validation("LINES_REQUIRED", "Add at least one item.");
        // A blank key is treated as absent; a generated key is used for posting later.
        var idempotencyKey = string.IsNullOrWhiteSpace(req.IdempotencyKey) ? null : req.IdempotencyKey.Trim();
        if (idempotencyKey is not null && !KeyPattern.IsMatch(idempotencyKey))
            return GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID",
                "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        // A replayed key that already has a submitted or amended workshop-use document returns 200
        // with the current list and posts nothing. Drafts do not match, so they never block a
        // retry.
        if (idempotencyKey is not null)
        {
            const string dupSql = "SELECT EXISTS (SELECT 1 FROM doc WHERE company_id = @CompanyId AND doc_type = 'ADJ' AND NOT is_deleted\n" +
                "  AND status IN ('SUBMITTED','AMENDED') AND extra->>'idempotencyKey' = @Key AND extra->>'garageKind' = 'WORKSHOP_USE')";
            if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(dupSql, new { CompanyId = companyId, Key = idempotencyKey }, flags: CommandFlags.Buffered, cancellationToken: ct)))
                return Results.Ok(await WorkshopDtoAsync(conn, companyId, user, branchId, allBranches, allowed, ct));
        }

        // Resolved before the lines are validated because its code is written onto every line and
        // the header.
        var account = await WorkshopAccountAsync(conn, companyId, ct);
        if (account is null)
            return GarageErrors.Validation("WORKSHOP_ACCOUNT_MISSING",
                "Add an expense account first (for example Workshop supplies), then try again.");

        // Validate items: must exist, be stock items and be marked as consumable.
        var adjLines = new List<InventoryAdjustmentLineRequest>();
        // Stops at the first bad line and reports its index; nothing is posted unless every line
        // passes.
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var line = req.Lines[i];
            if (line.Qty <= 0) return GarageErrors.Validation("QTY_INVALID", $"lines[{i}]: the quantity must be more than 0.");
            // Item codes match case-insensitively after trimming.
            const string itemSql = """
                SELECT i.code, i.name, i.item_type, COALESCE(i.extra->'garage'->>'consumable' = 'true', false) FROM item i
                WHERE i.company_id = @CompanyId AND upper(i.code) = upper(@Code) AND NOT i.is_deleted
                """;
            // A nullable tuple is used so that a missing row reads as null instead of a default
            // tuple.
            var itemRow = await conn.QuerySingleOrDefaultAsync<(string Code, string Name, string Type, bool Consumable)?>(
                new CommandDefinition(itemSql, new { CompanyId = companyId, Code = (line.ItemCode ?? "").Trim() }, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (itemRow is not { } row)
                return GarageErrors.Validation("ITEM_UNKNOWN", $"Item {line.ItemCode} is not in the item list.");
            if (row.Type != "STOCK") return GarageErrors.Validation("MATERIAL_NOT_STOCK", "Only stock items can be issued.");
            if (!row.Consumable) return GarageErrors.Validation("ITEM_NOT_CONSUMABLE",
                $"{row.Name} is not a shop supply. Tick \"Consumable (shop supply)\" on the item first.");
            // Uses the item code as stored, not the request's spelling, with a fixed OUT direction
            // and the workshop account.
            adjLines.Add(new InventoryAdjustmentLineRequest(row.Code, line.Qty, "OUT", line.UomCode,
                null, string.IsNullOrWhiteSpace(line.Remarks) ? null : line.Remarks.Trim(), account.Value.Code,
                line.BatchNo, line.ExpiryDate, line.SerialNos));
        }
        // A requested store code is only trimmed here; it is not looked up before posting.
        var warehouse = !string.IsNullOrWhiteSpace(req.WarehouseCode)
            ? req.WarehouseCode.Trim()
            : await DefaultWarehouseAsync(conn, companyId, branchId, ct);
        if (warehouse is null) return GarageErrors.Validation("WAREHOUSE_REQUIRED", "Add a store first.");

        var adjReq = new InventoryAdjustmentRequest(warehouse, adjLines, null, "Used by the workshop",
            string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim(), account.Value.Code, null, null);
        // Without a client key, a "wuse-" prefix plus a hyphen-free GUID is used, so the cleanup
        // below can still find this document.
        var docKey = idempotencyKey ?? $"wuse-{Guid.NewGuid():N}";
        var posted = await InventoryTransactionsApi.AdjustmentCoreAsync(adjReq, ent, db, scope, posting, ct,
            idempotencyKey: docKey, garageKind: "WORKSHOP_USE");
        // On any status of 400 or above, a draft ADJ carrying this key is soft-deleted.
        // CancellationToken.None lets the cleanup run even if the request was cancelled.
        if (posted is IStatusCodeHttpResult { StatusCode: >= 400 })
        {
            // Remove the draft left behind (posting should not normally leave one, but be safe).
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc SET is_deleted = true, updated_by = @UserId
                WHERE company_id = @CompanyId AND doc_type = 'ADJ' AND status = 'DRAFT' AND NOT is_deleted AND extra->>'idempotencyKey' = @Key
                """, new { CompanyId = companyId, Key = docKey, UserId = await scope.UserIdAsync(ct) }, flags: CommandFlags.Buffered, cancellationToken: CancellationToken.None));
            // The posting message is reworded for the garage screen, keeping only the on-hand
            // figure; "(3.50 on hand" becomes "Not enough in the store (3.5 on hand)."
            if (posted is IValueHttpResult { Value: ApiError { Code: "NEGATIVE_STOCK" } neg })
            {
                var m = OnHand.Match(neg.Message);
                return GarageErrors.Validation("NEGATIVE_STOCK", m.Success ? $"Not enough in the store ({decimal.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture).ToString("0.####", CultureInfo.InvariantCulture)} on hand)." : "Not enough in the store.");
            }
            return posted;
        }
        // The created response carries the refreshed recent list, not just the new document.
        return Results.Created("/api/v1/garage/workshop-use",
            await WorkshopDtoAsync(conn, companyId, user, branchId, allBranches, allowed, ct));
    }

    /// <summary>
    /// Dapper fills these rows by matching the column aliases in the SQL to the property names.
    /// </summary>
    private sealed class QuickRow { public string Code { get; set; } = ""; public string Name { get; set; } = ""; public string? NameAr { get; set; } public string? Uom { get; set; } public int Uses { get; set; } public decimal OnHand { get; set; } public decimal? ReorderLevel { get; set; } }

    private sealed class DocRow { public Guid Id { get; set; } public string DocNo { get; set; } = ""; public string Date { get; set; } = ""; public string? Note { get; set; } public string? IssuedBy { get; set; } }

    private sealed class LineRow { public Guid DocId { get; set; } public string ItemCode { get; set; } = ""; public string Description { get; set; } = ""; public decimal Qty { get; set; } public string? Uom { get; set; } public decimal? Rate { get; set; } public decimal? Value { get; set; } }
}
