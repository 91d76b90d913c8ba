/*
 * Builds the table section of a print template from flags that describe the document kind, page
 * size, VAT and print style. TableBands picks one branch of table bands, and each band string ends
 * with ",\n". TableBand draws every table on a fresh Elements builder using the style tuple from
 * Ts. The column-set methods describe the columns in English and Arabic, with widths in the same
 * units as W. Banners and Panel draw the optional strip above the content and return the next y,
 * and StatementStrip builds the four-box statement summary band.
 */
using System.Text;

namespace Talroria.Edge.Printing;

// <summary>
// פריסת displayConfig + templates (תבניות הצד הלוגי-LTR — מוחלפות מראה ל-RTL).
// </summary>
internal sealed partial class StandardLayout
{
    // ── רצועות: opt-in בלבד-ModuleLayout-Banners ──────────────────────────
    private double Banners(Elements e, double y)
    {
        // The validity strip wins over the order strip: when _sq is set the method returns after
        // drawing it, so order fields never appear. The panel, label and field all bind to
        // "doc.validityNote", and the panel is also given collapse: true.
        if (_sq)   // LEDGER-VALIDITY-BANNER: רצועת תוקף בין פס המותג לפריסת הראש (לשמאל/ימין בצד שלו).
        {
            e.Rule(X0, y, W, White, 0.1, 2.5);
            Panel(e, X0, y + 1, W, 8, "doc.validityNote", collapse: true);
            // The label column is 42 wide on A5 and 30 otherwise. The field fills the rest, so
            // with W = 190 on A4 it is 190 - 30 - 2 = 158 wide.
            var vH = _a5 ? 42.0 : 30.0;
            e.Text(Lbl("VALIDITY", "الصلاحية"), X0 + 2, y + 1, vH, SzL, 700, Start, null, Brand, null, 8, null, null,
                   "doc.validityNote", new Flow("clip", true, true, null, null, "middle", null), _mir);
            e.Field("doc.validityNote", X0 + vH, y + 1, W - vH - 2, 9.5, 700, null, null, Start, _mir, Ink, null, 8,
                    null, null, true, null, new Flow("ellipsis", true, true, null, null, "middle", null), null, false);
            // The strip uses 11 units: the rule at y, then the 8-high panel starting at y + 1,
            // then a gap before the next content.
            return y + 11;
        }
        // Documents that are not order-like get no strip, and y comes back unchanged, so the next
        // section starts where this one would have.
        if (!_orderLike)
            return y;

        e.Rule(X0, y, W, White, 0.1, 2.5);
        Panel(e, X0, y + 1, W, 12);
        // Three equal cells. With W = 190 each is about 63.33, and every label and field sits 3 in
        // from its cell edge and is 4 narrower than the cell.
        var cw = W / 3;
        // Only the first cell depends on DocType: "SO" shows the customer PO from doc.lpoNo, and
        // every other type shows the requester from doc.salesmanName. Only the expected date gets
        // the "date" format; null! leaves the format unset for the other two.
        var items = new (string, string, string, string)[]
        {
            _p.DocType == "SO"
                ? ("CUSTOMER PO", "رقم أمر الشراء", "doc.lpoNo", null!)  // שורת הזמנת-לקוח
                : ("REQUESTED BY", "مقدم الطلب", "doc.salesmanName", null!),
            ("EXPECTED DELIVERY", "التاريخ المتوقع", "doc.expectedDate", "date"),
            ("PAYMENT TERMS", "شروط الدفع", "doc.paymentTermName", null!),
        };
        for (var i = 0; i < 3; i++)
        {
            var x = X0 + i * cw + 3;
            e.Text(Lbl(items[i].Item1, items[i].Item2), x, y + 2, cw - 4, SzL, 700, Start, null, Muted, null, 3.4, null, null,
                   null, new Flow("clip", true, false, null, null, null, null), _mir);
            // The value sits at y + 5.6, under the label at y + 2, inside the 12-high panel.
            e.Field(items[i].Item3, x, y + 5.6, cw - 4, 10, 700, null, items[i].Item4, Start, _mir, Brand, null, 6,
                    null, null, false, null, new Flow("ellipsis", true, false, null, null, null, null), "—", false);
        }
        // The order strip uses 15 units: the rule, the 12-high panel from y + 1, and a trailing
        // gap.
        return y + 15;
    }

