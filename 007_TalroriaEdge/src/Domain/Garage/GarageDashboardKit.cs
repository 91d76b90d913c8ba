using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>The kit knows no kit SHAPES: a cell is key+value, a pulse is an enum, a list is rows.
/// Composers build instances and choose which lists are worth their rows.</summary>
public static class GarageDashboardKit
{
    public const string Up = "UP", Down = "DOWN", NoDirection = "NONE";
    public const string Money = "money", Count = "count", Pct = "pct", Days = "days", Hours = "hours", Text = "text";
    public const string AfterLabour = "AFTER_LABOUR", BeforeLabour = "BEFORE_LABOUR";
    public const int ShortList = 5;

    /// <summary>The delta WITH its win direction. <c>previous</c> is carried alongside the value, so the
    /// client can draw both; with no value there is no delta.</summary>
    public static DashKpiDto Kpi(string key, string unit, decimal? value, decimal? previous, string good,
        string? basis = null, string? report = null)
    {
        // Without a current value there is no delta, even if a previous value exists.
        var d = value is { } v ? GarageDashboardPeriods.Delta(v, previous) : new DashboardDelta(null, null);
        return new DashKpiDto(key, unit, value, previous, d.Absolute, d.Pct, good, basis, report);
    }

    /// <summary>A ranked row.</summary>
    public static DashRowDto Row(string kind, string id, string title, string? sub = null,
        decimal? value = null, string unit = Text, string? tag = null) =>
            new(kind, id, title, sub, value, unit, tag);

    /// <summary>A list is hidden when it has nothing - an empty headed box is noise.</summary>
    public static DashListDto? List(string key, int total, string report, IReadOnlyList<DashRowDto> rows) =>
        total <= 0 || rows.Count <= 0 ? null : new DashListDto(key, total, report, rows);

    public static DashPeriodDto PeriodDto(DashboardPeriod p) =>
        new(p.Key, GarageReportScope.Day(p.From), GarageReportScope.Day(p.To), GarageReportScope.Day(p.PrevFrom),
            GarageReportScope.Day(p.PrevTo), p.Days);

    /// <summary>
    /// Null lists are filtered out. The order of the remaining lists is kept.
    /// </summary>
    public static List<DashListDto> Lists(params DashListDto?[] lists) => lists.OfType<DashListDto>().ToList();

    // ---- one pass of the truth readers over a window, shared by headline/profit/receivables ---------
    public sealed record OpenInvoice(Guid InvoiceId, decimal Outstanding, int Days, Guid? PartyId, string Party);

