/*
 * Holds the POS server's checks and bookkeeping steps. It checks refund quantities against what
 * the original receipt sold. It enforces per-item discount and price limits, where a manager's
 * username and PIN can stand in for a missing grant. It finds or reserves a POS submission by
 * client reference or idempotency key and resolves a terminal's open shift. The idempotency
 * helpers move a `doc_submit_idempotency` row from IN_PROGRESS to DRAFT to POSTED. The first two
 * of those steps run inside the caller's transaction, while the POSTED step commits on its own
 * connection.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// Returns null when every requested item fits within what is left to refund, otherwise a
    /// validation error for the first item that does not.
    /// </summary>
    private static async Task<IResult?> ValidateOriginalReturnBalanceAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid originalDocId, string originalDocNo,
        List<(int LineNo, ItemRow Item, decimal Qty, Guid UomId, decimal Factor, decimal Rate, decimal DiscPct, (decimal PreTax, decimal TaxTotal, string TaxCode))> lines, CancellationToken ct)
    {
        // Locks the original receipt row for the rest of the transaction, so two refunds against
        // one receipt cannot both read the same returned total and together exceed what was sold.
        await conn.ExecuteAsync(new CommandDefinition("""
SELECT id
FROM doc
WHERE id = @OriginalDocId AND company_id = @CompanyId
FOR UPDATE
""", new { OriginalDocId = originalDocId, CompanyId = companyId }, tx, cancellationToken: ct));

        // Works in base units: each line's qty times its factor, with a null factor taken as 1.
        // Only submitted or amended SR documents that reference this receipt count as already
        // returned.
        var balances = await conn.QueryAsync<PosReturnBalanceRow>(new CommandDefinition("""
WITH sold AS (
  SELECT dl.item_id,
         i.code AS item_code,
         SUM(dl.qty * COALESCE(dl.factor, 1)) AS sold_qty
  FROM doc_line dl
  JOIN item i ON i.id = dl.item_id
  WHERE dl.doc_id = @OriginalDocId AND NOT dl.is_deleted
  GROUP BY dl.item_id, i.code
),
returned AS (
  SELECT dl.item_id,
         SUM(dl.qty * COALESCE(dl.factor, 1)) AS returned_qty
  FROM doc d
  JOIN doc_line dl ON dl.doc_id = d.id AND NOT dl.is_deleted
  WHERE d.company_id = @CompanyId
    AND d.doc_type = 'SR'
    AND d.ref_doc_id = @OriginalDocId
    AND d.status IN ('SUBMITTED','AMENDED')
    AND NOT d.is_deleted
  GROUP BY dl.item_id
)
SELECT sold.item_id AS ItemId,
       sold.item_code AS ItemCode,
       sold.sold_qty AS SoldQty,
       COALESCE(returned.returned_qty, 0) AS ReturnedQty
FROM sold
LEFT JOIN returned ON returned.item_id = sold.item_id
""", new { CompanyId = companyId, OriginalDocId = originalDocId }, tx, cancellationToken: ct));

        // Cannot hit a duplicate key because the sold query groups by item.
        var byItem = balances.ToDictionary(r => r.ItemId);
        // Lines for the same item in different units are totalled together. For example, the
        // receipt sold 2 boxes of 12 (24 base) and 5 were returned earlier, leaving 19. A request
        // of 1 box (12) plus 8 singles (8) totals 20, which is refused.
        foreach (var grouped in lines.GroupBy(l => l.Item.Id))
        {
            if (!byItem.TryGetValue(grouped.Key, out var balance))
                return ApiErrors.Validation($"{originalDocNo}: item {grouped.First().Item.Code} was not sold on this receipt.");

            // Both sides go through the same rounding so leftover fractions from factor
            // multiplication do not tip the comparison.
            var requestedBaseQty = MoneyMath.Round4(grouped.Sum(l => l.Qty * l.Factor));
            var remainingBaseQty = MoneyMath.Round4(balance.SoldQty - balance.ReturnedQty);
            if (requestedBaseQty > remainingBaseQty)
                return ApiErrors.Validation($"{originalDocNo}: item {balance.ItemCode} only has {remainingBaseQty:0.####} remaining to refund.");
        }

        return null;
    }

    private static (DateOnly Value, IResult? Error) ParseDateOrDefault(string? value, DateOnly fallback, string field)
    {
        // A blank value gives the fallback with no error. An unparsable value gives the fallback
        // plus an error, so callers must check Error before using Value.
        if (string.IsNullOrWhiteSpace(value)) return (fallback, null);
        if (!DateOnly.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            return (fallback, ApiErrors.Validation($"{field} must be a valid date."));
        return (parsed, null);
    }

    /// <summary>POS per-item discount/price limits. When a line breaches a limit and the cashier
    /// lacks the matching grant, a manager can approve via username + PIN.</summary>
    private static async Task<IResult?> EnforceItemLimitsAsync(NpgsqlConnection conn, Guid companyId,
        TalroriaUser? actor, ItemRow item, decimal rate, decimal discPct, decimal factor,
        string? approverUsername, string? approverPin, CancellationToken ct)
    {
        // A null actor skips every limit. A whitespace-only username counts as no approver, while
        // the PIN only has to be non-empty.
        if (actor is null) return null;
        var label = $"{item.Code} - {item.Name ?? item.Code}";
        var hasApprover = !string.IsNullOrWhiteSpace(approverUsername) && !string.IsNullOrEmpty(approverPin);

        // discount cap
        var discountBreach = ItemLimits.DiscountBreach(label, item.MaxDiscountPct, discPct);
        // A breach only matters when the cashier lacks the discount grant. The approver must then
        // pass the PIN check and hold the discount-approval permission.
        if (discountBreach is not null && !actor.MayExceedItemDiscount("POS"))
        {
            if (!hasApprover)
                return Results.Json(new ApiError("ITEM_DISCOUNT_APPROVAL", discountBreach + " Ask a manager to enter their username and PIN."), statusCode: 403);
            // The approver id is discarded, so which manager approved is not reported back to the
            // caller.
            var (_, approveErr) = await VerifySupervisorPinAsync(conn, companyId, approverUsername!, approverPin!, "pos.discount", ct);
            if (approveErr is not null) return approveErr;
        }

        // price floor
        var cost = item.LastAvgCost is > 0 ? item.LastAvgCost.Value : item.StandardCost;
        var priceBreach = ItemLimits.PriceBreach(label, rate, discPct, factor, 1m, cost, item.MinMarginPct, item.MinSellingPrice);
        // Runs even after a discount approval, so one manager can be verified twice for one line,
        // and each verification records its own hit or miss.
        if (priceBreach is not null && !actor.CanOverridePrice("POS"))
        {
            if (!hasApprover)
                return Results.Json(new ApiError("ITEM_PRICE_APPROVAL", priceBreach + " Ask a manager to enter their username and PIN."), statusCode: 403);
            var (_, approveErr) = await VerifySupervisorPinAsync(conn, companyId, approverUsername!, approverPin!, "pos.override", ct);
            if (approveErr is not null) return approveErr;
        }

        return null;
    }
}
