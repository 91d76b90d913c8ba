/*
 * Builds a receipt-paper page template as a hand-written JSON string. Build creates an instance
 * whose constructor works out the geometry and the document-kind flags from the profile and paper
 * format. Layout then emits the header band, followed either by three report tables between a
 * totals band and a signature footer, or by the line table, a totals band and a footer. Each band
 * method fills a fresh Elements collection while moving a running y cursor down the page, and Band
 * wraps the result. The row helpers Centered and Pair read the shared size, pitch and offset
 * fields, so each row they place moves the cursor by a known amount.
 */
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// Receipt-paper template (80mm / 58mm). A 58/80mm page always has an exact width, and its
/// height depends on the layout, so fit mode is used here (lines grow, blank bands collapse,
/// the page ends exactly where the content ends).
/// </summary>
internal sealed class ThermalLayout
{
    /// <summary>
    /// The profile decides which rows and bands appear; the format supplies the margin, the content
    /// width and the page-size JSON.
    /// </summary>
    private readonly DocProfile _p;
    private readonly PaperFormat _f;

    /// <summary>
    /// Geometry is fixed once per instance. For example, a content width of 47 gives size 7 and
    /// pitch 3.7, while 72 gives size 8 and pitch 4.2.
    /// </summary>
    private readonly bool _narrow;
    private readonly double _x0;
    private readonly double _cw;
    private readonly double _sz;
    private readonly double _pitch;

    /// <summary>
    /// These flags are computed once so that the header, table and totals bands all branch on the
    /// same view of the document.
    /// </summary>
    private readonly bool _qr;
    private readonly bool _money;
    private readonly bool _vat;
    private readonly bool _voucher;
    private readonly bool _stock;
    private readonly bool _daily;

    // High-contrast thermal ink.
    private const string Ink = "#222222";
    private const string Muted = "#666666";
    private const string Line = "#d4d4d4";

    private ThermalLayout(DocProfile p, PaperFormat f)
    {
        _p = p;
        _f = f;

        // A 58mm printable width (~47mm) gets denser rows.
        _narrow = f.ContentW < 60d;
        _x0 = f.MarginX;
        _cw = f.ContentW;
        _sz = _narrow ? 7 : 8;
        _pitch = _narrow ? 3.7 : 4.2;

        // QR code on sales receipts and returns only.
        _qr = p.DocType is "SI" or "POS" or "SR";
        _money = p.HasMoney;
        _vat = p.HasVat;
        _voucher = p.Family == DocFamily.Voucher;
        // Documents that have lines but no money get the item/unit/qty table instead of a priced
        // one.
        _stock = !p.HasMoney && p.HasLines;
        _daily = p.Family == DocFamily.Report;
    }

    /// <summary>
    /// Each call builds on a new instance, so no state carries over between documents.
    /// </summary>
    public static string Build(DocProfile p, PaperFormat f) => new ThermalLayout(p, f).Layout();

    private string Layout()
    {
        var sb = new StringBuilder();
        // PageSizeJson is inserted verbatim, so it must already be a valid JSON value.
        sb.Append("{\n  \"pageSize\": ").Append(_f.PageSizeJson).Append(',');
        sb.Append("\n  \"fitHeight\": true,");
        // The left and right margins are zero because every element takes its horizontal offset
        // from _x0.
        sb.Append("\n  \"margins\": { \"top\": 4, \"right\": 0, \"bottom\": 4, \"left\": 0 },");
        sb.Append("\n  \"bands\": [\n");

        // Every band except the last is followed by a comma, so the bands array never ends with a
        // trailing one.
        sb.Append(HeaderBand()).Append(",\n");

        if (_daily)
        {
            // Daily sales report: shift close-print / end-of-day.
            sb.Append(DailyTotals()).Append(",\n");
            // The mode and shift tables pass false for hideEmpty, while the top-items table passes
            // true.
            sb.Append(DailyTable("byMode[]", false)).Append(",\n");
            sb.Append(DailyTable("shifts[]", false)).Append(",\n");
            sb.Append(DailyTable("topItems[]", true)).Append(",\n");
            sb.Append(DailyFooter());
        }
        else
        {
            sb.Append(TableBand()).Append(",\n");
            sb.Append(TotalsBand()).Append(",\n");
            sb.Append(FooterBand());
        }

        // Closes the bands array and the root object that were opened above.
        sb.Append("\n  ]\n}");
        return sb.ToString();
    }