    public static async Task<PeriodFacts> FactsAsync(DashContext c, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Revenue and cost in one call over the whole range ("all").
        var rows = await GarageAnalytics.RevenueCostAsync(c.Conn, c.Tx, c.CompanyId, from, to, c.AllBranches, c.Allowed,
            "all", ct);
        // The "all" call returns the range in one grouping. Summing still covers it if several
        // rows come back.
        decimal revenue = rows.Sum(r => r.Revenue), cost = rows.Sum(r => r.Cost);
        // Labour cost of the jobs invoiced in range, added to cost when there is any.
        var jobIds = (await c.Conn.QueryAsync<Guid>(new CommandDefinition(
            $"SELECT DISTINCT COALESCE(d.garage_job_id, {GarageSql.SiJobLink("d")})\r\nFROM doc d\r\nWHERE d.company_id = @C AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted\r\n  AND d.doc_date BETWEEN @From::date AND @To::date AND (@All OR d.branch_id = ANY(@Allowed))\r\n  AND COALESCE(d.garage_job_id, {GarageSql.SiJobLink("d")}) IS NOT NULL",
            new
            {
                C = c.CompanyId,
                From = from.ToDateTime(TimeOnly.MinValue),
                To = to.ToDateTime(TimeOnly.MinValue),
                All = c.AllBranches, Allowed = c.Allowed.ToArray()
            },
            c.Tx, cancellationToken: ct))).ToArray();
        // With no invoiced jobs the labour reader is not called, and labour is zero.
        var labourCost = jobIds.Length == 0
            ? new Dictionary<Guid, JobLabourResult>()
            : (await Data.Garage.GarageLabourCostReader.LoadAsync(c.Conn, c.Tx, c.CompanyId, jobIds, c.Scope.AsOf, ct, c.Scope.ClockInstalled))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        decimal labourCostTotal = labourCost.Values.Sum(l => l.Cost);

        // The insurance job ids are loaded once and shared by both sales readers, so sales and
        // jobs use the same split.
        var insuranceJobs = await GarageSalesReports.InsuranceJobIdsAsync(c.Conn, c.Tx, c.CompanyId, c.Scope.InsuranceInstalled, ct);
        var sales = await GarageSalesReports.LoadAsync(c.Conn, c.Tx, c.CompanyId, from, to, c.Scope.Currency,
            c.AllBranches, c.Allowed, "ALL", insuranceJobs, ct);
        var jobs = await GarageSalesReports.LoadJobsAsync(c.Conn, c.Tx, c.CompanyId, from, to, c.Scope,
            c.AllBranches, c.Allowed, "ALL", insuranceJobs, ct);
        var (jobsNet, jobsInvoiced) = await GarageAnalytics.JobInvoicingAsync(c.Conn, c.Tx, c.CompanyId, from, to,
            c.AllBranches, c.Allowed, ct);
        int comebacks = await GarageComebacks.CountAsync(c.Conn, c.Tx, c.CompanyId, from, to, c.AllBranches, c.Allowed, ct);
        // Credit notes are left out, so this is the gross of sales invoices only.
        decimal invoiced = sales.Invoices.Where(i => i.Kind != "CREDIT").Sum(i => i.Gross);
        // The share paid is what was invoiced less what those invoices still have open.
        decimal stillOpen = await OpenOnInvoicesDatedAsync(c, from, to, ct);
        // This can come out negative or above the invoiced total, which is why it is clamped when
        // the facts are built.
        var inPeriod = invoiced - stillOpen;
        // Money paid back in the period comes off the payments.
        decimal paidBack = await GarageDayClose.PaidBackAsync(c.Conn, c.Tx, c.CompanyId, from, to,
            c.Scope.Currency, c.AllBranches, c.Allowed, ct);
        return new PeriodFacts(revenue, cost, labourCostTotal,
            labourCostTotal > 0 ? AfterLabour : BeforeLabour,
            jobs.ReceivedDays.Count, jobs.Deliveries.Count,
            invoiced, sales.Payments.Sum(p => p.Amount) - paidBack, jobsNet, jobsInvoiced, comebacks,
            Math.Clamp(inPeriod, 0, Math.Max(invoiced, 0)));
    }

