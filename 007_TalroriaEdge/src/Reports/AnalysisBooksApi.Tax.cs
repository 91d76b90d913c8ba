/*
 * Builds the VAT analysis report for a date range. After a feature gate and a range check, it
 * opens a connection scoped to the company and branches and runs one grouping-sets query over VAT
 * entries. The returned rows carry Dim and Direction tags, and in-memory LINQ slices them into
 * headline figures and chart blocks. A second query totals the VAT-account postings in the general
 * ledger for the same range and branches, so the return can be compared with the ledgers. BoxName
 * labels the box breakdown, and the result is flagged empty when the first query returned no rows.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class AnalysisBooksApi
{
    /// <summary>
    /// VAT for a period: output against input VAT by tax code, the net trend,
    /// the VAT 201 box breakdown and the biggest customers / suppliers, with the
    /// return cross-checked against the VAT ledgers.
    /// </summary>
    public static async Task<IResult> TaxAsync(string? from, string? to, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } denied) return denied;
        var (f, t, err) = Range(from, to);
        if (err is not null) return ApiErrors.Validation(err);
        var o = await OpenAsync(db, scope, ct: ct);
        // Taking ownership of the connection before checking o.Error means it is disposed on the
        // error path as well.
        await using var conn = o.Conn;
        if (o.Error is IResult e) return e;

        // keys drives the trend below, so periods with no VAT rows still appear with zeros, and
        // daily switches between day and month buckets.
        var (keys, daily) = An.Periods(f, t);
        var args = new
        {
            o.CompanyId,
            From = Iso(f),
            To = Iso(t),
            BranchCodes = o.Branches,
        };

        // The CTE flattens each VAT entry with its tax code, period, box and party, and GROUPING
        // SETS then yields five aggregates per direction in one pass. The CASE tests sets in
        // order, and GROUPING(...) = 0 marks the columns a row was grouped on. The direction-only
        // set matches no test and becomes 'all'. COALESCE then lifts that set's one non-null
        // column into Key and Label, and an entry with no box lands under key '0'.
        var sql = $@"WITH x AS (
    SELECT v.direction, COALESCE(tc.code, '') AS tcode, COALESCE(NULLIF(tc.name, ''), NULLIF(tc.code, ''), 'No tax code') AS tlabel, COALESCE(tc.rate, 0) AS rate,
           {An.PeriodSql("d.doc_date", daily)} AS period, COALESCE(v.vat201_box, 0)::text AS box,
           COALESCE(p.code, '') AS pcode, COALESCE(p.name, 'No party') AS pname, v.taxable, v.vat, d.id AS doc_id
    FROM vat_entry v
    JOIN doc d ON d.id = v.doc_id
    LEFT JOIN tax_code tc ON tc.id = v.tax_code_id
    LEFT JOIN party p ON p.id = d.party_id
    WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date AND {DocBranch}
)
SELECT CASE WHEN GROUPING(tcode, tlabel, rate) = 0 THEN 'tax' WHEN GROUPING(period) = 0 THEN 'period' WHEN GROUPING(box) = 0 THEN 'box'
            WHEN GROUPING(pcode, pname) = 0 THEN 'party' ELSE 'all' END AS Dim,
       direction AS Direction,
       COALESCE(tcode, period, box, pcode, '') AS ""Key"", COALESCE(tlabel, period, box, pname, '') AS Label, COALESCE(rate, 0) AS Rate,
       COALESCE(SUM(taxable), 0) AS Taxable, COALESCE(SUM(vat), 0) AS Vat, COUNT(DISTINCT doc_id)::int AS Docs
FROM x
GROUP BY GROUPING SETS ((direction, tcode, tlabel, rate), (direction, period), (direction, box), (direction, pcode, pname), (direction))";
        var rows = (await conn.QueryAsync<VRow>(new CommandDefinition(sql, args, cancellationToken: ct))).AsList();

        // Every sum must filter on one Dim, because each VAT entry is counted once in every
        // grouping set, so summing across dims would count it five times. A null key sums every
        // row of that dim and direction.
        decimal SumVat(string dim, string direction, string? key) =>
            rows.Where(r => r.Dim == dim && r.Direction == direction && (key is null || r.Key == key)).Sum(r => r.Vat);

        // The 'all' set has one row per direction, so these give the period totals straight from
        // the database.
        var outVat = SumVat("all", "OUTPUT", null);
        var inVat = SumVat("all", "INPUT", null);
        var outTax = rows.Where(r => r.Dim == "all" && r.Direction == "OUTPUT").Sum(r => r.Taxable);
        var inTax = rows.Where(r => r.Dim == "all" && r.Direction == "INPUT").Sum(r => r.Taxable);

        // Cross-check against the ledger VAT balances, which are independent of the VAT-entry rows.
        var (gOut, gIn) = await conn.QuerySingleAsync<(decimal Out, decimal In)>(new CommandDefinition(
            @"SELECT COALESCE(SUM(g.credit - g.debit) FILTER (WHERE a.account_type = 'VatOutput'), 0), COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.account_type = 'VatInput'), 0)
FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date AND (@BranchCodes::text[] IS NULL
 OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  AND a.account_type IN ('VatOutput', 'VatInput') AND d.doc_type NOT IN ('YEC', 'AOB')",
            args, cancellationToken: ct));
        // A positive net is payable and shown in the bad tone, and a negative one is shown as a
        // refundable absolute value. For example, output 300 and input 500 give net -200, shown as
        // 200 refundable. Zero reads as payable with the good tone.
        var net = outVat - inVat;
        var figures = new List<AnFigure>
        {
            new("out", "Output VAT (due)", An.R2(outVat), "money", $"on {An.R2(outTax):N2} taxable"),
            new("in", "Input VAT (recoverable)", An.R2(inVat), "money", $"on {An.R2(inTax):N2} taxable"),
            new("net", net >= 0 ? "Net VAT payable" : "Net VAT refundable", An.R2(Math.Abs(net)), "money", Tone: net > 0 ? "bad" : "good"),
            new("eff", "Output VAT as % of taxable sales", An.PctOf(outVat, outTax), "pct"),
            new("ledger", "Return against ledger difference", An.R2(outVat - gOut - (inVat - gIn)), "money", "VAT 201 rows less the VAT ledgers", Math.Abs(outVat - gOut - (inVat - gIn)) > 0.01m ? "bad" : "good"),
        };

        var blocks = new List<AnBlock>();
        // Distinct merges the OUTPUT and INPUT rows of one tax code into a single chart row. The
        // values run output VAT, input VAT, taxable sales and taxable purchases, sorted by
        // combined VAT, highest first.
        var rateRows = rows.Where(r => r.Dim == "tax").Select(r => (r.Key, r.Label, r.Rate)).Distinct().ToList()
            .Select(g => An.Row(g.Key, g.Label,
                [
                    SumVat("tax", "OUTPUT", g.Key),
                    SumVat("tax", "INPUT", g.Key),
                    rows.Where(r => r.Dim == "tax" && r.Direction == "OUTPUT" && r.Key == g.Key).Sum(r => r.Taxable),
                    rows.Where(r => r.Dim == "tax" && r.Direction == "INPUT" && r.Key == g.Key).Sum(r => r.Taxable),
                ], null, null))
            .OrderByDescending(r => r.Values[0] + r.Values[1]).ToList();
        blocks.Add(An.Block("by-rate", "Output against input VAT by tax code", "column", ["Output VAT", "Input VAT", "Taxable sales", "Taxable purchases"], ["money", "money", "money", "money"],
            rateRows, plot: 2));
        var trend = keys.Select(p =>
        {
            var pOut = SumVat("period", "OUTPUT", p);
            var pIn = SumVat("period", "INPUT", p);
            return An.Row(p, An.FmtBucket(p, daily), [pOut, pIn, pOut - pIn], null, null);
        }).ToList();
        blocks.Add(An.Block("trend", daily ? "VAT by day" : "VAT by month", "column", ["Output VAT", "Input VAT", "Net payable"], ["money", "money", "money"], trend, plot: 2));
        // This reuses the third trend value (net), and the overall net is its only total.
        blocks.Add(new AnBlock("net-trend", "Net VAT payable", "line", ["Net payable"], ["money"], 1, trend.Select(r => An.Row(r.Key, r.Label, [r.Values[2]])).ToList(), [An.R2(net)], "Output VAT less input VAT in each period; negative means refundable."));
        // The key joins direction and box because one box number such as '0' can occur for both
        // directions. Output rows come first, then rows sort numerically, so "10" follows "9";
        // non-numeric keys sort as 99.
        var boxes = rows.Where(r => r.Dim == "box").Select(r => (r.Direction, r.Key)).Distinct().ToList()
            .OrderBy(x => x.Direction == "OUTPUT" ? 0 : 1).ThenBy(x => int.TryParse(x.Key, out var b) ? b : 99)
            .Select(x => An.Row(x.Direction + "|" + x.Key, BoxName(x.Direction, x.Key),
                [
                    SumVat("box", x.Direction, x.Key),
                    rows.Where(r => r.Dim == "box" && r.Direction == x.Direction && r.Key == x.Key).Sum(r => r.Taxable),
                ], null, null)).ToList();
        // The with expression replaces the Totals that An.Block produced with an empty list.
        blocks.Add(An.Block("by-box", "By VAT 201 box", "bars", ["VAT", "Taxable value"], ["money", "money"], boxes, plot: 1) with { Totals = [] });
        foreach (var (dir, by, title) in new[] { ("OUTPUT", "top-customers", "Output VAT by customer"), ("INPUT", "top-suppliers", "Input VAT by supplier") })
        {
            // Party rows with zero VAT and zero taxable value are dropped. Code and label together
            // form the row key because every party-less entry shares the empty code. Rows with an
            // empty code get no party link or id, and An.Top keeps ten.
            var list = rows.Where(r => r.Dim == "party" && r.Direction == dir && (r.Vat != 0 || r.Taxable != 0))
                .Select(r => An.Row(r.Key + "|" + r.Label, r.Label, [r.Vat, r.Taxable], string.IsNullOrEmpty(r.Key) ? null : "party:" + r.Key, string.IsNullOrEmpty(r.Key) ? null : r.Key));
            blocks.Add(An.Block(by, title, "bars", ["VAT", "Taxable value"], ["money", "money"], An.Top(list, 10), plot: 1));
        }

        // The empty flag reflects only the VAT-entry query, so ledger postings alone do not clear
        // it.
        return Results.Ok(new AnResult("TAX", Iso(f), Iso(t), figures, blocks, rows.Count == 0));
    }

    /// <summary>
    /// Pairs outside the listed ones fall back to "Box n". Box "0" is the SQL default for entries
    /// without a box, whatever the direction.
    /// </summary>
    private static string BoxName(string direction, string box) => (direction, box) switch
    {
        ("OUTPUT", "1") => "Box 1 Standard rated supplies",
        ("OUTPUT", "3") => "Box 3 Reverse charge supplies",
        ("OUTPUT", "4") => "Box 4 Zero rated supplies",
        ("OUTPUT", "5") => "Box 5 Exempt supplies",
        ("OUTPUT", "6") => "Box 6 Goods imported",
        ("OUTPUT", "7") => "Box 7 Import adjustments",
        ("INPUT", "9") => "Box 9 Standard rated expenses",
        ("INPUT", "10") => "Box 10 Reverse charge expenses",
        (_, "0") => "No VAT 201 box",
        _ => "Box " + box
    };
}
