/*
 * Serves the opening-balance endpoints for one fiscal year. The GET handler gathers live claims
 * for the financial and stock endpoints, the year's opening bills and the balancing net, and
 * projects each claimed stock document's ledger lines. The stock POST validates and groups lines
 * in PrepareStockAsync, refuses any warehouse whose claim is already live or that holds an active
 * opening, then posts one inventory adjustment per warehouse group, each wrapped by ClaimAsync and
 * SettleClaimAsync. A preview request is routed to ReplaceStockAsync with Merge set, so it skips
 * every refusal check that a real post runs.
 */
using System.Data.Common;
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Opening Balances: the fiscal year's financial opening, opening bills and opening stock.
/// Opening stock and opening bills are claim-driven API posts.
/// </summary>
internal static partial class OpeningBalancesApi
{
    /// <summary>
    /// These strings are passed as the endpoint part of every claim lookup and claim, so they must
    /// stay equal to what earlier posts recorded or those claims stop being found.
    /// </summary>
    private const string FinancialEndpoint = "/api/v1/accounting/opening-balances/financial";
    private const string StockEndpoint = "/api/v1/accounting/opening-balances/stock";
    private const string BillEndpoint = "/api/v1/accounting/opening-balances/bill";

    // ---------- GET opening-balances?fiscalYear= ----------

    public static async Task<IResult> GetAsync(string? fiscalYear, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate and the company-wide scope check both run before the year is parsed, so
        // a caller without the feature gets the gate result even when the input is invalid.
        if (ApiErrors.FeatureGate(ent, Feature.OpeningBalances) is { } gate) return gate;
        if (await CompanyWideOnlyAsync(scope, ct) is { } scopeGuard) return scopeGuard;

        // The normalized year, not the raw query value, is what claim lookups use and what the
        // response echoes.
        var year = NormalizeYear(fiscalYear);
        if (year is null) return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var financialClaims = await LiveClaimsAsync(conn, companyId, FinancialEndpoint, year, ct);
        // A claim whose key equals the year exactly is preferred; otherwise the first live claim
        // is used, and the result is null when there are none.
        var financialClaim = financialClaims.FirstOrDefault(c => c.Key == year) ?? financialClaims.FirstOrDefault();
        var stockClaims = await LiveClaimsAsync(conn, companyId, StockEndpoint, year, ct);

        // financial stays null without a claim, and financialPosted in the response is derived
        // from that null.
        object? financial = null;
        if (financialClaim is not null) financial = await FinancialDocViewAsync(conn, financialClaim, ct);
        var financialDocs = new List<object>();
        foreach (var claim in financialClaims) financialDocs.Add(await FinancialDocViewAsync(conn, claim, ct));

        // Live opening bill claims for the year.
        var bills = (await LiveBillsAsync(conn, companyId, year, ct)).Select(BillDto).ToList();

        // Only the account code, the entered amount and the company net are kept, and they are
        // returned as the balancing block.
        var (_, _, _, companyNet, accountCode, entered) =
            await NetByAccountAsync(conn, companyId, year, ct);

        var stockDocs = new List<object>();
        foreach (var claim in stockClaims)
        {
            // Ledger rows are grouped per document line, giving one row per line. When the left
            // join finds no doc_line, quantity falls back to the summed qty_in and rate falls back
            // to the highest ledger rate. Deleted and reversal rows are excluded, so a cancelled
            // document's reversals do not cancel its own lines out of this view.
            var lines = (await conn.QueryAsync<OpeningStockRow>(new CommandDefinition(
                """
                SELECT (array_agg(s.id))[1] AS StockLedgerId, i.code AS ItemCode, i.name AS ItemName,
                       w.code AS WarehouseCode, COALESCE(dl.qty, SUM(s.qty_in)) AS Qty, COALESCE(u.code, '') AS UomCode,
                       COALESCE(dl.rate, MAX(s.rate)) AS Rate, SUM(s.value_delta) AS Value,
                       COALESCE(dl.batch_no, '') AS BatchNo, COALESCE(dl.expiry_date::text, '') AS ExpiryDate, dl.serial_nos AS SerialNos
                FROM stock_ledger s
                JOIN item i ON i.id = s.item_id
                JOIN warehouse w ON w.id = s.warehouse_id
                LEFT JOIN doc_line dl ON dl.id = s.doc_line_id
                LEFT JOIN uom u ON u.id = dl.uom_id
                WHERE s.doc_id = @DocId AND NOT s.is_deleted AND NOT s.is_reversal
                GROUP BY s.doc_line_id, i.code, i.name, w.code, dl.qty, u.code, dl.rate, dl.batch_no, dl.expiry_date, dl.serial_nos
                ORDER BY i.code
                """, new { DocId = claim.DocId }, cancellationToken: ct))).AsList();

            // The warehouse code comes from the claim key rather than from the lines. The totals
            // sum the projected lines, so a document with no remaining lines reports 0 for both.
            stockDocs.Add(new
            {
                docId = claim.DocId,
                docNo = claim.DocNo, date = claim.DocDate, status = claim.DocStatus,
                warehouseCode = WarehouseOfKey(claim.Key),
                postedAt = claim.PostedAt,
                totalQty = lines.Sum(r => r.Qty),
                totalValue = lines.Sum(r => r.Value),
                lines
            });
        }

        // Both posted flags are derived from what was found, so an empty year returns false flags
        // and empty lists rather than an error.
        return Results.Ok(new
        {
            fiscalYear = year,
            financial,
            financialPosted = financial is not null,
            financialDocs,
            bills,
            billsPosted = bills.Count > 0,
            balancing = new { accountCode, entered, companyNet },
            stock = stockDocs,
            stockPosted = stockDocs.Count > 0
        });
    }

