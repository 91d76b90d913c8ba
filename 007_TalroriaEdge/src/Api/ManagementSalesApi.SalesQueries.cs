/*
 * Runs the sales reporting queries for a management view against PostgreSQL through Dapper, each
 * method returning one report section: totals, heat grid, salesmen, customers, items, trend,
 * uncosted sales and the store list. Every query reads the same connection, parameter object and
 * cancellation token, and splices in the shared SQL fragments for the fact source, the store scope
 * and the current and prior period filters. Most methods fetch raw rows and pass them to a Build
 * helper to shape the result. Each query is awaited before the next starts, so one connection is
 * never asked to run two commands at once.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class ManagementSalesApi
{
    /// <summary>
    /// One raw heat-grid bucket from the Heat query. Docs is long because PostgreSQL COUNT returns
    /// bigint.
    /// </summary>
    private sealed record HeatRow(int Dow, int Hour, decimal Sales, decimal Gp, long Docs);

    private sealed partial class SalesQueries
    {
        /// <summary>Period totals and the same figures for the prior period, over the store scope.</summary>
        internal async Task<SummaryRow> Summary()
        {
            // The WHERE clause takes every row from @PFrom to @To, so one scan covers both
            // periods. Each column then picks its own period with FILTER. COALESCE turns an empty
            // period into 0 rather than null. Returned negates return lines, whose net amounts are
            // negative, so it reads as a positive figure. Document counts leave out returns and
            // reversals, and return documents are counted separately.
            var sql = $@"SELECT COALESCE(SUM(f.net_amount)      FILTER (WHERE {Cur}), 0) AS Sales,
       COALESCE(SUM(f.gross_profit)    FILTER (WHERE {Cur}), 0) AS Gp,
       COALESCE(SUM(f.net_amount)      FILTER (WHERE {Cur} AND NOT f.is_return), 0) AS Sold,
       COALESCE(-SUM(f.net_amount)     FILTER (WHERE {Cur} AND f.is_return), 0) AS Returned,
       COALESCE(SUM(f.discount_amount) FILTER (WHERE {Cur}), 0) AS Discount,
       COALESCE(SUM(f.gross_amount)    FILTER (WHERE {Cur}), 0) AS Gross,
       COUNT(DISTINCT f.doc_id)        FILTER (WHERE {Cur} AND NOT f.is_return AND NOT f.is_reversal) AS Docs,
       COUNT(DISTINCT f.doc_id)        FILTER (WHERE {Cur} AND f.is_return AND NOT f.is_reversal) AS ReturnDocs,
       COALESCE(SUM(f.net_amount)      FILTER (WHERE {Prior}), 0) AS PSales,
       COALESCE(SUM(f.gross_profit)    FILTER (WHERE {Prior}), 0) AS PGp,
       COALESCE(SUM(f.net_amount)      FILTER (WHERE {Prior} AND NOT f.is_return), 0) AS PSold,
       COALESCE(-SUM(f.net_amount)     FILTER (WHERE {Prior} AND f.is_return), 0) AS PReturned,
       COALESCE(SUM(f.discount_amount) FILTER (WHERE {Prior}), 0) AS PDiscount,
       COALESCE(SUM(f.gross_amount)    FILTER (WHERE {Prior}), 0) AS PGross,
       COUNT(DISTINCT f.doc_id)        FILTER (WHERE {Prior} AND NOT f.is_return AND NOT f.is_reversal) AS PDocs
FROM {src} f
WHERE {Scope} AND f.doc_date BETWEEN @PFrom::date AND @To::date";
            // With no GROUP BY the aggregates always yield exactly one row, so QuerySingleAsync
            // does not fail on an empty period.
            return await conn.QuerySingleAsync<SummaryRow>(new CommandDefinition(sql, args, cancellationToken: ct));
        }

        /// <summary>The day x hour heat-grid of sales and gross profit for the period and store scope.</summary>
        internal async Task<SalesHeat> Heat()
        {
            // PostgreSQL DOW runs from 0 for Sunday to 6 for Saturday. Grouping by ordinal
            // positions 1 and 2 means one row per weekday and hour pair that has any
            // current-period rows.
            var sql = $@"SELECT EXTRACT(DOW FROM f.posted_at)::int AS Dow, EXTRACT(HOUR FROM f.posted_at)::int AS Hour,
       COALESCE(SUM(f.net_amount), 0) AS Sales, COALESCE(SUM(f.gross_profit), 0) AS Gp,
       COUNT(DISTINCT f.doc_id) FILTER (WHERE NOT f.is_return AND NOT f.is_reversal) AS Docs
FROM {src} f
WHERE {Scope} AND {Cur}
GROUP BY 1, 2";
            var rows = (await conn.QueryAsync<HeatRow>(new CommandDefinition(sql, args, cancellationToken: ct))).ToList();

            // A bucket is dropped only when both its net sales and its document count are zero. A
            // bucket holding just returns or reversals can still survive on a nonzero sales
            // figure. Cells come out sorted by weekday, then hour.
            var cells = rows.Where(r => r.Sales != 0 || r.Docs != 0)
                .OrderBy(r => r.Dow).ThenBy(r => r.Hour)
                .Select(r => new HeatCell(r.Dow, r.Hour, r.Sales, r.Gp, (int)r.Docs))
                .ToList();

            // The largest cell sales figure is sent along as the scale for the grid. It falls back
            // to 0 for an empty grid, because Max throws on an empty sequence.
            return new SalesHeat(
                cells,
                cells.Count == 0 ? 0m : cells.Max(c => c.Sales),
                "Sales and gross profit by the weekday and hour each document was posted.");
        }

        /// <summary>Sales by salesman — sales, gross profit and bill count, ranked best first, over the period.</summary>
        internal async Task<List<PerfSalesmanRow>> Salesmen()
        {
            // The LEFT JOIN keeps lines with no salesman or no matching employee. Those lines fall
            // into a null-id group shown as the fallback name.
            var sql = $@"SELECT f.salesman_id AS Id, COALESCE(e.name, 'Counter / unassigned') AS Name,
       COALESCE(SUM(f.net_amount)      FILTER (WHERE {Cur}), 0) AS Sales,
       COALESCE(SUM(f.gross_profit)    FILTER (WHERE {Cur}), 0) AS Gp,
       COUNT(DISTINCT f.doc_id)        FILTER (WHERE {Cur} AND NOT f.is_return AND NOT f.is_reversal) AS Docs,
       COALESCE(SUM(f.net_amount)      FILTER (WHERE {Prior}), 0) AS Prior,
       COALESCE(SUM(f.discount_amount) FILTER (WHERE {Cur}), 0) AS Discount,
       COALESCE(SUM(f.gross_amount)    FILTER (WHERE {Cur}), 0) AS Gross,
       COALESCE(SUM(f.discount_excess_amount) FILTER (WHERE {Cur}), 0) AS Excess
FROM {src} f LEFT JOIN employee e ON e.id = f.salesman_id
WHERE {Scope} AND f.doc_date BETWEEN @PFrom::date AND @To::date
GROUP BY f.salesman_id, e.name";
            var rows = (await conn.QueryAsync<SalesmanDbRow>(new CommandDefinition(sql, args, cancellationToken: ct))).ToList();
            // The share denominator adds up only positive salesman totals. For example, salesmen
            // at 600, 400 and -50 give a total of 1000, and the -50 salesman gets a null share.
            decimal total = rows.Where(r => r.Sales > 0).Sum(r => r.Sales);
            // A salesman appears if either period has nonzero sales, so someone with no current
            // sales but prior sales still shows and can carry a change figure. Only the 50 highest
            // by current sales are kept, after sorting.
            return rows.Where(r => r.Sales != 0 || r.Prior != 0).OrderByDescending(r => r.Sales).Take(50).Select(r => new PerfSalesmanRow(
                r.Id, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), (int)r.Docs, Avg(r.Sales, (int)r.Docs), r.Prior, ChangePct(r.Sales, r.Prior),
                r.Sales > 0 && total > 0 ? Pct(r.Sales, total) : null, r.Discount, Pct(r.Discount, r.Gross))).ToList();
        }

        /// <summary>Sales by customer — who buys how much in the period, who is new, who has slipped away.</summary>
        internal async Task<CustomerSection> Customers()
        {
            // first_sale finds each customer's earliest sale date for the whole company over all
            // dates. It ignores the store scope and leaves out deleted, return and reversal lines.
            // Rows with no party never match it, so their FirstSale stays null.
            var sql = $@"WITH first_sale AS (
  SELECT party_id, MIN(doc_date) AS d FROM fact_sales_line
  WHERE company_id = @C AND NOT is_deleted AND NOT is_return AND NOT is_reversal AND party_id IS NOT NULL
  GROUP BY party_id)
SELECT f.party_id AS Id, COALESCE(p.name, 'Walk-in / no customer') AS Name,
       COALESCE(SUM(f.net_amount)   FILTER (WHERE {Cur}), 0) AS Sales,
       COALESCE(SUM(f.gross_profit) FILTER (WHERE {Cur}), 0) AS Gp,
       COUNT(DISTINCT f.doc_id)     FILTER (WHERE {Cur} AND NOT f.is_return AND NOT f.is_reversal) AS Docs,
       COALESCE(SUM(f.net_amount)   FILTER (WHERE {Prior}), 0) AS Prior,
       MIN(fs.d) AS FirstSale
FROM {src} f
LEFT JOIN party p ON p.id = f.party_id
LEFT JOIN first_sale fs ON fs.party_id = f.party_id
WHERE {Scope} AND f.doc_date BETWEEN @PFrom::date AND @To::date
GROUP BY f.party_id, p.name";
            // MIN(fs.d) only wraps the single first-sale date per customer so it can sit beside
            // the GROUP BY. It does not pick between several dates.
            var rows = (await conn.QueryAsync<CustomerDbRow>(new CommandDefinition(sql, args, cancellationToken: ct))).ToList();
            // The current-period start and the summary sales total go to BuildCustomers. If the
            // summary row sr is null, the total falls back to 0.
            return BuildCustomers(rows, p.From, sr?.Sales ?? 0m);
        }

        /// <summary>Best sellers, categories and brands — revenue, gross profit, quantity and trend, with anything
        /// sold below cost.</summary>
        internal async Task<ItemSection> Items()
        {
            // BelowCostGp adds up current-period gross profit only for non-return lines flagged
            // below cost. Unmatched item ids keep their rows under '-' and 'Unmapped item'.
            var itemSql = $@"SELECT f.item_id AS Id, COALESCE(i.code, '-') AS Code, COALESCE(i.name, 'Unmapped item') AS Name,
       COALESCE(SUM(f.net_amount)   FILTER (WHERE {Cur}), 0) AS Sales,
       COALESCE(SUM(f.gross_profit) FILTER (WHERE {Cur}), 0) AS Gp,
       COALESCE(SUM(f.qty)          FILTER (WHERE {Cur}), 0) AS Qty,
       COALESCE(SUM(f.net_amount)   FILTER (WHERE {Prior}), 0) AS Prior,
       COALESCE(SUM(f.gross_profit) FILTER (WHERE {Cur} AND f.below_cost_flag AND NOT f.is_return), 0) AS BelowCostGp
FROM {src} f LEFT JOIN item i ON i.id = f.item_id
WHERE {Scope} AND f.doc_date BETWEEN @PFrom::date AND @To::date
GROUP BY f.item_id, i.code, i.name";
            var itemRows = (await conn.QueryAsync<ItemDbRow>(new CommandDefinition(itemSql, args, cancellationToken: ct))).ToList();

            // Categories and brands share one query shape, and each call is awaited in turn on the
            // same connection.
            var categories = await GroupSales("item_category", "category_id", "No category");
            var brands = await GroupSales("item_brand", "brand_id", "No brand");
            return BuildItems(itemRows, categories, brands, targetMargin);
        }

        /// <summary>
        /// Callers pass the lookup table, the fact column and the fallback label, which are written
        /// straight into the SQL text. The fallback sits inside single quotes, so it must not
        /// contain a quote.
        /// </summary>
        internal async Task<List<PerfGroupRow>> GroupSales(string table, string column, string fallback)
        {
            // Returns at most ten current-period groups with nonzero net sales, largest first.
            var sql = $@"SELECT f.{column} AS Id, COALESCE(g.name, '{fallback}') AS Name,
       COALESCE(SUM(f.net_amount), 0) AS Sales, COALESCE(SUM(f.gross_profit), 0) AS Gp, COALESCE(SUM(f.qty), 0) AS Qty
FROM {src} f LEFT JOIN {table} g ON g.id = f.{column}
WHERE {Scope} AND {Cur}
GROUP BY f.{column}, g.name
HAVING SUM(f.net_amount) <> 0
ORDER BY SUM(f.net_amount) DESC
LIMIT 10";
            var rs = (await conn.QueryAsync<GroupDbRow>(new CommandDefinition(sql, args, cancellationToken: ct))).ToList();
            // This total covers every group with positive sales, not just the ten returned. Shares
            // of those ten can therefore add up to less than 100.
            var totalSql = $@"SELECT COALESCE(SUM(t.s), 0) FROM (SELECT SUM(f.net_amount) AS s
FROM {src} f WHERE {Scope} AND {Cur} GROUP BY f.{column}) t WHERE t.s > 0";
            decimal total = await conn.QuerySingleAsync<decimal>(new CommandDefinition(totalSql, args, cancellationToken: ct));
            // A group with zero or negative sales, or any group when the total is 0, gets a null
            // share.
            return rs.Select(r => new PerfGroupRow(r.Id, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), r.Qty,
                    r.Sales > 0 && total > 0 ? Pct(r.Sales, total) : null)).ToList();
        }

        /// <summary>Per-salesman, per-item sales in the period.</summary>
        internal async Task<List<SalesmanItems>> ItemsBySalesman()
        {
            // Produces one row per salesman and item pair, kept if either net sales or quantity is
            // nonzero. A pair whose returns cancel its sales to zero still shows when quantity
            // remains.
            var sql = $@"SELECT f.salesman_id AS SalesmanId, COALESCE(e.name, 'Counter / unassigned') AS Salesman,
       f.item_id AS ItemId, COALESCE(i.code, '-') AS Code, COALESCE(i.name, 'Unmapped item') AS Name,
       COALESCE(SUM(f.net_amount), 0) AS Sales, COALESCE(SUM(f.gross_profit), 0) AS Gp, COALESCE(SUM(f.qty), 0) AS Qty
FROM {src} f LEFT JOIN employee e ON e.id = f.salesman_id LEFT JOIN item i ON i.id = f.item_id
WHERE {Scope} AND {Cur}
GROUP BY f.salesman_id, e.name, f.item_id, i.code, i.name
HAVING SUM(f.net_amount) <> 0 OR SUM(f.qty) <> 0";
            var rows = (await conn.QueryAsync<SalesmanItemDbRow>(new CommandDefinition(sql, args, cancellationToken: ct))).ToList();
            return BuildItemsBySalesman(rows);
        }

        /// <summary>The weekly and monthly sales trend for the store scope, ending at the chosen date.</summary>
        internal async Task<SalesTrend> Trend()
        {
            // The trend windows run back from the chosen end date rather than from the report
            // period start. The weekly and monthly windows each get their own start date.
            var weeksFrom = TrendWeeksFrom(p.To);
            var monthsFrom = TrendMonthsFrom(p.To);
            // This separate parameter object carries the two trend start dates. The shared args
            // are not used for these queries.
            var targs = new { C = companyId, Branch = branchId, WFrom = Iso(weeksFrom), MFrom = Iso(monthsFrom), To = p.ToIso };

            var weekSql = $@"SELECT f.period_week, COALESCE(SUM(f.net_amount), 0), COALESCE(SUM(f.gross_profit), 0),
       COUNT(DISTINCT f.doc_id) FILTER (WHERE NOT f.is_return AND NOT f.is_reversal)
FROM {src} f WHERE {Scope} AND f.doc_date BETWEEN @WFrom::date AND @To::date GROUP BY f.period_week";
            // Dapper maps the unnamed columns into the tuple by position. Grouping by period_week
            // keeps the dictionary keys unique, so ToDictionary does not throw on a duplicate key.
            var weeklyRows = (await conn.QueryAsync<(string Key, decimal Sales, decimal Gp, long Docs)>(new CommandDefinition(weekSql, targs, cancellationToken: ct))).ToDictionary(x => x.Key);

            var monthSql = $@"SELECT f.period_month, COALESCE(SUM(f.net_amount), 0), COALESCE(SUM(f.gross_profit), 0),
       COUNT(DISTINCT f.doc_id) FILTER (WHERE NOT f.is_return AND NOT f.is_reversal)
FROM {src} f WHERE {Scope} AND f.doc_date BETWEEN @MFrom::date AND @To::date GROUP BY f.period_month";
            var monthlyRows = (await conn.QueryAsync<(string Key, decimal Sales, decimal Gp, long Docs)>(new CommandDefinition(monthSql, targs, cancellationToken: ct))).ToDictionary(x => x.Key);

            // BuildTrend receives the end date with both keyed lookups, so it can place each week
            // or month by its key.
            return BuildTrend(p.To, weeklyRows, monthlyRows);
        }

        /// <summary>Stock items sold in the period whose cost is missing or not yet settled by a purchase.</summary>
        internal async Task<SoldNoCost> SoldNoCost()
        {
            bool live = basis == "live";
            // In live mode a line counts when it sold a quantity and still has an unsettled cost
            // share. Otherwise it counts when it sold a quantity with zero total cost.
            var hit = live ? "qty > 0 AND share > 0" : "qty > 0 AND cost = 0";
            // Live mode weights quantity and net by the share. For example, a line with qty 4, net
            // 100 and share 0.25 adds 1 to the quantity and 25 to the net. Otherwise the sums are
            // unweighted.
            var weight = live ? "* share" : "";
            // The CTE first folds fact rows into one row per document line, keeping only
            // current-period, non-return STOCK items in scope. Outside live mode, share is a
            // constant 0 so the column list keeps the same shape.
            var sql = $@"WITH l AS (
  SELECT f.doc_line_id, SUM(f.qty) AS qty, SUM(f.cost_amount) AS cost, SUM(f.net_amount) AS net
         {(live ? ", MAX(f.unsettled_share) AS share" : ", 0::numeric AS share")}
  FROM {src} f JOIN item i ON i.id = f.item_id AND i.item_type = 'STOCK'
  WHERE {Scope} AND {Cur} AND NOT f.is_return
  GROUP BY f.doc_line_id)
SELECT COUNT(*) FILTER (WHERE {hit}),
       COALESCE(SUM(qty {weight}) FILTER (WHERE {hit}), 0),
       COALESCE(SUM(net {weight}) FILTER (WHERE {hit}), 0)
FROM l";
            // The single aggregate row arrives as a positional tuple of line count, quantity and
            // net.
            var (lines, qty, net) = await conn.QuerySingleAsync<(long, decimal, decimal)>(new CommandDefinition(sql, args, cancellationToken: ct));
            // The note attached to the result describes whichever basis was used.
            return new SoldNoCost((int)lines, qty, net, basis, live
                ? "Stock items sold before any purchase settled them: their cost is provisional (running average, last cost or the item's own cost) until the purchase is entered."
                : "Stock items posted with no cost (nothing in stock and no cost known when they were sold).");
        }

        /// <summary>The company's stores, by name.</summary>
        internal async Task<List<BranchOption>> Branches()
        {
            // This query filters only on company id @C from the shared args and lists non-deleted
            // stores in name order.
            var rows = await conn.QueryAsync<(Guid Id, string Name)>(new CommandDefinition(
                "SELECT id, name FROM branch WHERE company_id = @C AND NOT is_deleted ORDER BY name", args, cancellationToken: ct));
            return rows.Select(b => new BranchOption(b.Id, b.Name)).ToList();
        }
    }
}
