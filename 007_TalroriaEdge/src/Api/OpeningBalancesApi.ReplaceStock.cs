/*
 * Plans and applies the opening-stock documents for a year, one per warehouse.
 * ReplaceStockCoreAsync checks item and warehouse codes against active master rows, then builds a
 * work list in which each warehouse becomes an ADD, CHANGE or REMOVE change, carrying its lines
 * and any live document it replaces. A preview returns that plan with its warnings and writes
 * nothing. Otherwise each old document is cancelled before its replacement is posted, and the run
 * stops at the first failure. The two warning helpers read stock_ledger for zero-cost issues and
 * for issues already drawn against an existing opening.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Opening balances: the figures the business carries into Talroria when it goes live.
/// Opening stock is ONE document per warehouse and year. Re-submitting the form finds the previous
/// document by its opening reference, CANCELS it and posts the replacement instead of piling up.
/// </summary>
internal static partial class OpeningBalancesApi
{
    internal static async Task<IResult> ReplaceStockCoreAsync(OpeningStockRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting,
        IUserContextAccessor users, CancellationToken ct, bool checkSubmit)
    {
        // The submit gate runs only when checkSubmit is true, and a null Preview is passed as
        // false, so it is checked as a real submit.
        if (checkSubmit && await EditNeedsSubmitAsync(scope, users, req.Preview ?? false, ct) is { } deny)
            return deny;
        var (errStock, prepped) = await PrepareStockAsync(req, ent, db, scope, ct);
        if (errStock is not null)
            return errStock;
        // Group keys are compared later with upper(code) and with StockKey, so they must already
        // be upper-case warehouse codes to match.
        var (year, companyId, userId, groups, openingContra) = prepped!;
        // A null Lines marks a removal that only cancels; a null Old marks a brand-new document
        // with nothing to cancel.
        var work = new List<(OpeningChange Change, string Warehouse, List<OpeningStockLineRequest>? Lines, ClaimRow? Old)>();
        await using (var masterConn = await db.OpenConnectionAsync(ct))
        {
            // Codes are trimmed, upper-cased and deduplicated, so " ab" and "AB" are looked up
            // once and matched ordinally against upper(code).
            var itemCodes = req.Lines.Select(l => l.ItemCode.Trim().ToUpperInvariant()).Distinct().ToArray();
            var known = (await masterConn.QueryAsync<string>(new CommandDefinition(
                "SELECT upper(code) FROM item WHERE company_id = @CompanyId AND NOT is_deleted AND is_active AND upper(code) = ANY(@Codes)",
                new { CompanyId = companyId, Codes = itemCodes }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
            var unknownItems = itemCodes.Where(c => !known.Contains(c)).ToList();
            if (unknownItems.Count > 0)
                return ApiErrors.Validation("item(s) not found or inactive: " + string.Join(", ", unknownItems.Take(10)) + ".");
            var whCodes = groups.Select(g => g.Key).ToArray();
            var knownWh = (await masterConn.QueryAsync<string>(new CommandDefinition(
                "SELECT upper(code) FROM warehouse WHERE company_id = @CompanyId AND NOT is_deleted AND is_active AND upper(code) = ANY(@Codes)",
                new { CompanyId = companyId, Codes = whCodes }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
            var unknownWh = whCodes.Where(c => !knownWh.Contains(c)).ToList();
            if (unknownWh.Count > 0)
                return ApiErrors.Validation("warehouse(s) not found or inactive: " + string.Join(", ", unknownWh) + ".");
            var existing = await LiveClaimsAsync(masterConn, companyId, StockEndpoint, year, ct);
            // Zero-cost warnings are fetched once for all requested items and attached to every
            // group's change, not only to the warehouse holding the item.
            var zeroCost = await ZeroCostIssueWarningsAsync(masterConn, companyId, req.Lines.Select(l => l.ItemCode), ct);
            foreach (var g in groups)
            {
                var claim = existing.FirstOrDefault(c => c.Key == StockKey(year, g.Key));
                // Each line is rounded to cents before summing, and a null rate counts as zero;
                // qty 3 at rate 1.005 gives 3.015, which rounds away from zero to 3.02.
                var after = g.Sum(l => Math.Round(l.Qty * (l.Rate ?? 0m), 2, MidpointRounding.AwayFromZero));
                if (claim is null)
                {
                    work.Add((new OpeningChange("Stock", StockKey(year, g.Key), "Stock " + g.Key,
                        "ADD", null, after, null, null, new List<string>(),
                        zeroCost.Count == 0 ? null : zeroCost), g.Key, g.ToList(), null));
                    continue;
                }
                // The old value excludes deleted and reversal rows, and it stays null when the
                // document has no such rows.
                var before = await masterConn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                    "SELECT SUM(value_delta) FROM stock_ledger WHERE doc_id = @Id AND NOT is_deleted AND NOT is_reversal",
                    new { Id = claim.DocId }, cancellationToken: ct));
                // The consumed-stock warnings come first, then the zero-cost warnings are appended
                // to them.
                var warn = await StockConsumedWarningsAsync(masterConn, companyId, claim.DocId!.Value, ct);
                warn.AddRange(zeroCost);
                work.Add((new OpeningChange("Stock", claim.Key, "Stock " + g.Key, "CHANGE", before, after,
                    claim.DocNo, claim.DocId, new List<string>(), warn), g.Key, g.ToList(), claim));
            }
            // Live openings for warehouses absent from the request are removed unless Merge is
            // true; with Merge they are left as they are. Claims that match a group were already
            // handled above.
            foreach (var claim in existing.Where(c => (req.Merge ?? false) == false
                                                      && !groups.Any(g => StockKey(year, g.Key) == c.Key)))
            {
                var before = await masterConn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                    "SELECT SUM(value_delta) FROM stock_ledger WHERE doc_id = @Id AND NOT is_deleted AND NOT is_reversal",
                    new { Id = claim.DocId }, cancellationToken: ct));
                var warn = await StockConsumedWarningsAsync(masterConn, companyId, claim.DocId!.Value, ct);
                work.Add((new OpeningChange("Stock", claim.Key, "Stock " + WarehouseOfKey(claim.Key), "REMOVE",
                    before, null, claim.DocNo, claim.DocId, new List<string>(), warn),
                    WarehouseOfKey(claim.Key), null, claim));
            }
        }
        // Only brand-new documents are checked for conflicts. This runs after the master
        // connection is closed, using its own connections from db.
        if (await WarehouseOpeningConflictAsync(db, companyId,
                work.Where(w => w.Old is null && w.Lines is not null).Select(w => w.Warehouse), ct) is { } conflict)
            return conflict;
        var changes = work.Select(w => w.Change).ToList();
        // A preview returns the plan with null post items, so nothing is cancelled or posted.
        if (req.Preview ?? false)
            return Results.Ok(new OpeningPlanResult(year, true, true, changes, null));
        var items = new List<OpeningPostItem>();
        // Work runs in order, and each old document is cancelled before its replacement posts. A
        // failure stops the loop while earlier changes stay applied, which is why the stop message
        // counts the items already done.
        foreach (var (change, warehouse, lines, claim) in work)
        {
            if (claim is not null)
            {
                // A cancel counts as failed only when the result is a value result carrying an
                // ApiError; any other result lets the step go on.
                if (await DocsApi.CancelAsync(claim.DocId!.Value, ent, db, scope, users, posting, ct) is IValueHttpResult { Value: ApiError cancelErr })
                    return ApiErrors.Conflict("OPENING_EDIT_STOPPED",
                        $"{items.Count} change(s) applied, then {change.Label} ({claim.DocNo}) could not be cancelled: {cancelErr.Message}");
                // A removal ends after the cancel and is recorded as CANCELLED, with the old
                // document id and number.
                if (lines is null)
                {
                    items.Add(new OpeningPostItem("Stock", change.Key, change.Label, "CANCELLED", claim.DocId, claim.DocNo, null));
                    continue;
                }
            }
            var posted = await PostStockGroupAsync(req, year, warehouse, lines!, openingContra, companyId, userId, ent, db, scope, posting, ct);
            // A post succeeds only when DocOf yields a pair with a non-null second item. The pair
            // fills the document id and number slots in the same positions used for the cancelled
            // item above.
            if (DocOf(posted) is { } doc && doc.Item2 is not null)
                items.Add(new OpeningPostItem("Stock", change.Key, change.Label, claim is null ? "POSTED" : "REPLACED",
                    doc.Item1, doc.Item2, null));
            else
                return ApiErrors.Conflict("OPENING_REPOST_FAILED",
                    $"{(claim is null ? "" : "The old opening stock " + claim.DocNo + " was cancelled, but ")}{change.Label} could not be posted again: {ErrorMessageOf(posted)} " +
                    "Correct the lines and post the stock again - nothing else changed.");
        }
        return Results.Ok(new OpeningPlanResult(year, false, true, changes, items));
    }

    /// <summary>
    /// Items that were already sold/issued at ZERO cost before any stock existed - the opening does not
    /// change the cost of those sales. One warning per item; empty when there are none.
    /// </summary>
    private static async Task<List<string>> ZeroCostIssueWarningsAsync(NpgsqlConnection conn, Guid companyId,
        IEnumerable<string> itemCodes, CancellationToken ct)
    {
        // The query sums qty_out per item over every warehouse, counting only live, non-reversal
        // rows with positive qty_out and a value_delta of exactly zero. The codes are normalised
        // the same way as in ReplaceStockCoreAsync.
        var rows = await conn.QueryAsync<(string ItemCode, decimal Qty)>(new CommandDefinition(
            @"SELECT i.code, SUM(s.qty_out)
FROM stock_ledger s JOIN item i ON i.id = s.item_id
WHERE s.company_id = @CompanyId AND upper(i.code) = ANY(@Codes) AND NOT s.is_deleted AND NOT s.is_reversal
  AND s.qty_out > 0 AND s.value_delta = 0
GROUP BY i.code ORDER BY i.code",
            new { CompanyId = companyId, Codes = itemCodes.Select(c => c.Trim().ToUpperInvariant()).Distinct().ToArray() },
            cancellationToken: ct));
        // Quantities are formatted invariantly with up to four decimals, so 2.50000 prints as
        // "2.5".
        return rows.Select(r => $"{r.ItemCode}: {r.Qty.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} unit(s) were already sold/issued at ZERO cost before any stock existed - this opening does not change the cost of those sales (switch on provisional costing in Settings > Costing, or correct them with a cost true-up).").ToList();
    }

    /// <summary>
    /// Warnings for an opening-stock document whose items were already issued/sold by other documents
    /// from the same warehouse - replacing the opening does not change the cost of those issues.
    /// One warning per item; empty when there are none.
    /// </summary>
    private static async Task<List<string>> StockConsumedWarningsAsync(NpgsqlConnection conn, Guid companyId,
        Guid openingDocId, CancellationToken ct)
    {
        // The subquery o nets quantity per item and warehouse inside the opening document. It
        // excludes deleted rows but keeps reversal rows. The lateral part sums qty_out from other
        // documents for the same item and warehouse, and the WHERE keeps only rows where that sum
        // is above zero.
        var consumed = await conn.QueryAsync<(string ItemCode, decimal Qty, decimal Issued)>(new CommandDefinition(
            @"SELECT i.code, o.qty, COALESCE(x.issued, 0)
FROM (SELECT item_id, warehouse_id, SUM(qty_in - qty_out) AS qty FROM stock_ledger WHERE doc_id = @DocId AND NOT is_deleted GROUP BY item_id, warehouse_id) o
JOIN item i ON i.id = o.item_id
LEFT JOIN LATERAL (
    SELECT SUM(s.qty_out) AS issued FROM stock_ledger s
    WHERE s.company_id = @CompanyId AND s.item_id = o.item_id AND s.warehouse_id = o.warehouse_id
      AND s.doc_id <> @DocId AND NOT s.is_deleted AND NOT s.is_reversal) x ON TRUE
WHERE COALESCE(x.issued, 0) > 0
ORDER BY i.code",
            new { DocId = openingDocId, CompanyId = companyId }, cancellationToken: ct));
        // One warning is produced per item and warehouse row that has issues, and only the issued
        // quantity appears in the text.
        return consumed.Select(r => $"{r.ItemCode}: {r.Issued.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} unit(s) already issued/sold since the opening - their cost stays at the old rate unless a Cost true-up is run.").ToList();
    }
}
