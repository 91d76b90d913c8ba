/*
 * Serves trade reports for the sales or purchase side: an analysis grid grouped by one dimension,
 * a line-level detail list, a bill register with paid status, and a list of open documents still
 * owed quantity. Each public endpoint follows the same order: parse and validate the query values,
 * check the feature gate, resolve company, branch codes and the user's document scope, then run
 * SQL through Dapper and shape the rows in memory. The analysis and lines endpoints share the
 * facts CTE from TradeFacts.Cte and the filter object built by Args. The register reads posted
 * bills directly and takes balances from LedgerBooksApi.BillsAsync. The pending report works from
 * document lines less what later documents consumed.
 */
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Reports;

/// <summary>
/// Stateless endpoint handlers; the only shared state is the read-only kind table and dimension
/// arrays built once at type initialisation.
/// </summary>
internal static class TradeBooksApi
{
    /// <summary>
    /// Upper bound on rows returned by LinesAsync; the query fetches one more than this so an
    /// overflow can be detected without a separate count.
    /// </summary>
    const int LineCap = 50_000;

    // 'kind' order: deliveries, orders, quotations, then purchase orders
    static IEnumerable<KeyValuePair<string, (string Label, string DocType, bool Purchase)>> PurchasePendingKinds() =>
    [
        new("purchase-order", ("Purchase orders not billed", "PO", true))
    ];

    /// <summary>
    /// Sales kinds for the pending report; each maps a request kind to its screen label, the
    /// document type queried, and whether the purchase feature gate applies instead of sales.
    /// </summary>
    static IEnumerable<KeyValuePair<string, (string Label, string DocType, bool Purchase)>> SalesPendingKinds() =>
    [
        new("delivery-note", ("Delivery orders not invoiced", "DN", false)),
        new("order", ("Sales orders not delivered", "SO", false)),
        new("quotation", ("Quotations not ordered", "SQ", false))
    ];

