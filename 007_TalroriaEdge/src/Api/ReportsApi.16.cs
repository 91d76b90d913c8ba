/*
 * Serves three financial-statement endpoints: a trial balance, a profit and loss, and a balance
 * sheet. Each one checks the Reports feature and parses its dates, then resolves the company and
 * the effective branch codes on a connection it opens and disposes itself. It then runs aggregate
 * SQL over non-deleted GL entries joined to their account and document. The SQL signs debits and
 * credits by account root, and the C# side splits the rows by root and sums them into response
 * DTOs. A null branch-code array lifts the branch filter; otherwise only documents from company
 * branches with a listed code count.
 */
namespace Talroria.Edge.Api;

using System.Data;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Dapper;
using Npgsql;
using Talroria.Contracts;

/// <summary>
/// Financial statements — Trial Balance, P&amp;L, Balance Sheet — computed from GL Entries.
/// Reports need the <b>reports</b> feature. All figures aggregate <b>raw GL Entries</b> — never stored
/// account balances. Figures are limited to the branches in the request's scope.
/// </summary>
internal static partial class ReportsApi
{
    /// <summary>GET /api/edge/reports/trial-balance?from=YYYY-MM-DD&amp;asOf=YYYY-MM-DD —
    /// every leaf account's opening carried balance (posted before <paramref name="from"/>), period
    /// debits, period credits, and closing debit/credit columns; zero rows dropped.
    /// <paramref name="from"/> omitted → opening is the minimum date, so every balance is from inception.</summary>
    public static async Task<IResult> TrialBalanceAsync(string asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct, string? from = null)
    {
        // The feature gate runs before any date parsing or database work, so an unentitled caller
        // gets the gate result even with malformed dates.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gated) return gated;
        // The company's local today is fetched before parsing and passed to TryDate for asOf,
        // unlike from, which gets DateOnly.MinValue.
        if (!TryDate(asOf, await LocalTodayAsync(db, scope, ct), out var asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        if (!TryDate(from, DateOnly.MinValue, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Passing branch: null asks for the scope's own branch set, with no single-branch
        // narrowing; a non-null scopeErr is returned as the response unchanged.
        var (branchCodes, scopeErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch: null, ct);
        if (scopeErr is not null) return scopeErr;

        // Each leaf account gets an opening net (debit minus credit, dated before From) and its
        // period debits and credits (dated From through AsOf). The closing net is split into
        // one-sided columns. Example: opening net -50, period debit 120 and period credit 30 give
        // closing 40, so Debit 40 and Credit 0. A row is dropped only when all three raw figures
        // are under 0.005 in magnitude, so a row whose movements cancel to a zero closing is still
        // listed. If From is after AsOf, all movement lands in the opening columns.
        const string rowsSql = """
            WITH leaf AS (
                SELECT a.code AS AccountCode, a.name AS AccountName,
                       SUM(CASE WHEN d.doc_date < @From::date THEN g.debit - g.credit ELSE 0 END) AS OpeningNet,
                       SUM(CASE WHEN d.doc_date >= @From::date THEN g.debit ELSE 0 END) AS PeriodDebitRaw,
                       SUM(CASE WHEN d.doc_date >= @From::date THEN g.credit ELSE 0 END) AS PeriodCreditRaw
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d     ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId
                  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
                  AND NOT a.is_group AND d.doc_date <= @AsOf::date
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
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
            WHERE ABS(OpeningNet) >= 0.005 OR ABS(PeriodDebitRaw) >= 0.005 OR ABS(PeriodCreditRaw) >= 0.005
            ORDER BY AccountCode
            """;
        // Returns one signed total of leaf debit minus credit dated before From, with the same
        // company, deletion and branch filters. It has no AsOf bound, and COALESCE turns an empty
        // set into 0.
        const string openingNetSql = """
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId
              AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND d.doc_date < @From::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """;
        // Both queries share this parameter object; openingNetSql does not reference AsOf.
        var pars = new { CompanyId = companyId, From = Iso(fromDate), AsOf = Iso(asOfDate), BranchCodes = branchCodes };

        var rows = (await conn.QueryAsync<TbRowDto>(new CommandDefinition(rowsSql, pars, cancellationToken: ct))).AsList();
        var openingNet = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(openingNetSql, pars, cancellationToken: ct));
        // The debit and credit totals sum only the rows returned, after the near-zero filter.
        return Results.Ok(new TrialBalanceDto(Iso(asOfDate), rows, rows.Sum(r => r.Debit), rows.Sum(r => r.Credit),
            Iso(fromDate), openingNet));
    }

    /// <summary>GET /api/edge/reports/profit-loss?from=YYYY-MM-DD&amp;to=YYYY-MM-DD
    /// — INCOME/EXPENSE balances over <c>[from,to]</c>, each signed so its normal side is positive,
    /// with totals and the net result.</summary>
    public static async Task<IResult> ProfitLossAsync(string from, string to, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gated) return gated;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, scopeErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch: null, ct);
        if (scopeErr is not null) return scopeErr;

        // The signs make each root's normal side positive. Example: an income account with credits
        // 500 and debits 20 shows 480, and an expense account with debits 300 shows 300. BETWEEN
        // includes both end dates, and a from later than to yields no rows. There is no zero-row
        // filter, so accounts whose entries net to zero still appear with amount 0.
        const string sql = """
            SELECT a.code AS AccountCode, a.name AS AccountName, a.root AS Root,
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
            GROUP BY a.code, a.name, a.root
            ORDER BY a.code
            """;
        var pars = new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branchCodes };

        var rows = (await conn.QueryAsync<RootedRow>(new CommandDefinition(sql, pars, cancellationToken: ct))).AsList();
        // The root strings must match the SQL literals exactly; any other root would fall into
        // neither list, though the WHERE clause admits only these two.
        var income = rows.Where(r => r.Root == "INCOME").Select(r => new PlRowDto(r.AccountCode, r.AccountName, r.Amount)).ToList();
        var expense = rows.Where(r => r.Root == "EXPENSE").Select(r => new PlRowDto(r.AccountCode, r.AccountName, r.Amount)).ToList();
        var totalIncome = income.Sum(r => r.Amount);
        var totalExpense = expense.Sum(r => r.Amount);
        // Net result is income minus expense, so the example above gives 480 - 300 = 180 and a
        // positive value is profit. No rows gives zero totals throughout.
        return Results.Ok(new ProfitLossDto(Iso(fromDate), Iso(toDate), income, expense, totalIncome, totalExpense, totalIncome - totalExpense));
    }

