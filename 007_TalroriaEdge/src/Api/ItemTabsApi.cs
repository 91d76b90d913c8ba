/*
 * Serves the item screen's guardrail and supplier sections over HTTP, and sends the recipe and
 * opening-stock routes to handlers in other classes. Each handler here gets the company from the
 * request scope and looks the item up by id, company and the soft-delete flag, so an item that is
 * deleted or belongs to another company answers 404. Writes first pass the feature gate and field
 * checks, then run in one transaction that checks the item, changes its rows and adds an audit
 * entry before committing. The supplier read merges the typed-in supplier rows with purchase
 * figures from submitted documents, narrowed to the caller's branch and read scope.
 */
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>The Standard-tab's extra sections: guardrails, suppliers, recipe, opening stock.</summary>
public static class ItemTabsApi
{
    /// <summary>
    /// Registers the GET/PUT pairs under /items/{id}, where the guid constraint makes a non-guid id
    /// miss the route. The recipe and opening-stock pairs reuse handlers from BundleComponents and
    /// OpeningBalancesApi.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaItemTabs(this IEndpointRouteBuilder api)
    {
        api.MapGet("/items/{id:guid}/limits", LimitsGetAsync);
        api.MapPut("/items/{id:guid}/limits", LimitsPutAsync);
        api.MapGet("/items/{id:guid}/suppliers", SuppliersGetAsync);
        api.MapPut("/items/{id:guid}/suppliers", SuppliersPutAsync);
        api.MapGet("/items/{id:guid}/components", BundleComponents.GetRecipeAsync);
        api.MapPut("/items/{id:guid}/components", BundleComponents.PutRecipeAsync);
        api.MapGet("/items/{id:guid}/opening-stock", OpeningBalancesApi.ItemOpeningGetAsync);
        api.MapPut("/items/{id:guid}/opening-stock", OpeningBalancesApi.ItemOpeningPutAsync);
        return api;
    }