    /// <summary>
    /// Lookup used by PendingAsync, matched case-insensitively, so "Order" and "order" pick the
    /// same entry. Keys across both lists must be distinct, since the Dictionary constructor throws
    /// on a repeated key while the type is being initialised.
    /// </summary>
    static readonly Dictionary<string, (string Label, string DocType, bool Purchase)> PendingKinds = new(
        SalesPendingKinds().Concat(PurchasePendingKinds()), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One grid row of the analysis: invoice, return and credit-note figures side by side, then net
    /// figures, cost and profit. SharePct is left 0 by ToRow and filled in once the report total is
    /// known.
    /// </summary>
    public sealed record AnalysisRow(string KeyId, string Code, string Name, int Docs, decimal Qty, decimal Amount, decimal Tax, decimal Total, int ReturnDocs, decimal ReturnQty, decimal ReturnAmount, decimal ReturnTax, decimal ReturnTotal, int CreditNotes, decimal CreditNoteAmount, decimal CreditNoteTax, decimal CreditNoteTotal, decimal NetQty, decimal NetAmount, decimal NetTax, decimal NetTotal, decimal Cost, decimal GrossProfit, decimal SharePct);
    /// <summary>
    /// Allowed values of the analysis "by" parameter for purchases; the first entry is the default
    /// when none is given.
    /// </summary>
    static readonly string[] PurchaseDims = ["supplier", "item", "month", "day"];
    /// <summary>
    /// Sales dimensions; "salesman" exists only here, so asking for it on the purchase side fails
    /// validation.
    /// </summary>
    static readonly string[] SalesDims = ["customer", "item", "salesman", "month", "day"];

    /// <summary>
    /// Headline figures of the analysis. Bill counts are distinct across the whole report, and the
    /// gross-profit fields stay 0 when cost is hidden.
    /// </summary>
    public sealed record AnalysisKpi(int Invoices, int Returns, int CreditNotes, decimal Gross, decimal ReturnGross, decimal CreditNoteGross, decimal Net, decimal Tax, decimal ReturnTax, decimal CreditNoteTax, decimal NetTax, decimal BillDiscount, decimal Cost, decimal GrossProfit, decimal GrossProfitPct);
    /// <summary>
    /// Response envelope; From and To echo the dates in ISO form, and By is the normalised
    /// lower-case dimension.
    /// </summary>
    public sealed record AnalysisResult(string Side, string By, string From, string To, bool CostVisible, IReadOnlyList<AnalysisRow> Rows, AnalysisRow Totals, AnalysisKpi Kpi);

    /// <summary>
    /// A missing side means SALES; trimming and upper-casing make " purchase " valid. Returns true
    /// for sales, false for purchase, and null for anything else, which callers turn into a
    /// validation error.
    /// </summary>
    static bool? ParseSide(string? side) => (side ?? "SALES").Trim().ToUpperInvariant() switch
    {
        "SALES" => true,
        "PURCHASE" => false,
        _ => null
    };

    /// <summary>
    /// Filter values are trimmed and blank ones become null, because the SQL treats a null
    /// parameter as "no filter". CostAsOf is always null here.
    /// </summary>
    static object Args(Guid companyId, string from, string to, string? party, string? item, string? salesman,
        string? group, string? brand, string[]? branchCodes, string? area = null) => new
    {
        CompanyId = companyId, From = from, To = to,
        Party = Clean(party), Item = Clean(item), Salesman = Clean(salesman),
        Group = Clean(group), Brand = Clean(brand), Area = Clean(area),
        BranchCodes = branchCodes, CostAsOf = (DateTime?)null
    };

    /// <summary>
    /// Turns empty or whitespace-only filters into null and trims the rest, so " C001 " filters as
    /// "C001".
    /// </summary>
    static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Gives the extra SQL restriction on documents aliased "d" for the current user, or no
    /// restriction for admins and when no user is resolved. Callers splice the result straight into
    /// their SQL text.
    /// </summary>
    internal static async Task<string> DocScopeSqlAsync(RequestScope scope, CancellationToken ct)
    {
        // The user is looked up on each call; this method does not cache it.
        var user = await scope.UserAsync(ct);
        return user is null || user.IsAdmin ? "" : user.EffectiveScope.Read.DocSql("d");
    }

    public static async Task<IResult> AnalysisAsync(
        string? side, string? by, string? from, string? to,
        string? party, string? item, string? salesman,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Side is checked before anything else, so an invalid side returns a validation error
        // without touching the database.
        var sales = ParseSide(side);
        if (sales is null) return ApiErrors.Validation("side must be SALES or PURCHASE.");

        // A company without the sales or purchase feature gets the gate's response instead of a
        // report.
        var gate = ApiErrors.FeatureGate(ent, sales.Value ? Feature.Sales : Feature.Purchase);
        if (gate is not null) return gate;

        var dims = sales.Value ? SalesDims : PurchaseDims;
        // An empty "by" takes the first dimension: customer on sales, supplier on purchase. Other
        // values are trimmed and lower-cased before the membership check.
        var dim = string.IsNullOrWhiteSpace(by) ? dims[0] : by.Trim().ToLowerInvariant();
        if (!dims.Contains(dim)) return ApiErrors.Validation($"by must be one of {string.Join(", ", dims)}.");

        // Both dates are required here, unlike the pending report, which supplies defaults.
        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        // Cost is only ever visible on the sales side, and there only when ReportSecurity allows
        // it; with it false, cost and profit come out as 0 everywhere below.
        var costVisible = sales.Value && await ReportSecurity.CanSeeCostAsync(scope, ct);

        // One connection serves every query of the request and is released when the method
        // returns.
        await using var conn = await db.OpenConnectionAsync(ct);
        // An error from branch resolution is returned as the response; otherwise its codes limit
        // every query below.
        var branch = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, requestedBranch: null, ct);
        if (branch.Error is not null) return branch.Error;
        var docScope = await DocScopeSqlAsync(scope, ct);
        var args = Args(companyId, LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            party, item, salesman, group: null, brand: null, branch.Codes);

        // Picks the SQL expressions for the group key, code and display name. Lines with no item
        // id group under "d:" plus their item name, so free-text items stay apart from each other
        // and from real items. Missing parties show as "Cash customer" on sales or "Unassigned
        // supplier" on purchase. Month and day group by the formatted date and carry an empty
        // code.
        var (keyExpr, codeExpr, nameExpr) = dim switch
        {
            "customer" or "supplier" =>
                ("COALESCE(f.party_id::text, '')", "f.party_code",
                 "COALESCE(NULLIF(f.party_name, ''), '" + (sales.Value ? "Cash customer" : "Unassigned supplier") + "')"),
            "item" => ("COALESCE(f.item_id::text, 'd:' || f.item_name)", "f.item_code", "COALESCE(NULLIF(f.item_name, ''), 'No item')"),
            "salesman" => ("COALESCE(f.salesman_id::text, '')", "f.salesman_code", "COALESCE(NULLIF(f.salesman_name, ''), '(no salesman)')"),
            "month" => ("to_char(f.doc_date, 'YYYY-MM')", "''", "to_char(f.doc_date, 'YYYY-MM')"),
            _ => ("f.doc_date::text", "''", "f.doc_date::text")
        };
        // One query returns one row per group, with separate columns for invoices (INV), returns
        // (RET) and credit notes (CN) taken through FILTER. COALESCE turns a kind absent from a
        // group into 0 instead of null. When the code expression is the constant '' it is left out
        // of GROUP BY. The column aliases must match the AggRaw property names, because Dapper
        // maps by name.
        var raw = await conn.QueryAsync<AggRaw>(new CommandDefinition($"""
            {TradeFacts.Cte(sales.Value, docScope)}
            SELECT {keyExpr} AS KeyId, {codeExpr} AS Code, {nameExpr} AS Name,
                   COUNT(DISTINCT f.doc_id) FILTER (WHERE f.kind = 'INV')::int AS Docs,
                   COALESCE(SUM(f.qty) FILTER (WHERE f.kind = 'INV'), 0) AS Qty,
                   COALESCE(SUM(f.amount) FILTER (WHERE f.kind = 'INV'), 0) AS Amount,
                   COALESCE(SUM(f.tax) FILTER (WHERE f.kind = 'INV'), 0) AS Tax,
                   COALESCE(SUM(f.total) FILTER (WHERE f.kind = 'INV'), 0) AS Total,
                   COALESCE(SUM(f.cost) FILTER (WHERE f.kind = 'INV'), 0) AS Cost,
                   COUNT(DISTINCT f.doc_id) FILTER (WHERE f.kind = 'RET')::int AS ReturnDocs,
                   COALESCE(SUM(f.qty) FILTER (WHERE f.kind = 'RET'), 0) AS ReturnQty,
                   COALESCE(SUM(f.amount) FILTER (WHERE f.kind = 'RET'), 0) AS ReturnAmount,
                   COALESCE(SUM(f.tax) FILTER (WHERE f.kind = 'RET'), 0) AS ReturnTax,
                   COALESCE(SUM(f.total) FILTER (WHERE f.kind = 'RET'), 0) AS ReturnTotal,
                   COALESCE(SUM(f.cost) FILTER (WHERE f.kind = 'RET'), 0) AS ReturnCost,
                   COUNT(DISTINCT f.doc_id) FILTER (WHERE f.kind = 'CN')::int AS CreditNotes,
                   COALESCE(SUM(f.amount) FILTER (WHERE f.kind = 'CN'), 0) AS CreditNoteAmount,
                   COALESCE(SUM(f.tax) FILTER (WHERE f.kind = 'CN'), 0) AS CreditNoteTax,
                   COALESCE(SUM(f.total) FILTER (WHERE f.kind = 'CN'), 0) AS CreditNoteTotal
            FROM facts f
            GROUP BY {keyExpr}{(codeExpr == "''" ? "" : ", " + codeExpr)}, {nameExpr}
            """, args, cancellationToken: ct));
        // AsList gives a List so the same rows can be read by ToRow and by Sum without running the
        // query again.
        var agg = raw.AsList();
        // Bills are counted once over the whole report: a bill whose lines fall in several rows,
        // such as several items, counts in each of those rows.
        var billCounts = await conn.QuerySingleAsync<(int Invoices, int Returns, int CreditNotes)>(new CommandDefinition($"""
            {TradeFacts.Cte(sales.Value, docScope)}
            SELECT COUNT(DISTINCT f.doc_id) FILTER (WHERE f.kind = 'INV')::int, COUNT(DISTINCT f.doc_id) FILTER (WHERE f.kind = 'RET')::int,
                   COUNT(DISTINCT f.doc_id) FILTER (WHERE f.kind = 'CN')::int
            FROM facts f
            """, args, cancellationToken: ct));

        // Each raw group becomes a row with its net and profit figures; SharePct is filled in
        // later.
        var rows = agg.Select(r => ToRow(r, costVisible)).ToList();
        // Time dimensions sort by key in ordinal order, which is chronological because keys are
        // YYYY-MM or YYYY-MM-DD text. Every other dimension sorts by net amount, largest first,
        // with ties broken by name regardless of case.
        rows = (dim is "month" or "day"
            ? rows.OrderBy(r => r.KeyId, StringComparer.Ordinal).ToList()
            : rows.OrderByDescending(r => r.NetAmount).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList());
        // The totals row is built from the summed raw aggregates rather than from the output rows,
        // with the document counts of the whole report. It gets fixed key, name and code because
        // Sum leaves those fields empty.
        var total = ToRow(TradeBooksApi.Sum(agg), costVisible) with { KeyId = "total", Name = "Total", Code = "",
            Docs = billCounts.Invoices, ReturnDocs = billCounts.Returns, CreditNotes = billCounts.CreditNotes };
        // Share of the report's net amount, rounded to one decimal. For example, a row net of 250
        // against a total of 1000 gives 25.0. A zero total gives 0 for every row, avoiding a
        // division by zero.
        rows = rows.Select(r => r with { SharePct = total.NetAmount == 0 ? 0 : Math.Round(r.NetAmount / total.NetAmount * 100.0m, 1) }).ToList();

        // header discount counted once per bill however many lines it has
        var billDiscount = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition($"""
            {TradeFacts.Cte(sales.Value, docScope)}
            SELECT COALESCE(SUM(x.doc_discount), 0) FROM (SELECT DISTINCT ON (f.doc_id) f.doc_discount FROM facts f WHERE f.kind = 'INV' ORDER BY f.doc_id) x
            """, args, cancellationToken: ct));

