/*
 * Serves read-only analysis reports over the ledger as GET endpoints, each returning headline
 * figures and chart blocks. FinAsync checks the feature gate, the view and the date range, then
 * OpenAsync resolves the company, opens a connection and works out the branch filter. FinAsync
 * loads the statement context and builds one anonymous parameter object whose property names bind
 * the @ parameters in DocBranch, CentreSql and the query in FlowByMonthAsync. It then hands off by
 * view. ProfitLossAsync merges statement totals with per-period ledger sums grouped by account.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class AnalysisBooksApi
{
    private const string DocBranch = """
        (@BranchCodes::text[] IS NULL
         OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
        """;

    /// <summary>
    /// Each centre filter is independent and skipped when its parameter is null. Codes are compared
    /// as upper(code), so the parameter must already be upper case, which Cen ensures. The text
    /// starts with AND so it can follow any condition.
    /// </summary>
    private const string CentreSql = """
        AND (@CostCenter::text IS NULL OR g.cost_center_id IN (SELECT id FROM cost_center WHERE company_id = @CompanyId AND upper(code) = @CostCenter))
        AND (@JobCenter::text IS NULL OR g.job_center_id IN (SELECT id FROM job_center WHERE company_id = @CompanyId AND upper(code) = @JobCenter))
        AND (@ProjectCenter::text IS NULL OR g.project_center_id IN (SELECT id FROM project_center WHERE company_id = @CompanyId AND upper(code) = @ProjectCenter))
        """;

    /// <summary>Register the analysis endpoints: trade, stock, party, financial statements, tax
    /// and ledger. Each returns figures and chart blocks in the same shape; none records anything.</summary>
    public static void MapTalroriaAnalysisBooks(this IEndpointRouteBuilder api)
    {
        api.MapGet("/reports/analysis-trade", TradeAsync);
        api.MapGet("/reports/analysis-stock", StockAsync);
        api.MapGet("/reports/analysis-party", PartyAsync);
        api.MapGet("/reports/analysis-fin", FinAsync);
        api.MapGet("/reports/analysis-tax", TaxAsync);
        api.MapGet("/reports/analysis-ledger", LedgerAsync);
    }

    /// <summary>Read the date range: the end defaults to today, the start to the first of that year.</summary>
    private static (DateOnly from, DateOnly to, string? error) Range(string? from, string? to)
    {
        // The end starts as today and TryDate overwrites it only when a value is given; a value
        // that fails to parse returns an error instead.
        DateOnly f = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(to) && !LedgerBooksApi.TryDate(to, out f))
            return (default, default, "to must be a YYYY-MM-DD date.");

        // The default start is taken from the parsed end, so an end in March of some year gives 1
        // January of that same year.
        DateOnly fr = new(f.Year, 1, 1);
        if (!string.IsNullOrWhiteSpace(from) && !LedgerBooksApi.TryDate(from, out fr))
            return (default, default, "from must be a YYYY-MM-DD date.");
        // A start after the end is pulled back to the end, giving a one-day range rather than an
        // error.
        if (fr > f) fr = f;
        return (fr, f, null);
    }

    private static string Iso(DateOnly d) => LedgerBooksApi.Iso(d);

    private static string? N(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>Resolve the company, open a connection and work out the effective branch filter
    /// for a request.</summary>
    private static async Task<Opened> OpenAsync(NpgsqlDataSource db, RequestScope scope, string? branch = null, CancellationToken ct = default)
    {
        // The company is resolved before the connection is opened, so a failure here leaves
        // nothing to dispose.
        var cid = await scope.CompanyIdAsync(ct);
        var conn = await db.OpenConnectionAsync(ct);
        try
        {
            // A branch problem comes back as a value in Error rather than an exception, so the
            // caller takes ownership of Conn and must check Error itself.
            var (branches, err) = await ReportsApi.EffectiveBranchCodesAsync(conn, cid, scope, branch, ct);
            return new Opened { Conn = conn, CompanyId = cid, Branches = branches, Error = err };
        }
        catch
        {
            // Only on an exception is the connection disposed here; on success the caller owns it
            // through Opened.Conn.
            await conn.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Blank becomes null, which disables that centre filter in CentreSql; otherwise trimmed and
    /// upper-cased to match upper(code).
    /// </summary>
    private static string? Cen(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim().ToUpperInvariant();

    // ------------------------------------------------------------------ the financial statements

    /// <summary>
    /// Analyse the books as profit and loss, balance sheet, trial balance, cash flow or fund flow,
    /// chosen by the view.
    /// </summary>
    public static async Task<IResult> FinAsync(
        string? view, string? from, string? to, string? branch, string? costCenter, string? jobCenter, string? projectCenter,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Acct) is { } gate) return gate;

        // A missing view means profit and loss; matching ignores case and surrounding spaces.
        var v = (view ?? "pl").Trim().ToLowerInvariant();
        if (v is not ("pl" or "bs" or "tb" or "cf" or "ff"))
            return ApiErrors.Validation("view must be pl, bs, tb, cf or ff.");

        var (f, t, err) = Range(from, to);
        if (err != null) return ApiErrors.Validation(err);

        var op = await OpenAsync(db, scope, branch, ct);
        // Bound to await using before the error check, so the connection is disposed even when the
        // branch error is returned.
        await using var conn = op.Conn;
        if (op.Error != null) return op.Error;

        // The raw centre strings go to LoadAsync, while the SQL parameters below use the Cen form.
        var ctx = await StatementBooksApi.LoadAsync(conn, op.CompanyId, f, t, op.Branches, costCenter, jobCenter, projectCenter, ct);
        // From and To are passed as ISO text and cast with ::date in SQL. CashIds holds the ids of
        // ledgers that ctx.IsCash selects.
        var args = new
        {
            CompanyId = op.CompanyId, From = Iso(f), To = Iso(t), BranchCodes = op.Branches,
            CostCenter = Cen(costCenter), JobCenter = Cen(jobCenter), ProjectCenter = Cen(projectCenter),
            CashIds = ctx.Ledgers.Where(ctx.IsCash).Select(l => l.A.Id).ToArray(),
        };

        // Fund flow is the only view that works from the loaded context alone, without the
        // connection or SQL parameters.
        return v switch
        {
            "pl" => Results.Ok(await ProfitLossAsync(conn, ctx, args, f, t, ct)),
            "bs" => Results.Ok(await BuildBs(ctx, t, f, conn, args, ct)),
            "tb" => Results.Ok(await TrialBalanceAnalysisAsync(conn, ctx, args, f, t, ct)),
            "cf" => Results.Ok(await CashFlowAnalysisAsync(conn, ctx, args, f, t, ct)),
            _ => Results.Ok(FundFlowAnalysis(ctx, f, t)),
        };
    }

    private static async Task<List<MonthAcct>> FlowByMonthAsync(NpgsqlConnection conn, object args, bool daily, string roots, CancellationToken ct)
    {
        // The roots text is spliced into the SQL as a literal list, so callers pass quoted values
        // such as 'INCOME','EXPENSE'. Opening entries (source OPENING, OST documents, ADJ with
        // reason Opening stock) and YEC and AOB documents are left out, so only in-period movement
        // is summed.
        var sql = $"""
            SELECT {An.PeriodSql("d.doc_date", daily)} AS Period, g.account_id AS AccountId, SUM(g.debit) AS Debit, SUM(g.credit) AS Credit
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group AND a.root IN ({roots})
              AND d.doc_date BETWEEN @From::date AND @To::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND d.doc_type NOT IN ('YEC', 'AOB')
              AND {DocBranch} {CentreSql}
            GROUP BY 1, 2
            """;
        // Dapper maps the Period, AccountId, Debit and Credit aliases onto MonthAcct by name.
        var rows = await conn.QueryAsync<MonthAcct>(new CommandDefinition(sql, args, cancellationToken: ct));
        return rows.AsList();
    }

    private static string LedgerLabel(StatementBooksApi.Acct a) => a.Name;

    // ----------------------------------------------------------------- the income report

    private static async Task<AnResult> ProfitLossAsync(NpgsqlConnection conn, StatementBooksApi.Ctx ctx, object args, DateOnly f, DateOnly t, CancellationToken ct)
    {
        var pl = StatementBooksApi.BuildTradingPl(ctx);
        // The same daily flag goes to FlowByMonthAsync, so the Period labels the query returns
        // match these keys exactly; yln finds rows by string equality.
        var (keys, daily) = An.Periods(f, t);
        var monthly = await FlowByMonthAsync(conn, args, daily, "'INCOME','EXPENSE'", ct);

        var income = ctx.Ledgers.Where(l => l.A.Root == "INCOME").ToList();
        var expense = ctx.Ledgers.Where(l => l.A.Root == "EXPENSE").ToList();

        decimal sales = pl.Sales.Total, net = pl.NetProfit, gross = pl.GrossProfit;
        // Income totals negate Flow and expense totals keep it, so both read positive when the
        // account moves on its usual side.
        var incomeTotal = income.Sum(l => -l.Flow);
        var expenseTotal = expense.Sum(l => (decimal?)l.Flow) ?? 0m;
        // Other income is direct plus indirect income, both taken from the trading statement.
        var other = pl.DirectIncome.Total + pl.IndirectIncome.Total;

        var figures = new List<AnFigure>
        {
            new("sales", "Sales", An.R2(sales), "money", "net of returns"),
            new("gross", "Gross profit", An.R2(gross), "money", $"{An.PctOf(gross, sales)}% of sales", gross < 0 ? "bad" : null),
            new("opex", "Indirect expenses", An.R2(pl.IndirectExpenses.Total), "money", $"{An.PctOf(pl.IndirectExpenses.Total, sales)}% of sales"),
            new("other", "Other income", An.R2(other), "money"),
            new("net", "Net profit", An.R2(net), "money", $"{An.PctOf(net, sales)}% of sales", net < 0 ? "bad" : "good"),
            new("cover", "Expenses covered by income", An.PctOf(incomeTotal, expenseTotal), "pct", "income / expenses")
        };

        var blocks = new List<AnBlock>();

        // Rows whose account is not in ctx.Accounts are dropped by yln. For example, income
        // credits of 500 and debits of 20 in one month give 480 on the credit side.
        var typeOf = ctx.Accounts;
        // A period's net flow over the accounts kept, credit side or debit side up.
        decimal yln(string k, Func<StatementBooksApi.Acct, bool> keep, bool credit) =>
            An.R2((decimal?)monthly.Where(m => m.Period == k && typeOf.TryGetValue(m.AccountId, out var a) && keep(a)).Sum(m => credit ? m.Credit - m.Debit : m.Debit - m.Credit) ?? 0m);

        var directIds = ctx.Ledgers.Where(ctx.IsDirect).Select(l => l.A.Id).ToHashSet();
        var trendRows = new List<AnRow>();
        var profitRows = new List<AnRow>();
        foreach (var k in keys)
        {
            // Per period, net profit is income less expense. Gross profit is Sales and
            // SalesReturns credit flow less direct-ledger debit flow, so revenue 1000 with direct
            // flow 600 gives 400.
            var inc = yln(k, a => a.Root == "INCOME", true);
            var exp = yln(k, a => a.Root == "EXPENSE", false);
            var revenue = yln(k, a => a.AccountType is "Sales" or "SalesReturns", true);
            var directFlow = yln(k, a => directIds.Contains(a.Id), false);

            // The third series is profit, and each row drills down with a period: key.
            trendRows.Add(An.Row(k, k, new[] { inc, exp, inc - exp }, $"period:{k}"));
            profitRows.Add(An.Row(k, k, new[] { inc - exp, revenue - directFlow }, $"period:{k}"));
        }
        blocks.Add(An.Block("trend", daily ? "Income against expenses by day" : "Income against expenses by month",
            "column", new[] { "Income", "Expenses", "Profit" }, new[] { "money", "money", "money" }, trendRows, 2));
        blocks.Add(An.Block("profit-trend", "Net profit and gross profit", "line",
            new[] { "Net profit", "Gross profit" }, new[] { "money", "money" }, profitRows, 2,
            note: "Gross profit here is sales less cost of sales and direct expenses posted in the month."));

        // Only ledgers with movement are ranked; beyond the top eight, the rest fold into one
        // Others row.
        blocks.Add(An.Block("top-income", "Top income heads", "bars", new[] { "Income" }, An.M,
            An.Top(income.Where(l => l.Flow != 0).Select(l => LedgerFlowRow(l, true)), 8, "Others"), 1));
        blocks.Add(An.Block("top-expense", "Top expense heads", "bars", new[] { "Expense" }, An.M,
            An.Top(expense.Where(l => l.Flow != 0).Select(l => LedgerFlowRow(l, false)), 10, "Others"), 1));

        // LedgerLabel returns the ledger name, so ledgers sharing a name merge into one slice
        // before ranking.
        blocks.Add(An.Block("expense-mix", "Expenses by group", "donut", new[] { "Expense" }, An.M,
            An.Top(expense.Where(l => l.Flow != 0).GroupBy(l => LedgerLabel(l.A))
                .Select(g => An.Row(g.Key, g.Key, new[] { g.Sum(x => x.Flow) })), 8, "Others"), 1));
        blocks.Add(An.Block("income-mix", "Where income comes from", "donut", new[] { "Income" }, An.M,
            An.Top(income.Where(l => l.Flow != 0).GroupBy(l => LedgerLabel(l.A))
                .Select(g => An.Row(g.Key, g.Key, new[] { g.Sum(x => -x.Flow) })), 8, "Others"), 1));

        // Direct costs are derived rather than summed, so sales 1000 with gross 350 gives 650,
        // shown in the bridge as -650.
        var direct = sales - gross;
        var bridge = new List<AnRow>
        {
            An.Row("sales", "Sales", new[] { sales }),
            An.Row("direct", "Less cost of sales and direct expenses", new[] { -direct }),
            An.Row("gross", "Gross profit", new[] { gross }),
            An.Row("other", "Add other income", new[] { other }),
            An.Row("opex", "Less indirect expenses", new[] { -pl.IndirectExpenses.Total }),
            An.Row("net", "Net profit", new[] { net })
        };
        // Built directly so it can carry net profit as its total row.
        blocks.Add(new AnBlock("bridge", "From sales to net profit", "table", new[] { "Amount" }, An.M, 1, bridge, new[] { An.R2(net) }));

        // The last flag is true only when the context has neither income nor expense ledgers.
        return new AnResult("PL", Iso(f), Iso(t), figures, blocks, income.Count == 0 && expense.Count == 0);
    }
}
