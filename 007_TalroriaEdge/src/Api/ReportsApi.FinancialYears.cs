/*
 * Two report endpoints. FinancialYearsAsync builds a statement with one column per year (P&L,
 * balance sheet or trial balance). It checks the request, loads per-account yearly balances from
 * posted ledger entries in the caller's branch scope, and loads the account tree. It then fills
 * each account's cells, links children to parents and rolls totals up. For a balance sheet it adds
 * a derived retained-earnings row, then emits rows in root order with per-year totals.
 * CorporateTaxAsync resolves the financial year and branch scope, hands the computation to
 * CorporateTaxApi with any manual adjustments, and lays the result out as labelled rows. Both
 * check the Reports feature gate before doing anything else.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    public static async Task<IResult> FinancialYearsAsync(
        string? kind, string? fromYear, string? toYear, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        Microsoft.AspNetCore.Http.IResult? gate = ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Reports);
        if (gate is not null) return gate;

        // A missing kind means a trial balance; trimming and upper-casing let input such as " pl "
        // pass the check below.
        string k = (kind ?? "TB").Trim().ToUpperInvariant();
        if (k is not ("PL" or "BS" or "TB"))
            return ApiErrors.Validation("kind must be PL, BS or TB.");

        int currentYear = DateTime.Today.Year;
        // toY must be resolved first, because the value passed for fromYear is derived from it.
        if (!TryYearParam(toYear, currentYear, out int toY))
            return ApiErrors.Validation("toYear must be a 4-digit financial year.");
        if (!TryYearParam(fromYear, toY - 2, out int fromY))
            return ApiErrors.Validation("fromYear must be a 4-digit financial year.");
        if (fromY > toY)
            return ApiErrors.Validation("fromYear must be less than or equal to toYear.");
        // The year range is inclusive, so Y to Y+9 gives ten columns and is accepted, while Y to
        // Y+10 gives eleven and is rejected.
        if ((toY - fromY) > 9)
            return ApiErrors.Validation("financial year statement supports a maximum of 10 years.");

        // Only TB reaches the default arm, since kind was already limited to three values.
        string[] roots = k switch
        {
            "PL" => new[] { "INCOME", "EXPENSE" },
            "BS" => new[] { "ASSET", "LIABILITY", "EQUITY" },
            _    => new[] { "ASSET", "LIABILITY", "EQUITY", "INCOME", "EXPENSE" },
        };

        // Each column covers a calendar year, from January 1 through December 31.
        int[] years = Enumerable.Range(fromY, toY - fromY + 1).ToArray();
        var columns = years.Select(y => new FinancialYearStatementColumnDto(
            y, Iso(new DateOnly(y, 1, 1)), Iso(new DateOnly(y, 12, 31)))).ToList();

        Guid companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        (string[]? branchCodes, Microsoft.AspNetCore.Http.IResult? branchError) branchScope =
            await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        // A null branchCodes list leaves the SQL branch filter off, because of the @BranchCodes IS
        // NULL test.
        if (branchScope.branchError is not null) return branchScope.branchError;

        var pars = new { CompanyId = companyId, Years = years, Roots = roots, BranchCodes = branchScope.branchCodes };

        // Every non-group account is cross-joined with every year, so an account with no entries
        // still gets a zero row through the LEFT JOIN and COALESCE. Balances are debit minus
        // credit. For example, a debit of 100 dated in year Y-1 counts as year Y-1 debit and as
        // year Y opening balance.
        const string sql = """
WITH years AS (
    SELECT unnest(@Years::int[]) AS year
),
ledger AS (
    SELECT g.account_id, d.doc_date, g.debit, g.credit
    FROM gl_entry g
    JOIN account a ON a.id = g.account_id
    JOIN doc d     ON d.id = g.doc_id
    WHERE g.company_id = @CompanyId
      AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
      AND NOT a.is_group
      AND a.root = ANY(@Roots)
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
)
SELECT a.id AS AccountId, y.year AS Year,
       COALESCE(SUM(CASE WHEN l.doc_date < make_date(y.year, 1, 1)
                          THEN l.debit - l.credit ELSE 0 END), 0) AS OpeningBalance,
       COALESCE(SUM(CASE WHEN l.doc_date BETWEEN make_date(y.year, 1, 1) AND make_date(y.year, 12, 31)
                          THEN l.debit ELSE 0 END), 0) AS Debit,
       COALESCE(SUM(CASE WHEN l.doc_date BETWEEN make_date(y.year, 1, 1) AND make_date(y.year, 12, 31)
                          THEN l.credit ELSE 0 END), 0) AS Credit
FROM account a
CROSS JOIN years y
LEFT JOIN ledger l ON l.account_id = a.id AND l.doc_date <= make_date(y.year, 12, 31)
WHERE a.company_id = @CompanyId
  AND NOT a.is_deleted AND NOT a.is_group
  AND a.root = ANY(@Roots)
GROUP BY a.id, y.year
""";

        // Buffered materialises all rows before the next command runs on the same connection.
        var movement = (await conn.QueryAsync<YearBalanceRow>(new CommandDefinition(sql, pars, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();

        // Unlike the balance query, this one keeps group accounts, so parents exist to hang
        // children on.
        const string masterSql = """
SELECT id AS Id, code AS Code, name AS Name, parent_id AS ParentId, is_group AS IsGroup, root AS Root
FROM account
WHERE company_id = @CompanyId AND NOT is_deleted AND root = ANY(@Roots)
""";
        var accts = (await conn.QueryAsync<AcctTreeRow>(new CommandDefinition(masterSql, pars, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        var tree = new YearlyStatementBuilder { years = years, outRows = new() };
        var nodes = tree.nodes = accts.ToDictionary(a => a.Id, a => tree.CreateNode(a));
        foreach (YearBalanceRow r in movement)
        {
            // Balance rows for accounts missing from the master list are dropped.
            if (!nodes.TryGetValue(r.AccountId, out YearlyAcctNode? node)) continue;
            YearCell cell = node.Cells[r.Year];
            // P&L accounts start each year at zero, so a column shows only that year's activity.
            // Example: opening 500, debit 200, credit 50 gives a closing balance of 650.
            cell.OpeningBalance = k == "PL" ? 0m : r.OpeningBalance;
            cell.Debit = r.Debit;
            cell.Credit = r.Credit;
            cell.ClosingBalance = cell.OpeningBalance + r.Debit - r.Credit;
        }

        // Children are attached before roots are chosen. A node whose parent is not among the
        // loaded accounts is treated as a root.
        foreach (YearlyAcctNode node in nodes.Values)
            if (node.ParentId is Guid pid && nodes.TryGetValue(pid, out YearlyAcctNode? parent))
                parent.Children.Add(node);
        var rootNodes = nodes.Values.Where(n => n.ParentId is not Guid pid || !nodes.TryGetValue(pid, out _)).ToList();
        // Roll-up runs once per root, after every child link is in place.
        foreach (YearlyAcctNode r in rootNodes)
            tree.RollUp(r);

        // Retained earnings are profit, credit minus debit over income and expense accounts. They
        // are negated here to fit the debit-positive convention.
        if (k == "BS")       // retained earnings, derived per year
        {
            const string retainedSql = """
WITH years AS (
    SELECT unnest(@Years::int[]) AS year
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
       COALESCE(SUM(CASE WHEN l.doc_date < make_date(y.year, 1, 1)
                          THEN l.credit - l.debit ELSE 0 END), 0) AS OpeningProfit,
       COALESCE(SUM(CASE WHEN l.doc_date BETWEEN make_date(y.year, 1, 1) AND make_date(y.year, 12, 31)
                          THEN l.credit - l.debit ELSE 0 END), 0) AS PeriodProfit
FROM years y
LEFT JOIN ledger l ON l.doc_date <= make_date(y.year, 12, 31)
GROUP BY y.year
""";
            var retained = (await conn.QueryAsync<RetainedYearRow>(new CommandDefinition(
                retainedSql, new { CompanyId = companyId, Years = years, BranchCodes = branchScope.branchCodes },
                flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
            // With no ParentId the node is a root, and because it is added after roll-up it sits
            // under no group.
            var retainedNode = new YearlyAcctNode
            {
                Code = "RETAINED", Name = "Retained Earnings (net P&L)", Root = "EQUITY",
                Cells = years.ToDictionary(y => y, y => new YearCell(y)),
            };
            foreach (RetainedYearRow r in retained)
            {
                YearCell cell = retainedNode.Cells[r.Year];
                // Example: an opening profit of 300 and a period profit of 120 give an opening
                // balance of -300, a credit of 120 and a closing balance of -420. A period loss of
                // 50 would appear as a debit of 50.
                cell.OpeningBalance = -r.OpeningProfit;
                cell.Debit = r.PeriodProfit < 0 ? -r.PeriodProfit : 0m;
                cell.Credit = r.PeriodProfit > 0 ? r.PeriodProfit : 0m;
                cell.ClosingBalance = -(r.OpeningProfit + r.PeriodProfit);
            }
            // The node is appended to rootNodes, so the per-year totals include it.
            if (HasAny(retainedNode)) rootNodes.Add(retainedNode);
        }

        var outRows = tree.outRows;
        // rootNodes must be set before RootTotal runs, since the totals are summed over these
        // roots.
        tree.rootNodes = rootNodes;
        // Roots are ordered asset, liability, equity, income, expense, with unknown roots last,
        // and ties are broken by ordinal code. RETAINED therefore sorts among the equity roots.
        foreach (YearlyAcctNode root in rootNodes.OrderBy(r => RootOrder(r.Root)).ThenBy(r => r.Code, StringComparer.Ordinal))
            tree.Emit(root, 0);

        // Each year's totals sum the shown root nodes (their subtrees already rolled up).
        List<FinancialYearStatementCellDto> totals = years.Select(y => tree.RootTotal(y)).ToList();

        return Results.Ok(new FinancialYearStatementDto(k, fromY, toY, columns, outRows, totals));
    }

    private static int RootOrder(string root) => root switch { "ASSET" => 0, "LIABILITY" => 1, "EQUITY" => 2, "INCOME" => 3, "EXPENSE" => 4, _ => 9 };

    public static async Task<IResult> CorporateTaxAsync(
        string? fy, decimal? addBack, decimal? deduction, bool? smallBusinessRelief,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        Microsoft.AspNetCore.Http.IResult? gate = ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Reports);
        if (gate is not null) return gate;
        if (!TryFinancialYear(fy, out int year))
            return ApiErrors.Validation("fy must be a 4-digit financial year.");

        Guid companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        (string[]? branchCodes, Microsoft.AspNetCore.Http.IResult? branchError) branchScope =
            await EffectiveBranchCodesAsync(conn, companyId, scope, requestedBranch: null, ct);
        if (branchScope.branchError is not null) return branchScope.branchError;

        // The tax period's dates come from the company's financial-year lookup, not from fixed
        // calendar dates.
        var (from, to) = await CorporateTaxApi.FinancialYearAsync(conn, companyId, year, ct);
        var (currency, dp) = await CorporateTaxApi.BaseCurrencyAsync(conn, companyId, ct);

        var adjustments = new List<Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment>();
        // A missing or zero amount adds no adjustment entry.
        if (addBack is { } ab && ab != 0m)
            adjustments.Add(new Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment(
                "ADDBACK", "Add backs", Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustmentKind.AddBack, ab));
        if (deduction is { } dd && dd != 0m)
            adjustments.Add(new Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment(
                "DEDUCT", "Deductions", Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustmentKind.Deduction, dd));

        // Relief defaults to off when not supplied, and free-zone treatment is never applied here.
        var c = await CorporateTaxApi.ComputeCoreAsync(
            conn, companyId, from, to, branchScope.branchCodes, adjustments,
            smallBusinessRelief ?? false, freeZone: false, dp, ct);
        // Total expense is not queried; it is revenue minus accounting profit, rounded to the
        // currency's decimals. For example, revenue of 1000 and profit of 250 give 750.
        decimal totalExp = MoneyMath.Round(c.Revenue - c.AccountingProfit, dp);
        // The standard rate is held as a fraction, so 0.09 becomes 9 and prints as "9%" through
        // the 0.## format.
        decimal rate = c.StandardRate * 100m;

        // Relief is shown negated so that it reads as a reduction of taxable income.
        var rows = new List<Dictionary<string, object?>>(12)
        {
            CtRow("Profit and Loss", "Total income", c.Revenue, Iso(from) + " to " + Iso(to)),
            CtRow("Profit and Loss", "Total expense", totalExp, "Posted expense accounts"),
            CtRow("Profit and Loss", "Accounting profit", c.AccountingProfit, "Income minus expense"),
            CtRow("Computation", "Revenue (relief test)", c.Revenue,
                   $"Small Business Relief tests REVENUE against {c.Rule.SmallBusinessReliefRevenueCap:N2}, not taxable income"),
            CtRow("Computation", "Add backs", c.AddBacks, "Manual CT adjustment"),
            CtRow("Computation", "Deductions", c.Deductions, "Manual CT adjustment"),
            CtRow("Computation", "Taxable income before relief", c.TaxableBeforeRelief, "Profit + add backs - deductions"),
            CtRow("Computation", "Small business relief", -c.ReliefApplied, Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.ReliefNote(c)),
            CtRow("Computation", "Taxable income", c.TaxableIncome, "After relief"),
            CtRow("Computation", "0% band", c.ZeroRateBandUsed, "UAE CT threshold"),
            CtRow("Computation", $"Taxable at {rate:0.##}%", c.TaxableAtRate, "Taxable income above the 0% band"),
            CtRow("Computation", "Corporate tax payable", c.TaxPayable, $"{rate:0.##}% of taxable income above {currency} {c.ZeroRateBandUsed:N2}"),
        };
        // The rows are wrapped in an object, so the response body has a single rows property.
        return Results.Ok(new { rows });
    }
}
