using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

// The query layer of the owner overview (Overview in ManagementSalesApi.OverviewQuery.cs), written from its
// calls: row shapes named after the fields the overview reads, and the SQL texts it runs. Every
// text binds the overview's parameters: @company, the period @f..@t and the prior period @pf..@pt.
internal static partial class ManagementSalesApi
{
    /// <summary>Sales and gross profit from the sales facts, this period and the prior one.</summary>
    private sealed class FactPair
    {
        public decimal Sales { get; set; } public decimal PSales { get; set; }
        public decimal Gp { get; set; } public decimal PGp { get; set; }
    }

    /// <summary>Operating expenses (cost of sales apart), cost of sales and net profit from the ledger.</summary>
    private sealed class LedgerPair
    {
        public decimal Opex { get; set; } public decimal POpex { get; set; }
        public decimal Cogs { get; set; } public decimal PCogs { get; set; }
        public decimal Net { get; set; } public decimal PNet { get; set; }
    }

    /// <summary>A balance at the period end and at the prior period end.</summary>
    private sealed class BalancePair
    {
        public decimal Now { get; set; } public decimal Prior { get; set; }
    }

    /// <summary>Stocked items and how many of them are out or at/below their reorder level.</summary>
    private sealed class StockCounts
    {
        public long Items { get; set; } public long Problems { get; set; }
    }

    private sealed class BranchDbRow
    {
        public Guid? Id { get; set; } public string Name { get; set; } = "";
        public decimal Sales { get; set; } public decimal Gp { get; set; } public decimal Prior { get; set; }
    }

    /// <summary>Wraps a query body with the period row <c>per</c> it reads its bounds from.</summary>
    private static class Sql
    {
        /// <summary>Flows over the period (per.f..per.t) and the prior period (per.pf..per.pt).</summary>
        public static string F(string body) =>
            "WITH per AS (SELECT @company::uuid AS company, @f::date AS f, @t::date AS t, @pf::date AS pf, @pt::date AS pt)\n" + body;

        /// <summary>Positions as at the period end (per.at) and the prior period end (per.prior_at).</summary>
        public static string Q(string body) =>
            "WITH per AS (SELECT @company::uuid AS company, @t::date AS at, @pt::date AS prior_at)\n" + body;

        /// <summary>The cash and bank ledger rows of the company (the FROM part of FSql.Balance).</summary>
        public const string Balances = """

            FROM per
            JOIN gl_entry g ON g.company_id = per.company AND NOT g.is_deleted
            JOIN account a  ON a.id = g.account_id AND a.account_type IN ('Cash','Bank') AND NOT a.is_group
            JOIN doc d      ON d.id = g.doc_id AND NOT d.is_deleted
            """;
    }

    private static class FSql
    {
        public const string Sales = """
            SELECT COALESCE(SUM(x.net_amount)   FILTER (WHERE x.doc_date BETWEEN per.f AND per.t), 0)   AS Sales,
                   COALESCE(SUM(x.net_amount)   FILTER (WHERE x.doc_date BETWEEN per.pf AND per.pt), 0) AS PSales,
                   COALESCE(SUM(x.gross_profit) FILTER (WHERE x.doc_date BETWEEN per.f AND per.t), 0)   AS Gp,
                   COALESCE(SUM(x.gross_profit) FILTER (WHERE x.doc_date BETWEEN per.pf AND per.pt), 0) AS PGp
            FROM per
            JOIN fact_sales_line x ON x.company_id = per.company AND NOT x.is_deleted
                                  AND x.doc_date BETWEEN per.pf AND per.t
            """;

        // Year-end closing documents (YEC) move the year's result to equity and are not activity.
        public const string Ledger = """
            SELECT COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.root = 'EXPENSE' AND a.account_type IS DISTINCT FROM 'COGS' AND d.doc_date BETWEEN per.f AND per.t), 0)   AS Opex,
                   COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.root = 'EXPENSE' AND a.account_type IS DISTINCT FROM 'COGS' AND d.doc_date BETWEEN per.pf AND per.pt), 0) AS POpex,
                   COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.root = 'EXPENSE' AND a.account_type = 'COGS' AND d.doc_date BETWEEN per.f AND per.t), 0)   AS Cogs,
                   COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.root = 'EXPENSE' AND a.account_type = 'COGS' AND d.doc_date BETWEEN per.pf AND per.pt), 0) AS PCogs,
                   COALESCE(SUM(g.credit - g.debit) FILTER (WHERE d.doc_date BETWEEN per.f AND per.t), 0)   AS Net,
                   COALESCE(SUM(g.credit - g.debit) FILTER (WHERE d.doc_date BETWEEN per.pf AND per.pt), 0) AS PNet
            FROM per
            JOIN gl_entry g ON g.company_id = per.company AND NOT g.is_deleted
            JOIN account a  ON a.id = g.account_id AND a.root IN ('INCOME','EXPENSE') AND NOT a.is_group
            JOIN doc d      ON d.id = g.doc_id AND NOT d.is_deleted AND d.doc_type <> 'YEC'
                           AND d.doc_date BETWEEN per.pf AND per.t
            """;