    // ─────────────────────────── reusable row helpers (fit mode collapses them when blank)

    private void Centered(Elements e, ref double y, string binding, double size, int weight, double h,
                          string label = null, bool rtl = false, bool always = false, string color = null)
    {
        // When always is true, both hideWhenEmpty and the flow's last argument are false, so the
        // row keeps its space even if its binding is empty. Otherwise fit mode can collapse it,
        // even though y still advances by h.
        e.Field(binding, _x0, y, _cw, size, weight, label, align: "center", rtl: rtl,
            color: color ?? Ink, lineHeight: h, hideWhenEmpty: !always, flow: new Flow("grow", false, !always));
        y += h;
    }

    /// <summary>
    /// Label : value row. Value rendered per format; "when" hides the whole pair when
    /// its binding is empty.
    /// </summary>
    private void Pair(Elements e, ref double y, string en, string binding, string format = null,
                      bool bold = false, bool always = false, string when = null, double? size = null)
    {
        var fs = size ?? _sz;
        // The condition shared by label and value is null when always is set, otherwise it is when
        // or else the binding itself. For example, the Currency row is hidden together with its
        // label whenever doc.fxNote is empty.
        var ow = always ? null : when ?? binding;
        // The label takes 42% of the width and the right-aligned value takes the rest; with a
        // width of 72 that is 30.24 and 41.76.
        double w = _cw * 0.42;

        // Non-bold labels are half a point smaller and muted, so the values stand out.
        e.Text(en, _x0, y, w, bold ? fs : fs - 0.5, bold ? 700 : 400,
            lineHeight: _pitch, color: bold ? Ink : Muted,
            when: ow, flow: new Flow("clip", true, !always));

        e.Field(binding, _x0 + w, y, _cw - w, fs, bold ? 700 : 400, format: format,
            align: "right", color: Ink, lineHeight: _pitch,
            hideWhenEmpty: !always, when: ow,
            flow: new Flow(format == "money" ? "shrink" : "ellipsis", true, !always));
        y += _pitch;
    }

    // ─────────────────────────── bands

