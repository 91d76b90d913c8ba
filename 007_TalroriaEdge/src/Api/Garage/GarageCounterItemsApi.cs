/*
 * Lets a cashier add counter items to a job's open draft sales invoice, remove them again, or
 * discard the draft. Adding and removing both go through RewriteAsync. StoredRequestAsync checks
 * permissions, the job and the draft header, then reads the header, lines and payments in one
 * repeatable-read transaction and rebuilds them into a DocSubmitRequest with the caller's line
 * change applied. DocsApi.SaveDraftAsync then saves that whole request, and a fresh count of
 * flagged lines is returned. Counter items differ from job lines only by the addedAtBilling flag
 * in each line's extra JSON, which the rebuild carries back onto the submit lines.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Garage — the <b>counter items</b> a cashier adds on the job's invoice itself at billing. Each one is a <see cref="DocSubmitLine"/> flagged
/// <c>extra.addedAtBilling</c>.
///
/// They go only on the open draft invoice of the job, and only a counter item can be removed again. Adding one checks the job's <c>COUNTER_ITEM</c> rule.
/// A cashier who cannot see prices is refused, because the item's rate lands on the invoice. The insurance company's invoice never holds one: a counter item
/// belongs to the customer's own invoice.
/// </summary>
public static class GarageCounterItemsApi
{
    /// <summary>The most counter items one request adds.</summary>
    public const int MaxItems = 50;

    /// <summary>
    /// Registers three POST routes, each carrying both the job id and the draft id; the handlers
    /// refuse a draft that is not linked to that job.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapPost("/garage/jobs/{jobId:guid}/invoice-draft/{draftId:guid}/counter-items", AddAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/invoice-draft/{draftId:guid}/counter-items/remove", RemoveAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/invoice-draft/{draftId:guid}/discard", DiscardAsync);
    }

    // ───────────────────────────── endpoints ─────────────────────────────

    public static async Task<IResult> AddAsync(
        Guid jobId, Guid draftId, AddCounterItemsRequest req, IEntitlements ent,
        Npgsql.NpgsqlDataSource db, RequestScope scope, Security.IUserContextAccessor users, CancellationToken ct)
    {
        // The entitlement gate runs before any body validation or database read, so a refused
        // company gets the gate's result whatever the request holds.
        if (GarageAccess.Gate(ent) is { } gated) return gated;

        // Refused before the draft is even read.
        if (req.Items is null || req.Items.Count == 0) return GarageErrors.Validation("ITEMS_REQUIRED", "Add at least one item.");
        // The cap is checked before the per-item loop, so a request of 51 items is refused without
        // any item being examined.
        if (req.Items.Count > MaxItems) return GarageErrors.Validation("TOO_MANY_ITEMS", $"Add at most {MaxItems} items at a time.");
        // Items are checked in order and the first bad one ends the request; messages count from
        // 1, so a blank code in the third entry reports "Item 3".
        for (var i = 0; i < req.Items.Count; i++)
        {
            var it = req.Items[i];
            // A code of only spaces is refused here; valid item and unit codes are trimmed when
            // the lines are built, and a blank unit code is sent as null.
            if (string.IsNullOrWhiteSpace(it.ItemCode)) return GarageErrors.Validation("ITEM_REQUIRED", $"Item {i + 1}: choose the item.");
            if (it.Qty <= 0m) return GarageErrors.Validation("QTY_INVALID", $"Item {i + 1}: the quantity must be more than 0.");
            // Rate and discount are nullable, and the `is` patterns match only a present value out
            // of range, so a missing rate or discount passes and is sent on as null.
            if (it.Rate is < 0m) return GarageErrors.Validation("PRICE_INVALID", $"Item {i + 1}: a price cannot be below zero.");
            // The bounds are inclusive: a discount of 0 or 100 is accepted, while -1 or 100.5 is
            // refused.
            if (it.DiscPct is < 0m or > 100m) return GarageErrors.Validation("DISCOUNT_INVALID", $"Item {i + 1}: a discount must be between 0 and 100 percent.");
        }

        // Each counter item lands as its own line after the stored ones, flagged as added at billing.
        return await RewriteAsync(jobId, draftId, ent, db, scope, users, ct, lines => [.. lines, .. req.Items.Select(it => new DocSubmitLine(
            it.ItemCode.Trim(), null, it.Qty, it.Rate, it.DiscPct, null, null, null, null, null, null,
            string.IsNullOrWhiteSpace(it.UomCode) ? null : it.UomCode.Trim(), null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null,
            null, null, null, null, true))]);
    }

    /// <summary>
    /// Removes the counter item whose line key equals req.LineKey by rewriting the draft without
    /// it. Unlike adding, it skips the COUNTER_ITEM rule (ensureRule: false), but it still needs
    /// the sales.create and price permissions that StoredRequestAsync checks.
    /// </summary>
    public static async Task<IResult> RemoveAsync(
        Guid jobId, Guid draftId, RemoveCounterItemRequest req, IEntitlements ent,
        Npgsql.NpgsqlDataSource db, RequestScope scope, Security.IUserContextAccessor users, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        // found is set inside the change callback, which runs only after the draft has loaded and
        // passed its checks. If loading fails it stays false, but that failure carries a status of
        // 400 or more, so it is returned instead of NOT_A_COUNTER_ITEM.
        var found = false;
        var result = await RewriteAsync(jobId, draftId, ent, db, scope, users, ct, lines =>
        {
            // A line is dropped only when its key matches and it also carries the billing flag, so
            // a job line with the same key stays. Every flagged line that shares the matching key
            // is dropped.
            var kept = lines.Where(l => l.LineKey != req.LineKey || l.AddedAtBilling != true).ToList();
            found = kept.Count != lines.Count;   // only a counter item on this draft counts: another line key must not silently delete a job line
            return kept;
        }, ensureRule: false);
        // A matched removal returns the save's result with the new count, and any load or save
        // error passes through; only a clean run with no matching line becomes NOT_A_COUNTER_ITEM.
        return found || GarageTestStatus(result) >= 400 ? result : GarageErrors.Validation("NOT_A_COUNTER_ITEM", "That line is not a counter item of this invoice.");
    }

    /// <summary>
    /// Throws the open invoice draft of the job away, together with its lines. A draft that is already gone counts as not discarded.
    /// </summary>
    public static async Task<IResult> DiscardAsync(
        Guid jobId, Guid draftId, IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // When the scope yields no user, the permission check is skipped; no price-permission
        // check is made here, unlike StoredRequestAsync.
        if (user is not null && !user.Has("sales.create")) return ApiErrors.Forbidden("Missing permission sales.create.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // LoadJobAsync supplies the job's party, which the draft's party must equal below; its
        // error result is returned unchanged.
        var (job, jobError) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (jobError is not null) return jobError;

        var doc = await conn.QuerySingleOrDefaultAsync<(string DocType, string Status, Guid? JobId, Guid? PartyId)?>(new CommandDefinition("""
            select doc_type as DocType, status as Status, garage_job_id as JobId, party_id as PartyId
            from doc where id = @DraftId and company_id = @CompanyId and not is_deleted
            """, new { DraftId = draftId, CompanyId = companyId }, cancellationToken: ct));
        // A missing or already deleted draft gives 200 with discarded false, so discarding the
        // same draft twice is not an error.
        if (doc is not { } d) return Results.Ok(new { ok = true, discarded = false });
        // All four must hold: a sales invoice (SI), still DRAFT, linked to this job and billed to
        // the job's own party; a draft billed to any other party is refused.
        if (d.DocType != "SI" || d.Status != "DRAFT" || d.JobId != jobId || d.PartyId != job.PartyId)
            return ApiErrors.Conflict("DRAFT_NOT_DISCARDABLE", "Only the open invoice draft of this job can be thrown away.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        // The header is marked deleted before the lines, both in one transaction, so a failure
        // leaves neither half-discarded. The header update also requires DRAFT status, so a
        // document posted since the check above matches no row, and then nothing is written.
        var discarded = await conn.ExecuteAsync(new CommandDefinition("""
            update doc set is_deleted = true, updated_by = @UserId where id = @DraftId and company_id = @CompanyId and status = 'DRAFT' and not is_deleted;
            """, new { DraftId = draftId, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));
        // Returning here leaves the transaction uncommitted, and disposing it at the end of the
        // method rolls it back, so no line is touched.
        if (discarded == 0)
            return ApiErrors.Conflict("DRAFT_NOT_DISCARDABLE", "Only the open invoice draft of this job can be thrown away.");
        // Lines are selected by doc_id alone, because the header update above has already
        // confirmed the company and the DRAFT status inside the same transaction.
        await conn.ExecuteAsync(new CommandDefinition("""
            update doc_line set is_deleted = true, updated_by = @UserId where doc_id = @DraftId and not is_deleted;
            """, new { DraftId = draftId, UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return Results.Ok(new { ok = true, discarded = true });
    }

    /// <summary>
    /// Reads a result's HTTP status; a result that exposes none counts as 200, so callers treat
    /// only explicit codes of 400 and above as failures.
    /// </summary>
    private static int GarageTestStatus(IResult result)
        => result is IStatusCodeHttpResult { StatusCode: { } status } ? status : 200;

    // ───────────────── stored draft → request → rewrite seam ─────────────────

    /// <summary>
    /// The stored draft read back into the submit request it was saved from, with <paramref name="change"/> applied to its lines.
    /// </summary>
    internal static async Task<(DocSubmitRequest? Request, IResult? Error)> StoredRequestAsync(
        Guid jobId, Guid draftId, Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        Func<List<DocSubmitLine>, List<DocSubmitLine>>? change = null, bool ensureRule = true)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (user is not null && !user.Has("sales.create"))
            return (null, ApiErrors.Forbidden("Missing permission sales.create."));
        // Price visibility is required because the rebuilt request carries every stored line's
        // rate back into the save.
        if (!GarageAccess.CanSeePrices(user)) return (null, ApiErrors.Forbidden("Missing permission garage.prices.view."));

        await using var conn = await db.OpenConnectionAsync(ct);
        var (job, jobError) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (jobError is not null) return (null, jobError);

        // The COUNTER_ITEM rule is checked before the transaction opens and outside it;
        // RemoveAsync turns the check off.
        if (ensureRule && await GarageJobRules.CheckAsync(conn, null, companyId, jobId, "COUNTER_ITEM", ct, false) is { } ensureError)
            return (null, ensureError);

        // Repeatable read gives the header, line and payment queries one snapshot, so the rebuilt
        // request cannot mix two states of the draft. The transaction only reads and is committed
        // once the request is built.
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var dh = await conn.QuerySingleOrDefaultAsync<HeaderRow?>(new CommandDefinition("""
            select d.doc_type as DocType, d.status as Status, d.garage_job_id as JobId, d.party_id as PartyId, d.garage_vehicle_id as AssetId,
                   e.code as EmployeeCode, to_char(d.doc_date, 'YYYY-MM-DD') as Date, d.notes as Notes,
                   b.code as BranchCode, w.code as WarehouseCode, d.warehouse_id as WarehouseId, coalesce(pl.code, pl.name) as PriceListCode,
                   d.payment_terms_days as PaymentTermsDays, d.lpo_no as LpoNo, to_char(d.lpo_date, 'YYYY-MM-DD') as LpoDate,
                   d.location as Location, to_char(d.supply_date, 'YYYY-MM-DD') as SupplyDate,
                   btrim(d.currency) as Currency, d.fx_rate as FxRate, d.extra::text as Extra
            from doc d
            left join employee e on e.id = d.salesman_id
            left join branch b on b.id = d.branch_id
            left join warehouse w on w.id = d.warehouse_id
            left join price_list pl on pl.id = d.price_list_id
            where d.id = @DraftId and d.company_id = @CompanyId and not d.is_deleted
            """, new { DraftId = draftId, CompanyId = companyId }, tx, cancellationToken: ct));
        // An unknown or deleted draft is a 404 here, whereas DiscardAsync reports the same case as
        // ok with discarded false.
        if (dh is null) return (null, ApiErrors.NotFound($"Invoice draft {draftId} not found."));
        if (dh.DocType != "SI" || dh.Status != "DRAFT" || dh.JobId != jobId)
            return (null, ApiErrors.Conflict("COUNTER_DRAFT_INVALID", "Counter items go on the open invoice of this job."));
        // Two separate guards keep counter items off the insurer's invoice: the party must be the
        // job's own, and IsExcessInvoiceAsync must not match the draft.
        if (dh.PartyId != job.PartyId) return (null, ApiErrors.Conflict("COUNTER_DRAFT_INVALID", "Counter items go on the customer's own invoice, not on the insurance company's invoice."));
        if (await GarageInsuranceGuard.IsExcessInvoiceAsync(conn, tx, draftId, ct))
            return (null, ApiErrors.Conflict("COUNTER_DRAFT_INVALID", "Counter items go on the customer's own invoice, not on the insurance company's invoice."));

        // Lines come back in line_no order, ties broken by id, and are resubmitted in that order.
        // The inner join on item leaves out any line whose item row is missing.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition("""
            select coalesce(l.garage_line_key, l.id) as LineKey, i.code as ItemCode, l.description as Description, l.qty as Qty, l.rate as Rate,
                   l.disc_pct as DiscPct, u.code as UomCode, t.code as TaxCode, l.warehouse_id as WarehouseId, w.code as WarehouseCode,
                   rk.code as RackCode, l.ref_line_id as RefLineId, l.serial_nos as SerialNos, l.batch_no as BatchNo,
                   to_char(l.expiry_date, 'YYYY-MM-DD') as ExpiryDate, l.discount_rule_id as DiscountRuleId, rc.code as RcmCategoryCode,
                   l.extra::text as Extra
            from doc_line l
            join item i on i.id = l.item_id
            left join uom u on u.id = l.uom_id
            left join tax_code t on t.id = l.tax_code_id
            left join warehouse w on w.id = l.warehouse_id
            left join rack rk on rk.id = l.rack_id
            left join rcm_category rc on rc.id = l.rcm_category_id
            where l.doc_id = @DraftId and not l.is_deleted
            order by l.line_no, l.id
            """, new { DraftId = draftId }, tx, cancellationToken: ct))).AsList();

        // Deleted payments are left out; ModeCode is null when a payment has no mode_id or its
        // mode row is missing.
        var payments = (await conn.QueryAsync<PaymentRow>(new CommandDefinition("""
            select pay.amount as Amount, pay.mode as Mode, pm.code as ModeCode, pay.ref_no as RefNo
            from doc_payment pay left join payment_mode pm on pm.id = pay.mode_id
            where pay.doc_id = @DraftId and not pay.is_deleted
            """, new { DraftId = draftId }, tx, cancellationToken: ct))).AsList();

        // With no change given, the identity function resubmits the stored lines as they are.
        var full = BuildRequest(dh, lines, payments, jobId, change ?? (l => l));
        await tx.CommitAsync(ct);
        return (full, null);
    }

    /// <summary>
    /// Loads the stored draft, lets the caller rewrite its lines, saves the result and reports how many counter items the draft now holds.
    /// </summary>
    private static async Task<IResult> RewriteAsync(
        Guid jobId, Guid draftId, IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope,
        Security.IUserContextAccessor users, CancellationToken ct, Func<List<DocSubmitLine>, List<DocSubmitLine>> change, bool ensureRule = true)
    {
        // error is null only on the path where the request was built, which the null-forgiving use
        // of full below relies on.
        var (full, error) = await StoredRequestAsync(jobId, draftId, db, scope, ct, change, ensureRule);
        if (error is not null) return error;
        var companyId = await scope.CompanyIdAsync(ct);

        // A failed save is returned as it is.
        var saved = await DocsApi.SaveDraftAsync(draftId, full!, ent, db, scope, users, ct);
        if (GarageTestStatus(saved) >= 400) return saved;

        // The count runs on a new connection after the save, so it reads the draft as saved,
        // including counter items stored before this request. A line counts only when its extra
        // holds addedAtBilling true; a missing key counts as false.
        await using var conn = await db.OpenConnectionAsync(ct);
        var n = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
            select count(*)::int from doc_line where doc_id = @DraftId and not is_deleted and coalesce((extra->>'addedAtBilling')::boolean, false)
            """, new { DraftId = draftId }, cancellationToken: ct));
        return Results.Ok(new CounterItemsResult(draftId, n));
    }

    /// <summary>
    /// Assembles the submit request from the stored rows, with <paramref name="change"/> applied to the stored lines.
    /// </summary>
    private static DocSubmitRequest BuildRequest(HeaderRow h, List<LineRow> lines, List<PaymentRow> payments, Guid jobId, Func<List<DocSubmitLine>, List<DocSubmitLine>> change)
    {
        // Header extra that is blank or not a JSON object becomes an empty object, so every lookup
        // below yields null instead of throwing.
        var extra = ParseObject(h.Extra);

        var stored = lines.Select(l =>
        {
            var le = ParseObject(l.Extra);
            // A line's warehouse code is sent only when it differs from the header's warehouse. An
            // empty serial array is sent as null, and the billing flag becomes true or null, never
            // false, so a stored false reads the same as no flag.
            return new DocSubmitLine(
                l.ItemCode, l.Description, l.Qty, l.Rate, l.DiscPct, null, null, null, null, null, null,
                l.UomCode, l.TaxCode, l.WarehouseId != h.WarehouseId ? l.WarehouseCode : null, l.RackCode, l.RefLineId, null, null,
                l.SerialNos is { Length: > 0 } ? l.SerialNos.ToList() : null, null, null, null,
                l.RcmCategoryCode, Text(le, "rcmStatementEn"), Text(le, "rcmStatementAr"), l.DiscountRuleId, null,
                Text(le, "discountDetailId"), Text(le, "discountReason"), null, null, null, null, null, null, null,
                l.BatchNo, l.ExpiryDate, null, l.LineKey,
                le["addedAtBilling"] is JsonValue adb && adb.TryGetValue<bool>(out var x) && x ? true : null);
        }).ToList();

        // Each `extra.advanceApplications` entry with a voucher id and a positive amount is carried over at its stored amount.
        var advances = new List<VoucherAllocationRequest>();
        // An amount stored as the string "25.00" still counts as 25.00 through Number; a non-array
        // value under the key adds nothing.
        if (extra["advanceApplications"] is JsonArray appEntries)
        {
            foreach (var e in appEntries)
                if (e is JsonObject eo
                    && Guid.TryParse(Text(eo, "docId"), out var voucherId)
                    && Number(eo, "amount") is { } adj && adj > 0m)
                    advances.Add(new VoucherAllocationRequest(voucherId, adj));
        }

        // nextService is used only when it is a JSON object; its date and km fill the request near
        // its end.
        var nu = extra["nextService"] as JsonObject;
        // The change sees the stored lines already converted to submit lines, so AddAsync appends
        // after them and RemoveAsync filters them.
        var changed = change(stored);

        // The draft's vehicle and job links are left out: a saved edit keeps the ones it stores.
        return new DocSubmitRequest(
            changed, payments.Count == 0 ? "CREDIT" : null, h.PartyId, null, h.WarehouseCode, null, null,   // an invoice with no payment is a credit sale
            payments.Count == 0 ? null : payments.Select(p => new DocPaymentRequest(p.Amount, p.ModeCode is null ? p.Mode : null, p.ModeCode, p.RefNo)).ToList(),
            null, null, null, null, null,
            h.Date, h.Notes, null, h.BranchCode, h.PriceListCode, Text(extra, "paymentTermCode"), h.PaymentTermsDays, h.EmployeeCode, null,
            h.LpoNo, h.LpoDate, h.Location, null, h.SupplyDate,
            Text(extra, "costCenterCode"), Text(extra, "jobCenterCode"), Text(extra, "projectCenterCode"), null, h.Currency, h.FxRate, null, null, null,
            advances.Count == 0 ? null : advances,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null,
            true, Text(extra, "driverName"),
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            CustomFields(extra), null, null, null, null, null, Number(extra, "odometerKm"), null, Text(extra, "driverMobile"),
            nu is null ? null : Text(nu, "date"), nu is null ? null : Number(nu, "km"),
            null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Blank text, invalid JSON, and JSON that parses to something other than an object (an array,
    /// a number) all give a fresh empty object.
    /// </summary>
    private static JsonObject ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
        try { return JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    /// <summary>
    /// Only a non-blank JSON string counts; a number or boolean stored under the key gives null,
    /// not its text.
    /// </summary>
    private static string? Text(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>
    /// Accepts a JSON number, or a numeric string parsed with the invariant culture, so "1,234.5"
    /// gives 1234.5 while "1.234,5" gives null.
    /// </summary>
    private static decimal? Number(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v) return null;
        if (v.TryGetValue<decimal>(out var d)) return d;
        return v.TryGetValue<string>(out var s) && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    /// <summary>The string values the draft carries under <c>extra.custom</c>.</summary>
    private static IReadOnlyDictionary<string, string>? CustomFields(JsonObject extra)
    {
        // Non-string values are skipped, and when none remain the method returns null rather than
        // an empty map.
        if (extra["custom"] is not JsonObject custom || custom.Count == 0) return null;
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        foreach (var (key, node) in custom)
            if (node is JsonValue v && v.TryGetValue<string>(out var value)) fields[key] = value;
        return fields.Count > 0 ? fields : null;
    }

    /// <summary>
    /// Dapper fills these properties from the header query's column aliases by name. DocType,
    /// Status, JobId and PartyId serve the checks, and the dates arrive as YYYY-MM-DD text from
    /// to_char.
    /// </summary>
    private sealed class HeaderRow
    {
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? JobId { get; set; }
        public Guid? PartyId { get; set; }
        public Guid? AssetId { get; set; }
        public string? EmployeeCode { get; set; }
        public string Date { get; set; } = "";
        public int? PaymentTermsDays { get; set; }
        public string? Notes { get; set; }
        public string? BranchCode { get; set; }
        public string? WarehouseCode { get; set; }
        public string? PriceListCode { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? Location { get; set; }
        public string? SupplyDate { get; set; }
        public string? Currency { get; set; }
        public decimal FxRate { get; set; }
        public Guid? WarehouseId { get; set; }
        public string? Extra { get; set; }
    }

    /// <summary>
    /// One stored line, with its item, unit, tax code, warehouse, rack and RCM category resolved to
    /// codes by the line query's joins.
    /// </summary>
    private sealed class LineRow
    {
        /// <summary>
        /// Taken from garage_line_key, or from the line's own id when that is null; RemoveAsync
        /// matches against this key.
        /// </summary>
        public Guid LineKey { get; set; }
        public string ItemCode { get; set; } = "";
        public string? Description { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public string? UomCode { get; set; }
        public string? TaxCode { get; set; }
        public Guid? WarehouseId { get; set; }
        public string? WarehouseCode { get; set; }
        public string? RackCode { get; set; }
        public Guid? RefLineId { get; set; }
        public string[]? SerialNos { get; set; }
        public string? BatchNo { get; set; }
        public string? ExpiryDate { get; set; }
        public Guid? DiscountRuleId { get; set; }
        public string? RcmCategoryCode { get; set; }
        public string? Extra { get; set; }
    }

    /// <summary>
    /// Mode is the stored raw mode and ModeCode the joined payment_mode code; BuildRequest sends
    /// Mode only when ModeCode is null.
    /// </summary>
    private sealed class PaymentRow
    {
        public decimal Amount { get; set; }
        public string? Mode { get; set; }
        public string? ModeCode { get; set; }
        public string? RefNo { get; set; }
    }
}
