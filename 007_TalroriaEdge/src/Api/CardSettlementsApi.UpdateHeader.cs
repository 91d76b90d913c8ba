/*
 * Edits a card settlement's statement header through one conditional UPDATE in which every omitted
 * or blank field falls back to its stored value through COALESCE. Request dates and amounts are
 * checked first; the per-settlement action lock is then taken, and the base currency's decimals
 * are applied. The UPDATE returns the merged totals, which must tie before the derived figures are
 * recomputed and the transaction commits. An audit entry and the reloaded settlement detail follow
 * the commit.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// PUT card-settlements/{id}: the route map names UpdateHeaderAsync and UpdateRequest (CardSettlementsApi.Requests.cs)
// is its body; written from those, with the same guards as the create and discard routes.
public static partial class CardSettlementsApi
{
    /// <summary>Edits the statement header of an unposted settlement. A field left out keeps its value; the
    /// stated totals must still tie and the derived figures are recomputed.</summary>
    public static async Task<IResult> UpdateHeaderAsync(Guid id, UpdateRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } es) return es;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // A null date here means the stored date is kept, because the UPDATE wraps it in COALESCE.
        DateOnly? statementDate = null, valueDate = null;
        // A blank or whitespace date counts as left out rather than invalid; only a non-blank
        // value that fails to parse is rejected.
        if (!string.IsNullOrWhiteSpace(req.StatementDate))
        {
            if (!TryDate(req.StatementDate, out var sd)) return ApiErrors.Validation("statementDate must be a yyyy-MM-dd date.");
            statementDate = sd;
        }
        if (!string.IsNullOrWhiteSpace(req.ValueDate))
        {
            if (!TryDate(req.ValueDate, out var vd)) return ApiErrors.Validation("valueDate must be a yyyy-MM-dd date.");
            valueDate = vd;
        }
        // A null amount compares false with zero in C#, so omitted fields pass; only these four
        // amounts are sign-checked here.
        if (req.Fee < 0 || req.FeeVat < 0 || req.Chargeback < 0 || req.OtherDeduction < 0)
            return ApiErrors.Validation("Fee, VAT, chargeback and other deductions are entered as positive amounts.");

        // Without the lock the request fails at once instead of waiting; the lock is held until
        // the method returns, covering the whole transaction.
        await using var held = await ActionLock.TryAcquireAsync(db, "cardsettle", id, ct);
        if (held is null) return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This settlement is being posted or changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var (currency, decimals) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        // Null amounts are skipped by the pattern; with 2 decimals, 10.005 fails while 10.00
        // passes.
        if (new[] { req.StatementGross, req.StatementRefund, req.Fee, req.FeeVat, req.Chargeback, req.OtherDeduction, req.Net }
            .Any(x => x is { } v && !FitsDecimals(v, decimals)))
            return ApiErrors.Validation($"Amounts can have at most {decimals} decimals in {currency}.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        // RETURNING yields the values after COALESCE, so the tie check sees stored figures for any
        // field left out; for example, sending only Fee checks the new fee against the stored
        // gross, refund and net.
        var row = await conn.QuerySingleOrDefaultAsync<(decimal Gross, decimal Refund, decimal Fee, decimal FeeVat, decimal Chargeback, decimal Other, decimal Net)?>(
            new CommandDefinition(
                """
                UPDATE card_settlement SET
                  statement_ref = COALESCE(@Ref, statement_ref), statement_date = COALESCE(@StatementDate::date, statement_date),
                  value_date = COALESCE(@ValueDate::date, value_date), acquirer_invoice_no = COALESCE(@InvoiceNo, acquirer_invoice_no),
                  notes = COALESCE(@Notes, notes), difference_reason = COALESCE(@DiffReason, difference_reason),
                  variance_reason = COALESCE(@VarReason, variance_reason), gross_amount = COALESCE(@Gross, gross_amount),
                  refund_amount = COALESCE(@Refund, refund_amount), fee_amount = COALESCE(@Fee, fee_amount),
                  fee_vat_amount = COALESCE(@FeeVat, fee_vat_amount), chargeback_amount = COALESCE(@Chargeback, chargeback_amount),
                  other_deduction_amount = COALESCE(@Other, other_deduction_amount), net_amount = COALESCE(@Net, net_amount),
                  updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId AND status IN ('DRAFT','MATCHED') AND NOT is_deleted
                RETURNING gross_amount, refund_amount, fee_amount, fee_vat_amount, chargeback_amount, other_deduction_amount, net_amount
                """,
                new
                {
                    Id = id, CompanyId = companyId, UserId = userId, Ref = Blank(req.StatementRef),
                    StatementDate = statementDate?.ToDateTime(TimeOnly.MinValue), ValueDate = valueDate?.ToDateTime(TimeOnly.MinValue),
                    InvoiceNo = Blank(req.AcquirerInvoiceNo), Notes = Blank(req.Notes), DiffReason = Blank(req.DifferenceReason),
                    VarReason = Blank(req.VarianceReason), Gross = req.StatementGross, Refund = req.StatementRefund, req.Fee, req.FeeVat,
                    req.Chargeback, Other = req.OtherDeduction, req.Net,
                }, tx, cancellationToken: ct));
        // No row: absent, another company's, deleted, or no longer a draft; the transaction rolls back.
        if (row is not { } r) return ApiErrors.Conflict("SETTLEMENT_STATE", "Only a draft settlement can be edited.");
        // Returning here disposes the transaction without a commit, so an update whose totals do
        // not tie is rolled back.
        try { MerchantFee.AssertTies(r.Gross, r.Refund, r.Fee, r.FeeVat, r.Chargeback, r.Other, r.Net); }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        // The derived figures are recomputed inside the same transaction so they commit together
        // with the edited header.
        await RecomputeAsync(conn, tx, id, ct);
        await tx.CommitAsync(ct);
        // The audit entry is written only after a successful commit and carries no payload.
        await audit.WriteAsync("card.settlement.updated", "card_settlement", id, null, ct);
        return Json(await LoadDetailJsonAsync(conn, companyId, id, ct));
    }
}
