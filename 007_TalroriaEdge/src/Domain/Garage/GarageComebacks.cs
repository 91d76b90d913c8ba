/*
 * Loads garage call-back job cards from Postgres and prices them. LoadAsync and CountAsync share
 * one WHERE clause: submitted or amended JC docs, not cancelled, whose garageComeback.covered is
 * WARRANTY or CUSTOMER, dated in the period and within the branch scope. LoadAsync also applies
 * the optional covered, bearer and search filters, and returns up to max + 1 rows. Compose then
 * takes those jobs together with centre sums and labour results. The caller has to supply sums for
 * the CentreId values LoadAsync returned and labour keyed by JobId, because Compose matches on
 * exactly those keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The garage's own call-backs. A call-back is a job card whose
/// <c>doc.extra.garageComeback</c> carries <c>covered</c> ∈ [WARRANTY, CUSTOMER] — a null or
/// <c>NONE</c> field is plainly not one.
/// </summary>
public static class GarageComebacks
{
    public const string All = "ALL";

    // @CompanyId @From @To @Covered @Bearer @AllBranches @Allowed. A null Covered / Bearer drops the match.
    // The bearer filter applies only when a comeback is covered by WARRANTY (CUSTOMER-pay work has no bearer).
    private const string Where = """
                                 WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
                                   AND COALESCE(j.workflow_state, '') <> 'CANCELLED'
                                   AND (j.extra->'garageComeback'->>'covered') IN ('WARRANTY', 'CUSTOMER')
                                   AND j.doc_date BETWEEN @From AND @To
                                   AND (@Covered::text IS NULL OR j.extra->'garageComeback'->>'covered' = @Covered)
                                   AND (@Bearer::text IS NULL OR (j.extra->'garageComeback'->>'covered' = 'WARRANTY' AND COALESCE(j.extra->'garageComeback'->>'bearer', 'GARAGE') = @Bearer))
                                   AND (@AllBranches OR j.branch_id = ANY(@Allowed))
                                 """;

    /// <summary>The matching call-backs by date newest first, values unresolved — the card money is a second
    /// pass over the rows' centres. A needle naming the originating JC's number (or reason) also counts. Row-limited.</summary>
    public static async Task<IReadOnlyList<ComebackJob>> LoadAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction? tx, Guid companyId, DateOnly from, DateOnly to,
        string? covered, string? qUpper, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, int max, CancellationToken ct,
        string? bearer = null)
    {
        // The CentreId subquery orders by is_deleted, so a live centre (false) wins over a deleted
        // one; ties go to the lowest code. OriginalInvoiceNo takes the newest submitted SI raised
        // against the original job. It is matched by comparing garage_job_id as text with the JSON
        // id. QUpper is used as a LIKE pattern against upper-cased columns, so the caller passes
        // it upper-cased and with its own wildcards; a null QUpper disables the search. Limit is
        // max + 1, so a result longer than max tells the caller the list was cut.
        var rows = await Dapper.SqlMapper.QueryAsync<Row>(conn, new Dapper.CommandDefinition(
            """
            SELECT j.id AS JobId, j.doc_no AS DocNo, j.doc_date AS Date, j.workflow_state AS StateCode,
                   (SELECT c.id FROM job_center c WHERE c.garage_job_id = j.id AND c.company_id = j.company_id
                    ORDER BY c.is_deleted, c.code LIMIT 1) AS CentreId,
                   j.garage_vehicle_id AS AssetId, v.plate_display AS Plate, v.make AS Make, v.model AS Model, v.model_year::int AS Year,
                   j.party_id AS PartyId, p.name AS PartyName,
                   j.extra->'garageComeback'->>'originalJobId' AS OriginalJobId, j.extra->'garageComeback'->>'originalJobNo' AS OriginalJobNo,
                   NULLIF(btrim(j.extra->'garageComeback'->>'reason'), '') AS Reason, j.extra->'garageComeback'->>'covered' AS Covered,
                   CASE WHEN j.extra->'garageComeback'->>'covered' = 'WARRANTY' THEN COALESCE(j.extra->'garageComeback'->>'bearer', 'GARAGE') END AS Bearer,
                   NULLIF(btrim(j.extra->'garageComeback'->>'bearerName'), '') AS BearerName,
                   (SELECT inv.doc_no FROM doc inv
                    WHERE inv.company_id = j.company_id AND inv.doc_type = 'SI' AND inv.status IN ('SUBMITTED', 'AMENDED') AND NOT inv.is_deleted
                      AND inv.garage_job_id::text = j.extra->'garageComeback'->>'originalJobId'
                    ORDER BY inv.doc_date DESC, inv.doc_no DESC LIMIT 1) AS OriginalInvoiceNo
            FROM doc j
            LEFT JOIN party p ON p.id = j.party_id
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id AND v.company_id = j.company_id
            """ + "\n" + Where + """

              AND (@QUpper::text IS NULL OR upper(j.doc_no) LIKE @QUpper OR upper(COALESCE(j.extra->'garageComeback'->>'originalJobNo', '')) LIKE @QUpper
                   OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper OR upper(COALESCE(p.name, '')) LIKE @QUpper
                   OR upper(COALESCE(j.extra->'garageComeback'->>'reason', '')) LIKE @QUpper
                   OR upper(COALESCE(j.extra->'garageComeback'->>'bearerName', '')) LIKE @QUpper)
            ORDER BY j.doc_date DESC, j.doc_no DESC
            LIMIT @Limit
            """,
            new { CompanyId = companyId, From = from, To = to, Covered = covered, Bearer = bearer, QUpper = qUpper, AllBranches = allBranches, Allowed = allowedBranchIds.ToArray(), Limit = max + 1 },
            tx, cancellationToken: ct));
        // Each row maps to one ComebackJob in the query's order, newest date first.
        return rows.Select(r =>
        {
            var jobId = r.JobId;
            var docNo = GarageJobList.JobNoOf(r.DocNo);
            // doc_date arrives as a DateTime and only its date part is kept.
            var date = DateOnly.FromDateTime(r.Date);
            var state = r.StateCode;
            var centreId = r.CentreId;
            var assetId = r.AssetId;
            var plate = r.Plate;
            // Make, model and year can all be null, since the vehicle is a LEFT JOIN and a card
            // may have no vehicle.
            var vehicle = GarageReportMath.VehicleText(r.Make, r.Model, r.Year);
            var partyId = r.PartyId;
            var partyName = r.PartyName;
            // An originalJobId that is null, empty or not a GUID becomes a null Guid rather than
            // throwing.
            var orig = Guid.TryParse(r.OriginalJobId, out var o) ? o : (Guid?)null;
            // Bearer is non-null only for WARRANTY rows, because the SQL CASE yields null for
            // CUSTOMER; a WARRANTY row without a bearer reads as GARAGE.
            return new ComebackJob(jobId, docNo, date, state, centreId, assetId, plate, vehicle, partyId, partyName, orig, r.OriginalJobNo, r.Reason, r.Covered, r.Bearer, r.BearerName, r.OriginalInvoiceNo);
        }).ToList();
    }

    /// <summary>The count of call-backs in the period and branches, before the row limit.</summary>
    public static Task<int> CountAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction? tx, Guid companyId, DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct) =>
        Dapper.SqlMapper.ExecuteScalarAsync<int>(conn, new Dapper.CommandDefinition(
            "SELECT count(*)::int FROM doc j " + Where,
            new { CompanyId = companyId, From = from, To = to, Covered = (string?)null, Bearer = (string?)null, AllBranches = allBranches, Allowed = allowedBranchIds.ToArray() },
            tx, cancellationToken: ct));

    /// <summary>Shape the call-backs from ONE <see cref="GarageJobPnl.Compose"/> per call-back's centre, matched to
    /// its job and monetised once with the labour for its card.</summary>
    public static ComebackReport Compose(IReadOnlyList<ComebackJob> jobs, IEnumerable<JobCentreSum> sums, IReadOnlyDictionary<Guid, JobLabourResult> labour)
    {
        // Groups the sums by centre so each job finds its own in one lookup. Sums for centres that
        // belong to no loaded job are never read.
        var byCentre = sums.GroupBy(s => s.CentreId).ToDictionary(g => g.Key, g => g.ToList());
        var lines = jobs.Select(job =>
        {
            // A job with no centre, or with a centre that has no sums, is composed from an empty
            // list instead of being skipped. That keeps one line per job.
            var centreSums = job.CentreId is { } c ? byCentre.GetValueOrDefault(c) ?? [] : [];
            var pnl = GarageJobPnl.Compose(centreSums);
            // A job missing from the labour map falls back to JobLabourCost.None.
            var l = labour.GetValueOrDefault(job.JobId) ?? JobLabourCost.None;
            // Labour is added to pnl.TotalCost, not to PartsCost, so the total also carries any
            // non-parts cost the P&L holds. For example, parts 100, P&L total 120 and labour 50
            // give a total of 170.
            return new ComebackLine(job, pnl.PartsCost, l.Cost, pnl.TotalCost + l.Cost, l.Basis);
        }).ToList();
        // Report totals are plain sums over the lines. The report's basis is JobLabourCost.Worst
        // across every line's basis.
        return new ComebackReport(lines, lines.Sum(l => l.PartsCost), lines.Sum(l => l.LabourCost), lines.Sum(l => l.TotalCost), JobLabourCost.Worst(lines.Select(l => l.Basis)));
    }

    /// <summary>
    /// Dapper mapping target for LoadAsync; its property names must match the SQL column aliases
    /// exactly.
    /// </summary>
    private sealed class Row
    {
        public Guid JobId { get; set; }
        public string DocNo { get; set; } = "";
        public DateTime Date { get; set; }
        public string StateCode { get; set; } = "";
        public Guid? CentreId { get; set; }
        public Guid? AssetId { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        /// <summary>
        /// model_year is cast to int in SQL to fit this nullable int.
        /// </summary>
        public int? Year { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        /// <summary>
        /// Read as text because the -&gt;&gt; operator yields text; it is parsed into a Guid in
        /// LoadAsync's mapping.
        /// </summary>
        public string OriginalJobId { get; set; } = "";
        public string? OriginalJobNo { get; set; }
        public string? Reason { get; set; }
        /// <summary>
        /// Every loaded row holds WARRANTY or CUSTOMER here, because the shared WHERE clause drops
        /// all other values.
        /// </summary>
        public string Covered { get; set; } = "";
        public string? Bearer { get; set; }
        public string? BearerName { get; set; }
        /// <summary>
        /// Null when the original job has no submitted or amended, undeleted SI.
        /// </summary>
        public string? OriginalInvoiceNo { get; set; }
    }
}