    /// <summary>
    /// Writes one audit_log row on the caller's connection and transaction, so the entry commits or
    /// rolls back together with the change it describes. The entity is always 'item', and the data
    /// object is serialized to JSON text and cast to jsonb in SQL.
    /// </summary>
    static Task AuditAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
                           string evt, Guid itemId, object data, CancellationToken ct) => conn.ExecuteAsync(
        """
        INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
        VALUES (@CompanyId, @UserId, @Evt, 'item', @ItemId, @Data::jsonb)
        """,
        new { CompanyId = companyId, UserId = userId, Evt = evt, ItemId = itemId, Data = System.Text.Json.JsonSerializer.Serialize(data) },
        tx, cancellationToken: ct);

    // ---- guardrails -----------------------------------------------------

    /// <summary>The five "do not go past this" boundaries on an item.</summary>
    public sealed record ItemLimitsDto(decimal? MaxCommissionPct, decimal? MaxCommissionAmount, decimal? MaxDiscountPct,
                                       decimal? MinMarginPct, decimal? MinSellingPrice);

    /// <summary>
    /// Returns the five limits, or 404 when no row matches the id, the company and the not-deleted
    /// filter. Dapper fills the record's constructor from the column aliases.
    /// </summary>
    public static async Task<IResult> LimitsGetAsync(Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        ItemLimitsDto? limits = await conn.QuerySingleOrDefaultAsync<ItemLimitsDto>(
            """
            SELECT max_commission_pct AS MaxCommissionPct, max_commission_amount AS MaxCommissionAmount, max_discount_pct AS MaxDiscountPct,
                   min_margin_pct AS MinMarginPct, min_selling_price AS MinSellingPrice
            FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        return limits == null ? ApiErrors.NotFound("That item no longer exists.") : Results.Ok(limits);
    }

    /// <summary>
    /// All field checks run before any database work, so invalid input never opens a connection.
    /// </summary>
    public static async Task<IResult> LimitsPutAsync(Guid id, ItemLimitsDto req, IEntitlements ent,
                                                     NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ItemsMaster) is { } denied) return denied;
        // The property pattern is false for null, so an unset limit always passes its range check.
        if (req.MaxCommissionPct is < 0 or > 100) return ApiErrors.Validation("Maximum commission % must be between 0 and 100.");
        if (req.MaxCommissionAmount is < 0) return ApiErrors.Validation("Maximum commission amount cannot be negative.");
        // Commission is capped one way only: 10% with no amount passes, while 10% together with
        // 5.00 is rejected.
        if (req.MaxCommissionPct != null && req.MaxCommissionAmount != null)
            return ApiErrors.Validation("Set the maximum commission as a percentage OR an amount per unit, not both.");
        if (req.MaxDiscountPct is < 0 or > 100) return ApiErrors.Validation("Maximum discount % must be between 0 and 100.");
        // Accepts -100 up to just under 100: 99.99 and -100 pass, while 100 and -100.01 fail.
        if (req.MinMarginPct is < -100 or >= 100) return ApiErrors.Validation("Minimum margin % must be below 100.");
        if (req.MinSellingPrice is < 0) return ApiErrors.Validation("Minimum selling price cannot be negative.");
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE locks the item row until commit or rollback, so concurrent PUTs run one after
        // another and each audits the values it actually replaced.
        ItemLimitsDto? before = await conn.QuerySingleOrDefaultAsync<ItemLimitsDto>(
            """
            SELECT max_commission_pct AS MaxCommissionPct, max_commission_amount AS MaxCommissionAmount, max_discount_pct AS MaxDiscountPct,
                   min_margin_pct AS MinMarginPct, min_selling_price AS MinSellingPrice
            FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct);
        if (before == null) return ApiErrors.NotFound("That item no longer exists.");
        // Record equality compares all five values. Returning here disposes the transaction
        // without committing, which rolls back and releases the lock.
        if (before == req) return Results.Ok(req);   // nothing changed — don't write an audit row or bump updated_at
        await conn.ExecuteAsync(
            """
            UPDATE item SET max_commission_pct = @MaxCommissionPct, max_commission_amount = @MaxCommissionAmount, max_discount_pct = @MaxDiscountPct,
                min_margin_pct = @MinMarginPct, min_selling_price = @MinSellingPrice, updated_at = now(), updated_by = @UserId
            WHERE id = @Id
            """,
            new { Id = id, UserId = userId, req.MaxCommissionPct, req.MaxCommissionAmount, req.MaxDiscountPct,
                  req.MinMarginPct, req.MinSellingPrice }, tx, cancellationToken: ct);
        // The audit data holds both the old and the new record, so a reader can see what each
        // limit changed from and to.
        await AuditAsync(conn, tx, companyId, userId, "item.limits.changed", id, new { before, after = req }, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(req);
    }

    // ---- suppliers ------------------------------------------------------

    /// <summary>One supplier on the item's Suppliers card.</summary>
    public sealed record ItemSuppliersRequest(List<ItemSupplierRequest>? Suppliers = null);

    /// <summary>
    /// PartyCode is the only required field. Every other field defaults to null or false and is
    /// stored as given.
    /// </summary>
    public sealed record ItemSupplierRequest(string PartyCode, string? SupplierItemCode = null, decimal? Price = null,
                                             int? LeadTimeDays = null, decimal? MinOrderQty = null,
                                             bool IsPreferred = false, string? Notes = null);

    /// <summary>
    /// Receives one item_supplier row joined to its party. Dapper matches the SQL aliases to these
    /// property names.
    /// </summary>
    private sealed class ManualRow
    {
        public Guid PartyId { get; set; }
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string? SupplierItemCode { get; set; }
        public decimal? Price { get; set; }
        public int? LeadTimeDays { get; set; }
        public decimal? MinOrderQty { get; set; }
        public bool IsPreferred { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Receives one row of PurchaseStatsAsync per supplier. LastDate is a string because the query
    /// casts doc_date to text.
    /// </summary>
    internal sealed class StatRow
    {
        public Guid PartyId { get; set; }
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public int Purchases { get; set; }
        public string? LastDate { get; set; }
        public string? LastDocNo { get; set; }
        public decimal LastPrice { get; set; }
        public decimal LastQty { get; set; }
        public decimal AvgPrice { get; set; }
        public decimal TotalQty { get; set; }
    }

    /// <summary>The item's suppliers: the manual card rows plus what's been bought off it, against what was typed.</summary>
    public static async Task<IResult> SuppliersGetAsync(Guid id, NpgsqlDataSource db, RequestScope scope,
                                                        CancellationToken ct, IUserContextAccessor? users = null)
    {
        // Without a user accessor the actor is null, and the scope fragments in the stats query
        // are built from that null actor.
        TalroriaUser? actor = users == null ? null : await users.GetAsync(ct);
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        bool exists = await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        if (!exists) return ApiErrors.NotFound("That item no longer exists.");
        IEnumerable<ManualRow> man = await conn.QueryAsync<ManualRow>(
            """
            SELECT s.party_id AS PartyId, p.code AS PartyCode, p.name AS PartyName, s.supplier_item_code AS SupplierItemCode, s.price AS Price,
                   s.lead_time_days AS LeadTimeDays, s.min_order_qty AS MinOrderQty, s.is_preferred AS IsPreferred, s.notes AS Notes
            FROM item_supplier s JOIN party p ON p.id = s.party_id
            WHERE s.item_id = @Id AND s.company_id = @CompanyId AND NOT s.is_deleted
            ORDER BY s.is_preferred DESC, p.name
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        List<ManualRow> manual = man.AsList();
        // The purchase figures come from one query per request and are matched in memory to the
        // typed rows by party id.
        List<StatRow> stats = await PurchaseStatsAsync(conn, companyId, id, ct, actor);
        var rows = new List<object>();
        foreach (ManualRow m in manual)
        {
            // When a party has no purchases, s stays null and Row reports zero purchases with
            // empty price and quantity figures.
            StatRow? s = stats.FirstOrDefault(x => x.PartyId == m.PartyId);
            rows.Add(Row(m.PartyCode, m.PartyName, m, s));
        }
        // Bought-from suppliers nobody typed in, still shown next to what was entered
        foreach (StatRow s in stats.Where(x => manual.All(m => m.PartyId != x.PartyId)))
            rows.Add(Row(s.PartyCode, s.PartyName, null, s));
        return Results.Ok(new { suppliers = rows });
    }

    /// <summary>What's actually been bought from each supplier: purchases (GRN <i>or</i> direct PI — an
    /// item is bought either way), latest price, average, and quantity. GRNs pull in only when no PI
    /// has invoiced them, so an item bought through a GRN then invoiced counts once.</summary>
    internal static async Task<List<StatRow>> PurchaseStatsAsync(NpgsqlConnection conn, Guid companyId,
                                                                 Guid itemId, CancellationToken ct, TalroriaUser? actor = null)
    {
        // The p step turns each line into base units: qty times factor, and rate after line
        // discount divided by factor times the document's fx_rate. For example, rate 120 with 10%
        // off, factor 12 and fx 1 gives 9.000000 per base unit, and qty 2 gives 24 base units. A
        // GRN counts only while no live submitted PI consumes it, so an invoiced receipt is not
        // counted twice.
        IEnumerable<StatRow> stats = await conn.QueryAsync<StatRow>(
            $"""
            WITH p AS (
              SELECT d.party_id, d.id AS doc_id, d.doc_no, d.doc_date, l.line_no,
                     l.qty * l.factor AS base_qty,
                     ROUND(CASE WHEN l.factor = 0 THEN 0 ELSE l.rate * (1 - l.disc_pct / 100.0) / l.factor * d.fx_rate END, 6) AS base_price
              FROM doc d JOIN doc_line l ON l.doc_id = d.id
              WHERE d.company_id = @CompanyId AND l.item_id = @ItemId AND NOT d.is_deleted AND NOT l.is_deleted
                AND d.party_id IS NOT NULL AND d.status IN ('SUBMITTED', 'AMENDED')
                {DocScopeSql(actor, "d")}
                AND (d.doc_type = 'PI'
                     OR (d.doc_type = 'GRN' AND NOT EXISTS (
                           SELECT 1 FROM doc_line_consumption c JOIN doc t ON t.id = c.target_doc_id
                           WHERE c.source_doc_id = d.id AND NOT c.is_deleted AND t.doc_type = 'PI' AND NOT t.is_deleted AND t.status IN ('SUBMITTED', 'AMENDED'))))
            ),
            agg AS (
              SELECT party_id, COUNT(DISTINCT doc_id) AS purchases, SUM(base_qty) AS total_qty,
                     ROUND(CASE WHEN SUM(base_qty) = 0 THEN 0 ELSE SUM(base_qty * base_price) / SUM(base_qty) END, 6) AS avg_price
              FROM p GROUP BY party_id
            ),
            last AS (
              SELECT DISTINCT ON (party_id) party_id, doc_no, doc_date, base_price, base_qty
              FROM p ORDER BY party_id, doc_date DESC, doc_no DESC, line_no DESC
            )
            SELECT pt.id AS PartyId, pt.code AS PartyCode, pt.name AS PartyName, a.purchases::int AS Purchases,
                   last.doc_date::text AS LastDate, last.doc_no AS LastDocNo, last.base_price AS LastPrice, last.base_qty AS LastQty,
                   a.avg_price AS AvgPrice, a.total_qty AS TotalQty
            FROM agg a JOIN last ON last.party_id = a.party_id JOIN party pt ON pt.id = a.party_id
            ORDER BY last.doc_date DESC, pt.name
            """, new { CompanyId = companyId, ItemId = itemId, AllowedBranchIds = DocsApi.AllowedBranchIdsOf(actor) }, cancellationToken: ct);
        return stats.AsList();
    }

    /// <summary>A user's transaction reach on the doc join — the branch limit and the read advanced
    /// scope, typed as fragments because the alias changes per join. Appended its values ride the
    /// named-parameter objects already present; Admins and unrestricted users get nothing.</summary>
    internal static string DocScopeSql(TalroriaUser? actor, string d) =>
        (DocsApi.BranchRestricted(actor) ? $"\n  AND {d}.branch_id = ANY(@AllowedBranchIds)" : "") +
        (actor is { IsAdmin: false } && actor.EffectiveScope.Read.HasAdvanced ? actor.EffectiveScope.Read.DocSql(d) : "");

    /// <summary>A user's reach on a warehouse reference — the same two-layer scoping, a warehouse
    /// carrying its own branch and scope-bucket facts.</summary>
    internal static string WarehouseScopeSql(TalroriaUser? actor, string w) =>
        (DocsApi.BranchRestricted(actor) ? $"\n  AND {w}.branch_id = ANY(@AllowedBranchIds)" : "") +
        (actor is { IsAdmin: false } && actor.EffectiveScope.Read.HasAdvanced ? actor.EffectiveScope.Read.WarehouseSql(w) : "");

    /// <summary>
    /// Builds the JSON row shape for both cases. inCard is true only for typed-in suppliers. A
    /// missing card gives empty codes and notes and IsPreferred false, and missing stats give 0
    /// purchases and null figures.
    /// </summary>
    static object Row(string code, string name, ManualRow? m, StatRow? s) => new
    {
        partyCode = code, partyName = name, inCard = m != null,
        supplierItemCode = m?.SupplierItemCode ?? "", price = m?.Price, leadTimeDays = m?.LeadTimeDays,
        minOrderQty = m?.MinOrderQty, isPreferred = m?.IsPreferred ?? false, notes = m?.Notes ?? "",
        purchases = s?.Purchases ?? 0, lastDate = s?.LastDate, lastDocNo = s?.LastDocNo,
        lastPrice = s?.LastPrice, lastQty = s?.LastQty, avgPrice = s?.AvgPrice, totalQty = s?.TotalQty
    };

    public static async Task<IResult> SuppliersPutAsync(Guid id, ItemSuppliersRequest req, IEntitlements ent,
                                                        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ItemsMaster) is { } denied) return denied;
        // A null list counts as empty, and the soft-delete step below then removes every supplier
        // from the item.
        var list = req.Suppliers ?? [];
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < list.Count; i++)
        {
            ItemSupplierRequest s = list[i];
            if (string.IsNullOrWhiteSpace(s.PartyCode)) return ApiErrors.Validation($"supplier {i + 1}: choose a supplier.");
            // Codes are trimmed and compared without regard to case, so "S01" and " s01" count as
            // the same supplier.
            if (!codes.Add(s.PartyCode.Trim())) return ApiErrors.Validation($"supplier {s.PartyCode.Trim()} is listed twice.");
            if (s.Price is < 0) return ApiErrors.Validation($"supplier {s.PartyCode.Trim()}: price cannot be negative.");
            if (s.LeadTimeDays is < 0 or > 3650) return ApiErrors.Validation($"supplier {s.PartyCode.Trim()}: lead time must be 0 to 3650 days.");
            if (s.MinOrderQty is < 0) return ApiErrors.Validation($"supplier {s.PartyCode.Trim()}: minimum order quantity cannot be negative.");
        }
        // At most one entry may be preferred. An empty list or one with no preferred entry is
        // accepted.
        if (list.Count(s => s.IsPreferred) > 1) return ApiErrors.Validation("Only one supplier can be the preferred one.");

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        bool exists = await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct);
        if (!exists) return ApiErrors.NotFound("That item no longer exists.");
        string[] codeArray = list.Select(s => s.PartyCode.Trim()).ToArray();
        // Only supplier or both-kind parties of this company resolve, so a customer-only code
        // lands in the missing list below.
        IEnumerable<(Guid Id, string Code)> pr = await conn.QueryAsync<(Guid Id, string Code)>(
            "SELECT id, code FROM party WHERE company_id = @CompanyId AND code = ANY(@Codes) AND kind IN ('SUPPLIER', 'BOTH') AND NOT is_deleted",
            new { CompanyId = companyId, Codes = codeArray }, tx, cancellationToken: ct);
        // The case-insensitive dictionary lets the typed code find its party even when its case
        // differs from the stored code.
        Dictionary<string, Guid> parties = pr.ToDictionary(p => p.Code, p => p.Id, StringComparer.OrdinalIgnoreCase);
        var missing = codeArray.Where(c => !parties.ContainsKey(c)).ToList();
        if (missing.Count > 0) return ApiErrors.Validation($"not a supplier: {string.Join(", ", missing)}.");
        IEnumerable<(string Code, bool Pref)> bf = await conn.QueryAsync<(string Code, bool Pref)>(
            """
            SELECT p.code, s.is_preferred FROM item_supplier s JOIN party p ON p.id = s.party_id
            WHERE s.item_id = @Id AND NOT s.is_deleted ORDER BY p.code
            """, new { Id = id }, tx, cancellationToken: ct);
        List<(string Code, bool Pref)> before = bf.ToList();

        // With an empty list, keep is an empty array, and party_id = ANY of it is false for every
        // row, so every live row is soft-deleted.
        Guid[] keep = parties.Values.ToArray();
        // Rows for suppliers dropped from the list are soft-deleted and lose their preferred flag.
        await conn.ExecuteAsync(
            """
            UPDATE item_supplier SET is_deleted = true, is_preferred = false, updated_at = now(), updated_by = @UserId
            WHERE item_id = @Id AND NOT is_deleted AND NOT (party_id = ANY(@Keep))
            """, new { Id = id, UserId = userId, Keep = keep }, tx, cancellationToken: ct);
        // Clearing every remaining preferred flag before the loop leaves at most the one entry
        // marked preferred in the request.
        await conn.ExecuteAsync("UPDATE item_supplier SET is_preferred = false WHERE item_id = @Id AND NOT is_deleted AND is_preferred",
            new { Id = id }, tx, cancellationToken: ct);
        foreach (ItemSupplierRequest s in list)
        {
            Guid sp = parties[s.PartyCode.Trim()];
            var args = new { Id = id, CompanyId = companyId, PartyId = sp, UserId = userId,
                             Code = string.IsNullOrWhiteSpace(s.SupplierItemCode) ? null : s.SupplierItemCode.Trim(),
                             s.Price, Lead = s.LeadTimeDays, Moq = s.MinOrderQty, Pref = s.IsPreferred,
                             Notes = string.IsNullOrWhiteSpace(s.Notes) ? null : s.Notes.Trim() };
            // Updates the live row for this item and party when there is one. Blank code and notes
            // are stored as null and others are trimmed.
            int updated = await conn.ExecuteAsync(
                """
                UPDATE item_supplier SET supplier_item_code = @Code, price = @Price, lead_time_days = @Lead, min_order_qty = @Moq,
                       is_preferred = @Pref, notes = @Notes, updated_at = now(), updated_by = @UserId
                WHERE item_id = @Id AND party_id = @PartyId AND NOT is_deleted
                """, args, tx, cancellationToken: ct);
            // A supplier this item doesn't carry yet gets a new row.
            if (updated == 0)
                await conn.ExecuteAsync(
                    """
                    INSERT INTO item_supplier (company_id, item_id, party_id, supplier_item_code, price, lead_time_days, min_order_qty, is_preferred, notes, updated_by)
                    VALUES (@CompanyId, @Id, @PartyId, @Code, @Price, @Lead, @Moq, @Pref, @Notes, @UserId)
                    """, args, tx, cancellationToken: ct);
        }
        // The audit entry records the codes before and after the change and the preferred code
        // exactly as it was typed.
        await AuditAsync(conn, tx, companyId, userId, "item.suppliers.changed", id,
            new { before = before.Select(b => b.Code), after = codeArray, preferred = list.FirstOrDefault(s => s.IsPreferred)?.PartyCode }, ct);
        await tx.CommitAsync(ct);
        // The response reports only how many suppliers were saved, not the merged view from the
        // GET.
        return Results.Ok(new { count = list.Count });
    }
}