    /// <summary>GET /api/edge/reports/balance-sheet?asOf=YYYY-MM-DD
    /// — cumulative GL balances through the date; the net of all Income/Expense through the date is
    /// reported as <c>OpeningRetainedEarnings</c>.</summary>
    public static async Task<IResult> BalanceSheetAsync(string asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gated) return gated;
        if (!TryDate(asOf, await LocalTodayAsync(db, scope, ct), out var asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, scopeErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch: null, ct);
        if (scopeErr is not null) return scopeErr;

        // Balances are cumulative from the earliest entry through asOf. Assets are debit-positive,
        // while liabilities and equity are credit-positive, so each shows on its normal side.
        const string sql = """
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
            """;
        var rows = (await conn.QueryAsync<RootedRow>(new CommandDefinition(sql,
            new { CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branchCodes }, cancellationToken: ct))).AsList();

        // Retained earnings — Income − Expense over all posted GL entries on/before `asOf`.
        const string openingSql = """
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
            """;
        // Credit minus debit over income and expense makes income add and expense subtract. For
        // example, income credits of 1000 and expense debits of 700 give 300. Unlike the other
        // queries, this one has no is_group condition.
        var openingRetainedEarnings = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(openingSql,
            new { CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branchCodes }, cancellationToken: ct));

        // Rows are partitioned by the exact root strings the SQL selects, so each row lands in
        // exactly one list.
        var assets = rows.Where(r => r.Root == "ASSET").Select(r => new BsRowDto(r.AccountCode, r.AccountName, r.Amount)).ToList();
        var liabilities = rows.Where(r => r.Root == "LIABILITY").Select(r => new BsRowDto(r.AccountCode, r.AccountName, r.Amount)).ToList();
        var equity = rows.Where(r => r.Root == "EQUITY").Select(r => new BsRowDto(r.AccountCode, r.AccountName, r.Amount)).ToList();
        var totalAssets = assets.Sum(r => r.Balance);
        // Retained earnings count on the liabilities-and-equity side.
        var totalLiabilitiesEquity = liabilities.Sum(r => r.Balance)
            + equity.Sum(r => r.Balance) + openingRetainedEarnings;
        // Both sides are returned rather than checked against each other. Example: assets 1000
        // against liabilities 400, equity 300 and retained earnings 300 gives 1000 on each side.
        return Results.Ok(new BalanceSheetDto(Iso(asOfDate), assets, liabilities, equity, openingRetainedEarnings,
            totalAssets, totalLiabilitiesEquity));
    }
}
