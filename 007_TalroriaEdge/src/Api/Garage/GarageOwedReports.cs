/*
 * Serves four garage owed-money reports as HTTP results: open invoices with a balance, finished
 * jobs not yet invoiced, vehicles released while money was owed, and walk-in quick invoices. Each
 * Core method runs in the same order: the access gate, parameter checks,
 * GarageReportsApi.OpenAsync for a context holding connection, transaction, company, branch scope
 * and price visibility, then reading, projecting rows with money masked, committing, and wrapping
 * the rows in the context's envelope. The context is disposed in a finally block on every path
 * after it opens. The public methods only pack raw query strings into query records and pass no
 * report options. The Pending and Quick reports drop rows outside the reporting currency and count
 * them into the notes.
 */
using System.Data.Common;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Notes &amp; Owed Money — the owed reports.
///
/// • Pending Invoices   — living money: live invoices with outstanding &gt; 0.
/// • Not Invoiced       — living work: finished jobs not yet invoiced.
/// • Released + Balance — a frozen moment: jobs that left with money owed then.
/// • Quick Invoices     — walk-in invoices raised outside a job.
/// </summary>
public static class GarageOwedReports
{
    /// <summary>
    /// Column list shared by both pending statements; it ends with a comma because each variant
    /// appends its own Kind and LpoNo columns.
    /// </summary>
    private const string PendingSelect = @"SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date AS DocDate, btrim(d.currency) AS Currency, d.grand_total AS GrandTotal,
       p.name AS PartyName, v.plate_display AS Plate, jc.doc_no AS JobDocNo, cc.code AS CentreCode,";