        /// <summary>The select list of a debit-positive balance at both period ends; the FROM part follows.</summary>
        public const string Balance = """
            SELECT COALESCE(SUM(g.debit - g.credit) FILTER (WHERE d.doc_date <= per.at), 0)       AS Now,
                   COALESCE(SUM(g.debit - g.credit) FILTER (WHERE d.doc_date <= per.prior_at), 0) AS Prior
            """;

        /// <summary>Sales and gross profit of the twelve months ending with the month of the period end.</summary>
        public const string Trend = """
            SELECT to_char(m.m, 'YYYY-MM') AS Month,
                   COALESCE(SUM(x.net_amount), 0) AS Sales, COALESCE(SUM(x.gross_profit), 0) AS GrossProfit
            FROM per
            CROSS JOIN LATERAL generate_series(date_trunc('month', per.at::timestamp) - interval '11 months',
                                               date_trunc('month', per.at::timestamp), interval '1 month') AS m(m)
            LEFT JOIN fact_sales_line x ON x.company_id = per.company AND NOT x.is_deleted
                                       AND x.doc_date >= m.m::date AND x.doc_date < (m.m + interval '1 month')::date
                                       AND x.doc_date <= per.at
            GROUP BY m.m
            ORDER BY m.m
            """;
    }

    /// <summary>Open customer balances (sales invoices): at the period end, and at the prior period end.</summary>
    private static class Ar
    {
        public static readonly string Outstanding = OpenSql(receivable: true, "at");
        public static readonly string Correction = OpenSql(receivable: true, "prior_at");
    }

    /// <summary>Open supplier balances (purchase invoices), as Ar.</summary>
    private static class Ap
    {
        public static readonly string Outstanding = OpenSql(receivable: false, "at");
        public static readonly string Correction = OpenSql(receivable: false, "prior_at");
    }

    /// <summary>
    /// What is still open on submitted or amended invoices as at per.{at}, and the part past its due
    /// date (or, without one, its document date); the same rule as OpenItemsAsync.
    /// </summary>
    private static string OpenSql(bool receivable, string at)
    {
        string debitSide = receivable ? "og.debit - og.credit" : "og.credit - og.debit";
        string creditSide = receivable ? "g.credit - g.debit" : "g.debit - g.credit";
        string accType = receivable ? "Receivable" : "Payable";
        string docType = receivable ? "SI" : "PI";
        return $"""
            SELECT COALESCE(SUM(t.outstanding), 0) AS Total,
                   COALESCE(SUM(t.outstanding) FILTER (WHERE t.age > 0), 0) AS Overdue,
                   (COUNT(*) FILTER (WHERE t.age > 0))::int AS OverdueCount
            FROM (
              SELECT (per.{at} - COALESCE(d.due_date, d.doc_date)) AS age,
                     COALESCE((SELECT SUM({debitSide}) FROM gl_entry og JOIN account oa ON oa.id = og.account_id
                               WHERE og.doc_id = d.id AND oa.account_type = '{accType}' AND NOT og.is_deleted), 0)
                     - COALESCE((SELECT SUM({creditSide}) FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc kd ON kd.id = g.doc_id
                               WHERE g.against_doc_id = d.id AND a.account_type = '{accType}' AND NOT g.is_deleted
                                 AND kd.doc_date <= per.{at}), 0) AS outstanding
              FROM per
              JOIN doc d ON d.company_id = per.company
              WHERE d.doc_type = '{docType}' AND d.party_id IS NOT NULL
                AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date <= per.{at}
            ) t WHERE t.outstanding > 0
            """;
    }

    private static class QlSql
    {
        /// <summary>Active stock items with stock movements; problems are those at or below zero or their reorder level.</summary>
        public const string Counts = """
            SELECT COUNT(*) AS Items,
                   COUNT(*) FILTER (WHERE s.on_hand <= 0 OR (i.reorder_level IS NOT NULL AND s.on_hand <= i.reorder_level)) AS Problems
            FROM per
            JOIN item i ON i.company_id = per.company AND i.is_active AND NOT i.is_deleted AND i.item_type = 'STOCK'
            JOIN LATERAL (SELECT SUM(sl.qty_in - sl.qty_out) AS on_hand
                          FROM stock_ledger sl WHERE sl.item_id = i.id AND NOT sl.is_deleted) s ON s.on_hand IS NOT NULL
            """;
    }

