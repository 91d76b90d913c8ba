using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// What a job's books say it cost — the figures a fitter and the owner agree
/// on (REPORTING-SUITE, section 5): the shop's expense everywhere — parts are
/// COGS AND ONE bucket for the rest.
/// </summary>
public sealed record JobLedgerCost(Guid JobId,
    decimal PartsCogs, decimal Materials, decimal Subwork, decimal Bought,
    decimal Expenses, decimal LineTagged)
{
    /// <summary>What the PARTS cost the shop — their stock cost plus the materials booked to the job.</summary>
    public decimal PartsCost => PartsCogs + Materials;

    /// <summary>What the REST cost the shop — sub-work, bought-in work and other expenses.</summary>
    public decimal OtherCost => Subwork + Bought + Expenses;

    /// <summary>
    /// Total leaves out LineTagged: tagged-line amounts are already inside Subwork and Bought, so
    /// LineTagged is a breakdown, not a further cost.
    /// </summary>
    public decimal Total => PartsCost + OtherCost;

    /// <summary>
    /// What a job's books hold when it HAS none — all zeros, the truthful answer,
    /// not a defect.
    /// </summary>
    public static JobLedgerCost Empty(Guid jobId) =>
        new(jobId, 0m, 0m, 0m, 0m, 0m, 0m);
}

/// <summary>
/// Each job's cost off its own books: one posted pass over gl_entry, read where
/// the entries ARE (job_center), together with the bought lines that name a job
/// by its code.
/// </summary>
public static class GarageJobLedgerCost
{
    /// <summary>
    /// Expense-account amounts are debit minus credit, so a reversal or credit note lowers the
    /// job's cost and a bucket can go negative. Sales invoices (SI) count only through COGS;
    /// adjustments (ADJ) go to Materials; purchase invoices (PI) split between Subwork and Bought
    /// by whether the bill holds a sub-work item; every other document type goes to Expenses.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, JobLedgerCost>> LoadManyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        // Duplicate ids are dropped before both the map and the SQL parameter, so a repeated id is
        // neither double-loaded nor rejected as a duplicate key.
        var ids = jobIds.Distinct().ToArray();
        // Every requested job gets an entry, so a job with no rows reads as all zeros rather than
        // being absent from the dictionary.
        var result = ids.ToDictionary(id => id, JobLedgerCost.Empty);
        if (ids.Length == 0) return result;

        // TWO kinds of entry, each counted ONCE: the books' own lines (r); and a bought
        // bill line that names a job by its code in extra->>'jobCenterCode' (lx) — added
        // to that job when the bill's books are not its own, and taken back off (sign
        // flipped) the job whose books carry a line that names another job. The sub-work
        // test is sub's, in r; for lx it runs on the line's own item.
        // d.currency = co.base_currency: carry the company's money only — the same default currency filter every money report in the module applies
        string sql =
            @$"WITH c AS (SELECT id, code, garage_job_id AS job_id FROM job_center
           WHERE company_id = @CompanyId AND garage_job_id = ANY(@JobIds) AND NOT is_deleted),
r AS (
  SELECT c.job_id, g.doc_id, d.doc_type, a.account_type, g.debit - g.credit AS amt
  FROM gl_entry g
  JOIN c ON c.id = g.job_center_id
  JOIN account a ON a.id = g.account_id AND a.root = 'EXPENSE'
  JOIN doc d ON d.id = g.doc_id
  WHERE g.company_id = @CompanyId AND NOT g.is_deleted),
sub AS (
  SELECT DISTINCT l.doc_id FROM doc_line l
  JOIN item i ON i.id = l.item_id LEFT JOIN item_group g ON g.id = i.group_id
  WHERE l.doc_id IN (SELECT doc_id FROM r WHERE doc_type = 'PI') AND NOT l.is_deleted
    AND {JobDocumentsReader.IsSubworkItemSql("i", "g")}),
