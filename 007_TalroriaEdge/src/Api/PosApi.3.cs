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

    private static IResult PermissionDenied(string message) =>
        Results.Json(new ApiError("PERMISSION_DENIED", message), statusCode: 403);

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

    private static IResult? EnforceLineFieldPolicy(TalroriaUser? actor, int lineNo, decimal? submittedRate, decimal defaultRate, decimal discPct)
    {
        // A null actor skips the policy. Unlike the item limits, there is no manager approval path
        // here.
        if (actor is null) return null;
        if (!actor.CanOverridePrice("POS") && submittedRate is not null &&
            Math.Abs(MoneyMath.Round4(submittedRate.Value) - MoneyMath.Round4(defaultRate)) > 0.0001m)
            return ApiErrors.Validation($"lines[{lineNo - 1}].rate cannot be changed by this user.");
        // A null cap means the user has no discount limit.
        if (actor.DiscountCapFor("POS") is { } cap && discPct > cap)
            return ApiErrors.Validation($"lines[{lineNo - 1}].discPct {discPct:0.####} exceeds this user's maximum discount {cap:0.####}.");
        return null;
    }

    private static async Task<PosSaleResult?> TryLoadPostedPosSaleAsync(NpgsqlConnection conn, Guid companyId,
        PosMoney money, string? shiftId, string? terminal, string clientRef, CancellationToken ct)
    {
        // Finds the most recently posted POS sale with this client reference. The shift and
        // terminal filters apply only when those values are non-null. This read runs outside any
        // transaction.
        var dup = await conn.QuerySingleOrDefaultAsync<PostedPosDocRow>(new CommandDefinition("""
SELECT id AS Id, doc_no AS DocNo, grand_total AS GrandTotal
FROM doc
WHERE company_id = @CompanyId AND doc_type = 'POS'
  AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
  AND extra->>'clientRef' = @ClientRef
  AND (@ShiftId IS NULL OR extra->>'shiftId' = @ShiftId)
  AND (@Terminal IS NULL OR extra->>'terminal' = @Terminal)
ORDER BY posted_at DESC NULLS LAST, doc_no DESC
LIMIT 1
""", new { CompanyId = companyId, ShiftId = shiftId, Terminal = terminal, ClientRef = clientRef }, cancellationToken: ct));
        if (dup is null) return null;

        // Re-reads the ledger totals, so a replayed sale returns the same debit and credit figures
        // as the first post.
        var (glDebit, glCredit) = await conn.QuerySingleAsync<(decimal, decimal)>(new CommandDefinition(
            "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
            new { dup.Id }, cancellationToken: ct));
        return new PosSaleResult(dup.DocNo, dup.Id, money.Round(dup.GrandTotal), glDebit, glCredit);
    }

    /// <summary>
    /// Returns one of four results. Nulls throughout mean a new reservation, and the caller creates
    /// the sale. Existing means the sale was already posted and is replayed. DocId means a draft is
    /// resumed. Error covers any other case.
    /// </summary>
    private static async Task<(Guid? DocId, PosSaleResult? Existing, IResult? Error)> ReservePosSubmitIdempotencyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, PosMoney money, Guid companyId, Guid userId, string endpoint, string idempotencyKey,
        CancellationToken ct)
    {
        // Locks an existing key row, so concurrent retries with the same key run one after
        // another.
        var existing = await conn.QuerySingleOrDefaultAsync<PosSubmitIdempotencyRow>(new CommandDefinition("""
SELECT doc_id AS DocId, status AS Status
FROM doc_submit_idempotency
WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
  AND NOT is_deleted
FOR UPDATE
""", new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey }, tx, cancellationToken: ct));

        // A new key is stored as IN_PROGRESS with no document, inside the caller's transaction.
        if (existing is null)
        {
            await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO doc_submit_idempotency
  (company_id, endpoint, idempotency_key, payload_hash, status, updated_by)
VALUES (@CompanyId, @Endpoint, @IdempotencyKey, '', 'IN_PROGRESS', @UserId)
""", new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey, UserId = userId }, tx, cancellationToken: ct));
            return (null, null, null);
        }

        // A key with no document means another request holds it but has not created its draft yet.
        if (existing.DocId is not { } docId)
            return (null, null, ApiErrors.Conflict("DOC_SUBMIT_IN_PROGRESS", "The same POS submission is already in progress. Retry in a few seconds."));

        var doc = await conn.QuerySingleOrDefaultAsync<(string DocNo, string Status, decimal GrandTotal)?>(new CommandDefinition(
            "SELECT doc_no, status, grand_total FROM doc WHERE id = @Id AND company_id = @CompanyId",
            new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (doc is null) return (null, null, ApiErrors.NotFound($"Document {docId} not found."));

        // The document posted but the key row was never marked POSTED. This records the totals now
        // and replays the sale.
        if (doc.Value.Status is "SUBMITTED" or "AMENDED")
        {
            var totals = await conn.QuerySingleAsync<(decimal Debit, decimal Credit)>(new CommandDefinition(
                "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
                new { Id = docId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc_submit_idempotency
SET status = 'POSTED', doc_id = @DocId, doc_no = @DocNo,
    total_debit = @Debit, total_credit = @Credit,
    updated_by = @UserId, updated_at = now(), is_deleted = false
WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
""", new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey, DocId = docId, DocNo = doc.Value.DocNo, Debit = totals.Debit, Credit = totals.Credit, UserId = userId }, tx, cancellationToken: ct));
            return (null, new PosSaleResult(doc.Value.DocNo, docId, money.Round(doc.Value.GrandTotal), totals.Debit, totals.Credit), null);
        }

        // Any status other than draft or posted, such as a cancelled document, cannot be resumed
        // by a retry.
        if (doc.Value.Status != "DRAFT")
            return (null, null, ApiErrors.Conflict("DOC_STATE", $"Document {doc.Value.DocNo} is {doc.Value.Status}; retry cannot submit it."));

        return (docId, null, null);
    }

    /// <summary>
    /// Runs in the caller's transaction, so the document link rolls back together with the draft if
    /// that transaction fails.
    /// </summary>
    private static Task MarkPosSubmitIdempotencyDraftAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string endpoint, string idempotencyKey, Guid docId, Guid userId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc_submit_idempotency
