/*
 * Serves four job reports: profit and loss per job, the documents of one job, parts per job and
 * item, and sub-work or other costs booked to jobs. Each public handler wraps its arguments in a
 * query record and calls its Core method, which checks the garage gate, validates parameters, then
 * opens a report context through GarageReportsApi.OpenAsync. All database reads happen on that
 * context's connection and transaction, which is committed before rows are shaped in memory. The
 * P&L and parts reports share JobsSql, through JobsAsync, to choose their jobs, and Common to read
 * dates, basis, payer and as-of.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Reports C — what a job earned and cost: the job P&amp;L (class C: prices and cost), one job's documents (M), the parts
/// per job and item (P, money masked) and the sub-work / other costs booked to jobs (C). The figures are
/// <see cref="GarageJobPnl"/>'s, <see cref="JobDocumentsReader"/>'s and <see cref="GarageLabourCostReader"/>'s; these
/// handlers read the query, open the report snapshot and shape the rows (written from GarageReportsApi's routes
/// and the query records JobPnlQuery, JobDocumentsQuery, JobPartsQuery, JobSubworkQuery).
/// </summary>
public static class GarageProfitReports
{
    /// <summary>
    /// This is the default row cap; a report's options can override it with their own MaxRows.
    /// </summary>
    private const int MaxRows = 5000;
    private const string BasisInvoiced = "INVOICED";
    private const string BasisOpened = "OPENED";

    /// <summary>The jobs a P&amp;L or parts list covers: by the date of their first live invoice (INVOICED, the default)
    /// or by the job card's own date (OPENED), within the user's branches, payer and party, searched by job, plate
    /// or customer.</summary>
    private const string JobsSql = """
        SELECT j.id AS JobId, j.doc_no AS DocNo, p.name AS PartyName, v.plate_display AS Plate, v.make AS Make,
               v.model AS Model, v.model_year AS Year, cc.id AS CentreId, cc.code AS CentreCode,
               inv.first_on AS InvoicedOn, COALESCE(inv.count, 0) AS Invoices
        FROM doc j
        LEFT JOIN party p ON p.id = j.party_id
        LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
        LEFT JOIN LATERAL (SELECT c.id, c.code FROM job_center c WHERE c.garage_job_id = j.id
                           ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true
        LEFT JOIN LATERAL (SELECT min(s.doc_date) AS first_on, count(*)::int AS count FROM doc s
                           WHERE s.garage_job_id = j.id AND s.doc_type = 'SI' AND s.status IN ('SUBMITTED', 'AMENDED')
                             AND NOT s.is_deleted) inv ON true
        WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
          AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
          AND (@JobId::uuid IS NULL OR j.id = @JobId::uuid)
          AND (@PartyId::uuid IS NULL OR j.party_id = @PartyId::uuid)
          AND (@Payer = 'ALL'
               OR (@Payer = 'INSURANCE' AND j.id = ANY(@InsuranceJobs))
               OR (@Payer = 'CASH' AND NOT j.id = ANY(@InsuranceJobs)))
          AND CASE WHEN @Basis = 'OPENED' THEN j.doc_date BETWEEN @From::date AND @To::date
                   ELSE inv.first_on BETWEEN @From::date AND @To::date END
          AND (@Term::text IS NULL OR upper(j.doc_no) LIKE upper(@Term) ESCAPE '\'
               OR upper(COALESCE(v.plate_display, '')) LIKE upper(@Term) ESCAPE '\'
               OR lower(COALESCE(p.name, '')) LIKE @Term ESCAPE '\')
        ORDER BY COALESCE(inv.first_on, j.doc_date), j.doc_no
        LIMIT @Max
        """;

    /// <summary>
    /// Dapper maps each JobsSql row onto this by column alias. InvoicedOn is the date of the first
    /// submitted or amended Sales Invoice and is null when there is none, which only the OPENED
    /// basis lets through.
    /// </summary>
    private sealed class JobRow
    {
        public Guid JobId { get; set; }
        public string DocNo { get; set; } = "";
        public string? PartyName { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        /// <summary>
        /// The single cost centre picked in the lateral join, preferring non-deleted centres and
        /// then the lowest code; when it is null the P&amp;L uses an empty composition.
        /// </summary>
        public Guid? CentreId { get; set; }
        public string? CentreCode { get; set; }
        public DateTime? InvoicedOn { get; set; }
        public int Invoices { get; set; }
    }

    /// <summary>A job given as its id or its number (the base number of an amended card matches too).</summary>
    private static async Task<(Guid? JobId, IResult? Problem)> JobAsync(GarageReportsApi.ReportContext ctx, string? job,
        CancellationToken ct)
    {
        // A blank job means no job filter, so callers get neither an id nor an error.
        if (string.IsNullOrWhiteSpace(job)) return (null, null);
        // A well-formed id is returned as is, with no lookup.
        if (Guid.TryParse(job.Trim(), out var id)) return (id, null);
        // A number matches either exactly or after its amendment suffix is stripped, so "JC-0007"
        // finds "JC-0007/A2"; when several cards match, the one with the latest doc_date wins.
        var found = await ctx.Conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM doc WHERE company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted
              AND (upper(doc_no) = upper(@No) OR upper(regexp_replace(doc_no, '/A[0-9]+$', '')) = upper(@No))
            ORDER BY doc_date DESC LIMIT 1
            """, new { ctx.CompanyId, No = job.Trim() }, ctx.Tx, cancellationToken: ct));
        return found is null
            ? (null, GarageErrors.Validation("JOB_INVALID", $"There is no job card {job.Trim()}."))
            : (found, null);
    }

    /// <summary>
    /// The caller receives up to max + 1 rows, one more than it will show, so that a list longer
    /// than max can be detected and marked truncated.
    /// </summary>
    private static async Task<List<JobRow>> JobsAsync(GarageReportsApi.ReportContext ctx, DateOnly from, DateOnly to, string basis,
        Guid? jobId, Guid? partyId, string payer, string? q, int max, CancellationToken ct)
    {
        // The payer filter in JobsSql checks job ids against this list, so it is loaded before the
        // main query.
        var insuranceJobs = await GarageSalesReports.InsuranceJobIdsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.InsuranceInstalled, ct);
        return (await ctx.Conn.QueryAsync<JobRow>(new CommandDefinition(JobsSql, new
        {
            ctx.CompanyId, ctx.AllBranches, ctx.AllowedBranchIds, JobId = jobId, PartyId = partyId, Payer = payer,
            InsuranceJobs = insuranceJobs, Basis = basis, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue),
            Term = q is null ? null : "%" + GarageAccess.LikeTerm(q) + "%", Max = max + 1,
        }, ctx.Tx, cancellationToken: ct))).AsList();
    }

    /// <summary>The shared date-range, basis and payer reading of the job lists.</summary>
    private static (DateOnly? From, DateOnly? To, string Basis, string Payer, ReportAsOf AsOf, IResult? Problem) Common(
        string? from, string? to, string? basis, string? payer, string? asOf)
    {
        // Checks run in a fixed order (from, to, range, basis, payer, as-of), and the first
        // failure is returned with empty values. An omitted date comes back as null, and callers
        // fill it in from the scope.
        var (fromDay, fromErr) = GarageReportParams.Date(from ?? "", "from");
        if (fromErr is not null) return (null, null, "", "", default, fromErr);
        var (toDay, toErr) = GarageReportParams.Date(to ?? "", "to");
        if (toErr is not null) return (null, null, "", "", default, toErr);
        // The range is checked only when both ends are given.
        if (fromDay is { } f && toDay is { } t && GarageReportParams.Range(f, t) is { } rangeErr)
            return (null, null, "", "", default, rangeErr);
        // A blank basis means INVOICED, and any other value is upper-cased, so "opened" is
        // accepted.
        var b = string.IsNullOrWhiteSpace(basis) ? BasisInvoiced : basis.Trim().ToUpperInvariant();
        if (b is not (BasisInvoiced or BasisOpened))
            return (null, null, "", "", default, GarageErrors.Validation("BASIS_INVALID", "basis must be INVOICED or OPENED."));
        var (p, payerErr) = GarageReportParams.Payer(payer ?? "");
        if (payerErr is not null) return (null, null, "", "", default, payerErr);
        var (a, asOfErr) = GarageReportParams.AsOf(asOf ?? "");
        return asOfErr is not null ? (null, null, "", "", default, asOfErr) : (fromDay, toDay, b, p, a, null);
    }

    // ── Job P&L ───────────────────────────────────────────────────

    public static Task<IResult> JobPnlAsync(string? from, string? to, string? basis, string? view, string? payer, string? branch,
        string? party, string? q, string? lowOnly, string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
        => JobPnlCoreAsync(new JobPnlQuery(from, to, basis, view, payer, branch, party, q, lowOnly, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Reads the jobs, their ledger P&amp;L, their labour cost and their insurers inside one report
    /// snapshot, then builds one row per job plus a TOTAL row.
    /// </summary>
    internal static async Task<IResult> JobPnlCoreAsync(JobPnlQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var (fromDay, toDay, basis, payer, asOf, problem) = Common(query.From, query.To, query.Basis, query.Payer, query.AsOf);
        if (problem is not null) return problem;
        var (_, viewErr) = GarageReportParams.View(query.View ?? "");
        if (viewErr is not null) return viewErr;
        Guid? partyId = null;
        if (!string.IsNullOrWhiteSpace(query.Party))
        {
            // A party that is not a valid id is rejected; a party name is not looked up.
            if (!Guid.TryParse(query.Party.Trim(), out var pid)) return GarageErrors.Validation("PARTY_INVALID", "party must be a party id.");
            partyId = pid;
        }

        // The report opens under class "C" because it shows both prices and cost.
        var (ctx, fail) = await GarageReportsApi.OpenAsync("C", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;
        var max = options?.MaxRows ?? MaxRows;
        var jobs = await JobsAsync(ctx, fromDay ?? ctx.Scope.FirstOfMonth, toDay ?? ctx.Scope.Today, basis, null, partyId, payer,
            GarageReportParams.Q(query.Q ?? ""), max, ct);
        // JobsAsync returned up to max + 1 rows, so a count above max means more jobs exist than
        // are shown; the extra row is dropped.
        var truncated = jobs.Count > max;
        if (truncated) jobs = jobs.Take(max).ToList();

        // Only jobs with a cost centre have ledger figures to load.
        var pnl = await GarageJobPnl.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            jobs.Where(j => j.CentreId is not null).Select(j => j.CentreId!.Value).ToArray(), ct);
        var labour = await GarageLabourCostReader.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, jobs.Select(j => j.JobId).ToArray(),
            ctx.Scope.AsOf, ct, ctx.Scope.ClockInstalled);
        var insurers = await GarageSalesReports.InsurersAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.InsuranceInstalled,
            jobs.Select(j => j.JobId).ToArray(), ct);
        // Every read is finished here; what follows works on the loaded data only.
        await ctx.Tx.CommitAsync(ct);

        // A job without a centre, or whose centre has no entries, gets this empty composition, so
        // its revenue and ledger costs are zero and only labour counts.
        var empty = GarageJobPnl.Compose([]);
        // The low-only filter runs after the margins are computed, so the TOTAL row sums only the
        // jobs that are listed.
        var margins = jobs.Select(j =>
        {
            var books = j.CentreId is { } c ? pnl.GetValueOrDefault(c) ?? empty : empty;
            var lab = labour.GetValueOrDefault(j.JobId) ?? JobLabourCost.None;
            return (Job: j, Margin: GarageJobPnl.WithLabour(books, lab.Cost, lab.Basis));
        }).Where(x => !GarageReportParams.Flag(query.LowOnly ?? "") || x.Margin.IsLowMargin).ToList();

        // The insurer column is blank unless the context allows insurance to be seen, and each job
        // row counts as 1.
        var rows = margins.Select(x => new JobPnlRowDto(x.Job.JobId, "JC", x.Job.DocNo, x.Job.CentreCode ?? "", x.Job.PartyName,
            x.Job.Plate ?? "", GarageReportMath.VehicleText(x.Job.Make, x.Job.Model, x.Job.Year) ?? "",
            ctx.CanSeeInsurance ? insurers.GetValueOrDefault(x.Job.JobId) ?? "" : "", 1,
            x.Job.InvoicedOn is { } on ? GarageReportScope.Day(DateOnly.FromDateTime(on)) : "",
            x.Margin.Revenue, x.Margin.PartsCost, x.Margin.OtherCost, x.Margin.TotalCost, x.Margin.Profit, x.Margin.MarginPct,
            x.Margin.IsLowMargin, x.Margin.LabourCost, x.Margin.Basis)).ToList();
        var revenue = margins.Sum(x => x.Margin.Revenue);
        var profit = margins.Sum(x => x.Margin.Profit);
        // The total margin comes from the summed figures, not from an average of row margins:
        // profit 250 on revenue 1000 gives 25.00. Zero revenue gives null.
        decimal? pct = revenue == 0 ? null : Math.Round(profit / revenue * 100m, 2, MidpointRounding.AwayFromZero);
        // A null total margin is never flagged as low, because the pattern `< LowMarginPct` does
        // not match null.
        var total = new JobPnlRowDto(null, "TOTAL", "", "", null, "", "", "", margins.Count, "",
            revenue, margins.Sum(x => x.Margin.PartsCost), margins.Sum(x => x.Margin.OtherCost), margins.Sum(x => x.Margin.TotalCost),
            profit, pct, pct is < GarageJobPnl.LowMarginPct, margins.Sum(x => x.Margin.LabourCost), null);
        var notes = ctx.Notes(0, payerReport: true);
        return Results.Ok(ctx.Envelope(rows, truncated, notes, total));
    }

    // ── One job's documents ───────────────────────────────────────

    public static Task<IResult> JobDocumentsAsync(string? job, string? asOf, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
        => JobDocumentsCoreAsync(new JobDocumentsQuery(job, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Lists every document of one job under class "M", with each document's total masked for
    /// callers who cannot see prices.
    /// </summary>
    internal static async Task<IResult> JobDocumentsCoreAsync(JobDocumentsQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // The job is required here, so the later jobId!.Value always holds a value: JobAsync
        // returns either an id or an error for a non-blank job.
        if (string.IsNullOrWhiteSpace(query.Job)) return GarageErrors.Validation("JOB_REQUIRED", "Pick the job card.");
        var (asOf, asOfErr) = GarageReportParams.AsOf(query.AsOf ?? "");
        if (asOfErr is not null) return asOfErr;

        // No branch is passed to OpenAsync, but the reader still limits the documents to the
        // caller's branches.
        var (ctx, fail) = await GarageReportsApi.OpenAsync("M", null, null, asOf, db, scope, options, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;
        var (jobId, jobErr) = await JobAsync(ctx, query.Job, ct);
        if (jobErr is not null) return jobErr;
        var docs = await JobDocumentsReader.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, jobId!.Value, ctx.AllBranches,
            ctx.AllowedBranchIds, ct);
        await ctx.Tx.CommitAsync(ct);

        var canSee = ctx.CanSeePrices;
        var rows = docs.Documents.Select(d => new JobDocumentRowDto(d.DocId, d.DocType, d.DocNo, d.Date, d.Kind, d.PartyName,
            d.Status, d.IsDraft ? "Draft" : null, GarageReportsApi.Mask(d.Total, canSee))).ToList();
        return Results.Ok(ctx.Envelope(rows, false, ctx.Notes()));
    }

    // ── Parts per job ─────────────────────────────────────────────

    public static Task<IResult> JobPartsAsync(string? from, string? to, string? basis, string? job, string? payer, string? branch,
        string? q, string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => JobPartsCoreAsync(new JobPartsQuery(from, to, basis, job, payer, branch, q, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Lists the approved, invoiced and issued quantities per job and item under class "P"; revenue
    /// needs price rights, and cost needs both price and cost rights.
    /// </summary>
    internal static async Task<IResult> JobPartsCoreAsync(JobPartsQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var (fromDay, toDay, basis, payer, asOf, problem) = Common(query.From, query.To, query.Basis, query.Payer, query.AsOf);
        if (problem is not null) return problem;

        var (ctx, fail) = await GarageReportsApi.OpenAsync("P", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;
        var (jobId, jobErr) = await JobAsync(ctx, query.Job, ct);
        if (jobErr is not null) return jobErr;
        // A named job is passed with the widest dates and the OPENED basis, so the date filter
        // always holds and a job with no invoice still appears.
        var max = options?.MaxRows ?? MaxRows;
        // One named job is listed whatever its dates.
        var jobs = await JobsAsync(ctx, jobId is null ? fromDay ?? ctx.Scope.FirstOfMonth : DateOnly.MinValue,
            jobId is null ? toDay ?? ctx.Scope.Today : DateOnly.MaxValue, jobId is null ? basis : BasisOpened, jobId, null, payer,
            GarageReportParams.Q(query.Q ?? ""), max, ct);
        var ids = jobs.Select(j => j.JobId).ToArray();
        var states = await ServiceApprovalReader.LoadManyAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ids, ct);
        var parts = await GarageJobPnl.PartsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ids, states, ctx.Scope.Currency, ct);
        // Item codes, names and units are read in one query for every distinct item in the parts.
        var itemIds = parts.Select(p => p.ItemId).Distinct().ToArray();
        var items = (await ctx.Conn.QueryAsync<(Guid Id, string Code, string Name, string? Uom)>(new CommandDefinition(
            """
            SELECT i.id, i.code, i.name, u.code FROM item i LEFT JOIN uom u ON u.id = i.base_uom
            WHERE i.company_id = @CompanyId AND i.id = ANY(@Ids)
            """, new { ctx.CompanyId, Ids = itemIds }, ctx.Tx, cancellationToken: ct))).ToDictionary(i => i.Id);
        await ctx.Tx.CommitAsync(ct);

        var jobById = jobs.ToDictionary(j => j.JobId);
        var canMoney = ctx.CanSeePrices;
        var canCost = ctx.CanSeePrices && ctx.CanSeeCost;
        // Rows are ordered by job number and then item code, both ordinally; an item that was not
        // found gives a default tuple, hence the `?? ""`.
        var all = parts.Where(p => jobById.ContainsKey(p.JobId))
            .OrderBy(p => jobById[p.JobId].DocNo, StringComparer.Ordinal)
            .ThenBy(p => items.GetValueOrDefault(p.ItemId).Code, StringComparer.Ordinal)
            .Select(p =>
            {
                var it = items.GetValueOrDefault(p.ItemId);
                var j = jobById[p.JobId];
                return new JobPartRowDto(p.JobId, "JC", j.DocNo, j.Plate, it.Code ?? "", it.Name ?? "", it.Uom,
                    p.QtyApproved, p.QtyInvoiced, p.QtyIssued, GarageReportsApi.Mask(p.Revenue, canMoney),
                    GarageReportsApi.Mask(p.Cost, canCost));
            }).ToList();
        // The list counts as truncated when either the jobs or the part rows went past max; only
        // the first max part rows are sent.
        var truncated = jobs.Count > max || all.Count > max;
        // AmountsHidden tells the client that the money columns are masked for this caller.
        return Results.Ok(ctx.Envelope(all.Take(max).ToList(), truncated, ctx.Notes(0, payerReport: true)) with
        {
            AmountsHidden = !canMoney,
        });
    }

    // ── Sub-work and other costs per job ──────────────────────────

    public static Task<IResult> JobSubworkAsync(string? from, string? to, string? job, string? supplier, string? branch,
        string? q, string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => JobSubworkCoreAsync(new JobSubworkQuery(from, to, job, supplier, branch, q, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Lists cost lines booked to jobs under class "C". Basis and payer are passed as null, so
    /// Common applies its defaults to them and they do not affect this report.
    /// </summary>
    internal static async Task<IResult> JobSubworkCoreAsync(JobSubworkQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var (fromDay, toDay, _, _, asOf, problem) = Common(query.From, query.To, null, null, query.AsOf);
        if (problem is not null) return problem;

        var (ctx, fail) = await GarageReportsApi.OpenAsync("C", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;
        var (jobId, jobErr) = await JobAsync(ctx, query.Job, ct);
        if (jobErr is not null) return jobErr;
        // A named job lists all its costs; otherwise the month to date unless a range is given.
        var lines = await GarageJobPnl.SubworkAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            jobId is null ? fromDay ?? ctx.Scope.FirstOfMonth : fromDay, jobId is null ? toDay ?? ctx.Scope.Today : toDay,
            jobId, query.Supplier ?? "", GarageReportParams.Q(query.Q ?? ""), ctx.AllBranches, ctx.AllowedBranchIds, ct);
        await ctx.Tx.CommitAsync(ct);

        // The row cap is applied here in memory, after all lines have been loaded.
        var max = options?.MaxRows ?? MaxRows;
        var rows = lines.Take(max).Select(l => new JobSubworkRowDto(l.DocId, l.DocType, l.DocNo, GarageReportScope.Day(l.Date),
            l.JobNo, l.Plate, l.Supplier, l.Description, l.AccountCode, l.Amount)).ToList();
        // The TOTAL row sums every loaded line, including any beyond the cap, so on a truncated
        // list it can be larger than the sum of the rows shown.
        var total = new JobSubworkRowDto(Guid.Empty, "TOTAL", "", "", null, null, null, null, null, lines.Sum(l => l.Amount));
        return Results.Ok(ctx.Envelope(rows, lines.Count > max, ctx.Notes(), total));
    }
}
