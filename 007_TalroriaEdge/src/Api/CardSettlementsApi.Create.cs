/*
 * Posts a manual card settlement. The request is validated and the ticked payments are re-read on
 * the server, so the client's list is never trusted as is. The header must reconcile before
 * anything is written. Then the number, header, one line per payment and recomputed totals go into
 * one transaction. A duplicate-key error on a settled payment becomes a conflict response. The
 * audit entry and the reloaded detail follow only after the commit.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Card settlements: a settlement is the sum of the paid card payments it covers,
/// offset by the processor's fee, VAT, chargebacks and other deductions, reconciling
/// down to the net. Posting is atomic.
/// </summary>
public static partial class CardSettlementsApi
{
    // ---- create settlement --------------------------------------------------

    public static async Task<IResult> Create(
        IEntitlements ent, IConfiguration cfg, RequestScope scope, CancellationToken ct,
        QuickSettleRequest req, NpgsqlDataSource db, IAuditWriter audit)
    {
        // Each guard returns its own ready response, so failing any of them ends the request
        // before company or user lookup.
        if (Gate(ent) is { } g) return g;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } bg) return bg;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        if (!TryDate(req.StatementDate, out var statementDate))
            return ApiErrors.Validation("statementDate must be a yyyy-MM-dd date.");
        // Value date is optional: blank stays null, but a non-blank value that fails to parse is
        // rejected rather than ignored.
        DateOnly? valueDate = null;
        if (!string.IsNullOrWhiteSpace(req.ValueDate))
        {
            if (!TryDate(req.ValueDate, out var v)) return ApiErrors.Validation("valueDate must be a yyyy-MM-dd date.");
            valueDate = v;
        }
        // An empty selection is refused before a database connection is opened.
        if (req.PaymentIds is null || req.PaymentIds.Count == 0)
            return ApiErrors.Validation("Tick at least one card payment to settle.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // Resolution yields either the payment-mode context (currency, decimals, settings, fee
        // profile) or a ready error response.
        var (c, early) = await ResolveAsync(conn, companyId, req.PaymentModeId, ct);
        if (early is { } e) return e;

        // Missing statement gross or refund is checked as 0, which fits any decimal count.
        if (new[] { req.Fee, req.FeeVat, req.Chargeback, req.OtherDeduction, req.Net, req.StatementGross ?? 0, req.StatementRefund ?? 0 }
            .Any(x => !FitsDecimals(x, c.Decimals)))
            return ApiErrors.Validation($"Amounts can have at most {c.Decimals} decimals in {c.Currency}.");
        if (req.Fee < 0 || req.FeeVat < 0 || req.Chargeback < 0 || req.OtherDeduction < 0)
            return ApiErrors.Validation("Fee, VAT, chargeback and other deductions are entered as positive amounts.");

        // ---- resolve the selection server-side: only truly-free payments qualify
        var ids = req.PaymentIds.Distinct().ToArray();
        // Duplicated ids are collapsed first. So a count mismatch means at least one id was
        // filtered out by the free-for-new-settlement scope, not that one was ticked twice.
        var (selected, _) = await PoolAsync(conn, companyId, c.ModeId, c.Settings.CutoverDate,
            PoolScope.FreeForNewSettlement, c.Currency, c.Decimals, ct, ids, null, null);
        if (selected.Count != ids.Length)
            return ApiErrors.Conflict("PAYMENT_NOT_AVAILABLE",
                "One or more of the ticked card payments is no longer available (already in a settlement, cancelled, before the cut-over, or in another currency). Refresh the list.");

        // Sales sum positive bookings and refunds hold the magnitude of negative ones. For
        // example, bookings 100, 50 and -30 give sales 150 and refund 30.
        var sales = selected.Where(p => p.Booked > 0).Sum(p => p.Booked);
        var refund = -selected.Where(p => p.Booked < 0).Sum(p => p.Booked);
        // Amounts typed from the statement override the computed sums when supplied.
        var grossWhole = req.StatementGross ?? sales;
        var refundWhole = req.StatementRefund ?? refund;

        try
        {
            // A header that doesn't reconcile surfaces as a clean error response
            // before anything is written.
            MerchantFee.AssertTies(grossWhole, refundWhole, req.Fee, req.FeeVat, req.Chargeback, req.OtherDeduction, req.Net);
        }
        catch (TalroriaPostingException ex)
        {
            // The posting exception is mapped to an error response here, so an unreconciled header
            // never opens a transaction.
            return ApiErrors.FromPosting(ex);
        }

        // ---- post atomically (all-or-nothing: header + lines + backlinks) -------
        string number;
        Guid settlementId;
        try
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // The number is taken inside the same transaction as the rows it labels.
            number = await NextNumberAsync(conn, tx, companyId, ct);
            // The header's branch is what makes the settlement itself appear in a
            // branch report; it is set only when all selected payments share one branch.
            var branch = selected.Select(p => p.BranchId).Distinct().Count() == 1
                ? selected[0].BranchId
                : null;
            // A missing or unparsable period bound falls back to the earliest or latest selected
            // payment date.
            settlementId = await InsertHeaderAsync(conn, tx, companyId, userId,
                c, source: "MANUAL", importHash: null, no: number,
                statementDate: statementDate, valueDate: valueDate,
                statementRef: Blank(req.StatementRef), invoiceNo: Blank(req.AcquirerInvoiceNo),
                notes: Blank(req.Notes),
                periodFrom: TryDate(req.PeriodFrom, out var pfV) ? pfV : selected.Min(p => p.Date),
                periodTo: TryDate(req.PeriodTo, out var ptV) ? ptV : selected.Max(p => p.Date),
                gross: grossWhole, refund: refundWhole, fee: req.Fee, feeVat: req.FeeVat,
                chargeback: req.Chargeback, other: req.OtherDeduction, net: req.Net,
                differenceReason: Blank(req.DifferenceReason), varianceReason: Blank(req.VarianceReason),
                branchId: branch, ct);

            // Line sequence starts at 1 and follows the order of the selected list.
            var seq = 0;
            foreach (var p in selected)
            {
                // The expected fee comes from the rule picked by the payment's date. The line
                // itself carries zero fee and net equal to the booking, so fees stay on the
                // header.
                var expectedFee = MerchantFee.ExpectedFee(MerchantFee.PickRule(c.Profile.Rules, p.Date, null, null, null),
                    p.Booked, c.Decimals);
                // A zero booking fails the greater-than test and is labelled REFUND.
                await InsertLineAsync(conn, tx, companyId, settlementId, ++seq,
                    kind: p.Booked > 0 ? "SALE" : "REFUND", txnDate: p.Date, csv: null,
                    gross: p.Booked, fee: 0, feeVat: 0, net: p.Booked,
                    expectedFee: expectedFee, pay: p, status: "MATCHED_MANUAL", rule: "MANUAL",
                    userId: userId, rawJson: "{}", ct: ct);
            }

            // Totals are recomputed before commit. Any exception before the commit disposes the
            // uncommitted transaction, which rolls everything back.
            await RecomputeAsync(conn, tx, settlementId, ct);
            await tx.CommitAsync(ct);
        }
        catch (PostgresException pe) when (pe.SqlState == "23505" && pe.ConstraintName == "ux_card_settlement_line_payment")
        {
            // A payment was settled concurrently by another settlement.
            return ApiErrors.Conflict("PAYMENT_NOT_AVAILABLE", "One of the ticked card payments was just taken by another settlement. Refresh the list.");
        }

        // The audit entry is written only after a successful commit. Here ids.Length equals the
        // selected count.
        await audit.WriteAsync("card.settlement.created", "card_settlement", settlementId,
            new { number, source = "MANUAL", paymentCount = ids.Length, net = req.Net }, ct);
        // The response is reloaded from the database rather than built from the request.
        return Json(await LoadDetailJsonAsync(conn, companyId, settlementId, ct, null));
    }
}
