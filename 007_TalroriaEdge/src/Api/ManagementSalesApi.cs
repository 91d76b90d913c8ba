/*
 * Serves the owner overview and sales performance analytics routes, and holds the helpers they
 * share. A request first passes the feature gate and the owner access check. Its from/to strings
 * are then parsed into a current period and an equal-length prior period. A pooled connection is
 * opened, and the company's figures are read against both windows. Sales building may swap the
 * persisted sales fact table for a per-request live copy, which is always dropped afterwards.
 * Trend output is padded to fixed runs of weeks and months, so gaps appear as zero points rather
 * than missing ones.
 */
namespace Talroria.Edge.Api;

using System.Diagnostics;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Reports;

/// <summary>
/// Owner overview and sales performance. The question these answer is "what changed", so
/// prior-period comparison is the core.
///
/// Prior period is the equal length immediately before the chosen one. Margin is gross profit
/// over sales.
///
/// Feature-gated under reports analytics.
/// </summary>
internal static partial class ManagementSalesApi
{
    /// <summary>Upper bound on a requested range, about ten years.</summary>
    private const int MaxDays = 366 * 10;

    /// <summary>Current-period date filter, bound to <c>@From</c>/<c>@To</c>.</summary>
    private const string Cur = "f.doc_date BETWEEN @From::date AND @To::date";

    /// <summary>Prior-period date filter, bound to <c>@PFrom</c>/<c>@PTo</c>.</summary>
    private const string Prior = "f.doc_date BETWEEN @PFrom::date AND @PTo::date";

    /// <summary>Company and branch scope on the sales facts.</summary>
    private const string Scope = "f.company_id = @C AND NOT f.is_deleted AND (@Branch::uuid IS NULL OR f.branch_id = @Branch::uuid)";

    /// <summary>Weeks of trend.</summary>
    private const int TrendWeeks = 12;

    /// <summary>Months of trend.</summary>
    private const int TrendMonths = 12;

    /// <summary>Registers the owner overview and sales performance routes.</summary>
    public static void MapManagementSales(this IEndpointRouteBuilder api)
    {
        api.MapGet("analytics/overview", OverviewAsync);
        api.MapGet("analytics/sales", SalesPerformance);
    }

