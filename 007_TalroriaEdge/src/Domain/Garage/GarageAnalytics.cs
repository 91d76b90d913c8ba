using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The Insights service. Read-only, company-scoped garage KPIs over a same-currency date range.
///
/// Labour is booked in no account today, so monthly profit leaves it out. Rather than read as a shop
/// that sells no labour, the months carry a note that labour is missing from them.
/// </summary>
public static class GarageAnalytics
{
    public const string LabourNotInMonthsNote = "LABOUR_NOT_IN_MONTHLY_PROFIT";
    public const int TopN = 10;
    public const string BucketMonth = "month", BucketDay = "day", BucketAll = "all";

    /// <summary>The customer type: an insurer first, then a garageType tag.</summary>
    private const string CustomerTypeSql =
        "CASE WHEN p.garage_is_insurer THEN 'INSURANCE' " +
        "WHEN upper(COALESCE(p.extra->>'garageType', '')) IN ('INDIVIDUAL','COMPANY','FLEET') THEN upper(p.extra->>'garageType') " +
        "ELSE 'NOT_SET' END";

    /// <summary>
    /// The visits carry no date filter, so the LAG columns can see a visit from before the window.
    /// Each query that uses this filters the window afterwards. doc_no breaks ties between cards of
    /// one party or vehicle on the same day, so the previous visit is picked the same way on every
    /// run.
    /// </summary>
    private const string VisitsCte =
        """
        v AS (
          SELECT j.id, j.doc_date, j.party_id, j.garage_vehicle_id AS veh,
                 LAG(j.doc_date) OVER (PARTITION BY j.party_id ORDER BY j.doc_date, j.doc_no) AS prev_party,
                 LAG(j.doc_date) OVER (PARTITION BY j.garage_vehicle_id ORDER BY j.doc_date, j.doc_no) AS prev_veh
          FROM doc j
          WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')
            AND COALESCE(j.workflow_state,'') <> 'CANCELLED' AND (@AllBranches OR j.branch_id = ANY(@Allowed)))
        """;

    /// <summary>The longest window, in days, over which the bay history is walked.</summary>
    private const int GarageHistoryReportsMaxDays = 366;