        // The KPIs use the same raw sums and counts as the totals row, so the headline figures and
        // the Total row agree.
        var raw0 = TradeBooksApi.Sum(agg);
        // Credit notes reduce amount but carry no cost or quantity, so cost nets only invoices
        // against returns. For example, amounts of 1000 invoiced, 100 returned and 50 credited
        // give a net of 850. Costs of 600 and 60 give 540, so gross profit is 310 and the
        // percentage 36.5.
        var netAmt = raw0.Amount - raw0.ReturnAmount - raw0.CreditNoteAmount;
        // Hidden cost gives cost, gross profit and its percentage all 0, the same as on each row.
        var cost = costVisible ? raw0.Cost - raw0.ReturnCost : 0;
        var gross = costVisible ? netAmt - cost : 0;
        var kpi = new AnalysisKpi(
            billCounts.Invoices, billCounts.Returns, billCounts.CreditNotes,
            raw0.Total, raw0.ReturnTotal, raw0.CreditNoteTotal, raw0.Total - raw0.ReturnTotal - raw0.CreditNoteTotal,
            raw0.Tax, raw0.ReturnTax, raw0.CreditNoteTax, raw0.Tax - raw0.ReturnTax - raw0.CreditNoteTax,
            billDiscount, cost, gross, costVisible && netAmt != 0 ? Math.Round(gross / netAmt * 100.0m, 1) : 0);
        // Echoes the canonical side name rather than the caller's spelling.
        var side2 = sales.Value ? "SALES" : "PURCHASE";
        // Results.Ok serialises the record as the JSON body with status 200.
        return Results.Ok(new AnalysisResult(side2, dim, LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate), costVisible, rows, total, kpi));
    }

    /// <summary>
    /// Dapper target for the analysis query; each property is filled from the column alias of the
    /// same name. The string defaults matter for Sum, which leaves key, code and name untouched.
    /// </summary>
    sealed class AggRaw
    {
        public string KeyId { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public int Docs { get; set; }
        public decimal Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public decimal Cost { get; set; }
        public int ReturnDocs { get; set; }
        public decimal ReturnQty { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal ReturnTax { get; set; }
        public decimal ReturnTotal { get; set; }
        public decimal ReturnCost { get; set; }
        public int CreditNotes { get; set; }
        public decimal CreditNoteAmount { get; set; }
        public decimal CreditNoteTax { get; set; }
        public decimal CreditNoteTotal { get; set; }
    }

    /// <summary>
    /// Derives the net columns as invoice minus return minus credit note. Net quantity leaves
    /// credit notes out because they have no quantity. Cost is invoice cost less return cost, and
    /// gross profit is net amount less that cost, both 0 when cost is hidden.
    /// </summary>
    static AnalysisRow ToRow(AggRaw r, bool costVisible)
    {
        var net = r.Amount - r.ReturnAmount - r.CreditNoteAmount;
        var cost = costVisible ? r.Cost - r.ReturnCost : 0;
        return new AnalysisRow(
            r.KeyId, r.Code, r.Name, r.Docs, r.Qty, r.Amount, r.Tax, r.Total,
            r.ReturnDocs, r.ReturnQty, r.ReturnAmount, r.ReturnTax, r.ReturnTotal,
            r.CreditNotes, r.CreditNoteAmount, r.CreditNoteTax, r.CreditNoteTotal,
            r.Qty - r.ReturnQty, net, r.Tax - r.ReturnTax - r.CreditNoteTax, r.Total - r.ReturnTotal - r.CreditNoteTotal,
            cost, costVisible ? net - cost : 0, 0);
    }

    /// <summary>
    /// Adds every numeric column across the groups into one AggRaw for the totals row and KPIs. Its
    /// Docs counts are sums per group, so a bill spread over several groups is counted more than
    /// once; the caller replaces them with the distinct counts. An empty list gives all zeros.
    /// </summary>
    static AggRaw Sum(List<AggRaw> rows) => new()
    {
        Docs = rows.Sum(r => r.Docs), Qty = rows.Sum(r => r.Qty), Amount = rows.Sum(r => r.Amount),
        Tax = rows.Sum(r => r.Tax), Total = rows.Sum(r => r.Total), Cost = rows.Sum(r => r.Cost),
        ReturnDocs = rows.Sum(r => r.ReturnDocs), ReturnQty = rows.Sum(r => r.ReturnQty),
        ReturnAmount = rows.Sum(r => r.ReturnAmount), ReturnTax = rows.Sum(r => r.ReturnTax),
        ReturnTotal = rows.Sum(r => r.ReturnTotal), ReturnCost = rows.Sum(r => r.ReturnCost),
        CreditNotes = rows.Sum(r => r.CreditNotes), CreditNoteAmount = rows.Sum(r => r.CreditNoteAmount),
        CreditNoteTax = rows.Sum(r => r.CreditNoteTax), CreditNoteTotal = rows.Sum(r => r.CreditNoteTotal)
    };

    /// <summary>
    /// One posted line in the detail list. Returns and credit notes carry negated money and
    /// quantity, and Discount is derived from gross less amount.
    /// </summary>
    public sealed record LineRow(
        string Date, string Kind, string DocType, string DocNo, string DocId, string RefNo, string LpoNo,
        string PartyCode, string PartyName, string Trn, string Salesman,
        string ItemCode, string ItemName, string Group, string Brand, string Godown, string Unit, string TaxName, string Description,
        string User, string Narration,
        decimal Qty, decimal Rate, decimal Gross, decimal Discount, decimal Amount, decimal Tax, decimal Total, decimal Cost);

    /// <summary>
    /// Totals cover only the rows returned, so when Truncated is true they leave out the lines
    /// beyond the cap. Documents counts distinct document ids among those rows.
    /// </summary>
    public sealed record LinesResult(
        string Side, string From, string To, bool CostVisible, bool Truncated, int Documents, IReadOnlyList<LineRow> Rows,
        decimal Qty, decimal Gross, decimal Discount, decimal Amount, decimal Tax, decimal Total, decimal Cost);

    /// <summary>
    /// Dapper target for the line query; its Qty is read from the entered quantity column, and
    /// there is no discount column because LinesAsync derives it.
    /// </summary>
    sealed class LineRaw
    {
        public string Date { get; set; } = "";
        public string Kind { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocId { get; set; } = "";
        public string RefNo { get; set; } = "";
        public string LpoNo { get; set; } = "";
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string Trn { get; set; } = "";
        public string Salesman { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Group { get; set; } = "";
        public string Brand { get; set; } = "";
        public string Godown { get; set; } = "";
        public string Unit { get; set; } = "";
        public string TaxName { get; set; } = "";
        public string Description { get; set; } = "";
        public string User { get; set; } = "";
        public string Narration { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Gross { get; set; }
        public decimal Amount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public decimal Cost { get; set; }
    }

    // "How much did we sell of item X and to whom": the posted line detail under the analysis, one row per bill
    // line in bill order, for SALES or the PURCHASE side alike. Returns and credit notes carried negative so they
    // net the way the analysis grid reports them.
    public static async Task<IResult> LinesAsync(
        string? side, string? from, string? to,
        string? party, string? item, string? salesman, string? group, string? brand, string? include, string? area,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Validation and gate order match AnalysisAsync: side first, then feature gate, then
        // dates.
        var sales = ParseSide(side);
        if (sales is null) return ApiErrors.Validation("side must be SALES or PURCHASE.");

        var gate = ApiErrors.FeatureGate(ent, sales.Value ? Feature.Sales : Feature.Purchase);
        if (gate is not null) return gate;

        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // A missing include means both kinds. "returns" selects every non-invoice kind, so it
        // covers credit notes as well as returns.
        var inc = (include ?? "both").Trim().ToLowerInvariant();
        if (inc is not ("both" or "invoices" or "returns")) return ApiErrors.Validation("include must be both, invoices or returns.");

        var companyId = await scope.CompanyIdAsync(ct);
        var costVisible = sales.Value && await ReportSecurity.CanSeeCostAsync(scope, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var branch = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, requestedBranch: null, ct);
        if (branch.Error is not null) return branch.Error;
        var docScope = await DocScopeSqlAsync(scope, ct);
        // Only one of these fixed SQL snippets ever reaches the query text; the include value
        // itself is never spliced in.
        var includeSql = inc == "both" ? "true" : inc == "invoices" ? "f.kind = 'INV'" : "f.kind <> 'INV'";
        // Rows come in bill order: date, document type, number, then line number. LIMIT is one
        // over the cap so the presence of an extra row signals truncation. Unlike the analysis,
        // this query passes group, brand and area filters through Args.
        var raw = await conn.QueryAsync<LineRaw>(new CommandDefinition($"""
            {TradeFacts.Cte(sales.Value, docScope)}
            SELECT f.doc_date::text AS Date, f.kind AS Kind, f.doc_type AS DocType, f.doc_no AS DocNo, f.doc_id::text AS DocId,
                   CASE WHEN f.supplier_bill_no <> '' THEN f.supplier_bill_no ELSE f.manual_ref END AS RefNo, f.lpo_no AS LpoNo,
                   f.party_code AS PartyCode, f.party_name AS PartyName, f.trn AS Trn, f.salesman_name AS Salesman,
                   f.item_code AS ItemCode, f.item_name AS ItemName, f.group_name AS "Group", f.brand_name AS Brand, f.godown AS Godown, f.unit AS Unit,
                   f.tax_name AS TaxName, f.description AS Description, f.user_name AS "User", f.notes AS Narration,
                   f.entered_qty AS Qty, f.rate AS Rate, f.gross AS Gross, f.amount AS Amount, f.tax AS Tax, f.total AS Total, f.cost AS Cost
            FROM facts f
            WHERE ({includeSql})
            ORDER BY f.doc_date, f.doc_type, f.doc_no, f.line_no
            LIMIT {LineCap + 1}
            """, Args(companyId, LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate), party, item, salesman, group, brand, branch.Codes, area),
            cancellationToken: ct));
        var rows = raw.AsList();
        // With a cap of 50,000, a result of 50,001 rows marks the list truncated and the extra row
        // is dropped, leaving exactly the cap.
        var truncated = rows.Count > LineCap;
        if (truncated) rows.RemoveAt(rows.Count - 1);

        // Each raw line gets sign +1 for invoices and −1 for any other kind, and a label where
        // unknown kinds fall back to "Invoice". For a return with gross 120 and amount 100, the
        // row shows gross −120, discount −20 and amount −100. Rate stays unsigned.
        var result = rows.Select(r =>
        {
            var sign = r.Kind == "INV" ? 1m : -1m;
            var kind = r.Kind == "RET" ? "Return" : r.Kind == "CN" ? "Credit note" : "Invoice";
            return new LineRow(r.Date, kind, r.DocType, r.DocNo, r.DocId, r.RefNo, r.LpoNo, r.PartyCode, r.PartyName, r.Trn, r.Salesman,
                r.ItemCode, r.ItemName, r.Group, r.Brand, r.Godown, r.Unit, r.TaxName, r.Description, r.User, r.Narration,
                sign * r.Qty, r.Rate, sign * r.Gross, sign * (r.Gross - r.Amount), sign * r.Amount, sign * r.Tax, sign * r.Total, costVisible ? sign * r.Cost : 0);
        }).ToList();
        // The footer figures are sums of the already-signed rows, so returns and credit notes
        // reduce them.
        return Results.Ok(new LinesResult(sales.Value ? "SALES" : "PURCHASE", LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            costVisible, truncated, result.Select(r => r.DocId).Distinct().Count(), result,
            result.Sum(r => r.Qty), result.Sum(r => r.Gross), result.Sum(r => r.Discount),
            result.Sum(r => r.Amount), result.Sum(r => r.Tax), result.Sum(r => r.Total), result.Sum(r => r.Cost)));
    }

    /// <summary>
    /// One bill in the register. Received is the bill total less its open balance, and DueDays is
    /// how far today is past the due date, 0 when nothing is outstanding.
    /// </summary>
    public sealed record RegisterRow(string Date, string DocType, string DocNo, string DocId, string RefNo, string LpoNo,
        string PartyCode, string PartyName, string Trn, string Salesman,
        decimal Taxable, decimal Tax, decimal BillDiscount, decimal Total, decimal Received, decimal Balance,
        int CreditDays, string Due, int DueDays, string Narration);
    /// <summary>
    /// Overdue totals only the balances of rows whose DueDays is positive.
    /// </summary>
    public sealed record RegisterResult(string Side, string From, string To, IReadOnlyList<RegisterRow> Rows,
        decimal Taxable, decimal Tax, decimal BillDiscount, decimal Total, decimal Received, decimal Balance, decimal Overdue);

    /// <summary>
    /// Dapper target for the register query; Due comes back as date text so it can be parsed
    /// against today.
    /// </summary>
    sealed class RegRaw
    {
        public string Date { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocId { get; set; } = "";
        public string RefNo { get; set; } = "";
        public string LpoNo { get; set; } = "";
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string Trn { get; set; } = "";
        public string Salesman { get; set; } = "";
        public decimal Taxable { get; set; }
        public decimal Tax { get; set; }
        public decimal BillDiscount { get; set; }
        public decimal Total { get; set; }
        public int CreditDays { get; set; }
        public string Due { get; set; } = "";
        public string Narration { get; set; } = "";
    }

    // "What bills did customer X get in March, returns and paid status included" in one screen: the bills of the
    // period (like the sales register) each carrying the remaining balance from the ledger's open-bill list, so a
    // bill's paid status agrees with the customer's statement. Fully settled bills are in (the register is about
    // bills, unlike the outstanding-only statement lists).
    public static async Task<IResult> RegisterAsync(
        string? side, string? from, string? to,
        string? party, string? item, string? salesman, string? status,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Validation order matches the other endpoints, with an extra status check after the
        // dates.
        var sales = ParseSide(side);
        if (sales is null) return ApiErrors.Validation("side must be SALES or PURCHASE.");

        var gate = ApiErrors.FeatureGate(ent, sales.Value ? Feature.Sales : Feature.Purchase);
        if (gate is not null) return gate;

        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // Status is optional; an empty value keeps every bill, and other values are trimmed and
        // lower-cased before checking.
        var st = string.IsNullOrWhiteSpace(status) ? "" : status.Trim().ToLowerInvariant();
        if (st is not ("" or "unpaid" or "overdue" or "paid")) return ApiErrors.Validation("status must be unpaid, overdue or paid.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branch = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, requestedBranch: null, ct);
        if (branch.Error is not null) return branch.Error;
        var docScope = await DocScopeSqlAsync(scope, ct);
        // Today's local date is used both as the ledger cut-off for balances and as the reference
        // for overdue days.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Reads posted, non-deleted bills of the side's invoice types in the period, one row per
        // document. Party, salesman and item filters compare codes without regard to case. The
        // item filter keeps a bill if any live line carries that item, and the bill's full totals
        // are still shown. A missing due date falls back to the document date plus the party's
        // credit days, or zero days when the party has none.
        var docs = (await conn.QueryAsync<RegRaw>(new CommandDefinition($"""
            SELECT d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo, d.id::text AS DocId,
                   CASE WHEN COALESCE(d.extra->>'supplierInvoiceNo', '') <> '' THEN d.extra->>'supplierInvoiceNo' ELSE COALESCE(d.extra->>'manualRefNo', '') END AS RefNo,
                   COALESCE(d.lpo_no, '') AS LpoNo, COALESCE(p.code, '') AS PartyCode, COALESCE(p.name, '') AS PartyName, COALESCE(p.trn, '') AS Trn,
                   COALESCE(e.name, '') AS Salesman,
                   {MoneyMath.BaseDocTotalSql("d", "taxable")} AS Taxable, {MoneyMath.BaseDocTotalSql("d", "vat_total")} AS Tax, {MoneyMath.BaseDocTotalSql("d", "doc_discount")} AS BillDiscount, {MoneyMath.BaseDocTotalSql("d", "grand_total")} AS Total,
                   COALESCE(p.credit_days, 0) AS CreditDays,
                   COALESCE(d.due_date, d.doc_date + COALESCE(p.credit_days, 0))::text AS Due, COALESCE(d.notes, '') AS Narration
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN employee e ON e.id = COALESCE(d.salesman_id, p.salesman_id)
            WHERE d.company_id = @CompanyId AND d.doc_type = ANY(@Types) AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@Party::text IS NULL OR UPPER(p.code) = UPPER(@Party::text))
              AND (@Salesman::text IS NULL OR UPPER(e.code) = UPPER(@Salesman::text))
              AND (@Item::text IS NULL OR EXISTS (SELECT 1 FROM doc_line l JOIN item i ON i.id = l.item_id
                                                  WHERE l.doc_id = d.id AND NOT l.is_deleted AND UPPER(i.code) = UPPER(@Item::text)))
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            {docScope}
            ORDER BY d.doc_date, d.doc_no
            """, new
        {
            CompanyId = companyId, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate),
            Types = sales.Value ? TradeFacts.SalesInvoiceTypes : TradeFacts.PurchaseInvoiceTypes,
            Party = Clean(party), Salesman = Clean(salesman), Item = Clean(item), BranchCodes = branch.Codes
        }, cancellationToken: ct))).AsList();

        // open balances from the ledger's bill list, so a bill's status here agrees with the statement
        var bills = await LedgerBooksApi.BillsAsync(conn, companyId, ap: !sales.Value, null, today, null, branch.Codes, ct);
        // Maps each open bill's document id to its remaining balance. ToDictionary requires every
        // DocId once in the bill list and throws on a repeat.
        var received = bills.ToDictionary(b => b.DocId, b => b.Balance, StringComparer.OrdinalIgnoreCase);
        // Pre-sized to the bill count, which is an upper bound once the status filter drops rows.
        var result = new List<RegisterRow>(docs.Count);
        foreach (var r in docs)
        {
            // A bill absent from the open list gets balance 0 and so counts as fully received.
            var bal = received.TryGetValue(r.DocId, out var v) ? v : 0m;
            // Balances under half a cent are cleared to 0, so rounding dust does not mark a bill
            // unpaid.
            if (bal < 0.005m) bal = 0; // settled bills are absent from the outstanding set: fully received
            // After clearing, any remaining balance is at least 0.005, so this is true exactly
            // when something is still owed.
            var outstanding = bal > 0.004m;
            // Overdue days are today minus the due date. A bill due ten days ago gives 10, one due
            // tomorrow gives −1, and a due text that fails to parse gives 0.
            var dueDays = outstanding && DateOnly.TryParse(r.Due, out var dd) ? today.DayNumber - dd.DayNumber : 0;
            // Status filtering happens after the balance is known, because it cannot be pushed
            // into the bill query. "overdue" needs both a balance and a due date in the past, and
            // "paid" keeps only bills with no balance.
            if (st == "unpaid" && !outstanding) continue;
            if (st == "overdue" && (!outstanding || dueDays <= 0)) continue;
            if (st == "paid" && outstanding) continue;
            // Received is worked out, not read. For example, a total of 1050 with an open balance
            // of 300 shows 750 received.
            result.Add(new RegisterRow(r.Date, r.DocType, r.DocNo, r.DocId, r.RefNo, r.LpoNo, r.PartyCode, r.PartyName, r.Trn, r.Salesman,
                r.Taxable, r.Tax, r.BillDiscount, r.Total, r.Total - bal, bal, r.CreditDays, r.Due, dueDays, r.Narration));
        }
        // Footer totals cover only the bills kept by the status filter.
        return Results.Ok(new RegisterResult(sales.Value ? "SALES" : "PURCHASE", LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate), result,
            result.Sum(r => r.Taxable), result.Sum(r => r.Tax), result.Sum(r => r.BillDiscount), result.Sum(r => r.Total),
            result.Sum(r => r.Received), result.Sum(r => r.Balance), result.Where(r => r.DueDays > 0).Sum(r => r.Balance)));
    }

    /// <summary>
    /// One open line. PendingQty is ordered quantity less Done. PendingValue and DocValue are that
    /// quantity and the full line quantity priced at the line's value per unit, rounded to two
    /// places.
    /// </summary>
    public sealed record PendingLine(string DocId, string DocNo, string Date, int AgeDays,
        string PartyCode, string PartyName, string Mobile, string LpoNo, string Salesman, string Narration,
        string ItemCode, string ItemName, string Unit, decimal Qty, decimal Done, decimal PendingQty, decimal Rate, decimal PendingValue, decimal DocValue);
    /// <summary>
    /// A document-level roll-up of its pending lines; Lines counts only the lines still open, not
    /// every line of the document.
    /// </summary>
    public sealed record PendingDoc(string DocId, string DocNo, string Date, int AgeDays,
        string PartyCode, string PartyName, string Mobile, string LpoNo, string Salesman, string Narration,
        int Lines, decimal PendingQty, decimal PendingValue, decimal DocValue);
    /// <summary>
    /// Oldest is the largest age in days among the returned documents, 0 when there are none.
    /// </summary>
    public sealed record PendingResult(string Kind, string Label, string DocType, string From, string To,
        IReadOnlyList<PendingDoc> Docs, IReadOnlyList<PendingLine> Rows, int Documents, int Lines,
        decimal PendingQty, decimal PendingValue, int Oldest);

    /// <summary>
    /// Dapper target for the pending query. UnitValue is the line's value per unit without VAT in
    /// converted currency, and it is used for valuation, while Rate is only shown.
    /// </summary>
    sealed class PendRaw
    {
        public string DocId { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public int AgeDays { get; set; }
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string LpoNo { get; set; } = "";
        public string Salesman { get; set; } = "";
        public string Narration { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal Done { get; set; }
        public decimal UnitValue { get; set; }
        public decimal Rate { get; set; }
    }

    // What an open order, delivery note, quotation or purchase order is still owed, doc by doc and line by line:
    // the line quantity less what later documents have consumed from it, so the figure drains on its own as
    // those documents are posted.
    public static async Task<IResult> PendingAsync(
        string? kind, string? from, string? to, string? party, string? item, int? olderThan,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A missing kind reports delivery notes not yet invoiced. The key is trimmed but keeps its
        // case for lookup, since the lookup ignores case.
        var key = string.IsNullOrWhiteSpace(kind) ? "delivery-note" : kind.Trim();
        if (!PendingKinds.TryGetValue(key, out var def)) return ApiErrors.Validation("kind must be delivery-note, order, quotation or purchase-order.");

        // Purchase orders sit behind the purchase feature; the other kinds sit behind sales.
        var gate = ApiErrors.FeatureGate(ent, def.Purchase ? Feature.Purchase : Feature.Sales);
        if (gate is not null) return gate;

        // The date range is optional here. From defaults to 2000-01-01 and To to today, so with no
        // dates the report covers everything open up to now.
        var fromDate = new DateOnly(2000, 1, 1);
        if (!string.IsNullOrWhiteSpace(from) && !LedgerBooksApi.TryDate(from, out fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        var toDate = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(to) && !LedgerBooksApi.TryDate(to, out toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branch = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, requestedBranch: null, ct);
        if (branch.Error is not null) return branch.Error;
        var docScope = await DocScopeSqlAsync(scope, ct);
        // Age is counted from this date, which is passed to SQL as @Today.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // a purchase order is billed by purchase invoices directly and through goods receipts that were billed:
        // both consumptions are added per line
        var done = def.DocType == "PO"
            ? """
              (COALESCE((SELECT SUM(c.qty) FROM doc_line_consumption c JOIN doc td ON td.id = c.target_doc_id
                         WHERE c.source_line_id = l.id AND NOT c.is_deleted AND td.doc_type = 'PI' AND td.status IN ('SUBMITTED', 'AMENDED') AND NOT td.is_deleted), 0)
               + COALESCE((SELECT SUM(LEAST(c.qty, gb.billed)) FROM doc_line_consumption c
                           JOIN doc gd ON gd.id = c.target_doc_id AND gd.doc_type = 'GRN' AND gd.status IN ('SUBMITTED', 'AMENDED') AND NOT gd.is_deleted
                           JOIN LATERAL (SELECT COALESCE(SUM(c2.qty), 0) AS billed FROM doc_line_consumption c2 JOIN doc pd ON pd.id = c2.target_doc_id
                                         WHERE c2.source_line_id = c.target_line_id AND NOT c2.is_deleted AND pd.doc_type = 'PI'
                                           AND pd.status IN ('SUBMITTED', 'AMENDED') AND NOT pd.is_deleted) gb ON true
                           WHERE c.source_line_id = l.id AND NOT c.is_deleted), 0))
              """
            : "l.consumed_qty";
        // Returns one row per open line of posted, non-deleted documents of the chosen type.
        // Documents whose workflow is flagged closed are skipped. The same "done" expression
        // appears in the SELECT and in the WHERE, so lines with less than 0.0005 left are dropped
        // in SQL. UnitValue guards against zero quantity. For example, a line total of 105 with 5
        // VAT over 10 units at rate 1 gives 10 per unit.
        var raw = (await conn.QueryAsync<PendRaw>(new CommandDefinition($"""
            SELECT d.id::text AS DocId, d.doc_no AS DocNo, d.doc_date::text AS Date, (@Today::date - d.doc_date) AS AgeDays,
                   COALESCE(p.code, '') AS PartyCode, COALESCE(p.name, '') AS PartyName, COALESCE(NULLIF(p.phone, ''), '') AS Mobile,
                   COALESCE(d.lpo_no, '') AS LpoNo, COALESCE(e.name, '') AS Salesman, COALESCE(d.notes, '') AS Narration,
                   COALESCE(i.code, '') AS ItemCode, COALESCE(NULLIF(l.description, ''), i.name, '') AS ItemName, COALESCE(u.code, '') AS Unit,
                   l.qty AS Qty, {done} AS Done,
                   CASE WHEN l.qty = 0 THEN 0 ELSE (l.line_total - l.vat_amt) * d.fx_rate / l.qty END AS UnitValue, l.rate * d.fx_rate AS Rate
            FROM doc d
            JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN employee e ON e.id = COALESCE(d.salesman_id, p.salesman_id)
            LEFT JOIN item i ON i.id = l.item_id
            LEFT JOIN uom u ON u.id = l.uom_id
            WHERE d.company_id = @CompanyId AND d.doc_type = @DocType AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND NOT COALESCE((d.extra->'wf'->>'closed')::boolean, false)
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND l.qty - {done} > 0.0005
              AND (@Party::text IS NULL OR UPPER(p.code) = UPPER(@Party::text))
              AND (@Item::text IS NULL OR UPPER(i.code) = UPPER(@Item::text))
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            {docScope}
            ORDER BY d.doc_date, d.doc_no, l.line_no
            """, new
        {
            CompanyId = companyId, DocType = def.DocType, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate),
            Today = LedgerBooksApi.Iso(today), Party = Clean(party), Item = Clean(item), BranchCodes = branch.Codes
        }, cancellationToken: ct))).AsList();

        // The age filter runs in memory after the query; null, zero or negative values leave every
        // line in. An olderThan of 30 keeps lines from documents at least 30 days old.
        if (olderThan is > 0) raw = raw.Where(r => r.AgeDays >= olderThan.Value).ToList();

        var lines = raw.Select(r =>
        {
            // Pending is the line quantity less done, positive because of the SQL threshold. For
            // example, 3 pending at 10 per unit is valued at 30.00.
            var pending = r.Qty - r.Done;
            return new PendingLine(r.DocId, r.DocNo, r.Date, r.AgeDays, r.PartyCode, r.PartyName, r.Mobile, r.LpoNo, r.Salesman, r.Narration,
                r.ItemCode, r.ItemName, r.Unit, r.Qty, r.Done, pending, r.Rate, MoneyMath.Round2(pending * r.UnitValue), MoneyMath.Round2(r.Qty * r.UnitValue));
        }).ToList();
        // Lines are grouped into documents by id. Header fields are copied from the first line,
        // which is the same for every line of one document, and the groups are then ordered by
        // date text and document number.
        var docs = lines.GroupBy(l => l.DocId).Select(g =>
        {
            var h = g.First();
            return new PendingDoc(h.DocId, h.DocNo, h.Date, h.AgeDays, h.PartyCode, h.PartyName, h.Mobile, h.LpoNo, h.Salesman, h.Narration,
                g.Count(), g.Sum(x => x.PendingQty), g.Sum(x => x.PendingValue), g.Sum(x => x.DocValue));
        }).OrderBy(d => d.Date, StringComparer.Ordinal).ThenBy(d => d.DocNo, StringComparer.Ordinal).ToList();
        // The response echoes the lower-cased kind and the dates actually used, defaults included,
        // so the screen shows the range that was applied.
        return Results.Ok(new PendingResult(key.ToLowerInvariant(), def.Label, def.DocType, LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            docs, lines, docs.Count, lines.Count, lines.Sum(l => l.PendingQty), lines.Sum(l => l.PendingValue),
            docs.Count == 0 ? 0 : docs.Max(d => d.AgeDays)));
    }
}
