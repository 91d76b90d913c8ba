/*
 * Reverses a posted commission payout for the caller's company. After the entitlement, branch and
 * reason checks, it loads the payout, takes a lock on its statement and reads the payout again. It
 * refuses a payout that is not posted, was paid through payroll, or is dated in locked books. It
 * cancels the payout's posting document unless that is already cancelled, then restores advances,
 * marks the payout reversed and resets the statement in one transaction. The audit entry and the
 * statement detail response come after the commit.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CommissionApi
{
    // ---------------------------- the payout ledger -----------------------------

    /// <summary>Reverses a recorded payout: its posting is cancelled, the payout is marked reversed and
    /// its amount returns to the statement's balance outstanding.</summary>
    private static async Task<IResult> ReversePayoutAsync(Guid id, ReasonRequest? req, IEntitlements ent,
        IConfiguration cfg, RequestScope scope, NpgsqlDataSource db, IPostingEngine posting, IAuditWriter audit,
        CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } branch) return branch;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The reason is checked before any connection is opened, so a refused request reads no
        // data.
        if (Blank(req?.Reason) is null)
            return ApiErrors.Validation("Say why the payout is being reversed.");

        const string PayoutSql =
            "SELECT id, statement_id, doc_id, status, payout_date, amount, channel FROM commission_payout "
          + "WHERE id = @Id AND company_id = @C AND NOT is_deleted";

        await using var conn = await db.OpenConnectionAsync(ct);
        var p = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid StatementId, Guid? DocId, string Status, DateTime PayoutDate, decimal Amount, string Channel)?>(
            new CommandDefinition(PayoutSql, new { Id = id, C = companyId }, cancellationToken: ct));
        if (p is null) return ApiErrors.NotFound("Payout not found.");

        // The lock is keyed on the statement, not the payout, so two reversals on one statement
        // cannot interleave; a held lock returns a conflict instead of waiting.
        await using var act = await ActionLock.TryAcquireAsync(db, "commission-stmt", p.Value.StatementId, ct);
        if (act is null) return ApiErrors.Conflict("COMMISSION_BUSY", "This statement is being changed by someone else right now.");

        // Read the payout again now that the statement is held.
        p = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid StatementId, Guid? DocId, string Status, DateTime PayoutDate, decimal Amount, string Channel)?>(
            new CommandDefinition(PayoutSql, new { Id = id, C = companyId }, cancellationToken: ct));
        // The status and channel checks use this read, because the first one ran before the lock
        // was held.
        if (p is null) return ApiErrors.NotFound("Payout not found.");
        if (p.Value.Status != "POSTED" || p.Value.DocId is null)
            return ApiErrors.Conflict("PAYOUT_STATE", "Only a posted payout can be reversed.");
        if (p.Value.Channel == "PAYROLL")
            return ApiErrors.Conflict("PAYOUT_STATE", "This commission was paid through a payroll run. It is reversed with the payroll run, not here.");

        var locked = await SystemJournal.BooksLockMessageAsync(conn, companyId, DateOnly.FromDateTime(p.Value.PayoutDate), ct);
        if (locked is not null) return ApiErrors.Conflict("BOOKS_LOCKED", locked);

        // The posting is cancelled before the transaction and outside it; skipping an already
        // cancelled document lets a retry after a failed database step go on without cancelling
        // twice.
        if (!await SystemJournal.IsCancelledAsync(conn, p.Value.DocId.Value, ct))
        {
            try { await posting.CancelAsync(p.Value.DocId.Value, userId, ct); }
            catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        }

        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            await RestoreAdvancesAsync(conn, tx, id, userId, ct);
            // When notes is null, the concatenation is null and COALESCE leaves only the reason;
            // otherwise it appends as "old | reason".
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE commission_payout SET status = 'REVERSED', reversed_by = @U, reversed_at = now(), "
              + "notes = COALESCE(notes || ' | ', '') || @R, updated_by = @U WHERE id = @Id",
                new { Id = id, U = userId, R = req!.Reason!.Trim() }, tx, cancellationToken: ct));
            // The statement goes back to APPROVED and paid_amount is floored at zero, for example
            // 300 minus 500 gives 0. payout_id moves to the newest other posted payout by date,
            // then by id, or to null if none remains.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE commission_statement SET status = 'APPROVED', paid_amount = GREATEST(0, paid_amount - @A), updated_by = @U,\r\n"
              + "  payout_id = (SELECT id FROM commission_payout WHERE statement_id = @S AND status = 'POSTED' AND NOT is_deleted AND id <> @P ORDER BY payout_date DESC, id DESC LIMIT 1)\r\n"
              + "WHERE id = @S",
                new { S = p.Value.StatementId, A = p.Value.Amount, P = id, U = userId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }

        // The audit write happens after the commit, so a failure here leaves the reversal in
        // place.
        await audit.WriteAsync("commission.payout.reversed", "commission_payout", id, new { reason = req.Reason }, ct);
        return await DetailAsync(conn, companyId, p.Value.StatementId, ct);
    }
}