    /// <summary>
    /// Defaults to the first of today's month through today when either bound is blank. The prior
    /// period ends the day before from and has the same inclusive length. For example, a 10-day
    /// range gives a prior period that ends one day before from and starts 9 days before that.
    /// </summary>
    internal static bool TryPeriod(string? from, string? to, DateOnly today,
        out Period period, out string error)
    {
        // Out parameters must be assigned even on failure, so callers may read period only when
        // this returns true.
        period = null!;
        error = "";
        DateOnly f = new(today.Year, today.Month, 1);
        DateOnly t = today;
        // A blank value keeps the default, but a non-blank value that fails to parse is an error
        // rather than being ignored.
        if (!string.IsNullOrWhiteSpace(from) && !TryDate(from, out f))
        {
            error = "from must be a YYYY-MM-DD date.";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(to) && !TryDate(to, out t))
        {
            error = "to must be a YYYY-MM-DD date.";
            return false;
        }
        if (t < f)
        {
            error = "to must not be before from.";
            return false;
        }
        // The count is inclusive, so from equal to to gives 1 day; MaxDays allows up to 3660.
        int days = t.DayNumber - f.DayNumber + 1;
        if (days > MaxDays)
        {
            error = "The period can be at most 10 years.";
            return false;
        }
        DateOnly prevTo = f.AddDays(-1);
        period = new Period(f, t, prevTo.AddDays(-(days - 1)), prevTo, days);
        return true;
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form after trimming, parsed with invariant culture so
    /// results don't depend on server locale.
    /// </summary>
    private static bool TryDate(string? raw, out DateOnly value) =>
        DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Part as a percentage of the whole, rounded to one place; null when the whole is zero.</summary>
    internal static decimal? Pct(decimal part, decimal whole) =>
        whole == 0 ? null : Math.Round(part / whole * 100m, 1, MidpointRounding.AwayFromZero);

    /// <summary>Change against the prior period as a percentage, or null when there is no prior.</summary>
    internal static decimal? ChangePct(decimal now, decimal prior) =>
        prior == 0 ? null : Math.Round((now - prior) / Math.Abs(prior) * 100m, 1,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// No rounding is applied here; a zero or negative count yields null instead of dividing.
    /// </summary>
    private static decimal? Avg(decimal total, int count) =>
        count <= 0 ? null : total / count;


    /// <summary>
    /// Falls back to "Company", currency AED and 2 decimals when the company row, its base currency
    /// or the currency row is absent.
    /// </summary>
    private static async Task<(string Name, string Currency, int Decimals)> CompanyAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var company = await conn.QuerySingleOrDefaultAsync<(string? Name, string? BaseCurrency)>(new CommandDefinition(
            "SELECT name, base_currency FROM company WHERE id = @C", new { C = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        string cur = company.BaseCurrency ?? "AED";
        // The currency code is matched case-insensitively, and only the first non-deleted row is
        // used.
        int decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = UPPER(@Cur) AND NOT is_deleted LIMIT 1",
            new { Cur = cur }, flags: CommandFlags.Buffered, cancellationToken: ct)) ?? 2;
        return (company.Name ?? "Company", cur, decimals);
    }

    /// <summary>Owner overview for the chosen period against the prior one.</summary>
    public static async Task<IResult> OverviewAsync(string? from, string? to,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The checks run in a set order: feature gate, then owner access, then period validation,
        // so an unentitled caller gets the gate response even with bad dates.
        if (ApiErrors.FeatureGate(ent, Feature.ReportsAnalytics) is { } gate) return gate;
        var denied = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Owner overview", ct);
        if (denied is not null) return denied;
        // Today comes from the server's local clock, which sets the default period and the prior
        // window.
        if (!TryPeriod(from, to, DateOnly.FromDateTime(DateTime.Now), out var p, out var err))
            return ApiErrors.Validation(err);

        // Timing starts before the company lookup and connection open, so the elapsed time passed
        // on includes them.
        var sw = Stopwatch.StartNew();
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var result = await Overview(conn, companyId, p, ent.Has(Feature.AccountingLedger), sw, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// Builds one overview tile with change and tone against the prior value. For example, value
    /// 120, prior 100 and higherIsBetter true give change 20.0 and tone "good"; with higherIsBetter
    /// false the tone is "bad".
    /// </summary>
    private static OverviewTile Tile(string key, string label, decimal value, decimal? prior,
        bool? higherIsBetter, string? sub, string route)
    {
        // Change is null when there is no prior value or the prior is zero, because ChangePct
        // returns null for zero.
        decimal? change = prior is decimal u ? ChangePct(value, u) : null;
        string? changeText = prior is not decimal pv ? null : OwnerDigestText.Change(value, prior);
        // The "new" marker is spelled out, and any other text gets a comparison suffix.
        changeText = changeText switch { "new" => "new (nothing in the prior period)", string s => s + " vs prior period", null => null };
        string tone = "flat";
        // Tone stays "flat" when no direction is given, there is no prior value, or the value has
        // not moved.
        if (higherIsBetter.HasValue && prior is decimal o && value != o)
        {
            bool v = higherIsBetter.Value;
            tone = (value > o) == v ? "good" : "bad";
        }
        return new OverviewTile(
            key,
            label,
            value,
            prior,
            change,
            changeText,
            tone,
            sub,
            route);
    }

    /// <summary>
    /// Produces a value-less tile whose reason comes from the first unavailable entry for that
    /// section, or a generic reason.
    /// </summary>
    private static OverviewTile Missing(string key, string label, Run run, string section) =>
        new(key, label, null, null, null, null, "flat",
            run.Unavailable
                .FirstOrDefault(u => u.Section == section)?.Reason ?? "Not available.", null);

    /// <summary>
    /// Unpaid balances on one side of the ledger and the part of it overdue at a point in
    /// time. The balance is what is still open on submitted or amended documents that are not
    /// deleted; the overdue part is the same, but only on documents past their due date (or,
    /// without one, their document date).
    /// </summary>
    private static async Task<OpenItems> OpenItemsAsync(NpgsqlConnection conn, Guid companyId,
        DateOnly asOf, bool receivable, CancellationToken ct)
    {
        // The signs flip by side: a receivable's balance grows with debits and is settled by
        // credits, while a payable's is the reverse.
        string debitSide = receivable ? "og.debit - og.credit" : "og.credit - og.debit";
        string creditSide = receivable ? "g.credit - g.debit" : "g.debit - g.credit";
        string accType = receivable ? "Receivable" : "Payable";
        string docType = receivable ? "SI" : "PI";
        // Age is days from the due date (or document date) to asOf, so overdue means strictly past
        // due. Only settlements dated on or before asOf reduce a document, and documents with no
        // positive balance are left out of every total and count. The interpolated fragments come
        // only from the fixed literals above, while the company and date go in as bound
        // parameters.
        var r = await conn.QuerySingleAsync<(decimal Outstanding, decimal Overdue, long OverdueCount)>(new CommandDefinition(
$@"SELECT COALESCE(SUM(t.outstanding), 0),
       COALESCE(SUM(t.outstanding) FILTER (WHERE t.age > 0), 0),
       COUNT(*) FILTER (WHERE t.age > 0)
FROM (
  SELECT (@D::date - COALESCE(d.due_date, d.doc_date)) AS age,
         COALESCE((SELECT SUM({debitSide}) FROM gl_entry og JOIN account oa ON oa.id = og.account_id
                   WHERE og.doc_id = d.id AND oa.account_type = '{accType}' AND NOT og.is_deleted), 0)
         - COALESCE((SELECT SUM({creditSide}) FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc kd ON kd.id = g.doc_id
                   WHERE g.against_doc_id = d.id AND a.account_type = '{accType}' AND NOT g.is_deleted
                     AND kd.doc_date <= @D::date), 0) AS outstanding
  FROM doc d
  WHERE d.company_id = @C AND d.doc_type = '{docType}' AND d.party_id IS NOT NULL
    AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date <= @D::date
) t WHERE t.outstanding > 0",
            new { C = companyId, D = Iso(asOf) }, flags: CommandFlags.Buffered, cancellationToken: ct));
        return new OpenItems(r.Outstanding, r.Overdue, (int)r.OverdueCount);
    }

    /// <summary>
    /// Any basis other than "live" reads the persisted fact_sales_line table.
    /// </summary>
    internal static async Task<SalesPerformanceResult> BuildSalesAsync(NpgsqlConnection conn,
        Guid companyId, Period p, Guid? branchId, decimal targetMargin, Stopwatch sw, CancellationToken ct, string basis = "frozen")
    {
        string src = "fact_sales_line";
        string? temp = null;
        try
        {
            // "live" reads a per-request copy of the sales facts, dropped again afterwards.
            if (basis == "live")
            {
                // The live copy must span from the earliest date any section reads, so
                // prior-period and trend figures come from the same source.
                temp = await CostBasis.BuildLiveFactsAsync(conn, companyId,
                    FactFrom(p), p.To, branchId, ct);
                src = temp;
            }
            return await SalesPerformanceAsync(conn, src, ct, p, targetMargin, companyId, branchId, basis, sw);
        }
        finally
        {
            // Dropping in finally removes the temporary table even when building the result
            // throws.
            if (temp != null) await CostBasis.DropAsync(conn, temp);
        }
    }

    /// <summary>The earliest date read: the prior period start, the first trend week or the first trend month.</summary>
    private static DateOnly FactFrom(Period p) =>
        new[] { p.PriorFrom, TrendWeeksFrom(p.To), TrendMonthsFrom(p.To) }.Min();

    /// <summary>Monday of the week containing <paramref name="d"/>.</summary>
    private static DateOnly WeekStart(DateOnly d) =>
        d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>
    /// With 12 weeks this goes back 77 days from the Monday of to's week, so the last bucket is the
    /// week containing to.
    /// </summary>
    private static DateOnly TrendWeeksFrom(DateOnly to) => WeekStart(to).AddDays(-(TrendWeeks - 1) * 7);
    /// <summary>
    /// Starts 11 months before to's month, giving 12 month buckets ending with to's month.
    /// </summary>
    private static DateOnly TrendMonthsFrom(DateOnly to) =>
        new DateOnly(to.Year, to.Month, 1).AddMonths(-(TrendMonths - 1));

    /// <summary>
    /// Rows with no salesman are grouped under an empty id and reported with a null id. Each
    /// salesman keeps the top 10 items by sales, with ties broken by code, and the list is cut to
    /// the top 15 salesmen. An item's share is given only when both its sales and the salesman's
    /// total are positive.
    /// </summary>
    private static List<SalesmanItems> BuildItemsBySalesman(List<SalesmanItemDbRow> rows) =>
        rows.GroupBy(r => r.SalesmanId ?? Guid.Empty)
            .Select(g =>
            {
                decimal sales = g.Sum(r => r.Sales);
                decimal gp = g.Sum(r => r.Gp);
                var items = g.OrderByDescending(r => r.Sales).ThenBy(r => r.Code).Take(10)
                    .Select(r => new SalesmanItemRow(r.ItemId, r.Code, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), r.Qty,
                        sales > 0 && r.Sales > 0 ? Pct(r.Sales, sales) : null))
                    .ToList();
                // The salesman name is taken from the group's first row.
                return new SalesmanItems(g.Key == Guid.Empty ? null : g.Key, g.First().Salesman,
                    sales, gp, Pct(gp, sales), items);
            })
            .Where(x => x.Sales != 0 || x.Items.Count > 0)
            .OrderByDescending(x => x.Sales)
            .Take(15)
            .ToList();

    /// <summary>
    /// Emits exactly 12 weekly and 12 monthly points, oldest first, ending at to. The dictionaries
    /// must be keyed "yyyy-ww" by ISO year and week and "yyyy-MM" by month; a missing key yields
    /// zero sales, zero lines and a null margin.
    /// </summary>
    internal static SalesTrend BuildTrend(DateOnly to,
        IReadOnlyDictionary<string, (string Label, decimal Sales, decimal Gp, long Lines)> weeks,
        IReadOnlyDictionary<string, (string Label, decimal Sales, decimal Gp, long Lines)> months)
    {
        var outW = new List<SalesTrendPoint>();
        DateOnly firstWeek = WeekStart(to).AddDays(-(TrendWeeks - 1) * 7);
        for (int i = 0; i < TrendWeeks; i++)
        {
            DateOnly d = firstWeek.AddDays(i * 7);
            var wkDt = d.ToDateTime(TimeOnly.MinValue);
            // The ISO week-year is used, not the calendar year, because a Monday in late December
            // can fall in week 01 of the next ISO year.
            var year = ISOWeek.GetYear(wkDt);
            var week = ISOWeek.GetWeekOfYear(wkDt);
            string key = $"{year:0000}-{week:00}";
            // A missing key leaves the default tuple, so absent weeks show as zero rather than
            // being skipped.
            weeks.TryGetValue(key, out var a);
            outW.Add(new SalesTrendPoint(key, d.ToString("dd MMM", CultureInfo.InvariantCulture),
                a.Sales, a.Gp, a.Sales == 0 ? null : Pct(a.Gp, a.Sales), (int)a.Lines));
        }

        var outM = new List<SalesTrendPoint>();
        DateOnly firstMonth = new DateOnly(to.Year, to.Month, 1).AddMonths(-(TrendMonths - 1));
        for (int i = 0; i < TrendMonths; i++)
        {
            DateOnly m = firstMonth.AddMonths(i);
            string key = m.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // Months follow the same rule: no entry gives a zero point with a null margin.
            months.TryGetValue(key, out var a);
            outM.Add(new SalesTrendPoint(key, m.ToString("MMM yy", CultureInfo.InvariantCulture),
                a.Sales, a.Gp, a.Sales == 0 ? null : Pct(a.Gp, a.Sales), (int)a.Lines));
        }
        return new SalesTrend(outW, outM);
    }
}
