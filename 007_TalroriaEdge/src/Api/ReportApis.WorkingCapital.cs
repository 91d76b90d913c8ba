/*
 * Builds a working-capital and inventory-health report for the active company as of one date. The
 * endpoint method checks the feature gate and owner-analytics access, parses the date, then runs
 * several SQL queries in sequence on one open connection: trailing-year sales flows, balances as
 * of the date, the top dead-stock items and their totals, per-item ABC data, and a stock-out
 * estimate for A items. In memory it derives the cycle days, per-item actions and ABC buckets,
 * then packs everything with the elapsed time into one WorkingCapitalResult. The private row
 * classes receive query columns that Dapper maps by alias name.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Working Capital &amp; Inventory Health (Reports ▸ Management ▸ Capital): the cash cycle
/// in days, the dead stock and its cash value, and an ABC review by gross profit over the
/// trailing year for the active company.
/// </summary>
internal static class WorkingCapitalApi
{
    public static async Task<IResult> WorkingCapitalAsync(
        WorkingCapitalRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The checks run in order (feature gate, then owner access, then date format), so a caller
        // without the feature gets the gate error whatever date they send.
        if (ApiErrors.FeatureGate(ent, Feature.ReportManagementKpi) is { } gate) return gate;

        var denied = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Working capital", ct);
        if (denied is not null) return denied;

        // TryDate trims the input and accepts only exact yyyy-MM-dd, so a null or blank asOf also
        // returns this validation error.
        if (!TryDate(req.AsOf, out var asOf))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        // Subtracting 364 days makes the inclusive BETWEEN windows span 365 calendar days, asOf
        // included, which matches the 365 divisor used for daily rates.
        var from = asOf.AddDays(-364);
        // The queries share this anonymous parameter object; Days is subtracted from a date in the
        // dead-stock SQL, giving the cutoff date for "no recent sale".
        var p = new { CompanyId = companyId, AsOf = Iso(asOf), From = Iso(from), Days = req.DeadStockDays };

        await using var conn = await db.OpenConnectionAsync(ct);

        // Flows over the trailing year.
        const string flowSql = """
            SELECT COALESCE(SUM(net_amount), 0) AS Revenue,
                   COALESCE(SUM(cost_amount), 0) AS Cogs,
                   COALESCE(SUM(gross_profit), 0) AS Gp
            FROM fact_sales_line
            WHERE company_id = @CompanyId AND NOT is_deleted AND doc_date BETWEEN @From::date AND @AsOf::date
            """;
        // The aggregate query returns exactly one row, and COALESCE turns a year with no sales
        // into zeros, so the flows read 0 rather than null.
        var flow = await conn.QuerySingleAsync<(decimal Revenue, decimal Cogs, decimal Gp)>(
            new CommandDefinition(flowSql, p, cancellationToken: ct));

        // Balance-sheet balances as of the date.
        const string balSql = """
            SELECT
              COALESCE((SELECT SUM(sl.value_delta) FROM stock_ledger sl JOIN doc d ON d.id = sl.doc_id
                        WHERE sl.company_id = @CompanyId AND NOT sl.is_deleted AND d.doc_date <= @AsOf::date), 0) AS Inventory,
              COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                        JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND a.account_type = 'Receivable'
                          AND d.doc_date <= @AsOf::date), 0) AS Receivable,
              COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
                        JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND a.account_type = 'Payable'
                          AND d.doc_date <= @AsOf::date), 0) AS Payable
            """;
        // Unlike the flows, these balances have no lower date bound: each is the running total of
        // every posting up to asOf. Receivable sums debit minus credit and payable sums credit
        // minus debit, so both come out positive in the usual case.
        var bal = await conn.QuerySingleAsync<(decimal Inventory, decimal Receivable, decimal Payable)>(
            new CommandDefinition(balSql, p, cancellationToken: ct));

        // Days divides each balance by a daily flow; for example, inventory 100,000 against COGS
        // 365,000 gives 100,000 / 1,000 = 100 days, and a zero or negative flow gives 0.
        int invDays = Days(bal.Inventory, flow.Cogs);
        int arDays = Days(bal.Receivable, flow.Revenue);
        int apDays = Days(bal.Payable, flow.Cogs);
        // Cash conversion cycle: for example, 100 inventory days plus 40 receivable days minus 30
        // payable days gives 110.
        int ccc = invDays + arDays - apDays;
        decimal cashLocked = MoneyMath.Round2(bal.Inventory + bal.Receivable - bal.Payable);
        // One day of COGS, for example 365,000 / 365 = 1,000; the tip uses it as the cash released
        // per day cut from the cycle.
        decimal valueOfOneDay = flow.Cogs > 0 ? MoneyMath.Round2(flow.Cogs / 365m) : 0;

        // Dead / slow-moving stock: on-hand items with no sale within the threshold.
        const string deadSql = """
            SELECT it.id::text AS ItemId, concat_ws(' ', it.code, it.name) AS Item,
                   s.qty AS Qty, s.value AS Value,
                   s.last_sold AS LastSold, s.expiry AS Expiry,
                   s.sold_year AS SoldYear
            FROM item it
            JOIN LATERAL (
              SELECT COALESCE(SUM(sl.qty_in - sl.qty_out), 0) AS qty,
                     COALESCE(SUM(sl.value_delta), 0) AS value,
                     (SELECT MAX(f.doc_date) FROM fact_sales_line f
                      WHERE f.item_id = it.id AND NOT f.is_deleted AND f.doc_date <= @AsOf::date) AS last_sold,
                     (SELECT MIN(l.expiry_date) FROM doc_line l JOIN doc d2 ON d2.id = l.doc_id
                      WHERE l.item_id = it.id AND NOT l.is_deleted AND l.expiry_date >= @AsOf::date
                        AND d2.status IN ('SUBMITTED','AMENDED')) AS expiry,
                     (SELECT COALESCE(SUM(f.qty), 0) FROM fact_sales_line f
                      WHERE f.item_id = it.id AND NOT f.is_deleted AND NOT f.is_return
                        AND f.doc_date BETWEEN @From::date AND @AsOf::date) AS sold_year
              FROM stock_ledger sl WHERE sl.item_id = it.id AND NOT sl.is_deleted) s ON true
            WHERE it.company_id = @CompanyId AND it.is_active AND NOT it.is_deleted
              AND s.value > 0
              AND (s.last_sold IS NULL OR s.last_sold < (@AsOf::date - @Days))
            ORDER BY s.value DESC
            LIMIT 25
            """;
        // Only items with positive stock value and no sale after asOf minus Days (or no sale at
        // all) qualify, sorted by value, at most 25. last_sold looks back without a lower bound,
        // expiry is the earliest date on or after asOf on submitted or amended lines, and
        // sold_year excludes returns.
        var dead = (await conn.QueryAsync<DeadRow>(
            new CommandDefinition(deadSql, p, cancellationToken: ct))).AsList();

        var deadRows = dead.Select(r =>
        {
            // Idle days since the last sale; an item never sold gets 999, which sends it to the
            // Liquidate branch unless expiry is near.
            int idle = r.LastSold is { } last ? asOf.DayNumber - DateOnly.FromDateTime(last).DayNumber : 999;
            decimal dailyUsage = r.SoldYear / 365m;
            // Weeks of cover at the trailing-year rate; for example, 140 on hand with 365 sold in
            // the year is 1 a day, 7 a week, giving 20 weeks. With no sales in the year it shows
            // "∞".
            string runWeeks = dailyUsage > 0 ? $"{(int)Math.Round(r.Qty / (dailyUsage * 7m))}" : "∞";
            // The SQL keeps only expiries on or after asOf, so this is 0 or more, or null when no
            // such line exists.
            int? expiryDays = r.Expiry is { } e
                ? DateOnly.FromDateTime(e).DayNumber - asOf.DayNumber
                : null;
            string action;
            string tone;
            // Near expiry (0 to 45 days) takes priority over idle time. Otherwise, items idle up
            // to 180 days are promoted if they still sell, or flagged for review if not.
            if (expiryDays is >= 0 and <= 45)
            {
                action = "Discount now";
                tone = "bad";
            }
            else if (idle <= 180)
            {
                (action, tone) = dailyUsage > 0 ? ("Bundle / promote", "bad") : ("Review — hold or clear", "wr");
            }
            else
            {
                // Idle beyond 180 days, including never-sold items at 999, with no expiry inside
                // 45 days.
                action = "Liquidate";
                tone = "bad";
            }
            // The expiry note uses a 60-day window, wider than the 45-day discount rule, so items
            // expiring in 46 to 60 days show the note while their action comes from idle time.
            return new DeadStockRow(r.ItemId ?? "", r.Item ?? "—",
                MoneyMath.Round2(r.Qty), MoneyMath.Round2(r.Value),
                idle,
                r.LastSold is { } lastDate ? lastDate.ToString("MMM-yy", System.Globalization.CultureInfo.InvariantCulture) : "never",
                runWeeks, action, tone,
                expiryDays is >= 0 and <= 60 ? $"expiry {expiryDays}d" : null);
        }).ToArray();

        // Uses the same filter as the dead-stock list but has no LIMIT, so the count and value
        // cover every qualifying item, not just the 25 listed.
        const string deadTotalSql = """
            SELECT COUNT(*) AS Count, COALESCE(SUM(s.value), 0) AS Value
            FROM item it
            JOIN LATERAL (SELECT COALESCE(SUM(sl.value_delta), 0) AS value,
                                 (SELECT MAX(f.doc_date) FROM fact_sales_line f
                                  WHERE f.item_id = it.id AND NOT f.is_deleted AND f.doc_date <= @AsOf::date) AS last_sold
                          FROM stock_ledger sl WHERE sl.item_id = it.id AND NOT sl.is_deleted) s ON true
            WHERE it.company_id = @CompanyId AND it.is_active AND NOT it.is_deleted
              AND s.value > 0 AND (s.last_sold IS NULL OR s.last_sold < (@AsOf::date - @Days))
            """;
        var deadTotal = await conn.QuerySingleAsync<(int Count, decimal Value)>(
            new CommandDefinition(deadTotalSql, p, cancellationToken: ct));

        // ABC over the trailing year: rank by gross profit, accumulate to find the 80/95 cuts.
        const string abcSql = """
            SELECT it.id::text AS ItemId,
                   COALESCE(g.gp, 0) AS Gp, COALESCE(g.cogs, 0) AS Cogs, COALESCE(s.value, 0) AS Value
            FROM item it
            LEFT JOIN LATERAL (SELECT SUM(f.gross_profit) AS gp, SUM(f.cost_amount) AS cogs
                               FROM fact_sales_line f
                               WHERE f.item_id = it.id AND NOT f.is_deleted
                                 AND f.doc_date BETWEEN @From::date AND @AsOf::date) g ON true
            LEFT JOIN LATERAL (SELECT COALESCE(SUM(sl.value_delta), 0) AS value
                               FROM stock_ledger sl WHERE sl.item_id = it.id AND NOT sl.is_deleted) s ON true
            WHERE it.company_id = @CompanyId AND it.is_active AND NOT it.is_deleted
            """;
        // Returns every active item, including those with no sales in the window; their gross
        // profit is 0, which puts them in bucket D.
        var items = (await conn.QueryAsync<AbcItem>(
            new CommandDefinition(abcSql, p, cancellationToken: ct))).AsList();

        // Only positive profit counts toward the total, so loss-making items cannot shrink the
        // base the shares are measured against.
        decimal totalGp = items.Sum(i => Math.Max(0, i.Gp));
        // Each item's bucket comes from the cumulative share before it is added. For example,
        // profits 50, 30, 15 and 5 give prior shares 0, 0.5, 0.8 and 0.95, so the buckets are A,
        // A, B and C. The first profitable item is therefore always A, and items with zero or
        // negative profit go to D without adding to the running total.
        var ranked = items.OrderByDescending(i => i.Gp).ToList();
        var buckets = new Dictionary<string, List<AbcItem>> { ["A"] = [], ["B"] = [], ["C"] = [], ["D"] = [] };
        decimal cumGp = 0;
        foreach (var i in ranked)
        {
            if (i.Gp <= 0)
            {
                buckets["D"].Add(i);
                continue;
            }
            decimal share = totalGp > 0 ? cumGp / totalGp : 0;
            string b = share < 0.80m ? "A" : share < 0.95m ? "B" : "C";
            buckets[b].Add(i);
            cumGp += i.Gp;
        }

        // Each bucket row holds its item count, stock value, share of total positive profit as a
        // percentage, and COGS divided by stock value; for example, COGS 200,000 on value 50,000
        // gives 4.
        AbcRow Bucket(string key, string label, string tone)
        {
            var list = buckets[key];
            decimal value = list.Sum(x => x.Value);
            decimal cogs = list.Sum(x => x.Cogs);
            return new AbcRow(label, tone, list.Count, MoneyMath.Round2(value),
                totalGp > 0 ? MoneyMath.Round2(list.Sum(x => Math.Max(0, x.Gp)) / totalGp * 100) : 0,
                value > 0 ? MoneyMath.Round2(cogs / value) : 0);
        }

        // Rows are emitted in fixed A, B, C, D order, whether or not a bucket is empty.
        var abc = new[]
        {
            Bucket("A", "A — vital", "ok"),
            Bucket("B", "B — normal", "inf"),
            Bucket("C", "C — marginal", "wr"),
            Bucket("D", "D — dead", "bad"),
        };

        // Availability cost — A items out of stock, priced at 30 days of average sales.
        var aIds = buckets["A"].Select(x => x.ItemId!).Where(x => x != null).ToArray();
        // With no A items the query is skipped and every figure stays zero, so the SQL never runs
        // with an empty id list.
        StockOut stockOut;
        if (aIds.Length == 0)
        {
            stockOut = new StockOut();
        }
        else
        {
            // Counts A items whose on-hand quantity is zero or less. Each is priced at 30 days of
            // its trailing-year daily revenue and profit, and DaysUnavailable adds 30 for each
            // such item.
            const string stockOutSql = """
                SELECT COUNT(*) AS Items,
                       COALESCE(SUM(GREATEST(0, 30)), 0)::int AS DaysUnavailable,
                       COALESCE(SUM(v.daily_rev * 30), 0) AS LostRevenue,
                       COALESCE(SUM(v.daily_gp * 30), 0) AS LostGp
                FROM item it
                JOIN LATERAL (SELECT COALESCE(SUM(sl.qty_in - sl.qty_out), 0) AS qty
                              FROM stock_ledger sl WHERE sl.item_id = it.id AND NOT sl.is_deleted) s ON true
                JOIN LATERAL (SELECT COALESCE(SUM(f.net_amount), 0) / 365.0 AS daily_rev,
                                     COALESCE(SUM(f.gross_profit), 0) / 365.0 AS daily_gp
                              FROM fact_sales_line f
                              WHERE f.item_id = it.id AND NOT f.is_deleted
                                AND f.doc_date BETWEEN @From::date AND @AsOf::date) v ON true
                WHERE it.company_id = @CompanyId AND it.id::text = ANY(@Ids) AND s.qty <= 0
                """;
            // The ids are passed as a string array and matched against the text form of the item
            // id through ANY.
            stockOut = await conn.QuerySingleAsync<StockOut>(
                new CommandDefinition(stockOutSql,
                    new { p.CompanyId, p.From, p.AsOf, Ids = aIds },
                    cancellationToken: ct));
        }

        // The share of total inventory value held in dead stock; for example, 20,000 dead within
        // 100,000 of inventory gives 20.
        decimal deadCashPct = bal.Inventory > 0 ? MoneyMath.Round2(deadTotal.Value / bal.Inventory * 100) : 0;
        string tip = valueOfOneDay > 0
            ? $"Every day cut from the cycle releases about {valueOfOneDay:N0} in cash. " +
              (deadTotal.Value > 0 ? $"Clearing the {deadTotal.Count} non-moving SKUs would release {deadTotal.Value:N0} immediately." : "No stock is currently sitting idle beyond the threshold.")
            : "Not enough trailing-year cost of sales to price the cycle yet.";

        // The elapsed time covers the access checks and every query, and it stops before the
        // response object is built.
        sw.Stop();
        return Results.Ok(new WorkingCapitalResult(
            "Working Capital & Inventory Health", "Reports ▸ Management ▸ Capital",
            Iso(asOf), invDays, arDays, apDays, ccc, cashLocked, valueOfOneDay, MoneyMath.Round2(flow.Gp),
            deadRows, deadTotal.Count, MoneyMath.Round2(deadTotal.Value), deadCashPct,
            abc, stockOut.Items, stockOut.DaysUnavailable, MoneyMath.Round2(stockOut.LostRevenue), MoneyMath.Round2(stockOut.LostGp),
            tip, sw.ElapsedMilliseconds));
    }

    private static bool TryDate(string? raw, out DateOnly value) =>
        DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out value);

    /// <summary>
    /// Formats dates as yyyy-MM-dd for the SQL ::date casts and the response, independent of the
    /// server's culture.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Balance ÷ (annual flow ÷ 365), rounded; 0 when the flow side is not positive.</summary>
    internal static int Days(decimal balance, decimal annualFlow) =>
        annualFlow > 0 ? (int)Math.Round(balance / (annualFlow / 365m)) : 0;

    /// <summary>
    /// Property names match the SQL column aliases, which is how Dapper fills them. Nullable dates
    /// hold a null last sale or expiry.
    /// </summary>
    private sealed class DeadRow
    {
        public string? ItemId { get; set; }
        public string? Item { get; set; }
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
        public DateTime? LastSold { get; set; }
        public DateTime? Expiry { get; set; }
        public decimal SoldYear { get; set; }
    }

    /// <summary>
    /// Gp and Cogs cover the trailing-year window, while Value is the all-time stock value.
    /// </summary>
    private sealed class AbcItem
    {
        public string? ItemId { get; set; }
        public decimal Gp { get; set; }
        public decimal Cogs { get; set; }
        public decimal Value { get; set; }
    }

    /// <summary>
    /// A default instance, with every figure zero, stands for the case where no A item exists.
    /// </summary>
    private sealed class StockOut
    {
        public int Items { get; set; }
        public int DaysUnavailable { get; set; }
        public decimal LostRevenue { get; set; }
        public decimal LostGp { get; set; }
    }
}
