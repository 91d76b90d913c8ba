using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Resolves the job-card or additional-work context for a submitted document, or billing links
    /// for any other type. Exactly one of Context or Error is meant to be set.
    /// </summary>
    internal static async Task<(ServiceOrderContext? Context, IResult? Error)> ResolveServiceOrderContextAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string docType,
        DocSubmitRequest req, Guid? existingDocId, TalroriaUser actor, CancellationToken ct)
    {
        if (!ServiceOrderDocTypes.Contains(docType))
        {
            // Non-service-order types must not carry jobCard or consentNote, so they are rejected
            // rather than silently dropped.
            if (req.JobCard is not null || req.ConsentNote is not null)
                return (null, ApiErrors.Validation("jobCard and consentNote are accepted only on JC and AWV documents."));
            return await ResolveBillingLinksAsync(conn, tx, companyId, docType, req, existingDocId, actor, ct);
        }

        // A new document (no existingDocId) has no stored row, so stored and its extra stay null.
        var stored = existingDocId is not { } storedDocId ? null : await conn.QuerySingleOrDefaultAsync<StoredGarageDocRow>(
            new CommandDefinition("""
SELECT party_id AS PartyId, garage_vehicle_id AS AssetId, garage_job_id AS ServiceOrderId,
       extra::text AS Extra
FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""",
                new { Id = storedDocId, CompanyId = companyId }, tx, cancellationToken: ct));
        var storedExtra = stored?.Extra;
        var storedExtraObject = ParseExtraObject(storedExtra);
        // Only an existing job card is checked, and a terminal workflow state blocks any edit to
        // its work lines.
        if (docType == "JC" && existingDocId is { } jobWorkDocId && await ServiceOrders.LoadJobStateAsync(conn, tx, companyId, jobWorkDocId, ct) is { WorkflowTerminal: true } closed)
            return (null, ApiErrors.Conflict("JOB_CLOSED", $"Job card {closed.DocNo} is {closed.WorkflowStateName ?? closed.WorkflowState}; its work lines cannot change on a closed job."));

        return docType == "JC"
            ? await ResolveJobCardContextAsync(conn, tx, companyId, req, stored, storedExtraObject, ct, existingDocId)
            : await ResolveAdditionalWorkContextAsync(conn, tx, companyId, req, stored, storedExtraObject, actor, ct);
    }
}
