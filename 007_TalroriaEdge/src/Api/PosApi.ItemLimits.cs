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
