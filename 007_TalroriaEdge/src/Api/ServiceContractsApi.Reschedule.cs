/*
 * Moves a planned service-contract visit to a new date, time or crew by creating a follow-on visit
 * and marking the original as RESCHEDULED. Input is checked first. Then the reason list, visit
 * status, contract planning state, crew ownership and contract term are checked against the
 * database before any write. The insert, both linking updates and the notification share one
 * transaction, so the old and new rows are linked both ways or not at all.
 */
namespace Talroria.Edge.Api;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

public static partial class ServiceContractsApi
{
    // ---- moving a planned visit: the old row stays as RESCHEDULED and
    //      points at a new follow-on visit (one transaction) ----
    static async Task<IResult> RescheduleVisitAsync(Guid id, ScRescheduleRequest req, NpgsqlDataSource db, RequestScope scope, IEntitlements ent, CancellationToken ct)
    {
        // A non-null result from Gate ends the request before any input is read.
        var g = Gate(ent); if (g != null) return g;
        if (!TryDate(req.Date, out var date)) return ApiErrors.Validation("Pick the new date (yyyy-MM-dd).");
        // The reason is upper-cased before it is looked up in the company's MISS_REASON list, so
        // the request's letter case does not matter.
        var reason = Blank(req.ReasonCode)?.ToUpperInvariant();
        if (reason is null) return ApiErrors.Validation("Pick the reason the visit is moved.");
        TimeOnly? ft = null;
        // Time is optional: a blank value leaves ft null rather than failing.
        var timeText = Blank(req.Time);
        if (timeText != null)
        {
            if (!TryTime(timeText, out var parsed)) return ApiErrors.Validation("time must be HH:mm.");
            ft = parsed;
        }
        var company = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        if (!await ReasonExistsAsync(conn, company, "MISS_REASON", reason, ct))
            return ApiErrors.Validation("That is not a reason in the list.");
        var visit = await LoadVisitAsync(conn, company, id, null, ct);
        if (visit is null) return ApiErrors.NotFound("visit not found.");
        if (visit.Status != "PLANNED") return ApiErrors.Conflict("VISIT_LOCKED", $"The visit is {visit.Status}; only a planned visit can be moved.");
        var blocked = ContractAllowsPlanning(visit);
        if (blocked != null) return blocked;
        if (!await OwnedAsync(conn, "sc_team", req.TeamId, company, ct))
            return ApiErrors.Validation("That crew does not belong to this company.");
        // A move that keeps the same date and gives neither a time nor a crew would change
        // nothing, so it is refused.
        if (date == visit.Date && ft is null && req.TeamId is null)
            return ApiErrors.Validation("Choose a different date, time or crew.");
        var term = await conn.QuerySingleAsync<(DateOnly Start, DateOnly End)>(new CommandDefinition(
            "SELECT start_date, end_date FROM sc_contract WHERE id = @K", new { K = visit.ContractId }, cancellationToken: ct));
        // Both ends of the term are inclusive, so a date equal to end_date is accepted.
        if (date < term.Start || date > term.End)
            return ApiErrors.Validation($"The new date is outside the contract term ({Dmy(term.Start)} to {Dmy(term.End)}).");

        await using var tx = await conn.BeginTransactionAsync(ct);
        // The follow-on visit keeps the original crew when the request names none.
        var newId = await InsertFollowOnVisitAsync(conn, tx, company, visit, date, ft, req.TeamId ?? visit.TeamId, "RESCHEDULE", actor, ct);
        // The status = 'PLANNED' condition repeats the earlier check inside the transaction, so a
        // change made meanwhile leaves zero rows updated.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_visit SET status = 'RESCHEDULED', reason_code = @R, reason_note = @N, rescheduled_to_id = @New, updated_by = @U WHERE id = @Id AND status = 'PLANNED'",
            new { Id = id, R = reason, N = Blank(req.Note), New = newId, U = actor }, tx, cancellationToken: ct));
        // Returning here disposes the transaction without a commit, which rolls back the follow-on
        // visit just inserted.
        if (n == 0) return ApiErrors.Conflict("VISIT_LOCKED", "The visit changed meanwhile; open it again.");
        // This back-link is written after the old row is marked, so each row points at the other.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_visit SET rescheduled_from_id = @Id WHERE id = @New", new { Id = id, New = newId }, tx, cancellationToken: ct));
        await NotifyVisitAsync(conn, tx, company, newId, "Visit moved", visit.TeamId, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = "RESCHEDULED", newVisitId = newId });
    }
}
