/*
 * Builds the summary bands of a printed layout as text fragments: the aging table, the daily
 * Z-report (KPI strip, sales and cash-drawer columns, three tables and a signing footer), and the
 * closing totals of money documents. Each method draws shapes, texts and bound fields into a fresh
 * object from New(), then wraps it with Band, passing the band kind, a height or null, and an
 * extra fragment such as a top margin. Callers join these fragments with ",\n", so every piece
 * appended here ends with that separator. The flags Mod, Cls, Std and _a5 switch frames, colours
 * and widths, and _stmt, _money, _journal, _vat and _voucher choose which totals appear.
 */
using System;

namespace Talroria.Edge.Printing;

internal sealed partial class StandardLayout
{
    // ---- Aging ------------------------------------------------------------

    /// <summary>
    /// aging[] — the AR / AP aging table: five due brackets, an Advance
    /// column that hides itself when empty, and the total (= balance), across
    /// the same 190 mm as the other tables.
    /// </summary>
    private string AgingBand()
    {
        var t = New();
        // The widths 28 + 28 + 29 + 29 + 26 + 22 + 28 add up to 190, the width named in the
        // summary. Advance is the only column passing true as the first of the three flags, which
        // matches the summary's column that hides itself when empty.
        var cols = new ColumnSet(W);
        cols.Add("Not yet due", "غير مستحق", "current", 28, "money", "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("1 - 30 days", "1-30 يوم", "days30", 28, "money", "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("31 - 60 days", "31-60 يوم", "days60", 29, "money", "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("61 - 90 days", "61-90 يوم", "days90", 29, "money", "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("Over 90 days", "أكثر من 90 يوم", "over90", 26, "money", "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("Advance", "دفعة مقدمة", "advance", 22, "money", "right", null, null, null, null, null, null, true, false, false, null);
        cols.Add("Total (= balance)", "الإجمالي = الرصيد", "total", 28, "money", "right", null, null, null, null, null, null, false, false, false, null);
        // When Cls is set the grid switches from "rows" to "full", the rule colour becomes Ink and
        // the rule weight rises from 0.15 to 0.2. When Mod is set the header fill is Mid rather
        // than Soft.
        t.Table("aging[]", X0, 0, W, cols, SzT,
            Mod ? Mid : Soft, Ink, Cls ? Ink : Line, Cls ? 0.2 : 0.15, Ink,
            Cls ? "full" : "rows", null, 1.4, 3, 6.3, 8.4, null,
            false, true, null, null, null, null, null, false);
        return Band("table", null, t, "\"marginTop\": 4, ");
    }

    // ---- Daily sheet ------------------------------------------------------

    /// <summary>
    /// The Z-report: a KPI strip, the sales and cash-drawer summary, the
    /// payment-mode, shift and top-item tables, and a signing footer.
    /// </summary>
    private string DailyBands()
    {
        // The five parts are appended in print order, and each one is followed by ",\n".
        var sb = new System.Text.StringBuilder();

        // KPI strip — equal cells across the 190mm; the first cell is filled.
        sb.Append(KpiStrip(new[]
        {
            ("GROSS SALES", "إجمالي المبيعات", "totals.salesGross", true),
            ("NET SALES",   "صافي المبيعات",   "totals.salesNet",   false),
            ("VAT",         "الضريبة",         "totals.salesVat",   false),
            ("RETURNS",     "المرتجعات",       "totals.returnsTotal", false),
        })).Append(",\n");

        var t = New();
        // st and sr are the left edge and width of the sales column, fx and fcw are the same for
        // the cash-drawer column, and sh is the y of both captions. Each style branch below sets
        // all five.
        double st, sr, fx, fcw, sh;
        if (Mod)
        {
            t.Box(X0, 0, W, 0.5, Pale, Line, 0.15, null, false, 2.5, true, null);
            // This thin mark at x 104.925 sits between the two columns. It is drawn only when Mod
            // is set.
            t.Box(104.925, 3, 0.15, 0.5, Line, Line, 0.05, null, false, null, true, 3);
            (st, sr, fx, fcw, sh) = (13, 88, RX, 88, 2.5);
        }
        else if (Cls)
        {
            // The notebook frame: a ruled, filled header strip over each column.
            t.Box(X0, 0, 94, 0.5, null, Ink, 0.3, null, false, null, true, null);
            t.Box(X0, 0, 94, 4.6, Soft, Ink, 0.3, null, false, null, false, null);
            t.Box(106, 0, 94, 0.5, null, Ink, 0.3, null, false, null, true, null);
            t.Box(106, 0, 94, 4.6, Soft, Ink, 0.3, null, false, null, false, null);
            (st, sr, fx, fcw, sh) = (13, 88, RX, 88, 0.2);
        }
        else
        {
            // Without Mod or Cls, the columns start at X0 and RX with width ColW, and a single
            // rule across W is the only frame.
            t.Rule(X0, 0.5, W, Line, 0.2, null);
            (st, sr, fx, fcw, sh) = (X0, ColW, RX, ColW, 2.5);
        }

        // The nested conditional reads as Cls ? (_a5 ? 0.5 : 1.2) : 0. It adds an extra gap under
        // each caption only when Cls is set, a smaller one on A5, so the first row clears the
        // filled header strip.
        double ey = Cls ? _a5 ? 0.5 : 1.2 : 0;
        // kpiH is the label width that TS passes to Row as x + kpiH, so every value starts at the
        // same offset in both columns. It scales with Cz.
        var kpiH = 40 * Cz;
        // The two columns keep separate cursors, so adding a row to one side does not shift the
        // other.
        double sy = sh, fy = sh;
        Caption(t, st, sr, sy, "Sales", "المبيعات", null, null);
        sy += Pitch + ey;
        TS(st, sr, ref sy, "Sales (count)", "عدد العمليات", "totals.salesCount");
        TS(st, sr, ref sy, "Net sales", "صافي المبيعات", "totals.salesNet", "money");
        TS(st, sr, ref sy, "VAT", "الضريبة", "totals.salesVat", "money");
        TS(st, sr, ref sy, "Gross sales", "إجمالي المبيعات", "totals.salesGross", "money", true);
        TS(st, sr, ref sy, "Discounts given", "الخصومات الممنوحة", "totals.discounts", "money");
        TS(st, sr, ref sy, "Returns (count)", "عدد المرتجعات", "totals.returnsCount");
        TS(st, sr, ref sy, "Returns", "المرتجعات", "totals.returnsTotal", "money");
        Caption(t, fx, fcw, fy, "Cash drawer", "الصندوق", null, null);
        fy += Pitch + ey;
        TS(fx, fcw, ref fy, "Opening float", "رصيد الافتتاح", "totals.openingFloat", "money");
        TS(fx, fcw, ref fy, "Cash paid in", "نقد مدفوع للصندوق", "totals.paidIn", "money");
        TS(fx, fcw, ref fy, "Cash paid out", "نقد مسحوب من الصندوق", "totals.paidOut", "money");
        TS(fx, fcw, ref fy, "Cash refunds", "مرتجعات نقدية", "totals.cashRefunds", "money");
        TS(fx, fcw, ref fy, "Expected cash", "النقد المتوقع", "totals.expectedCash", "money", true);
        TS(fx, fcw, ref fy, "Counted cash", "النقد المعدود", "totals.countedCash", "money", true);
        TS(fx, fcw, ref fy, "Over / short", "الزيادة / العجز", "totals.overShort", "money", true);

        // The band height is the lower of the two column cursors plus 2, so whichever column has
        // more rows sets the height. With seven rows under each caption, both cursors end at sh +
        // 8 × Pitch + 2 × ey.
        sb.Append(Band("summary", Math.Max(sy, fy) + 2, t, "\"marginTop\": 3, ")).Append(",\n");
        sb.Append(DailyTable("byMode[]", ModeColumns())).Append(",\n");
        sb.Append(DailyTable("shifts[]", ShiftColumns())).Append(",\n");
        // Only the top-items table passes hideEmpty, so an empty top-items list can drop out while
        // the payment-mode and shift tables always print.
        sb.Append(DailyTable("topItems[]", TopItemColumns(), hideEmpty: true)).Append(",\n");

        // One signing block; Classic's notebook draws no rule above it.
        var t3 = New();
        if (!Cls) { t3.Rule(X0, 0.5, W, Mod ? Accent : Line, 0.2, null); }
        // Signatures returns the height it used. The footer band takes that height plus 1, after a
        // starting offset of 1.5 when Cls is set or 2.5 otherwise.
        double feet = Signatures(t3, Cls ? 1.5 : 2.5);
        sb.Append(Band("footer", feet + 1, t3, "\"marginTop\": 3, ")).Append(",\n");
        return sb.ToString();

        // TS is a local function that captures t and kpiH. It draws one label and value row at y,
        // then moves the caller's cursor down one Pitch through ref, so the order of calls sets
        // the row order.
        void TS(double x, double w, ref double y, string en, string ar, string bind,
            string? type = null, bool emphasised = false)
        {
            Row(t, x, w, x + kpiH, y, en, ar, bind, type, emphasised, false, false, null, null, null, null);
            y += Pitch;
        }
    }

    private string DailyTable(string binding, ColumnSet cols, bool hideEmpty = false)
    {
        var t = New();
        // Ts() returns the shared table styling as one tuple, so all three daily tables look
        // alike. Only the binding, columns and hideEmpty change between them.
        var (fl, fs, fb, hs, fr, fc, pad, rh) = Ts();
        t.Table(binding, X0, 0, W, cols, SzT, fl, fs, fb, hs, Ink, fr, fc,
            1.4, pad, 6.3, rh, 40, hideEmpty, true, null, null, null, null, null, false);
        return Band("table", null, t, "\"marginTop\": 3, ");
    }

    private ColumnSet ModeColumns()
    {
        // The widths 8 + 100 + 30 + 52 add up to 190. "Total" on the mode column labels the footer
        // row, where the count and amount columns are summed.
        var cols = new ColumnSet(W);
        cols.Add("#", "", "lineNo", 8, null, "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("Payment mode", "طريقة الدفع", "mode", 100, null, null, null, null, null, null, null, "Total", false, false, false, null);
        cols.Add("Payments", "عدد الدفعات", "count", 30, "qty", "right", null, null, null, null, "sum", null, false, false, false, null);
        cols.Add("Amount", "المبلغ", "amount", 52, "money", "right", null, null, null, null, "sum", null, false, false, false, null);
        return cols;
    }

    private ColumnSet ShiftColumns()
    {
        var cols = new ColumnSet(W);
        cols.Add("#", "", "lineNo", 6, null, "right", null, null, null, null, null, null, false, false, false, null);
        // On A5 the opening and closing time columns are left out, and the remaining columns get
        // the wider values in each ternary.
        cols.Add("Terminal", "الجهاز", "terminal", _a5 ? 16 : 14, null, null, null, null, null, null, null, null, false, false, false, null);
        cols.Add("Cashier", "الكاشير", "cashier", _a5 ? 30 : 24, null, null, null, null, null, null, null, "Total", false, false, false, null);
        if (!_a5)  // A5 leaves out the opening and closing times.
        {
            cols.Add("Opened", "فُتحت", "openedAt", 22, null, null, null, null, null, null, null, null, false, false, false, null);
            cols.Add("Closed", "أُغلقت", "closedAt", 22, null, null, null, null, null, null, null, null, false, false, false, null);
        }
        // Sales, gross, expected, counted and over/short all pass "sum", so the footer row
        // labelled "Total" under Cashier totals each of them.
        cols.Add("Sales", "العمليات", "sales", _a5 ? 12 : 11, "qty", "right", null, null, null, null, "sum", null, false, false, false, null);
        cols.Add("Gross sales", "إجمالي المبيعات", "gross", _a5 ? 28 : 24, "money", "right", null, null, null, null, "sum", null, false, false, false, null);
        if (!_a5)  // A5 leaves out the expected cash.
            cols.Add("Expected cash", "النقد المتوقع", "expected", 24, "money", "right", null, null, null, null, "sum", null, false, false, false, null);
        cols.Add("Counted cash", "النقد المعدود", "counted", _a5 ? 28 : 24, "money", "right", null, null, null, null, "sum", null, false, false, false, null);
        cols.Add("Over / short", "الزيادة / العجز", "overShort", _a5 ? 26 : 22, "money", "right", null, null, null, null, "sum", null, false, false, false, null);
        return cols;
    }

    private ColumnSet TopItemColumns()
    {
        // The widths 8 + 28 + 90 + 28 + 36 add up to 190. No column sums, so this table has no
        // total row.
        var cols = new ColumnSet(W);
        cols.Add("#", "", "lineNo", 8, null, "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("Item code", "رمز الصنف", "itemCode", 28, null, null, null, null, null, null, null, null, false, false, false, null);
        cols.Add("Item", "الصنف", "name", 90, null, null, null, null, null, null, null, null, false, false, false, null);
        cols.Add("Qty", "الكمية", "qty", 28, "qty", "right", null, null, null, null, null, null, false, false, false, null);
        cols.Add("Sales", "المبيعات", "amount", 36, "money", "right", null, null, null, null, null, null, false, false, false, null);
        return cols;
    }

    // ---- KPI strip --------------------------------------------------------

    /// <summary>Shortened KPI captions for the narrow A5 cells.</summary>
    private string ShortCap(string en)
    {
        // Outside A5 the caption is returned unchanged.
        if (!_a5)
        {
            return en;
        }
        // Only these six exact uppercase captions are shortened, for example "GROSS SALES" becomes
        // "GROSS". Any other caption, such as "VAT" or "RETURNS", falls through unchanged.
        return en switch
        {
            "OPENING BALANCE" => "OPENING",
            "TOTAL DEBITS" => "DEBITS",
            "TOTAL CREDITS" => "CREDITS",
            "CLOSING BALANCE" => "CLOSING",
            "GROSS SALES" => "GROSS",
            "NET SALES" => "NET",
            _ => en,
        };
    }

    /// <summary>
    /// A row of equal cells across the page, 2.5 mm apart: an English caption,
    /// the Arabic caption and the money figure. A lead cell is filled.
    /// </summary>
    private string KpiStrip((string En, string Ar, string Bind, bool Lead)[] cells)
    {
        var t = New();
        int n = cells.Length;
        // The cells share the width left after n − 1 gaps of 2.5. With a width of 190 and four
        // cells, cw = (190 − 7.5) / 4 = 45.625, and each cell starts 48.125 after the previous
        // one. An empty array would divide by zero.
        double cw = (W - (n - 1) * 2.5) / n;
        for (int i = 0; i < n; i++)
        {
            double x = X0 + i * (cw + 2.5);
            bool lead = cells[i].Lead;
            if (Cls)
            {
                // When Cls is set, the lead cell gets a Soft fill and a thicker 0.6 outline, while
                // the other cells are White with a 0.3 outline.
                t.Box(x, 0, cw, 15, lead ? Soft : White, Ink, lead ? 0.6 : 0.3, null, false, null, false, null);
            }
            else
            {
                // Otherwise the lead cell is filled and outlined in Brand and the rest in Soft.
                // Mod adds a corner value of 2.5.
                t.Box(x, 0, cw, 15, lead ? Brand : Soft, lead ? Brand : Soft, 0.05, null, false, Mod ? 2.5 : null, false, null);
            }
            // Text is drawn in White only on a Brand-filled lead cell. The Soft lead cell under
            // Cls keeps the Muted and Brand colours.
            bool inverse = lead && !Cls;
            // The inner width cw − 5, after a 2.5 inset on each side, is split between the English
            // and Arabic captions. For example, with cw 45.625 the English caption gets 40.625 ×
            // 0.62 ≈ 25.2 and the Arabic caption ≈ 15.4. On A5 the English share drops to 36%,
            // which is why ShortCap trims the captions there.
            double split = _a5 ? 0.36 : 0.62;
            t.Text(ShortCap(cells[i].En), x + 2.5, 1.6, (cw - 5) * split, SzL, 700, Start,
                null, inverse ? White : Muted, null, 3.6, null, null, null,
                new Flow("clip", true, false, null, null, null, null), _mir);
            // The Arabic caption starts where the English one ends, is aligned to End, and always
            // passes true for its final flag, where the English caption passes _mir.
            t.Text(cells[i].Ar, x + 2.5 + (cw - 5) * split, 1.6, (cw - 5) * (1 - split), SzL, 400, End,
                null, inverse ? White : Muted, null, 3.6, null, null, null,
                new Flow("clip", true, false, null, null, null, null), true);
            // The figure spans the whole inner width below the captions and uses a "shrink" flow,
            // so a long amount is scaled down instead of spilling out of the fixed 15-high cell.
            t.Field(cells[i].Bind, x + 2.5, 6, cw - 5, 12, 800, null, "money", "right", false,
                inverse ? White : Brand, null, SzT, null, null, false, null,
                new Flow("shrink", true, false, null, null, null, null), null, false);
        }
        return Band("summary", 15, t, "\"marginTop\": 3, ");
    }

    // ---- Totals / in words ------------------------------------------------

    private string TotalsBands()
    {
        // Statements are checked first, so a statement gets its closing band even when _money is
        // false.
        if (_stmt)
        {
            return StatementClosingBand() + ",\n";
        }
        // Non-money documents and journals get no totals at all. Returning an empty string, with
        // no ",\n", adds nothing to the joined output.
        if (!_money || _journal)
        {
            return "";
        }

        var sb = new System.Text.StringBuilder();
        sb.Append(TotalsCardBand()).Append(",\n");
        // The base-currency band is added only on VAT documents that are not vouchers, between the
        // totals card and the amount in words.
        if (_vat && !_voucher)
        {
            sb.Append(BaseCurrencyBand()).Append(",\n");
        }
        sb.Append(WordsBand()).Append(",\n");
        return sb.ToString();
    }

    /// <summary>
    /// A statement's closing band: the balance in words, the overdue amount
    /// and the remittance line. The statement shows no totals card.
    /// </summary>
    private string StatementClosingBand()
    {
        var t = New();
        t.Rule(X0, 0.8, W, Line, 0.2, null);
        // wy moves down the left column: the caption, then the English and Arabic words at 4.4
        // each.
        double wy = 3;
        Caption(t, X0, ColW, wy, "Balance in words", "الرصيد بالكلمات", null, null);
        wy += Pitch;
        t.Field("totals.amountInWordsEn", X0, wy, ColW, SzV, 700, null, null, Start, _mir, Ink,
            null, 4.4, null, null, false, null,
            new Flow("grow", false, false, null, null, null, null), null, false);
        wy += 4.4;
        // The Arabic words are right-aligned with a true mirror flag and use the same "grow" flow
        // as the English words, with its second flag set. The true value before the condition slot
        // is also set only here.
        t.Field("totals.amountInWordsAr", X0, wy, ColW, SzV, 400, null, null, "right", true, Ink,
            null, 4.4, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false);
        wy += 4.4;
        // my is the cursor for the right column, which starts at the same y of 3 as the words.
        double my = 3;
        Row(t, RX, ColW, 149, my, "Overdue", "المتأخر", "totals.overdue",
            "money", true, false, false, null, null, null, null);
        my += Pitch;
        // wy ends at 3 + Pitch + 8.8, which is always more than my = 3 + Pitch, so the words
        // column sets where the remittance text begins, 3 below it.
        double keepy = Math.Max(wy, my) + 3;
        t.FormulaText("CONCAT('Please remit the balance due (closing balance above, ', doc.currency, "
            + "') to the bank account shown below, quoting account ', party.code, '.')",
            X0, keepy, W, SzV, _mir, Start, Brand, 700, 5,
            new Flow("grow", false, true, null, null, null, 3),
            "company.bankDetails");
        // The band height leaves 8 below keepy for the remittance text.
        return Band("summary", keepy + 8, t, "\"marginTop\": 3, ");
    }

    /// <summary>The taxable amount, VAT and total in the base currency.</summary>
    private string BaseCurrencyBand()
    {
        var t = New();
        // These use the same geometry as the totals card. Std picks x 118 and width 82, otherwise
        // 121 and 76. The label width is 50 or 46, multiplied by 1.15 on A5. For example, Std on
        // A5 gives a 57.5 label and a 24.5 value field.
        double ax = Std ? 118 : 121, aw = Std ? 82 : 76, al = (Std ? 50 : 46) * (_a5 ? 1.15 : 1);
        double ay = 1;
        if (Mod) { t.Box(118, 0, 82, 0.5, Soft, Soft, 0.05, null, false, 3, true, null); }
        if (Cls) { t.Box(118, 0, 82, 0.5, null, Ink, 0.5, null, false, null, true, null); }
        // ay reaches 2 before the first row. After three rows of 4 it reaches 14, which gives a
        // band height of 15.5.
        ay += 1;
        BaseCurrencyRow("Taxable amount in AED", "المبلغ الخاضع بالدرهم", "totals.taxableBase");
        BaseCurrencyRow("VAT amount in AED", "مبلغ الضريبة بالدرهم", "totals.vatTotalBase", true);
        BaseCurrencyRow("Total in AED", "الإجمالي بالدرهم", "totals.grandTotalBase");
        // The visibleWhen entry ties the whole band to totals.vatTotalBase.
        return Band("summary", ay + 1.5, t, "\"visibleWhen\": \"totals.vatTotalBase\", \"marginTop\": 0.5, ");

        // BaseCurrencyRow is a local function that captures t, ax, aw, al and ay. It draws one row
        // and moves ay down 4.
        void BaseCurrencyRow(string en, string ar, string bind, bool top = false)
        {
            var cy = ay;
            t.Text(Lbl(en, ar), ax, cy, al, SzL, 700, Start, null, Muted, null, null, null, null, null,
                new Flow("clip", true, false, null, null, null, null), _mir);
            // Only the VAT row passes top. Its figure is drawn in Ink when Cls is set, while every
            // other figure is drawn in Brand.
            t.Field(bind, ax + al, cy, aw - al, SzT, 400, null, "money", "right", false,
                (Cls && top) ? Ink : Brand, null, null, null, null, false, null,
                new Flow("shrink", true, false, null, null, null, null), null, false);
            ay += 4;
        }
    }

    /// <summary>
    /// The totals card: the VAT summary table on taxable documents with lines,
    /// the paid / discount rows on vouchers, otherwise the subtotal breakdown,
    /// the total bar, paid and balance due.
    /// </summary>
    private string TotalsCardBand()
    {
        var t = New();
        double cx = Std ? 118 : 121, cw = Std ? 82 : 76, cl = (Std ? 50 : 46) * (_a5 ? 1.15 : 1);
        double cy = 2;
        if (Mod) { t.Box(118, 0, 82, 0.5, Soft, Soft, 0.05, null, false, 3, true, null); }
        if (Cls) { t.Box(118, 0, 82, 0.5, null, Ink, 0.5, null, false, null, true, null); }
        // The VAT summary table is 96 wide at X0, on the left of the card. Its widths 24 + 16 + 28
        // + 28 fill that 96. It starts at the card's own y, so the two sit side by side.
        if (_vat && _p.HasLines && !_p.AdvanceTaxInvoice)
        {
            var vatCols = new ColumnSet(96);
            vatCols.Add("VAT code", "رمز الضريبة", "taxCode", 24, null, null, null, null, null, null, null, null, false, false, false, null);
            vatCols.Add("Rate %", "نسبة الضريبة", "vatRate", 16, "percent", "right", null, null, null, null, null, null, false, false, false, null);
            vatCols.Add("Taxable", "المبلغ الخاضع", "taxable", 28, "money", "right", null, null, null, null, null, null, false, false, false, null);
            vatCols.Add("VAT", "الضريبة", "vat", 28, "money", "right", null, null, null, null, null, null, false, false, false, null);
            t.Table("vatSummary[]", X0, cy, 96, vatCols, SzT, Mod ? Mid : Soft, Ink, Cls ? Ink : Line, Cls ? 0.2 : 0.15, Ink,
                Cls ? "full" : "rows", null, 1.4, 2.2, 6.3, 8, null, true, true, null, null, null, null, null, false);
        }

        if (_voucher && !_p.AdvanceTaxInvoice)
        {
            // CONTRA reads "Amount", PV, ADP and EXP read "Paid", and any other voucher type reads
            // "Received". The Arabic label follows the same three cases.
            string soleEn = _p.DocType == "CONTRA" ? "Amount"
                : _p.DocType is "PV" or "ADP" or "EXP" ? "Paid" : "Received";
            string soleAr = _p.DocType == "CONTRA" ? "المبلغ"
                : _p.DocType is "PV" or "ADP" or "EXP" ? "المدفوع" : "المستلم";
            TotalsRow(soleEn, soleAr, "totals.grandTotal", emphasised: true);
            // Each discount row passes a condition as its fourth argument, which TotalsRow hands
            // to both the label and the figure, so the two always share one condition.
            TotalsRow("Discount", "الخصم", "totals.voucherDiscountNet", "totals.voucherDiscount");
            TotalsRow("VAT adjusted", "ضريبة الخصم المعدلة",
                "totals.voucherDiscountVat", "totals.voucherDiscountVat");
            // The discount-mode note gets its own 4-high line under the rows, in size 7 and Muted.
            t.Field("totals.voucherDiscountMode", cx, cy, cw, 7, 400, null, null, "right", false,
                Muted, null, 4, null, null, true, null,
                new Flow("clip", true, true, null, null, null, null), null, false);
            cy += 4;
            cy += 1;
            t.Rule(cx, cy, cw, Accent, 0.3, null);
            cy += 1.6;
            // The settled line and its figure both carry totals.voucherDiscount in the same slot
            // as the row conditions. Its label is fixed at 60 wide, and the figure takes the
            // remaining cw − 60.
            t.Text("Total settled against invoices", cx, cy, 60, SzT, 700, Start,
                null, Ink, null, 6, null, null, "totals.voucherDiscount",
                new Flow("clip", true, true, null, null, "middle", null), _mir);
            t.Field("totals.voucherSettled", cx + 60, cy, cw - 60, 11, 800, null, "money", "right", false,
                Ink, null, 6, null, null, true, "totals.voucherDiscount",
                new Flow("shrink", true, true, null, null, "middle", null), null, false);
            cy += 6;
        }
        else
        {
            // For GRN the subtotal shares the discount's condition. On other documents it has no
            // condition when there are lines, and otherwise needs a non-zero subtotal.
            TotalsRow("Subtotal", "المجموع الفرعي", "totals.subtotal",
                pseudo: _p.DocType == "GRN" ? "totals.discount"
                    : _p.HasLines ? null : "totals.subtotal != 0");
            TotalsRow("Discount (before tax)", "الخصم", "totals.discount",
                pseudo: "totals.discount");
            if (_vat)
            {
                // Taxable and VAT appear here only when there is no after-tax discount. Under the
                // total bar they appear again as the smaller "Of which" rows with the opposite
                // condition, so each pair shows in exactly one of the two places.
                TotalsRow("Taxable amount", "المبلغ الخاضع للضريبة", "totals.taxable",
                    pseudo: "!totals.discountAfterTax");
                TotalsRow("VAT", "إجمالي الضريبة", "totals.vatTotal",
                    pseudo: "!totals.discountAfterTax");
            }
            TotalsRow("Total before discount", "الإجمالي قبل الخصم",
                "totals.totalBeforeAfterTaxDiscount", pseudo: "totals.discountAfterTax");
            TotalsRow("Discount (after tax)", "الخصم بعد الضريبة", "totals.discountAfterTax",
                pseudo: "totals.discountAfterTax");
            TotalsRow("Rounding", "التقريب", "totals.rounding",
                pseudo: "totals.rounding != 0");
            cy += 1;
            const double bh = 7.8;
            // When Cls is set the bar is drawn at a fixed x of 118 and width 82, even when the
            // card uses 121 and 76.
            if (Cls) { t.Box(118, cy, 82, bh, Soft, Ink, 0.4, null, false, null, false, null); }
            else
            {
                t.Box(cx, cy, cw, bh, Brand, Brand, 0.05, null, false, Mod ? 1.8 : null, false, null);
            }
            string ink = Cls ? Ink : White;
            // The two bar labels share one position and have opposite conditions on
            // totals.discountAfterTax, so "AMOUNT PAYABLE" replaces "TOTAL" (or "VALUE AT COST"
            // for GRN) when a discount is taken after tax.
            t.Text(_p.DocType == "GRN"
                    ? Lbl("VALUE AT COST", "قيمة التكلفة") : Lbl("TOTAL", "الإجمالي"),
                cx, cy, 52, 8, 700, Start, null, ink, null, bh, 2, null,
                "!totals.discountAfterTax",
                new Flow("clip", true, false, null, null, "middle", null), _mir);
            t.Text(Lbl("AMOUNT PAYABLE", "المبلغ المستحق"), cx, cy, 52, 8, 700, Start,
                null, ink, null, bh, 2, null, "totals.discountAfterTax",
                new Flow("clip", true, false, null, null, "middle", null), _mir);
            // The grand total fills the rest of the bar after the 52-wide label. It is centred
            // vertically within the bar height bh, and it shrinks to fit.
            t.Field("totals.grandTotal", cx + 52, cy, cw - 52, 12, 800, null, "money", "right", false,
                ink, null, bh, 2, null, false, null,
                new Flow("shrink", true, false, null, null, "middle", null), null, false);
            cy += bh;
            cy += 1;
            if (_vat)
            {
                TotalsRow("Of which taxable", "المبلغ الخاضع للضريبة", "totals.taxable",
                    pseudo: "totals.discountAfterTax", size: 8);
                TotalsRow("Of which VAT", "إجمالي الضريبة", "totals.vatTotal",
                    pseudo: "totals.discountAfterTax", size: 8);
            }
            TotalsRow("Paid", "المدفوع", "totals.paid", pseudo: "totals.paid");
            // Balance due uses the same condition as Paid, so the two rows appear together or not
            // at all.
            TotalsRow("Balance due", "الرصيد المستحق", "totals.balanceDue",
                pseudo: "totals.paid", emphasised: true);
        }

        bool withTable = _vat && _p.HasLines && !_p.AdvanceTaxInvoice;
        // A band that holds the VAT table is of kind "table", and any other is "summary". The
        // height is at least 16: for example, cy 10 gives 16 and cy 30 gives 32.
        return Band(withTable ? "table" : "summary", Math.Max(cy, 14) + 2, t,
            // Beside the VAT table the band keeps the card's full height.
            "\"marginTop\": " + (_a5 ? "2.5" : "3.5") + ", " + (withTable
                ? "\"minHeight\": " + TemplateFactory.N(Math.Max(cy, 14) + 2) + ", " : ""));

        // TotalsRow is a local function that captures t, cx, cw, cl and cy. It draws the label and
        // figure with the same condition and moves cy down one Pitch, so rows print in call order.
        // Emphasis switches both to Ink with bolder weights.
        void TotalsRow(string en, string ar, string bind, string? pseudo = null,
            bool emphasised = false, double size = SzV)
        {
            t.Text(Lbl(en, ar), cx, cy, cl, size, emphasised ? 700 : 400, Start,
                null, emphasised ? Ink : Muted, null, null, null, null, pseudo,
                new Flow("clip", true, false, null, null, null, null), _mir);
            t.Field(bind, cx + cl, cy, cw - cl, size, emphasised ? 800 : 400, null, "money", "right", false,
                emphasised ? Ink : Brand, null, null, null, null, false, pseudo,
                new Flow("shrink", true, false, null, null, null, null), null, false);
            cy += Pitch;
        }
    }
}