    private string HeaderBand()
    {
        var e = new Elements(_f);
        double y = 0;

        // The 30-wide logo is centred by offsetting half the spare width; with a width of 72 it
        // starts 21 in from _x0.
        e.Image("company.logo", _x0 + (_cw - 30) / 2, y, 30, 12, true, true);
        y += 12;

        // Only the company name is forced to show; the other company rows collapse when their
        // bindings are empty.
        Centered(e, ref y, "company.name", _sz + 2, 700, _pitch + 1.6, always: true);
        Centered(e, ref y, "company.nameAr", _sz + 1, 400, _pitch + 0.6, rtl: true);
        Centered(e, ref y, "company.address", _sz - 1, 400, _pitch, color: Muted);
        Centered(e, ref y, "company.phone", _sz - 1, 400, _pitch, color: Muted);
        Centered(e, ref y, "company.trn", _sz, 700, _pitch, label: "TRN");

        // The rule is drawn 1 below the cursor, and the cursor then steps 2.5 so the next row
        // clears it.
        e.Rule(_x0, y + 1, _cw, Line, 0.25, 1.5);
        y += 2.5;

        if (_p.AdvanceTaxInvoice)
        {
            Centered(e, ref y, "doc.title", _sz + 3, 800, _pitch + 2.4, always: true);
            Centered(e, ref y, "doc.titleAr", _sz + 1, 400, _pitch + 0.8, rtl: true, color: Muted);
        }
        else
        {
            // SIMPLIFIED TAX INVOICE banner on small SI/POS.
            bool simplified = _p.DocType is "SI" or "POS";
            e.Text(simplified ? "SIMPLIFIED TAX INVOICE" : _p.TitleEn, _x0, y, _cw, _sz + 3, 800, align: "center",
                lineHeight: _pitch + 2.4, flow: new Flow("shrink", true, false));
            y += _pitch + 2.4;
            e.Text(simplified ? "فاتورة ضريبية مبسطة" : _p.TitleAr, _x0, y, _cw, _sz + 1, 400, align: "center",
                rtl: true, color: Muted, lineHeight: _pitch + 0.8, flow: new Flow("shrink", true, false));
            y += _pitch + 0.8;
        }

        // The number and date rows are kept even when empty; the reference and date rows after
        // them collapse when blank.
        Pair(e, ref y, "No", "doc.docNo", bold: true, always: true);
        Pair(e, ref y, "Date", "doc.date", "date", always: true);
        if (_p.AdvanceTaxInvoice)
            Pair(e, ref y, "Received", "doc.receiptDate", "date");

        if (_p.DocType == "SQ")
            Pair(e, ref y, "Valid until", "doc.validUntil", "date");

        Pair(e, ref y, "Ref", "doc.manualRef");

        // The party block appears only when the profile has a party label. The name row is never
        // hidden, but the Arabic name row collapses when it is empty.
        if (_p.PartyLabel != null)
        {
            e.Text(_p.PartyLabel, _x0, y, _cw * 0.42, _sz - 0.5, 400, lineHeight: _pitch, color: Muted,
                flow: new Flow("clip", true, false));
            y += _pitch;
            e.Field("party.name", _x0, y, _cw, _sz + 0.5, 700, lineHeight: _pitch,
                flow: new Flow("grow", false, false));
            y += _pitch;
            e.Field("party.nameAr", _x0, y, _cw, _sz, 400, rtl: true, lineHeight: _pitch,
                hideWhenEmpty: true, flow: new Flow("grow", false, true));
            y += _pitch;
            Pair(e, ref y, "TRN", "party.trn");
            Pair(e, ref y, "Phone", "party.phone");
        }

        // This condition matches the payment branches in TableBand and TotalsBand, so the cheque
        // rows appear only on voucher layouts.
        if (_voucher && !_p.AdvanceTaxInvoice)
        {
            Pair(e, ref y, "Cheque no.", "doc.chequeNo", bold: true);
            Pair(e, ref y, "Cheque date", "doc.chequeDate", "date");
            Pair(e, ref y, "Bank", "doc.chequeBank");
        }

        if (_money && _p.Family == DocFamily.Transaction)
        {
            // Returns skip the payment-terms row but still show the salesperson.
            if (_p.DocType != "SR")
                Pair(e, ref y, "Terms", "doc.paymentTermName");
            Pair(e, ref y, "Salesperson", "doc.salesmanName");
        }

        if (_p.DocType == "DN")
        {
            Pair(e, ref y, "Driver", "doc.driverName");
            Pair(e, ref y, "Vehicle", "doc.vehicleNo");
        }

        // Exchange rate: only when the document is in a foreign currency.
        Pair(e, ref y, "Currency", "doc.currency", when: "doc.fxNote");
        Pair(e, ref y, "Rate", "doc.fxNote");

        e.Rule(_x0, y + 0.5, _cw, Line, 0.25, 1.2);
        y += 1.5;

        return Band("header", y, e);
    }