    /// <summary>
    /// Sales, gross profit and prior sales per branch over the overview's period, largest first.
    /// <paramref name="src"/> is the fact source (null: the posted sales facts).
    /// </summary>
    private static async Task<List<OverviewBranch>> Branches(NpgsqlConnection conn, Period p, string? src, object args)
    {
        var rows = (await conn.QueryAsync<BranchDbRow>(Sql.F($"""
            SELECT x.branch_id AS Id, COALESCE(b.name, 'No branch') AS Name,
                   COALESCE(SUM(x.net_amount)   FILTER (WHERE x.doc_date BETWEEN per.f AND per.t), 0)   AS Sales,
                   COALESCE(SUM(x.gross_profit) FILTER (WHERE x.doc_date BETWEEN per.f AND per.t), 0)   AS Gp,
                   COALESCE(SUM(x.net_amount)   FILTER (WHERE x.doc_date BETWEEN per.pf AND per.pt), 0) AS Prior
            FROM per
            JOIN {src ?? "fact_sales_line"} x ON x.company_id = per.company AND NOT x.is_deleted
                                  AND x.doc_date BETWEEN per.pf AND per.t
            LEFT JOIN branch b ON b.id = x.branch_id
            GROUP BY x.branch_id, b.name
            """), args)).ToList();
        // Shares are of the positive sales only, so a branch with net returns does not shrink the base.
        decimal total = rows.Where(r => r.Sales > 0).Sum(r => r.Sales);
        return rows.Where(r => r.Sales != 0 || r.Prior != 0)
            .OrderByDescending(r => r.Sales).ThenBy(r => r.Name)
            .Select(r => new OverviewBranch(r.Id, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), r.Prior,
                ChangePct(r.Sales, r.Prior), r.Sales > 0 && total > 0 ? Pct(r.Sales, total) : null))
            .ToList();
    }

    /// <summary>The exception queue's open items known by the period end: count, money at stake and the five largest.</summary>
    private static class Decisions
    {
        public static async Task<OverviewDecisions> Score(NpgsqlConnection conn, Guid companyId, Period p, int decimals, CancellationToken ct)
        {
            var top = (await conn.QueryAsync<DecisionDbRow>(new CommandDefinition("""
                SELECT i.id AS Id, r.code AS RuleCode, r.name AS RuleName, r.category AS Category, r.severity AS Severity,
                       i.entity_type AS EntityType, i.entity_id AS EntityId, COALESCE(i.entity_label, '') AS EntityLabel,
                       i.amount_at_stake AS AmountAtStake, to_char(i.detected_at, 'YYYY-MM-DD') AS DetectedAt,
                       COUNT(*) OVER () AS OpenCount, SUM(i.amount_at_stake) OVER () AS AtStake
                FROM exception_instance i
                JOIN exception_rule r ON r.id = i.rule_id
                WHERE i.company_id = @C AND i.status = 'OPEN' AND NOT i.is_deleted AND i.detected_at::date <= @To::date
                ORDER BY i.amount_at_stake DESC, i.detected_at DESC
                LIMIT 5
                """, new { C = companyId, To = p.ToIso }, cancellationToken: ct))).ToList();
            return new OverviewDecisions(top.Count == 0 ? 0 : (int)top[0].OpenCount,
                Math.Round(top.Count == 0 ? 0m : top[0].AtStake ?? 0m, decimals, MidpointRounding.AwayFromZero),
                top.Select(r => new OverviewDecision(r.Id, r.RuleCode ?? "", r.RuleName ?? "", r.Category ?? "",
                    r.Severity ?? "", r.EntityType ?? "", r.EntityId, r.EntityLabel ?? "", r.AmountAtStake ?? 0m, r.DetectedAt ?? ""))
                    .ToList());
        }

        private sealed class DecisionDbRow
        {
            public Guid Id { get; set; } public string? RuleCode { get; set; } public string? RuleName { get; set; }
            public string? Category { get; set; } public string? Severity { get; set; } public string? EntityType { get; set; }
            public Guid? EntityId { get; set; } public string? EntityLabel { get; set; } public decimal? AmountAtStake { get; set; }
            public string? DetectedAt { get; set; } public long OpenCount { get; set; } public decimal? AtStake { get; set; }
        }
    }
}