    // ── פאנל מלא-רוחב (displayConfig.Style.PanelStyle) ────────────────────
    private void Panel(Elements e, double x, double y, double w, double h,
        string? when = null, bool collapse = false)
    {
        // Classic gets an Ink border of width 0.3. Other styles use Soft, the same colour as the
        // fill, at width 0.05. Only Mod passes the extra value 2.
        e.Box(x, y, w, h, Soft, Cls ? Ink : Soft,
              Cls ? 0.3 : 0.05, when, collapse,
              Mod ? 2 : null, false, null);
    }

    // ── סגנון טבלה — מראה הקטע הקבוע ─────────────────────────────────────
    private (string Head, string HeadText, string Border, double BW, string Separators, string EdgeFill, double SepWidth, double MinRow) Ts()
    {
        // Any style other than Modern and Classic falls to the last arm: a Brand header with White
        // text. Classic uses "full" separators with an Ink border and no edge fill. Every style
        // shares a minimum row height of 8.4.
        return _style switch
        {
            PrintStyle.Modern => (Mid, Ink, Line, 0.15, "rows", Pale, 2.6, 8.4),
            PrintStyle.Classic => (Soft, Ink, Ink, 0.2, "full", null!, 2.4, 8.4),
            _ => (Brand, White, Line, 0.15, "rows", Pale, 2.6, 8.4),
        };
    }

    /// <summary>
    /// The branches are checked in a fixed order: statement, advance tax invoice, voucher, purchase
    /// without lines, stock lines, then the generic line table. Each branch returns, so exactly one
    /// set of bands is produced, and the result is either empty or ends in ",\n".
    /// </summary>
    private string TableBands()
    {
        var sb = new StringBuilder();
        if (_stmt)
        {
            // STMT — טבלת דפי חשבון + סיכום גיול.
            sb.Append(TableBand("statement[]", StatementColumns(), hideEmpty: false, keep: 55)).Append(",\n");
            sb.Append(AgingBand()).Append(",\n");
            return sb.ToString();
        }

        if (_p.AdvanceTaxInvoice)
        {
            // ADVANCE-SETTLEMENT-SCENARIO — טבלת מקדמות קבועה + טבלת פירוט תשלומים (מוסתרת כשריקה).
            sb.Append(TableBand("lines[]", AdvanceColumns(), hideEmpty: false, keep: 70)).Append(",\n");
            // The payments table is hidden when empty, and keep 0 means TableBand passes no keep
            // value at all.
            sb.Append(TableBand("payments[]", PaymentColumns(), hideEmpty: true, keep: 0, marginTop: 4)).Append(",\n");
            return sb.ToString();
        }
        if (_voucher)   // טבלת התשלומים + טבלת ההתאמות.
        {
            sb.Append(TableBand("payments[]", PaymentColumns(), hideEmpty: true, keep: 0)).Append(",\n");
            sb.Append(TableBand("settled[]", SettledColumns(), hideEmpty: true, keep: 0, marginTop: 4)).Append(",\n");
            return sb.ToString();
        }
        // Purchase documents without lines return an empty string, so no table band is emitted.
        if (_p.Family == DocFamily.Purchase && !_p.HasLines)
            return sb.ToString();

        // A stock-line document that is also a journal gets the stock table first, then the
        // journal table with a margin of 5, then the balance check.
        if (_stockLines)
        {
            sb.Append(TableBand("stockLines[]", StockLineColumns(), hideEmpty: false, keep: 40)).Append(",\n");
            if (_journal)
            {
                sb.Append(TableBand("lines[]", JournalColumns(), hideEmpty: false, keep: 30, marginTop: 5)).Append(",\n");
                sb.Append(BalanceCheckBand()).Append(",\n");
            }
            return sb.ToString();
        }
        // Precedence is journal, then stock, then order-like, then money columns. A document
        // flagged both journal and stock therefore gets journal columns.
        var cols = _journal ? JournalColumns()
                 : _stock ? StockColumns()
                 : _orderLike ? OrderColumns() : MoneyColumns();
        // Keep is 80 only for money documents that are not journals. Every other case, journal or
        // not, gets 30.
        sb.Append(TableBand("lines[]", cols, false,
            keep: _money && !_journal ? 80 : _journal ? 30 : 30)).Append(",\n");
        if (_journal)   // בדיקת-האיזון — בטבלה מובנית, לא בפסקה מפוזרת.
            sb.Append(BalanceCheckBand()).Append(",\n");
        return sb.ToString();
    }

