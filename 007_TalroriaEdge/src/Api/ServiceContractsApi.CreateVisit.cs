/*
 * Creates one planned visit on a contract's service line on request. The handler first checks the
 * request fields, then uses the client UUID to return a visit already made by an earlier identical
 * call. It loads the line joined with its contract and checks the caller's branch access, the
 * contract status, crew ownership and the date windows. In one transaction it locks the contract,
 * takes the next visit number, inserts the visit with the line's checklist and sends the
 * notification before committing.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// Service contracts: the annual contract in the order form, its coverage and its
/// service lines, the unit of scheduling that fabricates the visits.
public static partial class ServiceContractsApi
{
    /// Pick one visit off a service line without waiting for the next sweep: a planned
    /// visit dated inside the contract term and the line's effective window on an
    /// active contract. The line's checklist rides along.
    public static async Task<Microsoft.AspNetCore.Http.IResult> CreateVisit(
        IEntitlements ent, ScVisitRequest req, RequestScope scope, NpgsqlDataSource db,
        CancellationToken ct)
    {
        // Any non-null result from the entitlement gate ends the request before any database work.
        if (Gate(ent) is { } gated) return gated;
        if (req.ServiceId is null) return ApiErrors.Validation("Pick the service line.");
        if (!TryDate(req.Date, out var date))
            return ApiErrors.Validation("Pick the visit date (yyyy-MM-dd).");
        // DurationProblem yields a message for a bad duration and null otherwise; a missing
        // duration passes here and falls back to the line's duration on insert.
        if (DurationProblem(req.DurationMinutes) is { } dur)
            return ApiErrors.Validation(dur);
        TimeOnly? time = null;
        // An optional time: when it is absent, time stays null and the insert later uses the
        // line's default visit time.
        if (Blank(req.Time) is { } t)
        {
            if (!TryTime(t, out var parsed))
                return ApiErrors.Validation("time must be HH:mm.");
            time = parsed;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Retries carrying the same client UUID get back the earlier visit with created=false
        // instead of a second row; soft-deleted visits are ignored, so their UUID can be used
        // again.
        if (req.ClientUuid is { } uuid)
        {
            var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM sc_visit WHERE company_id = @C AND client_uuid = @U AND NOT is_deleted",
                new { C = companyId, U = uuid }, cancellationToken: ct));
            if (existing is { } id) return Microsoft.AspNetCore.Http.Results.Ok(new { id, created = false });
        }

        var line = await conn.QuerySingleOrDefaultAsync<(
            Guid ContractId, Guid PartyId, Guid? SiteId, Guid? BranchId, int Duration, Guid? TeamId,
            Guid? ContractTeamId, TimeOnly? Time, string Status,
            DateOnly Start, DateOnly End, DateOnly? EffectiveFrom, DateOnly? EffectiveTo)?>(new CommandDefinition(
            """
            SELECT s.contract_id, c.party_id, s.site_id, c.branch_id, s.duration_minutes, s.team_id, c.team_id, s.visit_time, c.status, c.start_date, c.end_date, s.effective_from, s.effective_to
            FROM sc_contract_service s JOIN sc_contract c ON c.id = s.contract_id
            WHERE s.id = @S AND c.company_id = @C AND NOT s.is_deleted AND NOT c.is_deleted
            """, new { S = req.ServiceId, C = companyId }, cancellationToken: ct));
        if (line is null) return ApiErrors.NotFound("service line not found.");

        // The caller must both see and write the contract's branch.
        var reach = await ReadBranchesAsync(scope, ct);
        // A branch the caller cannot read or cannot write yields the same not-found reply as a
        // missing line, so hidden lines look just like absent ones.
        if (!Inside(reach, line.Value.BranchId)) return ApiErrors.NotFound("service line not found.");
        reach = await WriteBranchesAsync(scope, ct);
        if (!Inside(reach, line.Value.BranchId)) return ApiErrors.NotFound("service line not found.");
        // The contract id is optional and is checked only when it is sent.
        if (req.ContractId is { } asked && asked != line.Value.ContractId)
            return ApiErrors.Validation("That service line is not on this contract.");

        if (line.Value.Status != "ACTIVE")
            return ApiErrors.Conflict("NOT_ACTIVE", $"The contract is {line.Value.Status}; visits can be added to an active contract.");
        // Only an explicit false rejects; a null result lets the request continue.
        if (await OwnedAsync(conn, "sc_team", req.TeamId, companyId, ct) is false)
            return ApiErrors.Validation("That crew does not belong to this company.");
        // Both ends of the term are inclusive, so a visit on the end date itself passes.
        if (date < line.Value.Start || date > line.Value.End)
            return ApiErrors.Validation($"The date is outside the contract term ({Dmy(line.Value.Start)} to {Dmy(line.Value.End)}).");
        if (line.Value.EffectiveFrom is { } from && date < from)
            return ApiErrors.Validation($"That service line starts on {Dmy(from)}; pick a date from then on.");
        if (line.Value.EffectiveTo is { } to && date > to)
            return ApiErrors.Validation($"That service line ended on {Dmy(to)}; pick the line that replaced it.");

        // The advisory lock is transaction-scoped and is released on commit or rollback, so the
        // max+1 read and the insert happen under one lock. With a highest visit_no of 4 the new
        // visit gets 5, and a contract with no visits gets 1. Deleted rows still count, so their
        // numbers are not reused.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Creators on the same contract queue here so the running number stays unique.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('sc_visit:' || @K::text))",
            new { K = line.Value.ContractId }, transaction: tx, cancellationToken: ct));
        // The contract's own running index for the next visit.
        var no = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(max(visit_no), 0) + 1 FROM sc_visit WHERE contract_id = @K",
            new { K = line.Value.ContractId }, transaction: tx, cancellationToken: ct));
        // Values fall back in order: request time, then line time; request duration, then line
        // duration; request crew, then line crew, then contract crew. Each text item of the line's
        // checklist becomes {text, done:false}, and a null or empty checklist gives [].
        var visitId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO sc_visit (company_id, branch_id, contract_id, service_id, party_id, site_id, visit_no, scheduled_date, scheduled_time, duration_minutes, team_id, origin, status, checklist, remarks, client_uuid, created_by, updated_by)
            VALUES (@C, @B, @K, @S, @P, @Site, @No, @Date, @Time, @Dur, @Team, 'MANUAL', 'PLANNED',
              (SELECT COALESCE(jsonb_agg(jsonb_build_object('text', t, 'done', false)), '[]'::jsonb) FROM jsonb_array_elements_text((SELECT checklist FROM sc_contract_service WHERE id = @S)) AS t),
              @Remarks, @Cu, @U, @U) RETURNING id
            """, new
            {
                C = companyId, B = line.Value.BranchId, K = line.Value.ContractId, S = req.ServiceId,
                P = line.Value.PartyId, Site = line.Value.SiteId, No = no, Date = date,
                Time = time ?? line.Value.Time, Dur = req.DurationMinutes ?? line.Value.Duration,
                Team = req.TeamId ?? line.Value.TeamId ?? line.Value.ContractTeamId,
                Remarks = Blank(req.Remarks), Cu = req.ClientUuid, U = userId,
            }, transaction: tx, cancellationToken: ct));
        // The notification gets the same transaction, so it commits or rolls back with the insert.
        await NotifyVisitAsync(conn, tx, companyId, visitId, "New visit", null, ct);
        await tx.CommitAsync(ct);
        // A fresh insert returns only the id, without the created flag that the replay path
        // includes.
        return Microsoft.AspNetCore.Http.Results.Ok(new { id = visitId });
    }
}