SET status = 'DRAFT', doc_id = @DocId, updated_by = @UserId, updated_at = now(), is_deleted = false
WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
""", new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey, DocId = docId, UserId = userId }, tx, cancellationToken: ct));

    /// <summary>
    /// Uses its own connection and transaction, so marking POSTED commits independently of the
    /// sale's transaction. The doc_id set at the draft stage is left unchanged.
    /// </summary>
    private static async Task MarkPosSubmitIdempotencyPostedAsync(NpgsqlDataSource db, Guid companyId, string endpoint, string idempotencyKey, string docNo,
        decimal totalDebit, decimal totalCredit, Guid userId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc_submit_idempotency
SET status = 'POSTED', doc_no = @DocNo, total_debit = @Debit, total_credit = @Credit,
    updated_by = @UserId, updated_at = now(), is_deleted = false
WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
""", new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey, DocNo = docNo, Debit = totalDebit, Credit = totalCredit, UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    private static async Task<(Guid ShiftId, IResult? Error)> ResolveShiftAsync(NpgsqlDataSource db, RequestScope scope,
        Guid shiftId, string? terminal, CancellationToken ct)
    {
        // A non-empty shift id is returned without checking that the shift exists or is open.
        if (shiftId != Guid.Empty) return (shiftId, null);
        var name = terminal?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return (Guid.Empty, ApiErrors.Validation("shiftId is required (or send terminal so the open shift can be resolved)."));
        // The company is looked up only after the terminal name passes validation.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // If a terminal somehow has several open shifts, the most recently opened one wins.
        var open = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
SELECT id FROM pos_shift
WHERE company_id = @CompanyId AND terminal = @Terminal
  AND closed_at IS NULL AND NOT is_deleted
ORDER BY opened_at DESC
LIMIT 1
""", new { CompanyId = companyId, Terminal = name }, cancellationToken: ct));
        return open is { } id
            ? (id, null)
            : (Guid.Empty, ApiErrors.Conflict("NO_OPEN_SHIFT", "terminal '" + name + "' has no open shift; open one before draining its queued sales."));
    }

    /// <summary>Verifies a manager's username + PIN and that the manager holds the permission
    /// required for the action. A locked manager cannot approve; misses and hits are recorded.</summary>
    internal static async Task<(Guid? ApproverId, IResult? Error)> VerifySupervisorPinAsync(NpgsqlConnection conn, Guid companyId,
        string username, string pin, string requiredPerm, CancellationToken ct)
    {
        // Uses the same blank rules as the approver check in EnforceItemLimitsAsync.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(pin))
            return (null, ApiErrors.Validation("managerUsername and managerPin are required."));

        var (subject, locked) = await PosPinGuard.LoadAsync(conn, username.Trim(), ct);
        // A locked manager is refused before the PIN is compared, and no further miss is recorded.
        if (locked) return (null, PosPinGuard.LockedAnswer());
        // An unknown username and a wrong PIN get the same refusal. A miss is recorded even when
        // no subject was found.
        if (subject is null || !PosPinGuard.VerifyPin(subject, pin))
        {
            await PosPinGuard.RecordMissAsync(conn, subject, username.Trim(), ct);
            return (null, PosPinGuard.Refuse(manager: true));
        }

        var access = await PermissionResolver.Shared.ResolveForUserAsync(conn, subject.Id, ct);
        // The four POS keys map directly to object and action pairs. Any other key is resolved
        // through the legacy catalog.
        var (objectCode, action) = requiredPerm switch
        {
            "pos.discount" => ("pos.terminal", "approve-discount"),
            "pos.override" => ("pos.terminal", "approve-override"),
            "pos.refund" => ("pos.receipt", "refund"),
            "pos.cancel" => ("pos.receipt", "void-sale"),
            _ => PermissionObjectCatalog.FromLegacyKey(requiredPerm),
        };
        var allowed = access is not null && access.Can(objectCode, action);
        if (!allowed)
        {
            // Having the right PIN but lacking the permission also counts as a miss.
            await PosPinGuard.RecordMissAsync(conn, subject, username.Trim(), ct);
            return (null, PosPinGuard.Refuse(manager: true));
        }
        // A hit is recorded only after both the PIN and the permission check pass.
        await PosPinGuard.RecordHitAsync(conn, subject, ct);
        return (subject.Id, null);
    }
}