    private const string PendingJoins = @"FROM unnest(@Ids::uuid[]) AS x(id)
JOIN doc d ON d.id = x.id
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
LEFT JOIN LATERAL (SELECT COALESCE(d.garage_job_id,
                          (SELECT bl.source_doc_id FROM doc_source_link bl
                           JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted
                           WHERE bl.doc_id = d.id AND NOT bl.is_deleted ORDER BY bl.source_doc_id LIMIT 1)) AS job_id) jl ON true
LEFT JOIN doc jc ON jc.id = jl.job_id
LEFT JOIN LATERAL (SELECT c.code FROM job_center c WHERE c.garage_job_id = jl.job_id
                   ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true";

    /// <summary>
    /// Each filter is switched off by a null parameter, or by 'ALL' for kind. JOB keeps invoices
    /// with a resolved job and QUICK keeps those without one. The search compares doc number, job
    /// number and plate upper-cased and the party name lower-cased, with backslash as the LIKE
    /// escape.
    /// </summary>
    private const string PendingWhere = @"WHERE (@Kind = 'ALL' OR (@Kind = 'JOB' AND jl.job_id IS NOT NULL) OR (@Kind = 'QUICK' AND jl.job_id IS NULL))
  AND (@PartyId::uuid IS NULL OR d.party_id = @PartyId::uuid)
  AND (@PartyCode::text IS NULL OR p.code = @PartyCode)
  AND (@Q::text IS NULL
       OR upper(d.doc_no) LIKE @QUpper ESCAPE '\'
       OR upper(COALESCE(jc.doc_no, '')) LIKE @QUpper ESCAPE '\'
       OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper ESCAPE '\'
       OR lower(COALESCE(p.name, '')) LIKE @QLower ESCAPE '\')";

    /// <summary>
    /// Joins the SQL fragments so that each appended piece starts on a new line.
    /// </summary>
    private const string NL = "\n";

    /// <summary>
    /// Used when insurance is installed. It joins the job's non-deleted claim with the highest
    /// row_version. Kind is Excess for the claim's excess invoice, Insurer for the insurer invoice
    /// or one billed to the insurer party, and otherwise Job or Quick. The invoice's LPO wins and
    /// the claim's is the fallback. A quick invoice has no job, so it gets no claim row and counts
    /// as CASH.
    /// </summary>
    private const string PendingWithClaims = PendingSelect + NL + @"       CASE WHEN cl.excess_invoice_id = d.id THEN 'Excess'
            WHEN cl.id IS NOT NULL AND (cl.insurer_invoice_id = d.id OR d.party_id = cl.insurer_party_id) THEN 'Insurer'
            WHEN jl.job_id IS NOT NULL THEN 'Job' ELSE 'Quick' END AS Kind,
       COALESCE(NULLIF(btrim(d.lpo_no), ''), NULLIF(btrim(cl.lpo_no), '')) AS LpoNo" + NL + PendingJoins + NL + @"LEFT JOIN LATERAL (SELECT c.id, c.excess_invoice_id, c.insurer_invoice_id, c.insurer_party_id, c.lpo_no
                   FROM garage_insurance_claim c
                   WHERE c.garage_job_id = jl.job_id AND NOT c.is_deleted
                   ORDER BY c.row_version DESC LIMIT 1) cl ON true" + NL + PendingWhere + NL + @"  AND (@Payer = 'ALL' OR (@Payer = 'INSURANCE' AND cl.id IS NOT NULL) OR (@Payer = 'CASH' AND cl.id IS NULL))
ORDER BY d.doc_date, d.doc_no, d.id";

    private const string PendingWithoutClaims = PendingSelect + NL + @"       CASE WHEN jl.job_id IS NOT NULL THEN 'Job' ELSE 'Quick' END AS Kind,
       NULLIF(btrim(d.lpo_no), '') AS LpoNo" + NL + PendingJoins + NL + PendingWhere + NL + "ORDER BY d.doc_date, d.doc_no, d.id";

    /// <summary>
    /// Reads RELEASE-kind, non-deleted releases whose job card exists in the same company. The date
    /// range is half-open, from StartUtc inclusive to EndUtc exclusive. The branch is the release's
    /// own or else the job's. The phone prefers mobile over phone, and empty strings count as
    /// missing. OwedAtRelease is the stored amount, not a live figure.
    /// </summary>
    private const string ReleasedSql = @"SELECT r.id AS ReleaseId, r.garage_job_id AS JobId, jc.doc_no AS JobDocNo, cc.code AS CentreCode, r.gate_pass_no AS GatePassNo,
       r.released_at AS ReleasedAt, p.name AS PartyName, COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS PartyPhone,
       v.plate_display AS Plate, r.override_reason_code AS OverrideCode, r.override_reason AS OverrideReason,
       r.outstanding_amount AS OwedAtRelease
FROM garage_release r
JOIN doc jc ON jc.id = r.garage_job_id AND jc.company_id = r.company_id AND NOT jc.is_deleted
LEFT JOIN party p ON p.id = jc.party_id
LEFT JOIN garage_vehicle v ON v.id = r.garage_vehicle_id
LEFT JOIN LATERAL (SELECT c.code FROM job_center c WHERE c.garage_job_id = jc.id
                   ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true
WHERE r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted
  AND (@StartUtc::timestamptz IS NULL OR r.released_at >= @StartUtc::timestamptz)
  AND (@EndUtc::timestamptz IS NULL OR r.released_at < @EndUtc::timestamptz)
  AND (@AllBranches OR COALESCE(r.branch_id, jc.branch_id) = ANY(@AllowedBranchIds))
  AND (@Q::text IS NULL
       OR upper(COALESCE(r.gate_pass_no, '')) LIKE @QUpper ESCAPE '\'
       OR upper(jc.doc_no) LIKE @QUpper ESCAPE '\'
       OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper ESCAPE '\'
       OR lower(COALESCE(p.name, '')) LIKE @QLower ESCAPE '\')
ORDER BY r.released_at, r.gate_pass_no, r.id";

    // ── Not Invoiced ──────────────────────────────────────────────

    public static Task<IResult> NotInvoicedAsync(
        string? payer, string? branch, string? q, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => NotInvoicedCoreAsync(new NotInvoicedQuery(payer, branch, q, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Runs no SQL of its own. It loads the job board filtered to WORK_DONE jobs with the payer and
    /// search term, capped at MaxRows or 5000. GarageAgeing.NotInvoicedItems then derives
    /// completion day, days waiting, bucket, amount and flag against the scope's Today. The
    /// truncation flag and foreign-document count come from the board.
    /// </summary>
    internal static async Task<IResult> NotInvoicedCoreAsync(
        NotInvoicedQuery query, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        // Gate returns a response only when access is denied; null lets the request continue.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        // Each parameter helper returns a value and an error; a non-null error is returned as the
        // response. Otherwise the parsed day and normalised payer are used below.
        if (GarageReportParams.AsOf(query.AsOf) is var (today, badAsOf) && badAsOf is not null) return badAsOf;
        if (GarageReportParams.Payer(query.Payer) is var (payer, badPayer) && badPayer is not null) return badPayer;

        // On failure Context is null and Error carries the response to return, so nothing has been
        // opened that needs disposing.
        var opened = await GarageReportsApi.OpenAsync("M", null, query.Branch, today, db, scope, options, ct);
        if (opened.Context is null) return opened.Error!;
        var ctx = opened.Context;
        try
        {
            // The board already computes every column of this report.
            // Read it once and project — never recompute the bucket or flag here.
            var board = await GarageJobBoard.LoadAsync(
                ctx.Conn, ctx.Tx, ctx.CompanyId,
                new JobBoardFilter(
                    null, null,
                    false,
                    ["WORK_DONE"],          // "Finished — not yet invoiced".
                    false,
                    payer,
                    null, null,
                    GarageReportParams.Q(query.Q),
                    false,
                    options?.MaxRows ?? 5000,
                    true, true),
                ctx.AllBranches, ctx.AllowedBranchIds, ctx.Scope, ct);

            // Read once and passed to Mask for every money column, so amounts are masked whenever
            // CanSeePrices is false.
            var canSee = ctx.CanSeePrices;
            var rows = GarageAgeing.NotInvoicedItems(board.Rows, ctx.Scope.Today)
                .Select(i => new NotInvoicedRowDto(
                    i.Job.JobId,
                    "JC",
                    i.Job.DocNo,
                    i.Job.PartyName,
                    i.Job.Plate,
                    i.Job.VehicleText,
                    // Insurer is behind insurance.view — the same gate the
                    // board applies.
                    ctx.CanSeeInsurance ? i.Job.InsurerName : null,
                    GarageReportScope.Day(i.CompletedOn),
                    i.DaysWaiting,
                    i.Bucket,
                    GarageReportsApi.Mask(i.Amount, canSee),
                    i.Flag))
                .ToList();

            // The transaction is committed only after every row has been built; an exception skips
            // the commit and the finally still disposes the context.
            await ctx.Tx.CommitAsync(ct);
            return Results.Ok(ctx.Envelope(
                rows, board.Truncated,
                ctx.Notes(board.ForeignDocumentCount, payerReport: true)));
        }
        finally { await ctx.DisposeAsync(); }
    }

    // ── Pending Invoices ──────────────────────────────────────────

    public static Task<IResult> PendingInvoicesAsync(
        string? kind, string? party, string? payer, string? branch, string? q, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => PendingInvoicesCoreAsync(new PendingInvoicesQuery(kind, party, payer, branch, q, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Open balances are read first, scoped to the company and its allowed branches. The SQL then
    /// enriches only those invoice ids and applies the kind, party, payer and search filters. Days
    /// overdue run from the invoice date to Today, and GarageReportMath.InvoiceBucket sorts them
    /// into a bucket. Received is derived from the grand total and the open balance rather than
    /// read.
    /// </summary>
    internal static async Task<IResult> PendingInvoicesCoreAsync(
        PendingInvoicesQuery query, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        if (GarageReportParams.AsOf(query.AsOf) is var (today, badAsOf) && badAsOf is not null) return badAsOf;
        if (GarageReportParams.Payer(query.Payer) is var (payer, badPayer) && badPayer is not null) return badPayer;

        // A blank kind means ALL; otherwise it is trimmed and upper-cased, so " job " becomes JOB.
        // Any other value fails validation before a connection is opened.
        var kind = string.IsNullOrWhiteSpace(query.Kind) ? "ALL" : query.Kind.Trim().ToUpperInvariant();
        if (kind is not ("ALL" or "JOB" or "QUICK"))
            return GarageErrors.Validation("KIND_INVALID", "kind must be ALL, JOB or QUICK.");

        var opened = await GarageReportsApi.OpenAsync("M", null, query.Branch, today, db, scope, options, ct);
        if (opened.Context is null) return opened.Error!;
        var ctx = opened.Context;
        try
        {
            // Connection and transaction are taken once because the balance read and the SQL must
            // both run in the context's transaction.
            var (conn, tx) = (ctx.Conn, ctx.Tx);
            var balances = await JobMoneyQueries.OpenGarageInvoicesAsync(
                conn, tx, ctx.CompanyId, ctx.AllBranches, ctx.AllowedBranchIds, ct);
            // Keys are invoice ids and values are open balances; ToDictionary throws if the same
            // id comes back twice.
            var balance = balances.ToDictionary(b => b.Item1, b => b.Item2);
            var q = GarageReportParams.Q(query.Q);

            // A party that parses as a Guid filters by id. Any other non-blank value is trimmed
            // and matched as a party code, so "C001" becomes PartyCode "C001" with PartyId null.
            Guid? partyId = Guid.TryParse(query.Party, out var p) ? p : null;

            // With no open balances the query is skipped and the list stays empty. QUpper escapes
            // the upper-cased term for LIKE, QLower comes from LikeTerm, and both are wrapped in %
            // for a contains match.
            var pending = balance.Count == 0
                ? []
                : (await conn.QueryAsync<PendingRow>(new CommandDefinition(
                    ctx.Scope.InsuranceInstalled ? PendingWithClaims : PendingWithoutClaims,
                    new
                    {
                        Ids = balance.Keys.ToArray(),
                        Kind = kind, Payer = payer,
                        PartyId = partyId,
                        PartyCode = partyId is null && !string.IsNullOrWhiteSpace(query.Party) ? query.Party.Trim() : null,
                        Q = q, QUpper = q is null ? null : "%" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%",
                        QLower = q is null ? null : "%" + GarageAccess.LikeTerm(q) + "%",
                    }, tx, cancellationToken: ct))).AsList();

            // The statement without claims ignores @Payer, so an INSURANCE request on a company
            // without insurance is emptied here.
            if (payer == "INSURANCE" && !ctx.Scope.InsuranceInstalled) pending.Clear();
            // Every figure in the reporting currency.
            // The unconverted count drives the report's figure-caveat.
            var foreignPending = pending.Count(r => !IsBase(r.Currency, ctx.Scope.Currency));
            // The foreign count above is taken before base-currency filtering, so the notes report
            // how many rows were left out.
            var canSee = ctx.CanSeePrices;
            var rows = pending
                .Where(r => IsBase(r.Currency, ctx.Scope.Currency))
                .Select(r =>
                {
                    // Safe to index: every DocId came from the balance keys through unnest, and
                    // the join to doc cannot add ids.
                    var openBalance = balance[r.DocId];
                    // Counts whole days from the invoice date to the scope's Today; the time of
                    // day on DocDate is discarded.
                    var daysOverdue = GarageReportMath.DaysBetween(DateOnly.FromDateTime(r.DocDate), ctx.Scope.Today);
                    return new PendingInvoiceRowDto(
                        r.DocId, "SI", r.DocNo, GarageReportScope.Day(DateOnly.FromDateTime(r.DocDate)),
                        r.Kind, JobNo(r.CentreCode, r.JobDocNo), r.PartyName, r.Plate, r.LpoNo,
                        GarageReportsApi.Mask(r.GrandTotal, canSee),
                        GarageReportsApi.Mask(GarageReportMath.Received(r.GrandTotal, openBalance), canSee),
                        GarageReportsApi.Mask(openBalance, canSee),
                        daysOverdue, GarageReportMath.InvoiceBucket(daysOverdue));
                })
                .ToList();

            // Truncated is always false here because the pending query has no row cap.
            await ctx.Tx.CommitAsync(ct);
            return Results.Ok(ctx.Envelope(rows, false,
                ctx.Notes(foreignPending, payerReport: true)));
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>
    /// Exposes both pending SQL texts to other code in the assembly without making the constants
    /// public.
    /// </summary>
    internal static (string, string) PendingStatements => (PendingWithClaims, PendingWithoutClaims);

    /// <summary>
    /// Dapper fills these properties by the column aliases in the pending SELECT; Kind and DocNo
    /// default to empty strings.
    /// </summary>
    private sealed class PendingRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
        public string? PartyName { get; set; }
        public string? Plate { get; set; }
        public string Kind { get; set; } = "";
        public string? JobDocNo { get; set; }
        public string? CentreCode { get; set; }
        public string? LpoNo { get; set; }
    }

    // ── Released + Balance ────────────────────────────────────────

    public static Task<IResult> ReleasedWithBalanceAsync(
        string? from, string? to, string? branch, string? q, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => ReleasedWithBalanceCoreAsync(new ReleasedBalanceQuery(from, to, branch, q, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Only releases whose job is still owed under the live ledger are kept. Both the figure owed
    /// at release and today's figure are shown. From and to are optional, and the order check runs
    /// only when both are given.
    /// </summary>
    internal static async Task<IResult> ReleasedWithBalanceCoreAsync(
        ReleasedBalanceQuery query, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        // Date returns a day and an error, and receives the parameter name as "from" or "to"; a
        // missing date gives a null day and no error.
        if (GarageReportParams.Date(query.From, "from") is var (fromDay, badFrom) && badFrom is not null) return badFrom;
        if (GarageReportParams.Date(query.To, "to") is var (toDay, badTo) && badTo is not null) return badTo;
        // Range is checked only when both ends exist, so a single bound is accepted as an
        // open-ended range.
        if (fromDay is { } fd && toDay is { } td && GarageReportParams.Range(fd, td) is { } oops) return oops;
        if (GarageReportParams.AsOf(query.AsOf) is var (today, badAsOf) && badAsOf is not null) return badAsOf;

        // Branch and as-of day go to OpenAsync, which resolves the company, allowed branches and
        // scope used below.
        var opened = await GarageReportsApi.OpenAsync("M", null, query.Branch, today, db, scope, options, ct);
        if (opened.Context is null) return opened.Error!;
        var ctx = opened.Context;
        try
        {
            // The same trimmed search term feeds Q, QUpper and QLower, so all three are null
            // together when no search is given.
            var q = GarageReportParams.Q(query.Q);
            // The anonymous members carry the SQL parameter names. The from day becomes the UTC
            // start of that business day and the to day becomes the UTC end of its day, so the to
            // day is included whole.
            var releases = (await ctx.Conn.QueryAsync<ReleaseRow>(new CommandDefinition(ReleasedSql, new
            {
                ctx.CompanyId, ctx.AllBranches, ctx.AllowedBranchIds,
                StartUtc = fromDay is { } s ? (DateTime?)ctx.Scope.DayBoundsUtc(s).Item1.UtcDateTime : null,
                EndUtc = toDay is { } e ? (DateTime?)ctx.Scope.DayBoundsUtc(e).Item2.UtcDateTime : null,
                Q = q, QUpper = q is null ? null : "%" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%",
                QLower = q is null ? null : "%" + GarageAccess.LikeTerm(q) + "%",
            }, ctx.Tx, cancellationToken: ct))).AsList();

            // Job ids are de-duplicated because one job can appear in several releases; the result
            // is a per-job lookup of money facts.
            var money = await JobMoneyQueries.JobMoneyFactsManyAsync(
                ctx.Conn, ctx.Tx, ctx.CompanyId, [.. releases.Select(r => r.JobId).Distinct()], ct, true, null);

            // A job owed at release but paid since then is dropped by the IsOwed filter below.
            // Both that filter and the projection look up money[r.JobId] for every release job.
            var canSee = ctx.CanSeePrices;
            var rows = releases
                .Where(r => GarageAgeing.IsOwed(money[r.JobId].CustomerOutstanding))
                .Select(r =>
                {
                    // The timestamp is marked UTC before it becomes a DateTimeOffset, so LocalDay
                    // and LocalDate convert it from UTC into the shop's business zone.
                    var released = new DateTimeOffset(DateTime.SpecifyKind(r.ReleasedAt, DateTimeKind.Utc));
                    var m = money[r.JobId];
                    return new ReleasedBalanceRowDto(
                        r.ReleaseId, r.JobId, "JC", JobNo(r.CentreCode, r.JobDocNo),
                        r.GatePassNo,
                        // The business day the vehicle left, read through the
                        // shop's business zone.
                        ctx.Scope.LocalDay(released),
                        r.PartyName,
                        GarageAccess.CanSeeContacts(ctx.User) ? r.PartyPhone : null,
                        r.Plate,
                        GarageReportMath.OverrideReasonText(r.OverrideCode, r.OverrideReason),
                        GarageReportsApi.Mask(r.OwedAtRelease, canSee),
                        // Today is always derived from the live ledger.
                        GarageReportsApi.Mask(m.CustomerOutstanding, canSee),
                        m.Invoices.Count == 0 ? null : string.Join(", ", m.Invoices.Select(i => i.DocNo)),
                        GarageReportMath.DaysBetween(ctx.Scope.LocalDate(released), ctx.Scope.Today));
                })
                .ToList();

            // No currency filtering is done in this report, so the foreign count passed to the
            // notes is zero.
            await ctx.Tx.CommitAsync(ct);
            return Results.Ok(ctx.Envelope(rows, false, ctx.Notes(0, payerReport: false)));
        }
        finally { await ctx.DisposeAsync(); }
    }

    // ── Quick Invoices ────────────────────────────────────────────

    /// <summary>Every walk-in invoice that stands outside a job.</summary>
    public static Task<IResult> QuickInvoicesAsync(
        string? from, string? to, string? status, string? party, string? branch,
        string? q, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => QuickInvoicesCoreAsync(new QuickInvoicesQuery(from, to, status, party, branch, q, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Without a from or to date, the range is the scope's first of month through Today; if only
    /// one date is given, the other bound stays null. Rows are fetched as page 1 of at most max.
    /// OPEN and PAID are then applied in memory: OPEN keeps rows GarageAgeing.IsOwed counts as
    /// owed, and PAID keeps rows whose PaymentStatus is PAID.
    /// </summary>
    internal static async Task<IResult> QuickInvoicesCoreAsync(
        QuickInvoicesQuery query, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        if (GarageReportParams.Date(query.From, "from") is var (fromDay, badFrom) && badFrom is not null) return badFrom;
        if (GarageReportParams.Date(query.To, "to") is var (toDay, badTo) && badTo is not null) return badTo;
        if (fromDay is { } fd && toDay is { } td && GarageReportParams.Range(fd, td) is { } oops) return oops;
        if (GarageReportParams.AsOf(query.AsOf) is var (today, badAsOf) && badAsOf is not null) return badAsOf;

        // A blank status means ALL; otherwise it is trimmed and upper-cased, and any value outside
        // the four listed fails validation.
        var status = string.IsNullOrWhiteSpace(query.Status) ? "ALL" : query.Status.Trim().ToUpperInvariant();
        if (status is not ("ALL" or "OPEN" or "PAID" or "CANCELLED"))
            return GarageErrors.Validation("STATUS_INVALID", "status must be ALL, OPEN, PAID or CANCELLED.");

        // As in the other reports, OpenAsync yields either a context or the error to return.
        var opened = await GarageReportsApi.OpenAsync("P", null, query.Branch, today, db, scope, options, ct);
        if (opened.Context is null) return opened.Error!;
        var ctx = opened.Context;
        try
        {
            // No range means this month to date.
            var (fromBound, toBound) = fromDay is null && toDay is null
                ? ((DateOnly?)ctx.Scope.FirstOfMonth, (DateOnly?)ctx.Scope.Today)
                : (fromDay, toDay);

            // The same cap drives the fetch size and the truncation check, so the flag is raised
            // when the reader's total exceeds it.
            var max = options?.MaxRows ?? 5000;
            var (invoices, total) = await QuickInvoiceReader.ListAsync(
                ctx.Conn, ctx.Tx, ctx.CompanyId,
                new QuickInvoiceFilter(
                    fromBound, toBound,
                    GarageReportParams.Q(query.Q),
                    // CANCELLED asks for cancelled documents; every other
                    // status reads the live ones.
                    status == "CANCELLED" ? ["CANCELLED"] : QuickInvoiceReader.LiveStatuses,
                    null, query.Party,
                    1, max),
                ctx.AllBranches, ctx.AllowedBranchIds, ct);

            // Filtering after the capped fetch means a truncated result can hold fewer than max
            // rows. For example, 5000 fetched with 3000 PAID leaves 2000 rows under status OPEN.
            var matching = invoices.Where(r => status switch
            {
                "OPEN" => GarageAgeing.IsOwed(r.Outstanding),
                "PAID" => r.PaymentStatus == "PAID",
                _ => true,
            }).ToList();

            // Every figure in the reporting currency.
            var foreignQuick = matching.Count(r => !IsBase(r.Currency, ctx.Scope.Currency));
            // Applies to every amount and to the payment-status word through MaskWord.
            var canSee = ctx.CanSeePrices;
            var rows = matching
                .Where(r => IsBase(r.Currency, ctx.Scope.Currency))
                .Select(r => new QuickInvoiceReportRowDto(
                    r.DocId, "SI", r.DocNo, r.Date, r.Status,
                    r.PartyName, r.PlateDisplay,
                    GarageReportMath.VehicleText(r.Make, r.Model, r.Year),
                    r.OdometerIn, r.AdvisorName, r.Complaint, r.PhotoCount,
                    GarageReportsApi.Mask(r.Taxable, canSee),
                    GarageReportsApi.Mask(r.VatTotal, canSee),
                    GarageReportsApi.Mask(r.GrandTotal, canSee),
                    // derived, not read.
                    GarageReportsApi.Mask(GarageReportMath.Received(r.Status, r.GrandTotal, r.Outstanding), canSee),
                    GarageReportsApi.Mask(r.Outstanding, canSee),
                    GarageReportsApi.MaskWord(r.PaymentStatus, canSee)))
                .ToList();

            // Committed after projection, as in the other reports; disposal still happens in
            // finally.
            await ctx.Tx.CommitAsync(ct);
            // `Truncated` is about the fetch cap, not the status filter applied
            // above.
            return Results.Ok(ctx.Envelope(rows, total > max,
                ctx.Notes(foreignQuick, payerReport: false)));
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>The published base currency: a row already in it needs no conversion.
    /// Trimmed and case-insensitive; a NULL currency is not base, so it is counted as foreign.</summary>
    internal static bool IsBase(string? currency, string baseCurrency)
        => string.Equals(currency?.Trim(), baseCurrency, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An invoice's job number: the job centre's code, or, where the job has
    /// none, the code derived from the job card's number.
    /// </summary>
    internal static string? JobNo(string? centreCode, string? jobDocNo)
        => !string.IsNullOrWhiteSpace(centreCode) ? centreCode
            : !string.IsNullOrWhiteSpace(jobDocNo) ? ServiceOrders.JobCenterCodeFor(jobDocNo)
            : null;

    /// <summary>
    /// Dapper target for the released SQL. JobDocNo is never null in practice because the job card
    /// join is an inner join.
    /// </summary>
    private sealed class ReleaseRow
    {
        public Guid ReleaseId { get; set; }
        public Guid JobId { get; set; }
        public string JobDocNo { get; set; } = "";
        public string? CentreCode { get; set; }
        public string GatePassNo { get; set; } = "";
        public DateTime ReleasedAt { get; set; }
        public string? PartyName { get; set; }
        public string? PartyPhone { get; set; }
        public string? Plate { get; set; }
        public string? OverrideCode { get; set; }
        public string? OverrideReason { get; set; }
        /// <summary>
        /// The outstanding amount stored on the release row, kept apart from the live
        /// CustomerOutstanding read from money facts.
        /// </summary>
        public decimal OwedAtRelease { get; set; }
    }
}
