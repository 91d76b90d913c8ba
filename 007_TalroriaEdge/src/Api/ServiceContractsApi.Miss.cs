/*
 * Records a missed visit. The reason code and the optional make-up date are checked before any
 * write. The visit is then marked MISSED in one transaction, which may also add a make-up visit
 * and notify supervisors. The visit is read outside the transaction, so the update repeats the
 * status condition to catch changes made in between.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>Mark a visit missed: the reason must come from the missed-visit list, an optional
    /// make-up visit is planned within the contract, and supervisors are told when the settings ask
    /// for it.</summary>
    private static async Task<IResult> MissAsync(
        IEntitlements ent, ScMissRequest req, RequestScope scope, CancellationToken ct, NpgsqlDataSource db, Guid id)
    {
        if (Gate(ent) is { } gate) return gate;
        // The code is upper-cased before both the list lookup and the update, so lower-case input
        // is matched and stored in upper case.
        var reason = Blank(req.ReasonCode)?.ToUpperInvariant();
        if (reason is null) return ApiErrors.Validation("Pick the reason the visit was missed.");
        DateOnly? makeUpDate = null;
        if (Blank(req.MakeUpDate) is { } md)
        {
            if (!TryDate(md, out var parsed)) return ApiErrors.Validation("make-up date must be yyyy-MM-dd.");
            makeUpDate = parsed;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The code must name a row in the missed-visit reason list.
        if (!await ReasonExistsAsync(conn, companyId, "MISS_REASON", reason, ct))
            return ApiErrors.Validation("That is not a reason in the missed-visit list.");

        var visit = await LoadVisitAsync(conn, companyId, id, null, ct);
        if (visit is null) return ApiErrors.NotFound("visit not found.");
        if (visit.Status is not ("PLANNED" or "IN_PROGRESS"))
            return ApiErrors.Conflict("VISIT_LOCKED", $"The visit is {visit.Status}.");
        if (ContractAllowsRecording(visit) is { } inactive) return inactive;
        if (makeUpDate is { } wanted)
        {
            if (ContractAllowsPlanning(visit) is { } ended) return ended;
            // Both ends are inclusive: a date equal to today or to the contract end passes.
            if (wanted < Today() || wanted > visit.ContractEnd)
                return ApiErrors.Validation($"The make-up date must be between today and the end of the contract ({Dmy(visit.ContractEnd)}).");
        }

        await using var txn = await conn.BeginTransactionAsync(ct);
        var changed = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_visit SET status = 'MISSED', reason_code = @R, reason_note = @N, updated_by = @U WHERE id = @Id AND status IN ('PLANNED','IN_PROGRESS')",
            new { Id = id, R = reason, N = Blank(req.Note), U = actor }, txn, cancellationToken: ct));
        // Zero rows means the visit left PLANNED or IN_PROGRESS after it was loaded. Returning
        // here disposes the transaction without a commit, so nothing is written.
        if (changed == 0) return ApiErrors.Conflict("VISIT_LOCKED", "The visit changed meanwhile; open it again.");

        Guid? makeUpId = null;
        if (makeUpDate is { } md2)
        {
            // The make-up is a new visit on the chosen date, announced like any other.
            makeUpId = await InsertFollowOnVisitAsync(conn, txn, companyId, visit, md2, null, visit.TeamId, "MAKEUP", actor, ct);
            await NotifyVisitAsync(conn, txn, companyId, makeUpId.Value, "Make-up visit", null, ct);
        }

        var settings = await LoadSettingsAsync(conn, companyId, ct, txn);
        if (settings.NotifyMissed)
            await NotifySupervisorsAsync(conn, txn, companyId, id, "Visit missed", Blank(req.Note) ?? reason, ct);
        // Commit comes last, so the status change, make-up visit and notification writes share one
        // transaction and land together or not at all.
        await txn.CommitAsync(ct);
        return Results.Ok(new { id, status = "MISSED", makeUpVisitId = makeUpId });
    }
}
