/*
 * Builds one row per customer party for GetCustomers by choosing between two SQL texts on the
 * ledger flag, running it with one shared argument object and mapping the columns to
 * CustomerDbRow. Both texts scan once, from the prior period's start to the current end, and split
 * current and prior figures with FILTER clauses. Both take each customer's first sale from the
 * company's whole history, with no branch limit. The fact text relies on the Cur, Prior and Scope
 * fragments, while the ledger text writes its company and branch conditions out itself.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

internal static partial class ManagementSalesApi
{
    /// <summary>Per-customer queries GetCustomers reads (written from that caller).</summary>
    private static class Pg
    {
        /// <summary>
        /// Per customer: net sales, gross profit and sale documents in the period, sales in the prior
        /// period and the first sale ever. From the sales facts, or with <paramref name="ledger"/> from
        /// the ledger: sales and sales-return accounts (credit - debit) less the cost of sales posted on
        /// the same documents, by the document's party.
        /// </summary>
        public static async Task<List<CustomerDbRow>> CustomersByMode(NpgsqlConnection conn, Guid companyId, Period p,
            bool ledger, Guid? branchId, CancellationToken ct)
        {
            // Dates are passed as ISO strings and cast to date in the SQL. A null Branch switches
            // off the ledger text's branch condition.
            var args = new { C = companyId, From = p.FromIso, To = p.ToIso, PFrom = p.PriorFromIso, PTo = p.PriorToIso, Branch = branchId };
            // In the ledger text a line's sales are credit minus debit on Sales and SalesReturns
            // accounts, and its cost is debit minus credit on COGS. A document crediting 100 to
            // Sales and debiting 60 to COGS therefore gives 40 of gross profit. Only SI and POS
            // documents count as bills, and HAVING drops parties whose sales and cost both net to
            // zero over the whole window.
            var sql = ledger ? """
                WITH first_sale AS (
                  SELECT party_id, MIN(doc_date) AS d FROM doc
                  WHERE company_id = @C AND doc_type = 'SI' AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted AND party_id IS NOT NULL
                  GROUP BY party_id),
                lines AS (
                  SELECT d.id AS doc_id, d.doc_type, d.party_id, d.doc_date,
                         CASE WHEN a.account_type IN ('Sales','SalesReturns') THEN g.credit - g.debit ELSE 0 END AS sales,
                         CASE WHEN a.account_type = 'COGS' THEN g.debit - g.credit ELSE 0 END AS cost
                  FROM gl_entry g
                  JOIN account a ON a.id = g.account_id AND a.account_type IN ('Sales','SalesReturns','COGS')
                  JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted
                  WHERE g.company_id = @C AND NOT g.is_deleted AND d.doc_date BETWEEN @PFrom::date AND @To::date
                    AND (@Branch::uuid IS NULL OR d.branch_id = @Branch::uuid))
                SELECT l.party_id AS Id, COALESCE(pt.name, 'Walk-in / no customer') AS Name,
                       COALESCE(SUM(l.sales) FILTER (WHERE l.doc_date BETWEEN @From::date AND @To::date), 0) AS Sales,
                       COALESCE(SUM(l.sales - l.cost) FILTER (WHERE l.doc_date BETWEEN @From::date AND @To::date), 0) AS Gp,
                       COUNT(DISTINCT l.doc_id) FILTER (WHERE l.doc_date BETWEEN @From::date AND @To::date AND l.doc_type IN ('SI','POS')) AS Docs,
                       COALESCE(SUM(l.sales) FILTER (WHERE l.doc_date BETWEEN @PFrom::date AND @PTo::date), 0) AS Prior,
                       MIN(fs.d) AS FirstSale
                FROM lines l
                LEFT JOIN party pt ON pt.id = l.party_id
                LEFT JOIN first_sale fs ON fs.party_id = l.party_id
                GROUP BY l.party_id, pt.name
                HAVING SUM(l.sales) <> 0 OR SUM(l.cost) <> 0
                """ : $@"WITH first_sale AS (
  SELECT party_id, MIN(doc_date) AS d FROM fact_sales_line
  WHERE company_id = @C AND NOT is_deleted AND NOT is_return AND NOT is_reversal AND party_id IS NOT NULL
  GROUP BY party_id)
SELECT f.party_id AS Id, COALESCE(pt.name, 'Walk-in / no customer') AS Name,
       COALESCE(SUM(f.net_amount)   FILTER (WHERE {Cur}), 0) AS Sales,
       COALESCE(SUM(f.gross_profit) FILTER (WHERE {Cur}), 0) AS Gp,
       COUNT(DISTINCT f.doc_id)     FILTER (WHERE {Cur} AND NOT f.is_return AND NOT f.is_reversal) AS Docs,
       COALESCE(SUM(f.net_amount)   FILTER (WHERE {Prior}), 0) AS Prior,
       MIN(fs.d) AS FirstSale
FROM fact_sales_line f
LEFT JOIN party pt ON pt.id = f.party_id
LEFT JOIN first_sale fs ON fs.party_id = f.party_id
WHERE {Scope} AND f.doc_date BETWEEN @PFrom::date AND @To::date
GROUP BY f.party_id, pt.name";
            // The cancellation token is carried in the CommandDefinition, and the rows are
            // materialised into a list before returning.
            return (await conn.QueryAsync<CustomerDbRow>(new CommandDefinition(sql, args, cancellationToken: ct))).ToList();
        }
    }
}
