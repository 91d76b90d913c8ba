/*
 * Serves one GET endpoint that, for a vehicle of the caller's company, returns the newest
 * delivered job card inside the configured warranty window as a comeback candidate, together with
 * the vehicle's warranty cover list and earlier jobs. The handler checks entitlement, resolves the
 * company and branch scope, confirms the vehicle exists and is not deleted, then reads the
 * warranty day count from workshop settings. Cover and earlier jobs are loaded before the window
 * check, so they come back even when no candidate can exist.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Garage comeback surfacing for the JC wizard (+ report in GarageComebackReport.cs):
/// GET /api/garage/vehicles/{id}/comeback-candidate.
/// </summary>
public static class GarageComebackApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        // The :guid constraint means a non-GUID id does not match this route at all.
        api.MapGet("/garage/vehicles/{id:guid}/comeback-candidate", CandidateAsync);
    }

    // ------------------------------------------------------------ candidate

    public static async Task<IResult> CandidateAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } reject) return reject;
        var companyId = await scope.CompanyIdAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_vehicle WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // The existence check is filtered by company, so a vehicle of another company answers as
        // not found rather than forbidden.
        if (!exists) return ApiErrors.NotFound($"Vehicle {id} not found.");

        var workshop = await GarageWorkshopSettings.ReadAsync(conn, null, companyId, ct);
        var days = workshop.WarrantyDays;

        // Cover list + earlier jobs are vehicle-scoped and loaded regardless of whether a candidate exists.
        var cover = await GarageWarranty.CoverAsync(conn, null, companyId, id,
            await GarageClock.TodayAsync(conn, null, companyId, ct), allBranches, allowed, 5, ct);
        var earlier = await GarageWarranty.EarlierJobsAsync(conn, null, companyId, id, allBranches, allowed, 10, ct);

        // A zero or negative window disables candidate search; the response then reports 0 days,
        // not the configured value.
        if (days <= 0)
        {
            return TypedResults.Ok(new ComebackCandidateResultDto(null, 0, cover, earlier));
        }

        // The newest confirmed, non-deleted JC on this vehicle inside the window. Delivered-at:
        // the status-flip FACT (doc_workflow_history.to_state='DELIVERED') first, else the
        // release event.
        const string sql = @"SELECT d.id AS JobId, d.doc_no AS DocNo, to_char(x.delivered_at AT TIME ZONE 'UTC', 'YYYY-MM-DD') AS DeliveredOn,
       floor(extract(epoch FROM (now() - x.delivered_at)) / 86400)::int AS DaysAgo,
       NULLIF(btrim(d.extra->>'complaints'), '') AS Complaints
FROM doc d
CROSS JOIN LATERAL (
  SELECT COALESCE((SELECT max(wh.acted_at) FROM doc_workflow_history wh WHERE wh.doc_id = d.id AND wh.to_state = 'DELIVERED'),
                  (SELECT max(g.released_at) FROM garage_release g
                   WHERE g.company_id = d.company_id AND g.garage_job_id = d.id AND g.kind = 'RELEASE' AND NOT g.is_deleted)) AS delivered_at) x
WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = @VehicleId AND d.doc_type = 'JC' AND NOT d.is_deleted
  AND d.status IN ('SUBMITTED', 'AMENDED') AND d.workflow_state = 'DELIVERED'
  AND x.delivered_at IS NOT NULL AND x.delivered_at >= now() - make_interval(days => @Days)
  AND (@AllBranches OR d.branch_id = ANY(@Allowed))
ORDER BY x.delivered_at DESC, d.doc_no DESC
LIMIT 1";
        // DaysAgo counts whole 24-hour periods since delivery, so 36 hours ago gives 1.
        // DeliveredOn is the UTC calendar date. Equal delivery times fall back to the higher
        // doc_no. When AllBranches is true, the branch list is ignored.
        var row = await conn.QueryFirstOrDefaultAsync<Row>(new CommandDefinition(sql, new
        {
            CompanyId = companyId, VehicleId = id, Days = days,
            AllBranches = allBranches, Allowed = allowed
        }, cancellationToken: ct));

        // Math.Max clamps DaysAgo at 0 for a delivery stamped later than the database's now(). The
        // displayed job number is derived from DocNo by JobNoOf.
        return TypedResults.Ok(new ComebackCandidateResultDto(
            row is null ? null : new ComebackCandidateDto(
                row.JobId, GarageJobList.JobNoOf(row.DocNo), row.DeliveredOn,
                Math.Max(row.DaysAgo, 0), days, row.Complaints),
            days, cover, earlier));
    }

    /// <summary>
    /// Dapper fills these by the SQL column aliases; Complaints is null when the stored text is
    /// blank after trimming.
    /// </summary>
    private sealed class Row
    {
        public Guid JobId { get; set; }
        public string DocNo { get; set; } = "";
        public string DeliveredOn { get; set; } = "";
        public int DaysAgo { get; set; }
        public string? Complaints { get; set; }
    }
}
