/*
 * Routes a document submit to the right garage-link resolver. Types outside the service-order set
 * go to the billing-link check. Service-order submits read the stored doc row within the caller's
 * transaction, reject a JC whose linked job is terminal, and pass the row and its parsed extra
 * data on.
 */
using System.Text.Json.Nodes;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>Resolves the garage context of a JC or AWV submit. Other document types are rejected when
    /// they carry jobCard or consentNote, and otherwise go through <c>ResolveBillingLinksAsync</c>.
    /// <paramref name="existingDocId"/> is the doc being replaced or submitted, null for a fresh one.</summary>
    private static async Task<(ServiceOrderContext? Context, IResult? Failure)> ResolveServiceOrderContextAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId, string docType,
        DocSubmitRequest req, Guid? existingDocId, TalroriaUser? actor, CancellationToken ct)
    {
        if (!ServiceOrderDocTypes.Contains(docType))
        {
            // These fields have meaning only on service-order documents, so sending them with any
            // other type is a validation error.
            if (req.JobCard is not null || req.ConsentNote is not null)
                return (null, ApiErrors.Validation("jobCard and consentNote are accepted only on JC and AWV documents."));
            return await ResolveBillingLinksAsync(conn, tx, companyId, docType, req, existingDocId, actor, ct);
        }

        // Scoped by company and excluding deleted rows, so an id from another company or a deleted
        // doc yields null, as a fresh submit does.
        var stored = existingDocId is null ? null : await conn.QuerySingleOrDefaultAsync<StoredGarageDocRow>(
            new CommandDefinition("""
SELECT party_id AS PartyId, garage_vehicle_id AS AssetId, garage_job_id AS ServiceOrderId,
       extra::text AS Extra
FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""",
                new { Id = existingDocId.Value, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        var extra = ParseExtraObject(stored?.Extra);
        // Only a JC that replaces an existing doc is checked, using that doc's id to find its job.
        if (docType == "JC" && existingDocId is Guid closedDoc)
        {
            var linkedJob = await ServiceOrders.LoadJobStateAsync(conn, tx, companyId, closedDoc, ct);
            // Comparing with true lets a missing job state pass through to normal resolution.
            if (linkedJob?.WorkflowTerminal == true)
                return (null, ApiErrors.Conflict("JOB_CLOSED",
                    $"Job card {linkedJob.DocNo} is {linkedJob.WorkflowStateName ?? linkedJob.WorkflowState}; its work lines cannot change on a closed job."));
        }

        // Any service-order type other than JC takes the additional-work path.
        return docType == "JC"
            ? await ResolveJobCardContextAsync(conn, tx, companyId, req, stored, extra, ct, existingDocId)
            : await ResolveAdditionalWorkContextAsync(conn, tx, companyId, req, stored, extra, actor, ct);
    }
}