    /// <summary>End-of-day totals: sales block and cash-drawer block.</summary>
    private string DailyTotals()
    {
        var e = new Elements(_f);
        double y = 1;

        // Cap captures e and y, so it moves the same cursor that the Pair calls after it use.
        void Cap(string text)
        {
            e.Text(text, _x0, y, _cw, _sz - 0.5, 700, lineHeight: _pitch, flow: new Flow("clip", true, false));
            y += _pitch;
        }

        // Sales block.
        Cap("SALES");
        Pair(e, ref y, "Sales (count)", "totals.salesCount", always: true);
        Pair(e, ref y, "Net sales", "totals.salesNet", "money", always: true);
        Pair(e, ref y, "VAT", "totals.salesVat", "money", always: true);
        // A 0.4 rule sits 0.3 under the cursor, and the cursor then moves 1.2 so the gross total
        // clears it.
        e.Rule(_x0, y + 0.3, _cw, Ink, 0.4);
        y += 1.2;
        // On narrow paper the gross row stays at the base size instead of being enlarged by 2.
        Pair(e, ref y, "GROSS SALES", "totals.salesGross", "money", bold: true, always: true,
            size: _narrow ? _sz : _sz + 2);
        Pair(e, ref y, "Discounts", "totals.discounts", "money", always: true);
        Pair(e, ref y, "Returns (count)", "totals.returnsCount", always: true);
        Pair(e, ref y, "Returns", "totals.returnsTotal", "money", always: true);
        y += 1;

        // Cash-drawer block: expected vs counted so the cashier spots a shortage at a glance.
        Cap("CASH DRAWER");
        Pair(e, ref y, "Opening float", "totals.openingFloat", "money", always: true);
        Pair(e, ref y, "Paid in", "totals.paidIn", "money", always: true);
        Pair(e, ref y, "Paid out", "totals.paidOut", "money", always: true);
        Pair(e, ref y, "Cash refunds", "totals.cashRefunds", "money", always: true);
        // Unlike the rows above, Expected, Counted and Over/short are not forced, so they collapse
        // when their bindings are empty.
        Pair(e, ref y, "Expected", "totals.expectedCash", "money", bold: true);
        Pair(e, ref y, "Counted", "totals.countedCash", "money", bold: true);
        Pair(e, ref y, "Over / short", "totals.overShort", "money", bold: true);

        return Band("summary", y + 1, e);
    }

    /// <summary>A report table: per-mode takings, per-shift cashier totals, or top items.</summary>
    private string DailyTable(string binding, bool hideEmpty)
    {
        var e = new Elements(_f);

        // The column widths change with paper width; for the mode table the narrow sum is
        // 22+8+18=48 and the wide sum is 30+10+26=66.
        var cols = new ColumnSet(_cw);
        if (binding == "byMode[]")
        {
            cols.Add("Mode", "", "mode", _narrow ? 22 : 30, totalsLabel: "Total");
            cols.Add("No", "", "count", _narrow ? 8 : 10, "qty", align: "right", totals: "sum");
            cols.Add("Amount", "", "amount", _narrow ? 18 : 26, "money", align: "right", totals: "sum");
        }
        else if (binding == "shifts[]")
        {
            cols.Add("Cashier", "", "cashier", _narrow ? 20 : 26, totalsLabel: "Total");
            cols.Add("Sales", "", "gross", _narrow ? 14 : 20, "money", align: "right", totals: "sum");
            cols.Add("O/S", "", "overShort", _narrow ? 14 : 20, "money", align: "right", totals: "sum");
        }
        else
        {
            cols.Add("Item", "", "name", _narrow ? 24 : 34);
            cols.Add("Qty", "", "qty", _narrow ? 8 : 10, "qty", align: "right");
            cols.Add("Sales", "", "amount", _narrow ? 16 : 22, "money", align: "right");
        }

        // The table sits at y 0 inside its band, and the final argument passes the caller's
        // hideEmpty choice through to the table.
        e.Table(binding, _x0, 0, _cw, cols, _sz - 0.5, null, Ink, Line, 0.2, Ink, "rows", null,
            0.4, 1.8, _sz - 1, _pitch + 0.6, 20, hideEmpty);

        var flags = "\"marginTop\": 1.5, ";
        // A null height leaves no height key, so the only extra entry written is the margin flag.
        return Band("table", null, e, flags);
    }