    // ---------- POST opening-balances/stock ----------

    public static async Task<IResult> PostStockAsync(OpeningStockRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        // Preview skips PrepareStockAsync and every check below, and passes a null user-context
        // accessor to ReplaceStockAsync.
        if (req.Preview == true) return await ReplaceStockAsync(req with { Merge = true }, ent, db, scope, posting, null, ct);
        // When guard is non-null, prep is the empty placeholder and must not be read.
        var (guard, prep) = await PrepareStockAsync(req, ent, db, scope, ct);
        if (guard is not null) return guard;
        var (year, companyId, userId, groups, openingContra) = prep;

        // Pre-check each endpoint+key claim: "already posted" explains better than the idempotency
        // replay below (which would return that group's old document code).
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // Every blocked warehouse is collected before returning, so one message names them
            // all, for example "MAIN (ADJ-0004), EAST (ADJ-0007)".
            var blocked = new List<string>();
            foreach (var group in groups)
            {
                // Each claim key combines the year with the normalized warehouse code, so each
                // warehouse is claimed on its own.
                var claimed = await LiveClaimsAsync(conn, companyId, StockEndpoint, StockKey(year, group.Key), ct);
                if (claimed.FirstOrDefault(c => c.Key == StockKey(year, group.Key)) is { } held) blocked.Add($"{group.Key} ({held.DocNo})");
            }
            if (blocked.Count > 0)
                return ApiErrors.Conflict("OPENING_ALREADY_POSTED",
                    $"Opening stock for {year} is already posted for {string.Join(", ", blocked)}. " +
                    "Use Edit to change it (the old document is cancelled and the new one posted), or cancel the posted document first.");
        }

        // A warehouse that already holds an active opening is refused.
        if (await WarehouseOpeningConflictAsync(db, companyId, groups.Select(t => t.Key), ct) is { } conflict) return conflict;

        // Warnings are computed once from every item code in the request, across all warehouses,
        // before anything posts.
        List<string> stockWarnings;
        await using (var roConn = await db.OpenConnectionAsync(ct))
            stockWarnings = await ZeroCostIssueWarningsAsync(roConn, companyId, req.Lines.Select(l => l.ItemCode), ct);

