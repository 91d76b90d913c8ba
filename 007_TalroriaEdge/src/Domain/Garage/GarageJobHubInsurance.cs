/*
 * Finds and loads insurance claims for the job hub, using Dapper over a connection and transaction
 * that the caller supplies. JobIdsAsync turns a search term into the ids of jobs whose non-deleted
 * claim matches it. It returns null when there is nothing to filter on, so the caller can tell "no
 * filter" apart from "no matches". LoadAsync reads the non-deleted claims of the given jobs,
 * joined to the insurer party, then gets each job's lock state from GarageInsuranceClaims and,
 * when prices may be shown, estimate lines from ServiceApprovalReader to split the excess. Both
 * methods filter by company id.
 */
using Dapper;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Insurance claims for the job hub: finds jobs by claim or policy number and loads each
/// job's live claim with its insurer name, excess shares and lock state.
/// </summary>
public sealed class GarageJobHubInsurance : IJobHubInsurance
{
    public bool Available => true;

    /// <summary>Ids of the jobs whose live claim number or policy number contains the term
    /// (case-insensitive; the term's own %, _ and \ are escaped for LIKE).</summary>
    public async Task<IReadOnlyCollection<Guid>?> JobIdsAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        string? query, bool? hasClaim, CancellationToken ct)
    {
        // A blank query gives a null term; if hasClaim is set, the query then returns every job in
        // the company with a non-deleted claim.
        var term = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        if (term is null && hasClaim is null)
        {
            return null; // no claim criteria
        }

        // Matching is a case-insensitive substring test on upper-cased values; null claim or
        // policy numbers are compared as empty strings, so they never match a non-empty term.
        return (await conn.QueryAsync<Guid>(new CommandDefinition(@"
SELECT c.garage_job_id
FROM garage_insurance_claim c
WHERE c.company_id = @CompanyId AND NOT c.is_deleted
  AND (@Term::text IS NULL
       OR upper(COALESCE(c.claim_no, '')) LIKE '%' || upper(@Term) || '%' ESCAPE '\'
       OR upper(COALESCE(c.policy_no, '')) LIKE '%' || upper(@Term) || '%' ESCAPE '\')",
            new { CompanyId = companyId, Term = term is null ? null : LikeEscape(term!) },
            tx, cancellationToken: ct))).ToList();
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for % and _ are not doubled again; for
    /// example "a_b%" becomes "a\_b\%".
    /// </summary>
    private static string LikeEscape(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Dapper maps the SELECT columns onto these properties through the column aliases.
    /// </summary>
    private sealed class ClaimRow
    {
        public Guid Id { get; set; }

        public Guid JobId { get; set; }

        public string? ClaimNo { get; set; }

        public string InsurerName { get; set; } = "";

        public decimal ExcessNet { get; set; }

        public decimal ExcessVat { get; set; }

        public decimal ExcessGross { get; set; }
    }

    public async Task<IReadOnlyDictionary<Guid, JobHubInsuranceDto>> LoadAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        IReadOnlyCollection<Guid> jobIds, bool canSeePrices, CancellationToken ct)
    {
        var result = new Dictionary<Guid, JobHubInsuranceDto>();
        // An empty id list returns an empty map without querying the database.
        if (jobIds.Count == 0)
        {
            return result;
        }

        const string sql = @"SELECT c.id AS Id, c.garage_job_id AS JobId, c.claim_no AS ClaimNo, ip.name AS InsurerName,
       c.excess_net AS ExcessNet, c.excess_vat AS ExcessVat, c.excess_gross AS ExcessGross
FROM garage_insurance_claim c
JOIN party ip ON ip.id = c.insurer_party_id
WHERE c.company_id = @CompanyId AND c.garage_job_id = ANY(@JobIds) AND NOT c.is_deleted";
        var rows = (await conn.QueryAsync<ClaimRow>(new CommandDefinition(sql,
            new { CompanyId = companyId, JobIds = jobIds.ToArray() },
            tx, cancellationToken: ct))).AsList();
        if (rows.Count == 0)
        {
            return result;
        }

        // Only jobs that actually have a claim go on to the lock and estimate lookups.
        var jobs = rows.Select(c => c.JobId).ToArray();
        var locked = await GarageInsuranceClaims.LockedJobIdsAsync(conn, tx, companyId, jobs, ct);
        // Estimate lines are loaded only when prices are visible; otherwise net, VAT and gross all
        // stay null in the result.
        var lines = canSeePrices
            ? await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, jobs, ct)
            : null;
        foreach (var c in rows)
        {
            decimal? net = null, vat = null;
            decimal? gross = null;
            if (canSeePrices && lines is not null)
            {
                // The share of the excess taken off the job's estimate.
                (net, vat) = GarageInsuranceClaims.Shares(
                    lines.GetValueOrDefault(c.JobId) ?? [], c.ExcessNet, c.ExcessVat, c.ExcessGross);
                // Gross is passed through as stored, while net and VAT come from Shares; a job
                // missing from the lines map is given an empty list.
                gross = c.ExcessGross;
            }
            // Keyed by job id, so if a job has several non-deleted claims the last row read wins;
            // a null claim number becomes an empty string.
            result[c.JobId] = new JobHubInsuranceDto(c.Id, c.ClaimNo ?? "", c.InsurerName,
                net, vat, gross, locked.Contains(c.JobId));
        }

        return result;
    }
}