    private string DailyFooter()
    {
        var e = new Elements(_f);
        double y = 3;
        // The signature rule sits at 7 and its caption at 7.6; the cursor then moves past both to
        // 3+4.6+pitch+1.
        e.Rule(_x0, y + 4, _cw, Ink, 0.3);
        e.Text("Cashier / manager signature", _x0, y + 4.6, _cw, _sz - 1, 400, align: "left",
            color: Muted, lineHeight: _pitch, flow: new Flow("clip", true, false));
        y += 4.6 + _pitch + 1;
        e.Field("doc.printedBy", _x0, y, _cw, _sz - 1, 400, "Printed by", align: "center",
            color: Muted, lineHeight: _pitch, hideWhenEmpty: true, flow: new Flow("ellipsis", true, true));
        y += _pitch;
        e.Text("Generated by Talroria ERP", _x0, y, _cw, 5.5, 400, align: "center",
            color: Muted, lineHeight: 3, flow: new Flow("clip", true, false));
        y += 3;

        return Band("footer", y + 1, e);
    }

    private string TableBand()
    {
        var e = new Elements(_f);
        var cols = new ColumnSet(_cw);
        string repeater;

        // The branch order matters: a voucher that is not an advance tax invoice takes the
        // payments table before the stock test is reached, and priced lines are the fallback.
        if (_voucher && !_p.AdvanceTaxInvoice)
        {
            repeater = "payments[]";
            cols.Add("Mode", "", "modeName", _narrow ? 18 : 24);
            cols.Add("Ref", "", "refNo", _narrow ? 14 : 22);
            cols.Add("Amount", "", "amount", _narrow ? 16 : 26, "money", align: "right");
        }
        else if (_stock)
        {
            repeater = "lines[]";
            cols.Add("Item", "", "description", _narrow ? 30 : 48);
            cols.Add("Unit", "", "uom", _narrow ? 8 : 10);
            cols.Add("Qty", "", "qty", _narrow ? 10 : 14, "qty", align: "right");
        }
        else if (_p.AdvanceTaxInvoice)
        {
            // Advance tax invoice — no per-line qty/rate.
            repeater = "lines[]";
            cols.Add("Description", "", "description", _narrow ? 30 : 46);
            cols.Add("Total", "", "lineTotal", _narrow ? 18 : 26, "money", align: "right");
        }
        else
        {
            // 58mm paper drops the price column.
            repeater = "lines[]";
            // Narrow paper keeps item, quantity and total with widths 22+8+18=48, against
            // 32+8+14+18=72 when a price column is added.
            if (_narrow)
            {
                cols.Add("Item", "", "description", 22);
                cols.Add("Qty", "", "qty", 8, "qty", align: "right");
                cols.Add("Total", "", "lineTotal", 18, "money", align: "right");
            }
            else
            {
                cols.Add("Item", "", "description", 32);
                cols.Add("Qty", "", "qty", 8, "qty", align: "right");
                cols.Add("Price", "", "rate", 14, "money", align: "right");
                cols.Add("Total", "", "lineTotal", 18, "money", align: "right");
            }
        }

        e.Table(repeater, _x0, 0, _cw, cols, _sz - 0.5, null, Ink, Line, 0.2, Ink, "rows", null,
            0.4, 1.8, _sz - 1, _pitch + 0.6, 30);

        return Band("table", null, e);
    }

