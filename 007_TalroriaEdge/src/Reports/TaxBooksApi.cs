/*
 * Builds the VAT 201 return and the input and output tax reports as JSON results from PostgreSQL
 * through Dapper. Every endpoint follows the same steps: the feature gate, then date validation,
 * then company and branch scoping. One anonymous parameter object is bound into several queries,
 * and they all share the same branch filter. The return groups live VAT entries by direction, box
 * and emirate into BoxLine rows and compares the totals with the general ledger. DocumentsAsync
 * lists the entries behind the return, shaped through the amendment trail and filtered by vehicle.
 * The tax report reads per document or per line and flips the sign of return lines.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Reports;

// UAE VAT Form 201 tax-return summary and the tax reports (input
// / output tax): the movements in a period laid out by box and emirate for the return, and
// every taxed document or line listed with its tax amount and total.
internal static class TaxBooksApi
{
    // The seven emirates for the box 1a)-1g) rows of the VAT 201 return. Adjustment is the VAT
    // of sale and purchase returns (SR / PR).
    private static readonly (string Code, string Name)[] Emirates =
    [
        ("AZ", "Abu Dhabi"), ("DU", "Dubai"), ("SH", "Sharjah"),
        ("AJ", "Ajman"), ("UQ", "Umm Al Quwain"), ("RK", "Ras Al Khaimah"), ("FU", "Fujairah"),
    ];

    /// <summary>
    /// Shared SQL fragment that expects a doc alias d and the CompanyId and BranchCodes parameters.
    /// A null code array turns the filter off. Otherwise the document's branch must be one of the
    /// company's branches whose code is in the array.
    /// </summary>
    private const string BranchClause = """
        (@BranchCodes::text[] IS NULL
         OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
        """;

    /// <summary>
    /// One grouped row of the return query, mapped by Dapper through the SQL column aliases.
    /// </summary>
    private sealed class BoxRaw
    {
        /// <summary>
        /// Null when the entry carries no VAT 201 box, which sends it to an unmapped line.
        /// </summary>
        public short? Box { get; set; }
        public string? Emirate { get; set; }
        /// <summary>
        /// Summed over every document type, returns included, while Vat and Adjustment split the
        /// tax by whether the document is SR/PR.
        /// </summary>
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public decimal Adjustment { get; set; }
        public string Direction { get; set; } = "";
    }

    /// <summary>
    /// The source is materialised once because it is summed four times. Net is each row's Vat plus
    /// its Adjustment, added up. For example, a row with Vat 80 and Adjustment 10 gives Net 90.
    /// </summary>
    private static BoxLine Line(string box, string label, IEnumerable<BoxRaw> src, string kind = "row")
    {
        var rows = src.ToList();
        return new BoxLine(box, label, kind, rows.Sum(x => x.Taxable), rows.Sum(x => x.Vat), rows.Sum(x => x.Adjustment), rows.Sum(x => x.Vat + x.Adjustment));
    }

    /// <summary>
    /// All amounts are null rather than 0, which tells a fixed empty box apart from a box that
    /// summed to zero.
    /// </summary>
    internal static BoxLine ZeroLine(string box, string label) => new(box, label, "row", null, null, null, null);

    /// <summary>
    /// Kind is one of "row", "section" or "total". Section headers and the boxes 12 to 14 leave the
    /// unused amounts null.
    /// </summary>
    public sealed record BoxLine(string Box, string Label, string Kind, decimal? Taxable, decimal? Vat, decimal? Adjustment, decimal? Net);

    // One VAT transaction in the period with its document's quantity, bill discount and grand
    // total (zero when the document is cancelled or the posting is no longer live), the vehicle
    // references and its place in the amendment trail.
    public sealed record VatDocument(string Date, string DocType, string DocNo, string DocId, string Side,
        string Party, string Trn, string Emirate, string Category, string TaxCode, int? Box,
        decimal Taxable, decimal Vat, decimal Qty, decimal BillDiscount, decimal GrandTotal,
        string? JobNo = null, string? Plate = null, string? Vin = null,
        string Posting = "", int PostingSeq = 0, string PostingNo = "",
        decimal WasTaxable = 0m, decimal WasVat = 0m, decimal WasTotal = 0m);

    /// <summary>
    /// The boxes, the headline totals, the ledger figures to check them against, the
    /// unclassified-line counts, the filed flag and the supporting VAT documents.
    /// </summary>
    public sealed record VatReturnResult(
        string From, string To, string TaxablePerson, string Trn, IReadOnlyList<BoxLine> Boxes,
        decimal OutputTaxable, decimal OutputVat, decimal InputTaxable, decimal InputVat, decimal Net,
        decimal LedgerOutputVat, decimal LedgerInputVat, int UnclassifiedLines, decimal UnclassifiedTaxable,
        bool Filed, IReadOnlyList<VatDocument> Documents);

    /// <summary>
    /// Returns early on the feature gate, a bad date or a failed branch scope. It then runs five
    /// queries on one connection: company, grouped entries, ledger, unclassified lines and filed
    /// flag. After that it loads the documents and assembles the result.
    /// </summary>
    public static async Task<IResult> VatReturnAsync(string from, string to, IEntitlements ent,
        Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? vehicle = null, string? history = null)
    {
        var blocked = ApiErrors.FeatureGate(ent, Feature.TaxBooks);
        if (blocked != null) return blocked;
        // Both dates are passed as ISO strings and cast to date in SQL, where BETWEEN includes
        // both ends.
        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Passing null asks for the scope's effective branches. A failure result is returned as
        // the response unchanged.
        var (codes, fail) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (fail != null) return fail;
        var args = new { CompanyId = companyId, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate), BranchCodes = codes };

        // A missing company row gives a null tuple, and the result then falls back to empty name
        // and TRN.
        var company = await conn.QuerySingleOrDefaultAsync<(string? Name, string? Trn)?>(new CommandDefinition(
            "SELECT name, trn FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));

        // One row per direction, box and emirate. For two Dubai box 1 invoices with VAT 50 and 30
        // and a Dubai SR with VAT 10, the group gets Vat 80 and Adjustment 10, and its Taxable
        // includes all three documents.
        var raw = (await conn.QueryAsync<BoxRaw>(new CommandDefinition($"""
            SELECT v.direction AS Direction, v.vat201_box AS Box, v.emirate_code AS Emirate,
                   SUM(v.taxable) AS Taxable,
                   COALESCE(SUM(v.vat) FILTER (WHERE d.doc_type NOT IN ('SR', 'PR')), 0) AS Vat,
                   COALESCE(SUM(v.vat) FILTER (WHERE d.doc_type IN ('SR', 'PR')), 0) AS Adjustment
            FROM vat_entry v JOIN doc d ON d.id = v.doc_id
            WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            GROUP BY v.direction, v.vat201_box, v.emirate_code
            """, args, cancellationToken: ct))).AsList();

        var lines = new List<BoxLine>();
        // Direction is compared exactly, so only rows spelled OUTPUT or INPUT reach the boxes.
        var outputs = raw.Where(r => r.Direction == "OUTPUT").ToList();
        var inputs = raw.Where(r => r.Direction == "INPUT").ToList();

        // Output tax. Box 1 in per-emirate rows; every output carries an emirate (party or
        // company state), the blank row is the safety net.
        lines.Add(new BoxLine("", "VAT on sales and all other outputs", "section", null, null, null, null));
        // Index i gives the letter: 0 is 1a Abu Dhabi and 6 is 1g Fujairah. Emirate codes match
        // without regard to case.
        var box1 = outputs.Where(r => r.Box == 1).ToList();
        for (var i = 0; i < Emirates.Length; i++)
            lines.Add(Line($"1{(char)('a' + i)}", "Standard rated supplies in " + Emirates[i].Name,
                box1.Where(r => string.Equals(r.Emirate, Emirates[i].Code, StringComparison.OrdinalIgnoreCase))));
        // Used to find box 1 rows whose emirate is null or not one of the seven codes, so they are
        // still shown.
        var known = Emirates.Select(e => e.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unplacedBox1 = outputs.Where(r => r.Box == 1 && (r.Emirate == null || !known.Contains(r.Emirate))).ToList();
        // The extra row appears only when the unplaced rows have a non-zero taxable or net. Groups
        // that cancel out, such as taxable 100 and -100, add nothing.
        if (unplacedBox1.Count > 0 && (unplacedBox1.Sum(x => x.Taxable) != 0m || unplacedBox1.Sum(x => x.Vat + x.Adjustment) != 0m))
            lines.Add(Line("1", "Standard rated supplies - emirate not recorded (set the emirate on the company or the customer)", unplacedBox1));
        // Box 2 is always this empty row. Output rows recorded with box 2 fall into the unmapped
        // line below.
        lines.Add(ZeroLine("2", "Tax refunds provided to tourists"));
        lines.Add(Line("3", "Supplies subject to the reverse charge provisions", outputs.Where(r => r.Box == 3)));
        lines.Add(Line("4", "Zero rated supplies", outputs.Where(r => r.Box == 4)));
        lines.Add(Line("5", "Exempt supplies", outputs.Where(r => r.Box == 5)));
        lines.Add(Line("6", "Goods imported into the UAE", outputs.Where(r => r.Box == 6)));
        lines.Add(Line("7", "Adjustments to goods imported into the UAE", outputs.Where(r => r.Box == 7)));
        // The pattern also matches a null box, so outputs without a box still count toward box 8.
        var unmappedOut = outputs.Where(r => r.Box is not (1 or 3 or 4 or 5 or 6 or 7)).ToList();
        if (unmappedOut.Count > 0)
            lines.Add(Line("—", "Outputs with no VAT 201 box", unmappedOut));
        // Box 8 sums every output row, including the unplaced and unmapped ones, so it equals the
        // sum of the lines above it.
        lines.Add(Line("8", "Totals", outputs, "total"));

        // Input tax.
        lines.Add(new BoxLine("", "VAT on expenses and all other inputs", "section", null, null, null, null));
        // The input side follows the output pattern. Any box other than 9 or 10, or no box at all,
        // goes to the unmapped input line.
        lines.Add(Line("9", "Standard rated expenses", inputs.Where(r => r.Box == 9)));
        lines.Add(Line("10", "Supplies subject to the reverse charge provisions", inputs.Where(r => r.Box == 10)));
        var unmappedIn = inputs.Where(r => r.Box is not (9 or 10)).ToList();
        if (unmappedIn.Count > 0)
            lines.Add(Line("—", "Inputs with no VAT 201 box", unmappedIn));
        lines.Add(Line("11", "Totals", inputs, "total"));

        // Due and recoverable tax include the return adjustments, the same figure as each row's
        // Net.
        var outVat = outputs.Sum(r => r.Vat + r.Adjustment);
        var inVat = inputs.Sum(r => r.Vat + r.Adjustment);
        // For example, output 500 and input 700 give net -200, shown in box 14 as 200 refundable.
        var net = outVat - inVat;
        lines.Add(new BoxLine("", "Net VAT due", "section", null, null, null, null));
        lines.Add(new BoxLine("12", "Total value of due tax for the period", "total", null, null, null, outVat));
        lines.Add(new BoxLine("13", "Total value of recoverable tax for the period", "total", null, null, null, inVat));
        // Box 14 always holds the absolute amount, and the label carries the direction.
        lines.Add(new BoxLine("14", net >= 0 ? "Net VAT payable to the FTA" : "Net VAT refundable from the FTA", "total", null, null, null, Math.Abs(net)));

        // The ledger's view of the same period: output VAT and input VAT, to set against boxes 12 and 13.
        var ledger = await conn.QuerySingleAsync<(decimal Output, decimal Input)>(new CommandDefinition($"""
            SELECT COALESCE(SUM(g.credit - g.debit) FILTER (WHERE a.account_type = 'VatOutput'), 0),
                   COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.account_type = 'VatInput'), 0)
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            """,
            args, cancellationToken: ct));

        // Documents in the period carrying tax but no link to a tax code - no return box, so
        // they are missing from every line above.
        var unclassifiedSql = $"""
            SELECT COUNT(*)::int, COALESCE(SUM((l.line_total - l.vat_amt) * d.fx_rate), 0)
            FROM doc_line l JOIN doc d ON d.id = l.doc_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND NOT l.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR', 'STI') AND l.tax_code_id IS NULL
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            """;
        // The taxable amount is converted to base currency. A line total of 105 with VAT 5 at rate
        // 3.6725 gives (105-5)*3.6725 = 367.25. Only submitted or amended line documents are
        // counted.
        var unclassified = await conn.QuerySingleAsync<(int Lines, decimal Taxable)>(new CommandDefinition(unclassifiedSql, args, cancellationToken: ct));
        // True when any live VAT entry dated in the period is already tied to a return id.
        var filedSql = """
            SELECT EXISTS (SELECT 1 FROM vat_entry v JOIN doc d ON d.id = v.doc_id
                           WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND v.return_id IS NOT NULL
                             AND d.doc_date BETWEEN @From::date AND @To::date)
            """;
        var filed = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(filedSql, args, cancellationToken: ct));
        // The raw vehicle and history query values are turned into a search term and a history
        // flag before the documents are listed.
        var docs = await DocumentsAsync(conn, companyId, args, GarageDocRefs.Term(vehicle), AmendTrail.Wants(history), ct);
        // Headline taxable totals include unmapped rows. The ledger figures are set against outVat
        // and inVat, box 12 and box 13.
        return Results.Ok(new VatReturnResult(
            LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate), company?.Name ?? "", company?.Trn ?? "", lines,
            outputs.Sum(r => r.Taxable), outVat, inputs.Sum(r => r.Taxable), inVat, net,
            ledger.Output, ledger.Input, unclassified.Lines, unclassified.Taxable, filed, docs));
    }

    /// <summary>
    /// PostedAt and RowKey feed the amendment trail and are not copied into VatDocument.
    /// </summary>
    private sealed class DocRaw
    {
        public string Date { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocId { get; set; } = "";
        public string Side { get; set; } = "";
        public string Party { get; set; } = "";
        public string Trn { get; set; } = "";
        public string Emirate { get; set; } = "";
        public string Category { get; set; } = "";
        public string TaxCode { get; set; } = "";
        /// <summary>
        /// Direction, tax code, box, emirate and reverse-charge category joined by '|'. Entries for
        /// the same document with the same key are treated as one posting line in the trail.
        /// </summary>
        public string RowKey { get; set; } = "";
        public short? Box { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public decimal Qty { get; set; }
        public decimal BillDiscount { get; set; }
        public decimal GrandTotal { get; set; }
        public DateTime PostedAt { get; set; }
    }

    /// <summary>
    /// Loads every VAT entry in the period and hands them to AmendTrail.Shape, which yields items
    /// that point back to the loaded rows by index. It then drops items whose vehicle does not
    /// match. It builds each VatDocument with the amounts zeroed according to the item's collapsed,
    /// live and cancelled state.
    /// </summary>
    private static async Task<List<VatDocument>> DocumentsAsync(Npgsql.NpgsqlConnection conn, Guid companyId, object args, string? vehicleTerm, bool history, CancellationToken ct)
    {
        // Every VAT transaction in the period, each document's transactions in posting order.
        var sql = $"""
            SELECT d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo, d.id::text AS DocId, v.direction AS Side,
                   COALESCE(p.name, '') AS Party, COALESCE(p.trn, '') AS Trn, COALESCE(v.emirate_code, '') AS Emirate,
                   COALESCE(t.kind, '') AS Category, COALESCE(t.code, '') AS TaxCode, v.vat201_box AS Box, v.taxable AS Taxable, v.vat AS Vat,
                   (SELECT COALESCE(SUM(l.qty * l.factor), 0) FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted) AS Qty,
                   {MoneyMath.BaseDocTotalSql("d", "doc_discount")} AS BillDiscount, {MoneyMath.BaseDocTotalSql("d", "grand_total")} AS GrandTotal,
                   v.posted_at AS PostedAt,
                   concat_ws('|', v.direction, COALESCE(v.tax_code_id::text, ''), COALESCE(v.vat201_box::text, ''), COALESCE(v.emirate_code, ''), COALESCE(v.rcm_category_id::text, '')) AS RowKey
            FROM vat_entry v
            JOIN doc d ON d.id = v.doc_id
            LEFT JOIN party p ON p.id = COALESCE(d.party_id, (SELECT g.party_id FROM gl_entry g WHERE g.doc_id = d.id AND g.party_id IS NOT NULL AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1))
            LEFT JOIN tax_code t ON t.id = v.tax_code_id
            WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            ORDER BY d.doc_date, d.doc_type, d.doc_no, d.id, v.posted_at, v.direction, v.vat201_box, v.row_version
            """;
        // The query sorts each document's entries together by posted_at, so the trail receives
        // every document's postings in time order. When a document has no party, the party comes
        // from its first general-ledger entry by entry number.
        var all = (await conn.QueryAsync<DocRaw>(new CommandDefinition(sql, args, cancellationToken: ct))).AsList();
        // This list is aligned index for index with all, so docIds[i.Row] and all[i.Row] refer to
        // the same entry.
        var docIds = all.Select(r => Guid.Parse(r.DocId)).ToList();
        var facts = await AmendTrail.LoadAsync(conn, docIds, ct);
        // The Row values are built from the same list in the same order, so each item's Row index
        // points back into all.
        var items = AmendTrail.Shape(all.Select((r, i) => new AmendTrail.Row(docIds[i], r.PostedAt, null, r.RowKey, r.Taxable, r.Vat)).ToList(), facts, history);

        var refs = await GarageDocRefs.ForDocsAsync(conn, companyId, docIds, ct);
        var result = new List<VatDocument>(items.Count);
        // Items are walked in the order Shape returns them, not the SQL order.
        foreach (var i in items)
        {
            var r = all[i.Row];
            var gref = GarageDocRefs.Of(refs, r.DocId);
            // Rows whose garage references do not match the vehicle term are left out of the list.
            if (!GarageDocRefs.Matches(gref, vehicleTerm))
                continue;
            var cancelled = facts.TryGetValue(docIds[i.Row], out var f) && f.IsCancelled;
            // A cancelled document, or a posting that is no longer live, reports zero quantity,
            // bill discount and grand total.
            var closed = cancelled || !i.Live;
            // Collapsed items show zero taxable and VAT and move the old amounts into WasTaxable
            // and WasVat. A cancelled document keeps its grand total in WasTotal.
            result.Add(new VatDocument(r.Date, r.DocType, r.DocNo, r.DocId, r.Side, r.Party, r.Trn, r.Emirate,
                r.Category, r.TaxCode, r.Box, i.Collapsed ? 0m : r.Taxable, i.Collapsed ? 0m : r.Vat, closed ? 0m : r.Qty, closed ? 0m : r.BillDiscount, closed ? 0m : r.GrandTotal,
                gref.JobNo, gref.Plate, gref.Vin, i.Posting, i.Seq, i.No, i.Collapsed ? i.WasA : 0m, i.Collapsed ? i.WasB : 0m, cancelled ? r.GrandTotal : 0m));
        }
        return result;
    }

    // One line of the input / output tax report: a document (bill mode) or a document line
    // (product mode) with its taxable amount, rate, tax amount and total.
    public sealed record TaxRow(int Sl, string Date, string DocType, string DocNo, string DocId,
        string Party, string Trn, string Item, decimal BillAmount, decimal TaxRate, decimal TaxAmount, decimal TotalAmount, string TaxCode, string ReverseCharge,
        string? JobNo = null, string? Plate = null, string? Vin = null);

    /// <summary>
    /// The totals are sums over the returned rows, after the sign flip and the vehicle filter.
    /// </summary>
    public sealed record TaxReportResult(string Side, string Mode, string From, string To,
        IReadOnlyList<TaxRow> Rows, decimal BillAmount, decimal TaxAmount, decimal TotalAmount);

    /// <summary>
    /// Filled by both query shapes. Bill mode leaves Item empty and TaxRate 0, and product mode
    /// leaves ReverseCharge empty.
    /// </summary>
    private sealed class TaxRaw
    {
        public string Date { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocId { get; set; } = "";
        public string Party { get; set; } = "";
        public string Trn { get; set; } = "";
        public string Item { get; set; } = "";
        public string TaxCode { get; set; } = "";
        public string ReverseCharge { get; set; } = "";
        public decimal BillAmount { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxAmount { get; set; }
    }

    /// <summary>
    /// Checks the gate and normalises side and mode, then queries per document or per line. It then
    /// numbers, signs and totals the rows that pass the vehicle filter.
    /// </summary>
    public static async Task<IResult> TaxReportAsync(string? side, string? mode, string from, string to,
        string? tax, string? docType, IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? vehicle = null)
    {
        var blocked = ApiErrors.FeatureGate(ent, Feature.TaxBooks);
        if (blocked != null) return blocked;
        // Side defaults to OUTPUT and mode to bill, trimmed and case-folded before the check. For
        // example, " input " is accepted as INPUT.
        var sd = (side ?? "OUTPUT").Trim().ToUpperInvariant();
        if (sd != "INPUT" && sd != "OUTPUT") return ApiErrors.Validation("side must be INPUT or OUTPUT.");
        var md = (mode ?? "bill").Trim().ToLowerInvariant();
        if (md != "bill" && md != "product") return ApiErrors.Validation("mode must be bill or product.");
        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, fail) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (fail != null) return fail;
        // Blank tax and docType become null, which turns the matching SQL filter off. The tax code
        // is compared without regard to case, and docType is uppercased to match the stored type.
        var args = new { CompanyId = companyId, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate), Side = sd,
            Tax = string.IsNullOrWhiteSpace(tax) ? null : tax.Trim(), DocType = string.IsNullOrWhiteSpace(docType) ? null : docType.Trim().ToUpperInvariant(), BranchCodes = codes };
        List<TaxRaw> raw;
        // Bill mode groups the live VAT entries of the chosen side per document. The "in"
        // reverse-charge amount comes only from the grouped rows, so it is non-zero only on the
        // INPUT side. The "out" amount is read from all of the document's live entries by a
        // subquery.
        if (md == "bill")
        {
            // One row per document: the whole taxable amount, the summed tax amount, and the reverse-charge note.
            raw = (await conn.QueryAsync<TaxRaw>(new CommandDefinition($"""
                SELECT d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo, d.id::text AS DocId,
                       COALESCE(MAX(p.name), '') AS Party, COALESCE(MAX(p.trn), '') AS Trn, '' AS Item,
                       SUM(v.taxable) AS BillAmount, 0::numeric AS TaxRate, SUM(v.vat) AS TaxAmount,
                       COALESCE(string_agg(DISTINCT t.code, ', '), '') AS TaxCode,
                       CASE WHEN bool_or(t.kind = 'RCM') THEN
                            'Reverse charge in: ' || to_char(COALESCE(SUM(v.vat) FILTER (WHERE t.kind = 'RCM' AND v.direction = 'INPUT'), 0), 'FM999G999G990D00')
                         || ' · out: ' || to_char(COALESCE((SELECT SUM(v2.vat) FROM vat_entry v2 JOIN tax_code t2 ON t2.id = v2.tax_code_id
                                                           WHERE v2.doc_id = d.id AND NOT v2.is_deleted AND t2.kind = 'RCM' AND v2.direction = 'OUTPUT'), 0), 'FM999G999G990D00')
                            ELSE '' END AS ReverseCharge
                FROM vat_entry v
                JOIN doc d ON d.id = v.doc_id
                LEFT JOIN party p ON p.id = COALESCE(d.party_id, (SELECT g.party_id FROM gl_entry g WHERE g.doc_id = d.id AND g.party_id IS NOT NULL AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1))
                LEFT JOIN tax_code t ON t.id = v.tax_code_id
                WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted AND v.direction = @Side
                  AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
                  AND (@Tax::text IS NULL OR UPPER(t.code) = UPPER(@Tax::text))
                  AND (@DocType::text IS NULL OR d.doc_type = @DocType::text)
                GROUP BY d.id, d.doc_date, d.doc_type, d.doc_no
                ORDER BY d.doc_date, d.doc_no
                """, args, cancellationToken: ct))).AsList();
        }
        else
        {
            // One row per product line.
            raw = (await conn.QueryAsync<TaxRaw>(new CommandDefinition($"""
                SELECT x.Date, x.DocType, x.DocNo, x.DocId, x.Party, x.Trn, x.Item, x.BillAmount, x.TaxRate, x.TaxAmount, x.TaxCode, '' AS ReverseCharge
                FROM (
                    SELECT d.doc_date AS sort_date, d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo, d.id::text AS DocId,
                           COALESCE(p.name, '') AS Party, COALESCE(p.trn, '') AS Trn,
                           COALESCE(NULLIF(l.description, ''), i.name, '') AS Item, l.line_no AS ln,
                           (l.line_total - l.vat_amt) * d.fx_rate AS BillAmount, t.rate AS TaxRate, l.vat_amt * d.fx_rate AS TaxAmount, t.code AS TaxCode
                    FROM doc_line l
                    JOIN doc d ON d.id = l.doc_id
                    JOIN tax_code t ON t.id = l.tax_code_id
                    LEFT JOIN item i ON i.id = l.item_id
                    LEFT JOIN party p ON p.id = COALESCE(d.party_id, (SELECT g.party_id FROM gl_entry g WHERE g.doc_id = d.id AND g.party_id IS NOT NULL AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1))
                    WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND NOT l.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
                      AND d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR', 'STI')   -- STI: Talroria Garage stage invoice (9057), a line document like SI
                      AND (CASE WHEN d.doc_type IN ('SI', 'POS', 'SR', 'STI') THEN 'OUTPUT' ELSE 'INPUT' END) = @Side
                      AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
                      AND (@Tax::text IS NULL OR UPPER(t.code) = UPPER(@Tax::text))
                      AND (@DocType::text IS NULL OR d.doc_type = @DocType::text)
                    UNION ALL
                    SELECT d.doc_date, d.doc_date::text, d.doc_type, d.doc_no, d.id::text, COALESCE(p.name, ''), COALESCE(p.trn, ''),
                           COALESCE(NULLIF(d.notes, ''), '(voucher)'), 0,
                           v.taxable, t.rate, v.vat, COALESCE(t.code, '')
                    FROM vat_entry v
                    JOIN doc d ON d.id = v.doc_id
                    LEFT JOIN tax_code t ON t.id = v.tax_code_id
                    LEFT JOIN party p ON p.id = COALESCE(d.party_id, (SELECT g.party_id FROM gl_entry g WHERE g.doc_id = d.id AND g.party_id IS NOT NULL AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1))
                    WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted AND v.direction = @Side
                      AND d.doc_type NOT IN ('SI', 'POS', 'SR', 'PI', 'PR', 'STI')
                      AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
                      AND (@Tax::text IS NULL OR UPPER(t.code) = UPPER(@Tax::text))
                      AND (@DocType::text IS NULL OR d.doc_type = @DocType::text)
                ) x
                ORDER BY x.sort_date, x.DocNo, x.ln
                """, args, cancellationToken: ct))).AsList();
        }
        // In product mode, line documents give one row per line with an inner-joined tax code, so
        // lines without a code never appear here. Every other document type gives one row per VAT
        // entry with line number 0 and its notes or "(voucher)" as the item.
        var rows = new List<TaxRow>(raw.Count);
        // The serial number counts only the rows kept, so the numbering has no gaps after the
        // vehicle filter.
        var sl = 0;
        // Garage references are fetched in one query for every document in the raw rows before
        // filtering.
        var refs = await GarageDocRefs.ForDocsAsync(conn, companyId, raw.Select(r => Guid.Parse(r.DocId)), ct);
        var vehicleTerm = GarageDocRefs.Term(vehicle);
        foreach (var r in raw)
        {
            var gref = GarageDocRefs.Of(refs, r.DocId);
            // Filtering applies only when a vehicle term was given, so with no term every row is
            // kept.
            if (vehicleTerm != null && !GarageDocRefs.Matches(gref, vehicleTerm)) continue;
            // In product mode the lines of sale and purchase returns (SR / PR) count negative.
            var sign = md == "product" && r.DocType is "SR" or "PR" ? -1m : 1m;
            // For example, a PR line in product mode with amount 200 and tax 10 becomes -200 and
            // -10, with a total of -210. In bill mode the amounts keep their stored sign.
            var taxable = sign * r.BillAmount;
            var vat = sign * r.TaxAmount;
            rows.Add(new TaxRow(++sl, r.Date, r.DocType, r.DocNo, r.DocId, r.Party, r.Trn, r.Item,
                taxable, r.TaxRate, vat, taxable + vat, r.TaxCode, r.ReverseCharge, gref.JobNo, gref.Plate, gref.Vin));
        }
        // The footer totals are sums of the signed row values, so product-mode returns reduce
        // them.
        return Results.Ok(new TaxReportResult(sd, md, LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            rows, rows.Sum(r => r.BillAmount), rows.Sum(r => r.TaxAmount), rows.Sum(r => r.TotalAmount)));
    }
}