lines AS (
  SELECT l.id, l.doc_id, NULLIF(l.extra->>'jobCenterCode', '') AS code, l.line_total - l.vat_amt AS net,
         COALESCE({JobDocumentsReader.IsSubworkItemSql("i", "g")}, false) AS is_sub
  FROM doc_line l
  JOIN doc d ON d.id = l.doc_id AND d.company_id = @CompanyId AND d.doc_type = 'PI'
            AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  JOIN company co ON co.id = d.company_id AND d.currency = co.base_currency
  LEFT JOIN item i ON i.id = l.item_id LEFT JOIN item_group g ON g.id = i.group_id
  WHERE NOT l.is_deleted AND COALESCE(i.item_type, 'SERVICE') <> 'STOCK' AND NULLIF(l.extra->>'jobCenterCode', '') IS NOT NULL),
lx AS (
  -- bought for THIS job on a bill whose books are not this job's
  SELECT c.job_id, ln.net AS amt, ln.is_sub FROM lines ln JOIN c ON c.code = ln.code
  WHERE NOT EXISTS (SELECT 1 FROM r WHERE r.job_id = c.job_id AND r.doc_id = ln.doc_id)
  UNION ALL
  -- bought for ANOTHER job on a bill whose books are this job's
  SELECT rr.job_id, -ln.net, rr.doc_id IN (SELECT doc_id FROM sub)
  FROM lines ln JOIN (SELECT DISTINCT job_id, doc_id FROM r) rr ON rr.doc_id = ln.doc_id
  WHERE ln.code NOT IN (SELECT code FROM c WHERE c.job_id = rr.job_id))
SELECT j.job_id AS JobId,
       COALESCE((SELECT SUM(amt) FROM r WHERE r.job_id = j.job_id AND account_type = 'COGS'), 0) AS PartsCogs,
       COALESCE((SELECT SUM(amt) FROM r WHERE r.job_id = j.job_id AND account_type IS DISTINCT FROM 'COGS' AND doc_type = 'ADJ'), 0) AS Materials,
       COALESCE((SELECT SUM(amt) FROM r WHERE r.job_id = j.job_id AND account_type IS DISTINCT FROM 'COGS' AND doc_type = 'PI'
                                              AND doc_id IN (SELECT doc_id FROM sub)), 0)
         + COALESCE((SELECT SUM(amt) FROM lx WHERE lx.job_id = j.job_id AND is_sub), 0) AS Subwork,
       COALESCE((SELECT SUM(amt) FROM r WHERE r.job_id = j.job_id AND account_type IS DISTINCT FROM 'COGS' AND doc_type = 'PI'
                                              AND doc_id NOT IN (SELECT doc_id FROM sub)), 0)
         + COALESCE((SELECT SUM(amt) FROM lx WHERE lx.job_id = j.job_id AND NOT is_sub), 0) AS Bought,
       COALESCE((SELECT SUM(amt) FROM r WHERE r.job_id = j.job_id AND account_type IS DISTINCT FROM 'COGS'
                                              AND doc_type NOT IN ('SI', 'ADJ', 'PI')), 0) AS Expenses,
       COALESCE((SELECT SUM(amt) FROM lx WHERE lx.job_id = j.job_id), 0) AS LineTagged
FROM (SELECT DISTINCT job_id FROM c) j";

        // Runs inside the caller's transaction so the figures match whatever else that transaction
        // reads.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(sql,
            new { CompanyId = companyId, JobIds = ids }, transaction: tx, cancellationToken: ct));
        // Rows come back only for jobs with a live job_center row; other ids keep their zero
        // entry.
        foreach (var row in rows)
            result[row.JobId] = new JobLedgerCost(row.JobId,
                row.PartsCogs, row.Materials, row.Subwork, row.Bought, row.Expenses, row.LineTagged);
        return result;
    }

    private sealed class Row
    {
        public Guid JobId { get; set; }
        public decimal PartsCogs { get; set; }
        public decimal Materials { get; set; }
        public decimal Subwork { get; set; }
        public decimal Bought { get; set; }
        public decimal Expenses { get; set; }
        public decimal LineTagged { get; set; }
    }
}
