/*
 * Serves period-by-column matrix reports over the ledger, stock and document tables, a drill-down
 * listing the ledger rows behind one account, and a rebuild of the sales fact rows. MatrixAsync
 * validates the request, turns the date range into month-aligned Period columns with TryPeriods,
 * narrows the branch filter to the user's scope with ApplyBranchScopeAsync, applies a cost-access
 * check to some reports, then dispatches on the report key to one builder. Each builder runs
 * aggregate queries keyed by account, item, party or dimension and month. It maps month keys to
 * column indexes through MonthColumnMap, fills per-row arrays of length n, and returns rows plus a
 * meta line holding timing and a check.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The class holds no mutable state: its only static members are the SQL branch fragment and the
/// read-only dimension map. Each endpoint opens its own connection from the NpgsqlDataSource and
/// disposes it before returning.
/// </summary>
internal static class MatrixReportsApi
{
    private const string BranchFilterSql = """
        AND (@BranchCodes::text[] IS NULL
             OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
        """;

    // ---------------------------------------------------------- matrix reports

    public static async Task<IResult> MatrixAsync(
        MatrixRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Order matters here: the entitlement gate and cheap input checks run before any database
        // work, and the branch scope must be applied before dispatch because every builder reads
        // its branch filter from the rewritten request.
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;
        // A null request body gets the same validation error as a missing key, so later lines can
        // dereference req without further checks.
        if (req is null || string.IsNullOrWhiteSpace(req.ReportKey))
            return ApiErrors.Validation("reportKey is required.");
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Equal dates are accepted; TryPeriods then widens the range to whole calendar months when
        // it builds the columns.
        if (to < from) return ApiErrors.Validation("to must be on or after from.");
        if (!TryPeriods(from, to, req.Granularity, out var periods, out var periodError))
            return ApiErrors.Validation(periodError);

        // The company id comes from the request scope and is passed to every query, so no query
        // can read another company's rows.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This call may replace req. For a branch-scoped user, the returned request carries the
        // effective branch list in Filters.Branch. An empty scope or an out-of-scope code yields
        // an error here, before any report query runs.
        var branchScope = await ApplyBranchScopeAsync(conn, companyId, req, scope, ct);
        if (branchScope.Error is not null) return branchScope.Error;
        req = branchScope.Request;

        // Line analyses and the item-movement value view expose cost figures
        // and need the cost-access right on top of the Reports entitlement.
        var reportKey = req.ReportKey.Trim().ToUpperInvariant();
        // Dispatch and the cost check both use the trimmed, upper-cased key, so "pl " and "PL"
        // behave the same; the unknown-key error still quotes the key as sent.
        if (IsCostSensitiveReport(reportKey, req)) {
            // A non-null result from the cost-access check becomes the response; a null result
            // lets the report through. MatrixReportName supplies the label handed to that check.
            if (await ReportSecurity.RequireCostAccessAsync(scope, MatrixReportName(reportKey), ct) is { } security)
                return security;
        }

        // Every builder gets the same inputs. from and to are the exact request dates, while
        // periods always cover whole months, and each builder chooses which of these bounds its
        // queries use.
        return reportKey switch
        {
            "PL" => await BuildProfitLossAsync(conn, companyId, from, to, periods, req, ct),
            "TB" => await BuildTrialBalanceAsync(conn, companyId, from, to, periods, req, ct),
            "BS" => await BuildBalanceSheetAsync(conn, companyId, from, to, periods, req, ct),
            "SALES_ANALYSIS" => await BuildLineAnalysisAsync(conn, companyId, from, to, periods, req, purchase: false, ct),
            "PURCHASE_ANALYSIS" => await BuildLineAnalysisAsync(conn, companyId, from, to, periods, req, purchase: true, ct),
            "EXPENSE_ANALYSIS" => await BuildExpenseAnalysisAsync(conn, companyId, from, to, periods, req, ct),
            "ITEM_MOVEMENT" => await BuildItemMovementAsync(conn, companyId, from, to, periods, req, ct),
            "OUTSTANDING" => await BuildOutstandingAsync(conn, companyId, from, to, periods, req, ct),
            _ => ApiErrors.Validation($"report '{req.ReportKey}' is not available yet."),
        };
    }

    /// <summary>
    /// Sales and purchase analyses always count as cost-sensitive; item movement counts only when
    /// some measure, trimmed and compared case-insensitively, is closingValue. Every measure in the
    /// list is checked, while BuildItemMovementAsync reads only the first. A closingValue listed
    /// second therefore triggers the check without switching the view. A null Measures list counts
    /// as empty.
    /// </summary>
    private static bool IsCostSensitiveReport(string reportKey, MatrixRequest req) =>
        reportKey == "SALES_ANALYSIS" || reportKey == "PURCHASE_ANALYSIS" ||
        (reportKey == "ITEM_MOVEMENT" && (req.Measures ?? []).Any(
            measure => measure.Trim().Equals("closingValue", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Readable report name given to the cost-access check; any key other than the three
    /// cost-sensitive ones falls back to a generic label.
    /// </summary>
    private static string MatrixReportName(string reportKey) => reportKey switch
    {
        "SALES_ANALYSIS" => "Sales analysis matrix",
        "PURCHASE_ANALYSIS" => "Purchase analysis matrix",
        "ITEM_MOVEMENT" => "Item movement value matrix",
        _ => "Matrix report",
    };

    /// <summary>
    /// Rebuilds the company's fact rows through FactWriter.RebuildCompanyAsync, gated on the Fifo
    /// feature rather than Reports. The stopwatch spans opening the connection and the rebuild. The
    /// audit entry is written after the rebuild completes and before the response, with the same
    /// row count and elapsed time the caller receives.
    /// </summary>
    public static async Task<IResult> RebuildFactsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IAuditWriter audit, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Fifo);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await using var conn = await db.OpenConnectionAsync(ct);
        // The rebuild receives the acting user and a UTC timestamp taken at the moment of the
        // call.
        var rows = await FactWriter.RebuildCompanyAsync(conn, companyId, userId, DateTime.UtcNow, ct);
        sw.Stop();
        await audit.WriteAsync("facts.rebuild", "fact_sales_line", null,
            new { rows, elapsedMs = sw.ElapsedMilliseconds }, ct);
        return Results.Ok(new { rows, elapsedMs = sw.ElapsedMilliseconds });
    }

    /// <summary>Drill-down under a matrix cell: the gl_entry rows posted to
    /// one account code over the range, within the user's branch scope.</summary>
    public static async Task<IResult> MatrixDrillAsync(
        MatrixDrillRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;
        // RowId, trimmed, must equal an account code exactly for any rows to come back; the
        // account name lookup below uses the same trimmed code.
        if (req is null || string.IsNullOrWhiteSpace(req.RowId))
            return ApiErrors.Validation("rowId is required.");
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch scope comes only from the user's grants; this endpoint reads no branch
        // filter. An empty scope array reaches SQL as a non-null empty array, so ANY matches
        // nothing and the drill returns no rows instead of every branch.
        var branchCodes = await BranchCodesForUserAsync(conn, companyId, scope, ct);
        // Deleted entries and deleted documents are excluded, and rows are ordered by date,
        // document number and entry number so the list reads in posting order.
        var rows = (await conn.QueryAsync<MatrixDrillRow>(new CommandDefinition(
            """
            SELECT d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo,
                   COALESCE(p.name, '') AS Party, COALESCE(g.narration, '') AS Narration,
                   g.debit AS Debit, g.credit AS Credit
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            LEFT JOIN party p ON p.id = g.party_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND a.code = @Code AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ORDER BY d.doc_date, d.doc_no, g.entry_no
            """,
            new { CompanyId = companyId, Code = req.RowId.Trim(), From = Iso(from), To = Iso(to), BranchCodes = branchCodes }, cancellationToken: ct))).AsList();
        // When no account has this code the label is null and the raw RowId is shown instead; the
        // debit and credit totals are plain sums over the returned rows.
        var label = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM account WHERE company_id = @CompanyId AND code = @Code",
            new { CompanyId = companyId, Code = req.RowId.Trim() }, cancellationToken: ct));
        var title = label ?? req.RowId;
        return Results.Ok(new MatrixDrillResult(
            $"{req.RowId} · {title}",
            $"{Iso(from)} → {Iso(to)}",
            rows.ToArray(),
            rows.Sum(r => r.Debit),
            rows.Sum(r => r.Credit)));
    }

    // ----------------------------------------------------------- P&L matrix

    private static async Task<IResult> BuildProfitLossAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyList<Period> periods, MatrixRequest req, CancellationToken ct)
    {
        // Each builder times its own queries and assembly; the stopwatch stops just before the
        // meta record is built, so the reported milliseconds exclude serialisation.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // One aggregate per income or expense account and calendar month. Income is signed credit
        // − debit and expenses debit − credit, so revenue credits and expense debits both count as
        // positive amounts and combine directly below. The query uses the exact from date, so a
        // mid-month from gives a partial first column.
        var monthly = (await conn.QueryAsync<AccountMonthRow>(new CommandDefinition(
            """
            SELECT a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(a.account_type, '') AS AccountType, a.root AS Root,
                   to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
                   SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit
                            ELSE g.debit - g.credit END) AS Amount
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND a.root IN ('INCOME', 'EXPENSE')
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.code, a.name, a.account_type, a.root, MonthKey
            """, new { CompanyId = companyId, From = Iso(from), To = Iso(to), BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();

        // n is the column count; every per-account array below has length n and index i always
        // refers to periods[i].
        var n = periods.Count;
        var monthToCol = MonthColumnMap(periods);
        var acc = new Dictionary<string, Acct>(StringComparer.Ordinal);
        foreach (var r in monthly)
        {
            // Accounts are created on first sight, keyed by code with ordinal comparison, so codes
            // that differ only in case become separate rows.
            if (!acc.TryGetValue(r.AccountCode, out var a))
            {
                a = new Acct(r.AccountCode, r.AccountName, r.AccountType, r.Root, new decimal[n]);
                acc[r.AccountCode] = a;
            }
            // A month key with no column leaves the new account in place but adds nothing. Only
            // this builder keeps Acct.Total up to date; the others derive totals from Cells.
            if (monthToCol.TryGetValue(r.MonthKey, out var col))
            {
                a.Cells[col] += r.Amount;
                a.Total += r.Amount;
            }
        }

        // Returns and COGS are recognised by account_type, case-insensitively, within their root.
        // An empty type (NULL coalesced to '') matches neither, so that account stays in plain
        // income or expense.
        static bool ReturnsAcct(Acct a) =>
            a.Root == "INCOME" && a.AccountType.Equals("SalesReturns", StringComparison.OrdinalIgnoreCase);
        static bool CogsAcct(Acct a) =>
            a.Root == "EXPENSE" && a.AccountType.Equals("COGS", StringComparison.OrdinalIgnoreCase);

        // The four sets are disjoint and together hold every fetched account, each sorted by code
        // so the row order is stable between runs.
        var income = acc.Values.Where(a => a.Root == "INCOME" && !ReturnsAcct(a)).OrderBy(a => a.AccountCode).ToList();
        var returns = acc.Values.Where(ReturnsAcct).OrderBy(a => a.AccountCode).ToList();
        var cogs = acc.Values.Where(CogsAcct).OrderBy(a => a.AccountCode).ToList();
        var expense = acc.Values.Where(a => a.Root == "EXPENSE" && !CogsAcct(a)).OrderBy(a => a.AccountCode).ToList();

        // Zero suppression defaults to on when Options or ZeroSuppress is absent. It hides only
        // individual income and expense account rows, never the returns, COGS or computed total
        // lines.
        var zero = req.Options?.ZeroSuppress ?? true;
        bool Keep(Acct a) => !zero || a.Total != 0 || a.Cells.Any(c => c != 0);
        decimal[] Sum(IEnumerable<Acct> set)
        {
            var v = new decimal[n];
            foreach (var a in set) for (var i = 0; i < n; i++) v[i] += a.Cells[i];
            return v;
        }
        // Header rows carry an all-null cell array and no total, which marks them as labels with
        // no figures.
        MatrixRow Header(string label) => new MatrixRow(label, "group", 0, new decimal?[n], null, "money");
        // Collapsed line for a set of accounts. A drill id names a single account code, so the
        // line gets a PL| id only when the set has exactly one account.
        MatrixRow Sub(string label, IReadOnlyList<Acct> set) => new MatrixRow(label, "sub", 1, Boxed(Sum(set)),
            set.Sum(a => a.Total), "money", set.Count == 1 ? "PL|" + set[0].AccountCode : null);
        // Per-column percentage that is null where the denominator column is zero. Example: gross
        // profit 250 over net revenue 1000 gives 25.
        decimal?[] Ratio(decimal[] num, decimal[] den)
        {
            var v = new decimal?[n];
            for (var i = 0; i < n; i++)
                v[i] = den[i] != 0 ? MoneyMath.Round2(num[i] / den[i] * 100m) : null;
            return v;
        }
        // Account rows are labelled with the account name alone, unlike TB and expense rows which
        // prefix the code, and carry a PL| drill id.
        static MatrixRow AcctRow(Acct a) =>
            new MatrixRow(a.AccountName, "sub", 1, Boxed(a.Cells), a.Total, "money", "PL|" + a.AccountCode);
        // Computed lines take their total by summing their own cells, which equals the sum of the
        // underlying account totals.
        static MatrixRow Line(string label, decimal[] cells) =>
            new MatrixRow(label, "total", 0, Boxed(cells), cells.Sum(), "money");
        static decimal[] Add(decimal[] x, decimal[] y)
        {
            var v = new decimal[x.Length];
            for (var i = 0; i < x.Length; i++) v[i] = x[i] + y[i];
            return v;
        }
        static decimal[] Subtract(decimal[] x, decimal[] y)
        {
            var v = new decimal[x.Length];
            for (var i = 0; i < x.Length; i++) v[i] = x[i] - y[i];
            return v;
        }
        // A ratio never sums across periods; its total is re-derived from the column sums.
        static decimal? RatioTotal(decimal[] num, decimal[] den)
        {
            var d = den.Sum();
            return d != 0 ? MoneyMath.Round2(num.Sum() / d * 100m) : null;
        }

        // Returns accounts are INCOME-rooted, so their amounts are already signed credit − debit.
        // A returns account with 80 of debits yields -80, and adding it to 1000 of sales gives net
        // revenue 920. Gross profit then subtracts COGS, and net profit subtracts the remaining
        // operating expenses.
        var netRevenue = Add(Sum(income), Sum(returns));
        var cogsCells = Sum(cogs);
        var grossProfit = Subtract(netRevenue, cogsCells);
        var operatingExpense = Sum(expense);
        var netProfit = Subtract(grossProfit, operatingExpense);

        // Row order is fixed. The returns and COGS lines appear only when such accounts had
        // postings in range, while the net revenue, gross profit, expense total and net profit
        // lines always appear, even at zero.
        var rows = new List<MatrixRow> { Header("REVENUE") };
        rows.AddRange(income.Where(Keep).Select(AcctRow));
        if (returns.Count > 0) rows.Add(Sub("Less: Sales Returns", returns));
        rows.Add(Line("Net Revenue", netRevenue));
        if (cogs.Count > 0) rows.Add(Sub("Cost of Goods Sold", cogs));
        rows.Add(Line("GROSS PROFIT", grossProfit));
        rows.Add(Header("OPERATING EXPENSES"));
        rows.AddRange(expense.Where(Keep).Select(AcctRow));
        rows.Add(Line("Total Operating Expenses", operatingExpense));
        rows.Add(Line("NET PROFIT", netProfit));
        // Ratios off the existing rows — never re-queried.
        var ratios = new[]
        {
            new MatrixRow("Gross Profit %", "ratio", 1, Ratio(grossProfit, netRevenue),
                RatioTotal(grossProfit, netRevenue), "pct"),
            new MatrixRow("Net Profit %", "ratio", 1, Ratio(netProfit, netRevenue),
                RatioTotal(netProfit, netRevenue), "pct"),
        };

        sw.Stop();
        // This is a display line showing the net profit sum with no decimals; it is not a check
        // and nothing compares it.
        var identity = $"Net Profit {netProfit.Sum():N0} = Net Revenue - COGS - Opex";
        // Basis is echoed from the request or defaults to accrual; none of the queries above vary
        // with it.
        var meta = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds, new[] { identity },
            req.Options?.Basis ?? "accrual", $"{monthly.Count} GL aggregates over {n} columns");
        return Results.Ok(new MatrixResult("PL", "Profit & Loss — Monthly",
            "Reports ▸ Financial ▸ P&L", Columns(periods), rows.ToArray(), ratios, meta));
    }

    // ----------------------------------------------------------- TB matrix

    private static async Task<IResult> BuildTrialBalanceAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyList<Period> periods, MatrixRequest req, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var n = periods.Count;
        var monthToCol = MonthColumnMap(periods);
        // Movements start at the first day of from's month, not at from, and the opening query
        // takes everything dated before that same day. The ledger is therefore split at one point,
        // with no gap and no overlap.
        var monthStart = Iso(periods[0].Start);

        // Net debit − credit per account and month across all roots. Every entry of a document
        // shares its doc_date, so a balanced document adds zero to the column of its month.
        var moves = (await conn.QueryAsync<AccountMonthRow>(new CommandDefinition(
            """
            SELECT a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(a.account_type, '') AS AccountType, a.root AS Root,
                   to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
                   SUM(g.debit - g.credit) AS Amount
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND d.doc_date BETWEEN @MonthStart::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.code, a.name, a.account_type, a.root, MonthKey
            """, new { CompanyId = companyId, MonthStart = monthStart, To = Iso(to), BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();
        // Opening balance per account from all history before the first column; an account that
        // appears only here still gets a row with zero movements.
        var openingRows = (await conn.QueryAsync<AccountAmountRow>(new CommandDefinition(
            """
            SELECT a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(a.account_type, '') AS AccountType, a.root AS Root,
                   SUM(g.debit - g.credit) AS Amount
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND d.doc_date < @MonthStart::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.code, a.name, a.account_type, a.root
            """, new { CompanyId = companyId, MonthStart = monthStart, BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();

        // Accounts are collected from both result sets through GetOrAdd, so an account with
        // history but no movement, or movement but no history, appears exactly once.
        var acc = new Dictionary<string, Acct>(StringComparer.Ordinal);
        var opening = new Dictionary<string, decimal>(StringComparer.Ordinal);
        Acct GetOrAdd(string code, string name, string type, string root)
        {
            if (!acc.TryGetValue(code, out var a))
            {
                a = new Acct(code, name, type, root, new decimal[n]);
                acc[code] = a;
            }
            return a;
        }
        foreach (var row in openingRows)
        {
            GetOrAdd(row.AccountCode, row.AccountName, row.AccountType, row.Root);
            opening[row.AccountCode] = row.Amount;
        }
        foreach (var r in moves)
        {
            var a = GetOrAdd(r.AccountCode, r.AccountName, r.AccountType, r.Root);
            if (monthToCol.TryGetValue(r.MonthKey, out var col)) a.Cells[col] += r.Amount;
        }

        // Under suppression a row is kept when its opening, its closing or any month is non-zero,
        // so an account whose movements cancel out still shows if it had an opening balance.
        bool zero = req.Options?.ZeroSuppress ?? true;
        decimal OpeningOf(Acct a) => opening.GetValueOrDefault(a.AccountCode);
        decimal ClosingOf(Acct a) => OpeningOf(a) + a.Cells.Sum();
        bool Keep(Acct a) => !zero || OpeningOf(a) != 0 || ClosingOf(a) != 0 || a.Cells.Any(c => c != 0);
        // The display array has n+1 slots: slot 0 is the opening balance and slot i+1 the movement
        // for periods[i], matching the column list built next.
        decimal?[] Display(Acct a)
        {
            var disp = new decimal?[n + 1];
            disp[0] = OpeningOf(a);
            for (var i = 0; i < n; i++) disp[i + 1] = a.Cells[i];
            return disp;
        }

        // Columns are opening, one per period, then closing. The closing column has no cell; it
        // shows the row total, which is the account's closing balance.
        var columns = new List<MatrixColumn>
        {
            new("opening", "Opening", "period", "1900-01-01", Iso(from.AddDays(-1))),
        };
        columns.AddRange(periods.Select(p => new MatrixColumn(p.Key, p.Label, "period", Iso(p.Start), Iso(p.End))));
        columns.Add(new MatrixColumn("closing", "Closing", "total", Iso(from), Iso(to)));

        // Accounts whose root is outside these four groups are never listed, though they still
        // count in the accounts figure of the meta line.
        var groups = new[]
        {
            ("ASSETS", new[] { "ASSET" }),
            ("LIABILITIES & EQUITY", new[] { "LIABILITY", "EQUITY" }),
            ("INCOME", new[] { "INCOME" }),
            ("EXPENSE", new[] { "EXPENSE" }),
        };
        var rows = new List<MatrixRow>();
        // colTotals sums every displayed cell per column, opening included, and grandClosing sums
        // the closing balances of the listed accounts.
        var colTotals = new decimal[n + 1];
        decimal grandClosing = 0;
        foreach (var (label, roots) in groups)
        {
            var set = acc.Values.Where(a => roots.Contains(a.Root) && Keep(a)).OrderBy(a => a.AccountCode).ToList();
            if (set.Count == 0) continue;
            rows.Add(new MatrixRow(label, "group", 0, new decimal?[n + 1], null, "money"));
            foreach (var a in set)
            {
                var disp = Display(a);
                // GetValueOrDefault only satisfies the nullable type; Display fills every slot
                // with a value.
                for (var i = 0; i < n + 1; i++) colTotals[i] += disp[i].GetValueOrDefault();
                var closing = ClosingOf(a);
                grandClosing += closing;
                rows.Add(new MatrixRow(a.AccountCode + "  " + a.AccountName, "sub", 1, disp, closing, "money", "TB|" + a.AccountCode));
            }
        }
        // The last row carries the per-column sums and the grand closing as its total; its label
        // states the result a balanced ledger gives.
        rows.Add(new MatrixRow("TOTAL (must be zero)", "total", 0, colTotals.Select(c => (decimal?)c).ToArray(), grandClosing, "money"));

        sw.Stop();
        // Balanced means the grand closing and every column total lie within 0.005 of zero;
        // otherwise the identity line reports the closing imbalance.
        var balanced = Math.Abs(grandClosing) < 0.005m && colTotals.All(c => Math.Abs(c) < 0.005m);
        var identity = balanced
            ? "Σ = 0 in every column ✓"
            : $"IMBALANCE: closing Σ {grandClosing:N2} ≠ 0 — release blocker";
        var meta = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds, new[] { identity },
            req.Options?.Basis ?? "accrual", $"{acc.Count} accounts · net = debit − credit");
        return Results.Ok(new MatrixResult("TB", "Trial Balance — Monthly Movement",
            "Reports ▸ Financial ▸ TB", columns.ToArray(), rows.ToArray(), Array.Empty<MatrixRow>(), meta));
    }

    // ----------------------------------------------------------- BS matrix

    private static async Task<IResult> BuildBalanceSheetAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyList<Period> periods, MatrixRequest req, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var n = periods.Count;
        var monthToCol = MonthColumnMap(periods);
        var monthStart = Iso(periods[0].Start);

        // Movements are fetched from the start of history up to to, but only months mapped to
        // columns land in cells. Earlier months arrive instead through the opening query as
        // baseNet.
        var moves = (await conn.QueryAsync<AccountMonthRow>(new CommandDefinition(
            """
            SELECT a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(a.account_type, '') AS AccountType, a.root AS Root,
                   to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
                   SUM(g.debit - g.credit) AS Amount
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND d.doc_date <= @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.code, a.name, a.account_type, a.root, MonthKey
            """, new { CompanyId = companyId, To = Iso(to), BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();
        var openingRows = (await conn.QueryAsync<AccountAmountRow>(new CommandDefinition(
            """
            SELECT a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(a.account_type, '') AS AccountType, a.root AS Root,
                   SUM(g.debit - g.credit) AS Amount
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND d.doc_date < @MonthStart::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.code, a.name, a.account_type, a.root
            """, new { CompanyId = companyId, MonthStart = monthStart, BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();

        // baseNet holds each account's net debit − credit before the first column; Running starts
        // each account's month-end series from it.
        var acc = new Dictionary<string, Acct>(StringComparer.Ordinal);
        var baseNet = new Dictionary<string, decimal>(StringComparer.Ordinal);
        Acct GetOrAdd(string code, string name, string type, string root)
        {
            if (!acc.TryGetValue(code, out var a))
            {
                a = new Acct(code, name, type, root, new decimal[n]);
                acc[code] = a;
            }
            return a;
        }
        foreach (var row in openingRows)
        {
            GetOrAdd(row.AccountCode, row.AccountName, row.AccountType, row.Root);
            baseNet[row.AccountCode] = row.Amount;
        }
        // Movements from months before the first column find no column index and are ignored here,
        // since baseNet already includes them.
        foreach (var r in moves)
        {
            var a = GetOrAdd(r.AccountCode, r.AccountName, r.AccountType, r.Root);
            if (monthToCol.TryGetValue(r.MonthKey, out var col)) a.Cells[col] += r.Amount;
        }

        bool zero = req.Options?.ZeroSuppress ?? true;
        // Month-end position: opening balance plus the running in-range movement.
        decimal[] Running(Acct a)
        {
            var v = new decimal[n];
            var run = baseNet.GetValueOrDefault(a.AccountCode);
            for (var i = 0; i < n; i++) { run += a.Cells[i]; v[i] = run; }
            return v;
        }
        // Returns true when the row should be kept: suppression is off, or some month-end value is
        // at least 0.005 in magnitude. A dropped group also leaves the section total unchanged.
        bool ZeroSuppress(decimal[] cells) => !zero || cells.Any(v => Math.Abs(v) >= 0.005m);
        // Sums the running balances of a set. creditSide negates them, so liability, equity and
        // profit figures read positive when the accounts carry credit balances.
        decimal[] Net(IEnumerable<Acct> set, bool creditSide)
        {
            var v = new decimal[n];
            foreach (var a in set) v = Add(v, creditSide ? Negate(Running(a)) : Running(a));
            return v;
        }
        static decimal[] Add(decimal[] x, decimal[] y)
        {
            var v = new decimal[x.Length];
            for (var i = 0; i < x.Length; i++) v[i] = x[i] + y[i];
            return v;
        }
        static decimal[] Negate(decimal[] x)
        {
            var v = new decimal[x.Length];
            for (var i = 0; i < x.Length; i++) v[i] = -x[i];
            return v;
        }
        // A balance-sheet row's total is its last cell, the position at the final month end, not a
        // sum across months.
        static MatrixRow Row(string label, string kind, int level, decimal[] disp) =>
            new MatrixRow(label, kind, level, disp.Select(v => (decimal?)v).ToArray(), disp[^1], "money");

        var columns = new List<MatrixColumn>(periods.Select(p => new MatrixColumn(p.Key, p.Label,
            "period", Iso(p.Start), Iso(p.End))));
        // The as-at column has no cell of its own; it shows the row total, which Row takes from
        // the final month.
        columns.Add(new MatrixColumn("asat", "As at " + periods[^1].Label, "total", Iso(from), Iso(to)));

        // Asset rows group ASSET accounts by account_type. Fixed Assets lists FixedAsset and
        // AccumDep together so accumulated depreciation nets against cost. Types listed nowhere
        // fall into Other Assets, so each ASSET account lands in exactly one row.
        var assetGroups = new[]
        {
            ("Cash & Bank", new[] { "Cash", "Bank" }),
            ("Trade Receivables", new[] { "Receivable" }),
            ("Inventory", new[] { "Inventory" }),
            ("VAT Input", new[] { "VatInput" }),
            ("Supplier Advances", new[] { "SupplierAdvance" }),
            ("Fixed Assets (net)", new[] { "FixedAsset", "AccumDep" }),
        };
        var liabilityGroups = new[]
        {
            ("Trade Payables", new[] { "Payable" }),
            ("VAT Output", new[] { "VatOutput" }),
            ("Customer Advances", new[] { "CustomerAdvance" }),
            ("Salaries Payable", new[] { "Payroll" }),
        };
        // Flattened type lists used to catch the remainder; adding a type to a group above removes
        // it from the Other row automatically.
        var mappedAssetTypes = assetGroups.SelectMany(g => g.Item2).ToArray();
        var mappedLiabTypes = liabilityGroups.SelectMany(g => g.Item2).ToArray();

        var rows = new List<MatrixRow>();
        var totalAssets = new decimal[n];
        var totalLiab = new decimal[n];
        rows.Add(new MatrixRow("ASSETS", "group", 0, new decimal?[n], null, "money"));
        foreach (var (label, types) in assetGroups)
        {
            // Asset balances are summed debit-positive, and a group is added to the section total
            // only when its row is kept.
            var bal = Net(acc.Values.Where(a => a.Root == "ASSET" && MatchesType(a, types)), creditSide: false);
            if (ZeroSuppress(bal)) { totalAssets = Add(totalAssets, bal); rows.Add(Row(label, "sub", 1, bal)); }
        }
        var otherAssets = Net(acc.Values.Where(a => a.Root == "ASSET" && !MatchesType(a, mappedAssetTypes)), creditSide: false);
        if (ZeroSuppress(otherAssets)) { totalAssets = Add(totalAssets, otherAssets); rows.Add(Row("Other Assets", "sub", 1, otherAssets)); }
        rows.Add(Row("TOTAL ASSETS", "total", 0, totalAssets));

        rows.Add(new MatrixRow("LIABILITIES", "group", 0, new decimal?[n], null, "money"));
        foreach (var (label, types) in liabilityGroups)
        {
            // Liability groups use the same mechanics as assets but are summed credit-positive.
            var bal = Net(acc.Values.Where(a => a.Root == "LIABILITY" && MatchesType(a, types)), creditSide: true);
            if (ZeroSuppress(bal)) { totalLiab = Add(totalLiab, bal); rows.Add(Row(label, "sub", 1, bal)); }
        }
        var otherLiab = Net(acc.Values.Where(a => a.Root == "LIABILITY" && !MatchesType(a, mappedLiabTypes)), creditSide: true);
        if (ZeroSuppress(otherLiab)) { totalLiab = Add(totalLiab, otherLiab); rows.Add(Row("Other Liabilities", "sub", 1, otherLiab)); }
        rows.Add(Row("TOTAL LIABILITIES", "total", 0, totalLiab));

        // Equity takes every EQUITY account plus all income and expense accounts, signed credit −
        // debit, so cumulative profit from the start of history is included. Example: income 1000
        // and expenses 700 add 300 to equity.
        var equity = Net(acc.Values.Where(a => a.Root == "EQUITY"), creditSide: true);
        var current = Net(acc.Values.Where(a => a.Root is "INCOME" or "EXPENSE"), creditSide: true);
        var equityTotal = Add(equity, current);
        rows.Add(Row("EQUITY (capital + retained + current profit)", "total", 0, equityTotal));

        // Each column checks assets against liabilities plus equity. A difference under 0.01 in
        // every month counts as balanced; otherwise the message reports the largest absolute gap.
        var rightSide = Add(totalLiab, equityTotal);
        var difference = new decimal[n];
        for (var i = 0; i < n; i++) difference[i] = totalAssets[i] - rightSide[i];
        sw.Stop();
        var balanced = difference.All(v => Math.Abs(v) < 0.01m);
        var identity = balanced ? "A − L = E in every column ✓"
            : $"IMBALANCE up to {difference.Max(Math.Abs):N2} — release blocker";
        var meta = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds, new[] { identity },
            req.Options?.Basis ?? "accrual", $"{acc.Count} accounts · closing position per month end");
        return Results.Ok(new MatrixResult("BS", "Balance Sheet — Month-End Positions",
            "Reports ▸ Financial ▸ BS", columns.ToArray(), rows.ToArray(), Array.Empty<MatrixRow>(), meta));
    }

    // ----------------------------------------------- line-table analyses

    private static async Task<IResult> BuildLineAnalysisAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyList<Period> periods, MatrixRequest req, bool purchase, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var n = periods.Count;
        var monthToCol = MonthColumnMap(periods);
        // The default dimension is item for purchases and item group for sales. The key must exist
        // in SalesDim (case-insensitive), so anything else is refused before any SQL is built.
        var dim = string.IsNullOrWhiteSpace(req.RowDimension) ? (purchase ? "item" : "itemgroup") : req.RowDimension.Trim();
        if (!SalesDim.TryGetValue(dim, out var dimSql)) return ApiErrors.Validation($"dimension '{dim}' is not available.");
        // The query text is built by interpolation, but only from SalesDim's fixed expressions,
        // these literal document-type lists and the BranchFilterSql constant; all request values
        // travel as parameters.
        var types = purchase ? "'PI'" : "'SI', 'POS'";
        var ret = purchase ? "PR" : "SR";
        // One aggregate per dimension label, month and class: return documents (SR or PR) are
        // class R and all others G. Revenue excludes VAT, and cost is cost_at_post times the base
        // quantity qty × factor, with a missing cost counted as zero. Only SUBMITTED or AMENDED
        // documents dated within from and to count.
        var lines = (await conn.QueryAsync<LineCell>(new CommandDefinition(
            $"""
            SELECT {dimSql} AS Dimension,
                   to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
                   CASE WHEN d.doc_type = '{ret}' THEN 'R' ELSE 'G' END AS Cls,
                   SUM(l.line_total - l.vat_amt) AS Revenue,
                   SUM(COALESCE(l.cost_at_post, 0) * (l.qty * l.factor)) AS Cost,
                   SUM(l.qty * l.factor) AS Qty
            FROM doc_line l
            JOIN doc d ON d.id = l.doc_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN branch b ON b.id = d.branch_id
            LEFT JOIN employee e ON e.id = d.salesman_id AND NOT e.is_deleted
            LEFT JOIN item i ON i.id = l.item_id
            LEFT JOIN item_group ig ON ig.id = i.group_id
            LEFT JOIN item_category cat ON cat.id = i.category_id
            LEFT JOIN item_brand br ON br.id = i.brand_id
            WHERE d.company_id = @CompanyId AND d.doc_type IN ({types}, '{ret}')
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date
              {BranchFilterSql}
            GROUP BY Dimension, MonthKey, Cls
            """, new { CompanyId = companyId, From = Iso(from), To = Iso(to), BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();

        // Members are keyed by the rendered label text, so two entities that render to the same
        // label merge into one member.
        var members = new Dictionary<string, Member>(StringComparer.Ordinal);
        Member GetMember(string name)
        {
            if (!members.TryGetValue(name, out var m))
            {
                m = new Member(name, n);
                members[name] = m;
            }
            return m;
        }
        foreach (var r in lines)
        {
            // Rows whose month has no column are skipped, and a null dimension label is grouped
            // under '—'.
            if (!monthToCol.TryGetValue(r.MonthKey, out var col)) continue;
            var m = GetMember(r.Dimension ?? "—");
            // Returns stay in separate arrays and are netted later. Net = gross − returns, and
            // gross profit = net − (gross cost − return cost). Example: sales 1000 costing 600
            // with returns 100 costing 60 give net 900 and profit 900 − 540 = 360.
            if (r.Cls == "G") { m.GrossRev[col] += r.Revenue; m.CostG[col] += r.Cost; m.QtyG[col] += r.Qty; }
            else { m.RetRev[col] += r.Revenue; m.CostR[col] += r.Cost; m.QtyR[col] += r.Qty; }
        }
        // Members are ranked by net value over all columns, highest first. TopN above zero keeps
        // the top N; below zero keeps the bottom |N|, re-sorted lowest first; zero or absent keeps
        // all. Example: TopN = -3 returns the three smallest nets, smallest first.
        var ranked = members.Values.Select(m => (m, v: m.Net().Sum())).OrderByDescending(x => x.v).ToList();
        var topN = req.Options?.TopN ?? 0;
        if (topN > 0) ranked = ranked.Take(topN).ToList();
        else if (topN < 0) ranked = ranked.OrderBy(x => x.v).Take(-topN).ToList();

        var rows = new List<MatrixRow>();
        // Each member yields exactly five rows: gross, returns and net, then either base quantity
        // and average rate for purchases or gross profit and GP % for sales. The meta note's "× 5
        // measures" counts these rows.
        foreach (var (m, _) in ranked)
        {
            var net = m.Net();
            var profit = m.GrossProfit();
            rows.Add(new MatrixRow(m.Name + " — " + (purchase ? "Gross Purchases" : "Gross Sales"), "group", 0, Boxed(m.GrossRev), m.GrossRev.Sum(), "money"));
            // Returns are shown negated so they read as a deduction; gross plus the displayed
            // returns equals the net row.
            rows.Add(new MatrixRow(purchase ? "Returns / Debit Notes" : "Returns", "sub", 1, Boxed(m.ReturnsDisplay()), m.ReturnsDisplay().Sum(), "money"));
            rows.Add(new MatrixRow(purchase ? "Net Purchases" : "Net Sales", "sub", 1, Boxed(net), net.Sum(), "money"));
            if (purchase)
            {
                var qty = m.NetQty();
                rows.Add(new MatrixRow("Qty (base)", "sub", 1, Boxed(qty), qty.Sum(), "qty"));
                var rate = new decimal?[n];
                // Average rate is net value per net base unit, null where the month's net quantity
                // is zero. Its total is re-derived from the summed columns rather than summing
                // monthly rates. Example: net 900 over 30 units gives 30.
                for (var i = 0; i < n; i++) rate[i] = qty[i] != 0 ? MoneyMath.Round4(net[i] / qty[i]) : null;
                var rateTot = qty.Sum() != 0 ? MoneyMath.Round4(net.Sum() / qty.Sum()) : (decimal?)null;
                rows.Add(new MatrixRow("Avg Rate", "sub", 1, rate, rateTot, "money"));
            }
            else
            {
                rows.Add(new MatrixRow("Gross Profit", "sub", 1, Boxed(profit), profit.Sum(), "money"));
                var pct = new decimal?[n];
                // GP % is profit over net, null where net is zero, and its total is likewise
                // re-derived from the column sums.
                for (var i = 0; i < n; i++) pct[i] = net[i] != 0 ? MoneyMath.Round2(profit[i] / net[i] * 100m) : null;
                var pctTot = net.Sum() != 0 ? MoneyMath.Round2(profit.Sum() / net.Sum() * 100m) : (decimal?)null;
                rows.Add(new MatrixRow("GP %", "sub", 1, pct, pctTot, "pct"));
            }
        }
        sw.Stop();
        var id = purchase ? "PURCHASE_ANALYSIS" : "SALES_ANALYSIS";
        var title = (purchase ? "Purchase" : "Sales") + " Analysis — by " + DimLabel(dim);
        var section = purchase ? "Reports ▸ Purchases" : "Reports ▸ Sales";
        var meta = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds,
            new[] { $"{ranked.Count} groups × 5 measures · returns netted per month · cost = cost_at_post" },
            "accrual", $"{lines.Count} line aggregates · dimension = {DimLabel(dim)}");
        return Results.Ok(new MatrixResult(id, title, section, Columns(periods), rows.ToArray(), Array.Empty<MatrixRow>(), meta));
    }

    /// <summary>Canonical row-dimension keys → SQL label expressions (over
    /// the BuildLineAnalysisAsync joins). The UI sends one of these keys;
    /// the SQL never leaves the server.</summary>
    private static readonly Dictionary<string, string> SalesDim = new(StringComparer.OrdinalIgnoreCase)
    {
        ["item"]      = "concat_ws(' - ', NULLIF(i.code, ''), COALESCE(NULLIF(i.name, ''), 'Uncoded item'))",
        ["itemgroup"] = "COALESCE(NULLIF(ig.name, ''), 'Ungrouped')",
        ["group"]     = "COALESCE(NULLIF(ig.name, ''), 'Ungrouped')",
        ["category"]  = "COALESCE(NULLIF(cat.name, ''), 'Uncategorised')",
        ["brand"]     = "COALESCE(NULLIF(br.name, ''), 'Unbranded')",
        ["customer"]  = "concat_ws(' - ', NULLIF(p.code, ''), COALESCE(NULLIF(p.name, ''), 'Cash customer'))",
        ["supplier"]  = "concat_ws(' - ', NULLIF(p.code, ''), COALESCE(NULLIF(p.name, ''), 'Unknown supplier'))",
        ["salesman"]  = "concat_ws(' - ', NULLIF(e.code, ''), COALESCE(NULLIF(e.name, ''), 'Unassigned'))",
        ["variant"]   = "COALESCE(NULLIF(l.extra->>'variantCode', ''), NULLIF(i.code, ''), 'Unspecified variant')",
        ["branch"]    = "COALESCE(NULLIF(b.code, ''), '—')",
    };

    /// <summary>
    /// Display name for a dimension key: itemgroup and group share one label, and any other key is
    /// shown as sent.
    /// </summary>
    private static string DimLabel(string dim) => dim.ToLowerInvariant() switch
    {
        "itemgroup" or "group" => "Item Group",
        "item" => "Item",
        "category" => "Category",
        "brand" => "Brand",
        "customer" => "Customer",
        "supplier" => "Supplier",
        "salesman" => "Salesman",
        "variant" => "Variant",
        "branch" => "Branch",
        _ => dim,
    };

    // ----------------------------------------- expense & inventory matrices

    private static async Task<IResult> BuildExpenseAnalysisAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyList<Period> periods, MatrixRequest req, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var n = periods.Count;
        var monthToCol = MonthColumnMap(periods);
        // This reuses the P&L source rows but signs every account debit − credit, so expenses come
        // out positive and income negative. That is why income is negated when folded into the
        // revenue array below.
        var monthly = (await conn.QueryAsync<AccountMonthRow>(new CommandDefinition(
            """
            SELECT a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(a.account_type, '') AS AccountType, a.root AS Root,
                   to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
                   SUM(g.debit - g.credit) AS Amount
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group
              AND a.root IN ('INCOME', 'EXPENSE')
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.code, a.name, a.account_type, a.root, MonthKey
            """, new { CompanyId = companyId, From = Iso(from), To = Iso(to), BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();
        // acc holds only non-COGS expense accounts, while income collapses into one per-column
        // array used just as the ratio denominator.
        var acc = new Dictionary<string, Acct>(StringComparer.Ordinal);
        var income = new decimal[n];
        foreach (var r in monthly)
        {
            // Rows whose month has no column are skipped before any account is created. COGS
            // accounts are dropped entirely, so the rows and the total hold operating expenses
            // only.
            if (!monthToCol.TryGetValue(r.MonthKey, out var col)) continue;
            if (r.Root == "INCOME") income[col] += -r.Amount;
            else if (r.AccountType.Equals("COGS", StringComparison.OrdinalIgnoreCase)) continue;
            else
            {
                if (!acc.TryGetValue(r.AccountCode, out var a))
                { a = new Acct(r.AccountCode, r.AccountName, r.AccountType, r.Root, new decimal[n]); acc[r.AccountCode] = a; }
                a.Cells[col] += r.Amount;
            }
        }
        var zero = req.Options?.ZeroSuppress ?? true;
        var rows = new List<MatrixRow> { new MatrixRow("OPERATING EXPENSES", "group", 0, new decimal?[n], null, "money") };
        var total = new decimal[n];
        foreach (var a in acc.Values.OrderBy(a => a.AccountCode))
        {
            // Suppression looks only at the monthly cells, which are the whole content of an
            // expense row.
            if (zero && a.Cells.All(c => c == 0)) continue;
            for (var i = 0; i < n; i++) total[i] += a.Cells[i];
            rows.Add(new MatrixRow(a.AccountCode + "  " + a.AccountName, "sub", 1,
                Boxed(a.Cells), a.Cells.Sum(), "money", "PL|" + a.AccountCode));
        }
        rows.Add(new MatrixRow("Total Operating Expenses", "total", 0, Boxed(total), total.Sum(), "money"));
        // Expenses as a percentage of income per column, null where that column's income is zero.
        // Income here covers every INCOME account, returns accounts included.
        var pctCells = new decimal?[n];
        for (var i = 0; i < n; i++)
            pctCells[i] = income[i] != 0 ? MoneyMath.Round2(total[i] / income[i] * 100m) : null;
        decimal? pctTot = income.Sum() != 0 ? MoneyMath.Round2(total.Sum() / income.Sum() * 100m) : null;
        var ratios = new[] { new MatrixRow("Expenses % of Revenue", "ratio", 1, pctCells, pctTot, "pct") };

        sw.Stop();
        // The check line recomputes the ratio to one decimal for display, from the same totals as
        // pctTot.
        var meta = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds,
            new[] { $"expense Σ {total.Sum():N0} · {(income.Sum() != 0 ? (total.Sum() / income.Sum() * 100m).ToString("N1") : "—")}% of revenue" }, "accrual",
            $"{acc.Count} expense accounts");
        return Results.Ok(new MatrixResult("EXPENSE_ANALYSIS", "Expense Analysis — Monthly",
            "Reports ▸ Expenses", Columns(periods), rows.ToArray(), ratios, meta));
    }

    private static async Task<IResult> BuildItemMovementAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyList<Period> periods, MatrixRequest req, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var n = periods.Count;
        var monthToCol = MonthColumnMap(periods);
        // Only the first measure is read: closingValue switches the whole report to stock value,
        // and any other value, or none, shows net quantity.
        var measure = (req.Measures is { Length: > 0 } ? req.Measures[0] : "netQty").Trim();
        var valueView = measure.Equals("closingValue", StringComparison.OrdinalIgnoreCase);

        // Balances re-derived from stock_ledger: move = in − out.
        var movements = (await conn.QueryAsync<ItemMoveRow>(new CommandDefinition(
            """
            SELECT i.code AS ItemCode, i.name AS ItemName,
                   COALESCE(ig.name, 'Ungrouped') AS GroupName,
                   (d.doc_date >= @From::date) AS InRange,
                   to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
                   SUM(s.qty_in - s.qty_out) AS NetQty,
                   SUM(s.value_delta) AS NetVal
            FROM stock_ledger s
            JOIN doc d ON d.id = s.doc_id
            JOIN item i ON i.id = s.item_id
            LEFT JOIN item_group ig ON ig.id = i.group_id
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date <= @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY i.code, i.name, ig.name, InRange, MonthKey
            """, new { CompanyId = companyId, From = Iso(from), To = Iso(to), BranchCodes = BranchCodes(req) }, cancellationToken: ct))).AsList();

        // Items are keyed by item code, and their name and group come from the first row seen for
        // that code.
        var items = new Dictionary<string, ItemAgg>(StringComparer.Ordinal);
        ItemAgg GetItem(string code, string name, string grp)
        {
            if (!items.TryGetValue(code, out var agg))
            {
                agg = new ItemAgg(code, name, grp, n);
                items[code] = agg;
            }
            return agg;
        }
        // InRange splits rows at from exactly, so postings in from's month dated before from add
        // to Opening instead of the first column. The value view sums value_delta; the quantity
        // view sums qty_in − qty_out.
        foreach (var r in movements)
        {
            var agg = GetItem(r.ItemCode, r.ItemName, r.GroupName);
            var v = valueView ? r.NetVal : r.NetQty;
            if (!r.InRange) agg.Opening += v;
            else if (monthToCol.TryGetValue(r.MonthKey, out var col)) agg.Cells[col] += v;
        }
        var zero = req.Options?.ZeroSuppress ?? true;
        // Only the first Filters.Group value is read: "movers" keeps items with some in-range
        // movement, "nonmovers" keeps items with none, and any other value or none keeps all.
        var groupFilter = req.Filters?.Group is { Length: > 0 } gf ? gf[0] : "all";
        var columns = new List<MatrixColumn> { new("open", "Open", "period", "1900-01-01", Iso(from.AddDays(-1))) };
        columns.AddRange(periods.Select(p => new MatrixColumn(p.Key, p.Label, "period", Iso(p.Start), Iso(p.End))));
        columns.Add(new MatrixColumn("close", "Close", "total", Iso(from), Iso(to)));
        var unit = valueView ? "money" : "qty";
        var rows = new List<MatrixRow>();
        // Groups are emitted in key order with their items ordered by code. A group header is
        // added only when at least one of its items survives the filters, and no total rows are
        // produced.
        foreach (var grp in items.Values.GroupBy(a => a.Group).OrderBy(g => g.Key))
        {
            var groupRows = new List<MatrixRow>();
            foreach (var a in grp.OrderBy(a => a.ItemCode))
            {
                // Close is the opening plus all in-range movement and is shown as the row total
                // under the Close column.
                var close = a.Opening + a.Cells.Sum();
                var active = a.Cells.Any(c => c != 0) || a.Opening != 0;
                // Suppression drops an item with no opening and no movement before the movers
                // filters are applied.
                if (zero && !active) continue;
                if (groupFilter.Equals("nonmovers", StringComparison.OrdinalIgnoreCase) && a.Cells.Any(c => c != 0)) continue;
                if (groupFilter.Equals("movers", StringComparison.OrdinalIgnoreCase) && a.Cells.All(c => c == 0)) continue;
                var disp = new decimal?[n + 1];
                disp[0] = a.Opening;
                for (var i = 0; i < n; i++) disp[i + 1] = a.Cells[i];
                groupRows.Add(new MatrixRow(a.ItemCode + "  " + a.ItemName, "sub", 1, disp, close, unit));
            }
            if (groupRows.Count == 0) continue;
            rows.Add(new MatrixRow(grp.Key, "group", 0, new decimal?[n + 1], null, unit));
            rows.AddRange(groupRows);
        }
        sw.Stop();
        var meta = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds, new[] { $"{items.Count} items · view = {(valueView ? "closing value" : "net qty")} · balances re-derived from stock_ledger" },
            "accrual", "source: stock_ledger (append-only)");
        return Results.Ok(new MatrixResult("ITEM_MOVEMENT", valueView ? "Item Movement — Closing Value" : "Item Movement — Monthly",
            "Reports ▸ Inventory", columns.ToArray(), rows.ToArray(), Array.Empty<MatrixRow>(), meta));
    }

    // --------------------------------------------------- outstanding matrix

    private static async Task<IResult> BuildOutstandingAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyList<Period> periods, MatrixRequest req, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Any branch filter is refused with 403. ApplyBranchScopeAsync has already written the
        // effective branch list into Filters.Branch for a branch-scoped user, so such users are
        // refused here even without sending a filter. The party queries below carry no branch
        // predicate.
        if (req.Filters?.Branch is { Length: > 0 })
            return Results.Json(new ApiError(
                "PERMISSION_DENIED",
                "Outstanding matrix is a company-wide AR/AP report. It is available only without a branch filter.",
                null, null),
                statusCode: StatusCodes.Status403Forbidden);
        var n = periods.Count;
        var monthToCol = MonthColumnMap(periods);
        // RowDimension "AP" selects payables; any other value selects receivables. The sign
        // expression makes the normal balance positive: debit − credit for receivables, credit −
        // debit for payables. It and the control type are fixed strings, so interpolating signExpr
        // puts no request text into the SQL.
        var ap = (req.RowDimension ?? "AR").Trim().Equals("AP", StringComparison.OrdinalIgnoreCase);
        var controlType = ap ? "Payable" : "Receivable";
        var signExpr = ap ? "g.credit - g.debit" : "g.debit - g.credit";
        // Measure "aging" hands off to the aging builder, which ignores the period columns; any
        // other measure gives the month-end trend.
        var mode = (req.Measures is { Length: > 0 } ? req.Measures[0] : "trend").Trim();
        if (mode.Equals("aging", StringComparison.OrdinalIgnoreCase))
            return await BuildOutstandingAgingAsync(conn, companyId, to, ap, controlType, req, ct);

        // Sums control-account entries per party, split into an opening (InRange false, dated
        // before from) and per-month deltas up to to. The inner join on party leaves out control
        // entries without a party_id.
        var monthly = (await conn.QueryAsync<PartyMonthRow>(new CommandDefinition(
            $"""
            SELECT p.code AS PartyCode, p.name AS PartyName, COALESCE(p.credit_limit, 0) AS CreditLimit,
                   to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
                   (d.doc_date >= @From::date) AS InRange,
                   SUM({signExpr}) AS Delta
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d ON d.id = g.doc_id
            JOIN party p ON p.id = g.party_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND a.account_type = @ControlType
              AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date <= @To::date
            GROUP BY p.code, p.name, p.credit_limit, MonthKey, InRange
            """,
            new { CompanyId = companyId, ControlType = controlType, From = Iso(from), To = Iso(to) }, cancellationToken: ct))).AsList();
        var parties = new Dictionary<string, PartyAgg>(StringComparer.Ordinal);
        PartyAgg GetParty(string code, string name, decimal limit)
        {
            if (!parties.TryGetValue(code, out var agg))
            {
                agg = new PartyAgg(code, name, limit, n);
                parties[code] = agg;
            }
            return agg;
        }
        foreach (var r in monthly)
        {
            var a = GetParty(r.PartyCode, r.PartyName, r.CreditLimit);
            if (!r.InRange) a.Opening += r.Delta;
            else if (monthToCol.TryGetValue(r.MonthKey, out var col)) a.Cells[col] += r.Delta;
        }
        // Column 0 holds the credit limit, then one month-end balance per period; the closing
        // column shows the row total.
        var cols = new List<MatrixColumn> { new("limit", "Credit Limit", "period", Iso(from), Iso(to)) };
        cols.AddRange(periods.Select(p => new MatrixColumn(p.Key, p.Label, "period", Iso(p.Start), Iso(p.End))));
        cols.Add(new MatrixColumn("closing", "Total", "total", Iso(from), Iso(to)));
        var zero = req.Options?.ZeroSuppress ?? true;
        var rows = new List<MatrixRow>();
        var controlClosing = 0m;
        // Each party's cells are running month-end balances starting from its opening. Example:
        // opening 500 with deltas +200 and -300 gives cells 700 and 400 and a closing of 400.
        foreach (var a in parties.Values.OrderBy(a => a.PartyCode))
        {
            decimal running = a.Opening;
            var disp = new decimal[n];
            for (var i = 0; i < n; i++) { running += a.Cells[i]; disp[i] = running; }
            var closing = running;
            // The closing is added to the control total before suppression, so the tie-out
            // compares the closing of every fetched party.
            controlClosing += closing;
            if (zero && closing == 0 && disp.All(v => v == 0)) continue;
            var cells = new decimal?[n + 1];
            cells[0] = a.CreditLimit;
            for (var i = 0; i < n; i++) cells[i + 1] = disp[i];
            rows.Add(new MatrixRow(a.PartyCode + "  " + a.PartyName, "sub", 1, cells, closing, "money"));
        }
        // Independent total of the control account with the same filters and sign but no party
        // join, so control entries without a party show up as a tie-out difference.
        var signedControl = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            $"""
            SELECT COALESCE(SUM({signExpr}), 0) FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND a.account_type = @ControlType AND d.status IN ('SUBMITTED','AMENDED') AND d.doc_date <= @To::date
            """,
            new { CompanyId = companyId, ControlType = controlType, To = Iso(to) }, cancellationToken: ct));
        // The tie-out passes when the party sum and the control total agree within 0.01.
        var reconciles = Math.Abs(signedControl - controlClosing) < 0.01m;
        sw.Stop();
        var m = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds,
            [reconciles ? $"Σ parties = {controlType} control ✓ ({controlClosing:N2})" : $"TIE-OUT FAIL: parties {controlClosing:N2} ≠ control {signedControl:N2}"], "accrual",
            $"{parties.Count} parties · month-end {controlType} balance");
        return Results.Ok(new MatrixResult("OUTSTANDING", "Outstanding Analysis — " + (ap ? "Suppliers" : "Customers"),
            "Reports ▸ Receivables", cols.ToArray(), rows.ToArray(), Array.Empty<MatrixRow>(), m));
    }

    private static async Task<IResult> BuildOutstandingAgingAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly to, bool ap, string controlType,
        MatrixRequest req, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // gross names the invoice type being aged: SI for receivables, PI for payables. fxSign
        // makes the invoice's own control posting positive. balSign is its opposite, so
        // settlements posted against the invoice reduce the outstanding. paySide picks the
        // post-dated cheque direction that belongs to the ledger.
        var gross = ap ? "PI" : "SI";
        var balSign = ap ? "g.debit - g.credit" : "g.credit - g.debit";
        var fxSign = ap ? "g0.credit - g0.debit" : "g0.debit - g0.credit";
        // Age is counted in days from the due date, or the document date when there is none, to
        // talroria_local_today(), not to the to date. A not-yet-due invoice has a negative age and
        // lands in 0–30. Only invoices dated up to to with more than 0.005 outstanding count, and
        // parties are ordered by total outstanding, largest first.
        var paySide = ap ? "ISSUED" : "RECEIVED";
        // Outstanding per invoice = its control-account posting less the
        // settlements posted against it; PDC in hand is a memo column.
        var aging = (await conn.QueryAsync<AgingRow>(new CommandDefinition(
            $"""
            SELECT p.code AS PartyCode, p.name AS PartyName,
                   SUM(CASE WHEN t.age <= 30 THEN t.outstanding ELSE 0 END) AS B0,
                   SUM(CASE WHEN t.age BETWEEN 31 AND 60 THEN t.outstanding ELSE 0 END) AS B1,
                   SUM(CASE WHEN t.age BETWEEN 61 AND 90 THEN t.outstanding ELSE 0 END) AS B2,
                   SUM(CASE WHEN t.age > 90 THEN t.outstanding ELSE 0 END) AS B3,
                   SUM(t.outstanding) AS Total, COALESCE(pin.in_hand, 0) AS Pdc
            FROM (
              SELECT d.party_id, (talroria_local_today() - COALESCE(d.due_date, d.doc_date)) AS age,
                     COALESCE((SELECT SUM({fxSign}) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id
                         WHERE g0.doc_id = d.id AND a0.account_type = @Control AND NOT g0.is_deleted), 0)
                     - COALESCE((SELECT SUM({balSign}) FROM gl_entry g
                         JOIN account a ON a.id = g.account_id
                         WHERE g.against_doc_id = d.id AND a.account_type = @Control AND NOT g.is_deleted), 0) AS outstanding
              FROM doc d
              WHERE d.company_id = @CompanyId AND d.doc_type = @GrossType AND d.party_id IS NOT NULL
                AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date <= @To::date
            ) t
            JOIN party p ON p.id = t.party_id
            LEFT JOIN (SELECT party_id, SUM(amount) AS in_hand FROM pdc
                       WHERE company_id = @CompanyId AND direction = @Dir AND status IN ('REGISTERED','DEPOSITED') AND NOT is_deleted
                       GROUP BY party_id) pin ON pin.party_id = p.id
            WHERE t.outstanding > 0.005
            GROUP BY p.code, p.name, pin.in_hand
            ORDER BY SUM(t.outstanding) DESC
            """, new { CompanyId = companyId, Control = controlType, GrossType = gross, To = Iso(to), Dir = paySide }, cancellationToken: ct))).AsList();

        // All six columns are as at to: four age buckets, the PDC memo, then the total. The PDC
        // figure sums the party's REGISTERED or DEPOSITED cheques in the matching direction.
        var cols = new[]
        {
            new MatrixColumn("b0", "0–30", "period", Iso(to), Iso(to)),
            new MatrixColumn("b1", "31–60", "period", Iso(to), Iso(to)),
            new MatrixColumn("b2", "61–90", "period", Iso(to), Iso(to)),
            new MatrixColumn("b3", "90+", "period", Iso(to), Iso(to)),
            new MatrixColumn("pdc", "PDC in hand", "period", Iso(to), Iso(to)),
            new MatrixColumn("total", "Total", "total", Iso(to), Iso(to)),
        };
        // totals has five slots matching the first five columns, while each party row takes its
        // own Total from SQL as the row total.
        var totals = new decimal[5];
        var rows = new List<MatrixRow>();
        foreach (var r in aging)
        {
            var cells = new decimal?[] { r.B0, r.B1, r.B2, r.B3, r.Pdc };
            totals[0] += r.B0; totals[1] += r.B1; totals[2] += r.B2;
            totals[3] += r.B3; totals[4] += r.Pdc;
            rows.Add(new MatrixRow(r.PartyCode + "  " + r.PartyName, "sub", 1, cells, r.Total, "money"));
        }
        // The PDC memo column is not part of the bucket total.
        rows.Add(new MatrixRow("TOTAL", "total", 0, totals.Select(v => (decimal?)v).ToArray(),
            totals[0] + totals[1] + totals[2] + totals[3], "money"));
        sw.Stop();
        var meta = new MatrixMeta(rows.Count, sw.ElapsedMilliseconds,
            new[] { $"aged by due date · {aging.Count} parties with open items · buckets 0-30/31-60/61-90/90+" },
            "accrual", "as at " + Iso(to));
        return Results.Ok(new MatrixResult("OUTSTANDING", "Outstanding Aging — " + (ap ? "Suppliers" : "Customers"),
            "Reports ▸ Receivables", cols, rows.ToArray(), Array.Empty<MatrixRow>(), meta));
    }

    // --------------------------------------------------- matrix helpers

    private static bool TryPeriods(DateOnly from, DateOnly to, string? gran, out List<Period> periods, out string? error)
    {
        // Builds the period columns for a granularity, defaulting to Month. It first lists the
        // first day of every month from from's month to to's month inclusive. Periods therefore
        // always start on a month's first day and end on a month's last day, whatever the exact
        // dates. Labels add a two-digit year only when from and to fall in different years.
        periods = new List<Period>();
        error = null;
        var g = (gran ?? "Month").Trim().ToLowerInvariant();
        var spansYears = from.Year != to.Year;
        string MonthLabel(DateOnly o) => spansYears ? o.ToString("MMM yy", CultureInfo.InvariantCulture) : o.ToString("MMM", CultureInfo.InvariantCulture);
        var months = new List<DateOnly>();
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= new DateOnly(to.Year, to.Month, 1); m = m.AddMonths(1))
            months.Add(m);
        // When to falls in a month before from's, the loop adds nothing and no columns can be
        // built.
        if (months.Count == 0) { error = "date range covers no periods."; return false; }

        switch (g)
        {
            case "month":
                foreach (var m in months)
                {
                    periods.Add(new Period(m.ToString("yyyy-MM"), MonthLabel(m), m, m.AddMonths(1).AddDays(-1)));
                }
                break;
            case "quarter":
                // Quarters group the listed months by year and quarter index, so edge quarters are
                // clipped to the range. Example: mid-February to early July gives Q1 covering
                // February–March, Q2 April–June and Q3 July only.
                foreach (var grp in months.GroupBy(x => (x.Year, (x.Month - 1) / 3)))
                {
                    var ms = grp.OrderBy(x => x).ToList();
                    var qN = (ms[0].Month - 1) / 3 + 1;
                    var label = spansYears ? $"Q{qN} {ms[0]:yy}" : $"Q{qN}";
                    periods.Add(new Period($"{ms[0]:yyyy}-Q{qN}", label, ms[0], ms[^1].AddMonths(1).AddDays(-1)));
                }
                break;
            case "half":
                // Halves group the months the same way in six-month blocks; for example, March to
                // August gives H1 covering March–June and H2 covering July–August.
                foreach (var grp in months.GroupBy(x => (x.Year, (x.Month - 1) / 6)))
                {
                    var ms = grp.OrderBy(x => x).ToList();
                    var hN = (ms[0].Month - 1) / 6 + 1;
                    var label = spansYears ? $"H{hN} {ms[0]:yy}" : $"H{hN}";
                    periods.Add(new Period($"{ms[0]:yyyy}-H{hN}", label, ms[0], ms[^1].AddMonths(1).AddDays(-1)));
                }
                break;
            case "single":
                // Single gives one period from the first day of from's month to the last day of
                // to's month.
                periods.Add(new Period("single", "Total", months[0], months[^1].AddMonths(1).AddDays(-1)));
                break;
            case "week":
            // Week and day are refused because every builder maps rows to columns through whole
            // months with MonthColumnMap.
            case "day":
                error = $"{gran} columns are coming in a later increment — use Monthly, Quarterly, Half-yearly or Single for now.";
                return false;
            default:
                error = $"unknown granularity '{gran}'.";
                return false;
        }
        return true;
    }

    private static Dictionary<string, int> MonthColumnMap(IReadOnlyList<Period> periods)
    {
        // Built from periods that partition their month exactly (month,
        // quarter, half, single).
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        // Maps each month inside a period to that period's index. With quarter periods Q1 =
        // February–March and Q2 = April–June, February and March map to 0 and April to June map to
        // 1. The key format must match the to_char(…, 'YYYY-MM') month keys the queries produce;
        // months missing from the map find no column.
        for (var i = 0; i < periods.Count; i++)
        {
            var p = periods[i];
            for (var m = new DateOnly(p.Start.Year, p.Start.Month, 1); m <= new DateOnly(p.End.Year, p.End.Month, 1); m = m.AddMonths(1))
                map[m.ToString("yyyy-MM")] = i;
        }
        return map;
    }

    /// <summary>
    /// Standard columns: one per period plus a trailing total spanning the first start to the last
    /// end. The P&amp;L, line and expense analyses place their row totals there.
    /// </summary>
    private static MatrixColumn[] Columns(IReadOnlyList<Period> periods)
    {
        var cols = periods.Select(p => new MatrixColumn(p.Key, p.Label, "period", Iso(p.Start), Iso(p.End))).ToList();
        var from = periods[0].Start;
        var to = periods[^1].End;
        cols.Add(new MatrixColumn("total", "Total", "total", Iso(from), Iso(to)));
        return cols.ToArray();
    }

    /// <summary>
    /// Copies a cell array into the nullable form MatrixRow takes; every value is kept and none
    /// becomes null.
    /// </summary>
    private static decimal?[] Boxed(decimal[] cells)
    {
        var r = new decimal?[cells.Length];
        for (var i = 0; i < cells.Length; i++) r[i] = cells[i];
        return r;
    }

    /// <summary>
    /// Compares account_type case-insensitively, so an account with an empty type matches none of
    /// the listed types.
    /// </summary>
    private static bool MatchesType(Acct a, string[] types) =>
        types.Any(t => string.Equals(t, a.AccountType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form after trimming. Null or blank input fails, and the
    /// invariant culture keeps parsing independent of server locale.
    /// </summary>
    private static bool TryDate(string? raw, out DateOnly value) => DateOnly.TryParseExact(
        (raw ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    /// <summary>
    /// Formats with the invariant culture so the strings the queries cast with ::date are always
    /// ISO dates.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The branch codes reaching SQL. Null (no filter, or an empty
    /// one) means every branch.</summary>
    private static string[]? BranchCodes(MatrixRequest req) => req.Filters?.Branch is { Length: > 0 } branches ? branches : null;

    /// <summary>
    /// Narrows the request's branch filter to the user's scope and returns either the rewritten
    /// request or an error. Users without a branch restriction keep their own filter unchanged. For
    /// scoped users, an empty scope is an error and no requested codes means all allowed codes. Any
    /// requested code outside the scope rejects the whole request, naming the offending codes.
    /// </summary>
    private static async Task<(MatrixRequest Request, IResult? Error)> ApplyBranchScopeAsync(
        NpgsqlConnection conn,
        Guid companyId,
        MatrixRequest request,
        RequestScope scope,
        CancellationToken ct)
    {
        var allowedBranchCodes = await BranchCodesForUserAsync(conn, companyId, scope, ct);
        if (allowedBranchCodes is null) return (request, null);
        if (allowedBranchCodes.Length == 0)
            return (request, ApiErrors.Validation("no active branch is available in this user's scope."));

        // Example: allowed MAIN and NORTH with requested " north", "North" and "" cleans to
        // "north", passes the scope check, and becomes effective NORTH.
        var requested = CleanBranchCodes(BranchCodes(request));
        var allowedSet = allowedBranchCodes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string[] effective;
        if (requested is null)
        {
            effective = allowedBranchCodes;
        }
        else
        {
            var outside = requested.Where(code => !allowedSet.Contains(code)).ToArray();
            if (outside.Length > 0)
                return (request, ApiErrors.Validation(
                    "branch filter contains branch(es) outside this user's scope: " + string.Join(", ", outside) + "."));
            // The requested codes are passed on in the allowed list's casing, so the SQL match
            // finds the stored branch codes.
            effective = allowedBranchCodes
                .Where(code => requested.Contains(code, StringComparer.OrdinalIgnoreCase))
                .ToArray();
        }

        // With no filters at all, a blank MatrixFilters is created so the with-expression can set
        // Branch; any other filter fields carry over unchanged.
        var filters = request.Filters ?? new MatrixFilters(null, null, null, null, null, null);
        return (request with { Filters = filters with { Branch = effective } }, null);
    }

    /// <summary>Resolve the active branch codes the user is scoped to.
    /// <c>null</c> = all branches; an empty array = a scoped grant with no
    /// usable branch, which must never expand to every branch.</summary>
    private static async Task<string[]?> BranchCodesForUserAsync(
        NpgsqlConnection conn,
        Guid companyId,
        RequestScope scope,
        CancellationToken ct)
    {
        // A missing user and an all-branches grant both return null, which callers read as no
        // branch restriction; a scoped grant without branch ids returns an empty array.
        var user = await scope.UserAsync(ct);
        if (user is null || user.EffectiveAllBranches) return null;
        if (user.AllowedBranchIds.Count == 0) return [];

        // Only active, undeleted branches of this company count, so granted ids that are inactive
        // or belong elsewhere drop out without an error.
        IEnumerable<string> codes = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT code
            FROM branch
            WHERE company_id = @CompanyId
              AND id = ANY(@BranchIds)
              AND is_active
              AND NOT is_deleted
            ORDER BY code
            """,
            new { CompanyId = companyId, BranchIds = user.AllowedBranchIds.ToArray() },
            cancellationToken: ct));
        // Codes are trimmed and blank ones dropped, so the result can be empty even when branch
        // ids were granted, and ApplyBranchScopeAsync then refuses the request.
        return codes.Select(code => code.Trim()).Where(code => code.Length > 0).ToArray();
    }

    /// <summary>
    /// Trims each code, drops blanks and removes case-insensitive duplicates, keeping the first
    /// spelling. Returns null when nothing remains, which ApplyBranchScopeAsync reads as no
    /// requested codes.
    /// </summary>
    private static string[]? CleanBranchCodes(string[]? codes)
    {
        var cleaned = (codes ?? [])
            .Select(code => (code ?? "").Trim())
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return cleaned.Length > 0 ? cleaned : null;
    }

    /// <summary>
    /// One report column: Start is a month's first day and End a month's last day, as TryPeriods
    /// builds them; Key is the stable column id and Label its display text.
    /// </summary>
    private sealed record Period(string Key, string Label, DateOnly Start, DateOnly End);

    /// <summary>
    /// Dapper target for per-account, per-month aggregates. Properties bind by the SQL column
    /// aliases, and the sign of Amount depends on the query that fills it.
    /// </summary>
    private sealed class AccountMonthRow
    {
        public string AccountCode { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string Root { get; set; } = "";
        public string MonthKey { get; set; } = "";
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Same shape without a month key, used for the opening balances before the first column.
    /// </summary>
    private sealed class AccountAmountRow
    {
        public string AccountCode { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string Root { get; set; } = "";
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Line-analysis aggregate: Cls is "G" for invoice and POS lines and "R" for return lines. A
    /// null Dimension is grouped under '—'.
    /// </summary>
    private sealed class LineCell
    {
        public string? Dimension { get; set; }
        public string MonthKey { get; set; } = "";
        public string Cls { get; set; } = "G";
        public decimal Revenue { get; set; }
        public decimal Cost { get; set; }
        public decimal Qty { get; set; }
    }

    /// <summary>
    /// Per-dimension accumulator with six arrays of length n, keeping gross and return sides apart
    /// for revenue, cost and base quantity. The methods below combine them on demand, and each call
    /// allocates a fresh array.
    /// </summary>
    private sealed class Member
    {
        public Member(string name, int n)
        {
            Name = name;
            GrossRev = new decimal[n]; RetRev = new decimal[n];
            CostG = new decimal[n]; CostR = new decimal[n];
            QtyG = new decimal[n]; QtyR = new decimal[n];
        }
        public string Name { get; }
        public decimal[] GrossRev { get; }
        public decimal[] RetRev { get; }
        public decimal[] CostG { get; }
        public decimal[] CostR { get; }
        public decimal[] QtyG { get; }
        public decimal[] QtyR { get; }
        public decimal[] Net()
        {
            var v = new decimal[GrossRev.Length];
            for (var i = 0; i < v.Length; i++) v[i] = GrossRev[i] - RetRev[i];
            return v;
        }
        public decimal[] GrossProfit()
        {
            var v = new decimal[GrossRev.Length];
            for (var i = 0; i < v.Length; i++) v[i] = GrossRev[i] - RetRev[i] - (CostG[i] - CostR[i]);
            return v;
        }
        public decimal[] ReturnsDisplay()
        {
            var v = new decimal[RetRev.Length];
            for (var i = 0; i < v.Length; i++) v[i] = -RetRev[i];
            return v;
        }
        public decimal[] NetQty()
        {
            var v = new decimal[QtyG.Length];
            for (var i = 0; i < v.Length; i++) v[i] = QtyG[i] - QtyR[i];
            return v;
        }
    }

    /// <summary>
    /// Item movement aggregate: InRange is false for postings dated before from, NetQty is qty_in −
    /// qty_out and NetVal the summed value_delta.
    /// </summary>
    private sealed class ItemMoveRow
    {
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string GroupName { get; set; } = "";
        public bool InRange { get; set; }
        public string MonthKey { get; set; } = "";
        public decimal NetQty { get; set; }
        public decimal NetVal { get; set; }
    }

    /// <summary>
    /// Per-item accumulator: Opening collects everything dated before from and Cells the in-range
    /// movement per column, in the unit of the chosen view.
    /// </summary>
    private sealed class ItemAgg
    {
        public ItemAgg(string code, string name, string grp, int n)
        {
            ItemCode = code; ItemName = name; Group = grp; Cells = new decimal[n];
        }
        public string ItemCode { get; }
        public string ItemName { get; }
        public string Group { get; }
        public decimal[] Cells { get; }
        public decimal Opening { get; set; }
    }

    /// <summary>
    /// Outstanding trend aggregate per party and month; Delta is already signed so that the
    /// ledger's normal balance is positive.
    /// </summary>
    private sealed class PartyMonthRow
    {
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public decimal CreditLimit { get; set; }
        public string MonthKey { get; set; } = "";
        public bool InRange { get; set; }
        public decimal Delta { get; set; }
    }

    /// <summary>
    /// Per-party accumulator with the same opening-plus-cells layout as ItemAgg, plus the credit
    /// limit shown in column 0.
    /// </summary>
    private sealed class PartyAgg
    {
        public PartyAgg(string code, string name, decimal limit, int n)
        {
            PartyCode = code; PartyName = name; CreditLimit = limit; Cells = new decimal[n];
        }
        public string PartyCode { get; }
        public string PartyName { get; }
        public decimal CreditLimit { get; }
        public decimal[] Cells { get; }
        public decimal Opening { get; set; }
    }

    /// <summary>
    /// Aging aggregate per party: B0 to B3 are the 0–30, 31–60, 61–90 and over-90 day buckets,
    /// Total is the outstanding across all ages, and Pdc is the cheques in hand.
    /// </summary>
    private sealed class AgingRow
    {
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public decimal B0 { get; set; }
        public decimal B1 { get; set; }
        public decimal B2 { get; set; }
        public decimal B3 { get; set; }
        public decimal Total { get; set; }
        public decimal Pdc { get; set; }
    }

    /// <summary>
    /// Per-account accumulator shared by the ledger builders, with one amount per column in Cells.
    /// Only the P&amp;L builder updates Total; the others derive totals from Cells.
    /// </summary>
    private sealed class Acct
    {
        public Acct(string code, string name, string type, string root, decimal[] cells)
        {
            AccountCode = code; AccountName = name; AccountType = type; Root = root; Cells = cells;
        }
        public string AccountCode { get; }
        public string AccountName { get; }
        public string AccountType { get; }
        public string Root { get; }
        public decimal[] Cells { get; }
        public decimal Total { get; set; }
    }
}
