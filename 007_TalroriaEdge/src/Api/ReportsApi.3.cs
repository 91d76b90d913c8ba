/*
 * Serves three reporting requests for the caller's company, each opening its own connection from
 * the shared data source. The multi-year statement checks the report kind and year range and gets
 * each year's date span from CorporateTaxApi. It then runs one query for per-account, per-year
 * opening, debit and credit figures and a second for the account tree, and links those rows into
 * nodes before emitting them in root order. Balance sheets gain synthetic equity lines for profit,
 * and profit-and-loss statements gain result lines. The tax breakdown lays out the figures from
 * ComputeCoreAsync as labelled rows, and LocalTodayAsync returns the date from GarageClock.
 */
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.CorporateTax;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    public static async Task<IResult> FinancialYearsAsync(
        string? kind,
        string? fromYear,
        string? toYear,
        string? branch,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // The feature gate runs before any parsing or database work, so a request without the
        // entitlement gets the gate's response even when its other parameters are invalid.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gated) return gated;

        // A missing kind means a trial balance, and the value is trimmed and upper-cased first, so
        // " pl " is accepted as "PL".
        var rep = (kind ?? "TB").Trim().ToUpperInvariant();
        if (rep is not ("PL" or "BS" or "TB"))
            return ApiErrors.Validation("kind must be PL, BS or TB.");

        // The default toYear is the server's current calendar year.
        var currentYear = DateTime.Today.Year;
        if (!TryYearParam(toYear, currentYear, out var toY))
            return ApiErrors.Validation("toYear must be a 4-digit financial year.");
        // When fromYear is missing it defaults to two years before toY, so toYear 2024 alone gives
        // the three columns 2022, 2023 and 2024.
        if (!TryYearParam(fromYear, toY - 2, out var fromY))
            return ApiErrors.Validation("fromYear must be a 4-digit financial year.");
        if (fromY > toY)
            return ApiErrors.Validation("fromYear must be less than or equal to toYear.");
        // The difference may be at most 9, so 2015 to 2024 (ten columns) passes and 2014 to 2024
        // is rejected.
        if (toY - fromY > 9)
            return ApiErrors.Validation("financial year statement supports a maximum of 10 years.");

        // The chosen roots filter both queries, so a trial balance covers all five roots while PL
        // and BS read only their own accounts.
        var roots = rep switch
        {
            "PL" => new[] { "INCOME", "EXPENSE" },
            "BS" => new[] { "ASSET", "LIABILITY", "EQUITY" },
            _ => new[] { "ASSET", "LIABILITY", "EQUITY", "INCOME", "EXPENSE" },
        };

        var years = Enumerable.Range(fromY, toY - fromY + 1).ToArray();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Spans are fetched one after another on the same connection because an Npgsql connection
        // cannot run commands concurrently. Their order matches years, and the column and
        // parameter arrays below rely on that index alignment.
        var spans = new List<(DateOnly Start, DateOnly End)>();
        foreach (var year in years)
            spans.Add(await CorporateTaxApi.FinancialYearAsync(conn, companyId, year, ct));

        var columns = years.Select((year, i) =>
        {
            var span = spans[i];
            return new FinancialYearStatementColumnDto(year, $"FY {year}", Iso(span.Start), Iso(span.End));
        }).ToList();

        // A null Codes value means no branch filter, because both queries skip the branch
        // condition when @BranchCodes is NULL. A non-null Error ends the request before any ledger
        // query runs.
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchScope.Error is { } branchError) return branchError;

        // ---- actual closing balances --------------------------------------
        var pars = new
        {
            CompanyId = companyId,
            Years = years,
            Starts = spans.Select(s => Iso(s.Start)).ToArray(),
            Ends = spans.Select(s => Iso(s.End)).ToArray(),
            Roots = roots,
            BranchCodes = branchScope.Codes,
            ExcludeYec = rep == "PL",
        };

        // Each year is balanced from its own start date rather than by carrying a
        // running balance forward, so a year's opening always equals the previous
        // year's closing. Opening-balance documents (OPENING source, OST and
        // opening-stock ADJ) count toward the opening figure, not the movement.
        const string YearBalanceSql = """
            WITH years AS (
                SELECT y.year, y.s::date AS start_d, y.e::date AS end_d
                FROM unnest(@Years::int[], @Starts::text[], @Ends::text[]) AS y(year, s, e)
            ),
            ledger AS (
                SELECT g.account_id, d.doc_date, g.debit, g.credit, ((COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))) AS is_open
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d     ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId
                  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
                  AND NOT a.is_group
                  AND a.root = ANY(@Roots)
                  AND NOT (@ExcludeYec AND d.doc_type = 'YEC')
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            )
            SELECT a.id AS AccountId, y.year AS Year,
                   COALESCE(SUM(CASE WHEN l.doc_date < y.start_d OR l.is_open
                                      THEN l.debit - l.credit ELSE 0 END), 0) AS OpeningBalance,
                   COALESCE(SUM(CASE WHEN l.doc_date BETWEEN y.start_d AND y.end_d AND NOT l.is_open
                                      THEN l.debit ELSE 0 END), 0) AS Debit,
                   COALESCE(SUM(CASE WHEN l.doc_date BETWEEN y.start_d AND y.end_d AND NOT l.is_open
                                      THEN l.credit ELSE 0 END), 0) AS Credit
            FROM account a
            CROSS JOIN years y
            LEFT JOIN ledger l ON l.account_id = a.id AND l.doc_date <= y.end_d
            WHERE a.company_id = @CompanyId
              AND NOT a.is_deleted AND NOT a.is_group
              AND a.root = ANY(@Roots)
            GROUP BY a.id, y.year
            """;

        // The CROSS JOIN with the LEFT JOIN yields one row for every non-group account and year,
        // even with no entries, and COALESCE turns empty sums into 0. Opening sums entries dated
        // before the year's start plus opening documents dated up to its end. Debit and credit sum
        // only that year's non-opening entries.
        var movement = (await conn.QueryAsync<YearBalanceRow>(new CommandDefinition(YearBalanceSql, pars, cancellationToken: ct))).AsList();

        const string AccountsSql = """
            SELECT id AS Id, code AS Code, name AS Name, parent_id AS ParentId, is_group AS IsGroup, root AS Root, account_type AS AccountType
            FROM account
            WHERE company_id = @CompanyId AND NOT is_deleted AND root = ANY(@Roots)
            """;
        // The tree query includes group accounts, which the balance query leaves out, so groups
        // get their cells only from later roll-up.
        var accounts = (await conn.QueryAsync<AcctTreeRow>(new CommandDefinition(AccountsSql, pars, cancellationToken: ct))).AsList();

        // Every node is keyed by account id and given a cell for each requested year, which lets
        // the loop below index Cells[row.Year] directly.
        var nodes = accounts.ToDictionary(a => a.Id, a => new YearlyAcctNode(a, years));
        foreach (var row in movement)
        {
            // Balance rows for accounts missing from the tree query are dropped.
            if (!nodes.TryGetValue(row.AccountId, out var node)) continue;
            var cell = node.Cells[row.Year];
            // A P&L shows only the year's movement, so the opening is forced to 0 and closing
            // equals debit minus credit for that year.
            cell.OpeningBalance = rep == "PL" ? 0m : row.OpeningBalance;
            cell.Debit = row.Debit;
            cell.Credit = row.Credit;
            cell.ClosingBalance = cell.OpeningBalance + row.Debit - row.Credit;
        }
        // Parent links are resolved only after every node exists, so the account rows can come
        // back in any order.
        foreach (var node in nodes.Values)
            if (node.ParentId is { } pid && nodes.TryGetValue(pid, out var par))
                par.Children.Add(node);
        // A node counts as a root when it has no parent or its parent was not loaded, such as a
        // parent under another root. This keeps it from vanishing from the output.
        var rootNodes = nodes.Values.Where(n => n.ParentId is not { } pid || !nodes.ContainsKey(pid)).ToList();
        // Each root is passed to AccumulateGroupFigures only after all child lists are complete.
        foreach (var r in rootNodes) AccumulateGroupFigures(r);

        // Balance Sheet: income and expense accounts are not listed; their net
        // result is shown under equity as retained earnings (before the year)
        // and the current year's profit or loss.
        if (rep == "BS")
        {
            // Profit is measured as credit minus debit over every income and expense account,
            // whatever the requested kind's roots are. It is split into the part dated before each
            // year's start and the part inside that year.
            const string RetainedSql = """
                WITH years AS (
                    SELECT y.year, y.s::date AS start_d, y.e::date AS end_d
                    FROM unnest(@Years::int[], @Starts::text[], @Ends::text[]) AS y(year, s, e)
                ),
                ledger AS (
                    SELECT d.doc_date, g.debit, g.credit
                    FROM gl_entry g
                    JOIN account a ON a.id = g.account_id
                    JOIN doc d     ON d.id = g.doc_id
                    WHERE g.company_id = @CompanyId
                      AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
                      AND NOT a.is_group
                      AND a.root IN ('INCOME', 'EXPENSE')
                      AND (@BranchCodes::text[] IS NULL
                           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                )
                SELECT y.year AS Year,
                       COALESCE(SUM(CASE WHEN l.doc_date < y.start_d
                                          THEN l.credit - l.debit ELSE 0 END), 0) AS OpeningProfit,
                       COALESCE(SUM(CASE WHEN l.doc_date BETWEEN y.start_d AND y.end_d
                                          THEN l.credit - l.debit ELSE 0 END), 0) AS PeriodProfit
                FROM years y
                LEFT JOIN ledger l ON l.doc_date <= y.end_d
                GROUP BY y.year
                """;
            var retained = (await conn.QueryAsync<RetainedYearRow>(new CommandDefinition(RetainedSql,
                new { CompanyId = companyId, Years = years, Starts = pars.Starts, Ends = pars.Ends, BranchCodes = branchScope.Codes },
                cancellationToken: ct))).AsList();

            var retainedNode = new YearlyAcctNode
            {
                Code = "RETAINED",
                Name = "Retained Earnings (previous years' profit)",
                Root = "EQUITY",
                Cells = years.ToDictionary(y => y, y => new YearCell(y)),
            };
            var periodNode = new YearlyAcctNode
            {
                Code = "CURRENT",
                Name = "Current Year Profit / (Loss)",
                Root = "EQUITY",
                Cells = years.ToDictionary(y => y, y => new YearCell(y)),
            };
            foreach (var r in retained)
            {
                var openRow = retainedNode.Cells[r.Year];
                // The profit is negated into the debit-minus-credit convention. Prior profit of
                // 1000 becomes a closing balance of -1000, a credit balance in equity.
                openRow.ClosingBalance = -r.OpeningProfit;
                openRow.OpeningBalance = -r.OpeningProfit;

                var periodRow = periodNode.Cells[r.Year];
                // A loss goes to debit and a profit to credit. PeriodProfit -200 gives Debit 200,
                // Credit 0 and a closing balance of 200.
                periodRow.Debit = r.PeriodProfit < 0 ? -r.PeriodProfit : 0m;
                periodRow.Credit = r.PeriodProfit > 0 ? r.PeriodProfit : 0m;
                periodRow.ClosingBalance = -r.PeriodProfit;
            }
            // A synthetic line is listed only if some cell reaches 0.005 in absolute value, so
            // all-zero profit lines are left out.
            if (HasAny(retainedNode)) rootNodes.Add(retainedNode);
            if (HasAny(periodNode)) rootNodes.Add(periodNode);
        }

        var outRows = new List<FinancialYearStatementRowDto>();
        // Roots sort ASSET, LIABILITY, EQUITY, INCOME, EXPENSE and then any other root. Within a
        // root they sort by ordinal code, so the synthetic CURRENT line comes before RETAINED
        // among the equity entries.
        foreach (var n in rootNodes.OrderBy(r => RootOrder(r.Root)).ThenBy(r => r.Code, StringComparer.Ordinal))
            EmitTree(n, 0);

        // Profit and Loss: result lines derived from the leaf accounts' period movement.
        if (rep == "PL")
        {
            // Only leaf, non-group accounts feed the result lines, so figures are never counted
            // twice through their groups.
            var leaves = nodes.Values.Where(n => n.Children.Count == 0 && !n.IsGroup).ToList();
            // Each leaf's movement is signed by its root. An income leaf with credit 500 and debit
            // 100 adds 400, and an expense leaf with debit 300 adds 300.
            decimal RootTotal(int year, string root) =>
                leaves.Where(n => n.Root == root).Sum(n => SignedAmount(n.Root, n.Cells[year].Debit, n.Cells[year].Credit));

            var resultNodes = new[]
            {
                ResultNode("TOTAL-INCOME", "Total Income", year => RootTotal(year, "INCOME")),
                ResultNode("GROSS-PROFIT", "Gross Profit / (Loss)", year => RootTotal(year, "INCOME") - RootTotal(year, "EXPENSE")),
                ResultNode("TOTAL-EXPENSE", "Total Expenses", year => RootTotal(year, "EXPENSE")),
                ResultNode("NET-PROFIT", "Net Profit / (Loss)", year => RootTotal(year, "INCOME") - RootTotal(year, "EXPENSE")),
            };
            foreach (var n in resultNodes)
            {
                // Result lines are appended after the account tree at depth 0, with one cell per
                // requested year taken from each node's own cells.
                outRows.Add(new FinancialYearStatementRowDto(n.Code, n.Name, 0, true, false, n.Root,
                    years.Select(y => n.Cells[y].ToDto()).ToList()));
            }
        }

        var totals = years.Select(year =>
        {
            // The pattern `is "ASSET" or "EXPENSE"` binds tighter than `&&`, so the leaf test
            // applies to both roots. Only childless nodes are summed, and the synthetic equity
            // nodes are excluded because they are not in nodes.
            var debit = nodes.Values.Where(n => n.Children.Count == 0 && n.Root is "ASSET" or "EXPENSE").Sum(n => n.Cells[year].ClosingBalance);
            var credit = nodes.Values.Where(n => n.Children.Count == 0 && n.Root is "LIABILITY" or "EQUITY" or "INCOME").Sum(n => -n.Cells[year].ClosingBalance);
            // Each year's totals are rounded to two places with midpoint away from zero, so 10.005
            // becomes 10.01. The opening slot and the third figure are always 0.
            return new FinancialYearStatementCellDto(
                year,
                0m,
                decimal.Round(debit, 2, MidpointRounding.AwayFromZero),
                decimal.Round(credit, 2, MidpointRounding.AwayFromZero),
                0m,
                Math.Round(debit - credit, 2, MidpointRounding.AwayFromZero));
        }).ToList();

        return Results.Ok(new FinancialYearStatementDto(rep, fromY, toY, columns, outRows, totals));
    }

    /// <summary>
    /// Credit-normal roots (income, liability, equity) return credit minus debit, and every other
    /// root returns debit minus credit.
    /// </summary>
    private static decimal SignedAmount(string root, decimal debit, decimal credit)
        => root is "INCOME" or "LIABILITY" or "EQUITY" ? credit - debit : debit - credit;

    private static int RootOrder(string root) => root switch
    {
        "ASSET" => 0,
        "LIABILITY" => 1,
        "EQUITY" => 2,
        "INCOME" => 3,
        "EXPENSE" => 4,
        _ => 9,
    };

    /// <summary>
    /// Figures below half a cent in absolute value are treated as zero, so a cell holding only
    /// 0.004 does not count.
    /// </summary>
    private static bool HasAny(YearlyAcctNode node) =>
        node.Cells.Values.Any(c => Math.Abs(c.OpeningBalance) >= 0.005m || Math.Abs(c.Debit) >= 0.005m || Math.Abs(c.Credit) >= 0.005m || Math.Abs(c.ClosingBalance) >= 0.005m);

    public static async Task<IResult> CorporateTaxAsync(
        string? fy,
        decimal? addBack,
        decimal? deduction,
        bool? smallBusinessRelief,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gated) return gated;
        if (!TryFinancialYear(fy, out var year))
            return ApiErrors.Validation("fy must be a 4-digit financial year.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Passing null for the branch gives the request's default branch scope, and an error from
        // that lookup ends the request before any tax figures are computed.
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchScope.Error is { } branchError) return branchError;

        var period = await CorporateTaxApi.FinancialYearAsync(conn, companyId, year, ct);
        var currency = await CorporateTaxApi.BaseCurrencyAsync(conn, companyId, ct);
        var adjustments = new List<CorporateTaxAdjustment>();
        // Adjustments that are null or zero are skipped. The `!` cannot fail because a non-zero
        // GetValueOrDefault implies a value is present.
        if (addBack.GetValueOrDefault() != 0m) adjustments.Add(new CorporateTaxAdjustment("ADDBACK", "Add backs", CorporateTaxAdjustmentKind.AddBack, addBack!.Value));
        if (deduction.GetValueOrDefault() != 0m) adjustments.Add(new CorporateTaxAdjustment("DEDUCT", "Deductions", CorporateTaxAdjustmentKind.Deduction, deduction!.Value));
        // A null smallBusinessRelief is treated as false, and results are rounded to the base
        // currency's decimal places.
        var c = await CorporateTaxApi.ComputeCoreAsync(conn, companyId, period.Start, period.End, branchScope.Codes, adjustments, smallBusinessRelief == true, false, currency.DecimalPlaces, ct);
        // Expense is derived rather than queried. Revenue 500000 with accounting profit 120000
        // gives 380000, rounded to the currency's decimal places.
        var expense = Domain.MoneyMath.Round(c.Revenue - c.AccountingProfit, currency.DecimalPlaces);
        // The rate is turned into a percentage for the labels, and the "0.##" format drops
        // trailing zeros, so 0.09 shows as "9".
        var ratePct = c.StandardRate * 100m;
        return Results.Ok(new
        {
            rows = new List<Dictionary<string, object?>>(12)
            {
                CtRow("Profit and Loss", "Total income", c.Revenue, period.Start.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " to " + period.End.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
                CtRow("Profit and Loss", "Total expense", expense, "Posted expense accounts"),
                CtRow("Profit and Loss", "Accounting profit", c.AccountingProfit, "Income minus expense"),
                CtRow("Computation", "Revenue (relief test)", c.Revenue, $"Small Business Relief tests REVENUE against {c.Rule.SmallBusinessReliefRevenueCap:N2}, not taxable income"),
                CtRow("Computation", "Add backs", c.AddBacks, "Manual CT adjustment"),
                CtRow("Computation", "Deductions", c.Deductions, "Manual CT adjustment"),
                CtRow("Computation", "Taxable income before relief", c.TaxableBeforeRelief, "Profit + add backs - deductions"),
                CtRow("Computation", "Small business relief", -c.ReliefApplied, CorporateTaxCalculator.ReliefNote(c)),
                CtRow("Computation", "Taxable income", c.TaxableIncome, "After relief"),
                CtRow("Computation", "0% band", c.ZeroRateBandUsed, "UAE CT threshold"),
                CtRow("Computation", $"Taxable at {ratePct:0.##}%", c.TaxableAtRate, "Taxable income above the 0% band"),
                CtRow("Computation", "Corporate tax payable", c.TaxPayable, $"{ratePct:0.##}% of taxable income above {currency.Symbol} {c.ZeroRateBandUsed:N2}"),
            },
        });
        // Each row is a dictionary with Section, Line, Value and Note keys, serialised in the
        // order the rows are listed above.
        static Dictionary<string, object?> CtRow(string section, string line, decimal value, string note) =>
            new() { ["Section"] = section, ["Line"] = line, ["Value"] = value, ["Note"] = note };
    }

    internal static async Task<DateOnly> LocalTodayAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only the connection and company id are supplied to CreateAsync. The connection is
        // disposed when the method returns, after the date has been read.
        var clock = await Domain.Garage.GarageClock.CreateAsync(conn, null, companyId, null, null, ct);
        return clock.Today;
    }
}