    private string TableBand(string binding, ColumnSet cols, bool hideEmpty, double keep, double marginTop = 0)
    {
        // Each table gets its own builder and is placed at y = 0, because the enclosing band, not
        // the table, carries the vertical position.
        var e = New();
        var ts = Ts();
        e.Table(binding, X0, 0, W, cols, SzT, ts.Head, ts.HeadText, ts.Border, ts.BW, Ink,
                ts.Separators, ts.EdgeFill, 1.4, ts.SepWidth, 6.3, ts.MinRow,
                keep > 0 ? keep : null, hideEmpty, true,
                null, null, null, null, null, false);
        // Only a margin left at 0 is replaced: non-standard styles get 2, while an explicit margin
        // such as 4 or 5 is kept. Under Std a margin of 0 adds no fragment.
        if (marginTop == 0 && !Std)   // מרווח בין הטבלה לרצועה בסגנונות שאינם סטנדרטיים
            marginTop = 2;
        // A margin of 4 turns into the fragment "marginTop": 4, placed ahead of the band's other
        // fields. A margin of 0 adds nothing.
        return Band("table", null, e, marginTop > 0 ? "\"marginTop\": " + TemplateFactory.N(marginTop) + ", " : "");
    }

    // ── עמודות (columns.yaml) ────────────────────────────────────────────
    // A4 — עם מע"מ: # Item Unit Qty Rate Disc% Disc. Net VAT% VAT Total.
    private ColumnSet MoneyColumns()
    {
        // The A4 widths add up to 189 on every path: with VAT, without VAT, and the GRN case.
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 7, align: "right");
        // A5 drops the Unit and discount-amount columns and widens the description from 46 to 62.
        if (_a5)   // A5 — בלי עמודות יחידה וסכום הנחה
        {
            c.Add("Item / description", "الصنف والوصف", "detail", 62);
            c.Add("Qty", "الكمية", "qty", 15, "qty", "right");
            c.Add("Rate", "السعر", "rate", 21, "money", "right");
            c.Add("Disc %", "خصم %", "discPct", 12, "percent", "right", whenZero: true);
            // On A5 a GRN always ends at a single Value column, with no VAT or Total even when
            // _vat is set. On A4 a GRN gets Value only when there is no VAT.
            if (_p.DocType == "GRN")
                c.Add("Value", "القيمة", "taxable", 65, "money", "right");
            else
            {
                // Without VAT the Net column takes the space that VAT would have used: 23 + 18
                // becomes 40 (A5).
                c.Add("Net", "الصافي", "taxable", _vat ? 23 : 40, "money", "right");
                if (_vat) c.Add("VAT", "الضريبة", "vatAmt", 18, "money", "right");
                c.Add("Total", "الإجمالي", "lineTotal", 25, "money", "right");
            }
            return c;
        }
        c.Add("Item / description", "الصنف والوصف", "detail", 46);
        c.Add("Unit", "الوحدة", "uom", 11);
        c.Add("Qty", "الكمية", "qty", 13, "qty", "right");
        c.Add("Rate", "السعر", "rate", 18, "money", "right");
        c.Add("Disc %", "خصم %", "discPct", 11, "percent", "right", whenZero: true);
        c.Add("Disc.", "الخصم", "discAmt", 14, "money", "right", whenZero: true);
        if (_vat)
        {
            c.Add("Net", "الصافي", "taxable", 20, "money", "right");
            c.Add("VAT %", "نسبة الضريبة", "vatRate", 11, "percent", "right");
            c.Add("VAT", "الضريبة", "vatAmt", 16, "money", "right");
        }
        else
        {
            if (_p.DocType == "GRN")   // GRN — עמודת Value (אין Net)
            {
                c.Add("Value", "القيمة", "taxable", 69, "money", "right");
                // Returning here skips the Total column, so the GRN Value column is the last one.
                return c;
            }
            c.Add("Net", "الصافي", "taxable", 47, "money", "right");
        }
        c.Add("Total", "الإجمالي", "lineTotal", 22, "money", "right");
        return c;
    }

    // הזמנות — "Ordered/Delivered/Balance", ו-"Received" במקום "Delivered" ברכש.
    private ColumnSet OrderColumns()
    {
        // "SO" labels the second quantity column Delivered; every other type labels it Received.
        // Both bind to deliveredQty.
        var (clabel, car) = _p.DocType == "SO" ? ("Delivered", "المسلّم") : ("Received", "المستلم");
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 7, align: "right");
        if (_a5)
        {
            c.Add("Item / description", "الصنف والوصف", "detail", 46);
            c.Add("Ordered", "المطلوب", "qty", 15, "qty", "right");   // A5: 15 (12 גולשת)
            c.Add(clabel, car, "deliveredQty", 15, "qty", "right");
            c.Add("Balance", "المتبقي", "balanceQty", 15, "qty", "right");
            c.Add("Rate", "السعر", "rate", 19, "money", "right");
            c.Add("Net", "الصافي", "taxable", _vat ? 21 : 38, "money", "right");  // A5: 21
            if (_vat) c.Add("VAT", "الضريبة", "vatAmt", 16, "money", "right");
            c.Add("Total", "الإجمالي", "lineTotal", 23, "money", "right");
            return c;
        }
        c.Add("Item / description", "الصنف والوصف", "detail", 40);
        c.Add("Unit", "الوحدة", "uom", 10);
        c.Add("Ordered", "المطلوب", "qty", 12, "qty", "right");
        c.Add(clabel, car, "deliveredQty", 12, "qty", "right");
        c.Add("Balance", "المتبقي", "balanceQty", 12, "qty", "right");
        c.Add("Rate", "السعر", "rate", 16, "money", "right");
        // On A4 both branches reach the same total width: 19 + 10 + 15 with VAT, or 44 without,
        // for 173 overall.
        if (_vat)
        {
            c.Add("Net", "الصافي", "taxable", 19, "money", "right");
            c.Add("VAT %", "نسبة الضريبة", "vatRate", 10, "percent", "right");
            c.Add("VAT", "الضريبة", "vatAmt", 15, "money", "right");
        }
        else c.Add("Net", "الصافي", "taxable", 44, "money", "right");
        c.Add("Total", "الإجمالي", "lineTotal", 20, "money", "right");
        return c;
    }

    // ADVANCE-SETTLEMENT — מקדמות: # · Description · Excl. VAT · VAT % · VAT · Total.
    private ColumnSet AdvanceColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 8, align: "right");
        // The description takes 82, and all six widths add up to 190.
        c.Add("Description", "الوصف", "description", 82);
        c.Add("Excl. VAT", "المبلغ بدون ضريبة", "taxable", 32, "money", "right");
        c.Add("VAT %", "نسبة الضريبة", "vatRate", 14, "percent", "right");
        c.Add("VAT", "الضريبة", "vatAmt", 26, "money", "right");
        c.Add("Total", "الإجمالي", "lineTotal", 28, "money", "right");
        return c;
    }

    private ColumnSet StockColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 8, align: "right");
        // The four widths add up to 190, so the description gets whatever the three narrow columns
        // leave.
        c.Add("Item / description", "الصنف والوصف", "detail", 118);
        c.Add("Unit", "الوحدة", "uom", 30);
        c.Add("Qty", "الكمية", "qty", 34, "qty", "right");
        return c;
    }

    // העמודות לפי סוג המסמך.
    private ColumnSet StockLineColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 7, align: "right");
        // Only the description width depends on the type here. The value columns are added by the
        // type checks below, and only the default path gets the Qty in / Qty out pair.
        switch (_p.DocType)
        {
            case "OST":
                // The description column carries the "Total" footer label, and the value columns
                // added later are marked "sum".
                c.Add("Item / description", "الصنف والوصف", "detail", _a5 ? 56 : 66, footer: "Total");
                break;
            case "RECON":   // ספירת מלאי
                c.Add("Item / description", "الصنف والوصف", "detail", _a5 ? 38 : 42, footer: "Total");
                break;
            case "MFG":   // יצור
                c.Add("Item / description", "الصنف والوصف", "detail", _a5 ? 44 : 52, footer: "Total");
                break;
            default:
                c.Add("Item / description", "الصنف والوصف", "detail", _a5 ? 40 : 50, footer: "Total");
                break;
        }

        if (_p.DocType == "OST")
        {
            c.Add("Warehouse", "المستودع", "warehouse", 28);
            // Unit appears only on A4. The other widths stay the same on A5, so the A5 row is 12
            // narrower.
            if (!_a5) c.Add("Unit", "الوحدة", "uom", 12);
            c.Add("Qty", "الكمية", "qtyIn", 20, "qty", "right");
            c.Add("Rate", "السعر", "rate", 24, "money", "right");
            c.Add("Value", "القيمة", "valueIn", 33, "money", "right", null, null, null, null, "sum");
            return c;
        }
        if (_p.DocType == "RECON")
        {
            c.Add("Warehouse", "المستودع", "warehouse", 22);
            if (!_a5) c.Add("Unit", "الوحدة", "uom", 10);
            // A5 shortens the headers to "System" and "Counted" so they fit columns 15 and 16
            // wide.
            c.Add(_a5 ? "System" : "System qty", "كمية النظام", "systemQty", 15, "qty", "right");
            c.Add(_a5 ? "Counted" : "Counted qty", "المعدودة", "countedQty", 16, "qty", "right");  // A5: 15/16 (14/15 גולשות)
            c.Add("Surplus", "زيادة", "qtyIn", 13, "qty", "right");
            c.Add("Shortage", "نقص", "qtyOut", 13, "qty", "right");
            c.Add("Rate", "السعر", "rate", 16, "money", "right");
            c.Add("Value in", "قيمة الزيادة", "valueIn", 22, "money", "right", null, null, null, null, "sum");
            c.Add("Value out", "قيمة النقص", "valueOut", 22, "money", "right", null, null, null, null, "sum");
            return c;
        }
        if (_p.DocType == "MFG")
        {
            c.Add("Warehouse", "المستودع", "warehouse", 26);
            if (!_a5) c.Add("Unit", "الوحدة", "uom", 11);
            c.Add("Produced", "المنتج", "qtyIn", 16, "qty", "right");
            c.Add("Consumed", "المستهلك", "qtyOut", 16, "qty", "right");
            c.Add("Rate", "السعر", "rate", 18, "money", "right");
            c.Add("Cost produced", "تكلفة المنتج", "valueIn", 25, "money", "right", null, null, null, null, "sum");
            c.Add("Cost consumed", "تكلفة المستهلك", "valueOut", 25, "money", "right", null, null, null, null, "sum");
            return c;
        }

        // This default path covers stock-line types other than OST, RECON and MFG, showing in and
        // out quantities and values side by side.
        c.Add("Warehouse", "المستودع", "warehouse", 24);
        if (!_a5) c.Add("Unit", "الوحدة", "uom", 11);
        c.Add("Qty in", "كمية داخلة", "qtyIn", 15, "qty", "right");
        c.Add("Qty out", "كمية خارجة", "qtyOut", 15, "qty", "right");
        c.Add("Rate", "السعر", "rate", 18, "money", "right");
        c.Add("Value in", "قيمة الداخل", "valueIn", 25, "money", "right", null, null, null, null, "sum");
        c.Add("Value out", "قيمة الخارج", "valueOut", 25, "money", "right", null, null, null, null, "sum");
        return c;
    }

    // JOURNAL — עמודות היומן; ב-A5 בלי Cost centre.
    private ColumnSet JournalColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 7, align: "right");
        // On A5, Cost centre is dropped and its 16 are spread: Account -2, Account name +2, Party
        // +2, Narration +2. This gives 178 against 190 on A4.
        c.Add("Account", "الحساب", "accountCode", _a5 ? 16 : 18);
        c.Add("Account name", "اسم الحساب", "accountName", _a5 ? 38 : 36);
        c.Add("Party", "الطرف", "partyName", _a5 ? 28 : 26);
        if (!_a5) c.Add("Cost centre", "مركز التكلفة", "costCenter", 16);
        c.Add("Narration", "البيان", "narration", _a5 ? 34 : 32, footer: "Total");
        // Both Debit and Credit are marked "sum", and BalanceCheckBand compares these same two
        // fields.
        c.Add("Debit", "مدين", "debit", 27, "money", "right", null, null, null, null, "sum");
        c.Add("Credit", "دائن", "credit", 28, "money", "right", null, null, null, null, "sum");
        return c;
    }

    // JOURNAL — רצועת בדיקת האיזון מתחת לטבלה; בודקת debits=credits.
    private string BalanceCheckBand()
    {
        var e = New();
        // Both formulas test SUM('debit') == SUM('credit'). The left text keeps its wording and
        // adds a tick only when the totals match.
        e.FormulaText("IF(SUM('debit') == SUM('credit'), 'Total debit = total credit ✓', 'Total debit = total credit')",
                X0, 1, 80, SzL, _mir, Start, Muted, 400, 4,
                new Flow("clip", true, false, null, null, null, null), null);
        // This status text is placed at a fixed x of 130, 70 wide, right-aligned, with mirroring
        // passed as false rather than _mir.
        e.FormulaText("IF(SUM('debit') == SUM('credit'), 'IN BALANCE', 'OUT OF BALANCE')",
                130, 0.6, 70, 9, false, "right", Brand, 800, 5,
                new Flow("clip", true, false, null, null, null, null), null);
        // A summary band 6 high with a top margin of 1.5, so it sits close under the journal
        // table.
        return Band("summary", 6, e, "\"marginTop\": 1.5, ");
    }

    // רשימת פרטי-התשלום: Mode/Reference/Amount מאותו מערך.
    private ColumnSet PaymentColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 8, align: "right");
        // The widths 8 + 56 + 86 + 40 add up to 190.
        c.Add("Payment mode", "طريقة الدفع", "modeName", 56);
        c.Add("Reference", "المرجع", "refNo", 86);
        c.Add("Amount", "المبلغ", "amount", 40, "money", "right");
        return c;
    }

    // טבלת הסילוק (settled[]) במסמך הסילוק.
    private ColumnSet SettledColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 8, align: "right");
        c.Add("Invoice no.", "رقم الفاتورة", "docNo", 40, footer: "Total");
        // Invoice date is dropped on A5. The remaining widths are unchanged, so the A5 row is 28
        // narrower.
        if (!_a5)
            c.Add("Invoice date", "تاريخ الفاتورة", "docDate", 28, "date");
        c.Add("Due date", "تاريخ الاستحقاق", "dueDate", 28, "date");
        c.Add("Invoice total", "إجمالي الفاتورة", "total", 30, "money", "right");
        // Only Settled now is marked "sum". The invoice totals and balances show per row without a
        // summed value.
        c.Add("Settled now", "المسدد", "settled", 28, "money", "right", null, null, null, null, "sum");
        c.Add("Balance after", "الرصيد بعد", "balance", 28, "money", "right");
        return c;
    }

    // STMT — טבלת דפי חשבון: # · Date · Document · Description · [Reference, לא ב-A5] · Debit · Credit · Balance.
    private ColumnSet StatementColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 7, align: "right");
        c.Add("Date", "التاريخ", "date", 19, "date");
        c.Add("Document", "المستند", "docNo", 30);
        c.Add("Description", "البيان", "description", _a5 ? 52 : 38);
        // With Reference present on A4, the widths add up to 190. Dropping it on A5 while widening
        // the description by 14 gives 178.
        if (!_a5)   // A5 — Reference נשמטת בכוונה
            c.Add("Reference", "المرجع", "reference", 26);
        // Debit and Credit both pass whenZero: true, like the discount columns in MoneyColumns.
        c.Add("Debit", "مدين", "debit", 23, "money", "right", whenZero: true);
        c.Add("Credit", "دائن", "credit", 23, "money", "right", whenZero: true);
        c.Add("Balance", "الرصيد", "balance", 24, "money", "right");
        return c;
    }

    // STMT — 4 תיבות סיכום מול totals.*: Opening / Debits / Credits / Closing (Closing מודגש).
    private string StatementStrip()
    {
        var e = New();
        // Box i starts at X0 + i × 48.125 (width plus gap), so the fourth starts at X0 + 144.375
        // and ends at X0 + 190.
        const double cw = 45.625;   // 4 × 45.625 + 3 × 2.5 = 190, רוחב הגוף
        var items = new[]
        {
            ("OPENING BALANCE", "الرصيد الافتتاحي", "totals.opening", false),
            ("TOTAL DEBITS", "إجمالي المدين", "totals.debits", false),
            ("TOTAL CREDITS", "إجمالي الدائن", "totals.credits", false),
            ("CLOSING BALANCE", "الرصيد الختامي", "totals.closing", true),
        };
        for (var i = 0; i < 4; i++)
        {
            var x = X0 + i * (cw + 2.5);
            var closing = items[i].Item4;
            // In Classic the closing box gets a Soft fill and a 0.6 border, and the others a White
            // fill and a 0.3 border. Other styles fill the closing box with Brand and the rest
            // with Soft.
            if (Cls)   // classic — מסגרת דקה (קצוות ישרים)
                e.Box(x, 0, cw, 15, closing ? Soft : White, Ink, closing ? 0.6 : 0.3, null, false, null, false, null);
            else
                e.Box(x, 0, cw, 15,
                      closing ? Brand : Soft,
                      closing ? Brand : Soft,
                      0.05, null, false,
                      Mod ? 2.5 : null, false, null);
            // wide selects White text for the dark closing box. Classic never sets it, because its
            // closing box stays light.
            var wide = closing && !Cls;   // סגור = כהה בסטנדרטי/מודרני (ללא כתיבה-על כהה ב-classic)
            // The inner width is 45.625 - 5 = 40.625. On A4 the English label gets 62% (about
            // 25.2) and the Arabic label about 15.4; on A5 the English label gets only 36% (about
            // 14.6).
            var ratio = _a5 ? 0.36 : 0.62;
            e.Text(ShortCap(items[i].Item1), x + 2.5, 1.6, (cw - 5) * ratio, SzL, 700,
                   Start, null, wide ? White : Muted, null, 3.6, null, null, null,
                   new Flow("clip", true, false, null, null, null, null), _mir);
            // The Arabic label starts where the English one ends, is End-aligned, and always
            // passes true for mirroring, whatever _mir is.
            e.Text(items[i].Item2, x + 2.5 + (cw - 5) * ratio, 1.6, (cw - 5) * (1 - ratio), SzL, 400,
                   End, null, wide ? White : Muted, null, 3.6, null, null, null,
                   new Flow("clip", true, false, null, null, null, null), true);
            // The amount spans the full inner width at y = 6, right-aligned and not mirrored. The
            // "shrink" flow is passed so large amounts shrink rather than being clipped.
            e.Field(items[i].Item3, x + 2.5, 6, cw - 5, 12, 800, null, "money", "right", false,
                    wide ? White : Brand, null, SzT, null, null, false, null,
                    new Flow("shrink", true, false, null, null, null, null), null, false);
        }
        // A summary band as tall as the boxes (15), with a top margin of 3.
        return Band("summary", 15, e, "\"marginTop\": 3, ");
    }
}
