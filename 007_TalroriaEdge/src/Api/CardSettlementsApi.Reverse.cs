/*
 * Reverses a posted card settlement by running a fixed chain of guards before any write.
 * Entitlement, branch-edge and reason checks come first, then a per-settlement action lock, then a
 * load of the header scoped to the caller's company. The settlement's document must not be
 * bank-reconciled or fall in a locked period. Its posting is then cancelled through the posting
 * engine, the header and lines are updated in one transaction, an audit event is written and the
 * refreshed detail is returned.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    /// <summary>
    /// Which transactions a screen offers.
    /// </summary>
    internal enum PoolScope
    {
        FreeForNewSettlement,

        UnsettledByPostedSettlement,

        UnsettledAsOfDate,
    }

    /// <summary>
    /// Reverses a posted settlement: cancels its posting (unless that is already cancelled), marks the
    /// header cancelled with the given reason and takes its lines out of play, then returns the detail.
    /// </summary>
    private static async Task<IResult> ReverseAsync(IEntitlements ent, IConfiguration cfg, RequestScope scope,
        CancellationToken ct, ReasonRequest? req, NpgsqlDataSource db, Guid id, IPostingEngine posting,
        IAuditWriter audit)
    {
        if (Gate(ent) is { } denied) return denied;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } edge) return edge;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var reason = Blank(req?.Reason);
        // A missing request, or a reason that Blank returns as null, stops here before any lock or
        // database work.
        if (reason == null)
            return ApiErrors.Validation("Say why the settlement is being reversed.");

        // The lock is taken before the header is read, so two concurrent reversals cannot both
        // pass the status check. A null result means someone else holds it, and await using
        // releases it when the method returns.
        await using var busy = await ActionLock.TryAcquireAsync(db, "cardsettle", id, ct);
        if (busy == null)
            return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This settlement is being changed by someone else right now.");

        await using var c = await db.OpenConnectionAsync(ct);

        const string headerSql = """
            SELECT id AS Id, status AS Status, source AS Source, payment_mode_id AS PaymentModeId, profile_id AS ProfileId, acquirer_party_id AS AcquirerPartyId,
                   branch_id AS BranchId, bank_gl_code AS BankGlCode, clearing_gl_code AS ClearingGlCode, statement_date AS StatementDate, value_date AS ValueDate,
                   gross_amount AS Gross, refund_amount AS Refund, fee_amount AS Fee, fee_vat_amount AS FeeVat, chargeback_amount AS Chargeback,
                   other_deduction_amount AS Other, net_amount AS Net, expected_fee AS ExpectedFee, fee_variance AS FeeVariance,
                   difference_reason AS DifferenceReason, variance_reason AS VarianceReason, doc_id AS DocId, settlement_no AS SettlementNo
            FROM card_settlement WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """;
        // The company filter makes an id from another company, or a soft-deleted row, come back as
        // not found.
        var h = await c.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(headerSql,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (h == null)
            return ApiErrors.NotFound($"Card settlement {id} not found.");
        // Checking DocId here is also what makes the later DocId.Value calls sound.
        if (h.Status != "POSTED" || h.DocId is null)
            return ApiErrors.Conflict("SETTLEMENT_STATE", "Only a posted settlement can be reversed.");

        // Any live reconciliation entry on any GL entry of the document blocks the reversal.
        var reconciled = await c.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM bank_recon_entry b JOIN gl_entry g ON g.id = b.gl_entry_id WHERE g.doc_id = @DocId AND NOT b.is_deleted AND NOT g.is_deleted)",
            new { DocId = h.DocId }, cancellationToken: ct));
        if (reconciled)
            return ApiErrors.Conflict("BANK_RECONCILED", "The bank deposit of this settlement is ticked in Bank Reconciliation. Untick it there first.");

        var docDate = await c.ExecuteScalarAsync<DateTime>(new CommandDefinition(
            "SELECT doc_date FROM doc WHERE id = @Id", new { Id = h.DocId }, cancellationToken: ct));
        // The period lock is judged by the posted document's date, not the statement or value
        // date.
        var locked = await SystemJournal.BooksLockMessageAsync(c, companyId, DateOnly.FromDateTime(docDate), ct);
        if (locked != null)
            return ApiErrors.Conflict("BOOKS_LOCKED", locked);

        // An already cancelled document skips this step, so a repeated call goes straight to the
        // status updates.
        if (!await SystemJournal.IsCancelledAsync(c, h.DocId.Value, ct))
        {
            try
            {
                await posting.CancelAsync(h.DocId.Value, userId, ct);
            }
            catch (TalroriaPostingException ex)
            {
                // A posting failure returns before the settlement rows are touched.
                return ApiErrors.FromPosting(ex);
            }
        }

        // The status change and taking the lines out of play commit together or not at all.
        await using (var tx = await c.BeginTransactionAsync(ct))
        {
            await c.ExecuteAsync(new CommandDefinition(
                "UPDATE card_settlement SET status = 'CANCELLED', cancelled_at = now(), cancelled_by = @UserId, cancel_reason = @Reason, updated_by = @UserId WHERE id = @Id",
                new { Id = id, UserId = userId, Reason = reason }, tx, cancellationToken: ct));
            await c.ExecuteAsync(new CommandDefinition(
                "UPDATE card_settlement_line SET is_live = false WHERE settlement_id = @Id",
                new { Id = id }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }

        // The audit entry is written only after the commit succeeds.
        await audit.WriteAsync("card.settlement.reversed", "card_settlement", id,
            new { h.SettlementNo, Reason = reason }, ct);

        return Json(await LoadDetailJsonAsync(c, companyId, id, ct, null));
    }
}
