/*
 * Builds the garage overview from one connection and optional transaction, running its queries one
 * after another. It reads income and expense per month for the current month and the five before
 * it and fills months with no postings with zeros. A single totals query returns the money
 * position, stock value, low-stock count and two job-queue counts. Open garage invoices are then
 * aged from their document dates into insurer buckets. The oldest jobs that are done or invoiced
 * are listed, and everything is packed into one OverviewResult whose headline figures come from
 * the last month in the series.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One row of the ready-jobs list; the names match the aliases in readySql so Dapper can map them,
/// and Plate and PartyName are null when the left joins find no vehicle or party.
/// </summary>
public sealed record OverviewReady(Guid JobId, string DocNo, string? Plate, string? PartyName, string StateCode);

/// <summary>Business-at-a-glance (<c>garage-overview</c>) reads: the last six months' revenue/costs/profit,
/// the money position (cheques in hand included), stock value (<c>stock_ledger.value_delta</c>), low stock and the
/// operational queues.</summary>
public static class GarageOverview
{
    /// <summary>
    /// When allBranches is true the branch filter is skipped and allowed is ignored; otherwise only
    /// jobs and invoices in the allowed branches count.
    /// </summary>
    public static async Task<OverviewResult> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        DateOnly today, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // Goes back five months from the first of the current month, so a date in March gives the
        // first of October, and the series covers October through March.
        var first = new DateOnly(today.Year, today.Month, 1).AddMonths(-5);
        // Revenue counts only INCOME postings on SI and SR documents, while Costs counts every
        // EXPENSE posting; rows are keyed by the first day of their month, and months without
        // postings return no row.
        var months = (await conn.QueryAsync<MonthRow>(new CommandDefinition(
            "SELECT date_trunc('month', d.doc_date)::date AS Month,\r\n       COALESCE(SUM(CASE WHEN a.root = 'INCOME' AND d.doc_type IN ('SI', 'SR') THEN g.credit - g.debit END), 0) AS Revenue,   -- FX-A1: sales net of credit notes, the same revenue as the owner view\r\n       COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit END), 0) AS Costs\r\nFROM gl_entry g\r\nJOIN account a ON a.id = g.account_id\r\nJOIN doc d ON d.id = g.doc_id\r\nWHERE g.company_id = @CompanyId AND NOT g.is_deleted AND d.doc_date >= @First AND d.doc_date <= @Today\r\n  AND a.root IN ('INCOME', 'EXPENSE')\r\nGROUP BY 1",
            new { CompanyId = companyId, First = first.ToDateTime(TimeOnly.MinValue), Today = today.ToDateTime(TimeOnly.MinValue) },
            tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToDictionary(r => DateOnly.FromDateTime(r.Month));
        // Fills any month missing from the query with zeros so the series always has six entries;
        // Profit is Revenue minus Costs, so 1000 revenue and 400 costs give 600.
        var series = Enumerable.Range(0, 6).Select(i => first.AddMonths(i)).Select(m => months.TryGetValue(m, out var r)
            ? new OverviewMonth(m, r.Revenue, r.Costs, r.Revenue - r.Costs) : new OverviewMonth(m, 0m, 0m, 0m)).ToList();
        // Money position (incl. cheques in hand) + stock value + low stock + the garage queue counts, in one query.
        const string totalsSql = """
            SELECT
              COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND a.account_type IN ('Cash', 'Bank')), 0) AS CashBank,
              COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND a.account_type = 'PdcReceivable'), 0) AS ChequesInHand,
              COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND a.account_type = 'Receivable'), 0) AS Receivables,
              COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND a.account_type = 'Payable'), 0) AS Payables,
              COALESCE((SELECT SUM(s.value_delta) FROM stock_ledger s WHERE s.company_id = @CompanyId AND NOT s.is_deleted), 0) AS StockValue,
              (SELECT count(*)::int FROM item i
               WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.is_active AND i.reorder_level IS NOT NULL
                 AND COALESCE((SELECT SUM(s.qty_in - s.qty_out) FROM stock_ledger s WHERE s.item_id = i.id AND NOT s.is_deleted), 0)
                     <= i.reorder_level) AS LowStockItems,
              (SELECT count(*)::int FROM doc j WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted
                 AND j.status IN ('SUBMITTED','AMENDED') AND j.workflow_state = 'INTAKE'
                 AND (@AllBranches OR j.branch_id = ANY(@Allowed))) AS WaitingEstimate,
              (SELECT count(*)::int FROM doc j WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted
                 AND j.status IN ('SUBMITTED','AMENDED') AND j.workflow_state = 'AWAITING_APPROVAL'
                 AND (@AllBranches OR j.branch_id = ANY(@Allowed))) AS AwaitingApproval
            """;
        // Returns exactly one row. The money and stock sums are neither date-limited nor
        // branch-filtered; only the two queue counts use AllBranches and Allowed, which is passed
        // as an array for ANY.
        var t = await conn.QuerySingleAsync<Totals>(new CommandDefinition(totalsSql,
            new { CompanyId = companyId, AllBranches = allBranches, Allowed = allowed.ToArray() }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Receivables ageing by insurer.
        var open = await JobMoneyQueries.OpenGarageInvoicesAsync(conn, tx, companyId, allBranches, allowed, ct);
        // Skips the lookup when there are no open invoices, otherwise fetches each invoice's date
        // and party by id.
        var meta = open.Count == 0
            ? new Dictionary<Guid, OpenInvoice>()
            : (await conn.QueryAsync<OpenInvoice>(new CommandDefinition(
                "SELECT id AS Id, doc_date AS DocDate, party_id AS PartyId FROM doc WHERE id = ANY(@Ids)",
                new { Ids = open.Select(o => o.DocId).ToArray() }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
              .ToDictionary(r => r.Id);
        // Drops open invoices with no matching doc row; Days is today minus the invoice date, so
        // an invoice dated ten days ago gives 10.
        var aged = open.Where(o => meta.ContainsKey(o.DocId))
            .Select(o => (Balance: o.Outstanding, Days: today.DayNumber - DateOnly.FromDateTime(meta[o.DocId].DocDate).DayNumber, PartyId: meta[o.DocId].PartyId)).ToList();
        // Keeps the order of InsurerBuckets and reports a count and an amount for each bucket,
        // including zero for empty buckets.
        var receivablesByInsurer = GarageReportMath.InsurerBuckets.Select(b => (Bucket: b,
            Count: aged.Count(a => GarageReportMath.InsurerBucket(a.Days) == b),
            Amount: aged.Where(a => GarageReportMath.InsurerBucket(a.Days) == b).Sum(a => a.Balance))).ToList();
        // Counts distinct parties outside the "due" bucket; a null PartyId counts once as its own
        // value.
        var insurersInvoiced = aged.Where(a => GarageReportMath.InsurerBucket(a.Days) != "due").Select(a => a.PartyId).Distinct().Count();
        // Lists at most six jobs, oldest first. DocNo takes the lowest job_center code, preferring
        // non-deleted ones because false sorts first, and falls back to the job's doc_no when no
        // code exists.
        const string readySql =
            "SELECT j.id AS JobId, COALESCE(cc.code, j.doc_no) AS DocNo, v.plate_display AS Plate, p.name AS PartyName, j.workflow_state AS StateCode\r\n" +
            "FROM doc j\r\n" +
            "LEFT JOIN LATERAL (SELECT c.code FROM job_center c WHERE c.garage_job_id = j.id AND c.company_id = j.company_id\r\n" +
            "                   ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true\r\n" +
            "LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id\r\n" +
            "LEFT JOIN party p ON p.id = j.party_id\r\n" +
            "WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')\r\n" +
            "  AND j.workflow_state IN ('WORK_DONE', 'INVOICED') AND (@AllBranches OR j.branch_id = ANY(@Allowed))\r\n" +
            "ORDER BY j.doc_date, j.doc_no\r\nLIMIT 6";
        var ready = (await conn.QueryAsync<OverviewReady>(new CommandDefinition(readySql,
            new { CompanyId = companyId, AllBranches = allBranches, Allowed = allowed.ToArray() }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .AsList();
        // The last series entry is the current month up to today, so the headline figures are
        // month-to-date.
        var cur = series[^1];
        // Arguments are positional and must follow OverviewResult's constructor order, with
        // ChequesInHand last.
        return new OverviewResult(cur.Revenue, cur.Costs, cur.Profit, t.CashBank, t.Receivables, t.Payables, t.StockValue,
            series, receivablesByInsurer, insurersInvoiced, t.LowStockItems, t.WaitingEstimate, t.AwaitingApproval, ready, t.ChequesInHand);
    }

    private sealed record MonthRow(DateTime Month, decimal Revenue, decimal Costs);
    /// <summary>
    /// Property names must match the column aliases in totalsSql for Dapper to map them.
    /// </summary>
    private sealed record Totals(decimal CashBank, decimal ChequesInHand, decimal Receivables, decimal Payables, decimal StockValue,
        int LowStockItems, int WaitingEstimate, int AwaitingApproval);
    /// <summary>
    /// PartyId is nullable because an invoice doc may have no party.
    /// </summary>
    private sealed record OpenInvoice(Guid Id, DateTime DocDate, Guid? PartyId);
}
