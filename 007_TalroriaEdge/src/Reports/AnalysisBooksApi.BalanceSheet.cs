/*
 * Builds a balance-sheet analysis for the period ending at t, returned as headline figures plus
 * chart blocks. Asset and liability ledgers with nonzero closing balances are grouped by category,
 * and these groups feed the ratios and mix charts. The statement's own total assets is the base
 * for equity and current assets. Two ledger queries then rebuild running asset and liability
 * positions for the twelve months ending at t, giving a month-end trend.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class AnalysisBooksApi
{
    /// <summary>
    /// Period figures come from ctx, while the trend re-reads the ledger through conn using the
    /// same args parameters as the two queries.
    /// </summary>
    public static async Task<AnResult> BuildBs(StatementBooksApi.Ctx ctx, DateOnly t, DateOnly f, NpgsqlConnection conn, object args, CancellationToken ct)
    {
        var sheet = StatementBooksApi.BuildBalanceSheet(ctx);
        // Ledgers with a zero closing balance are left out, so they appear in no group, ratio or
        // top list.
        var assetLeds = ctx.Ledgers.Where(l => l.A.Root == "ASSET" && l.Closing != 0).ToList();
        var liabLeds = ctx.Ledgers.Where(l => l.A.Root == "LIABILITY" && l.Closing != 0).ToList();
        var cash = assetLeds.Where(l => IsCat(l, "Cash", "Bank", "CashInTransit")).ToList();
        var recv = assetLeds.Where(l => IsCat(l, "Receivable", "PdcReceivable")).ToList();
        var inv = assetLeds.Where(l => IsCat(l, "Inventory")).ToList();
        var fixedA = assetLeds.Where(l => IsCat(l, "FixedAsset", "AccumDep")).ToList();
        // Anything not in one of the four named groups counts as other current assets.
        var other = assetLeds.Except(cash).Except(recv).Except(inv).Except(fixedA).ToList();
        // Every asset except fixed assets and accumulated depreciation counts as current.
        var currentAssets = sheet.TotalAssets - Amt(fixedA);
        // Any liability whose account name does not match NonCurrentLiability is treated as
        // current.
        var currentLiab = liabLeds.Where(l => !NonCurrentLiability.IsMatch(l.A.Name)).ToList();
        // Liability sums are negated, as in the trend below where debit minus credit is flipped
        // for liabilities, so credit balances read positive.
        var currentLiabTotal = -Amt(currentLiab);
        var liabTotal = -Amt(liabLeds);
        // Equity is derived as assets minus liabilities, so it includes the profit not yet closed
        // to equity accounts.
        var equity = sheet.TotalAssets - liabTotal;
        // The range is inclusive, so from the first to the thirty-first of a month gives 31, and a
        // one-day or reversed range gives 1.
        var days = Math.Max(1, t.DayNumber - f.DayNumber + 1);
        decimal sales = -ctx.Ledgers.Where(l => l.A.AccountType is "Sales" or "SalesReturns").Sum(l => l.Flow);
        decimal cogs = ctx.Ledgers.Where(l => l.A.AccountType == "COGS").Sum(l => l.Flow);
        var figures = new List<AnFigure>
        {
            new("assets", "Total assets", An.R2(sheet.TotalAssets), "money"),
            new("liab", "Total liabilities", An.R2(liabTotal), "money", $"{An.PctOf(liabTotal, sheet.TotalAssets)}% of assets"),
            new("equity", "Equity incl. profit", An.R2(equity), "money", $"{An.PctOf(equity, sheet.TotalAssets)}% of assets", equity < 0 ? "bad" : null),
            new("wc", "Working capital", An.R2(currentAssets - currentLiabTotal), "money", "current assets - current liabilities", currentAssets - currentLiabTotal < 0 ? "bad" : "good"),
            new("current", "Current ratio", Div(currentAssets, currentLiabTotal), "ratio", "current assets / current liabilities", currentLiabTotal > 0 && currentAssets / currentLiabTotal < 1 ? "bad" : null),
            new("quick", "Quick ratio", Div(currentAssets - Amt(inv), currentLiabTotal), "ratio", "without inventory"),
            new("cash", "Cash ratio", Div(Amt(cash), currentLiabTotal), "ratio"),
            new("de", "Liabilities to equity", Div(liabTotal, equity), "ratio"),
            new("dso", "Receivable days", sales <= 0 ? 0 : Math.Round(Amt(recv) / sales * days, 0), "days", "receivables / sales x days in range"),
            new("dio", "Inventory days", cogs <= 0 ? 0 : Math.Round(Amt(inv) / cogs * days, 0), "days", "inventory / cost of sales x days"),
        };
        var blocks = new List<AnBlock>
        {
            An.Block("asset-mix", "What the assets are", "donut", new[] { "Balance" }, An.M, new[] { MixRow("Cash and bank", cash), MixRow("Receivables", recv), MixRow("Inventory", inv), MixRow("Other current assets", other), MixRow("Fixed assets (net)", fixedA) }.Where(r => r.Values[0] != 0).ToList()),
            An.Block("funding-mix", "How the business is funded", "donut", new[] { "Balance" }, An.M, new[] { An.Row("cur", "Current liabilities", [currentLiabTotal]), An.Row("lt", "Other liabilities", [liabTotal - currentLiabTotal]), An.Row("eq", "Equity incl. profit", [equity]) }.Where(r => r.Values[0] != 0).ToList()),
            An.Block("top-assets", "Largest asset balances", "bars", new[] { "Balance" }, An.M, An.Top(assetLeds.Select(l => SignedBalanceRow(l, 1)))),
            An.Block("top-liabilities", "Largest liability balances", "bars", new[] { "Balance" }, An.M, An.Top(liabLeds.Select(l => SignedBalanceRow(l, -1)))),
        };
        // The window opens on the first day of the month eleven months before t's month, so with t
        // in March it starts on the first of April of the previous year.
        var start = new DateOnly(t.Year, t.Month, 1).AddMonths(-11);
        var perAll = (await conn.QueryAsync<(string Month, string Root, decimal Net)>(new CommandDefinition($"""
            SELECT to_char(d.doc_date, 'YYYY-MM'), a.root, SUM(g.debit - g.credit)
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group AND a.root IN ('ASSET', 'LIABILITY')
              AND d.doc_date >= '{Iso(start)}'::date AND d.doc_date <= @To::date AND {DocBranch} {CentreSql}
            GROUP BY 1, 2
            """, args, cancellationToken: ct))).ToList();
        // The net balance before the window is the opening point for the running totals, and a
        // root with no rows starts at zero.
        var before = (await conn.QueryAsync<(string Root, decimal Net)>(new CommandDefinition($"""
            SELECT a.root, SUM(g.debit - g.credit)
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group AND a.root IN ('ASSET', 'LIABILITY')
              AND d.doc_date < '{Iso(start)}'::date AND {DocBranch} {CentreSql}
            GROUP BY 1
            """, args, cancellationToken: ct))).ToDictionary(x => x.Root, x => x.Net);
        decimal aCum = before.GetValueOrDefault("ASSET"), lCum = -before.GetValueOrDefault("LIABILITY");
        var trend = new List<AnRow>();
        // Starting on a month's first day and ending at t, this loop always runs twelve times, so
        // trend[^1] exists.
        for (var m = start; m <= t; m = m.AddMonths(1))
        {
            var key = m.ToString("yyyy-MM");
            aCum += perAll.Where(x => x.Month == key && x.Root == "ASSET").Sum(x => x.Net);
            lCum += -perAll.Where(x => x.Month == key && x.Root == "LIABILITY").Sum(x => x.Net);
            // Each row holds cumulative assets, liabilities and their difference after adding that
            // month's movements.
            trend.Add(An.Row(key, key, [aCum, lCum, aCum - lCum]));
        }
        blocks.Add(new("trend", "Assets, liabilities and equity at month end", "column", new[] { "Assets", "Liabilities", "Equity incl. profit" }, new[] { "money", "money", "money" }, 2, trend, new[] { trend[^1].Values[0], trend[^1].Values[1], trend[^1].Values[2] }, "Month-end positions from the ledger; the last month is the balance sheet total."));
        // The final flag is true only when no asset or liability ledger has a nonzero closing
        // balance.
        return new("BS", Iso(f), Iso(t), figures, blocks, assetLeds.Count == 0 && liabLeds.Count == 0);
    }
}
