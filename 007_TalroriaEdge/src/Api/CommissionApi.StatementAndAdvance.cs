/*
 * Two commission endpoints on the Edge server: one returns a commission statement as JSON, but
 * only to the employee it belongs to, and the other reverses an open advance. Both pass the
 * entitlement gate first, then read the company and user from the request scope and query Postgres
 * through Dapper, with every query filtered by company and excluding deleted rows. A reversal runs
 * under a per-advance action lock. It checks the advance's state, any recovered amount and the
 * books lock, then cancels the journal document, marks the row reversed, writes an audit entry and
 * returns the employee's advance list.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// The commission view and its actions, on the Edge server.
public static partial class CommissionApi
{
    // An employee opens only their own statement; anything else reads as
    // not found.
    private static async Task<IResult> GetStatementAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = Gate(ent);
        if (denied != null) return denied;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        Guid? myEmployee = await MyEmployeeAsync(conn, companyId, userId, ct);
        Guid? owner = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT employee_id FROM commission_statement WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));

        // A user with no linked employee, a missing or other-company statement, and another
        // employee's statement all get the same not-found, so a caller cannot tell which
        // statements exist.
        if (!myEmployee.HasValue || !owner.HasValue || owner != myEmployee)
            return ApiErrors.NotFound($"Commission statement {id} not found.");

        // DetailSql has the database build the whole statement as one JSON string, which Json then
        // wraps into the response.
        string json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            DetailSql, new { Id = id, C = companyId }, cancellationToken: ct));
        return Json(json);
    }

    // Reversing an advance cancels its journal document and marks the
    // advance reversed; only an open advance nothing was recovered from.
    private static async Task<IResult> ReverseAdvanceAsync(Guid id, ReasonRequest req,
        IEntitlements ent, IConfiguration cfg, NpgsqlDataSource db, IPostingEngine posting,
        IAuditWriter audit, RequestScope scope, CancellationToken ct)
    {
        var denied = Gate(ent);
        if (denied != null) return denied;
        var branchDenied = SystemJournal.BranchEdgeGuard(cfg);
        if (branchDenied != null) return branchDenied;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        // A missing request or blank reason stops here, which is why req! and req.Reason can be
        // used further down without checks.
        if (Blank(req?.Reason) == null)
            return ApiErrors.Validation("Say why the advance is being reversed.");

        // The lock is keyed by the advance id, so two reversals of the same advance cannot
        // interleave; it stays held until the method returns, past the update and the audit.
        await using var actionLock = await ActionLock.TryAcquireAsync(db, "commission-adv", id, ct);
        if (actionLock == null)
            return ApiErrors.Conflict("COMMISSION_BUSY", "This advance is being changed by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);

        var row = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid EmployeeId, Guid? DocId, string Status, decimal RecoveredAmount, DateTime AdvanceDate)?>(
            new CommandDefinition(
                "SELECT id, employee_id, doc_id, status, recovered_amount, advance_date FROM commission_advance WHERE id = @Id AND company_id = @C AND NOT is_deleted",
                new { Id = id, C = companyId }, cancellationToken: ct));

        if (!row.HasValue)
            return ApiErrors.NotFound("Advance not found.");

        var advance = row.Value;
        if (advance.Status != "OPEN" || !advance.DocId.HasValue)
            return ApiErrors.Conflict("ADVANCE_STATE", "Only an open advance can be reversed.");

        if (advance.RecoveredAmount > 0m)
            return ApiErrors.Conflict("ADVANCE_STATE", "Part of this advance was already recovered from a payout. Reverse those payouts first.");

        // The books lock is checked against the advance date, so an advance in a locked period is
        // refused before anything is cancelled.
        string? lockMessage = await SystemJournal.BooksLockMessageAsync(conn, companyId,
            DateOnly.FromDateTime(advance.AdvanceDate), ct);
        if (lockMessage != null)
            return ApiErrors.Conflict("BOOKS_LOCKED", lockMessage);

        // Cancelling is skipped when the document is already cancelled, so a retry after a failed
        // row update can still mark the advance reversed.
        if (!await SystemJournal.IsCancelledAsync(conn, advance.DocId.Value, ct))
        {
            try
            {
                await posting.CancelAsync(advance.DocId.Value, userId, ct);
            }
            catch (TalroriaPostingException ex)
            {
                return ApiErrors.FromPosting(ex);
            }
        }

        // The trimmed reason is appended to existing notes after " | ", or becomes the notes when
        // there were none.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE commission_advance SET status = 'REVERSED', reversed_by = @U, reversed_at = now(), notes = COALESCE(notes || ' | ', '') || @R, updated_by = @U WHERE id = @Id",
            new { Id = id, U = userId, R = req!.Reason.Trim() }, cancellationToken: ct));

        await audit.WriteAsync("commission.advance.reversed", "commission_advance", id,
            new { Reason = req.Reason }, ct);

        // The response is the employee's refreshed advance list, not the single advance.
        return await ListAdvancesAsync(advance.EmployeeId, null, ent, db, scope, ct);
    }
}
