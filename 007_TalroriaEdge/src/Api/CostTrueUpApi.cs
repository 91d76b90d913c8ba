using System.Security.Cryptography;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>HTTP surface of the cost true-up: the waiting list, the item-month bridge, the
/// month view, settlement proposals and runs, settlement conflicts and the document status
/// badge. Every endpoint sits behind the `cost.trueup` feature gate.</summary>
internal static class CostTrueUpApi
{
    /// <summary>A true-up view row: a provisional exit line still open, or partly,
    /// unmatched against its originating PDN.</summary>
    public sealed record WaitingRowDto(
        Guid DocId, string DocNo, string DocType, string Date, string PartyName,
        string ItemCode, string ItemName,
        decimal SoldQty, decimal OpenQty, decimal SettledQty,
        string Status, decimal? ProvRate, decimal? OpenCost);

    /// <summary>An item-month bridge row: provisional view, actual view, movement,
    /// open balance and the gross-margin bridge.</summary>
    public sealed record BridgeRowDto(
        string ItemCode, string ItemName, string Period,
        decimal ProvisionalQty, decimal? ProvisionalCost,
        decimal SettledQty, decimal? ActualCost, decimal? TrueUp,
        decimal OpenQty, decimal? OpenCost,
        decimal? Revenue, decimal? ProfitBefore, decimal? ProfitAfter);

    // ----- Shared pieces ------------------------------------------------------------------------

    // The cost true-up feature gate: the refusal result, or null when the plan has the feature.
    private static Task<IResult?> GateAsync(IEntitlements ent, CancellationToken ct)
        => Task.FromResult(ApiErrors.FeatureGate(ent, Feature.CostTrueUp));

