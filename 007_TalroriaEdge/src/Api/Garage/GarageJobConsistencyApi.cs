/*
 * Reports whether one garage job card passes its consistency rules. It checks garage access, loads
 * the job, reads the consistency facts in a RepeatableRead transaction, and turns the findings of
 * JobConsistency.Check into DTOs. The job counts as consistent when no finding has ERROR severity.
 */
using System.Data;
using System.Linq;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The rule-based consistency check of one job card. The job is consistent when no
/// finding has ERROR severity.
/// </summary>
public static class GarageJobConsistencyApi
{
    /// <summary>GET /garage/jobs/{id}/consistency</summary>
    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate != null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (job, notFound) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct);
        if (notFound != null) return notFound;

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // A null result means the facts could not be found for this job, which is answered as not
        // found.
        var facts = await JobConsistency.LoadAsync(conn, tx, companyId, id, ct);
        await tx.CommitAsync(ct);
        if (facts == null) return ApiErrors.NotFound($"Job card {id} not found.");

        var findings = JobConsistency.Check(facts)
            .Select(f => new JobConsistencyFindingDto(f.Code, f.Severity, f.Message, f.DocNo, f.Args?.ToList()))
            .ToList();
        // All returns true on an empty list, so a job with no findings counts as consistent.
        return Results.Ok(new JobConsistencyDto(id, GarageJobList.JobNoOf(job!.DocNo), facts.State,
            findings.All(f => f.Severity != "ERROR"), findings));
    }
}
