/*
 * Builds the discounts, returns and customer sections of the sales management view from PostgreSQL
 * through Dapper. GetDiscounts and GetReturns query a caller-supplied source relation `src` with
 * the parameter object `args`, filtered by the shared Scope and Cur fragments. They merge the
 * results with totals already held in a SummaryRow. GetCustomers loads its rows through
 * Pg.CustomersByMode and derives share, growth, new-customer flags and a lost-customer list in
 * memory. A missing SummaryRow gives zero totals and null prior-period percentages.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Api;

internal static partial class ManagementSalesApi
{
    /// Discounts offered on trade (Discounts tab). Reads the frozen
    /// discount_excess_amount per line (no re-derivation, ledger parity),
    /// splits by salesman and by the line's discount rule, with promotions attributed
    /// from the doc (line *and* doc levels).
    public static async Task<DiscountSection> GetDiscounts(
        NpgsqlConnection conn, string src, object args, List<PerfSalesmanRow>? salesmen, SummaryRow? sr, CancellationToken ct)
    {
        // Pairs each fact line id with an upper-cased code taken from two places: the line's own
        // discount rule, and the doc's comma-separated extra 'promotions' list, trimmed with blank
        // entries dropped. For example, promotions "a, B," yields A and B. UNION drops duplicate
        // (fid, code) pairs, so a code present at both levels counts once for that line. This
        // query filters on @C, @From, @To and @Branch itself rather than through Scope, so args
        // must carry those names.
        const string attribution = "SELECT f.id AS fid, upper(dr.code) AS code\r\nFROM fact_sales_line f\r\nJOIN doc_line dl ON dl.id = f.doc_line_id\r\nJOIN discount_rule dr ON dr.id = dl.discount_rule_id\r\nWHERE f.company_id = @C AND NOT f.is_deleted AND f.doc_date BETWEEN @From::date AND @To::date\r\n  AND (@Branch::uuid IS NULL OR f.branch_id = @Branch::uuid)\r\nUNION\r\nSELECT f.id, upper(btrim(c))\r\nFROM fact_sales_line f\r\nJOIN doc d ON d.id = f.doc_id\r\nCROSS JOIN LATERAL unnest(string_to_array(COALESCE(d.extra->>'promotions', ''), ',')) AS c\r\nWHERE f.company_id = @C AND NOT f.is_deleted AND f.doc_date BETWEEN @From::date AND @To::date\r\n  AND (@Branch::uuid IS NULL OR f.branch_id = @Branch::uuid) AND btrim(c) <> ''";

        // A null list gives no rows. Zero discounts are skipped, and negative ones sort after
        // every positive one.
        var top = (salesmen ?? new List<PerfSalesmanRow>())
            .Where(s => s.Discount != 0)
            .OrderByDescending(s => s.Discount).Take(10).ToList();
        // COALESCE makes the total 0 rather than null when no line matches.
        var excess = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            $"SELECT COALESCE(SUM(f.discount_excess_amount), 0) FROM {src} f WHERE {Scope} AND {Cur}", args, flags: CommandFlags.Buffered, cancellationToken: ct));
        var excessRows = await conn.QueryAsync<(Guid? id, decimal v)>(new CommandDefinition(
            $"SELECT f.salesman_id, COALESCE(SUM(f.discount_excess_amount), 0) FROM {src} f\r\nWHERE {Scope} AND {Cur} GROUP BY f.salesman_id", args, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Lines without a salesman are keyed under Guid.Empty. The lookup below uses the same
        // fallback, so the two keys match. GROUP BY yields one row per salesman_id, which keeps
        // ToDictionary free of duplicate keys.
        var excessBy = excessRows.ToDictionary(x => x.id ?? Guid.Empty, x => x.v);

        // Rule rows = line-rule attribution plus doc-level ("extra") promotions, matched to discount_rule by code.
        var rules = (await conn.QueryAsync<RuleDbRow>(new CommandDefinition($"WITH attr AS ({attribution})\r\nSELECT a.code AS Code, COALESCE(MAX(dr.name), a.code) AS Name, MAX(dr.rule_type) AS RuleType,\r\n       COUNT(DISTINCT f.doc_id) AS Docs, COALESCE(SUM(f.net_amount), 0) AS Sales,\r\n       COALESCE(SUM(f.discount_amount), 0) AS Discount, COALESCE(SUM(f.gross_profit), 0) AS Gp\r\nFROM attr a\r\nJOIN {src} f ON f.id = a.fid\r\nLEFT JOIN discount_rule dr ON dr.company_id = @C AND upper(dr.code) = upper(a.code) AND NOT dr.is_deleted\r\nGROUP BY a.code\r\nORDER BY SUM(f.discount_amount) DESC\r\nLIMIT 15", args, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();

        // `promoted` keeps each line id once. A line carrying two codes appears under both codes
        // in the rule list but is counted once here. FILTER splits every sum between promoted and
        // other lines. Sums include returns and reversals, but the doc counts leave them out.
        var prow = await conn.QuerySingleAsync<PromoDbRow>(new CommandDefinition($"WITH attr AS ({attribution}),\r\npromoted AS (SELECT DISTINCT fid FROM attr)\r\nSELECT COALESCE(SUM(f.net_amount) FILTER (WHERE pr.fid IS NOT NULL), 0)        AS PSales,\r\n       COALESCE(SUM(f.gross_profit) FILTER (WHERE pr.fid IS NOT NULL), 0)      AS PGp,\r\n       COALESCE(SUM(f.discount_amount) FILTER (WHERE pr.fid IS NOT NULL), 0)   AS PDisc,\r\n       COALESCE(SUM(f.gross_amount) FILTER (WHERE pr.fid IS NOT NULL), 0)      AS PGross,\r\n       COUNT(DISTINCT f.doc_id) FILTER (WHERE pr.fid IS NOT NULL AND NOT f.is_return AND NOT f.is_reversal) AS PDocs,\r\n       COALESCE(SUM(f.net_amount) FILTER (WHERE pr.fid IS NULL), 0)            AS OSales,\r\n       COALESCE(SUM(f.gross_profit) FILTER (WHERE pr.fid IS NULL), 0)          AS OGp,\r\n       COALESCE(SUM(f.discount_amount) FILTER (WHERE pr.fid IS NULL), 0)       AS ODisc,\r\n       COALESCE(SUM(f.gross_amount) FILTER (WHERE pr.fid IS NULL), 0)          AS OGross,\r\n       COUNT(DISTINCT f.doc_id) FILTER (WHERE pr.fid IS NULL AND NOT f.is_return AND NOT f.is_reversal) AS ODocs\r\nFROM {src} f LEFT JOIN promoted pr ON pr.fid = f.id\r\nWHERE {Scope} AND {Cur}", args, flags: CommandFlags.Buffered, cancellationToken: ct));

        // The prior-period discount percentage is null when there is no summary or the prior gross
        // is zero.
        return new DiscountSection(
            sr?.Discount ?? 0m, sr?.Gross ?? 0m, Pct(sr?.Discount ?? 0m, sr?.Gross ?? 0m), sr == null || sr.PGross == 0 ? null : Pct(sr.PDiscount, sr.PGross), excess,
            top.Select(s => new DiscountBySalesman(s.Id, s.Name, s.Discount, s.DiscountPct, excessBy.GetValueOrDefault(s.Id ?? Guid.Empty))).ToList(),
            rules.Select(r => new DiscountByRule(r.Code, r.Name, r.RuleType, (int)r.Docs, r.Sales, r.Discount, r.Gp, Pct(r.Gp, r.Sales))).ToList(),
            new PromoEffect(prow.PSales, prow.PGp, Pct(prow.PGp, prow.PSales), prow.PDisc, Pct(prow.PDisc, prow.PGross), (int)prow.PDocs, Avg(prow.PSales, (int)prow.PDocs),
                prow.OSales, prow.OGp, Pct(prow.OGp, prow.OSales), prow.ODisc, Pct(prow.ODisc, prow.OGross), (int)prow.ODocs, Avg(prow.OSales, (int)prow.ODocs)));
    }

    /// Returns (Returns tab): totals from the SummaryRow plus the most returned items.
    public static async Task<ReturnsSection> GetReturns(
        NpgsqlConnection conn, string src, object args, SummaryRow? sr, CancellationToken ct)
    {
        // The query keeps return lines whose summed net amount is negative and reports that amount
        // as a positive value. Lines without a matching item are grouped under '-' and 'Unmapped
        // item'. At most five items are returned, largest first.
        var cur = $"SELECT COALESCE(i.code, '-'), COALESCE(i.name, 'Unmapped item'), -SUM(f.net_amount)\r\nFROM {src} f LEFT JOIN item i ON i.id = f.item_id\r\nWHERE {Scope} AND {Cur} AND f.is_return\r\nGROUP BY i.code, i.name HAVING -SUM(f.net_amount) > 0\r\nORDER BY -SUM(f.net_amount) DESC LIMIT 5";
        var items = (await conn.QueryAsync<(string code, string name, decimal amt)>(new CommandDefinition(cur, args, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        // The return rate is returned over sold. The prior-period rate is null when there is no
        // summary or nothing was sold before.
        return new ReturnsSection(sr?.Returned ?? 0m, sr?.Sold ?? 0m, Pct(sr?.Returned ?? 0m, sr?.Sold ?? 0m), sr == null || sr.PSold == 0 ? null : Pct(sr.PReturned, sr.PSold), (int)(sr?.ReturnDocs ?? 0L),
            items.Select(r => new ReturnedItem(r.code, r.name, r.amt)).ToList());
    }

    /// Who buys from us: per-customer net sales, GP, margin, documents, and the same in the prior span for growth.
    public static async Task<(IReadOnlyList<PerfCustomerRow> customers, IReadOnlyList<PerfCustomerRow> gone)> GetCustomers(
        NpgsqlConnection conn, Guid companyId, Period p, string mode, Guid? branchId, CancellationToken ct)
    {
        // Only the exact string "ledger" selects the ledger flavour, and any other mode selects
        // the other.
        var rows = await Pg.CustomersByMode(conn, companyId, p, mode == "ledger", branchId, ct);
        var totalSales = rows.Sum(r => r.Sales);
        var from = DateOnly.FromDayNumber(p.From.DayNumber);

        // A customer with no first-sale date is never counted as new.
        bool IsNew(CustomerDbRow r) => r.FirstSale is { } fs && DateOnly.FromDateTime(fs) >= from;

        // Share of total is set only when both the customer's sales and the overall total are
        // positive; otherwise it is null.
        PerfCustomerRow ToRow(CustomerDbRow r) =>
            new PerfCustomerRow(r.Id, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), (int)r.Docs,
                r.Prior, r.Sales - r.Prior, ChangePct(r.Sales, r.Prior), r.Sales > 0 && totalSales > 0 ? Pct(r.Sales, totalSales) : null,
                IsNew(r));

        var customers = rows
            .Select(ToRow)
            .ToList();
        // Lost customers are existing customers with prior sales and exactly zero current sales,
        // ten at most, ranked by prior sales. For example, Prior 500 with Sales 0 qualifies, but
        // Sales -20 from returns alone does not.
        var gone = rows.Where(r => !IsNew(r)).Where(r => r.Prior > 0 && r.Sales == 0).OrderByDescending(r => r.Prior).Take(10).Select(ToRow).ToList();
        return (customers, gone);
    }
}
