/*
 * Builds the sales or purchase trade analysis. TradeAsync checks the feature gate, validates the
 * date range, opens a connection scoped to a company and its branches, and runs one grouping-sets
 * query. That query returns the totals for every dimension in a single row set, with each row
 * tagged by Dim. Cost columns are zeroed unless the caller may see cost, and the rows are then
 * shaped into headline figures and chart blocks. The rest of the file holds small row builders for
 * ledger, party and stock rows, plain row classes, and the banding of items by margin.
 */
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class AnalysisBooksApi
{
    // A non-current liability by ledger name — a long-term loan, gratuity or end-of-service provision.
    private static readonly Regex NonCurrentLiability = new Regex("gratuity|loan|long|end of service", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static async Task<IResult> TradeAsync(string? side, string? from, string? to, string? party, string? item, string? salesman,
        string? group, string? brand, string? area, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Only a side of "PURCHASE", in any letter case, selects purchases; null, empty or any
        // other value means sales.
        bool sales = !string.Equals(side, "PURCHASE", StringComparison.OrdinalIgnoreCase);
        if (ApiErrors.FeatureGate(ent, sales ? Feature.Sales : Feature.Purchases) is { } gated) return gated;

        // Range either yields the bounds or an error message, and the validation error is returned
        // before any database work.
        var (f, t, err) = Range(from, to);
        if (err is not null) return ApiErrors.Validation(err);

        var op = await OpenAsync(db, scope, null, ct);
        // The connection goes under await using before the error check, so it is disposed on the
        // early return as well.
        await using var conn = op.Conn;
        if (op.Error is not null) return op.Error;
        // Cost, and with it every gross-profit figure and block, is only ever shown on the sales
        // side, and then only when the scope may see cost.
        bool costVisible = sales && await ReportSecurity.CanSeeCostAsync(scope, ct);
        // keys lists every period label in the range, and daily chooses day or month buckets; the
        // same flag drives the SQL period expression, so the query's period values match these
        // keys.
        var (keys, daily) = An.Periods(f, t);
        var p = new
        {
            companyId = op.CompanyId, from = Iso(f), to = Iso(t),
            party = N(party), item = N(item), salesman = N(salesman), Group = N(group), brand = N(brand), area = N(area), BranchCodes = op.Branches,
            CostAsOf = (DateTime?)null
        };
        // This literal is spliced into the SQL as the label for facts with no party name; party
        // filters and other user values travel as parameters instead.
        string party0 = sales ? "Cash customer" : "Unassigned supplier";
        // Each grouping set yields rows where only its own columns are non-null, so the CASE tags
        // the set by checking GROUPING in order, and the COALESCEs pick whichever dimension is
        // present; the empty set gives the 'all' total. Items without an id are keyed by 'd:' plus
        // their name, while parties and salesmen without an id all share the key ''. Docs and
        // RetDocs count distinct invoice and return documents, and credit notes add amount and tax
        // but no document count.
        string sql = $@"{TradeFacts.Cte(sales)},
x AS (
    SELECT f.kind, f.doc_id, f.qty, f.amount, f.tax, f.cost,
           {An.PeriodSql("f.doc_date", daily)} AS period,
           COALESCE(f.party_id::text, '') AS party_key, f.party_code AS party_code, COALESCE(NULLIF(f.party_name, ''), '{party0}') AS party_label,
           COALESCE(f.item_id::text, 'd:' || f.item_name) AS item_key, f.item_code AS item_code, COALESCE(NULLIF(f.item_name, ''), 'No item') AS item_label,
           f.group_code AS group_key, COALESCE(NULLIF(f.group_name, ''), 'No group') AS group_label,
           f.brand_code AS brand_key, COALESCE(NULLIF(f.brand_name, ''), 'No brand') AS brand_label,
           COALESCE(f.salesman_id::text, '') AS sm_key, f.salesman_code AS sm_code, COALESCE(NULLIF(f.salesman_name, ''), 'No salesman') AS sm_label,
           COALESCE(NULLIF(f.branch_name, ''), 'No branch') AS br_label,
           f.tax_code AS tax_key, COALESCE(NULLIF(f.tax_name, ''), NULLIF(f.tax_code, ''), 'No tax') AS tax_label
    FROM facts f
)
SELECT CASE WHEN GROUPING(period) = 0 THEN 'period'
            WHEN GROUPING(party_key, party_code, party_label) = 0 THEN 'party'
            WHEN GROUPING(item_key, item_code, item_label) = 0 THEN 'item'
            WHEN GROUPING(group_key, group_label) = 0 THEN 'group'
            WHEN GROUPING(brand_key, brand_label) = 0 THEN 'brand'
            WHEN GROUPING(sm_key, sm_code, sm_label) = 0 THEN 'salesman'
            WHEN GROUPING(br_label) = 0 THEN 'branch'
            WHEN GROUPING(tax_key, tax_label) = 0 THEN 'tax' ELSE 'all' END AS Dim,
       COALESCE(period, party_key, item_key, group_key, brand_key, sm_key, br_label, tax_key, '') AS ""Key"",
       COALESCE(party_code, item_code, sm_code, group_key, brand_key, '') AS Code,
       COALESCE(period, party_label, item_label, group_label, brand_label, sm_label, br_label, tax_label, '') AS Label,
       COUNT(DISTINCT doc_id) FILTER (WHERE kind = 'INV')::int AS Docs,
       COUNT(DISTINCT doc_id) FILTER (WHERE kind = 'RET')::int AS RetDocs,
       COALESCE(SUM(amount) FILTER (WHERE kind = 'INV'), 0) AS Inv,
       COALESCE(SUM(amount) FILTER (WHERE kind = 'RET'), 0) AS Ret,
       COALESCE(SUM(amount) FILTER (WHERE kind = 'CN'), 0) AS Cn,
       COALESCE(SUM(tax) FILTER (WHERE kind = 'INV'), 0) AS TaxInv,
       COALESCE(SUM(tax) FILTER (WHERE kind = 'RET'), 0) AS TaxRet,
       COALESCE(SUM(tax) FILTER (WHERE kind = 'CN'), 0) AS TaxCn,
       COALESCE(SUM(cost) FILTER (WHERE kind = 'INV'), 0) AS CostInv,
       COALESCE(SUM(cost) FILTER (WHERE kind = 'RET'), 0) AS CostRet,
       COALESCE(SUM(qty) FILTER (WHERE kind = 'INV'), 0) AS QtyInv,
       COALESCE(SUM(qty) FILTER (WHERE kind = 'RET'), 0) AS QtyRet
FROM x
GROUP BY GROUPING SETS ((period), (party_key, party_code, party_label), (item_key, item_code, item_label), (group_key, group_label),
                        (brand_key, brand_label), (sm_key, sm_code, sm_label), (br_label), (tax_key, tax_label), ())";
        var rows = (await conn.QueryAsync<TRow>(new CommandDefinition(sql, p, cancellationToken: ct))).AsList();
        // Zeroing cost here makes every derived cost and margin read zero, so no cost reaches the
        // response when it is hidden.
        if (!costVisible) foreach (var r in rows) { r.CostInv = 0m; r.CostRet = 0m; }
        // Falls back to an all-zero row so the figures below still compute when no total row is
        // returned.
        var tot = rows.FirstOrDefault(r => r.Dim == "all") ?? new TRow();
        string doc = sales ? "sales" : "purchases", Doc = sales ? "Sales" : "Purchases";

        var figs = new List<AnFigure>();
        var blocks = new List<AnBlock>();
        var parties = rows.Where(r => r.Dim == "party").ToList();
        // Takes the five largest party nets. For example, nets of 50, 30, 10, 5, 3 and 2 against a
        // net total of 100 give a top-five sum of 98.
        decimal parties5 = parties.OrderByDescending(r => r.Net).Take(5).Sum(r => r.Net);
        figs.Add(new AnFigure("net", "Net " + doc, An.R2(tot.Net), "money", $"{tot.Docs} invoices"));
        // Divides gross invoiced value by invoice count, before returns, and shows 0 instead of
        // dividing by zero when there are no invoices.
        figs.Add(new AnFigure("avg", sales ? "Average invoice" : "Average bill", tot.Docs == 0 ? 0m : An.R2(tot.Inv / tot.Docs), "money", "before returns"));
        // Credit notes count as returns here. Tone turns bad above 10% of invoiced: Inv 1000 with
        // Ret 80 and Cn 30 gives 0.11.
        figs.Add(new AnFigure("ret", "Return rate", An.PctOf(tot.Ret + tot.Cn, tot.Inv), "pct", $"{tot.RetDocs} returns",
            tot.Inv > 0 && (tot.Ret + tot.Cn) / tot.Inv > 0.10m ? "bad" : null));
        figs.Add(new AnFigure("top5", sales ? "Top 5 customers' share" : "Top 5 suppliers' share", An.PctOf(parties5, tot.Net), "pct", $"{parties.Count} {(sales ? "customers" : "suppliers")}"));
        if (costVisible)
        {
            decimal gp = tot.Net - tot.NetCost;
            figs.Add(new AnFigure("gp", "Gross profit", An.R2(gp), "money", Tone: gp < 0 ? "bad" : null));
            figs.Add(new AnFigure("gpp", "Gross margin", An.PctOf(gp, tot.Net), "pct", Tone: gp < 0 ? "bad" : null));
        }

        // Period rows are unique per key, since there is one row per period value, so ToDictionary
        // cannot meet a duplicate.
        var byPeriod = rows.Where(r => r.Dim == "period").ToDictionary(r => r.Key, r => r);
        var tp = new List<string> { "Net " + doc, "Invoiced", "Returns and credit notes" };
        var tf = new List<string> { "money", "money", "money" };
        if (costVisible) { tp.Add("Gross profit"); tf.Add("money"); }
        var trend = keys.Select(k =>
        {
            // A period with no facts gets an empty row, so the trend lists every key in the range
            // with zeros rather than skipping it.
            byPeriod.TryGetValue(k, out var v); v ??= new TRow();
            var vals = new List<decimal> { v.Net, v.Inv, v.Ret + v.Cn };
            if (costVisible) vals.Add(v.Net - v.NetCost);
            return An.Row(k, k, vals.ToArray(), "period:" + k);
        }).ToList();
        blocks.Add(An.Block("trend", (daily ? Doc + " by day" : Doc + " by month"), "column", tp.ToArray(), tf.ToArray(), trend));
        if (costVisible)
        {
            var mtrend = keys.Select(k =>
            {
                byPeriod.TryGetValue(k, out var v); v ??= new TRow();
                // Each period's margin is taken on its own net, and a zero net shows 0% rather
                // than dividing.
                return An.Row(k, k, new[] { v.Net == 0m ? 0m : An.PctOf(v.Net - v.NetCost, v.Net) }, "period:" + k);
            }).ToList();
            // The total is the margin of the whole range, not an average of the period margins.
            blocks.Add(new AnBlock("margin-trend", "Gross margin %", "line",
                new[] { "Gross margin %" }, new[] { "pct" }, 1, mtrend, new[] { tot.Net == 0m ? 0m : An.PctOf(tot.Net - tot.NetCost, tot.Net) },
                "Margin of the net sales of each period; the total is the whole range."));
        }

        string[] topSeries = { "Net " + doc, "Invoiced", "Returns and credit notes" }, topUnits = { "money", "money", "money" };
        // Parties with a zero net are dropped before Top keeps the first ten.
        blocks.Add(An.Block("top-parties", sales ? "Top customers" : "Top suppliers", "bars", topSeries, topUnits,
            An.Top(parties.Where(r => r.Net != 0m).Select(r => TradeRow(r, "party", false)), 10)));
        blocks.Add(An.Block("top-items", "Top items", "bars", topSeries, topUnits, An.Top(rows.Where(r => r.Dim == "item" && r.Net != 0m).Select(r => TradeRow(r, "item", false)), 10)));

        (string dim, string id, string title, string kind)[] breakdowns =
        {
            ("group", "by-group", "By item category", "group"), ("brand", "by-brand", "By brand", "brand"),
            ("salesman", "by-salesman", "By salesman", "salesman"), ("branch", "by-branch", "By branch", "")
        };
        foreach (var (dim, id, title, kind) in breakdowns)
        {
            // Purchases have no salesman breakdown.
            if (dim == "salesman" && !sales) continue;
            var set = rows.Where(r => r.Dim == dim && r.Net != 0m).ToList();
            // Empty breakdowns are skipped, and the branch block needs at least two branches to be
            // worth a chart.
            if (set.Count == 0 || (dim == "branch" && set.Count < 2)) continue;
            // Six or fewer slices draw as a donut, more as bars capped at eight; branch rows, with
            // an empty kind, get no drill.
            blocks.Add(An.Block(id, title, set.Count <= 6 ? "donut" : "bars", topSeries, topUnits, An.Top(set.Select(r => TradeRow(r, kind, false)).Select(x => kind == "" ? x with { Drill = null } : x), 8)));
        }
        // Keeps a tax code when either its net value or its tax is non-zero, sorted by net and not
        // capped.
        var taxBlock = rows.Where(r => r.Dim == "tax" && (r.Net != 0m || r.NetTax != 0m)).OrderByDescending(r => r.Net)
            .Select(r => An.Row(r.Key, r.Label, new[] { r.Net, r.NetTax })).ToList();
        if (taxBlock.Count > 0) blocks.Add(An.Block("tax-split", "Tax split by tax code", "bars", new[] { "Taxable value", "Tax" }, new[] { "money", "money" }, taxBlock,
            note: "Net of returns and credit notes; the tax total is the tax column of the grid."));

        // The returns donut appears only when returns plus credit notes are positive, and its zero
        // slices are left out.
        if (tot.Ret + tot.Cn > 0)
            blocks.Add(An.Block("returns", "Invoices against returns", "donut", new[] { "Amount" }, new[] { "money" },
                new[] { An.Row("inv", sales ? "Invoices" : "Bills", new[] { tot.Inv }), An.Row("ret", sales ? "Sales returns" : "Purchase returns", new[] { tot.Ret }),
                    An.Row("cn", "Credit notes", new[] { tot.Cn }) }.Where(r => r.Values[0] != 0).ToList(), 0));

        if (costVisible)
        {
            var itemRows = rows.Where(r => r.Dim == "item" && r.Net != 0m).ToList();
            // The digit prefix from MarginBand sorts the bands from loss to highest, and [2..]
            // strips it for the label; "3 20% to 35%" becomes "20% to 35%".
            var bands = itemRows.GroupBy(MarginBand).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => An.Row(g.Key[2..], g.Key[2..], new[] { g.Sum(x => x.Net), g.Sum(x => x.Net - x.NetCost), g.Count() })).ToList();
            blocks.Add(An.Block("margin-bands", "Items by margin band", "column", new[] { "Net sales", "Gross profit", "Items" },
                new[] { "money", "money", "count" }, bands, 2, "Each item is placed by its own gross margin on the filtered range."));
            blocks.Add(An.Block("top-profit-items", "Top items by gross profit", "bars", new[] { "Gross profit", "Net sales" }, new[] { "money", "money" },
                An.Top(itemRows.Select(r => TradeRow(r, "item", true)), 10)));
            blocks.Add(An.Block("top-profit-parties", "Top customers by gross profit", "bars", new[] { "Gross profit", "Net sales" }, new[] { "money", "money" },
                An.Top(parties.Where(r => r.Net != 0m).Select(r => TradeRow(r, "party", true)), 10)));
        }
        // The last argument marks the result as empty when there are no invoices and the net is
        // zero.
        return Results.Ok(new AnResult(sales ? "SALES" : "PURCHASE", Iso(f), Iso(t), figs, blocks, tot.Docs == 0 && tot.Net == 0m));
    }

    /// <summary>
    /// Holds what OpenAsync returns; when Error is set, TradeAsync returns it without using the
    /// other fields.
    /// </summary>
    private sealed class Opened
    {
        public NpgsqlConnection Conn = null!;
        public Guid CompanyId;
        public string[] Branches = null!;
        public IResult? Error;
    }

    // A ledger-statement row as an analysis grouping row: the drill reopens that ledger, and inflow lines for the margin, so income reads positive without a
    // sign rule of its own.
    internal static AnRow LedgerFlowRow(StatementBooksApi.Led l, bool inc) => An.Row(l.A.Code, LedgerLabel(l.A),
        new[] { inc ? -l.Flow : l.Flow }, "ledger:" + l.A.Code, l.A.Code);

    // The structural total of a statement: the sum of the closing balances.
    internal static decimal StructuralTotal(IEnumerable<StatementBooksApi.Led> set) => set.Sum(l => l.Closing);

    // Whether the ledger's account type is one of the given types.
    internal static bool IsOfType(StatementBooksApi.Led l, params string[] types)
        => l.A.AccountType is { } t && types.Contains(t);

    /// <summary>
    /// A zero divisor gives 0, and other quotients round to two places, so 7 and 3 give 2.33.
    /// </summary>
    internal static decimal Ratio(decimal a, decimal b) => b == 0m ? 0m : Math.Round(a / b, 2);

    // A total row of a statement: the structural signed sum of the lines above it.
    internal static AnRow TotalRow(string label, IEnumerable<StatementBooksApi.Led> s) => An.Row(label, label, new[] { StructuralTotal(s) });

    private sealed class MonthAcct
    {
        public Guid AccountId { get; set; }
        public string Period { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    private sealed class CashDoc
    {
        public string Period { get; set; } = "";
        public decimal Inflow { get; set; }
        public decimal Outflow { get; set; }
    }

    private sealed class Counterparty
    {
        public string Label { get; set; } = "";
        public string Code { get; set; } = "";
        public decimal In { get; set; }
        public decimal Out { get; set; }
    }

    /// <summary>
    /// sign chooses the presentation side; a sign of -1 turns a credit closing of -500 into 500.
    /// </summary>
    internal static AnRow SignedBalanceRow(StatementBooksApi.Led l, int sign) => An.Row(l.A.Code, l.A.Name, new[] { sign * l.Closing }, "ledger:" + l.A.Code, l.A.Code);
    /// <summary>
    /// Shows the size of the closing balance and puts its side in the last field; a zero closing
    /// reads as a credit balance.
    /// </summary>
    internal static AnRow BalanceRow(StatementBooksApi.Led l) => An.Row(l.A.Code, l.A.Name, new[] { Math.Abs(l.Closing) }, "ledger:" + l.A.Code, l.Closing > 0 ? "Debit balance" : "Credit balance");

    private sealed class LRow
    {
        public string Period { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Contra { get; set; } = "";
        public string UserName { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public int Docs { get; set; }
        public int Lines { get; set; }
        public string Ledger { get; set; } = "";
        public string LedgerCode { get; set; } = "";
    }

    internal static AnRow PartyRow((string Code, string Label, decimal Debit, decimal Credit, int Rows, string Period) p)
        => An.Row(p.Code, p.Label, new[] { p.Debit, p.Credit, p.Rows }, "party:" + p.Code, p.Code);
    internal static AnRow ValueQtyRow(string key, string label, decimal val, decimal qty, string? drill)
        => An.Row(key, label, new[] { val, qty }, drill, null);

    /// <summary>
    /// The first matching case wins, so the order matters, and a threshold of zero or less is
    /// ignored. A quantity of 5 with minimum 10 and reorder level 8 reads Below minimum, not At
    /// reorder level.
    /// </summary>
    private static string StockStatus(AnalysisBooksApi.SItem i) => i switch
    {
        _ when i.Qty < 0 => "Negative",
        _ when i.MinimumStock > 0 && i.Qty < i.MinimumStock => "Below minimum",
        _ when i.ReorderLevel > 0 && i.Qty <= i.ReorderLevel => "At reorder level",
        _ when i.MaximumStock > 0 && i.Qty > i.MaximumStock => "Over maximum",
        _ => "Normal"
    };

    /// <summary>
    /// With withGp the values are gross profit then net, otherwise net, invoiced, then returns plus
    /// credit notes. The drill and code are set only when the row has a code.
    /// </summary>
    private static AnRow TradeRow(TRow r, string drillKind, bool withGp)
        => An.Row(r.Key, r.Label, withGp ? new[] { r.Net - r.NetCost, r.Net } : new[] { r.Net, r.Inv, r.Ret + r.Cn },
            string.IsNullOrEmpty(r.Code) ? null : drillKind + ":" + r.Code, string.IsNullOrEmpty(r.Code) ? null : r.Code);

    private static string MarginBand(TRow r)
    {
        // Margin is a percentage of net, taken as 0 when net is zero. A net of 200 with a cost of
        // 150 gives 25, which falls in the band "3 20% to 35%".
        decimal m = r.Net == 0m ? 0m : (r.Net - r.NetCost) / r.Net * 100m;
        return m < 0 ? "0 Loss-making"
            : m < 10 ? "1 Under 10%" : m < 20 ? "2 10% to 20%" : m < 35 ? "3 20% to 35%" : m < 50 ? "4 35% to 50%" : "5 50% and over";
    }
}
