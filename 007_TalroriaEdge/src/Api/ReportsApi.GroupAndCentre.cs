/*
 * Serves three read-only reports (a one-day business summary, a trial balance rolled up the
 * account tree, and income versus expense per cost, job or project centre) as lists of rows. Each
 * endpoint follows the same order: check the feature entitlement, validate the date inputs,
 * resolve the company, open one pooled connection, resolve the effective branch codes, run a
 * single parameterised query and wrap the rows in an OK result. Any failed step returns its error
 * result at once, and no query is run. A null branch-code array means no branch restriction in
 * every query.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Backoffice read reports — GET-only, nothing persisted. Reads documents, G/L entries
/// and the chart of accounts from PostgreSQL.
/// </summary>
internal static partial class ReportsApi
{

    /// <summary>Trial balance by GL root class: opening in Cr/Dr, the period's Dr/Cr
    /// and the closing balance, each aggregated to every ancestor by an inline recursive
    /// CTE.</summary>
    public static async Task<IResult> GroupSummaryAsync(string? from, string? to, string? root, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? branch = null)
    {
        // Gated on FinancialReports rather than Reports, so a caller can hold one entitlement
        // without the other.
        var gate = ApiErrors.FeatureGate(ent, Feature.FinancialReports);
        if (gate is not null) return gate;

        // Both ends of the period are required. The order of from and to is not checked here; if
        // from is after to, the period columns sum nothing and only the opening figures remain.
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // A blank root means all classes. Otherwise the value is trimmed and upper-cased, so "
        // asset " becomes "ASSET", before it is checked against AccountRoots.
        string? rootFilter = string.IsNullOrWhiteSpace(root) ? null : root.Trim().ToUpperInvariant();
        if (rootFilter is not null && !AccountRoots.Contains(rootFilter))
            return ApiErrors.Validation("root must be ASSET, LIABILITY, EQUITY, INCOME, or EXPENSE.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch filter affects which entries are summed; the chart-of-accounts walk itself
        // covers every branch.
        var eff = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (eff.Error is not null) return eff.Error;

        // Opening balances are aggregated at each posting leaf first, then each posting
        // account is credited into every ancestor by a recursive walk. A signed net per
        // leaf keeps debit and credit legs exactly as posted.
        const string sql = """
WITH RECURSIVE
leaf AS (
    SELECT g.account_id,
           SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END) AS opening_net,
           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @To::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit ELSE 0 END) AS period_dr,
           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @To::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.credit ELSE 0 END) AS period_cr
    FROM gl_entry g
    JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
      AND d.doc_date <= @To::date
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    GROUP BY g.account_id
),
anc AS (
    SELECT a.id AS anc_id, a.id AS node_id, 0 AS depth
    FROM account a
    WHERE a.company_id = @CompanyId AND NOT a.is_deleted
    UNION ALL
    SELECT p.anc_id, c.id, p.depth + 1
    FROM anc p
    JOIN account c ON c.parent_id = p.node_id AND c.company_id = @CompanyId AND NOT c.is_deleted
    WHERE p.depth < 20
),
node_agg AS (
    SELECT anc.anc_id AS account_id,
           SUM(l.opening_net) AS opening_net,
           SUM(l.period_dr)   AS period_dr,
           SUM(l.period_cr)   AS period_cr
    FROM anc
    JOIN account lf ON lf.id = anc.node_id AND NOT lf.is_group
    JOIN leaf l ON l.account_id = lf.id
    GROUP BY anc.anc_id
),
walk AS (
    SELECT a.id, a.code, a.name, a.is_group, a.root, 1 AS level, ARRAY[a.code] AS path
    FROM account a
    WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.parent_id IS NULL
    UNION ALL
    SELECT c.id, c.code, c.name, c.is_group, c.root, w.level + 1, w.path || c.code
    FROM walk w
    JOIN account c ON c.parent_id = w.id AND c.company_id = @CompanyId AND NOT c.is_deleted
    WHERE w.level < 20
)
SELECT w.code AS "code", w.name AS "name", w.level AS "level",
       w.is_group AS "isGroup", w.root AS "root",
       GREATEST(COALESCE(na.opening_net, 0), 0)  AS "openingDr",
       GREATEST(-COALESCE(na.opening_net, 0), 0) AS "openingCr",
       COALESCE(na.period_dr, 0) AS "debit",
       COALESCE(na.period_cr, 0) AS "credit",
       GREATEST(COALESCE(na.opening_net,0) + COALESCE(na.period_dr,0) - COALESCE(na.period_cr,0), 0)  AS "closingDr",
       GREATEST(-(COALESCE(na.opening_net,0) + COALESCE(na.period_dr,0) - COALESCE(na.period_cr,0)), 0) AS "closingCr"
FROM walk w
LEFT JOIN node_agg na ON na.account_id = w.id
WHERE (@Root IS NULL OR w.root = @Root)
  AND (COALESCE(na.opening_net,0) <> 0 OR COALESCE(na.period_dr,0) <> 0 OR COALESCE(na.period_cr,0) <> 0)
ORDER BY w.path
""";
        // leaf nets each account's entries dated up to the To date. Opening is everything before
        // From plus any opening-type document (source OPENING, type OST, or an ADJ with reason
        // 'Opening stock') whatever its date. The period Dr and Cr columns exclude those
        // opening-type documents, so no entry is counted twice. anc pairs every account with
        // itself and with each descendant, and node_agg sums the non-group descendants into each
        // ancestor, so a group shows the total of its subtree. walk builds a path of codes from
        // each root so that ORDER BY path lists a parent directly before its children. Both
        // recursions stop at depth 20, so a parent loop in the data cannot recurse without end.
        // The signed net is then split into two columns: an opening_net of 150 gives openingDr 150
        // and openingCr 0, while −150 gives openingCr 150. Closing is opening_net + debit −
        // credit, split the same way. Accounts that are zero in all three values are omitted.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Root = rootFilter, BranchCodes = eff.Codes }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Trims and upper-cases a centre code, so " cc01 " becomes "CC01"; a null or blank code yields
    /// null, meaning no filter.
    /// </summary>
    private static string? CentreFilter(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();

    /// <summary>Income/Expense by Cost &amp; Job &amp; Project: per-centre income, expense,
    /// net for the period, grouped by cost, job or project centre. The branch filter is
    /// expressed via the source documents; year-end closing documents are excluded.</summary>
    public static async Task<IResult> CentreProfitAsync(string? from, string? to, string? by, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? branch = null)
    {
        // The same FinancialReports gate as the trial balance, checked before any input is parsed.
        var gate = ApiErrors.FeatureGate(ent, Feature.FinancialReports);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // A null by value defaults to cost. Only the three fixed table and column pairs below can
        // reach the interpolated SQL; any other value is rejected before the query is built.
        var (table, column) = (by ?? "cost").Trim().ToLowerInvariant() switch
        {
            "cost" => ("cost_center", "cost_center_id"),
            "job" => ("job_center", "job_center_id"),
            "project" => ("project_center", "project_center_id"),
            _ => ((string?)null, (string?)null),
        };
        // A null table means the switch reached its default arm, so an unknown grouping returns a
        // validation error.
        if (table is null) return ApiErrors.Validation("by must be cost, job or project.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch is resolved only after the grouping is known to be valid, so an invalid by
        // value never opens a database round-trip for branches.
        var eff = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (eff.Error is not null) return eff.Error;

        // Income accounts are measured credit minus debit and expense accounts debit minus credit.
        // For example, income credits of 500 with debits of 20 give 480, expense debits of 300
        // give 300, and net is 180. Documents of type YEC are excluded. Entries with no centre
        // share the null group, labelled '(no centre)', and sort last because false orders before
        // true in (c.code IS NULL). HAVING drops centres whose income and expense are both under
        // half a cent in absolute value.
        var sql = $"""
SELECT COALESCE(c.code, '') AS "centreCode", COALESCE(c.name, '(no centre)') AS "centreName",
       COALESCE(SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit ELSE 0 END), 0) AS "income",
       COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit ELSE 0 END), 0) AS "expense",
       COALESCE(SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit ELSE 0 END), 0)
         - COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit ELSE 0 END), 0) AS "net"
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d     ON d.id = g.doc_id
LEFT JOIN {table} c ON c.id = g.{column}
WHERE g.company_id = @CompanyId
  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
  AND a.root IN ('INCOME', 'EXPENSE')
  AND d.doc_type <> 'YEC'
  AND d.doc_date BETWEEN @From::date AND @To::date
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
GROUP BY c.code, c.name
HAVING ABS(COALESCE(SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit ELSE 0 END), 0)) >= 0.005
    OR ABS(COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit ELSE 0 END), 0)) >= 0.005
ORDER BY (c.code IS NULL), c.code
""";
        // From and To are inclusive at both ends because the query uses BETWEEN on the document
        // date.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = eff.Codes }, cancellationToken: ct));
        // The response uses the same rows envelope as the other reports, with one row per centre.
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