    /// <summary>The open balance of the open garage invoices dated in the period.</summary>
    public static async Task<decimal> OpenOnInvoicesDatedAsync(DashContext c, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var open = await JobMoneyQueries.OpenGarageInvoicesAsync(c.Conn, c.Tx, c.CompanyId, c.AllBranches, c.Allowed, ct);
        // With nothing open, the date query is skipped and the balance is zero.
        if (open.Count == 0) return 0;
        // Filtering by date in SQL, scoped to the open ids.
        var inPeriod = (await c.Conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT d.id FROM doc d WHERE d.id = ANY(@Ids) AND d.doc_date BETWEEN @From::date AND @To::date",
            new { Ids = open.Select(o => o.DocId).ToArray(), From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue) },
            c.Tx, cancellationToken: ct))).ToHashSet();
        // Only open invoices dated inside the window contribute their outstanding amount.
        return open.Where(o => inPeriod.Contains(o.DocId)).Sum(o => o.Outstanding);
    }

    /// <summary>Settled share of the invoiced book.</summary>
    public static decimal? PaidShare(PeriodFacts f) => GaragePct.One(f.PaidOnInvoices, f.Invoiced);

    /// <summary>The profit ladder's two rungs: what was sold against what it cost, and what is
    /// left once the labour is counted too.</summary>
    public static decimal GrossProfit(PeriodFacts f, bool afterLabour) => f.Revenue - f.Cost - (afterLabour ? f.Labour : 0);
    /// <summary>
    /// Margin is profit over revenue. For example, revenue 1000, cost 600 and labour 100 give 40%
    /// before labour and 30% after.
    /// </summary>
    public static decimal? GrossMarginPct(PeriodFacts f, bool afterLabour) => GaragePct.One(GrossProfit(f, afterLabour), f.Revenue);

    /// <summary>An account's debits less its credits as at the close of a day.</summary>
    public static Task<decimal> BalanceAsOfAsync(DashContext c, string[] accountTypes, DateOnly asOf, CancellationToken ct) =>
        c.Conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM(g.debit - g.credit), 0)\r\nFROM gl_entry g\r\nJOIN account a ON a.id = g.account_id AND a.account_type = ANY(@Types)\r\nJOIN doc d ON d.id = g.doc_id\r\nWHERE g.company_id = @C AND NOT g.is_deleted AND d.doc_date <= @AsOf::date",
            new { C = c.CompanyId, Types = accountTypes, AsOf = asOf.ToDateTime(TimeOnly.MinValue) },
            c.Tx, cancellationToken: ct));

    /// <summary>Money owed to the business as at a day: the balance of the receivable accounts.</summary>
    public static Task<decimal> ReceivablesAsOfAsync(DashContext c, DateOnly asOf, CancellationToken ct) =>
        BalanceAsOfAsync(c, ["Receivable"], asOf, ct);

    // ---- the trend pair: one bar row, one line row --------

    /// <summary>Buckets and raw bucket totals for the window's trend, once:
    /// <see cref="RevenueTrendAsync"/> and <see cref="MarginTrendAsync"/> both drive off this.</summary>
    public static async Task<(IReadOnlyList<DashboardBucket> Buckets, decimal[] Revenue, decimal[] Cost)> RevenueBucketsAsync(
        DashContext c, CancellationToken ct)
    {
        var (from, to) = GarageDashboardPeriods.TrendRange(c.Period);
        var buckets = GarageDashboardPeriods.Buckets(from, to);
        var totals = await GarageAnalytics.RevenueCostAsync(c.Conn, c.Tx, c.CompanyId, from, to, c.AllBranches, c.Allowed,
            "day", ct);
        var revenue = new decimal[buckets.Count];
        var cost = new decimal[buckets.Count];
        // Rows come keyed by day as "yyyy-MM-dd". A key that does not parse, or a day outside
        // every bucket, is dropped instead of failing the trend.
        foreach (var r in totals)
            if (DateOnly.TryParseExact(r.Month, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d) && GarageDashboardPeriods.IndexOf(buckets, d) is var i and >= 0)
            {
                // Several days can fall into one bucket, so their totals are added, not assigned.
                revenue[i] += r.Revenue;
                cost[i] += r.Cost;
            }
        return (buckets, revenue, cost);
    }

    public static async Task<DashTrendDto> RevenueTrendAsync(DashContext c, CancellationToken ct)
    {
        var (buckets, revenue, cost) = await RevenueBucketsAsync(c, ct);
        // The cost series is only filled when the context allows cost to be shown. Otherwise both
        // its label and its values are null.
        return new DashTrendDto("Revenue and cost", Money, "Revenue", c.Cost ? "Cost" : null,
            buckets.Select((b, i) => new DashPointDto(b.Label, revenue[i], c.Cost ? cost[i] : null)).ToList());
    }

    public static async Task<DashTrendDto> MarginTrendAsync(DashContext c, CancellationToken ct)
    {
        var (buckets, revenue, cost) = await RevenueBucketsAsync(c, ct);
        // The facts' rule - margin is profit over REVENUE - so this line and the tile say the same thing.
        return new DashTrendDto("Gross margin trend", Pct, "Gross margin", null,
            buckets.Select((b, i) => new DashPointDto(b.Label, GaragePct.One(revenue[i] - cost[i], revenue[i]), null)).ToList());
    }

    // ---- clock shapelets -----------------------------------------------------------------------

    public static async Task<IReadOnlyList<LabourHoursRow>> TechnicianRowsAsync(DashContext c, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Without a clock there are no technician hours to show.
        if (!c.Scope.ClockInstalled) return [];
        var set = await GarageWorkSetReader.LoadAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, from, to,
            null, null, null, null, c.AllBranches, c.Allowed, ct);
        return await GarageLabourHours.ByClockAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, from, to,
            "technician", null, null, set, c.AllBranches, c.Allowed, c.Decimals, ct);
    }

    /// <summary>Whole-shop attendance share: clocked ÷ present.</summary>
    public static decimal? UtilisationPct(IEnumerable<LabourHoursRow> rows)
    {
        var list = rows.ToList();
        // Clocked hours over present hours across all technicians. For example, 30 clocked out of
        // 40 present is 75%.
        return GaragePct.One(list.Sum(r => r.Clocked), list.Sum(r => r.Present));
    }

    // ---- SQL shapelets used by every slice (kept here so each composer stays declarative) ------------

    const string CloseEvent = "garage.day.close";

    /// <summary>Day closes in range, one row per closed day: count plus summed mode variance. A record
    /// marked as a reopen is not counted as a close.</summary>
    public static async Task<IReadOnlyList<DayCloseRow>> DayClosesAsync(DashContext c, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The latest record per entity and day.
        var rows = (await c.Conn.QueryAsync<(string Date, string Data)>(new CommandDefinition(
            "SELECT DISTINCT ON (a.entity_id, a.data->>'date') a.data->>'date', a.data::text\r\nFROM audit_log a\r\nWHERE a.company_id = @C AND a.event = @Event AND NOT a.is_deleted AND a.data->>'date' BETWEEN @From AND @To\r\nORDER BY a.entity_id, a.data->>'date', a.at DESC, a.id DESC",
            new { C = c.CompanyId, Event = CloseEvent, From = GarageReportScope.Day(from), To = GarageReportScope.Day(to) },
            c.Tx, cancellationToken: ct))).ToList();
        var byDay = new Dictionary<DateOnly, (int Closes, decimal Variance)>();
        foreach (var (day, json) in rows)
        {
            if (!DateOnly.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.None, out var d))
            {
                // A date that does not parse cannot be placed on a day, so the row is dropped.
                continue;
            }

            try
            {
                using var j = System.Text.Json.JsonDocument.Parse(json);
                // The newest record for the day is a reopen, so the day counts as not closed and
                // adds no variance.
                if (j.RootElement.TryGetProperty("reopen", out var ro) && ro.ValueKind == System.Text.Json.JsonValueKind.True)
                {
                    continue;
                }
                decimal variance = 0;
                if (j.RootElement.TryGetProperty("modes", out var modes) && modes.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var m in modes.EnumerateArray())
                    {
                        // Variances that are missing or not numbers add nothing. They do not fail
                        // the row.
                        if (m.TryGetProperty("variance", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number)
                        {
                            variance += v.GetDecimal();
                        }
                    }
                }

                // A day not seen yet starts at (0, 0). Several entities closing the same date add
                // up into one row.
                var prior = byDay.GetValueOrDefault(d);
                byDay[d] = (prior.Closes + 1, prior.Variance + variance);
            }
            catch (System.Text.Json.JsonException)
            {
                // A row that will not parse is skipped - a malformed close must not blank the whole strip.
            }
        }

        // Rows come out in ascending date order, one per day.
        return byDay.OrderBy(kv => kv.Key)
            .Select(kv => new DayCloseRow(kv.Key, kv.Value.Closes, kv.Value.Variance)).ToList();
    }

    /// <summary>True when today has takings but no effective close - the right to draw the reminder.</summary>
    public static async Task<bool> DayNotClosedAsync(DashContext c, CancellationToken ct)
    {
        var today = c.Scope.Today;
        var day = await GarageDayClose.LoadAsync(c.Conn, c.Tx, c.CompanyId, today, c.Scope.Currency,
            null, c.AllBranches, c.Allowed, ct, null);
        // With no receipts and no refunds today there is nothing to cash up, so no reminder is
        // shown whether or not a close exists.
        if ((decimal)day.Receipts <= 0 && (decimal)day.Refunds <= 0)
        {
            return false;
        }
        var closes = await DayClosesAsync(c, today, today, ct);
        // A day with only reopened or unparseable records counts as not closed.
        return closes.Sum(r => r.Closes) <= 0;
    }

    /// <summary>Open garage invoices with aging and the customer attached.</summary>
    public static async Task<IReadOnlyList<OpenInvoice>> OpenInvoicesAsync(DashContext c, CancellationToken ct)
    {
        var open = await JobMoneyQueries.OpenGarageInvoicesAsync(c.Conn, c.Tx, c.CompanyId, c.AllBranches, c.Allowed, ct);
        if (open.Count == 0) return [];
        var info = (await c.Conn.QueryAsync<(Guid Id, DateTime At, Guid? PartyId, string? Name)>(new CommandDefinition(
            "SELECT d.id, d.doc_date, d.party_id, p.name FROM doc d LEFT JOIN party p ON p.id = d.party_id WHERE d.id = ANY(@Ids)",
            new { Ids = open.Select(o => o.DocId).ToArray() }, c.Tx, cancellationToken: ct))).ToDictionary(r => r.Id);
        // An open invoice with no matching document row is left out. Age in days runs from the
        // document date to the scope's today.
        return open.Where(o => info.ContainsKey(o.DocId)).Select(o => new OpenInvoice(
            o.DocId, o.Outstanding, GarageReportMath.DaysBetween(DateOnly.FromDateTime(info[o.DocId].At), c.Scope.Today),
            info[o.DocId].PartyId, info[o.DocId].Name!)).ToList();
    }

    /// <summary>On-time: delivered in range with a promise, delivered on or before the promised day.</summary>
    public static async Task<(int Promised, int OnTime)> OnTimeAsync(DashContext c, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Boundaries of the local days, in UTC.
        var first = c.Scope.DayBoundsUtc(from).Start;
        // The window is half-open, from the start of the first local day up to but not including
        // the start of the day after the last one.
        var last = c.Scope.DayBoundsUtc(to).End;
        var rows = (await c.Conn.QueryAsync<(DateTime Delivered, string? Promised)>(new CommandDefinition(
            "SELECT max(wh.acted_at), j.extra->>'promisedAt'\r\nFROM doc_workflow_history wh JOIN doc j ON j.id = wh.doc_id\r\nWHERE j.company_id = @C AND j.doc_type = 'JC' AND NOT j.is_deleted AND wh.to_state = 'DELIVERED'\r\n  AND wh.acted_at >= @S AND wh.acted_at < @E AND (@All OR j.branch_id = ANY(@Allowed))\r\nGROUP BY j.id, j.extra->>'promisedAt'",
            new { C = c.CompanyId, S = first.UtcDateTime, E = last.UtcDateTime,
                  All = c.AllBranches, Allowed = c.Allowed.ToArray() }, c.Tx, cancellationToken: ct))).ToList();
        // Both the delivery and the promise are compared as local days.
        int promised = 0, onTime = 0;
        foreach (var r in rows)
        {
            // Jobs with no promise, or a promise that does not parse, are left out of both counts.
            // A promise written without an offset is read as UTC.
            if (r.Promised is null || !DateTimeOffset.TryParse(r.Promised, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var due)) continue;
            promised++;
            // The delivery stamp is marked as UTC before conversion, so both sides are compared as
            // local dates. A delivery any time on the promised day counts as on time.
            if (c.Scope.LocalDate(new DateTimeOffset(DateTime.SpecifyKind(r.Delivered, DateTimeKind.Utc))) <= c.Scope.LocalDate(due)) onTime++;
        }
        return (promised, onTime);
    }

    /// <summary>Workshop job cards for the situation list, up to 5000 rows.</summary>
    public static async Task<IReadOnlyList<JobBoardRow>> OpenJobsAsync(DashContext c, CancellationToken ct)
    {
        // The job board is capped at 5000 rows.
        var result = await GarageJobBoard.LoadAsync(c.Conn, c.Tx, c.CompanyId,
            new JobBoardFilter(null, null, false, null, true, "ALL", null, null, null, false, 5000, false, true),
            c.AllBranches, c.Allowed, c.Scope, ct);
        return result.Rows;
    }

    public static string JobNo(JobBoardRow r) => r.DocNo;
    /// <summary>
    /// Plate and customer name are joined by " · ". Blank parts are dropped, so a car with no plate
    /// shows only the name.
    /// </summary>
    public static string Car(JobBoardRow r) => string.Join(" · ", new[] { r.Plate, r.PartyName }.Where(x => !string.IsNullOrWhiteSpace(x)));
}
