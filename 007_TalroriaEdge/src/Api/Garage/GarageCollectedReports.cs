/*
 * Serves three price-masked garage reports: a day-end statement with month-to-date figures, sales
 * grouped per vehicle, and business figures grouped by day, week or month. Each public handler
 * packs its arguments into a query record and calls the matching Core method with no options;
 * other callers can pass report options directly. Each Core method runs the access gate and
 * parameter checks before any database work, then opens a class M report context. It loads the
 * facts in that context's transaction, commits, and only then shapes the rows in memory with
 * GarageSalesReports. Money columns pass through Mask using the context's price visibility.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Reports C — what was brought in: the day-end statement (daily), the per-vehicle sales (vehicle-sales) and the
/// business performance by day, week or month (business). The figures are <see cref="GarageSalesReports"/>'s; these
/// handlers read the query, open the report snapshot (class M: prices), load the facts and shape the rows
/// (written from GarageReportsApi's routes and the query records in GarageQueries).
/// </summary>
public static class GarageCollectedReports
{
    /// <summary>
    /// Caps only the vehicle-sales rows. The envelope's truncation flag is set when more lines
    /// exist; the daily and business lists are not capped here.
    /// </summary>
    private const int MaxRows = 5000;

    // ── Daily ─────────────────────────────────────────────────────

    public static Task<IResult> DailyAsync(string? date, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => DailyCoreAsync(new DailyQuery(date, branch, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// The date and asOf values are parsed before a report context is opened, so bad input returns
    /// an error without any database work.
    /// </summary>
    internal static async Task<IResult> DailyCoreAsync(DailyQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // A null query value is passed as an empty string. When no day results, theDay below falls
        // back to the shop's today.
        var (day, dayErr) = GarageReportParams.Date(query.Date ?? "", "date");
        if (dayErr is not null) return dayErr;
        var (asOf, asOfErr) = GarageReportParams.AsOf(query.AsOf ?? "");
        if (asOfErr is not null) return asOfErr;

        // OpenAsync returns either a context or a failure result. The context is disposed when the
        // handler returns, and its connection and transaction carry every read below.
        var (ctx, fail) = await GarageReportsApi.OpenAsync("M", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;

        // The day defaults to the shop's today; its month-to-date column runs from the first of that month.
        var theDay = day ?? ctx.Scope.Today;
        // Facts and jobs are loaded from the month's first day through the chosen day; a chosen
        // 15th loads days 1 to 15 of that month.
        var monthStart = new DateOnly(theDay.Year, theDay.Month, 1);
        // Insurance job ids are computed once and passed to both loaders. The daily report passes
        // PayerAll, so cash and insurance work are both counted.
        var insuranceJobs = await GarageSalesReports.InsuranceJobIdsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.InsuranceInstalled, ct);
        var facts = await GarageSalesReports.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, monthStart, theDay, ctx.Scope.Currency,
            ctx.AllBranches, ctx.AllowedBranchIds, GarageReportParams.PayerAll, insuranceJobs, ct);
        var jobs = await GarageSalesReports.LoadJobsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, monthStart, theDay, ctx.Scope,
            ctx.AllBranches, ctx.AllowedBranchIds, GarageReportParams.PayerAll, insuranceJobs, ct);
        // The live count of cars on site is only meaningful for today.
        int? inGarage = theDay == ctx.Scope.Today
            ? await ctx.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
                """
                SELECT count(*)::int FROM doc j
                WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
                  AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
                  AND NOT EXISTS (SELECT 1 FROM garage_release r WHERE r.garage_job_id = j.id AND r.kind = 'RELEASE' AND NOT r.is_deleted)
                """, new { ctx.CompanyId, ctx.AllBranches, ctx.AllowedBranchIds }, ctx.Tx, cancellationToken: ct))
            : null;
        // All reads finish before this commit; the rest of the method works only on the loaded
        // data.
        await ctx.Tx.CommitAsync(ct);

        // The month-to-date column is the earlier days of the month plus the day itself.
        var canSee = ctx.CanSeePrices;
        // In the jobs section, Amount and MonthToDate are counts, not money, so they skip masking,
        // and month-to-date adds Count. Money sections add Amount and are masked. For example, a
        // money line with MonthToDate 900 for the earlier days and Amount 100 shows 1000. A null
        // MonthToDate stays null.
        var rows = GarageSalesReports.Daily(theDay, facts, jobs, inGarage)
            .Select(l => new DailyRowDto(l.Section, l.Metric, l.Count,
                GarageReportsApi.Mask(l.Net, canSee), GarageReportsApi.Mask(l.Vat, canSee),
                l.Section == GarageSalesReports.SectionJobs ? l.Amount : GarageReportsApi.Mask(l.Amount, canSee),
                l.Section == GarageSalesReports.SectionJobs
                    ? (l.MonthToDate is null ? null : l.MonthToDate + (l.Count ?? 0))
                    : GarageReportsApi.Mask(l.MonthToDate is null ? null : l.MonthToDate + (l.Amount ?? 0m), canSee),
                l.Note ?? ""))
            .ToList();
        // The daily rows are never flagged as truncated. The notes count the loaded documents in
        // other currencies.
        return Results.Ok(ctx.Envelope(rows, false, ctx.Notes(facts.ForeignDocuments)));
    }

    // ── Vehicle sales ─────────────────────────────────────────────

    public static Task<IResult> VehicleSalesAsync(string? from, string? to, string? branch, string? payer, string? party,
        string? q, string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => VehicleSalesCoreAsync(new VehicleSalesQuery(from, to, branch, payer, party, q, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Checks from, to, their range, asOf, payer and party in that order, and returns the first
    /// error found.
    /// </summary>
    internal static async Task<IResult> VehicleSalesCoreAsync(VehicleSalesQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var (fromDay, fromErr) = GarageReportParams.Date(query.From ?? "", "from");
        if (fromErr is not null) return fromErr;
        var (toDay, toErr) = GarageReportParams.Date(query.To ?? "", "to");
        if (toErr is not null) return toErr;
        // The range check runs only when both ends are given. A single given end is paired with a
        // default end later.
        if (fromDay is { } f && toDay is { } t && GarageReportParams.Range(f, t) is { } rangeErr) return rangeErr;
        var (asOf, asOfErr) = GarageReportParams.AsOf(query.AsOf ?? "");
        if (asOfErr is not null) return asOfErr;
        var (payer, payerErr) = GarageReportParams.Payer(query.Payer ?? "");
        if (payerErr is not null) return payerErr;
        Guid? partyId = null;
        if (!string.IsNullOrWhiteSpace(query.Party))
        {
            // A non-blank party must parse as a GUID after trimming. A blank party means no party
            // filter.
            if (!Guid.TryParse(query.Party.Trim(), out var pid))
                return GarageErrors.Validation("PARTY_INVALID", "party must be a party id.");
            partyId = pid;
        }

        var (ctx, fail) = await GarageReportsApi.OpenAsync("M", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;

        // Missing ends default to the scope's first of the month and today.
        var from = fromDay ?? ctx.Scope.FirstOfMonth;
        // Both ends are passed as midnight DateTimes and cast to date, so BETWEEN includes the
        // whole first and last day.
        var to = toDay ?? ctx.Scope.Today;
        // This set drives the payer filter in the query below: INSURANCE keeps invoices whose job
        // is in the set, CASH keeps invoices with no job or a job outside it, and ALL keeps both.
        var insuranceJobs = await GarageSalesReports.InsuranceJobIdsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.InsuranceInstalled, ct);
        // The search text is escaped by LikeTerm and wrapped in % for a contains match. The query
        // compares it against lower-cased plate, owner name and invoice number, with backslash as
        // the escape character.
        var term = GarageReportParams.Q(query.Q ?? "") is { } text ? "%" + GarageAccess.LikeTerm(text) + "%" : null;
        // The vehicle's live sales invoices in the range: the visit is the job the invoice bills, else the invoice itself.
        var found = (await ctx.Conn.QueryAsync<InvoiceRow>(new CommandDefinition(
            """
            SELECT d.id AS DocId, COALESCE(d.garage_job_id, d.id) AS VisitId, d.garage_vehicle_id AS AssetId,
                   v.plate_display AS Plate, v.make AS Make, v.model AS Model, v.model_year AS Year, p.name AS OwnerName,
                   d.doc_date AS Date, d.status AS Status, btrim(d.currency) AS Currency, d.grand_total AS GrandTotal
            FROM doc d
            JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
              AND (@PartyId::uuid IS NULL OR d.party_id = @PartyId::uuid)
              AND (@Payer = 'ALL'
                   OR (@Payer = 'INSURANCE' AND d.garage_job_id = ANY(@InsuranceJobs))
                   OR (@Payer = 'CASH' AND (d.garage_job_id IS NULL OR NOT d.garage_job_id = ANY(@InsuranceJobs))))
              AND (@Term::text IS NULL OR lower(COALESCE(v.plate_display, '')) LIKE @Term ESCAPE '\'
                   OR lower(COALESCE(p.name, '')) LIKE @Term ESCAPE '\' OR lower(d.doc_no) LIKE @Term ESCAPE '\')
            ORDER BY d.doc_date, d.doc_no
            """,
            new
            {
                ctx.CompanyId, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue), ctx.AllBranches,
                ctx.AllowedBranchIds, PartyId = partyId, Payer = payer, InsuranceJobs = insuranceJobs, Term = term,
            }, ctx.Tx, cancellationToken: ct))).AsList();
        // Outstanding amounts are fetched for the found invoice ids in the same transaction. An
        // invoice missing from the result gets the value type's default through GetValueOrDefault.
        var outstanding = await JobMoneyQueries.OutstandingBySiAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            found.Select(r => r.DocId).ToArray(), ct);
        await ctx.Tx.CommitAsync(ct);

        // Grouping per vehicle happens in memory in GarageSalesReports.VehicleSales, using the
        // scope's base currency. A null invoice currency is passed as an empty string.
        var lines = GarageSalesReports.VehicleSales(found.Select(r => new VehicleSalesInvoice(r.DocId, r.VisitId, r.AssetId, r.Plate,
            r.Make, r.Model, r.Year, r.OwnerName, DateOnly.FromDateTime(r.Date), r.Status, r.Currency ?? "", r.GrandTotal,
            outstanding.GetValueOrDefault(r.DocId))), ctx.Scope.Currency);
        var canSee = ctx.CanSeePrices;
        // Only the first MaxRows lines are returned, but the total row below sums every line. When
        // truncated, the total can exceed the sum of the visible rows.
        var rows = lines.Take(MaxRows).Select(l => new VehicleSalesRowDto(l.AssetId, l.Plate ?? "", l.VehicleText ?? "",
            l.OwnerName ?? "", l.Visits, l.Invoices, GarageReportsApi.Mask(l.Invoiced, canSee),
            GarageReportsApi.Mask(l.Received, canSee), GarageReportsApi.Mask(l.Owes, canSee),
            GarageReportScope.Day(l.LastVisitOn))).ToList();
        // Counts invoices whose currency differs, ignoring case, from the base currency; the count
        // goes into the notes.
        var foreign = found.Count(r => !string.Equals(r.Currency, ctx.Scope.Currency, StringComparison.OrdinalIgnoreCase));
        // The total row has no asset id and "Total" in the plate column. Visits and invoices are
        // plain counts, and the money sums are masked.
        var total = new VehicleSalesRowDto(null, "Total", "", "", lines.Sum(l => l.Visits), lines.Sum(l => l.Invoices),
            GarageReportsApi.Mask(lines.Sum(l => l.Invoiced), canSee), GarageReportsApi.Mask(lines.Sum(l => l.Received), canSee),
            GarageReportsApi.Mask(lines.Sum(l => l.Owes), canSee), "");
        return Results.Ok(ctx.Envelope(rows, lines.Count > MaxRows, ctx.Notes(foreign, payerReport: true), total));
    }

    private sealed class InvoiceRow
    {
        public Guid DocId { get; set; }
        public Guid VisitId { get; set; }
        public Guid? AssetId { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? OwnerName { get; set; }
        public DateTime Date { get; set; }
        public string Status { get; set; } = "";
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
    }

    // ── Business ──────────────────────────────────────────────────

    public static Task<IResult> BusinessAsync(string? from, string? to, string? by, string? branch, string? payer, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => BusinessCoreAsync(new BusinessQuery(from, to, by, branch, payer, asOf), ent, db, scope, null, ct);

    internal static async Task<IResult> BusinessCoreAsync(BusinessQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var (fromDay, fromErr) = GarageReportParams.Date(query.From ?? "", "from");
        if (fromErr is not null) return fromErr;
        var (toDay, toErr) = GarageReportParams.Date(query.To ?? "", "to");
        if (toErr is not null) return toErr;
        if (fromDay is { } f && toDay is { } t && GarageReportParams.Range(f, t) is { } rangeErr) return rangeErr;
        // by defaults to month. Input is trimmed and lower-cased, so " Week " is accepted as week;
        // anything other than day, week or month is a validation error.
        var by = string.IsNullOrWhiteSpace(query.By) ? GarageSalesReports.ByMonth : query.By.Trim().ToLowerInvariant();
        if (by is not (GarageSalesReports.ByDay or GarageSalesReports.ByWeek or GarageSalesReports.ByMonth))
            return GarageErrors.Validation("BY_INVALID", "by must be day, week or month.");
        var (asOf, asOfErr) = GarageReportParams.AsOf(query.AsOf ?? "");
        if (asOfErr is not null) return asOfErr;
        var (payer, payerErr) = GarageReportParams.Payer(query.Payer ?? "");
        if (payerErr is not null) return payerErr;

        var (ctx, fail) = await GarageReportsApi.OpenAsync("M", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;

        // Without a range: the financial year to date by month, else the month to date.
        var fiscalMonth = await ctx.Conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT fiscal_start::int FROM company WHERE id = @CompanyId", new { ctx.CompanyId }, ctx.Tx, cancellationToken: ct)) ?? 1;
        // fiscal_start falls back to 1 when the company row has none. Without a from date, month
        // grouping starts at FinancialYearStart for today, while day and week grouping start at
        // the first of the current month.
        var from = fromDay ?? (by == GarageSalesReports.ByMonth
            ? GarageSalesReports.FinancialYearStart(ctx.Scope.Today, fiscalMonth) : ctx.Scope.FirstOfMonth);
        var to = toDay ?? ctx.Scope.Today;
        // The day-count limit is checked after the defaults are filled in, and only for day
        // grouping; week and month have no limit here.
        if (by == GarageSalesReports.ByDay && GarageSalesReports.TooManyDays(from, to))
            return GarageErrors.Validation("RANGE_TOO_LONG", $"A day-by-day list covers at most {GarageSalesReports.MaxDays} days. Pick week or month.");

        // Unlike the daily report, the requested payer filter goes to both loaders.
        var insuranceJobs = await GarageSalesReports.InsuranceJobIdsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.InsuranceInstalled, ct);
        var facts = await GarageSalesReports.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, from, to, ctx.Scope.Currency,
            ctx.AllBranches, ctx.AllowedBranchIds, payer, insuranceJobs, ct);
        var jobs = await GarageSalesReports.LoadJobsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, from, to, ctx.Scope,
            ctx.AllBranches, ctx.AllowedBranchIds, payer, insuranceJobs, ct);
        await ctx.Tx.CommitAsync(ct);

        var canSee = ctx.CanSeePrices;
        // Local mapper that masks every money column with the same visibility flag. Counts and
        // average days stay visible.
        BusinessRowDto Row(BusinessLine l) => new(l.Period, GarageReportScope.Day(l.From), GarageReportScope.Day(l.To),
            l.JobsOpened, l.JobsDelivered, l.Invoices, GarageReportsApi.Mask(l.Net, canSee), GarageReportsApi.Mask(l.Vat, canSee),
            GarageReportsApi.Mask(l.Invoiced, canSee), GarageReportsApi.Mask(l.Collected, canSee), l.AvgDaysInGarage);
        // Period lines come from GarageSalesReports.Business over the filled-in range and
        // grouping.
        var lines = GarageSalesReports.Business(from, to, by, facts, jobs);
        // The total's average days is recomputed from each delivery inside the range, not averaged
        // from the period averages. This way periods with more deliveries weigh more. Counts and
        // money are plain sums of the period lines.
        var total = new BusinessRowDto("Total", GarageReportScope.Day(from), GarageReportScope.Day(to),
            lines.Sum(l => l.JobsOpened), lines.Sum(l => l.JobsDelivered), lines.Sum(l => l.Invoices),
            GarageReportsApi.Mask(lines.Sum(l => l.Net), canSee), GarageReportsApi.Mask(lines.Sum(l => l.Vat), canSee),
            GarageReportsApi.Mask(lines.Sum(l => l.Invoiced), canSee), GarageReportsApi.Mask(lines.Sum(l => l.Collected), canSee),
            GarageReportMath.AverageDays(jobs.Deliveries.Where(x => x.Day >= from && x.Day <= to)
                .Select(x => GarageReportMath.DaysBetween(x.ReceivedDate, x.Day)).ToList()));
        // Business rows are never flagged as truncated. The notes carry the payer remark and the
        // count of documents in other currencies.
        return Results.Ok(ctx.Envelope(lines.Select(Row).ToList(), false,
            ctx.Notes(facts.ForeignDocuments, payerReport: true), total));
    }
}
