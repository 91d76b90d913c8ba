/*
 * Opens a chargeback case on a card payment mode. It checks the entitlement and branch guards,
 * resolves the mode for the caller's company, and validates the dates and the amount. When a
 * payment is named, that payment must be on the same mode, must not be a refund, and must not be
 * smaller than the chargeback. The insert runs in a transaction. The audit entry and the returned
 * case JSON come after commit, on the same connection.
 */
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    // ---------------- writes ----------------

    /// <summary>POST /api/card-settlements - opens a chargeback case on a card payment mode. When the request
    /// names a card payment, that payment's amount is taken if the request gives none, and a payment carries at
    /// most one live (not cancelled) case.</summary>
    public static async Task<IResult> OpenAsync(RequestScope scope, NpgsqlDataSource db, IAuditWriter audit,
        IEntitlements ent, IConfiguration cfg, OpenChargebackRequest req, CancellationToken ct)
    {
        // The first non-null error result wins. Only when both guards return null does the request
        // proceed.
        var gate = Gate(ent) ?? SystemJournal.BranchEdgeGuard(cfg);
        if (gate is not null) return gate;
        var cid = await scope.CompanyIdAsync(ct);
        var uid = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (ctx, err) = await ResolveAsync(conn, cid, req.PaymentModeId, ct);
        if (err is not null) return err;

        // Defaults to the server's local date. It is replaced only when a non-blank openedOn
        // parses; a bad value returns before the date is used.
        var openedOn = DateOnly.FromDateTime(DateTime.Today);
        var openedText = Blank(req.OpenedOn);
        if (openedText is not null && !TryDate(openedText, out openedOn))
            return ApiErrors.Validation("openedOn must be a yyyy-MM-dd date.");

        DateOnly? respondBy = null;
        var respondText = Blank(req.RespondBy);
        if (respondText is not null)
        {
            if (!TryDate(respondText, out var respond))
                return ApiErrors.Validation("respondBy must be a yyyy-MM-dd date.");
            respondBy = respond;
        }

        Guid? docId = null;
        string? docNo = null;
        decimal amount;
        if (req.DocPaymentId is Guid paymentId)
        {
            // The amount is converted with the document's fx rate and rounded to the mode's
            // decimals, so 100 at a rate of 1.25 with 2 decimals gives 125.00. Only non-deleted
            // SUBMITTED or AMENDED documents match.
            var pay = await conn.QuerySingleOrDefaultAsync<(Guid DocId, string DocNo, Guid? ModeId, decimal Amount, string DocType)?>(
                new CommandDefinition(@"SELECT d.id, d.doc_no, dp.mode_id, round(dp.amount * d.fx_rate, @Dec), d.doc_type
FROM doc_payment dp JOIN doc d ON d.id = dp.doc_id
WHERE dp.id = @P AND d.company_id = @C AND NOT dp.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED')",
                    new { P = paymentId, C = cid, Dec = ctx.Decimals }, cancellationToken: ct));
            if (pay is null)
                return ApiErrors.Validation("That card payment was not found (or its document is cancelled).");
            if (pay.Value.ModeId != ctx.ModeId)
                return ApiErrors.Validation("That payment was taken on a different payment mode.");
            if (pay.Value.DocType == "SR")
                return ApiErrors.Validation("A refund cannot be charged back.");
            docId = pay.Value.DocId;
            docNo = pay.Value.DocNo;
            // An explicit amount overrides the payment amount but cannot exceed it. Against
            // 125.00, a request of 80 opens a partial case and a request of 130 is rejected.
            amount = req.Amount ?? pay.Value.Amount;
            if (amount > pay.Value.Amount)
                return ApiErrors.Validation($"The chargeback ({amount:0.00}) is more than the card payment ({pay.Value.Amount:0.00}).");
        }
        else
        {
            // Without a named payment, the amount must be given. A missing one becomes 0 and is
            // rejected just below.
            amount = req.Amount ?? 0m;
        }

        if (amount <= 0m)
            return ApiErrors.Validation("Enter the chargeback amount, or pick the card payment that is disputed.");
        if (!FitsDecimals(amount, ctx.Decimals))
            return ApiErrors.Validation($"Amounts can have at most {ctx.Decimals} decimals in {ctx.Currency}.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        // Opening cases on the same payment is serialised by locking its row until commit.
        if (req.DocPaymentId is Guid lockedPayment)
            await conn.ExecuteAsync(new CommandDefinition(
                "SELECT 1 FROM doc_payment WHERE id = @P FOR UPDATE",
                new { P = lockedPayment }, tx, cancellationToken: ct));
        // The check runs after the row lock, inside the transaction. Returning here disposes the
        // uncommitted transaction, which rolls it back and releases the lock. Cancelled or deleted
        // cases do not block a new one.
        if (req.DocPaymentId is Guid disputed && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM card_chargeback WHERE doc_payment_id = @P AND status <> 'CANCELLED' AND NOT is_deleted)",
                new { P = disputed }, tx, cancellationToken: ct)))
            return ApiErrors.Conflict("CHARGEBACK_EXISTS", "This card payment already has a chargeback case.");

        // The case number is taken inside the same transaction as the insert.
        var caseNo = await NextCaseNoAsync(conn, tx, cid, ct);
        // Dates are sent as midnight DateTime values and cast to date in SQL. A null respondBy
        // stores NULL.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"INSERT INTO card_chargeback (company_id, case_no, payment_mode_id, doc_id, doc_payment_id, doc_no_snapshot, amount, reason_code, opened_on, respond_by, notes, updated_by)
VALUES (@C, @No, @Mode, @Doc, @Pay, @DocNo, @Amount, @Reason, @Opened::date, @Respond::date, @Notes, @U) RETURNING id",
            new
            {
                C = cid,
                No = caseNo,
                Mode = ctx.ModeId,
                Doc = docId,
                Pay = req.DocPaymentId,
                DocNo = docNo,
                Amount = amount,
                Reason = Blank(req.ReasonCode),
                Opened = openedOn.ToDateTime(TimeOnly.MinValue),
                Respond = respondBy?.ToDateTime(TimeOnly.MinValue),
                Notes = Blank(req.Notes),
                U = uid
            }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // This runs after commit, so an audit failure leaves the case saved.
        await audit.WriteAsync("card.chargeback.opened", "card_chargeback", id,
            new { caseNo, amount, docNo }, ct);
        // The response is read back from the database rather than built from the request.
        return await CaseJsonAsync(conn, cid, id, ct);
    }
}
