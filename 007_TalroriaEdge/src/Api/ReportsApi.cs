/*
 * Builds three read-only general-ledger reports as HTTP results: a trial balance, a profit and
 * loss statement and a balance sheet. Each endpoint follows the same order. It checks the GL
 * feature gate, validates dates, resolves the company and its effective branch scope on one pooled
 * connection, then runs parameterised Dapper queries over gl_entry joined to account and doc. The
 * opening-document test, the branch clause and the centre clauses are repeated verbatim in several
 * queries, so a change to one copy must be mirrored in the others to keep figures consistent.
 * Totals are summed in C# from the returned rows.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

// Financial reports: the trial balance, profit & loss and the balance sheet.
// All three are computed on the fly from the gl_entry ledger for the requested company. Everything
// is net of deleted ledger rows, deleted documents and deleted accounts; group accounts are skipped.
//
// Sign conventions (per account):
//  • TB: net = debit − credit, split into debit/credit columns;
//  • P&L: income = credit − debit, expense = debit − credit, both reported positive in their natural sense;
//  • Balance sheet: assets = debit − credit, liabilities / equity = credit − debit.
// Nothing is ever posted by this feature.
//
// Reports can optionally be narrowed to a branch scope and, for the TB and P&L, to a cost, job or
// project centre code.
//
// In doc-type filtering, reconciliation ADJs are reported as doc type RECON, and LCV matches any
// document that carries a landed-cost charge allocation.
/// <summary>Trial balance · P&amp;L · balance sheet.</summary>
internal static partial class ReportsApi
{
    private static string DocTypeFilterSql(string d) =>
        $"((CASE WHEN {d}.doc_type = 'ADJ' AND {d}.extra->>'source' = 'RECON' THEN 'RECON' ELSE {Domain.OpeningStock.DisplayTypeSql(d)} END) = ANY(@DocTypes)\r\n" +
        $" OR ('LCV' = ANY(@DocTypes) AND EXISTS (SELECT 1 FROM doc_charge_alloc lca WHERE lca.doc_id = {d}.id AND NOT lca.is_deleted)))";

    /// <summary>
    /// The trial balance has two optional dates. asOf defaults to the company's local today, and
    /// from defaults to January 1 of the asOf year.
    /// </summary>
    public static async Task<IResult> TrialBalanceAsync(string? asOf, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct, string? from = null, string? costCenter = null, string? jobCenter = null, string? projectCenter = null, string? branch = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Gl) is { } gate) return gate;
        // Today is fetched before parsing because it is the fallback value, and TryDate then
        // overwrites asOfDate with the parsed asOf when one is given.
        var asOfDate = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, asOfDate, out asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // This must follow the asOf parse, because the default start of the period is derived from
        // the final asOfDate.
        if (!TryDate(from, new DateOnly(asOfDate.Year, 1, 1), out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null Codes array leaves every branch in scope, since the SQL tests @BranchCodes IS
        // NULL. An Error short-circuits before any ledger query runs.
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchScope.Error is not null) return branchScope.Error;

        // The opening and period columns are mutually exclusive, so no ledger row is counted
        // twice. OpeningNet takes rows dated before @From plus any opening-type document (source
        // OPENING, type OST, or ADJ with reason Opening stock) up to asOf. The period columns take
        // only non-opening rows from @From onward. Net figures are then split into one-sided
        // columns. For example, OpeningNet −200 with period debit 500 and credit 100 gives
        // OpeningCredit 200 and a closing net of +200, so Debit is 200 and Credit is 0. Accounts
        // whose three sums are all below 0.0005 in magnitude are dropped. Centre codes are
        // compared with upper(code), and a null filter leaves that dimension open.
        var rows = (await conn.QueryAsync<TbRowDto>(new CommandDefinition("""
            WITH leaf AS (
                SELECT a.code AS AccountCode, a.name AS AccountName,
                       SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END) AS OpeningNet,
                       SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit ELSE 0 END) AS PeriodDebitRaw,
                       SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.credit ELSE 0 END) AS PeriodCreditRaw
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d     ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId
                  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
                  AND NOT a.is_group AND d.doc_date <= @AsOf::date
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                  AND (@CostCenter::text IS NULL OR g.cost_center_id IN (SELECT id FROM cost_center WHERE company_id = @CompanyId AND upper(code) = @CostCenter))
                  AND (@JobCenter::text IS NULL OR g.job_center_id IN (SELECT id FROM job_center WHERE company_id = @CompanyId AND upper(code) = @JobCenter))
                  AND (@ProjectCenter::text IS NULL OR g.project_center_id IN (SELECT id FROM project_center WHERE company_id = @CompanyId AND upper(code) = @ProjectCenter))
                GROUP BY a.code, a.name
            )
            SELECT AccountCode, AccountName,
                   CASE WHEN OpeningNet >= 0 THEN OpeningNet ELSE 0 END AS OpeningDebit,
                   CASE WHEN OpeningNet < 0 THEN -OpeningNet ELSE 0 END AS OpeningCredit,
                   PeriodDebitRaw AS PeriodDebit, PeriodCreditRaw AS PeriodCredit,
                   CASE WHEN (OpeningNet + PeriodDebitRaw - PeriodCreditRaw) >= 0
                        THEN (OpeningNet + PeriodDebitRaw - PeriodCreditRaw) ELSE 0 END AS Debit,
                   CASE WHEN (OpeningNet + PeriodDebitRaw - PeriodCreditRaw) < 0
                        THEN -(OpeningNet + PeriodDebitRaw - PeriodCreditRaw) ELSE 0 END AS Credit
            FROM leaf
            WHERE ABS(OpeningNet) >= 0.0005 OR ABS(PeriodDebitRaw) >= 0.0005 OR ABS(PeriodCreditRaw) >= 0.0005
            ORDER BY AccountCode
            """, new { CompanyId = companyId, From = Iso(fromDate), AsOf = Iso(asOfDate), BranchCodes = branchScope.Codes, CostCenter = CentreFilter(costCenter), JobCenter = CentreFilter(jobCenter), ProjectCenter = CentreFilter(projectCenter) }, cancellationToken: ct))).AsList();

        // Uses the same filters and the same opening rule as the OpeningNet column, so it equals
        // the sum of OpeningNet across all leaf accounts, including those dropped by the 0.0005
        // threshold above.
        var opening = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND (d.doc_date < @From::date OR ((COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND d.doc_date <= @AsOf::date))
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@CostCenter::text IS NULL OR g.cost_center_id IN (SELECT id FROM cost_center WHERE company_id = @CompanyId AND upper(code) = @CostCenter))
              AND (@JobCenter::text IS NULL OR g.job_center_id IN (SELECT id FROM job_center WHERE company_id = @CompanyId AND upper(code) = @JobCenter))
              AND (@ProjectCenter::text IS NULL OR g.project_center_id IN (SELECT id FROM project_center WHERE company_id = @CompanyId AND upper(code) = @ProjectCenter))
            """, new { CompanyId = companyId, From = Iso(fromDate), AsOf = Iso(asOfDate), BranchCodes = branchScope.Codes, CostCenter = CentreFilter(costCenter), JobCenter = CentreFilter(jobCenter), ProjectCenter = CentreFilter(projectCenter) }, cancellationToken: ct));

        // The report totals add only the closing Debit and Credit columns. Opening and period
        // columns are not totalled here; only the opening scalar is passed alongside.
        return Results.Ok(new TrialBalanceDto(Iso(asOfDate), rows, rows.Sum(r => r.Debit), rows.Sum(r => r.Credit), Iso(fromDate), opening));
    }

    /// <summary>
    /// Both dates are required, with no defaults. The range is inclusive at both ends through
    /// BETWEEN, and from later than to simply yields no rows and zero totals.
    /// </summary>
    public static async Task<IResult> ProfitLossAsync(string? from, string? to, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? costCenter = null, string? jobCenter = null, string? projectCenter = null, string? branch = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Gl) is { } gate) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchScope.Error is not null) return branchScope.Error;

        // The recursive CTE walks each income or expense leaf up its parent chain. The seed row
        // carries a NULL name, so only ancestor names are tested, never the leaf's own.
        // direct_leaf marks leaves that sit under any ancestor named "Cost of …" or "Direct …"
        // (case-insensitive). DISTINCT keeps the LEFT JOIN from multiplying ledger rows when
        // several ancestors match. An account is also Direct when its account_type is Sales,
        // SalesReturns or COGS. Amount is signed per root so both sections come out positive in
        // their natural sense.
        var rows = (await conn.QueryAsync<RootedRow>(new CommandDefinition("""
            WITH RECURSIVE up AS (
                SELECT a0.id AS leaf_id, a0.parent_id, NULL::text AS name
                FROM account a0
                WHERE a0.company_id = @CompanyId AND NOT a0.is_deleted AND NOT a0.is_group AND a0.root IN ('INCOME', 'EXPENSE')
                UNION ALL
                SELECT up.leaf_id, p.parent_id, p.name
                FROM up JOIN account p ON p.id = up.parent_id
            ),
            direct_leaf AS (
                SELECT DISTINCT leaf_id FROM up
                WHERE name ILIKE 'Cost of %' OR name ILIKE 'Direct %'
            )
            SELECT a.code AS AccountCode, a.name AS AccountName, a.root AS Root,
                   SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit
                            ELSE g.debit - g.credit END) AS Amount,
                   (a.account_type IN ('Sales', 'SalesReturns', 'COGS') OR dl.leaf_id IS NOT NULL) AS Direct
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            LEFT JOIN direct_leaf dl ON dl.leaf_id = a.id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND a.root IN ('INCOME', 'EXPENSE')
              AND d.doc_type <> 'YEC'   -- the year-end closing voucher moves the result to retained earnings; it is not trading
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@CostCenter::text IS NULL OR g.cost_center_id IN (SELECT id FROM cost_center WHERE company_id = @CompanyId AND upper(code) = @CostCenter))
              AND (@JobCenter::text IS NULL OR g.job_center_id IN (SELECT id FROM job_center WHERE company_id = @CompanyId AND upper(code) = @JobCenter))
              AND (@ProjectCenter::text IS NULL OR g.project_center_id IN (SELECT id FROM project_center WHERE company_id = @CompanyId AND upper(code) = @ProjectCenter))
            GROUP BY a.code, a.name, a.root, a.account_type, dl.leaf_id
            ORDER BY a.code
            """, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branchScope.Codes, CostCenter = CentreFilter(costCenter), JobCenter = CentreFilter(jobCenter), ProjectCenter = CentreFilter(projectCenter) }, cancellationToken: ct))).AsList();

        // Rows are split on the Root returned by the query. Only INCOME and EXPENSE can appear,
        // because the SQL filters a.root to those two.
        var income = rows.Where(r => r.Root == "INCOME").Select(r => new PlRowDto(r.AccountCode, r.AccountName, r.Amount, r.Direct)).ToList();
        var expense = rows.Where(r => r.Root == "EXPENSE").Select(r => new PlRowDto(r.AccountCode, r.AccountName, r.Amount, r.Direct)).ToList();
        var totalIncome = income.Sum(r => r.Amount);
        var totalExpense = expense.Sum(r => r.Amount);
        // Gross figures use Direct rows only. For example, income 1000 of which 800 is direct and
        // expense 600 of which 500 is direct gives a net result of 400 and a gross result of 300.
        var grossIncome = income.Where(r => r.Direct).Sum(r => r.Amount);
        var grossExpense = expense.Where(r => r.Direct).Sum(r => r.Amount);
        return Results.Ok(new ProfitLossDto(Iso(fromDate), Iso(toDate),
            income, expense, totalIncome, totalExpense, totalIncome - totalExpense,
            grossIncome, grossExpense, grossIncome - grossExpense));
    }

    /// <summary>
    /// asOf defaults to the company's local today, as in the trial balance. This report accepts a
    /// branch scope but no cost, job or project centre filter.
    /// </summary>
    public static async Task<IResult> BalanceSheetAsync(string? asOf, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? branch = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Gl) is { } gate) return gate;
        var asOfDate = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, asOfDate, out asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchScope.Error is not null) return branchScope.Error;

        // Balances accumulate every document dated up to asOf, with no lower bound. ASSET rows are
        // debit − credit, and LIABILITY and EQUITY rows are credit − debit.
        var rows = (await conn.QueryAsync<RootedRow>(new CommandDefinition("""
            SELECT a.code AS AccountCode, a.name AS AccountName, a.root AS Root,
                   SUM(CASE WHEN a.root = 'ASSET' THEN g.debit - g.credit
                            ELSE g.credit - g.debit END) AS Amount
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND a.root IN ('ASSET', 'LIABILITY', 'EQUITY')
              AND d.doc_date <= @AsOf::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.code, a.name, a.root
            ORDER BY a.code
            """, new { CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branchScope.Codes }, cancellationToken: ct))).AsList();

        // Income/expense net up to the as-of date that has not been closed into equity is carried as
        // the current result, so liabilities plus equity balance against assets.
        var lifetimeProfit = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(g.credit - g.debit), 0)
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
              AND a.root IN ('INCOME', 'EXPENSE')
              AND d.doc_date <= @AsOf::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """, new { CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branchScope.Codes }, cancellationToken: ct));

        // The same row list is passed to RowsForRoot once per root to build each section.
        var assets = RowsForRoot("ASSET", rows);
        var liabilities = RowsForRoot("LIABILITY", rows);
        var equity = RowsForRoot("EQUITY", rows);

        var totalAssets = assets.Sum(r => r.Balance);
        // The current result is added on the liabilities-and-equity side. For example, assets
        // 1500, liabilities 600, equity 500 and an unclosed result of 400 give 1500 on both sides.
        var totalLiabilitiesAndEquity = liabilities.Sum(r => r.Balance) + equity.Sum(r => r.Balance) + lifetimeProfit;
        return Results.Ok(new BalanceSheetDto(Iso(asOfDate), assets, liabilities, equity,
            lifetimeProfit, totalAssets, totalLiabilitiesAndEquity));
    }
}
