using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Checks that a job works the way it should: the state matches the paper, the invoice matches the billing state,
/// a delivered job's cash and gate pass agree. A warning means a person should look at it; an error means the
/// accounting is likely wrong. Nothing here changes anything - it only reports.
/// </summary>
public static class JobConsistency
{
    public const string Error = "ERROR";
    public const string Warn = "WARN";
    public const string Info = "INFO";

    /// <summary>
    /// An empty argument array is stored as null, so a finding never carries an empty list.
    /// </summary>
    private static void Add(List<JobConsistencyFinding> list, string code, string severity, string message, string? docNo = null, string[]? args = null)
        => list.Add(new JobConsistencyFinding(code, severity, message, docNo, args is null or { Length: 0 } ? null : args));

    /// <summary>
    /// The same figure as a person is shown: rounded to cents. Two numbers from the same calculation must look identical,
    /// and Postgres can return a cent like this:  17.4500000000000000
    /// </summary>
    public static string Amount(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>Tolerance per billable line: Postgres rounds each line, .NET rounds the sum, so the two totals can drift a little per line.</summary>
    public const decimal RoundingPerLine = 0.05m;

    /// <summary>
    /// The problems a job has, given its current state. Pure: no database, so it can be tested and reused.
    /// </summary>
    public static IReadOnlyList<JobConsistencyFinding> Check(JobConsistencyFacts f)
    {
        var list = new List<JobConsistencyFinding>();
        // The workflow state can be null, and then none of the state comparisons below match.
        var state = f.State;
        // The job was cancelled. Its workflow state does not have to say so (deleting an empty one can leave it sitting
        // at orders, arrival or work order), so a live document is the problem regardless of the state.
        if (f.DocStatus == "CANCELLED" || state == "CANCELLED")
        {
            // Only the live-document check is skipped into here. The checks after the if/else
            // (unknown cost, overpaid, advances, ledger, materials) still run for a cancelled job.
            foreach (var doc in f.LiveDocsOnCancelledJob) Add(list, "CANCELLED_WITH_LIVE_DOC", Error,
                $"The job is cancelled but {doc} is still live. Cancel or reverse it.", doc);
            // A cancelled one has nothing else to check: its workflow state and its invoices are decided by that.
        }
        else
        {
            if (f.Warranty && f.LiveInvoices > 0)
                Add(list, "WARRANTY_BILLED", Error, "This is a warranty job (the garage pays) but it has an invoice. Change who pays, or cancel the invoice.");

            // Only with what JobWarrantyParts.GapsAsync proved - a warranty line that is still owed - and only once the
            // car was released or the work is done.
            if (f.Warranty && f.WarrantyPartsNotIssued is { Count: > 0 } unissued
                && (f.Released || state is "WORK_DONE" or "INVOICED" or "DELIVERED"))
                Add(list, "WARRANTY_PARTS_NOT_ISSUED", Error,
                    $"This warranty job's parts were never issued ({string.Join(", ", unissued.Take(3))}): their cost is not on the books and the stock is overstated.",
                    args: [string.Join(", ", unissued)]);

            // This reads only the workflow state and the live invoice count, so it fires even when
            // lines are still open.
            if (state == "INVOICED" && f.LiveInvoices == 0)
                Add(list, "INVOICED_WITHOUT_INVOICE", Error, "The job says Invoiced but it has no live invoice.");

            if (f.FullyInvoiced && state is "APPROVED" or "ON_HOLD" or "IN_PROGRESS" or "WORK_DONE")
                Add(list, "INVOICE_NOT_REFLECTED", Error, "Every line of the job is invoiced but the job is not Invoiced.");

            // An invoice can only exist once work was done. While the job still waits for approval, any live invoice
            // is a mistake: the work was never finished (or a head-only invoice from before was not drawn back).
            if (f.LiveInvoices > 0 && state is "INTAKE" or "AWAITING_APPROVAL")
                Add(list, "WORKFLOW_BEHIND_INVOICE", Warn, "The job has an invoice but its workflow still says it waits for approval: move it on.");

            // Money is collected when the car goes out. If it is delivered without the customer having paid everything and
            // without an explicit release override, someone let it go on credit with no reason on record.
            if (state == "DELIVERED" && f.CustomerOutstanding > 0)
            {
                // The finding is raised unless the job has a release and that release is an
                // override. Having a release alone is not enough.
                if (!f.Released || !f.ReleaseOverride)
                    Add(list, "DELIVERED_UNPAID_NO_OVERRIDE", Error,
                        $"Delivered with {Amount(f.CustomerOutstanding)} unpaid, no credit/override", args: [Amount(f.CustomerOutstanding)]);
            }

            if (state == "DELIVERED" && !f.Released)
                Add(list, "DELIVERED_WITHOUT_RELEASE", Warn, "The job is Delivered but the car has no release (gate pass).");

            // The car left but the paper never came: the work is still not invoiced.
            if (state == "DELIVERED" && f.LiveInvoices == 0 && f.UnbilledLines > 0)
                Add(list, "DELIVERED_NOT_INVOICED", Warn, "The car was delivered but its work is not invoiced yet.");

            // Once the work is done or invoiced, a release without delivery is an error. At
            // earlier stages it is only a warning.
            if (f.Released && state != "DELIVERED")
                Add(list, "RELEASED_NOT_DELIVERED", state is "WORK_DONE" or "INVOICED" ? Error : Warn,
                    "The car has a release (gate pass) but the job is not Delivered: finish and invoice it, or cancel it.");

            // buyer not known or several currencies: this comparison would be meaningless, skip it
            if (f.CompareInvoiced && f.LiveInvoices > 0)
            {
                // Lines added at billing time were never part of the approval, so their gross is
                // taken off before comparing. For example, 1,000.00 invoiced with 150.00 added at
                // billing compares 850.00 against the approved value.
                var invoiced = f.InvoicedValue - f.CounterValue;
                // The tolerance grows with the number of billable lines and is never below one
                // line. For example, 4 lines give 4 × 0.05 = 0.20, and 0 lines still give 0.05.
                var rounding = RoundingPerLine * Math.Max(f.BillableLines, 1);
                // Invoicing above the approved value is flagged at any stage. Invoicing below it
                // is flagged only once every line is invoiced, because a partial invoice is
                // expected to be lower.
                if (invoiced > f.ApprovedValue + rounding || (f.FullyInvoiced && invoiced < f.ApprovedValue - rounding))
                    Add(list, "INVOICED_NOT_APPROVED_VALUE", Warn, $"Invoiced {Amount(invoiced)} but approved {Amount(f.ApprovedValue)}",
                        args: [Amount(invoiced), Amount(f.ApprovedValue)]);
            }

            if (f.UnapprovedBilledLines > 0 && (f.LiveInvoices > 0 || state is "INVOICED" or "DELIVERED"))
                Add(list, "BILLED_LINE_NOT_APPROVED", Error,
                    f.UnapprovedBilledLines == 1
                        ? "1 invoiced line was never approved by the customer"
                        : $"{f.UnapprovedBilledLines} invoiced lines were never approved by the customer",
                    args: [f.UnapprovedBilledLines.ToString(CultureInfo.InvariantCulture)]);
        }

        if (f.UnknownCostItems is { Count: > 0 } unknown)
        {
            // The codes arrive distinct and sorted per job from the query, so the list is stable
            // between runs.
            var names = string.Join(", ", unknown);
            Add(list, "SOLD_WITH_UNKNOWN_COST", Warn, $"Sold with no known cost: {names}. Enter the item cost so the margin is right.", args: [names]);
        }

        // Paid more than invoiced: a deposit whose advance bill was never cancelled, or a payment that stayed on
        // after the invoice went down. The customer's money is still held on their account, so this is real.
        if (f.Overpaid > 0.05m)
            Add(list, "CUSTOMER_OVERPAID", Warn, "Customer paid more than invoiced", args: [Amount(f.Overpaid)]);

        // More applied than the advance received. The check now prevents it; these are the ones made before.
        foreach (var no in f.AdvancesOverApplied ?? [])
            Add(list, "ADVANCE_OVER_APPLIED", Error, $"{no} was applied for more than it received", no);

        // Money taken on account is left over once the invoice is settled: refund it, apply it to another invoice,
        // or keep it as credit. While the invoice is still owed, it should be applied to it.
        if (f.LiveInvoices > 0 && f.AdvanceLeft > 0)
        {
            var advanceNos = string.Join(", ", f.AdvanceNos);
            // While money is still owed this is an error. Once settled it is only a warning when
            // every line is invoiced. Otherwise an unused advance reports nothing.
            if (f.CustomerOutstanding > 0)
                Add(list, "ADVANCE_NOT_APPLIED", Error, $"An advance ({advanceNos}) is left unapplied while the job's invoice is still owed. Apply it to the invoice.", args: [advanceNos]);
            else if (f.FullyInvoiced)
                Add(list, "ADVANCE_LEFT_OVER", Warn, $"The invoice is settled and an advance ({advanceNos}) still has money left: refund it or keep it as credit.", args: [advanceNos]);
        }

        foreach (var no in f.MaterialsAfterRelease)
            Add(list, "MATERIALS_AFTER_DELIVERY", Error, $"{no} issued materials after the car was delivered.", no);

        foreach (var no in f.DocsWithoutLedger)
            Add(list, "DOC_WITHOUT_LEDGER", Error, $"{no} is posted but has no ledger entry.", no);

        // Money taken on account left as a sale: cash is right, the amount still owed on the job is right,
        // but the books show income for a car that was never fixed.
        foreach (var no in f.AdvancesNotLiability)
            Add(list, "ADVANCE_NOT_LIABILITY", Error, $"{no} is an advance but was not booked to customer advances.", no);

        // Materials whose ledger entries sit off the job's cost centre: the job reads no part price and a job-by-job
        // margin can never balance - a warning, not an error, because the money itself is still right.
        foreach (var no in f.MaterialsOffJobCost)
            Add(list, "MATERIALS_NOT_ON_JOB_COST", Warn, $"{no} issued materials that are not on the job's cost (job centre).", no);

        return list;
    }

    /// <summary>
    /// INFO findings are shown but never make a job count as a problem.
    /// </summary>
    public static bool IsProblem(JobConsistencyFinding finding) => finding.Severity is Error or Warn;

    /// <summary>
    /// Load the facts for one job inside an open transaction. Returns null when the job is not there.
    /// </summary>
    public static async Task<JobConsistencyFacts?> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var map = await LoadManyAsync(conn, tx, companyId, [jobId], ct);
        return map.GetValueOrDefault(jobId);
    }