    /// <summary>Mean to one decimal.</summary>
    public static decimal? Average(IReadOnlyCollection<decimal> values) =>
        values.Count == 0 ? null : Math.Round(values.Sum() / values.Count, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The middle value to one decimal. The middle of an even count is the mean of its two middle values.
    /// </summary>
    public static decimal? Median(IReadOnlyCollection<decimal> values)
    {
        if (values.Count == 0)
            return null;
        var ordered = values.OrderBy(v => v).ToList();
        var mid = ordered.Count / 2;
        // With an even count, the two middle values are averaged. For example, 1, 2, 3, 10 gives
        // (2 + 3) / 2 = 2.5, and 1, 2, 10 gives 2.
        var median = ordered.Count % 2 == 1
            ? ordered[mid]
            : (ordered[mid - 1] + ordered[mid]) / 2m;
        return Math.Round(median, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>Net invoiced ÷ jobs; null with no jobs, where there is no defined figure.</summary>
    public static decimal? AverageJobValue(decimal netInvoiced, int jobs, int decimals) =>
        jobs <= 0 ? null : Math.Round(netInvoiced / jobs, decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Any bucket other than month or day folds the whole window into one row keyed 'all'.
    /// </summary>
    private static string BucketSql(string alias, string bucket) => bucket switch
    {
        BucketMonth => $"to_char({alias}.doc_date, 'YYYY-MM')",
        BucketDay => $"to_char({alias}.doc_date, 'YYYY-MM-DD')",
        _ => "'all'::text",
    };

    /// <summary>
    /// Revenue, cost and invoiced job count per bucket. Revenue and Cost are postings on income and expense
    /// accounts that belong to a garage job or to a sales invoice or return. Day and All fold the same rows.
    /// </summary>
    public sealed class RevenueRow
    {
        public string Month { get; set; } = "";
        public decimal Revenue { get; set; }
        public decimal Cost { get; set; }
        public int Jobs { get; set; }
    }

    public static async Task<List<RevenueRow>> RevenueCostAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed,
        string bucket, CancellationToken ct)
    {
        var args = Args(companyId, from, to, allBranches, allowed);
        var sql = $"""
            WITH {GarageUsage.ScopeSql("AND d.doc_date BETWEEN @From::date AND @To::date")},
            gl AS (
              SELECT {BucketSql("d", bucket)} AS m,
                     COALESCE(SUM(g.credit - g.debit) FILTER (WHERE a.root = 'INCOME'), 0) AS revenue,
                     COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.root = 'EXPENSE'), 0) AS cost
              FROM gl_entry g
              JOIN account a ON a.id = g.account_id AND a.root IN ('INCOME','EXPENSE')
              JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted
              LEFT JOIN job_center c ON c.id = g.job_center_id AND c.garage_job_id IS NOT NULL
              LEFT JOIN doc jc ON jc.id = c.garage_job_id
              WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
                AND (c.id IS NOT NULL OR d.doc_type IN ('SI','SR'))
                AND (@AllBranches OR COALESCE(jc.branch_id, d.branch_id) = ANY(@Allowed))
              GROUP BY 1),
            jobs AS (
              SELECT {BucketSql("x", bucket)} AS m, count(DISTINCT x.job_id)::int AS jobs FROM sdx x WHERE x.doc_type = 'SI' AND x.job_id IS NOT NULL GROUP BY 1)
            SELECT m AS Month, SUM(revenue) AS Revenue, SUM(cost) AS Cost, SUM(jobs)::int AS Jobs
            FROM (SELECT m, revenue, cost, 0 AS jobs FROM gl UNION ALL SELECT m, 0, 0, jobs FROM jobs) u
            GROUP BY m ORDER BY m
            """;
        return (await conn.QueryAsync<RevenueRow>(new CommandDefinition(sql, args, tx, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// From and To are sent as midnight DateTimes and cast to date in the SQL, so both end days are
    /// included. Every report query gets this same parameter object.
    /// </summary>
    private static object Args(Guid companyId, DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed) => new
    {
        CompanyId = companyId,
        From = from.ToDateTime(TimeOnly.MinValue),
        To = to.ToDateTime(TimeOnly.MinValue),
        Types = (string?)null,
        PartyId = (Guid?)null,
        HasVehicle = false,
        Words = Array.Empty<Guid>(),
        Make = (string?)null, JobFilter = false, JobIds = Array.Empty<Guid>(),
        AllBranches = allBranches,
        Allowed = allowed.ToArray(),
    };

    /// <summary>One group of attributed sales, keyed by the caller's SQL; Detail is an optional second label.</summary>
    private sealed class GroupRow
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string? Detail { get; set; }
        public int Jobs { get; set; }
        public int Invoices { get; set; }
        public decimal Revenue { get; set; }
    }

    private static async Task<List<GroupRow>> GroupsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        string keySql, string labelSql, string? detailSql, string order, int limit, object args,
        CancellationToken ct) => (await conn.QueryAsync<GroupRow>(new CommandDefinition($"""
        WITH {GarageUsage.ScopeSql("AND d.doc_date BETWEEN @From::date AND @To::date")}
        SELECT {keySql} AS Key, {labelSql} AS Label, {detailSql ?? "NULL::text"} AS Detail,
               count(DISTINCT x.job_id)::int AS Jobs, count(DISTINCT x.id) FILTER (WHERE x.doc_type = 'SI')::int AS Invoices,
               COALESCE(SUM(f.net_amount), 0) AS Revenue
        FROM sdx x
        JOIN fact_sales_line f ON f.doc_id = x.id AND NOT f.is_deleted
        LEFT JOIN party p ON p.id = x.party_id
        LEFT JOIN garage_vehicle v ON v.id = x.vehicle_id
        GROUP BY {keySql}, {labelSql}{(detailSql is null ? "" : ", " + detailSql)}
        ORDER BY {order}
        LIMIT {limit}
        """, args, tx, cancellationToken: ct))).AsList();

    /// <summary>
    /// Without price rights, both revenue and its share are null rather than zero.
    /// </summary>
    private static AnalyticsGroupDto Group(GroupRow r, decimal total, bool canPrices) =>
        new(r.Key, r.Label, r.Detail, r.Jobs, r.Invoices, canPrices ? r.Revenue : null, canPrices ? GaragePct.One(r.Revenue, total) : null);

    /// <summary>
    /// The full Shop Insights payload over a same-currency window. Prices are masked without
    /// <paramref name="canPrices"/>, and costs and margins unless the reader may see both prices and costs.
    /// </summary>
    public static async Task<GarageAnalyticsDto> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, GarageReportScope scope, DateOnly from, DateOnly to,
        bool allBranches, IReadOnlyCollection<Guid> allowed, bool canPrices, bool canCost, CancellationToken ct)
    {
        var args = Args(companyId, from, to, allBranches, allowed);
        var decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(conn, tx, scope.Currency, ct);
        var notes = scope.NewNotes();

        // Monthly revenue / cost / profit / margin.
        var months = (await RevenueCostAsync(conn, tx, companyId, from, to, allBranches, allowed, BucketMonth, ct))
            .Select(m => new AnalyticsMonthDto(m.Month, m.Jobs,
                canPrices ? m.Revenue : null, canPrices && canCost ? m.Cost : null,
                canPrices && canCost ? m.Revenue - m.Cost : null,
                canPrices && canCost ? GaragePct.One(m.Revenue - m.Cost, m.Revenue) : null))
            .ToList();

        // Revenue is income-account postings, so labour — which no account records — is absent from every
        // month; the note says so.
        if (months.Count > 0)
            notes.Add(LabourNotInMonthsNote);

        // Customer mix: insurance / individual / company / fleet.
        var types = await GroupsAsync(conn, tx, CustomerTypeSql, CustomerTypeSql, null, "Revenue DESC", TopN, args, ct);
        // CustomerTypeSql yields at most five keys, fewer than TopN, so this sum covers all
        // attributed revenue. The shares of makes, customers and cars below are taken against this
        // total too.
        var total = types.Sum(t => t.Revenue);

        // Makes and models the shop works on, keyed by make and model together.
        var makes = await GroupsAsync(conn, tx, "COALESCE(upper(v.make), '') || '|' || COALESCE(upper(v.model), '')",
            "COALESCE(upper(v.make), '')", "NULLIF(upper(v.model), '')", "Revenue DESC, 2", 15, args, ct);
        var customers = await GroupsAsync(conn, tx, "COALESCE(x.party_id::text, '')", "COALESCE(p.name, '')", "p.code", "Revenue DESC, 2", TopN, args, ct);
        var cars = await GroupsAsync(conn, tx, "COALESCE(x.vehicle_id::text, '')", "COALESCE(v.plate_display, '')",
            "NULLIF(btrim(COALESCE(v.make, '') || ' ' || COALESCE(v.model, '')), '')", "Revenue DESC, 2", TopN, args, ct);

        // This local function shadows the static Group and binds the shared total and the price
        // flag.
        AnalyticsGroupDto Group(GroupRow r) => GarageAnalytics.Group(r, total, canPrices);
        UsageFilter Filter(string? kind) =>
            new UsageFilter(from, to, "item", null, kind, null, null, null, allBranches, allowed, TopN, null);

        // Most used services, parts and items on attributed documents.
        var topServices = (await GarageUsage.LoadAsync(conn, tx, companyId, Filter("SERVICE"), ct)).Item1
            .Select(r => new AnalyticsItemDto(r.ItemId, r.ItemCode ?? "", r.ItemName ?? r.Label, r.Qty, r.Jobs,
                canPrices ? r.Sales : null)).ToList();
        var topParts = (await GarageUsage.LoadAsync(conn, tx, companyId, Filter("PART"), ct)).Item1
            .Select(r => new AnalyticsItemDto(r.ItemId, r.ItemCode ?? "", r.ItemName ?? r.Label, r.Qty, r.Jobs,
                canPrices ? r.Sales : null)).ToList();
        var topItems = (await GarageUsage.LoadAsync(conn, tx, companyId, Filter(null), ct)).Item1
            .Select(r => new AnalyticsItemDto(r.ItemId, r.ItemCode ?? "", r.ItemName ?? r.Label, r.Qty, r.Jobs,
                canPrices ? r.Sales : null)).ToList();

        // Labour: sold and clocked hours per technician, when the clock is installed.
        var technicians = new List<AnalyticsTechnicianDto>();
        if (scope.ClockInstalled)
        {
            var p = await GarageProductivity.LoadAsync(conn, tx, companyId, scope.Clock, from, to, allBranches, allowed, ct);
            technicians = p.Technicians.Select(t => new AnalyticsTechnicianDto(t.TechnicianId, t.Name, t.SoldHours, t.ClockedHours, t.EfficiencyPct, t.Jobs)).ToList();
        }
        else
            notes.Add("CLOCK_NOT_INSTALLED");

        // Advisor conversion and job value, one row per advisor.
        var advisors = (await GarageStaffPerformance.AdvisorsAsync(conn, tx, companyId, scope, from, to, decimals, allBranches, allowed, ct))
            .Select(a => new AnalyticsAdvisorDto(a.AdvisorId, a.Name, a.CheckIns, a.ApprovalRatePct,
                canPrices ? a.JobValue : null, canPrices ? a.AvgJobValue : null, canPrices ? a.Invoiced : null))
            .ToList();

        // Bay use over the window; windows longer than a year return no bays.
        var bays = await BaysAsync(conn, tx, companyId, scope, from, to, allBranches, allowed, ct);

        // Repeat customers and their interval. A visit is a submitted job card that was not cancelled.
        var repeat = await RepeatAsync(conn, tx, companyId, from, to, allBranches, allowed, ct);

        // Turnaround and work-in-progress, from the job cards of the window.
        var (turnaround, opened) = await TurnaroundAsync(conn, tx, companyId, from, to, decimals, canPrices, allBranches, allowed, ct);

        // Estimate approval: how soon a customer answers, and how many lines are approved or declined.
        var approval = await ApprovalAsync(conn, tx, companyId, scope, from, to, opened, allBranches, allowed, ct);

        // Ageing: the open garage debtors by days overdue, most owed first.
        var open = await JobMoneyQueries.OpenGarageInvoicesAsync(conn, tx, companyId, allBranches, allowed, ct);
        var ageing = new List<AnalyticsAgeingDto>();
        if (open.Count > 0)
        {
            var info = (await conn.QueryAsync<OpenInvoiceRow>(new CommandDefinition(
                    "SELECT d.id AS Id, d.doc_date AS Date, d.party_id AS PartyId, p.name AS Party\n" +
                    "FROM doc d LEFT JOIN party p ON p.id = d.party_id WHERE d.id = ANY(@Ids)",
                    new { Ids = open.Select(o => o.Item1).ToArray() }, tx, cancellationToken: ct)))
                .ToDictionary(r => r.Id);
            // Open invoices that the lookup did not return are dropped before grouping, so the
            // info indexers below cannot miss. The party name is taken from the first invoice in
            // each group.
            ageing = open.Where(o => info.ContainsKey(o.Item1))
                .GroupBy(o => info[o.Item1].PartyId)
                .Select(g => new AnalyticsAgeingDto(g.Key, info[g.First().Item1].Party ?? "", g.Count(),
                    canPrices ? Bucket(g, "0–30") : null, canPrices ? Bucket(g, "31–60") : null,
                    canPrices ? Bucket(g, "61–90") : null, canPrices ? Bucket(g, ">90") : null,
                    canPrices ? g.Sum(o => o.Item2) : null))
                .OrderByDescending(a => a.Total ?? 0).ThenBy(a => a.Customer, StringComparer.OrdinalIgnoreCase).Take(TopN)
                .ToList();
            // Overdue days run from the invoice date to the scope's Today, so the bucket edges
            // move with the report date.
            decimal Bucket(IEnumerable<(Guid, decimal)> rows, string name) => rows.Where(o =>
                    GarageReportMath.InvoiceBucket(GarageReportMath.DaysBetween(DateOnly.FromDateTime(info[o.Item1].Date), scope.Today)) == name)
                .Sum(o => o.Item2);
        }

        // Collection on the window's garage invoices in the base currency: billed, paid (credit excluded) and outstanding.
        var (invoices, billed, paid) = await conn.QuerySingleAsync<(int, decimal, decimal)>(new CommandDefinition(
            "SELECT count(*)::int, COALESCE(SUM(d.grand_total), 0),\n" +
            "       COALESCE(SUM((SELECT COALESCE(SUM(pay.amount), 0) FROM doc_payment pay WHERE pay.doc_id = d.id AND pay.mode <> 'CREDIT' AND NOT pay.is_deleted)), 0)\n" +
            "FROM doc d\n" +
            "JOIN company co ON co.id = d.company_id AND d.currency = co.base_currency\n" +
            "WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted\n" +
            "  AND " + Talroria.Edge.Api.Garage.GarageSql.ReportedSiLink("d") + " AND d.doc_date BETWEEN @From::date AND @To::date AND (@AllBranches OR d.branch_id = ANY(@Allowed))",
            args, tx, cancellationToken: ct));
        var outstanding = billed - paid;
        var mix = new AnalyticsMixDto(invoices, canPrices ? billed : null, canPrices ? paid : null, canPrices ? outstanding : null,
            canPrices ? GaragePct.One(paid, billed) : null, canPrices ? GaragePct.One(outstanding, billed) : null);

        // The two flags tell the client which figures were masked. Costs count as hidden unless
        // both rights are held.
        return new GarageAnalyticsDto(GarageReportScope.Day(from), GarageReportScope.Day(to), scope.Currency ?? "",
            !canPrices, !(canPrices && canCost),
            scope.AsAtIso, notes, months, types.Select(Group).ToList(), makes.Select(Group).ToList(),
            topServices, topParts, technicians, advisors, bays, repeat, turnaround, approval,
            customers.Select(Group).ToList(), cars.Select(Group).ToList(),
            topItems, ageing, mix);
    }

    /// <summary>
    /// Busiest bays by share of their open hours over the window, with the distinct jobs that stood in each.
    /// Windows of a year or longer return no bays, since every stay in the bay history must be read.
    /// </summary>
    public static async Task<List<AnalyticsBayDto>> BaysAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        GarageReportScope scope, DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        var bays = new List<AnalyticsBayDto>();
        // The window is too long when the day gap reaches 366. For example, 1 Jan to 1 Jan of the
        // next year is a gap of 365 or 366 days, depending on the year. A too-long window gives an
        // empty list, not an error.
        if (to.DayNumber - from.DayNumber >= GarageHistoryReportsMaxDays)
            return bays;
        var stays = await GarageBayHistory.LoadAsync(conn, tx, companyId, scope.Clock, allBranches, allowed, ct);
        var settings = await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct);
        // Bays come from the settings and from the history. A bay since removed from the settings
        // still shows if jobs stood in it. Ordinal Distinct keeps names that differ only in case
        // apart.
        var bayList = settings.Bays.Concat(stays.Select(s => s.Bay)).Distinct(StringComparer.Ordinal).ToList();
        var windowStart = scope.Clock.DayBoundsUtc(from).Item1;
        var windowEnd = scope.Clock.DayBoundsUtc(to).Item2;
        return GarageBayHistory.Utilisation(stays, bayList, scope.Clock, from, to, BucketDay, 8, TopN, scope.AsOf)
            .GroupBy(u => u.Bay)
            .Select(g =>
            {
                var occupied = g.Sum(u => u.OccupiedHours);
                var open = g.Sum(u => u.OpenHours);
                // A stay counts when it overlaps the window in UTC. A stay with no Out is treated
                // as lasting until AsOf. The same job in several stays of one bay is counted once.
                var jobs = stays.Where(s => s.Bay == g.Key && s.In < windowEnd && (s.Out ?? scope.AsOf) >= windowStart)
                    .Select(s => s.JobId).Distinct().Count();
                return new AnalyticsBayDto(g.Key, WorkTime.Round(occupied), WorkTime.Round(open), GaragePct.One(occupied, open), jobs);
            })
            .Where(b => b.OccupiedHours > 0)
            .OrderByDescending(b => b.OccupiedHours)
            .ToList();
    }

    /// <summary>
    /// Repeat customers and their interval. A visit is a submitted job card that was not cancelled; the
    /// interval is the gap in days between successive visits of one vehicle. A customer whose every prior
    /// visit fell before the window still reads as returning — the lag does not know about the window's edge.
    /// </summary>
    public static async Task<AnalyticsRepeatDto> RepeatAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        var visitArgs = Args(companyId, from, to, allBranches, allowed);
        // Customers, Returning and Visits are all filtered to the window here, after the LAG in
        // VisitsCte has already seen earlier visits. A customer whose first card in the window
        // follows a card from before the window therefore counts as returning.
        var repeat = await conn.QuerySingleAsync<RepeatRow>(new CommandDefinition($"""
            WITH {VisitsCte}
            SELECT count(DISTINCT party_id) FILTER (WHERE doc_date BETWEEN @From::date AND @To::date)::int AS Customers,
                   count(DISTINCT party_id) FILTER (WHERE doc_date BETWEEN @From::date AND @To::date AND prev_party IS NOT NULL)::int AS Returning,
                   count(*) FILTER (WHERE doc_date BETWEEN @From::date AND @To::date)::int AS Visits
            FROM v
            """, visitArgs, tx, cancellationToken: ct));
        // One interval per in-window visit that has an earlier visit of the same vehicle. For
        // example, visits on the 1st and the 15th give 14. A vehicle's first ever visit has a null
        // prev_veh and adds no interval.
        var intervals = (await conn.QueryAsync<int>(new CommandDefinition($"""
            WITH {VisitsCte}
            SELECT (doc_date - prev_veh)::int FROM v WHERE doc_date BETWEEN @From::date AND @To::date AND prev_veh IS NOT NULL
            """, visitArgs, tx, cancellationToken: ct))).Select(g => (decimal)g).ToList();
        return new AnalyticsRepeatDto(repeat.Customers, repeat.Returning, GaragePct.One(repeat.Returning, repeat.Customers),
            repeat.Visits, Average(intervals));
    }

    /// <summary>Hours between two instants, fractional, to the report's one decimal.</summary>
    private static decimal Hours(DateTime start, DateTime end) =>
        WorkTime.Hours(new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)),
            new DateTimeOffset(DateTime.SpecifyKind(end, DateTimeKind.Utc)));

    /// <summary>Net sales on job-attributed documents in the window, and the number of distinct jobs they carry.</summary>
    public static async Task<(decimal, int)> JobInvoicingAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        var sql = "WITH " + GarageUsage.ScopeSql("AND d.doc_date BETWEEN @From::date AND @To::date") + "\n" +
            "SELECT COALESCE(SUM(f.net_amount), 0), count(DISTINCT x.job_id)::int\n" +
            "FROM sdx x JOIN fact_sales_line f ON f.doc_id = x.id AND NOT f.is_deleted\n" +
            "WHERE x.job_id IS NOT NULL";
        // Only lines whose document carries a job are summed, so the average job value is net
        // sales ÷ the distinct jobs among them.
        return await conn.QuerySingleAsync<(decimal, int)>(new CommandDefinition(sql,
            Args(companyId, from, to, allBranches, allowed), tx, cancellationToken: ct));
    }

    /// <summary>
    /// Workshop turnaround across the window's job cards. Received is the card's recorded receivedAt;
    /// completed is the latest move to Work done and delivered the latest move to Delivered, both from the
    /// state history. A card without both ends counts only in the total, never under a phantom 0.0 average.
    /// </summary>
    public static async Task<(AnalyticsTurnaroundDto, int)> TurnaroundAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        DateOnly from, DateOnly to, int decimals, bool canPrices, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        var rows = (await conn.QueryAsync<TurnaroundRow>(new CommandDefinition(
            "SELECT CASE WHEN j.extra->>'receivedAt' ~ '^\\d{4}-\\d{2}-\\d{2}T' THEN (j.extra->>'receivedAt')::timestamptz END AS Received,\n" +
            "       h.completed_at AS Completed, h.delivered_at AS Delivered\n" +
            "FROM doc j\n" +
            "LEFT JOIN LATERAL (SELECT max(wh.acted_at) FILTER (WHERE wh.to_state = 'WORK_DONE') AS completed_at,\n" +
            "                          max(wh.acted_at) FILTER (WHERE wh.to_state = 'DELIVERED') AS delivered_at\n" +
            "                   FROM doc_workflow_history wh WHERE wh.doc_id = j.id) h ON TRUE\n" +
            "WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')\n" +
            "  AND COALESCE(j.workflow_state,'') <> 'CANCELLED' AND j.doc_date BETWEEN @From::date AND @To::date\n" +
            "  AND (@AllBranches OR j.branch_id = ANY(@Allowed))",
            Args(companyId, from, to, allBranches, allowed), tx, cancellationToken: ct))).AsList();
        // A card counts only with both ends present and the end not before the start, so a
        // negative span never enters the average. For example, received 08:00 and work done 14:30
        // gives 6.5 hours.
        var toComplete = rows.Where(t => t.Received is not null && t.Completed is not null && t.Completed >= t.Received)
            .Select(t => Hours(t.Received!.Value, t.Completed!.Value)).ToList();
        var toDeliver = rows.Where(t => t.Received is not null && t.Delivered is not null && t.Delivered >= t.Received)
            .Select(t => Hours(t.Received!.Value, t.Delivered!.Value)).ToList();

        var (net, jobs) = await JobInvoicingAsync(conn, tx, companyId, from, to, allBranches, allowed, ct);
        var turnaround = new AnalyticsTurnaroundDto(rows.Count, jobs, canPrices ? AverageJobValue(net, jobs, decimals) : null,
            toComplete.Count, Average(toComplete), Median(toComplete), toDeliver.Count, Average(toDeliver), Median(toDeliver));
        return (turnaround, rows.Count);
    }

    /// <summary>
    /// How soon a customer answers an estimate, and how many lines are approved, from the estimate revisions
    /// issued in the window. Hours to answer run from issue to the first approval or decline on the revision.
    /// Rates count each line once, by its latest decision. Callbacks are counted against the jobs opened.
    /// </summary>
    public static async Task<AnalyticsApprovalDto> ApprovalAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        GarageReportScope scope, DateOnly from, DateOnly to, int opened, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        var w = scope.Clock.DayBoundsUtc(from);
        var bounds = scope.Clock.DayBoundsUtc(to);
        // The window runs from the start of the first local day to the end of the last, converted
        // to UTC and compared half-open, so an issue exactly at End is left out.
        var window = new { CompanyId = companyId, Start = w.Item1.UtcDateTime, End = bounds.Item2.UtcDateTime,
            AllBranches = allBranches, Allowed = allowed.ToArray() };
        var answers = (await conn.QueryAsync<AnswerRow>(new CommandDefinition(
            "SELECT r.issued_at AS IssuedAt,\n" +
            "       (SELECT min(a.recorded_at) FROM garage_line_approval a WHERE a.revision_id = r.id AND NOT a.is_deleted AND a.decision IN ('APPROVED','DECLINED')) AS FirstAt\n" +
            "FROM garage_estimate_revision r JOIN doc jc ON jc.id = r.garage_job_id\n" +
            "WHERE r.company_id = @CompanyId AND NOT r.is_deleted AND r.issued_at >= @Start AND r.issued_at < @End\n" +
            "  AND (@AllBranches OR jc.branch_id = ANY(@Allowed))",
            window, tx, cancellationToken: ct))).AsList();
        // Revisions never answered, or answered before they were issued, stay in answers.Count but
        // add no hours.
        var answerHours = answers.Where(a => a.FirstAt is not null && a.FirstAt >= a.IssuedAt)
            .Select(a => Hours(a.IssuedAt, a.FirstAt!.Value)).ToList();
        var (approved, declined) = await conn.QuerySingleAsync<(int, int)>(new CommandDefinition(
            "WITH latest AS (\n" +
            "  SELECT DISTINCT ON (a.doc_id, a.garage_line_key) a.decision\n" +
            "  FROM garage_line_approval a\n" +
            "  JOIN garage_estimate_revision r ON r.id = a.revision_id AND NOT r.is_deleted AND r.issued_at >= @Start AND r.issued_at < @End\n" +
            "  JOIN doc jc ON jc.id = r.garage_job_id\n" +
            "  WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND (@AllBranches OR jc.branch_id = ANY(@Allowed))\n" +
            "  ORDER BY a.doc_id, a.garage_line_key, a.recorded_at DESC, a.id DESC)\n" +
            "SELECT count(*) FILTER (WHERE decision = 'APPROVED')::int, count(*) FILTER (WHERE decision = 'DECLINED')::int FROM latest",
            window, tx, cancellationToken: ct));
        var callbacks = await GarageComebacks.CountAsync(conn, tx, companyId, from, to, allBranches, allowed, ct);
        // The approval rate only counts lines with a decision. Callbacks are divided by the job
        // cards opened in the window, which the turnaround query counted.
        return new AnalyticsApprovalDto(answers.Count, answerHours.Count, approved, declined, GaragePct.One(approved, approved + declined),
            Average(answerHours), Median(answerHours), opened, callbacks, GaragePct.One(callbacks, opened));
    }

    /// <summary>Insurance / individual / company / fleet over the window, with the top customers.</summary>
    public static async Task<(List<AnalyticsGroupDto>, List<AnalyticsGroupDto>)> CustomerMixAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed, int top, CancellationToken ct)
    {
        var args = Args(companyId, from, to, allBranches, allowed);
        var types = await GroupsAsync(conn, tx, CustomerTypeSql, CustomerTypeSql, null, "Revenue DESC", TopN, args, ct);
        // Only the customer list honours top. The type list always uses TopN, which is enough for
        // every type.
        var customers = await GroupsAsync(conn, tx, "COALESCE(x.party_id::text, '')", "COALESCE(p.name, '')", "p.code", "Revenue DESC, 2", top, args, ct);
        var total = types.Sum(t => t.Revenue);
        // Prices are always passed as visible here, so any masking is left to the caller.
        return (types.Select(t => Group(t, total, true)).ToList(), customers.Select(c => Group(c, total, true)).ToList());
    }

    private sealed class RepeatRow
    {
        public int Customers { get; set; }
        public int Returning { get; set; }
        public int Visits { get; set; }
    }

    private sealed class TurnaroundRow
    {
        public DateTime? Received { get; set; }
        public DateTime? Completed { get; set; }
        public DateTime? Delivered { get; set; }
    }

    private sealed class AnswerRow
    {
        public DateTime IssuedAt { get; set; }
        public DateTime? FirstAt { get; set; }
    }

    private sealed class OpenInvoiceRow
    {
        public Guid Id { get; set; }
        public DateTime Date { get; set; }
        public Guid? PartyId { get; set; }
        public string? Party { get; set; }
    }
}
