/*
 * Soft-deletes a job card's insurance claim and the draft invoices it references, all in one
 * read-committed transaction. The job is locked first and the claim row second, with FOR UPDATE.
 * The claim is then checked against the caller's row version and any documents that lock it before
 * either update runs.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageInsuranceApi
{
    private static Microsoft.AspNetCore.Http.IResult Conflict(string code, string message) => ApiErrors.Conflict(code, message);

    /// <summary>Removes the job card's insurance claim together with its draft invoices, under the
    /// optimistic row-version guard. Refused while a document still locks the claim.</summary>
    private static async Task<IResult> DeleteClaimAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Guid jobId, long? rowVersion, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            // Locking the job before the claim row keeps the lock order fixed: job first, then
            // claim.
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            var (_, guardError) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, true, ct);
            if (guardError is not null) return guardError;

            var claimRow = await conn.QuerySingleOrDefaultAsync<(Guid Id, long Ver, Guid? ExcessInvoiceId, Guid? InsurerInvoiceId)?>(new CommandDefinition(
                """
                SELECT id, row_version, excess_invoice_id, insurer_invoice_id FROM garage_insurance_claim
                WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted
                FOR UPDATE
                """,
                new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
            if (claimRow is null) return ApiErrors.NotFound("This job card has no insurance claim.");
            // A null rowVersion never equals a long, so a request without a version always gets a
            // conflict.
            if (rowVersion != claimRow.Value.Ver)
                return Conflict("ROW_VERSION_CONFLICT", "This claim was changed by someone else. Reload it and try again.");

            // Every early return before the commit leaves the transaction uncommitted, so
            // disposing it rolls back and the row locks are released.
            var lockingDocs = await GarageInsuranceClaims.LockingDocNosAsync(conn, tx, claimRow.Value.Id, ct);
            if (lockingDocs.Count > 0) return Conflict("CLAIM_LOCKED", LockedMessage(lockingDocs));

            // Example: an excess invoice id with a null insurer id gives a one-element array; two
            // nulls give an empty array, and ANY then matches no rows.
            var draftIds = new[] { claimRow.Value.ExcessInvoiceId, claimRow.Value.InsurerInvoiceId }
                .Where(i => i.HasValue)
                .Select(i => i!.Value)
                .ToArray();
            // Only invoices still in DRAFT are removed; a referenced invoice in any other status
            // is left unchanged, and the claim is still deleted.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc SET is_deleted = true, updated_by = @UserId
                WHERE company_id = @CompanyId AND status = 'DRAFT' AND NOT is_deleted AND id = ANY(@Ids)
                """,
                new { CompanyId = companyId, UserId = userId, Ids = draftIds }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_insurance_claim SET is_deleted = true, updated_by = @UserId WHERE id = @Id",
                new { UserId = userId, Id = claimRow.Value.Id }, tx, cancellationToken: ct));

            await tx.CommitAsync(ct);
            return Results.NoContent();
        }
        catch (PostgresException ex) when (ex.SqlState == "40P01")
        {
            // SQLSTATE 40P01 is PostgreSQL's deadlock_detected, which is reported as a concurrent
            // update rather than a server error.
            return ConcurrentUpdate();
        }
    }
}