    /// <summary>
    /// The same sweep, more than one job at a time, so a page of the job list does not fan out into dozens of statements.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, JobConsistencyFacts>> LoadManyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        var result = new Dictionary<Guid, JobConsistencyFacts>();
        // Duplicate ids are collapsed. An empty list returns an empty map without touching the
        // database.
        var all = jobIds.Distinct().ToArray();
        if (all.Length == 0)
            return result;

        // The interpolated parts are SQL fragments built by JobComeback and ServiceApprovalReader.
        // Job ids and the company go in only as Dapper parameters. In rel, DISTINCT ON with ORDER
        // BY released_at keeps the earliest release per job. When a job has no release, the
        // released_at subquery is NULL, so the "posted after release" test is never true and
        // MaterialsAfterRelease stays empty. A stock adjustment line with no direction counts as
        // OUT. A live ADJ counts as having no ledger only when it has neither a stock_ledger nor a
        // gl_entry row. center_id is the most recently updated job centre, and when there is none,
        // MaterialsOffCost is skipped.
        var sql = $"""
            WITH j AS (
              SELECT d.id, d.company_id, d.status, d.workflow_state, d.party_id, btrim(d.currency) AS currency,
                     (SELECT c.id FROM job_center c WHERE c.company_id = d.company_id AND c.garage_job_id = d.id AND NOT c.is_deleted
                      ORDER BY c.updated_at DESC LIMIT 1) AS center_id,
                     COALESCE({JobComeback.WarrantySql("d")}, false) AS warranty,
                     EXISTS (SELECT 1 FROM garage_insurance_claim xc WHERE xc.garage_job_id = d.id AND NOT xc.is_deleted) AS has_claim
              FROM doc d WHERE d.id = ANY(@JobIds) AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted),
            rel AS (
              SELECT DISTINCT ON (g.garage_job_id) g.garage_job_id AS job_id, g.released_at, g.is_override FROM garage_release g
              WHERE g.company_id = @CompanyId AND g.garage_job_id = ANY(@JobIds) AND g.kind = 'RELEASE' AND NOT g.is_deleted
              ORDER BY g.garage_job_id, g.released_at),
            live AS (
              SELECT x.garage_job_id AS job_id, x.id, x.doc_type, x.doc_no, x.posted_at FROM doc x
              WHERE x.company_id = @CompanyId AND x.garage_job_id = ANY(@JobIds) AND x.doc_type <> 'JC'
                AND x.status IN ('SUBMITTED', 'AMENDED') AND NOT x.is_deleted)
            SELECT j.id AS JobId, j.status AS Status, j.workflow_state AS WorkflowState, j.party_id AS PartyId, j.currency AS Currency,
                   j.warranty AS Warranty, j.has_claim AS HasClaim,
                   (SELECT count(*)::int {ServiceApprovalReader.BillingDocsOf("j.id")}) AS LiveInvoices,
                   EXISTS (SELECT 1 FROM rel WHERE rel.job_id = j.id) AS Released,
                   COALESCE((SELECT rel.is_override FROM rel WHERE rel.job_id = j.id), false) AS ReleaseOverride,
                   (SELECT rel.released_at FROM rel WHERE rel.job_id = j.id) AS ReleasedAt,
                   ARRAY(SELECT l.doc_no FROM live l WHERE l.job_id = j.id AND l.doc_type = 'ADJ'
                           AND l.posted_at > (SELECT rel.released_at FROM rel WHERE rel.job_id = j.id)
                           AND EXISTS (SELECT 1 FROM doc_line dl WHERE dl.doc_id = l.id AND NOT dl.is_deleted
                                         AND upper(COALESCE(dl.extra->>'direction', 'OUT')) = 'OUT')
                         ORDER BY l.doc_no) AS MaterialsAfterRelease,
                   ARRAY(SELECT l.doc_no FROM live l WHERE l.job_id = j.id ORDER BY l.doc_no) AS LiveDocs,
                   ARRAY(SELECT l.doc_no FROM live l WHERE l.job_id = j.id AND l.doc_type IN ('SI', 'ADR', 'PI', 'EXP')
                           AND NOT EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = l.id AND NOT g.is_deleted)
                         UNION ALL
                         SELECT l.doc_no FROM live l WHERE l.job_id = j.id AND l.doc_type = 'ADJ'
                           AND NOT EXISTS (SELECT 1 FROM stock_ledger sl WHERE sl.doc_id = l.id AND NOT sl.is_deleted)
                           AND NOT EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = l.id AND NOT g.is_deleted)) AS NoLedger,
                   ARRAY(SELECT l.doc_no FROM live l WHERE l.job_id = j.id AND l.doc_type = 'ADR'
                           AND EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = l.id AND NOT g.is_deleted)
                           AND NOT EXISTS (SELECT 1 FROM gl_entry g JOIN account a ON a.id = g.account_id
                                           WHERE g.doc_id = l.id AND NOT g.is_deleted AND a.account_type = 'CustomerAdvance'
                                             AND g.credit > 0)
                         ORDER BY l.doc_no) AS AdvanceNotLiability,
                   ARRAY(SELECT l.doc_no FROM live l WHERE l.job_id = j.id AND l.doc_type = 'ADJ' AND j.center_id IS NOT NULL
                           AND EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = l.id AND NOT g.is_deleted)
                           AND NOT EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = l.id AND NOT g.is_deleted
                                             AND g.job_center_id = j.center_id)
                         ORDER BY l.doc_no) AS MaterialsOffCost
            FROM j
            """;
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(sql, new { JobIds = all, CompanyId = companyId }, tx, cancellationToken: ct))).AsList();
        // When none of the ids matched, the follow-up queries are skipped.
        if (rows.Count == 0)
            return result;

        // Only jobs that exist, belong to the company, are JC and are not deleted come back. Other
        // requested ids are absent from the result, which is why LoadAsync returns null for them.
        var found = rows.Select(r => r.JobId).ToArray();
        var states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, found, ct);
        var money = await JobMoneyQueries.JobMoneyFactsManyAsync(conn, tx, companyId, found, ct);
        var advances = await JobAdvancePicker.LoadCandidatesManyAsync(conn, tx, companyId, found, ct);

        const string counterSql = """
            SELECT d.garage_job_id AS JobId, COALESCE(sum(l.line_total), 0) AS Gross
            FROM doc d JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            WHERE d.company_id = @CompanyId AND d.garage_job_id = ANY(@Found) AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND COALESCE((l.extra->>'addedAtBilling')::boolean, false)
            GROUP BY d.garage_job_id
            """;
        // Only live sales invoice lines marked addedAtBilling are summed. A job with none gets 0
        // from GetValueOrDefault.
        var counter = (await conn.QueryAsync<(Guid JobId, decimal Gross)>(new CommandDefinition(counterSql, new { CompanyId = companyId, Found = found }, tx, cancellationToken: ct)))
            .ToDictionary(x => x.JobId, x => x.Gross);

        // One query for every job on the list: a material that left stock with no known cost. A service line (no item)
        // never shows up here.
        const string pricedSql = """
            SELECT DISTINCT d.garage_job_id AS JobId, i.code AS Code
            FROM stock_ledger sl
            JOIN doc d ON d.id = sl.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
            JOIN item i ON i.id = sl.item_id
            WHERE d.company_id = @CompanyId AND d.garage_job_id = ANY(@Found) AND NOT sl.is_deleted AND NOT sl.is_reversal AND sl.qty_out > 0
              AND sl.cost_layer->>'source' = 'NONE'
            ORDER BY 1, 2
            """;
        var unknownCost = (await conn.QueryAsync<(Guid JobId, string Code)>(new CommandDefinition(pricedSql, new { CompanyId = companyId, Found = found }, tx, cancellationToken: ct)))
            .GroupBy(x => x.JobId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(x => x.Code).ToList());

        foreach (var r in rows)
        {
            // A job with no line states gets an empty list, so billable and unbilled are both 0.
            var lineStates = states.GetValueOrDefault(r.JobId) ?? [];
            var lines = lineStates.Select(JobLineStates.Map).ToList();
            var billable = lines.Where(l => l.Billable).ToList();
            // A warranty job never counts unbilled lines, so it can never raise
            // DELIVERED_NOT_INVOICED and counts as fully invoiced as soon as it has a live
            // invoice.
            var unbilled = r.Warranty ? 0 : billable.Count(l => l.OpenQty > 0);
            // A job with no money facts gets no invoices and 0 outstanding, so the money-based
            // checks stay quiet for it.
            var facts = money.GetValueOrDefault(r.JobId);
            var invoices = facts?.Invoices ?? [];
            var s = advances.GetValueOrDefault(r.JobId) ?? [];
            // Only advances with a positive remainder feed AdvanceLeft and AdvanceNos. An
            // overdrawn advance does not reduce the sum.
            var left = s.Where(a => JobMoneyQueries.AdvanceLeft(a) > 0).ToList();
            // an advance with more applied than ever received; the check keeps this from happening, here for the ones that predate it
            var overApplied = s.Where(a => JobMoneyQueries.AdvanceLeft(a) < -0.05m).Select(a => a.DocNo).ToList();

            // the comparison mixes currencies, which means nothing
            var oneCurrency = invoices.All(i => string.Equals(i.Currency?.Trim(), r.Currency?.Trim(), StringComparison.OrdinalIgnoreCase));
            // Only for warranty jobs: the parts still owed, as GapsAsync proved them.
            IReadOnlyList<string>? missing = null;
            if (r.Warranty)
            {
                // This is one query per warranty job inside the loop. Non-warranty jobs leave
                // missing null, and the warranty-parts check then stays quiet.
                var gaps = await JobWarrantyParts.GapsAsync(conn, tx, companyId, r.JobId, ct);
                missing = [.. gaps.Select(g => g.ItemName)];
            }
            // FullyInvoiced needs at least one live invoice and no billable line with an open
            // quantity. A job with no billable lines and one live invoice therefore counts as
            // fully invoiced.
            result[r.JobId] = new JobConsistencyFacts(
                r.Status, r.WorkflowState, r.LiveInvoices, r.LiveInvoices > 0 && unbilled == 0, unbilled, facts?.CustomerOutstanding ?? 0,
                r.Released, r.ReleaseOverride,
                left.Sum(JobMoneyQueries.AdvanceLeft), [.. left.Select(a => a.DocNo)],
                r.MaterialsAfterRelease, r.LiveDocs, r.NoLedger,
                r.AdvanceNotLiability, r.MaterialsOffCost,
                r.Warranty, ServiceApprovalReader.Totals(lineStates).Billable, billable.Count,
                invoices.Sum(i => i.GrandTotal),
                !r.HasClaim && oneCurrency && invoices.Count > 0,
                invoices.Sum(i => Math.Max(-i.Outstanding, 0)),
                overApplied,
                lines.Count(l => !l.Billable && l.ConsumedQty > 0),
                counter.GetValueOrDefault(r.JobId),
                missing,
                unknownCost.GetValueOrDefault(r.JobId));
        }

        return result;
    }

    /// <summary>
    /// The job ids that have a problem, among the most recently updated jobs.
    /// </summary>
    public static async Task<IReadOnlyList<Guid>> ProblemJobIdsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly since, bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct, int max = 300)
    {
        // Only the jobs people work on now: those dated since the given day, or still open. A closed job nobody can
        // still do anything to is not something the checker should talk to staff about.
        const string sql = """
            SELECT d.id FROM doc d
            LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
            LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted
            WHERE d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted AND d.status <> 'DRAFT'
              AND (@AllBranches OR d.branch_id = ANY(@Allowed))
              AND (d.doc_date >= @Since OR NOT (COALESCE(ws.is_terminal, false) OR d.status = 'CANCELLED'))
            ORDER BY d.updated_at DESC, d.id
            LIMIT @Max
            """;
        // When AllBranches is true, the allowed branch list is ignored.
        var ids = (await conn.QueryAsync<Guid>(new CommandDefinition(sql,
            new { CompanyId = companyId, Since = since, AllBranches = allBranches, Allowed = allowedBranchIds.ToArray(), Max = max }, tx, cancellationToken: ct))).AsList();
        var facts = await LoadManyAsync(conn, tx, companyId, ids, ct);
        // The order from the query is kept, most recently updated first. Ids whose facts failed to
        // load are dropped. The cap applies before checking, so fewer than max ids can come back.
        return ids.Where(id => facts.TryGetValue(id, out var f) && Check(f).Any(IsProblem)).ToList();
    }

    private sealed class Row
    {
        public Guid JobId { get; set; }
        public string Status { get; set; } = "";
        public string? WorkflowState { get; set; }
        public Guid? PartyId { get; set; }
        public string? Currency { get; set; }
        public bool Warranty { get; set; }
        public bool HasClaim { get; set; }
        public int LiveInvoices { get; set; }
        public bool Released { get; set; }
        public bool ReleaseOverride { get; set; }
        public DateTime? ReleasedAt { get; set; }
        public string[] MaterialsAfterRelease { get; set; } = [];
        public string[] LiveDocs { get; set; } = [];
        public string[] NoLedger { get; set; } = [];
        public string[] AdvanceNotLiability { get; set; } = [];
        public string[] MaterialsOffCost { get; set; } = [];
    }
}
