using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>The job card a garage estimate or work entry is made on, loaded once for every garage handler.</summary>
internal static class GarageEstimatesApi
{
    /// <summary>A job card's head with its workflow state from the company's active JC workflow.</summary>
    internal sealed class JobRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public Guid? AssetId { get; set; }
        public Guid? BranchId { get; set; }
        public string Currency { get; set; } = "";
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        public bool WorkflowTerminal { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// The job card, or a 404 when it is not a live job card of the company or lies in a branch the user
    /// cannot use (the same answer, so its existence is not revealed). forUpdate locks the row.
    /// </summary>
    internal static async Task<(JobRow Job, IResult? Refusal)> LoadJobAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid jobId, TalroriaUser? user, bool forUpdate, CancellationToken ct)
    {
        var job = await conn.QuerySingleOrDefaultAsync<JobRow>(new CommandDefinition(
            """
            SELECT j.id AS Id, j.doc_no AS DocNo, j.doc_date AS DocDate, j.status AS Status, j.party_id AS PartyId,
                   p.code AS PartyCode, p.name AS PartyName, j.asset_id AS AssetId, j.branch_id AS BranchId,
                   btrim(j.currency) AS Currency, j.workflow_state AS WorkflowState, ws.name AS WorkflowStateName,
                   COALESCE(ws.is_terminal, false) AS WorkflowTerminal, j.row_version AS RowVersion
            FROM doc j
            LEFT JOIN party p ON p.id = j.party_id
            LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
            LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
            WHERE j.id = @JobId AND j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted
            """ + (forUpdate ? "\nFOR UPDATE OF j" : ""),
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
        var denied = job is not null && user is not null && !user.EffectiveAllBranches
                     && (job.BranchId is null || !user.CanUseBranch(job.BranchId.Value));
        if (job is null || denied)
            return (null!, ApiErrors.NotFound($"Job card {jobId} not found."));
        return (job, null);
    }
}