    /// <summary>Parses the costAsOf parameter: CURRENT (or empty), ORIGINAL (= as first
    /// recorded, an as-of before the first row), or a YYYY-MM-DD date. Internal so the
    /// unit proofs can pin the grammar and the as-of cut.</summary>
    internal static bool TryCostAsOf(string? value, out DateTime? at, out string? error)
    {
        at = null;
        error = null;
        // Both empty input and CURRENT leave at as null. In the SQL this turns off the movement
        // deduction, so the stored cost is used unchanged.
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "CURRENT", StringComparison.OrdinalIgnoreCase))
        {
            return true;                // no movement cut: the true current book value
        }

        if (string.Equals(value.Trim(), "ORIGINAL", StringComparison.OrdinalIgnoreCase))
        {
            // Any date earlier than every ledger row makes the as-of SQL deduct all settled
            // movement, leaving the cost as first recorded.
            at = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);   // before every row
            return true;
        }

        // AdjustToUniversal keeps the parsed date at midnight UTC, so the cut does not move with
        // the server's time zone.
        if (DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsed))
        {
            // The cut is exclusive, so adding a day keeps every movement posted on the given date.
            // Example: 2024-03-31 gives 2024-04-01 00:00 UTC, and a movement at 2024-03-31 23:59
            // is still inside.
            at = parsed.AddDays(1);   // inclusive: the whole day
            return true;
        }

        // On failure at is still null, so a caller that ignores the false return would quietly get
        // CURRENT.
        error = "costAsOf must be CURRENT, ORIGINAL or a YYYY-MM-DD date.";
        return false;
    }

    /// <summary>The per-unit cost of a sale line as of the cut: the recorded cost at post, else
    /// the originating DN line's, net of the settled true-up movement posted after @CostAsOf
    /// (no deduction when @CostAsOf is null).</summary>
    /// <param name="line">The alias of the sale line row.</param>
    internal static string AsOfUnitCostSql(string line) =>
        $"(COALESCE({line}.cost_at_post, (\r\n" +
        "   SELECT dnl.cost_at_post FROM doc_line dnl JOIN doc dn ON dn.id = dnl.doc_id\r\n" +
        "   WHERE dnl.id = " + $"{line}.ref_line_id" + " AND dn.doc_type = 'DN' AND dn.status IN ('SUBMITTED', 'AMENDED')\r\n" +
        " ), 0) - CASE WHEN @CostAsOf::timestamptz IS NULL THEN 0 ELSE COALESCE((\r\n" +
        "   SELECT SUM(t.cost_effect) FROM cost_trueup_ledger t\r\n" +
        "   WHERE t.sale_doc_line_id = " + $"{line}.id" + " AND t.kind = 'SETTLE' AND NOT t.is_deleted AND t.posted_at > @CostAsOf::timestamptz\r\n" +
        " ) / NULLIF(" + $"{line}.qty * {line}.factor" + ", 0), 0) END)";

    // ----- Waiting ------------------------------------------------------------------------------

    /// <summary>The true-up waiting list: exit lines whose true-up balance is still open, within
    /// the caller's branches. A line drops out once its open quantity reaches zero; without the
    /// cost permission the cost columns are null.</summary>
    public static async Task<IResult> WaitingAsync(
        string? item, string? q,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        var companyId = await scope.CompanyIdAsync(ct);
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, denied) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null) return denied;
        // Each ledger row carries a signed qty_delta. OPEN rows add quantity and SETTLE rows
        // subtract it, so the sum is the open quantity and the negated SETTLE sum is the settled
        // quantity. Grouping by the sale line keeps two lines of the same item on one document as
        // separate rows. Example: sold 10, settled 4 gives OpenQty 6, SettledQty 4, status
        // PARTIAL.
        const string sql =
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType, d.doc_date::text AS Date, p.name AS PartyName,\r\n" +
            "       i.code AS ItemCode, i.name AS ItemName,\r\n" +
            "       MAX(t.line_base_qty) AS SoldQty,\r\n" +
            "       SUM(t.qty_delta) AS OpenQty,\r\n" +
            "       COALESCE(-SUM(t.qty_delta) FILTER (WHERE t.kind = 'SETTLE'), 0) AS SettledQty,\r\n" +
            "       CASE WHEN COALESCE(-SUM(t.qty_delta) FILTER (WHERE t.kind = 'SETTLE'), 0) > 0 THEN 'PARTIAL' ELSE 'PROVISIONAL' END AS Status,\r\n" +
            "       CASE WHEN @CanSeeCost THEN MAX(t.prov_rate) END AS ProvRate,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(t.prov_value_delta) END AS OpenCost\r\n" +
            "FROM cost_trueup_ledger t\r\n" +
            "JOIN doc d ON d.id = t.sale_doc_id AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted\r\n" +
            "JOIN item i ON i.id = t.item_id\r\n" +
            "LEFT JOIN party p ON p.id = d.party_id\r\n" +
            "WHERE t.company_id = @CompanyId AND NOT t.is_deleted\r\n" +
            "  AND (@Item::text IS NULL OR upper(i.code) = @Item)\r\n" +
            "  AND (@Q::text IS NULL OR d.doc_no ILIKE @Q OR p.name ILIKE @Q OR i.name ILIKE @Q)\r\n" +
            "  AND (@BranchCodes::text[] IS NULL\r\n" +
            "       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))\r\n" +
            "GROUP BY d.id, d.doc_no, d.doc_type, d.doc_date, p.name, i.code, i.name, t.sale_doc_line_id\r\n" +
            "HAVING SUM(t.qty_delta) > 0\r\n" +
            "ORDER BY d.doc_date, d.doc_no, i.code";
        // The item code is matched upper-cased against upper(i.code), so the filter ignores case.
        // The q text is wrapped in % for a contains match under ILIKE. Any % or _ typed by the
        // user still acts as a wildcard.
        var rows = (await conn.QueryAsync<WaitingRowDto>(new CommandDefinition(sql,
            new
            {
                CompanyId = companyId, CanSeeCost = canSeeCost,
                Item = string.IsNullOrWhiteSpace(item) ? null : item.Trim().ToUpperInvariant(),
                Q = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim() + "%", BranchCodes = codes,
            }, cancellationToken: ct))).AsList();
        return Results.Ok(rows);
    }

    // ----- Bridge -------------------------------------------------------------------------------

    /// <summary>The item-month bridge for the date range: provisional, settled and open
    /// quantities and costs per item and month, plus the sale-line revenue share and the
    /// margin before and after the true-up; without the cost permission the cost and
    /// profit columns are null.</summary>
    public static async Task<IResult> BridgeAsync(
        string? from, string? to, string? item,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        // A missing from or to becomes a wide fixed bound, so an empty range means all dates. Both
        // ends are inclusive against doc_date.
        if (!TryDate(from, new DateTime(1900, 1, 1), out var fromDate) ||
            !TryDate(to, new DateTime(2999, 12, 31), out var toDate))
        {
            return ApiErrors.Validation("from and to must be ISO dates (YYYY-MM-DD).");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, denied) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null) return denied;
        // The CTE first collapses the ledger to one row per sale line, so that each line's net
        // revenue is counted only once. It is then spread by the provisional share of that line.
        // Example: net_base 1000, base_qty 10, prov_qty 4 gives revenue 400.0000. A line with
        // base_qty 0 adds no revenue instead of dividing by zero.
        const string sql =
            "WITH line AS (\r\n" +
            "  SELECT t.sale_doc_line_id, t.item_id, to_char(d.doc_date, 'YYYY-MM') AS period,\r\n" +
            "         COALESCE(SUM(t.qty_delta) FILTER (WHERE t.kind = 'OPEN'), 0) AS prov_qty,\r\n" +
            "         COALESCE(SUM(t.prov_value_delta) FILTER (WHERE t.kind = 'OPEN'), 0) AS prov_cost,\r\n" +
            "         COALESCE(-SUM(t.qty_delta) FILTER (WHERE t.kind = 'SETTLE'), 0) AS settled_qty,\r\n" +
            "         COALESCE(SUM(t.actual_value) FILTER (WHERE t.kind = 'SETTLE'), 0) AS actual_cost,\r\n" +
            "         COALESCE(SUM(t.cost_effect) FILTER (WHERE t.kind = 'SETTLE'), 0) AS true_up,\r\n" +
            "         SUM(t.qty_delta) AS open_qty, SUM(t.prov_value_delta) AS open_cost,\r\n" +
            "         MAX(t.line_base_qty) AS base_qty,\r\n" +
            "         (l.line_total - l.vat_amt) * COALESCE(d.fx_rate, 1) AS net_base\r\n" +
            "  FROM cost_trueup_ledger t\r\n" +
            "  JOIN doc d ON d.id = t.sale_doc_id AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted\r\n" +
            "  JOIN doc_line l ON l.id = t.sale_doc_line_id\r\n" +
            "  JOIN item i ON i.id = t.item_id\r\n" +
            "  WHERE t.company_id = @CompanyId AND NOT t.is_deleted\r\n" +
            "    AND d.doc_date >= @From AND d.doc_date <= @To\r\n" +
            "    AND (@Item::text IS NULL OR upper(i.code) = @Item)\r\n" +
            "    AND (@BranchCodes::text[] IS NULL\r\n" +
            "         OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))\r\n" +
            "  GROUP BY t.sale_doc_line_id, t.item_id, to_char(d.doc_date, 'YYYY-MM'), l.line_total, l.vat_amt, d.fx_rate\r\n" +
            ")\r\n" +
            "SELECT i.code AS ItemCode, i.name AS ItemName, x.period AS Period,\r\n" +
            "       SUM(x.prov_qty) AS ProvisionalQty,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(x.prov_cost) END AS ProvisionalCost,\r\n" +
            "       SUM(x.settled_qty) AS SettledQty,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(x.actual_cost) END AS ActualCost,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(x.true_up) END AS TrueUp,\r\n" +
            "       SUM(x.open_qty) AS OpenQty,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(x.open_cost) END AS OpenCost,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(CASE WHEN x.base_qty > 0 THEN round(x.net_base * x.prov_qty / x.base_qty, 4) ELSE 0 END) END AS Revenue,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(CASE WHEN x.base_qty > 0 THEN round(x.net_base * x.prov_qty / x.base_qty, 4) ELSE 0 END) - SUM(x.prov_cost) END AS ProfitBefore,\r\n" +
            "       CASE WHEN @CanSeeCost THEN SUM(CASE WHEN x.base_qty > 0 THEN round(x.net_base * x.prov_qty / x.base_qty, 4) ELSE 0 END) - SUM(x.prov_cost) - SUM(x.true_up) END AS ProfitAfter\r\n" +
            "FROM line x JOIN item i ON i.id = x.item_id\r\n" +
            "GROUP BY i.code, i.name, x.period\r\n" +
            "ORDER BY x.period, i.code";
        var rows = (await conn.QueryAsync<BridgeRowDto>(new CommandDefinition(sql,
            new
            {
                CompanyId = companyId, CanSeeCost = canSeeCost, From = fromDate, To = toDate,
                Item = string.IsNullOrWhiteSpace(item) ? null : item.Trim().ToUpperInvariant(),
                BranchCodes = codes,
            }, cancellationToken: ct))).AsList();
        return Results.Ok(rows);
    }

    /// <summary>
    /// The fallback is used only for empty or whitespace input. Text that is present but malformed
    /// fails rather than falling back.
    /// </summary>
    private static bool TryDate(string? value, DateTime fallback, out DateTime date)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            date = fallback;
            return true;
        }
        return DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);
    }

    // ----- Settlement ---------------------------------------------------------------------------

    /// <summary>Settlement proposals for the waiting set (or one item), computed as a dry run
    /// within the caller's branches. Proposing is not cost-gated, but for users without the
    /// cost permission the money in the response is zeroed.</summary>
    public static async Task<IResult> ProposalsAsync(
        string? item,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Talroria.Edge.Domain.IPostingEngine posting, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        Guid? itemId = null;
        if (!string.IsNullOrWhiteSpace(item))
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            itemId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM item WHERE company_id = @C AND upper(code) = @Code AND NOT is_deleted",
                new { C = companyId, Code = item.Trim().ToUpperInvariant() }, cancellationToken: ct));
            // The item lookup ignores deleted items. An unknown code ends the request before the
            // engine is called, so the engine never sees a filter that did not resolve.
            if (itemId is null) return ApiErrors.NotFound($"Item '{item}' not found.");
        }
        var actor = await scope.UserAsync(ct);
        // The true argument makes this a dry run. The branch scope limits the proposals to the
        // caller's branches, or to none when the caller has an empty grant.
        var summary = await posting.SettleWaitingAsync(companyId, userId, itemId, true, null, ct,
            BranchScope(actor));
        return Results.Ok(await ReportSecurity.CanSeeCostAsync(scope, ct) ? summary : Redact(summary));
    }

    /// <summary>Body of the "settle now" action: one item or all, and whether to only propose.</summary>
    public sealed record SettleRequest(Guid? ItemId, bool DryRun = false);

    /// <summary>Settles the waiting set (or one item) within the caller's branches; a posting
    /// refusal answers as a validation error, and the money is zeroed for users without the
    /// cost permission.</summary>
    public static async Task<IResult> SettleAsync(SettleRequest req, IEntitlements ent, RequestScope scope,
        Talroria.Edge.Domain.IPostingEngine posting, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        try
        {
            var actor = await scope.UserAsync(ct);
            // A null body or a missing DryRun means a real run, which writes settlements.
            var summary = await posting.SettleWaitingAsync(companyId, userId, req?.ItemId, req?.DryRun ?? false, null, ct,
                BranchScope(actor));
            return Results.Ok(await ReportSecurity.CanSeeCostAsync(scope, ct) ? summary : Redact(summary));
        }
        catch (Talroria.Edge.Domain.TalroriaPostingException ex)
        {
            return ApiErrors.Validation(ex.Message);
        }
    }

    /// <summary>
    /// The redaction keeps the quantities and the row count and sets every money field to zero. The
    /// response shape is unchanged for users without the cost permission.
    /// </summary>
    private static Talroria.Edge.Domain.SettleSummary Redact(Talroria.Edge.Domain.SettleSummary s) =>
        s with
        {
            TotalDelta = 0m,
            Proposals = s.Proposals.Select(p => p with { ProvRate = 0m, ProvValue = 0m, ActualRate = 0m, ActualValue = 0m, Delta = 0m }).ToList(),
        };

    // ----- Month view -----

    /// <summary>One month: period, invoice view, books view, difference and the
    /// running sum of the difference (oldest month first).</summary>
    public sealed record MonthRowDto(string Period, decimal? InvoiceView, decimal? BooksView, decimal? Difference, decimal? Cumulative);

    /// <summary>The month totals of the settled true-up: the invoice view sums the SETTLE rows
    /// by the sale document's date, the books view by the true-up document's date, both within
    /// the date range, the item filter and the caller's branches. Users without the cost
    /// permission get an empty list.</summary>
    public static async Task<IResult> BridgeMonthsAsync(string? from, string? to, string? item,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        if (!TryDate(from, new DateTime(1900, 1, 1), out var fromDate) ||
            !TryDate(to, new DateTime(2999, 12, 31), out var toDate))
        {
            return ApiErrors.Validation("from and to must be ISO dates (YYYY-MM-DD).");
        }
        var companyId = await scope.CompanyIdAsync(ct);
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, denied) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null) return denied;
        // Without the cost permission the cost lines are hidden: return an empty set.
        if (!canSeeCost) return Results.Ok(new List<MonthRowDto>());
        // Both views are the NEGATED SUM of SETTLE cost_effect:
        //   Invoice view = SUM over SETTLE on sale doc_date >= @from and <= @to
        //   Books view   = SUM over SETTLE on true-up doc_date >= @from and <= @to
        //   Difference   = Books - Invoice; Cumulative = running sum over the periods.
        const string sql =
            "WITH inv AS (\r\n" +
            "  SELECT to_char(d.doc_date, 'YYYY-MM') AS period, SUM(t.cost_effect) AS v\r\n" +
            "  FROM cost_trueup_ledger t\r\n" +
            "  JOIN doc d ON d.id = t.sale_doc_id AND NOT d.is_deleted\r\n" +
            "  JOIN item i ON i.id = t.item_id\r\n" +
            "  WHERE t.company_id = @CompanyId AND NOT t.is_deleted AND t.kind = 'SETTLE'\r\n" +
            "    AND d.doc_date >= @From AND d.doc_date <= @To\r\n" +
            "    AND (@Item::text IS NULL OR upper(i.code) = @Item)\r\n" +
            "    AND (@BranchCodes::text[] IS NULL OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))\r\n" +
            "  GROUP BY 1),\r\n" +
            "books AS (\r\n" +
            "  SELECT to_char(c.doc_date, 'YYYY-MM') AS period, SUM(t.cost_effect) AS v\r\n" +
            "  FROM cost_trueup_ledger t\r\n" +
            "  JOIN doc c ON c.id = t.ctu_doc_id AND NOT c.is_deleted\r\n" +
            "  JOIN doc d ON d.id = t.sale_doc_id AND NOT d.is_deleted\r\n" +
            "  JOIN item i ON i.id = t.item_id\r\n" +
            "  WHERE t.company_id = @CompanyId AND NOT t.is_deleted AND t.kind = 'SETTLE'\r\n" +
            "    AND c.doc_date >= @From AND c.doc_date <= @To\r\n" +
            "    AND (@Item::text IS NULL OR upper(i.code) = @Item)\r\n" +
            "    AND (@BranchCodes::text[] IS NULL OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))\r\n" +
            "  GROUP BY 1)\r\n" +
            "SELECT COALESCE(inv.period, books.period) AS Period, COALESCE(inv.v, 0) AS Invoice, COALESCE(books.v, 0) AS Books\r\n" +
            "FROM inv FULL OUTER JOIN books ON books.period = inv.period\r\n" +
            "ORDER BY 1";
        // A period key comes from whichever side of the full outer join has it, so it is never
        // null.
        var raw = (await conn.QueryAsync<(string Period, decimal Invoice, decimal Books)>(new CommandDefinition(sql,
            new { CompanyId = companyId, From = fromDate, To = toDate,
                  Item = string.IsNullOrWhiteSpace(item) ? null : item.Trim().ToUpperInvariant(),
                  BranchCodes = codes }, cancellationToken: ct))).AsList();
        var rows = new List<MonthRowDto>();
        decimal running = 0;
        foreach (var (period, inv0, books0) in raw)
        {
            // cost_effect is stored with the opposite sign to the cost taken out, so both views
            // are negated. Example: sums of -120 and -80 show as 120 and 80, a difference of -40.
            var invoice = -inv0;                                    // cost taken out = negate the SUM.
            var books = -books0;
            // The running sum follows the month order of the query, so the rows must stay sorted
            // by period oldest first. A month that appears on only one side still counts, because
            // the query fills the missing side with 0.
            running += books - invoice;
            rows.Add(new MonthRowDto(period, invoice, books, books - invoice, running));
        }
        return Results.Ok(rows);
    }

    // ----- Conflicts and re-run actions -----

    /// <summary>Lists the settlement conflicts within the caller's branches: a dry run of
    /// the resolve action.</summary>
    public static async Task<IResult> ConflictsAsync(IEntitlements ent, RequestScope scope,
        Talroria.Edge.Domain.IPostingEngine posting, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var summary = await posting.ResolveSettlementConflictsAsync(companyId, userId, true, ct,
            BranchScope((await scope.UserAsync(ct))));
        return Results.Ok(summary);
    }

    /// <summary>Resolves the conflicts; dryRun=true returns the counts without writing.</summary>
    public sealed record ResolveRequest(bool DryRun = false);

    public static async Task<IResult> ResolveConflictsAsync(ResolveRequest req, IEntitlements ent, RequestScope scope,
        Talroria.Edge.Domain.IPostingEngine posting, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        try
        {
            var summary = await posting.ResolveSettlementConflictsAsync(
                companyId, userId, req?.DryRun ?? false, ct, BranchScope((await scope.UserAsync(ct))));
            return Results.Ok(summary);
        }
        catch (Talroria.Edge.Domain.TalroriaPostingException ex)
        {
            return ApiErrors.Validation(ex.Message);
        }
    }

    /// <summary>Runs the automatic settlement for the company. A posting refusal answers as a
    /// validation error; a serialization or deadlock error from a concurrent run answers as a
    /// conflict instead of a server error. The total is zeroed for users without the cost
    /// permission.</summary>
    public static async Task<IResult> AutoRunAsync(IEntitlements ent, RequestScope scope,
        Talroria.Edge.Domain.IPostingEngine posting, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        var companyId = await scope.CompanyIdAsync(ct);
        try
        {
            // The server's local time is passed as the run moment. The true argument is passed
            // through to the engine unchanged.
            var result = await posting.AutoSettleAsync(companyId, DateTime.Now, true, ct);
            // Only TotalDelta is zeroed here. Other fields of the result are returned as the
            // engine produced them.
            return Results.Ok(await ReportSecurity.CanSeeCostAsync(scope, ct) ? result : result with { TotalDelta = 0 });
        }
        catch (Talroria.Edge.Domain.TalroriaPostingException ex)
        {
            return ApiErrors.Validation(ex.Message);
        }
        catch (Npgsql.PostgresException pgex) when (pgex.SqlState == "40001" || pgex.SqlState == "40P01")
        {
            // Another run was writing at the same moment: a transient conflict, not a fault.
            return ApiErrors.Conflict("COSTTRUEUP_BUSY", "Another settlement run was working at the same moment. Nothing was changed; try again in a moment.");
        }
    }

    /// <summary>Effective branch scope for an engine call: null = company-wide, else the
    /// granted branches (empty = sees none).</summary>
    private static IReadOnlyCollection<Guid>? BranchScope(Talroria.Edge.Security.TalroriaUser? actor)
        => actor is null || actor.EffectiveAllBranches ? null : actor.AllowedBranchIds.ToArray();

    // ----- The document status badge -----

    /// <summary>One document line's true-up state: PROVISIONAL while open and unsettled,
    /// PARTIAL while open and partly settled, FINAL once nothing is open.</summary>
    public sealed record LineStatusDto(int LineNo, Guid LineId, string Status, decimal OpenQty);

    /// <summary>The document status badge: per line that has true-up ledger rows, its state
    /// and open quantity, and whether the document is still provisional (any line not FINAL).</summary>
    public static async Task<IResult> DocStatusAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (await GateAsync(ent, ct) is { } gateFail) return gateFail;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The join on the company keeps other companies' documents out, so an unknown or foreign
        // id gives an empty list. HAVING drops lines that have no ledger rows. A line whose open
        // quantity is zero or below counts as FINAL.
        const string sql =
            "SELECT l.line_no AS LineNo, l.id AS LineId,\r\n" +
            "       CASE WHEN COALESCE(SUM(t.qty_delta), 0) > 0\r\n" +
            "            THEN CASE WHEN COALESCE(-SUM(t.qty_delta) FILTER (WHERE t.kind = 'SETTLE'), 0) > 0 THEN 'PARTIAL' ELSE 'PROVISIONAL' END\r\n" +
            "            ELSE 'FINAL' END AS Status,\r\n" +
            "       COALESCE(SUM(t.qty_delta), 0) AS OpenQty\r\n" +
            "FROM doc_line l\r\n" +
            "JOIN doc d ON d.id = l.doc_id AND d.company_id = @CompanyId\r\n" +
            "LEFT JOIN cost_trueup_ledger t ON t.sale_doc_line_id = l.id AND NOT t.is_deleted\r\n" +
            "WHERE l.doc_id = @DocId AND NOT l.is_deleted\r\n" +
            "GROUP BY l.line_no, l.id\r\n" +
            "HAVING COUNT(t.id) > 0\r\n" +
            "ORDER BY l.line_no";
        var rows = (await conn.QueryAsync<LineStatusDto>(new CommandDefinition(sql,
            new { CompanyId = companyId, DocId = id }, cancellationToken: ct))).AsList();
        // Header status = most-open of its lines: any non-FINAL line makes the header non-FINAL.
        bool isProvisional = rows.Any(l => l.Status != "FINAL");
        return Results.Ok(new { isProvisional, lines = rows });
    }
}
