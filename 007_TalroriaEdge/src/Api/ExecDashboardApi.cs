using System.Diagnostics;
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// ---- executive dashboard read model -----------------------------------------
// Five headline tiles, each with its comparison to the prior window and its direction,
// followed by the decisions that need attention, worded so the operator knows who has to act.
internal static class ExecDashboardApi
{
    /// <summary>
    /// Order of checks: the entitlement gate, then the owner or admin gate, then date parsing, so
    /// an unentitled caller never learns about validation rules.
    /// </summary>
    public static async Task<IResult> ExecDashboardAsync(ExecDashboardRequest req, IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Feature gate first — no point resolving the scope if the package omits the feature.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } fg) return fg;
        // Owner/admin analytics gate.
        if (await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Executive dashboard", ct) is { } rbac) return rbac;
        // Dates must match yyyy-MM-dd exactly after trimming, and a null value is treated as empty
        // and rejected. A `to` earlier than `from` is not rejected here.
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var sw = Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        var args = new { CompanyId = companyId, From = Iso(from), To = Iso(to) };

        await using var conn = await db.OpenConnectionAsync(ct);

        // Prior window — same length, ending the day before. Days are inclusive
        // (from..to), so the prior window ends the day before `from`.
        var days = to.DayNumber - from.DayNumber + 1;
        // Example: from 2024-03-11 to 2024-03-20 gives days = 10, so the prior window runs from
        // 2024-03-01 to 2024-03-10.
        var priorTo = from.AddDays(-1);
        var priorFrom = priorTo.AddDays(-(days - 1));
        // Current and prior revenue and gross profit come from the same query, so the tile
        // comparisons line up.
        var (rev, gp) = await SalesTotals(from, to);
        var (priorRev, priorGp) = await SalesTotals(priorFrom, priorTo);

        // Net Profit — income and expense accounts only.
        var netProfit = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(g.credit - g.debit), 0)
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group
              AND a.root IN ('INCOME','EXPENSE') AND d.doc_date BETWEEN @From::date AND @To::date
            """, args, cancellationToken: ct));

        // Cash + Bank balance, and the working capital tied in the business.
        var cash = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND a.account_type IN ('Cash','Bank') AND d.doc_date <= @To::date
            """, args, cancellationToken: ct));

        // These are balances as at `to`, not totals for the window. Like the cash query, all
        // three sums exclude deleted documents.
        var wc = await conn.QuerySingleAsync<(decimal Inventory, decimal Receivable, decimal Payable)>(new CommandDefinition("""
            SELECT
              COALESCE((SELECT SUM(sl.value_delta) FROM stock_ledger sl
                        JOIN doc d ON d.id = sl.doc_id
                        WHERE sl.company_id = @CompanyId AND NOT sl.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date), 0) AS Inventory,
              COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                        JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND a.account_type = 'Receivable'
                          AND d.doc_date <= @To::date), 0) AS Receivable,
              COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
                        JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND a.account_type = 'Payable'
                          AND d.doc_date <= @To::date), 0) AS Payable
            """, args, cancellationToken: ct));
        // Example: inventory 500 plus receivable 300 minus payable 200 gives 600 of working
        // capital tied.
        var workingCapital = MoneyMath.Round2(wc.Inventory + wc.Receivable - wc.Payable);

        // Cost of sales in the window.
        var cos = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(cost_amount), 0) FROM fact_sales_line
            WHERE company_id = @CompanyId AND NOT is_deleted AND doc_date BETWEEN @From::date AND @To::date
            """, args, cancellationToken: ct));

        // Daily method for the cash conversion cycle. Cash runway: months of cost of sales
        // covered by cash — zero when no cost in the window.
        var perDayCos = days > 0 ? cos / days : 0m;
        // When `to` is earlier than `from`, days is zero or negative and both per-day rates fall
        // back to 0, which makes every DaysOf term 0.
        var perDayRev = days > 0 ? rev / days : 0m;
        // Inventory and payables are measured in days of cost, receivables in days of revenue.
        // Example: inventory 3000 at 100 a day is 30 days, receivable 2000 at 200 a day is 10
        // days, payable 1500 at 100 a day is 15 days, so CCC = 30 + 10 - 15 = 25.
        var ccc = DaysOf(wc.Inventory, perDayCos) + DaysOf(wc.Receivable, perDayRev) - DaysOf(wc.Payable, perDayCos);
        // A 30-day month is assumed. Example: cash 9000 with 100 of cost a day gives 9000 / 3000 =
        // 3.00 months.
        var runway = perDayCos > 0 ? MoneyMath.Round2(cash / (perDayCos * 30m)) : 0m;

        // ---- the tiles: five numbers, each with a near side ------------------
        var tiles = new ExecTile[]
        {
            new("revenue", "Net Revenue", MoneyMath.Round2(rev), Delta(rev, priorRev), rev >= priorRev ? "up" : "down"),
            new("gp", "Gross Profit", MoneyMath.Round2(gp),
                rev != 0 ? $"GP {gp / rev * 100m:0.0}%" : "—", gp >= priorGp ? "up" : "down"),
            new("netProfit", "Net Profit", MoneyMath.Round2(netProfit),
                rev != 0 ? $"{netProfit / rev * 100m:0.0}% of revenue" : "—",
                netProfit >= 0 ? "up" : "down"),
            new("cash", "Cash + Bank", MoneyMath.Round2(cash),
                runway > 0 ? $"runway {runway:0.0} months" : "runway —", "flat"),
            new("workingCapital", "Working Capital Tied", workingCapital, $"CCC {ccc} days",
                ccc > 60 ? "down" : "flat"),
        };

        // ---- decisions: the things that need doing today ---------------------
        var decisions = new List<DecisionAlert>();

        // Returns are excluded. Loss is the summed gross profit of below-cost lines, which is
        // negative, so the alert shows its absolute value.
        var below = await conn.QuerySingleAsync<(int Count, decimal Loss)>(new CommandDefinition("""
            SELECT COUNT(DISTINCT item_id) AS Count, COALESCE(SUM(gross_profit), 0) AS Loss
            FROM fact_sales_line
            WHERE company_id = @CompanyId AND NOT is_deleted AND below_cost_flag AND NOT is_return
              AND doc_date BETWEEN @From::date AND @To::date
            """, args, cancellationToken: ct));
        // The alerts are added in a fixed order: below cost, then discount leakage, then credit
        // limits.
        if (below.Count > 0)
        {
            decisions.Add(new DecisionAlert("belowCost", "danger",
                $"{below.Count} item(s) sold below cost — {Math.Abs(below.Loss):N0} loss",
                MoneyMath.Round2(Math.Abs(below.Loss)), "Review",
                "/reports/item-profitability"));
        }

        // Only a positive total raises the leakage alert.
        var excess = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(discount_excess_amount), 0) FROM fact_sales_line
            WHERE company_id = @CompanyId AND NOT is_deleted AND doc_date BETWEEN @From::date AND @To::date
            """, args, cancellationToken: ct));
        if (excess > 0)
        {
            decisions.Add(new DecisionAlert("leakage", "warn",
                $"Discount beyond policy cost {excess:N0} this period",
                MoneyMath.Round2(excess), "Open",
                "/reports/salesman-scorecard"));
        }

        // Parties are grouped by id, so two parties with the same name and limit stay separate.
        // At most the three largest overruns are shown.
        var overdue = await conn.QueryAsync<(string Name, decimal Balance, decimal Limit)>(new CommandDefinition("""
            SELECT p.name AS Name,
                   COALESCE(SUM(g.debit - g.credit), 0) AS Balance,
                   COALESCE(p.credit_limit, 0) AS Limit
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
            JOIN doc d ON d.id = g.doc_id
            JOIN party p ON p.id = g.party_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND d.doc_date <= @To::date AND COALESCE(p.credit_limit, 0) > 0
            GROUP BY p.id, p.name, p.credit_limit
            HAVING COALESCE(SUM(g.debit - g.credit), 0) > COALESCE(p.credit_limit, 0)
            ORDER BY COALESCE(SUM(g.debit - g.credit), 0) - COALESCE(p.credit_limit, 0) DESC
            LIMIT 3
            """, args, cancellationToken: ct));
        foreach (var c in overdue)
        {
            decisions.Add(new DecisionAlert("creditLimit", "warn",
                $"{c.Name} exceeded credit limit — {c.Balance:N0} / {c.Limit:N0}",
                MoneyMath.Round2(c.Balance - c.Limit), "Open",
                "/reports/outstanding"));
        }

        // With nothing to act on, the screen still says so in words.
        if (decisions.Count == 0)
        {
            // A zero amount with no action or link marks the all-clear row.
            decisions.Add(new DecisionAlert("clear", "success",
                "Nothing needs a decision today — no below-cost sales, discount breaches or limit overruns.",
                0m, null, null));
        }

        // The gross profit bridge against the prior window.
        var bridgeRes = await ProfitabilityApi.GpBridgeAsync(new GpBridgeRequest(
            Iso(from), Iso(to), Iso(priorFrom), Iso(priorTo), req.Branch), ent, db, scope, ct);
        // Any result from the bridge call that is not a GpBridgeResult value, such as a gate or
        // validation error, is replaced by an empty bridge so the dashboard still renders.
        var bridge = (bridgeRes as IValueHttpResult)?.Value as GpBridgeResult
            ?? new GpBridgeResult("Gross profit bridge", "Reports ▸ Profit ▸ Bridge", 0m, 0m, 0m, Array.Empty<GpBridgeBar>(), 0m, 0m, true, "—", "—", "Bridge unavailable for this window.", 0L, "no comparable prior period");

        sw.Stop();
        return Results.Ok(new ExecDashboardResult("Executive Dashboard", "Reports ▸ Management", tiles, bridge,
            await Rank(false), await Rank(true), decisions.ToArray(), sw.ElapsedMilliseconds, $"window {Iso(from)} → {Iso(to)} vs {Iso(priorFrom)} → {Iso(priorTo)}"));

        // rev and gp of a window — one figure per name keeps every comparison honest.
        async Task<(decimal Rev, decimal Gp)> SalesTotals(DateOnly a, DateOnly b)
        {
            return await conn.QuerySingleAsync<(decimal Rev, decimal Gp)>(new CommandDefinition("""
                SELECT COALESCE(SUM(net_amount), 0) AS Rev, COALESCE(SUM(gross_profit), 0) AS Gp
                FROM fact_sales_line
                WHERE company_id = @CompanyId AND NOT is_deleted AND doc_date BETWEEN @From::date AND @To::date
                """, new { CompanyId = companyId, From = Iso(a), To = Iso(b) }, cancellationToken: ct));
        }

        // The five items that earn the most gross profit, or the five that lose the most.
        async Task<RankRow[]> Rank(bool drains)
        {
            // The only text interpolated into the SQL is one of two fixed fragments chosen by the
            // bool. Lines whose item is missing are grouped together under Unmapped.
            var rows = await conn.QueryAsync<(string Label, decimal Value)>(new CommandDefinition($"""
                SELECT COALESCE(NULLIF(concat_ws(' ', i.code, i.name), ''), 'Unmapped') AS Label,
                       SUM(f.gross_profit) AS Value
                FROM fact_sales_line f LEFT JOIN item i ON i.id = f.item_id
                WHERE f.company_id = @CompanyId AND NOT f.is_deleted
                  AND f.doc_date BETWEEN @From::date AND @To::date
                GROUP BY i.code, i.name
                HAVING SUM(f.gross_profit) {(drains ? "< 0" : "> 0")}
                ORDER BY SUM(f.gross_profit) {(drains ? "ASC" : "DESC")}
                LIMIT 5
                """, args, cancellationToken: ct));
            return rows.Select(r => new RankRow(r.Label ?? "—", MoneyMath.Round2(r.Value))).ToArray();
        }
    }

    // ---------------- helpers ----------------

    private static bool TryDate(string? raw, out DateOnly value) =>
        DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to the nearest whole day using banker's rounding, so 12.5 becomes 12. A per-day rate
    /// that is zero or negative gives 0 days.
    /// </summary>
    internal static int DaysOf(decimal balance, decimal perDay) => perDay > 0 ? (int)Math.Round(balance / perDay) : 0;

    // The change against the prior period, as shown under a tile.
    internal static string Delta(decimal a, decimal b) =>
        b == 0 ? "no prior period" : $"{(a - b) / Math.Abs(b) * 100m:+0.0;-0.0}% vs prior";
}
