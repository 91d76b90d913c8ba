/*
 * Builds the management sales overview for one company and period: it loads the company's currency
 * and decimals, runs each figure's query through run.TryAsync under a label, and treats a null
 * result as that figure being unavailable. Ledger-based figures are queried only when ledger is
 * true, and Run marks them skipped otherwise. Missing figures become placeholder tiles, so the
 * response still comes back. The tiles, trend, branches, decision score and assessment lines are
 * then packed into one OverviewResult with the elapsed time.
 */
using System.Diagnostics;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class ManagementSalesApi
{
    /// <summary>
    /// Every query is awaited in turn on the same connection, because an Npgsql connection runs one
    /// command at a time.
    /// </summary>
    public static async Task<OverviewResult> Overview(
        NpgsqlConnection conn, Guid companyId, Period p, bool ledger, Stopwatch sw, CancellationToken ct)
    {
        var (company, curr, decimals) = await CompanyAsync(conn, companyId, ct);
        var run = new Run();
        // One parameter object serves every query, and Dapper binds its property names as SQL
        // parameters.
        var args = new { company = companyId, f = p.FromIso, t = p.ToIso, pf = p.PriorFromIso, pt = p.PriorToIso };

        var f = await run.TryAsync("sales", () => conn.QuerySingleAsync<FactPair>(Sql.F(FSql.Sales), args));
        LedgerPair? lpair = null;
        BalancePair? cash = null;
        OpenItems? recv = null, corrrecv = null, pay = null, corrpay = null;
        if (ledger)
        {
            lpair = await run.TryAsync("expenses and profit",
                () => conn.QuerySingleAsync<LedgerPair>(Sql.F(FSql.Ledger), args));
            cash = await run.TryAsync("cash",
                () => conn.QuerySingleAsync<BalancePair>(Sql.Q(FSql.Balance + Sql.Balances), args));
            recv = await run.TryAsync("receivables",
                () => conn.QuerySingleAsync<OpenItems>(Sql.Q(Ar.Outstanding), args));
            // The correction is queried only after the outstanding query succeeds, and it is
            // logged under the same label, so either failure shows as "receivables".
            corrrecv = recv is null ? null : await run.TryAsync("receivables",
                () => conn.QuerySingleAsync<OpenItems>(Sql.Q(Ar.Correction), args));
            pay = await run.TryAsync("payables",
                () => conn.QuerySingleAsync<OpenItems>(Sql.Q(Ap.Outstanding), args));
            corrpay = pay is null ? null : await run.TryAsync("payables",
                () => conn.QuerySingleAsync<OpenItems>(Sql.Q(Ap.Correction), args));
        }
        // Without the ledger, each of the four ledger labels is recorded as skipped with the
        // licence message.
        foreach (var name in new[] { "expenses and profit", "cash", "receivables", "payables" })
            if (!ledger) run.Skip(name, "Accounting is not part of this licence.");

        var counts = await run.TryAsync("stock", () => conn.QuerySingleAsync<StockCounts>(Sql.Q(QlSql.Counts), args));
        var branches = await run.TryAsync("branches", () => Branches(conn, p, null, args));
        // A failed trend query yields an empty list, not null.
        var trend = await run.TryAsync("trend", async () => (await conn.QueryAsync<OverviewTrendPoint>(Sql.Q(FSql.Trend), args)).ToList()) ?? [];
        var directors = await run.TryAsync("decisions", () => Decisions.Score(conn, companyId, p, decimals, ct));

        // Monthly pace of operating costs plus cost of sales, scaled from the days in the period.
        var days = p.Days;
        // Example: Opex 40,000 plus Cogs 20,000 over 31 days gives 60,000 / 31 * 30 ≈ 58,064.52.
        // The value is null when the ledger figures are missing.
        decimal? monthlyCosts = lpair is null ? null : (lpair.Opex + lpair.Cogs) / days * 30;

        // The tiles, in the order the screen shows them.
        var h = f is null ? null : new HealthInputs(
            Sales: f.Sales, PriorSales: f.PSales, GrossProfit: f.Gp, PriorGrossProfit: f.PGp,
            Cash: cash?.Now, MonthlyOutgoings: monthlyCosts, ReceivablesTotal: recv?.Total,
            ReceivablesOverdue: recv?.Overdue,
            StockItems: (int?)counts?.Items, StockProblems: (int?)counts?.Problems);
        // h is non-null exactly when f is, so the null-forgiving operator holds here.
        var score = f is null ? null : BusinessHealth.Score(h!);

        // When sales failed, only a placeholder sales tile is made and the gross profit tile is
        // dropped. Otherwise the margin note uses Gp 25,000 on Sales 100,000, giving "25.0% gross
        // margin". That note is omitted at zero sales to avoid dividing by zero.
        var tiles = f is null
            ? new List<OverviewTile>
            {
                new("sales", "Sales", null, null, null, null, "flat", "Sales could not be calculated.", null),
            }
            : new List<OverviewTile>
            {
                Tile("sales", "Sales", f.Sales, f.PSales, true,
                    f.Sales != 0 ? $"{f.Gp / f.Sales * 100:0.0}% gross margin" : null,
                    "/reports/item-profitability"),
                Tile("grossProfit", "Gross profit", f.Gp, f.PGp, true, null,
                    "/reports/item-profitability"),
            };
        // The expenses and net profit tiles both rely on the single "expenses and profit" query.
        tiles.Add(lpair is null
            ? Missing("expenses", "Expenses", run, "expenses and profit")
            : Tile("expenses", "Expenses", lpair.Opex, lpair.POpex, false, "operating, before cost of sales", "/reports/pnl"));
        tiles.Add(lpair is null
            ? Missing("netProfit", "Net profit", run, "expenses and profit")
            : Tile("netProfit", "Net profit", lpair.Net, lpair.PNet, true,
                f is not null && f.Sales > 0 ? $"{lpair.Net / f.Sales * 100:0.0}% of sales" : null,
                "/reports/pnl"));
        // Example: cash of 116,129.04 against 58,064.52 a month reads "2.0 months of outgoings".
        // The pattern "is > 0" also rejects null.
        tiles.Add(cash is null ? Missing("cash", "Cash and bank", run, "cash")
            : Tile("cash", "Cash and bank", cash.Now, cash.Prior, true,
                monthlyCosts is > 0 ? $"{cash.Now / monthlyCosts.Value:0.0} months of outgoings" : null, "/reports/pnl"));
        // The correction total takes the slot that other tiles use for the prior value.
        tiles.Add(recv is null ? Missing("receivables", "Receivables", run, "receivables")
            : Tile("receivables", "Receivables", recv.Total, corrrecv?.Total, null,
                recv.Overdue > 0 ? $"{OwnerDigestText.Money(recv.Overdue, decimals)} overdue" : "none overdue", "/reports/outstanding"));
        tiles.Add(pay is null ? Missing("payables", "Payables", run, "payables")
            : Tile("payables", "Payables", pay.Total, corrpay?.Total, null,
                pay.Overdue > 0 ? $"{OwnerDigestText.Money(pay.Overdue, decimals)} overdue" : "none overdue", "/reports/outstanding"));

        // The assessment needs the sales figures. A null branch list becomes empty rather than
        // failing.
        var key = h is not null
            ? OverviewText.Assessment(new OverviewFacts(
                Currency: curr, Decimals: decimals,
                Sales: h.Sales, PriorSales: h.PriorSales, GrossProfit: h.GrossProfit, PriorGrossProfit: h.PriorGrossProfit,
                Expenses: lpair?.Opex, PriorExpenses: lpair?.POpex,
                NetProfit: lpair?.Net, Cash: cash?.Now,
                MonthlyOutgoings: monthlyCosts, Receivables: recv?.Total, ReceivablesOverdue: recv?.Overdue,
                Payables: pay?.Total, PayablesOverdue: pay?.Overdue,
                StockItems: (int?)counts?.Items, StockProblems: (int?)counts?.Problems,
                Branches: (branches ?? new()).Select(b =>
                    new BranchFact(b.Name, b.Sales, b.Prior, b.GrossProfit)).ToList(),
                OpenExceptions: directors?.OpenCount, ExceptionsAtStake: directors?.AtStake,
                Health: score)).ToList()
            : new List<string> { "Sales figures could not be calculated, so nothing can be said about this period." };

        // The stopwatch stops just before returning, so the time reported covers all the queries.
        sw.Stop();
        return new OverviewResult(company, curr, decimals, p.FromIso, p.ToIso, p.PriorFromIso, p.PriorToIso,
            days, score, tiles, trend, branches ?? new(), directors, key, run.Unavailable, sw.ElapsedMilliseconds);
    }
}
