/*
 * Creates or reuses the single open AWV draft for a saved job card, and separately reports whether
 * a job is part invoiced. CreateAsync checks the garage gate and the create permission, then loads
 * the job once without a transaction so it can fail fast. It then locks the job inside a
 * read-committed transaction, reloads it and checks its status and workflow state. Still under
 * that lock, it returns the newest open draft if there is one, or else inserts a new draft whose
 * header fields are copied from the job card row.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>Opens (or reuses) the open extra-work draft for a job.</summary>
public static class GarageExtraDraft
{
    /// <summary>
    /// The guid route constraint stops non-GUID ids from matching this route, so CreateAsync always
    /// receives a parsed Guid.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapPost("/garage/jobs/{id:guid}/extra-draft", CreateAsync);
    }

    /// <summary>True when the job already has a posted (SUBMITTED/AMENDED), not-deleted Sales
    /// Invoice and still has billable lines with an open quantity.</summary>
    internal static async Task<bool> PartInvoicedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        const string hasSiSql = """
            SELECT EXISTS (SELECT 1 FROM doc WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'SI'
                           AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted)
            """;
        var hasSi = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(hasSiSql,
                new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        // Returning here means line states are loaded only when a posted invoice exists.
        if (!hasSi) return false;
        var lines = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        // With a posted invoice and one billable line whose OpenQty is 2, the result is true; if
        // every billable line has OpenQty 0, it is false.
        return lines.Any(s => s.Billable && s.OpenQty > 0m);
    }

    /// <summary>One open extra document for a job at a time: the newest open draft is reused
    /// instead of stacking a second one on the same job card.</summary>
    public static async Task<IResult> CreateAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (user is not null && !user.Has(PermissionCatalog.DocPermission("AWV", "create")))
            return ApiErrors.Forbidden("Missing permission garage.create.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // This load runs outside any transaction, so its error is returned before a transaction or
        // lock is opened; the job it returns is discarded.
        var (_, err0) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user!, false, ct);
        if (err0 is not null) return err0;

        var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // The lock is taken before the reload, so the status checks and the draft lookup run
            // under it. Early returns leave the transaction uncommitted, and disposing it in the
            // finally rolls it back.
            await GarageJobLock.LockAsync(conn, tx, id, ct);
            var (job, _) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, id, user!, true, ct);
            if (job is null) return ApiErrors.NotFound($"Job card {id} not found.");
            if (job.Status is not ("SUBMITTED" or "AMENDED")) return ApiErrors.Conflict("JOB_NOT_OPEN", $"Job card {job.DocNo} is not saved yet. Add the work on the job card itself.");
            if (job.WorkflowTerminal) return ApiErrors.Conflict("JOB_CLOSED", $"Job {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}; extra work cannot be added.");

            const string existingSql = """
                SELECT id FROM doc
                WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'AWV' AND status = 'DRAFT' AND NOT is_deleted
                ORDER BY updated_at DESC LIMIT 1
                """;
            var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(existingSql,
                new { CompanyId = companyId, JobId = id }, tx, cancellationToken: ct));
            // The commit closes the transaction even though nothing was written; the flag is false
            // here and true after an insert.
            if (existing is not null)
            {
                await tx.CommitAsync(ct);
                return Results.Ok(new JobExtraDraftResult(existing.Value, false));
            }

            const string insertSql = """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, currency, fx_rate,
                   price_list_id, salesman_id, doc_discount, rounding, garage_job_id, garage_vehicle_id, extra, updated_by)
                SELECT jc.company_id, jc.branch_id, 'AWV', @DocNo, talroria_local_today(jc.company_id), 'DRAFT', jc.party_id, jc.warehouse_id, jc.currency, jc.fx_rate,
                       jc.price_list_id, jc.salesman_id, 0, 0, jc.id, jc.garage_vehicle_id, '{}'::jsonb, @UserId
                FROM doc jc WHERE jc.id = @JobId AND jc.company_id = @CompanyId
                RETURNING id
                """;
            var draftId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(insertSql,
                new { DocNo = $"DRAFT-{Guid.NewGuid():N}", JobId = id, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));

            await tx.CommitAsync(ct);
            return Results.Ok(new JobExtraDraftResult(draftId, true));
        }
        finally { await tx.DisposeAsync(); }
    }
}