        // One Stock Entry (ADJ) per warehouse group - opening stock is warehouse-specific.
        var posted = new List<object>();
        // Groups arrive sorted by ordinal key, so warehouses post in a fixed order and a partial
        // failure is repeatable.
        foreach (var group in groups)
        {
            var step = await PostStockGroupAsync(req, year, group.Key, group.ToList(), openingContra, companyId, userId,
                ent, db, scope, posting, ct);
            var doc = DocOf(step);
            // If the first group fails, its own result is returned unchanged. A later failure
            // leaves the earlier groups posted, because this loop does not undo them, and reports
            // how many succeeded. A step whose document number is missing counts as failed.
            if (doc is not { } found || found.Item2 is null) return posted.Count == 0 ? step : ApiErrors.Conflict("OPENING_PARTIALLY_POSTED",
                $"Opening stock posted for {posted.Count} warehouse(s), then {group.Key} failed. " +
                "Reopen Opening Balances to see what is already in the ledger.");
            posted.Add(new { docId = found.Item1, docNo = found.Item2, warehouseCode = group.Key });
        }
        return Results.Ok(new { fiscalYear = year, posted, stockWarnings });
    }

    /// <summary>
    /// Claims the year+warehouse key, posts one adjustment for the group's lines, then hands the
    /// adjustment's result to SettleClaimAsync.
    /// </summary>
    private static async Task<IResult> PostStockGroupAsync(OpeningStockRequest req, string year, string warehouseCode,
        List<OpeningStockLineRequest> lines, string openingContra, Guid companyId, Guid userId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var key = StockKey(year, warehouseCode);
        // The claim is taken before anything posts, and a refused claim is returned as the result
        // with no posting.
        var (claimGuard, _) = await ClaimAsync(db, companyId, userId, StockEndpoint, key, ct, "");
        if (claimGuard is not null) return claimGuard;

        // Every line becomes an inbound movement with reason OTHER, offset by the opening-balance
        // account chosen in PrepareStockAsync. The request notes replace the default "<year>
        // opening stock" remark only when they are non-blank.
        var creq = new InventoryAdjustmentRequest(
            WarehouseCode: warehouseCode,
            Lines: lines.Select(l => new InventoryAdjustmentLineRequest(
                l.ItemCode, l.Qty, "IN", l.UomCode, l.Rate, l.Remarks, null,
                l.BatchNo, l.ExpiryDate, l.SerialNos, "OTHER", "Opening stock")).ToList(),
            Date: req.Date, Reason: "Opening stock",
            Notes: string.IsNullOrWhiteSpace(req.Notes) ? $"{year} opening stock" : req.Notes,
            AccountCode: openingContra);

        var step = await InventoryTransactionsApi.OpeningStockAdjustmentAsync(creq, ent, db, scope, posting, ct);
        // Settlement receives the step whether it succeeded or failed.
        return await SettleClaimAsync(db, companyId, userId, StockEndpoint, key, step, ct);
    }

    /// <summary>
    /// Returns the refusal of the first warehouse that already holds an active opening. Codes that
    /// match no warehouse are skipped here rather than refused.
    /// </summary>
    private static async Task<IResult?> WarehouseOpeningConflictAsync(NpgsqlDataSource db, Guid companyId,
        IEnumerable<string> warehouseCodes, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        foreach (var code in warehouseCodes)
        {
            // Codes are compared case-insensitively, matching the upper-cased group keys against
            // stored codes in any case.
            if (await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT id FROM warehouse WHERE company_id = @CompanyId AND NOT is_deleted AND upper(code) = upper(@Code)",
                    new { CompanyId = companyId, Code = code }, cancellationToken: ct)) is not { } warehouseId) continue;
            if (await OpeningStock.FindActiveAsync(conn, null, companyId, warehouseId, default, ct) is { } active)
            {
                var (codeName, message) = active.Refusal;
                return ApiErrors.Conflict(codeName, message);
            }
        }
        return null;
    }

    // ---------- POST opening-balances/stock (validation) ----------

    private static async Task<(IResult? Guard, StockPrep Prep)> PrepareStockAsync(OpeningStockRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // This placeholder goes out with every guard, so callers must check the guard before
        // reading it.
        var none = new StockPrep("", Guid.Empty, Guid.Empty, [], "");
        // This path is gated on the Inventory feature, while the GET handler is gated on
        // OpeningBalances.
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } gate) return (gate, none);
        if (await CompanyWideOnlyAsync(scope, ct) is { } scopeGuard) return (scopeGuard, none);

        var year = NormalizeYear(req.FiscalYear);
        if (year is null) return (ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'."), none);
        if (req.Lines is null || req.Lines.Count == 0)
            return (ApiErrors.Validation("at least one opening stock line is required."), none);
        if (req.Lines.Any(l => string.IsNullOrWhiteSpace(l.WarehouseCode)))
            return (ApiErrors.Validation("every opening stock line needs a warehouseCode."), none);
        // Only the first bad line is reported, numbered from 1.
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var l = req.Lines[i];
            if (string.IsNullOrWhiteSpace(l.ItemCode))
                return (ApiErrors.Validation($"line {i + 1}: item is required."), none);
            if (l.Qty <= 0)
                return (ApiErrors.Validation($"line {i + 1}: quantity must be greater than zero."), none);
            // Over-precise quantities are refused rather than rounded: 1.23456 has five decimals
            // and fails here.
            if (DecimalScale(l.Qty) > 4)
                return (ApiErrors.Validation($"line {i + 1}: quantity {l.Qty.ToString(CultureInfo.InvariantCulture)} has more than 4 decimals - correct it, it is not rounded for you."), none);
            // A null rate passes both rate checks; only a supplied rate is bounded.
            if (l.Rate is < 0)
                return (ApiErrors.Validation($"line {i + 1}: cost rate cannot be negative."), none);
            if (l.Rate is { } r && DecimalScale(r) > 6)
                return (ApiErrors.Validation($"line {i + 1}: cost rate has more than 6 decimals."), none);
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Keys are trimmed and upper-cased, so " main" and "MAIN" fall into one group and one
        // adjustment.
        var groups = req.Lines.GroupBy(l => l.WarehouseCode.Trim().ToUpperInvariant(), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        // The same item (and batch) twice for one warehouse is refused.
        foreach (var group in groups)
        {
            // Duplicates are checked within each warehouse only, so the same item may open in two
            // warehouses.
            var dupe = OpeningStock.FirstDuplicateItem(group.Select(l => (l.ItemCode, l.BatchNo)));
            if (dupe is not null)
                return (ApiErrors.Validation($"{group.Key}: {OpeningStock.DuplicateItemMessage(dupe)}"), none);
        }

        // Opening stock always offsets the opening-balance account; if the chart has none, every
        // group's post would then fail mid-loop - so refuse here, where nothing has posted.
        await using (var lookup = await db.OpenConnectionAsync(ct))
        {
            // When several accounts qualify, the lowest code among the active, non-group
            // OpeningBalance accounts is chosen.
            var openingContra = await lookup.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT code FROM account
                WHERE company_id = @CompanyId AND account_type = 'OpeningBalance' AND is_active AND NOT is_deleted AND NOT is_group
                ORDER BY code LIMIT 1
                """, new { CompanyId = companyId }, cancellationToken: ct));
            // Refusing here happens before any claim is taken or any document is posted.
            if (openingContra is null)
                return (ApiErrors.Validation(
                    "The chart of accounts has no opening-balance account (account type OpeningBalance, 3900 in the standard chart). " +
                    "Add one before posting opening stock, otherwise the opening inventory would be credited to an expense account."), none);
            return (null, new StockPrep(year, companyId, userId, groups, openingContra));
        }
    }

    /// <summary>PUT opening-stock: cancel-and-repost the year's warehouse groups.</summary>
    public static Task<IResult> ReplaceStockAsync(OpeningStockRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, IUserContextAccessor users, CancellationToken ct)
        => ReplaceStockCoreAsync(req, ent, db, scope, posting, users, ct, checkSubmit: true);
}
