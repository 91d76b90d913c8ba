/*
 * Builds the chart data for the trial balance, cash flow and funds flow analyses, each returning
 * an AnResult of headline figures and chart blocks for the period f to t. Ledger totals come from
 * the shared StatementBooksApi.Ctx, and the cash and funds flow totals come from BuildCashFlow and
 * BuildFundFlow over that same context. Only the per-period posting series, the per-period cash
 * movement and the cash counterparties are queried directly, through Dapper on the given
 * connection. Those queries take their parameters from args, so args must carry CompanyId, From
 * and To, and the cash queries also need Cash, the list of cash and bank account ids.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Reports;

/// <summary>
/// Charts for the three statements that carry money — trial balance, cash flow, funds flow.
/// They read the books the statements themselves read, so the charts reconcile to the statements.
/// </summary>
internal static partial class AnalysisBooksApi
{
    /// <summary>Trial balance for a period: who holds what balance, and how the books grow.</summary>
    private static async Task<AnResult> TrialBalanceAnalysisAsync(NpgsqlConnection conn, StatementBooksApi.Ctx ctx, object args, DateOnly f, DateOnly t, CancellationToken ct)
    {
        // Ledgers with no opening balance and no movement are dropped. A ledger whose closing is
        // zero but which moved in the period stays, which is why the ledgers figure counts nonzero
        // closings against rows.Count with movement.
        var rows = ctx.Ledgers.Where(l => l.Opening != 0 || l.Debit != 0 || l.Credit != 0).ToList();
        (string Root, string Name)[] basis =
        [
            ("ASSET", "Assets"), ("LIABILITY", "Liabilities"), ("EQUITY", "Equity"), ("INCOME", "Income"), ("EXPENSE", "Expenses"),
        ];
        // Debit balances are positive closings and credit balances are negative ones, summed as
        // positive amounts. For example, closings 500, -300 and -200 give dr 500 and cr 500, so
        // the difference is nil.
        var dr = rows.Where(l => l.Closing > 0).Sum(l => l.Closing);
        var cr = rows.Where(l => l.Closing < 0).Sum(l => -l.Closing);

        // The difference is flagged bad only once it exceeds 0.005 either way, so rounding residue
        // below half a cent still reads as balanced.
        var figs = new List<AnFigure>
        {
            new("ledgers", "Ledgers with balances", rows.Count(l => l.Closing != 0), "count", $"{rows.Count} with movement"),
            new("dr", "Closing debit balances", An.R2(dr), "money"),
            new("cr", "Closing credit balances", An.R2(cr), "money"),
            new("diff", "Difference", An.R2(dr - cr), "money", "must be nil", Math.Abs(dr - cr) > 0.005m ? "bad" : "good"),
            new("debits", "Period debits", An.R2(rows.Sum(l => l.Debit)), "money"),
        };

        // A ledger whose root is not one of the five basis roots falls into no by-nature column.
        // The activity chart ranks ledgers by debit plus credit and keeps the top ten.
        var blocks = new List<AnBlock>
        {
            An.Block("by-nature", "Closing balances by nature", "column", ["Debit balance", "Credit balance"], ["money", "money"],
                basis.Select(n => An.Row(n.Root, n.Name, [rows.Where(l => l.A.Root == n.Root && l.Closing > 0).Sum(l => l.Closing), rows.Where(l => l.A.Root == n.Root && l.Closing < 0).Sum(l => -l.Closing)])).ToList(), 2),
            An.Block("top-balances", "Largest closing balances", "bars", ["Balance"], ["money"],
                An.Top(rows.Where(l => l.Closing != 0).Select(l => An.Row(l.A.Code, l.A.Name, [l.Closing], drill: "ledger:" + l.A.Code, sub: l.A.Code)), 10), 1),
            An.Block("top-activity", "Most active ledgers in the period", "bars", ["Debit + credit", "Debit", "Credit"], ["money", "money", "money"],
                rows.Where(l => l.Debit + l.Credit != 0).OrderByDescending(l => l.Debit + l.Credit).Take(10)
                    .Select(l => An.Row(l.A.Code, l.A.Name, [l.Debit + l.Credit, l.Debit, l.Credit], "ledger:" + l.A.Code, l.A.Code)).ToList(), 1),
        };

        // Activity by period, read from the postings themselves.
        var (keys, daily) = An.Periods(f, t);
        // Leaves out opening entries: documents whose source is OPENING, OST documents, and ADJ
        // documents with reason Opening stock. The series therefore shows only period activity;
        // group accounts and deleted entries or documents are excluded as well.
        var sqlV = $"""
            SELECT {An.PeriodSql("d.doc_date", daily)}, SUM(g.debit), SUM(g.credit), COUNT(DISTINCT d.id)::int
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group AND d.doc_date BETWEEN @From::date AND @To::date
              AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND {DocBranch} {CentreSql}
            GROUP BY 1
            """;
        // GROUP BY 1 yields one row per period, so ToDictionary never meets a duplicate key.
        var monthly = (await conn.QueryAsync<(string Period, decimal Debit, decimal Credit, int Count)>(new CommandDefinition(sqlV, args, cancellationToken: ct))).ToDictionary(x => x.Period);
        // Walking keys rather than the query rows gives every period in the range a bar, with zero
        // debits and vouchers where nothing was posted.
        blocks.Add(An.Block("activity", daily ? "Postings by day" : "Postings by month", "column", ["Debits", "Vouchers"], ["money", "count"],
            keys.Select(k => monthly.TryGetValue(k, out var m) ? An.Row(k, k, [m.Debit, m.Count], "period:" + k) : An.Row(k, k, [0m, 0m], "period:" + k)).ToList(), 1,
            "Debits equal credits in every period, so one side is shown."));

        // The result is marked empty only when no ledger has an opening balance or any movement.
        return new AnResult("TB", Iso(f), Iso(t), figs, blocks, rows.Count == 0);
    }

    /// <summary>Cash flow: balance over time, and where the cash came from and went to.</summary>
    private static async Task<AnResult> CashFlowAnalysisAsync(NpgsqlConnection conn, StatementBooksApi.Ctx ctx, object args, DateOnly f, DateOnly t, CancellationToken ct)
    {
        // Nets each document's debits less credits over the accounts in @Cash. A document that
        // moves money between two cash accounts nets to zero, so it counts as neither inflow nor
        // outflow. Opening, OST, YEC and AOB documents are excluded.
        const string cashDocs = """
            cashdoc AS (
                SELECT g.doc_id, SUM(g.debit - g.credit) AS net
                FROM gl_entry g JOIN doc d ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND g.account_id = ANY(@Cash)
                  AND d.doc_date BETWEEN @From::date AND @To::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST') AND d.doc_type NOT IN ('YEC', 'AOB')
                GROUP BY g.doc_id)
            """;

        var cf = StatementBooksApi.BuildCashFlow(ctx);
        var figs = new List<AnFigure>
        {
            new("open", "Opening cash and bank", An.R2(cf.OpeningCash), "money"),
            new("close", "Closing cash and bank", An.R2(cf.ClosingCash), "money"),
            new("net", "Net change", An.R2(cf.NetChange), "money", null, cf.NetChange < 0 ? "bad" : "good"),
            new("op", "From operations", An.R2(cf.NetOperating), "money", null, cf.NetOperating < 0 ? "bad" : null),
            new("inv", "Investing", An.R2(cf.NetInvesting), "money"),
            new("fin", "Financing", An.R2(cf.NetFinancing), "money"),
        };
        var blocks = new List<AnBlock>();

        // Per period, the net movement of the cash accounts per voucher — a transfer between
        // two cash accounts nets to nothing.
        var (keys, daily) = An.Periods(f, t);
        // A document's positive net counts as inflow and its negative net as outflow, both as
        // positive amounts. COALESCE makes a period with movement in only one direction report 0
        // for the other.
        var sqlC = $"""
            WITH {cashDocs}
            SELECT {An.PeriodSql("d.doc_date", daily)} AS Period, COALESCE(SUM(c.net) FILTER (WHERE c.net > 0), 0) AS Inflow, COALESCE(-SUM(c.net) FILTER (WHERE c.net < 0), 0) AS Outflow
            FROM cashdoc c JOIN doc d ON d.id = c.doc_id WHERE {DocBranch}
            GROUP BY 1
            """;
        var monthly = (await conn.QueryAsync<CashDoc>(new CommandDefinition(sqlC, args, cancellationToken: ct))).ToDictionary(x => x.Period);

        // The trend chart shows the movement; a second chart shows the running balance.
        var balance = cf.OpeningCash;
        var cRows = new List<AnRow>();
        var bRows = new List<AnRow>();
        foreach (var k in keys)
        {
            // A period with no cash document leaves m null, so both sides fall back to zero and
            // the running balance carries forward unchanged.
            monthly.TryGetValue(k, out var m);
            var inflow = m?.Inflow ?? 0m;
            var outflow = m?.Outflow ?? 0m;
            // Example: opening cash of 1,000, then a month with 300 in and 100 out, gives 1,200. A
            // following month with only 50 out gives 1,150.
            balance += inflow - outflow;
            cRows.Add(An.Row(k, k, [inflow, outflow, inflow - outflow], "period:" + k));
            bRows.Add(An.Row(k, k, [balance], drill: "period:" + k));
        }
        blocks.Add(An.Block("trend", daily ? "Cash in and out by day" : "Cash in and out by month", "column", ["Cash in", "Cash out", "Net"], ["money", "money", "money"], cRows, 2,
            "Each voucher counts once by its net effect on cash and bank; transfers between your own cash and bank accounts net to nothing."));
        // The block's total is the last running balance, that is, opening cash plus the net of
        // every period in keys.
        blocks.Add(new AnBlock("balance-trend", "Cash and bank balance", "line", ["Closing balance"], An.M, 1, bRows, [An.R2(balance)],
            "Opening balance plus the net movement of each period."));
        blocks.Add(An.Block("activities", "Net cash by activity", "column", ["Net cash"], An.M,
            new List<AnRow> { An.Row("op", "Operating", [cf.NetOperating]), An.Row("inv", "Investing", [cf.NetInvesting]), An.Row("fin", "Financing", [cf.NetFinancing]) }, 1));

        // The other side of the cash movement — the counterparty, the account it balances against.
        const string sqlO = $"""
            WITH {cashDocs}
            SELECT COALESCE(p.name, a.name) AS Label, COALESCE(p.code, a.code) AS Code,
                   COALESCE(SUM(g.credit - g.debit) FILTER (WHERE c.net > 0), 0) AS "In", COALESCE(SUM(g.debit - g.credit) FILTER (WHERE c.net < 0), 0) AS Out
            FROM cashdoc c JOIN doc d ON d.id = c.doc_id
            JOIN gl_entry g ON g.doc_id = c.doc_id AND NOT g.is_deleted AND g.account_id <> ALL(@Cash)
            JOIN account a ON a.id = g.account_id AND NOT a.is_group
            LEFT JOIN party p ON p.id = g.party_id
            WHERE {DocBranch}
            GROUP BY 1, 2
            """;
        // For each cash document, the non-cash lines are grouped by party when one is set,
        // otherwise by account. On a receipt (net above zero), their credit less debit is cash in;
        // on a payment, their debit less credit is cash out. For example, a receipt debiting cash
        // 100 and crediting a customer 100 adds 100 to that customer's In.
        var other = (await conn.QueryAsync<Counterparty>(new CommandDefinition(sqlO, args, cancellationToken: ct))).ToList();
        // Row keys join code and label, so two counterparties that share a name but not a code
        // stay separate.
        blocks.Add(An.Block("sources", "Where the cash came from", "bars", ["Cash in"], An.M,
            An.Top(other.Where(c => c.In > 0).Select(c => An.Row(c.Code + c.Label, c.Label, [c.In])), 10), 1, "Receipts grouped by the customer or account on the other side of the voucher."));
        blocks.Add(An.Block("uses", "Where the cash went", "bars", ["Cash out"], An.M,
            An.Top(other.Where(c => c.Out > 0).Select(c => An.Row(c.Code + c.Label, c.Label, [c.Out])), 10), 1, "Payments grouped by the supplier or account on the other side of the voucher."));

        // The result is empty only when cash opens and closes at zero and no cash document falls
        // in the period.
        return new AnResult("CF", Iso(f), Iso(t), figs, blocks, cf.OpeningCash == 0 && cf.ClosingCash == 0 && monthly.Count == 0);
    }

    /// <summary>
    /// Funds flow: what the business raised and where it went, and how its working capital
    /// changed over the period.
    /// </summary>
    private static AnResult FundFlowAnalysis(StatementBooksApi.Ctx ctx, DateOnly f, DateOnly t)
    {
        // This analysis needs no connection, since every figure comes from BuildFundFlow over the
        // shared context.
        var ff = StatementBooksApi.BuildFundFlow(ctx);
        var figs = new List<AnFigure>
        {
            new("src", "Total sources", An.R2(ff.TotalSources), "money", $"{ff.Sources.Count} lines"),
            new("app", "Total applications", An.R2(ff.TotalApplications), "money", $"{ff.Applications.Count} lines"),
            new("wc", "Change in working capital", An.R2(ff.WorkingCapitalChange), "money", null, ff.WorkingCapitalChange < 0 ? "bad" : null),
            new("wco", "Working capital at start", An.R2(ff.WorkingCapitalOpening), "money"),
            new("wcc", "Working capital at end", An.R2(ff.WorkingCapitalClosing), "money", null, ff.WorkingCapitalClosing < 0 ? "bad" : null),
        };

        // Sources and applications are charted by absolute amount, so a line carried as negative
        // still shows as a positive bar. The drill target is Kind:Code, and is null when the line
        // has no drill.
        AnRow Line(StmtLine l) => An.Row(l.Name + l.Code, l.Name, [Math.Abs(l.Amount)], drill: l.Drill == null ? null : l.Drill.Kind + ":" + l.Drill.Code);
        // Working capital rows are keyed by name alone, with the change taken as closing minus
        // opening.
        AnRow Wc(WcLineDto w) => An.Row(w.Name, w.Name, [w.Opening, w.Closing, w.Closing - w.Opening]);

        var blocks = new List<AnBlock>
        {
            An.Block("sources", "Sources of funds", "bars", ["Amount"], An.M, An.Top(ff.Sources.Select(Line), 10), 1),
            An.Block("applications", "Applications of funds", "bars", ["Amount"], An.M, An.Top(ff.Applications.Select(Line), 10), 1),
            An.Block("balance", "Sources against applications", "column", ["Amount"], An.M, new List<AnRow> { An.Row("src", "Sources", [ff.TotalSources]), An.Row("app", "Applications", [ff.TotalApplications]) }, 1),
            An.Block("wc-assets", "Current assets: start against end", "column", ["At start", "At end", "Change"], ["money", "money", "money"], ff.CurrentAssets.Select(Wc).ToList(), 2),
            An.Block("wc-liabilities", "Current liabilities: start against end", "column", ["At start", "At end", "Change"], ["money", "money", "money"], ff.CurrentLiabilities.Select(Wc).ToList(), 2),
        };
        // Blocks with no rows are dropped, so an absent working capital section produces no empty
        // chart. The result counts as empty when there are neither sources nor applications, even
        // if working capital lines exist.
        return new AnResult("FF", Iso(f), Iso(t), figs, blocks.Where(b => b.Rows.Count > 0).ToList(), ff.Sources.Count == 0 && ff.Applications.Count == 0);
    }
}