    private string TotalsBand()
    {
        var e = new Elements(_f);
        double y = 1;

        // Documents without money get an empty summary band, whose height comes out as max(2,
        // Bottom+1).
        if (_money)
        {
            if (_voucher && !_p.AdvanceTaxInvoice)
            {
                // PV and EXP are labelled Paid, and every other voucher Received.
                Pair(e, ref y, _p.DocType is "PV" or "EXP" ? "Paid" : "Received", "totals.grandTotal", "money", bold: true, always: true);
                Pair(e, ref y, "Discount", "totals.voucherDiscountNet", "money", when: "totals.voucherDiscount");
                Pair(e, ref y, "Settled", "totals.voucherSettled", "money", bold: true);
            }
            else
            {
                Pair(e, ref y, "Subtotal", "totals.subtotal", "money", always: true);
                Pair(e, ref y, "Discount", "totals.discount", "money", when: "totals.discount");
                if (_vat)
                {
                    // The Taxable and VAT rows show only when totals.discountAfterTax is empty,
                    // and the two rows below show only when it is set, so one of the two pairs
                    // takes the place of the other.
                    Pair(e, ref y, "Taxable", "totals.taxable", "money", when: "!totals.discountAfterTax");
                    Pair(e, ref y, "VAT", "totals.vatTotal", "money", when: "!totals.discountAfterTax");
                }

                Pair(e, ref y, "Total before disc.", "totals.totalBeforeAfterTaxDiscount", "money", when: "totals.discountAfterTax");
                Pair(e, ref y, "Discount (after tax)", "totals.discountAfterTax", "money", when: "totals.discountAfterTax");
                // The rounding row uses an expression as its condition, so a zero rounding hides
                // it.
                Pair(e, ref y, "Rounding", "totals.rounding", "money", when: "totals.rounding != 0");

                e.Rule(_x0, y + 0.3, _cw, Ink, 0.4);
                y += 1.2;
                Pair(e, ref y, "TOTAL", "totals.grandTotal", "money", bold: true, always: true, size: _sz + 3);

                // Foreign-currency documents also show the AED equivalents of VAT and total.
                Pair(e, ref y, "VAT in AED", "totals.vatTotalBase", "money", bold: true, when: "totals.vatTotalBase");
                Pair(e, ref y, "Total in AED", "totals.grandTotalBase", "money", when: "totals.vatTotalBase");
                // The balance-due row follows the same condition as Paid, so it never appears
                // without it.
                Pair(e, ref y, "Paid", "totals.paid", "money", when: "totals.paid");
                Pair(e, ref y, "Balance due", "totals.balanceDue", "money", bold: true, when: "totals.paid");
            }

            y += 1;
            // The English amount-in-words row is never hidden, while the Arabic row collapses when
            // it is empty.
            e.Field("totals.amountInWordsEn", _x0, y, _cw, _sz - 1, 400, align: "left",
                lineHeight: _pitch, flow: new Flow("grow", false, false));
            y += _pitch;
            e.Field("totals.amountInWordsAr", _x0, y, _cw, _sz - 1, 400, align: "right",
                rtl: true, lineHeight: _pitch, hideWhenEmpty: true, flow: new Flow("grow", false, true));
            y += _pitch;
        }

        return Band("summary", y + 1, e);
    }

    private string FooterBand()
    {
        var e = new Elements(_f);
        double y = 1;

        e.Rule(_x0, y, _cw, Line, 0.25);
        y += 2;

        if (_qr)
        {
            // Centered QR of the document number.
            e.Barcode("QR", "doc.docNo", _x0 + (_cw - 22) / 2, y, 22, 22);
            y += 22 + 2;
        }

        e.Field("doc.notes", _x0, y, _cw, _sz - 1, 400, align: "left", lineHeight: _pitch,
            hideWhenEmpty: true, flow: new Flow("grow", false, true, 24));
        // The cursor moves one pitch for the notes row even though its grow flow may make it
        // taller when filled.
        y += _pitch;

        e.Field("doc.preparedBy", _x0, y, _cw, _sz - 1, 400, "Prepared by", align: "center",
            color: Muted, lineHeight: _pitch, hideWhenEmpty: true, flow: new Flow("ellipsis", true, true));
        y += _pitch;
        e.Text("Generated by Talroria ERP", _x0, y, _cw, 5.5, 400, align: "center",
            color: Muted, lineHeight: 3, flow: new Flow("clip", true, false));
        y += 3;

        return Band("footer", y + 1, e);
    }

    private static string Band(string kind, double? height, Elements e, string flags = "")
    {
        // Table bands may be height-less: the engine then sizes them to content.
        var h = height is null ? "" : "\"height\": " + TemplateFactory.N(System.Math.Max(height.Value, System.Math.Round(e.Bottom + 1, 2))) + ", ";
        // Flags are inserted verbatim ahead of the height and elements, so any flags passed in
        // must end with a comma and a space, as the table flags do.
        return $"    {{ \"kind\": \"{kind}\", {flags}{h}\"elements\": [\n{e}\n    ] }}";
    }
}
