/*
 * Builds two read-only tax reports for one company and an inclusive date range, each limited to
 * the caller's branches through a shared SQL clause. VatReturnAsync groups VAT entries by
 * direction, VAT 201 box, emirate and filing state. It then folds those groups into ordered return
 * lines and adds ledger control totals, a count of untaxed lines and a filed flag. It also
 * attaches a per-entry drill built by DocumentsAsync. DocumentsAsync labels each entry's place in
 * its document's amendment chain and either lists every posting or keeps only the surviving ones
 * as NET rows. TaxReportAsync lists one side's tax by voucher or by line, flips the sign of
 * product-mode returns, and totals the rows.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Vat;

namespace Talroria.Edge.Reports;

/// <summary>VAT and tax books - the VAT 201 boxes, the VAT return drill, and the Tax Investigation
/// Report.</summary>
internal static class TaxBooksApi
{
    /// <summary>Narrows a query to the staff's branches. @BranchCodes is null for an
    /// unrestricted staffer, so one clause reads correctly for both.</summary>
    private const string BranchClause = """
(@BranchCodes::text[] IS NULL
 OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
""";

    /// <summary>The UAE emirates the VAT Return shows one row of standard-rated sales for, in a
    /// fixed order, so the boxes land in the same rows no matter which emirates the period had
    /// sales in.</summary>
    private static readonly (string Code, string Name)[] Emirates =
        UaeEmirates.All.Select(e => (Code: e.Code, Name: e.Name)).ToArray();

    /// <summary>Sums a set of raw box rows into one return line.</summary>
    private static BoxLine SumLine(string box, string label, IEnumerable<BoxRaw> src, string kind = "row")
    {
        // Materialised once because the sequence is summed four times below, and callers pass
        // deferred Where queries.
        var l = src.ToList();
        // Net is Vat plus Adjustment, so SR/PR tax stays in its own column but still counts toward
        // the line's net. An empty source gives zeros rather than nulls, so a period with no
        // zero-rated sales still shows box 4 at 0.
        return new BoxLine(box, label, kind,
            l.Sum(x => x.Taxable), l.Sum(x => x.Vat), l.Sum(x => x.Adjustment), l.Sum(x => x.Vat + x.Adjustment));
    }

    /// <summary>A return line with no figures.</summary>
    internal static BoxLine BlankLine(string box, string label) =>
        new(box, label, "row", null, null, null, null);

    /// <summary>
    /// Returns the VAT 201 return for the from–to range, both ends inclusive. history is only
    /// passed on to the drill, so the box figures never depend on it.
    /// </summary>
    public static async Task<IResult> VatReturnAsync(string? from, string? to, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct, bool history = false)
    {
        // The entitlement check runs before input validation, so a company without the tax ledger
        // gets the gate result even when its dates are bad.
        if (ApiErrors.FeatureGate(ent, Feature.TaxLedger) is { } gate) return gate;
        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        // await using keeps the connection open for every query below, the drill included, and
        // disposes it when the method returns.
        await using var conn = await db.OpenConnectionAsync(ct);
        // The codes returned here feed @BranchCodes; a null list leaves BranchClause open to every
        // branch of the company.
        var (branchCodes, scopeFail) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeFail is not null) return scopeFail;

        // One argument object serves every query below. The dates go to SQL as ISO strings cast to
        // date, and BETWEEN includes both ends.
        var args = new { CompanyId = companyId, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate), BranchCodes = branchCodes };

        // The nullable tuple makes a missing company row yield null instead of throwing; the
        // result then falls back to an empty name and TRN.
        var company = await conn.QuerySingleOrDefaultAsync<(string Name, string Trn, string Emirate)?>(new CommandDefinition("""
            SELECT name, trn, emirate_code FROM company WHERE id = @CompanyId
            """, new { CompanyId = companyId }, cancellationToken: ct));
        // Normalised so it can be compared with the emirate codes below. It stays null when the
        // company row or its emirate is missing.
        var companyEmirate = UaeEmirates.NormalizeCode(company?.Emirate);

        // The emirate a return the authority already holds recorded, where one was lodged. VAT is
        // payable to the emirate it was collected in, which is what that return names - so a sale
        // carrying no emirate of its own files under this one, rather than the company's current
        // profile.
        var rows = await conn.QueryAsync<BoxRaw>(new CommandDefinition($"""
            SELECT v.direction AS Direction, v.vat201_box AS Box, v.emirate_code AS Emirate,
                   COUNT(DISTINCT v.doc_id)::int AS Docs,
                   (v.return_id IS NOT NULL) AS Filed, (vr.boxes->>'defaultEmirate') AS FiledDefault,
                   SUM(v.taxable) AS Taxable,
                   COALESCE(SUM(v.vat) FILTER (WHERE d.doc_type NOT IN ('SR', 'PR')), 0) AS Vat,
                   COALESCE(SUM(v.vat) FILTER (WHERE d.doc_type IN ('SR', 'PR')), 0) AS Adjustment
            FROM vat_entry v JOIN doc d ON d.id = v.doc_id
            LEFT JOIN vat_return vr ON vr.id = v.return_id
            WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            GROUP BY v.direction, v.vat201_box, v.emirate_code, (v.return_id IS NOT NULL), (vr.boxes->>'defaultEmirate')
            """, args, cancellationToken: ct));
        // Grouping by filed state and by the return's default emirate can split one box and
        // emirate across several rows, which is why every figure below is summed rather than read
        // off a single row.
        var raw = rows.AsList();

        var lines = new List<BoxLine>();
        // Direction is compared exactly, so a row whose direction is neither value reaches no line
        // and no total.
        var outputs = raw.Where(r => r.Direction == "OUTPUT").ToList();
        var inputs  = raw.Where(r => r.Direction == "INPUT").ToList();

        // Section lines have an empty box and no figures; Kind is what tells them apart from rows
        // and totals.
        lines.Add(new BoxLine("", "VAT on sales and all other outputs", "section", null, null, null, null));
        // Only box 1 is split by emirate; every other box is summed whatever its emirate.
        var output1 = outputs.Where(r => r.Box == 1).ToList();
        // A standard-rated sale that names no emirate files under the emirate its lodged return
        // recorded, or else the company's own.
        var defaulted = output1.Where(r => UaeEmirates.NormalizeCode(r.Emirate) == null && FiledEmirate(r, companyEmirate) != null).ToList();
        // Rewrites the grouped row's emirate in place, before the per-emirate loop reads it, so
        // these rows land in an emirate line. A row whose filed return recorded no usable emirate
        // is not in this list, keeps its null, and falls to the unrecorded line.
        foreach (var r in defaulted) r.Emirate = FiledEmirate(r, companyEmirate)!;
        // Labels run 1a, 1b and so on in UaeEmirates order, so the third emirate in that list
        // becomes 1c. Every emirate gets a line even with no sales.
        for (var i = 0; i < Emirates.Length; i++)
            lines.Add(SumLine($"1{(char)('a' + i)}", "Standard rated supplies in " + Emirates[i].Name,
                output1.Where(r => string.Equals(r.Emirate, Emirates[i].Code, StringComparison.OrdinalIgnoreCase))));
        // Case-insensitive to match the comparison in the loop, so a lower-case code is neither
        // counted twice nor dropped.
        var known = Emirates.Select(e => e.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Catches rows still without an emirate after defaulting and rows whose code matches no
        // listed emirate, so each box 1 row reaches one box 1 line.
        var unknown = output1.Where(r => r.Emirate is null || !known.Contains(r.Emirate)).ToList();
        // Shown only when it carries money. Rows whose taxable and net tax both sum to zero add no
        // line.
        if (unknown.Sum(x => x.Taxable) != 0m || unknown.Sum(x => x.Vat + x.Adjustment) != 0m)
            lines.Add(SumLine("1", "Standard rated supplies - emirate not recorded (set the company's emirate in Company Profile)", unknown));
        // Box 2 always stays blank; an entry tagged box 2 matches none of the boxes below and
        // lands in the no-box line.
        lines.Add(BlankLine("2", "Tax refunds provided to tourists"));
        lines.Add(SumLine("3", "Supplies subject to the reverse charge provisions", outputs.Where(r => r.Box == 3)));
        lines.Add(SumLine("4", "Zero rated supplies", outputs.Where(r => r.Box == 4)));
        lines.Add(SumLine("5", "Exempt supplies", outputs.Where(r => r.Box == 5)));
        lines.Add(SumLine("6", "Goods imported into the UAE", outputs.Where(r => r.Box == 6)));
        lines.Add(SumLine("7", "Adjustments to goods imported into the UAE", outputs.Where(r => r.Box == 7)));
        // The pattern also matches a null box, so untagged outputs and any box not listed above
        // are gathered here rather than lost.
        var otherOut = outputs.Where(r => r.Box is not (1 or 3 or 4 or 5 or 6 or 7)).ToList();
        if (otherOut.Count > 0) lines.Add(SumLine("—", "Outputs with no VAT 201 box", otherOut));
        // Covers every output row, so its Taxable and Net match the sum of the lines above, the
        // unrecorded-emirate and no-box lines included.
        lines.Add(SumLine("8", "Totals", outputs, "total"));

        lines.Add(new BoxLine("", "VAT on expenses and all other inputs", "section", null, null, null, null));
        lines.Add(SumLine("9", "Standard rated expenses", inputs.Where(r => r.Box == 9)));
        lines.Add(SumLine("10", "Supplies subject to the reverse charge provisions", inputs.Where(r => r.Box == 10)));
        // As on the output side, null boxes and any box other than 9 or 10 collect here.
        var otherIn = inputs.Where(r => r.Box is not (9 or 10)).ToList();
        if (otherIn.Count > 0) lines.Add(SumLine("—", "Inputs with no VAT 201 box", otherIn));
        lines.Add(SumLine("11", "Totals", inputs, "total"));

        // Due and recoverable tax include the SR/PR adjustments, matching the Net column of boxes
        // 8 and 11.
        var outVat = outputs.Sum(r => r.Vat + r.Adjustment);
        var inVat  = inputs.Sum(r => r.Vat + r.Adjustment);
        // For example, outputs of 1,000 and inputs of 1,500 give a net of -500, shown in box 14 as
        // 500 refundable; net itself keeps its sign in the result.
        var net    = outVat - inVat;
        lines.Add(new BoxLine("", "Net VAT due", "section", null, null, null, null));
        // Boxes 12 to 14 fill only the Net column.
        lines.Add(new BoxLine("12", "Total value of due tax for the period", "total", null, null, null, outVat));
        lines.Add(new BoxLine("13", "Total value of recoverable tax for the period", "total", null, null, null, inVat));
        // A net of exactly zero is labelled payable.
        lines.Add(new BoxLine("14", net >= 0 ? "Net VAT payable to the FTA" : "Net VAT refundable from the FTA", "total", null, null, null, Math.Abs(net)));

        // Control figures straight off the ledger accounts the engine uses for tax, for reconciling.
        var ledger = await conn.QuerySingleAsync<(decimal OutVat, decimal InVat)>(new CommandDefinition($"""
            SELECT COALESCE(SUM(g.credit - g.debit) FILTER (WHERE a.account_type = 'VatOutput'), 0),
                   COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.account_type = 'VatInput'), 0)
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            """, args, cancellationToken: ct));

        // Sales/purchase lines that carry no tax code - surfaced so nothing is missed.
        var unclassified = await conn.QuerySingleAsync<(int Lines, decimal Sales)>(new CommandDefinition($"""
            SELECT COUNT(*)::int, COALESCE(SUM((l.line_total - l.vat_amt) * d.fx_rate), 0)
            FROM doc_line l JOIN doc d ON d.id = l.doc_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND NOT l.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR') AND l.tax_code_id IS NULL
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            """, args, cancellationToken: ct));

        // Whether a return has been filed against any of this period's activity.
        var filed = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (SELECT 1 FROM vat_entry v JOIN doc d ON d.id = v.doc_id
                           WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND v.return_id IS NOT NULL
                             AND d.doc_date BETWEEN @From::date AND @To::date)
            """, args, cancellationToken: ct));

        // The drill uses the same open connection and arguments, so it covers the same period and
        // branches as the boxes.
        var documents = await DocumentsAsync(conn, args, history, ct);
        // EmirateDefaultedDocs adds up each defaulted group's distinct-document count, and
        // EmirateDefaultedTaxable is the taxable value moved into emirate lines by the defaulting
        // above.
        return Results.Ok(new VatReturnResult(LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            company?.Name ?? "", company?.Trn ?? "", lines,
            outputs.Sum(r => r.Taxable), outVat, inputs.Sum(r => r.Taxable), inVat, net,
            ledger.OutVat, ledger.InVat, unclassified.Lines, unclassified.Sales, filed, documents,
            CompanyEmirate: companyEmirate,
            EmirateDefaultedDocs: defaulted.Sum(r => r.Docs), EmirateDefaultedTaxable: defaulted.Sum(r => r.Taxable)));
    }

    /// <summary>The emirate a sale files under when it names none: the one its lodged return
    /// recorded, or else the company's own.</summary>
    private static string? FiledEmirate(BoxRaw r, string? companyEmirate) =>
        r.Filed ? UaeEmirates.NormalizeCode(r.FiledDefault) : companyEmirate;

    /// <summary>
    /// Dapper row for the grouped box query. It is a mutable class because the emirate defaulting
    /// rewrites Emirate after loading.
    /// </summary>
    private sealed class BoxRaw
    {
        /// <summary>
        /// vat201_box; null when an entry has no box, which sends it to a no-box line.
        /// </summary>
        public short? Box { get; set; }
        public string Direction { get; set; } = "";
        /// <summary>
        /// The entry's own code as loaded, possibly null or unnormalised until defaulted.
        /// </summary>
        public string? Emirate { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        /// <summary>VAT on returns (SR/PR), kept apart from <see cref="Vat"/>.</summary>
        public decimal Adjustment { get; set; }
        /// <summary>
        /// Distinct documents within this group only.
        /// </summary>
        public int Docs { get; set; }
        /// <summary>
        /// True when the group's entries are attached to a lodged return.
        /// </summary>
        public bool Filed { get; set; }
        /// <summary>
        /// defaultEmirate read from that return's boxes JSON; null when the entries are unfiled or
        /// the key is absent.
        /// </summary>
        public string? FiledDefault { get; set; }
    }

    /// <summary>
    /// Kind is "row", "section" or "total" as built above. Section and blank lines leave all
    /// figures null, and boxes 12 to 14 fill only Net.
    /// </summary>
    public sealed record BoxLine(string Box, string Label, string Kind,
        decimal? Taxable, decimal? Vat, decimal? Adjustment, decimal? Net);

    /// <summary>
    /// OutputVat and InputVat include adjustments; LedgerOutputVat and LedgerInputVat are the GL
    /// control totals to set against them.
    /// </summary>
    public sealed record VatReturnResult(string From, string To, string TaxablePerson, string Trn,
        IReadOnlyList<BoxLine> Boxes, decimal OutputTaxable, decimal OutputVat, decimal InputTaxable, decimal InputVat,
        decimal Net, decimal LedgerOutputVat, decimal LedgerInputVat, int UnclassifiedLines, decimal UnclassifiedTaxable,
        bool Filed, IReadOnlyList<VatDocument> Documents, string? CompanyEmirate = null,
        int EmirateDefaultedDocs = 0, decimal EmirateDefaultedTaxable = 0);

    /// <summary>
    /// Event and EventLabel come from the amendment labels. DocNo may be the number the document
    /// had at posting, while CurrentDocNo is always its present number.
    /// </summary>
    public sealed record VatDocument(string Date, string DocType, string DocNo, string DocId, string Side, string Party,
        string Trn, string Emirate, string Category, string TaxCode, int? Box, decimal Taxable, decimal Vat,
        decimal Qty, decimal BillDiscount, decimal GrandTotal, string Status = "", string Event = "",
        string EventLabel = "", string CurrentDocNo = "");

    /// <summary>Row-drill behind the VAT 201 boxes: one row per VAT entry in the period, joined back
    /// to its document, party and tax code. Quantity, discount and grand total are the document's,
    /// repeated on each of its rows. By default each document shows its surviving postings as NET
    /// rows; with <paramref name="history"/> every posting of its amendment chain is listed.</summary>
    private static async Task<List<VatDocument>> DocumentsAsync(NpgsqlConnection conn, object args, bool history,
        CancellationToken ct)
    {
        // When the document names no party, Party falls back to the party on its first GL line
        // that has one. Qty sums qty times factor over the document's live lines, so every VAT row
        // of a document repeats the same figure.
        var rows = await conn.QueryAsync<DocRaw>(new CommandDefinition($"""
            SELECT d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo, d.id::text AS DocId, v.direction AS Side,
                   COALESCE(p.name, '') AS Party, COALESCE(p.trn, '') AS Trn, COALESCE(v.emirate_code, '') AS Emirate,
                   COALESCE(t.kind, '') AS Category, COALESCE(t.code, '') AS TaxCode, v.vat201_box AS Box, v.taxable AS Taxable, v.vat AS Vat,
                   (SELECT COALESCE(SUM(l.qty * l.factor), 0) FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted) AS Qty,
                   {MoneyMath.BaseDocTotalSql("d", "doc_discount")} AS BillDiscount, {MoneyMath.BaseDocTotalSql("d", "grand_total")} AS GrandTotal,
                   d.status AS Status, d.amend_seq AS AmendSeq, v.posted_at AS PostedAt, v.id::text AS RowId
            FROM vat_entry v
            JOIN doc d ON d.id = v.doc_id
            LEFT JOIN party p ON p.id = COALESCE(d.party_id, (SELECT g.party_id FROM gl_entry g WHERE g.doc_id = d.id AND g.party_id IS NOT NULL AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1))
            LEFT JOIN tax_code t ON t.id = v.tax_code_id
            WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            ORDER BY d.doc_date, d.doc_type, d.doc_no, v.direction, v.vat201_box, v.posted_at, v.id
            """, args, cancellationToken: ct));
        // A list so rows can be changed in place and reached by index; labels[i] below lines up
        // with raw[i].
        var raw = rows.AsList();

        // A cancelled document carries no quantity, discount or total.
        foreach (var r in raw.Where(r => string.Equals(r.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase)))
        {
            // Zeroed on the raw row itself, so both the history rows and the NET rows show zero.
            r.Qty = 0;
            r.BillDiscount = 0;
            r.GrandTotal = 0;
        }
        // Label each row's place in its document's amendment chain.
        var labels = AmendTrail.LabelRows(raw.Select(r => new AmendTrail.Input(
            r.DocId, r.DocNo, r.DocType, r.AmendSeq, r.Status, r.PostedAt, r.RowId,
            $"{r.Side}|{r.TaxCode}|{r.Box}|{r.Emirate}", r.Taxable, r.Vat)).ToList(), true);

        // History keeps every posting, reversals and superseded ones included, in SQL order, each
        // showing the document number it had when posted.
        if (history) return raw.Select((r, i) => Doc(r, r.Taxable, r.Vat, labels[i].NoAtPost, labels[i].Kind, labels[i].Text)).ToList();

        // One NET row per surviving posting of each document; a cancelled document with none left
        // still shows once, at zero.
        var docs = new List<VatDocument>(raw.Count);
        // Groups row indices rather than rows so each index still reaches its label; groups come
        // out in the order their document first appears.
        foreach (var g in Enumerable.Range(0, raw.Count).GroupBy(i => raw[i].DocId))
        {
            // Counts the surviving rows so a document left with none can be detected below.
            var net = 0;
            // Drops reversals and postings replaced by a later amendment, leaving what the
            // document contributes now.
            foreach (var i in g.Where(i => !labels[i].Reversal && !labels[i].Superseded))
            {
                net++;
                var r = raw[i];
                // Uses the current document number. The label is the chain's special text when it
                // has one, otherwise the NET text for the amendment sequence and status.
                docs.Add(Doc(r, r.Taxable, r.Vat, r.DocNo, "NET", labels[i].Special.Length > 0 ? labels[i].Special : AmendTrail.NetText(r.AmendSeq, r.Status)));
            }
            // All rows of a group carry the same document fields, so the first one serves for the
            // zero row.
            var first = raw[g.First()];
            // A document that is not cancelled and has no surviving rows shows nothing.
            if (net == 0 && string.Equals(first.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase))
                docs.Add(Doc(first, 0, 0, first.DocNo, "NET", AmendTrail.NetText(first.AmendSeq, first.Status)));
        }
        // Re-sorts the NET rows with ordinal comparison on the date text, type, number and side,
        // then by box, where a null box sorts first.
        return docs.OrderBy(r => r.Date, StringComparer.Ordinal).ThenBy(r => r.DocType, StringComparer.Ordinal)
            .ThenBy(r => r.DocNo, StringComparer.Ordinal).ThenBy(r => r.Side, StringComparer.Ordinal).ThenBy(r => r.Box).ToList();
    }

    /// <summary>
    /// Shared by the history and NET outputs; docNo is the number displayed, while r.DocNo always
    /// goes to CurrentDocNo.
    /// </summary>
    private static VatDocument Doc(DocRaw r, decimal taxable, decimal vat, string docNo, string ev, string label) =>
        new(r.Date, r.DocType, docNo, r.DocId, r.Side, r.Party, r.Trn, r.Emirate, r.Category,
            r.TaxCode, r.Box, taxable, vat, r.Qty, r.BillDiscount, r.GrandTotal, r.Status, ev, label, r.DocNo);

    /// <summary>
    /// Dapper row for the drill query; mutable so cancelled documents can be zeroed after loading.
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
        public short? Box { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public decimal Qty { get; set; }
        public decimal BillDiscount { get; set; }
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// amend_seq, passed to the amendment labelling and to the NET text.
        /// </summary>
        public int AmendSeq { get; set; }
        public string Status { get; set; } = "";
        /// <summary>
        /// Posting time, passed with RowId to the amendment labelling.
        /// </summary>
        public DateTime PostedAt { get; set; }
        /// <summary><c>vat_entry.id</c> as text.</summary>
        public string RowId { get; set; } = "";
    }

    /// <summary>
    /// The totals are sums of the row columns after any sign flip.
    /// </summary>
    public sealed record TaxReportResult(string Side, string Mode, string From, string To,
        IReadOnlyList<TaxRow> Rows, decimal BillAmount, decimal TaxAmount, decimal TotalAmount);

    /// <summary>
    /// Sl is the 1-based row number in output order; TaxRate is 0 on every bill-mode row.
    /// </summary>
    public sealed record TaxRow(int Sl, string Date, string DocType, string DocNo, string DocId, string Party,
        string Trn, string Item, decimal BillAmount, decimal TaxRate, decimal TaxAmount, decimal TotalAmount,
        string TaxCode, string ReverseCharge);

    /// <summary>Tax Investigation Report. Two modes: <c>bill</c> (the default — one row per
    /// voucher) and <c>product</c> (one row per voucher line). <c>tax</c> / <c>docType</c> narrow
    /// by tax code / voucher type.</summary>
    private sealed class TaxRaw
    {
        public string Date { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocId { get; set; } = "";
        public string Party { get; set; } = "";
        public string Trn { get; set; } = "";
        public string Item { get; set; } = "";
        /// <summary>
        /// In product mode a line's pre-tax value converted by fx_rate, or a voucher entry's
        /// taxable amount; in bill mode the voucher's summed taxable value.
        /// </summary>
        public decimal BillAmount { get; set; }
        /// <summary>
        /// The tax code's rate in product mode; always 0 in bill mode.
        /// </summary>
        public decimal TaxRate { get; set; }
        public decimal TaxAmount { get; set; }
        /// <summary>
        /// In bill mode, the voucher's distinct codes joined with ", ".
        /// </summary>
        public string TaxCode { get; set; } = "";
        /// <summary>Populated only on the bill-mode query's RCM-code rows; the product-mode query's
        /// own union arm supplies a constant '' in the same column, so one row shape serves both.</summary>
        public string ReverseCharge { get; set; } = "";
    }

    /// <summary>
    /// Side defaults to OUTPUT and mode to bill. Both are trimmed and case-insensitive, so " input
    /// " is read as INPUT.
    /// </summary>
    public static async Task<IResult> TaxReportAsync(string? side, string? mode, string? from, string? to,
        string? tax, string? docType, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TaxLedger) is { } gate) return gate;
        var sd = (side ?? "OUTPUT").Trim().ToUpperInvariant();
        if (sd is not ("INPUT" or "OUTPUT")) return ApiErrors.Validation("side must be INPUT or OUTPUT.");
        var md = (mode ?? "bill").Trim().ToLowerInvariant();
        if (md is not ("bill" or "product")) return ApiErrors.Validation("mode must be bill or product.");
        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, scopeFail) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeFail is not null) return scopeFail;
        // A blank tax or docType becomes null, which switches off that filter in SQL. tax is
        // matched case-insensitively in SQL, while docType is upper-cased here and compared
        // exactly.
        var args = new
        {
            CompanyId = companyId,
            From = LedgerBooksApi.Iso(fromDate),
            To = LedgerBooksApi.Iso(toDate),
            Side = sd,
            Tax = string.IsNullOrWhiteSpace(tax) ? null : tax.Trim(),
            DocType = string.IsNullOrWhiteSpace(docType) ? null : docType.Trim().ToUpperInvariant(),
            BranchCodes = branchCodes,
        };

        // Bill mode: one row per voucher from the VAT entries; a voucher carrying reverse-charge
        // codes also states the RCM tax on its input and output sides.
        var billSql = $"""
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
            """;
        // Product mode: one row per line of sales and purchase documents, plus one per VAT entry of
        // any other voucher. Columns are aliased so Dapper maps them.
        var productSql = $"""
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
                  AND d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR')
                  AND (CASE WHEN d.doc_type IN ('SI', 'POS', 'SR') THEN 'OUTPUT' ELSE 'INPUT' END) = @Side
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
                  AND d.doc_type NOT IN ('SI', 'POS', 'SR', 'PI', 'PR')
                  AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
                  AND (@Tax::text IS NULL OR UPPER(t.code) = UPPER(@Tax::text))
                  AND (@DocType::text IS NULL OR d.doc_type = @DocType::text)
            ) x
            ORDER BY x.sort_date, x.DocNo, x.ln
            """;
        // Both queries return TaxRaw's shape. In bill mode the RCM input figure comes from the
        // grouped rows, already limited to the chosen side and tax code, while the output figure
        // is read by subquery across the whole voucher.
        var raw = await conn.QueryAsync<TaxRaw>(new CommandDefinition(md == "bill" ? billSql : productSql, args, cancellationToken: ct));
        // Dapper buffers results by default, so counting and then looping does not run the query
        // twice.
        var list = new List<TaxRow>(raw.Count());
        var sl = 0;
        foreach (var d in raw)
        {
            // The is-pattern binds before &&, so this reads as (SR or PR) and product mode. Only
            // product-mode returns are negated; bill mode keeps the VAT entry sums as stored. For
            // example, an SR line of 100 with tax of 5 becomes -100 and -5, with a total of -105.
            var sign = d.DocType is "SR" or "PR" && md == "product" ? -1m : 1m;
            var bill = sign * d.BillAmount;
            var taxAmt = sign * d.TaxAmount;
            // TotalAmount is bill plus tax, both taken after the sign.
            list.Add(new TaxRow(++sl, d.Date, d.DocType, d.DocNo, d.DocId, d.Party, d.Trn, d.Item,
                bill, d.TaxRate, taxAmt, bill + taxAmt, d.TaxCode, d.ReverseCharge));
        }
        // The header totals are sums of the signed rows.
        return Results.Ok(new TaxReportResult(sd, md, LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            list, list.Sum(r => r.BillAmount), list.Sum(r => r.TaxAmount), list.Sum(r => r.TotalAmount)));
    }
}
