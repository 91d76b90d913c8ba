/*
 * Builds the house print template as a JSON string from a document profile and a paper format.
 * Build makes one instance, and its constructor turns the profile's document type and family into
 * flags. Layout then writes the page settings and a fixed sequence of bands; each band is drawn
 * into its own Elements set and wrapped by Band. The flags decide which bands appear and which
 * rows, labels and columns they hold. Operator-editable text stays as bindings and conditional
 * expressions for the renderer, while colours, positions and sizes are constants here; mirrored
 * paper swaps the start and end sides and puts Arabic first.
 */
using System;
using System.Globalization;

namespace Talroria.Edge.Printing;

/// <summary>
/// The company's house format, written as a JSON band template.
///
/// Colours, geometry, the cards and the footer are drawn here rather than read from company
/// settings. What an operator may change (the name, the address, the TRN, the bank) stays a
/// binding, so the template shows the same place in the preview as it does on the page.
///
/// The house style is bilingual. On the mirrored paper a label that has an Arabic
/// translation prints in Arabic; an untranslated label keeps its English.
/// </summary>
internal sealed class SelmetixLayout
{
    // ---- House palette -------------------------------------------------------------------
    internal const string Ink = "#0b1730";
    internal const string Muted = "#5b6a82";
    internal const string Faint = "#7f8ca1";
    internal const string Blue = "#1a56c4";     // card captions
    internal const string Navy = "#061840";     // table heads, the voucher hero band
    internal const string Pill = "#002b72";     // amount-payable box, signature rules
    internal const string CardLine = "#dde3ec";
    internal const string RuleLine = "#e3e8ef";
    internal const string White = "#ffffff";
    internal const string SubOnNavy = "#aebfe3";
    internal const string Cyan = "#7cd3f2";     // the Arabic words on the voucher hero band
    internal const string TitleAr = "#44505f";
    internal const string Sky = "#20b6e8";      // logo ladder (header-bar gradient only)
    /// <summary>
    /// Royal is the middle stop of the header ladder. It is also the colour of the signing rules on
    /// the acceptance and receiver cards.
    /// </summary>
    internal const string Royal = "#1663cf";
    internal const string Deep = "#012b75";

    // ---- Geometry (mm) -------------------------------------------------------------------
    private const double X0 = 13.5D, W = 183D, ColW = 89.5D, RX = 107D;
    /// <summary>
    /// The default row height in mm for Row; callers pass their own pitch when a block needs
    /// tighter or looser spacing.
    /// </summary>
    private const double Pitch = 4.3D;
    /// <summary>
    /// SzV is the point size for values and SzL the size for keys; Row, Sum and the metadata rows
    /// turn the gap between them into the millimetres a key is lowered by.
    /// </summary>
    private const double SzV = 8.5D;
    private const double SzL = 7.5D;
    private const double SzS = 8D;
    /// <summary>
    /// The point size of table text, given to every table this class draws.
    /// </summary>
    private const double SzT = 8D;

    private readonly DocProfile _p;
    private readonly PaperFormat _f;
    /// <summary>
    /// _mir caches the paper format's Mirror flag. It sets Start and End, decides which label
    /// PaperLabel and Lbl pick, and is passed as the mirror argument of most text elements.
    /// </summary>
    private readonly bool _mir;

    /// <summary>
    /// These flags are fixed in the constructor. The band methods branch on them, and test the type
    /// string only where a single type needs its own wording.
    /// </summary>
    private readonly bool _tax, _qr, _vat, _money, _si, _sr, _adr, _pfi, _sq, _so, _po, _dn, _stmt, _voucher;
    private readonly string _titleEn;

    /// <summary>
    /// Card and the info cards read these as the card's y and inset. InfoBand sets both to zero
    /// before and after drawing its cards, and nothing else here assigns them.
    /// </summary>
    private double _top;
    private double _inset;

    /// <summary>
    /// Lists the document types this layout can draw. Build does not check it, so callers consult
    /// it before routing a profile here.
    /// </summary>
    internal static bool Supports(DocProfile p) => p.DocType is "SI" or "SR" or "SQ" or "SO" or "PO"
        or "DN" or "RV" or "PV" or "POS" or "ADR" or "ADN" or "ATI" or "ATP" or "ACN" or "PFI" or "STMT";

    /// <summary>
    /// Converts a point size to millimetres at 72 points and 25.4 mm per inch: Cap(8.5) ≈ 3.00 mm
    /// and Cap(7.5) ≈ 2.65 mm.
    /// </summary>
    private static double Cap(double pt) => pt * 25.4 / 72D;

    /// <summary>
    /// POS counts as SI for both _si and _qr.
    /// </summary>
    private SelmetixLayout(DocProfile p, PaperFormat f)
    {
        _p = p; _f = f; _mir = f.Mirror;
        _tax = p.CarriesTaxParticulars;
        _qr = p.DocType is "SI" or "POS" or "SR";
        _si = p.DocType is "SI" or "POS";
        _sr = p.DocType == "SR";
        _adr = p.AdvanceTaxInvoice;
        _pfi = p.DocType == "PFI";
        _sq = p.DocType == "SQ"; _so = p.DocType == "SO"; _po = p.DocType == "PO"; _dn = p.DocType == "DN";
        _stmt = p.Family == DocFamily.Statement;
        // An advance tax invoice is not treated as a voucher even when its family is Voucher, so
        // Layout sends it down the cards-and-tables path.
        _voucher = p.Family == DocFamily.Voucher && !p.AdvanceTaxInvoice;
        _money = p.HasMoney; _vat = p.HasVat;
        // Each listed type gets a fixed English title; any other type, the advance documents among
        // them, falls back to the profile's own English title.
        _titleEn = p.DocType switch
        {
            "SI" or "POS" => "Tax invoice", "SR" => "Tax credit note", "SQ" => "Quotation",
            "SO" => "Sales order", "PFI" => "Proforma invoice", "DN" => "Delivery note",
            "PO" => "Purchase order", "RV" => "Receipt voucher", "PV" => "Payment voucher",
            "STMT" => "Statement of account", _ => p.TitleEn,
        };
    }

    /// <summary>
    /// This is the only entry point. It builds a new instance on each call, because the flags
    /// belong to one profile and the card fields change while the layout runs.
    /// </summary>
    public static string Build(DocProfile p, PaperFormat f) => new SelmetixLayout(p, f).Layout();

    /// <summary>
    /// Each band gets its own Elements for the paper format; Band serialises one set and reads its
    /// Bottom to work out the height.
    /// </summary>
    private Elements New() => new(_f);

    /// <summary>
    /// These are alignment words for the reading start and end; on mirrored paper the start is
    /// "right".
    /// </summary>
    private string Start => _mir ? "right" : "left";
    private string End => _mir ? "left" : "right";

    /// <summary>On the mirrored paper a label with an Arabic translation prints in Arabic.</summary>
    private string PaperLabel(string en, string ar) => _mir && !string.IsNullOrEmpty(ar) ? ar : en;

    internal static readonly string[] PendingArabic =
    {
        "تاريخ الإصدار", "رقم الإشعار", "رقم الفاتورة المبدئية", "رقم العرض", "رقم الأمر", "رقم المذكرة",
        "رقم السند", "الرقم", "مقابل الفاتورة", "المرجع", "طلب دفع", "تفاصيل الأمر", "التسليم", "ملخص الحساب",
        "المجموع قبل الضريبة", "ضريبة القيمة المضافة", "الإجمالي المستحق", "الإجمالي شامل الضريبة", "إجمالي الإشعار",
        "اسم الحساب", "رقم الآيبان", "رقم الحساب", "سويفت", "التفاصيل", "التحويل", "الموافقة",
        "الاسم والتوقيع", "ختم الشركة", "المفوّض بالتوقيع", "المبلغ قبل الضريبة", "المبلغ المدفوع",
        "المستلم (المستفيد)", "مبلغ وقدره", "وذلك عن", "مقابل", "هذه فاتورة ضريبية صادرة عن الحاسوب.",
        "هذا إشعار دائن ضريبي صادر عن الحاسوب.", "هذا مستند صادر عن الحاسوب.",
        "يؤكد هذا السند الدفع فقط. تفاصيل ضريبة القيمة المضافة في الفاتورة الضريبية التي يسددها.",
    };

    /// <summary>Both halves of a bilingual pair on the same line, Arabic first on the mirrored paper.</summary>
    private string Lbl(string en, string ar) =>
        string.IsNullOrEmpty(ar) ? en : _mir ? ar + " / " + en : en + " / " + ar;

    // ---- Elements ------------------------------------------------------------------------

    private string Layout()
    {
        // Builds the JSON by hand. Each band is followed by a comma and a newline except
        // FooterStrip, which closes the array, so a new band must be added before FooterStrip with
        // its own separator.
        var sb = new System.Text.StringBuilder();
        sb.Append("{\n  \"pageSize\": ").Append(_f.PageSizeJson).Append(',');
        // All margins are zero except 9 at the bottom; the bands place their elements from X0
        // themselves, and the gradient bar starts at x = 0.
        sb.Append("\n  \"margins\": { \"top\": 0, \"right\": 0, \"bottom\": 9, \"left\": 0 },");
        sb.Append("\n  \"watermark\": { \"binding\": \"doc.watermark\", \"size\": 96, \"angle\": 40, \"opacity\": 14, \"color\": \"#7f8ca1\" },");
        sb.Append("\n  \"bands\": [\n");
        // The continuation band comes first and the letterhead second. The continuation band
        // carries the repeat-on-every-page and different-first-page flags.
        sb.Append(ContinuationBand()).Append(",\n");
        sb.Append(HeadBand()).Append(",\n");
        if (_voucher)
        {
            // A voucher has no detail cards: the amount, its rows, the settled invoices and the signatures.
            sb.Append(HeroBand()).Append(",\n");
            sb.Append(VoucherRowsBand()).Append(",\n");
            // The settled-invoices table passes hideEmpty true and a keep of 0, which TableBand
            // turns into null.
            sb.Append(TableBand("settled[]", SettledColumns(), true, 0D, 5D)).Append(",\n");
            sb.Append(VoucherSignBand()).Append(",\n");
            sb.Append(VoucherNoteBand()).Append(",\n");
        }
        else
        {
            sb.Append(CardsBand()).Append(",\n");
            // Exactly one body is chosen: the statement lines with their ageing table, the advance
            // lines with their payments, or the ordinary lines. Ordinary lines pass a keep of 70
            // when the document carries money and 30 when it does not.
            if (_stmt) { sb.Append(TableBand("statement[]", StatementColumns(), false, 50D, 5D)).Append(",\n").Append(AgingBand()).Append(",\n"); }
            else if (_adr) { sb.Append(TableBand("lines[]", AdvanceColumns(), false, 70D, 5D)).Append(",\n").Append(TableBand("payments[]", PaymentColumns(), true, 0D, 4D)).Append(",\n"); }
            else sb.Append(TableBand("lines[]", LineColumns(), false, _money ? 70 : 30, 5D)).Append(",\n");
            // TotalsBand switches to the statement's closing-balance layout by itself, so a
            // statement with money also passes through this line.
            if (_money) sb.Append(TotalsBand()).Append(",\n");
            sb.Append(InfoBand()).Append(",\n");
        }
        sb.Append(FooterStrip());
        sb.Append("\n  ]\n}");
        return sb.ToString();
    }

    /// <summary>The header-bar ladder across the full page width. Only this decoration uses the logo colours.</summary>
    private void GradientBar(Elements e, double y, double h)
    {
        // Draws 64 boxes across 210 mm, each 3.28125 mm wide. Each box is drawn 0.35 mm wider than
        // its step, so neighbours overlap and leave no gap between them.
        const int steps = 64;
        double w = 210D / steps;
        for (int i = 0; i < steps; i++)
        {
            // t runs from 0 at the first box to 1 at the last. The first half blends Sky to Royal
            // and the second half blends Royal to Deep, each rescaled to 0..1. At i = 63, t = 1
            // and the box is Deep itself.
            double t = i / (double)(steps - 1);
            string col = t < 0.5 ? Mix(Sky, Royal, t / 0.5D) : Mix(Royal, Deep, (t - 0.5D) / 0.5D);
            e.Box(i * w, y, w + 0.35D, h, col, col, 0.05D, null, false, null, false, null);
        }
    }

    /// <summary>
    /// Blends two #rrggbb colours channel by channel, rounds with Math.Round's default
    /// round-half-to-even, and writes lowercase hex. Mix(Sky, Royal, 0.5): red 0x20 and 0x16 give
    /// 27; green 0xb6 and 0x63 give 140.5, which rounds to 140; blue 0xe8 and 0xcf give 219.5,
    /// which rounds to 220. The result is #1b8cdc.
    /// </summary>
    private static string Mix(string a, string b, double t)
    {
        // Reads channel i from the two hex digits at offset 1 + 2i, after the '#'. A string that
        // is too short or not hex makes the parse throw.
        int Ch(string c, int i) => int.Parse(c.AsSpan(1 + 2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        string H(int i) => ((int)Math.Round(Ch(a, i) + (Ch(b, i) - Ch(a, i)) * t)).ToString("x2", CultureInfo.InvariantCulture);
        return "#" + H(0) + H(1) + H(2);
    }

    /// <summary>
    /// A key/value row: a muted key at the row's start side and a dark value beside it.
    /// Unless <paramref name="always"/> is set, the row is hidden when its gate is empty.
    /// </summary>
    private void Row(Elements e, double x, double w, double valueX, double y, string en, string ar,
        string binding, string format = null, bool bold = false, bool grow = false, bool always = false,
        string when = null, double? size = null, double? maxH = null, string align = null, double pitch = Pitch,
        string color = null, string valueColor = null)
    {
        // The gate is the expression that hides the key and the value together. It is the explicit
        // when if one is given, otherwise the binding itself; always removes the gate, so the row
        // prints whatever the data holds.
        string gate = always ? null : when ?? binding;
        // keyPull lowers the smaller key by 80% of the size difference in mm and takes the same
        // amount off its line height. For the default 8.5 pt value against a 7.5 pt key that is
        // about 0.28 mm.
        double vs = size ?? SzV; double keyPull = 0.8 * (Cap(vs) - Cap(SzL));
        e.Text(PaperLabel(en, ar), x, y + keyPull, w, SzL, 400, Start, null, color ?? Muted, null, pitch - keyPull, null, null,
            gate, new Flow("clip", true, !always, null, pitch, null, null), _mir);
        // The value spans from valueX to the far edge of the row. Money is right-aligned unless
        // align overrides it, and other values follow the reading start. The flow is "grow" with
        // maxH as its limit when grow is set, otherwise "ellipsis".
        e.Field(binding, valueX, y, x + w - valueX, vs, bold ? 700 : 400, null, format,
            align ?? (format == "money" ? "right" : Start), _mir, valueColor ?? Ink, null, pitch, null, null, !always, gate,
            new Flow(grow ? "grow" : "ellipsis", !grow, !always, maxH, null, null, null), null, false);
    }

    /// <summary>
    /// One card caption: the English at one side and the Arabic at the other, swapped on the
    /// mirrored paper, both under the card's <paramref name="when"/> gate.
    /// </summary>
    private void CardCaption(Elements e, double x, double w, double y, string en, string ar, string color = Blue, string when = null, bool collapse = false)
    {
        // The English takes the left part and the Arabic the right on plain paper, and the two
        // swap when mirrored. Each part is 62% of the width, so they overlap across the middle
        // 24%; the second part is drawn only when an Arabic caption exists.
        string left = !_mir ? en : ar;
        string right = !_mir ? ar : en;
        // collapse is passed into the flow and also gives it the row pitch. BankCard and TermsCard
        // pass collapse true together with their gate.
        var fl = new Flow("clip", true, collapse, null, collapse ? Pitch : null, null, null);
        e.Text(left, x, y, w * 0.62D, SzL, 700, Start, null, color, null, 3.5D, null, null, when, fl, _mir);
        // The last argument is true for the part that holds the Arabic: the left part on mirrored
        // paper, the right part otherwise.
        if (!string.IsNullOrEmpty(ar))
            e.Text(right, x + w * 0.38D, y, w * 0.62D, SzL, 700, End, null, color, null, 3.5D, null, null, when,
                new Flow("clip", true, false, null, null, null, null), !_mir);
    }

    private void Card(Elements e, double x, double w, string fill = null, string when = null, bool collapse = false)
    {
        // Draws the card frame at _top with _inset. With no fill it is white with a CardLine edge;
        // a given fill colours both the body and the edge.
        e.Box(x, _top, w, 0.5D, fill ?? White, fill ?? CardLine, 0.25D, when, collapse, 2.8D, true, _inset);
    }

    /// <summary>Band 0: on continuation pages the bar, the company name, the title and the number replace the whole head.</summary>
    private string ContinuationBand()
    {
        var e = New();
        GradientBar(e, 0, 1.4D);
        e.Field("company.name", X0, 4.5D, 100, SzV, 700, null, null, Start, _mir, Ink, null, 5D, null, null, true, null,
            new Flow("ellipsis", true, false, null, null, null, null), null, false);
        // Advance documents bind their title, so it follows the document data; the other types
        // print the fixed English title.
        if (_adr)
            e.Field("doc.title", RX, 4.5D, 56, 8, 700, null, null, End, _mir, Muted, null, 5D, null, null, false, null,
                new Flow("ellipsis", true, false, null, null, null, null), null, false);
        else
            e.Text(_titleEn, RX, 4.5D, 56, 8, 700, End, null, Muted, null, 5D, null, null, null,
                new Flow("ellipsis", true, false, null, null, null, null), _mir);
        // The number is end-aligned in the last 31.5 mm, so it ends at 196.5.
        e.Field("doc.docNo", 165D, 4.5D, 31.5D, 8, 700, null, null, End, _mir, Ink, null, 5D, null, null, false, null,
            new Flow("ellipsis", true, false, null, null, null, null), null, false);
        e.Rule(X0, 10.4D, W, RuleLine, 0.2D, null);
        // The band is asked for 13.5 mm, and the rule under the strip sits at 10.4.
        return Band("header", 13.5D, e, "\"repeatOnEveryPage\": true, \"differentFirstPage\": true, ");
    }

    /// <summary>Band 1, the letterhead: gradient, company block, title and one bilingual metadata column.</summary>
    private string HeadBand()
    {
        var e = New();
        GradientBar(e, 0, 1.4D);

        // The company block takes the 90 mm from X0, which ends at 103.5. The title starts at 107
        // and the metadata rows at 126, so the three blocks never share an x.
        CompanyBlock(e, 90D);

        TitleBlock(e);

        double vy = MetaRows(e);

        // The band is at least 46 mm tall and grows with the metadata rows; Band can raise it
        // further to the lowest element plus 1.5.
        return Band("header", Math.Max(46D, vy + 1D), e);
    }

    private void CompanyBlock(Elements e, double w)
    {
        double y = 8D;
        e.Image("company.logo", X0, y, 42, 14, true, true); y += 15;
        e.Field("company.name", X0, y, w, 9.5, 700, null, null, Start, _mir, Ink, null, 5D, null, null, false, null,
            new Flow("grow", false, false, null, null, null, null), null, false); y += 5;
        // The Arabic name and the Arabic address pass true where other fields pass _mir, so they
        // get that setting on plain paper as well.
        e.Field("company.nameAr", X0, y, w, 9, 400, null, null, Start, true, Ink, null, 4.8, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false); y += 4.8;
        e.Field("company.address", X0, y, w, 8, 400, null, null, Start, _mir, Muted, null, 4.2, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false); y += 4.2;
        e.Field("company.addressAr", X0, y, w, 8, 400, null, null, Start, true, Muted, null, 4.2, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false); y += 4.2;
        // The TRN value starts 24 mm in on mirrored paper and 9 mm in otherwise, which leaves room
        // for the Arabic key that PaperLabel picks there.
        Row(e, X0, w, X0 + (_mir ? 24 : 9), y, "TRN", "الرقم الضريبي", "company.trn", bold: true, size: 8, pitch: 4.2, valueColor: Ink); y += 4.2;
        e.Field("company.phone", X0, y, 36, 8, 400, null, null, Start, _mir, Muted, null, 4.2, null, null, true, null,
            new Flow("ellipsis", true, true, null, null, null, null), null, false);
        // Email starts at 51.5, 2 mm past the end of the 36 mm phone field. Its width w - 38 makes
        // it end at 103.5, like the rest of the block.
        e.Field("company.email", 51.5D, y, w - 38, 8, 400, null, null, Start, _mir, Muted, null, 4.2, null, null, true, null,
            new Flow("ellipsis", true, true, null, null, null, null), null, false);
    }

    private void TitleBlock(Elements e)
    {
        // x = 196.5 - 89.5 = 107, the second card column, so the end-aligned title ends at the
        // right edge.
        double w = ColW, x = 196.5D - w;
        // The copy marking, so every reprint tells itself apart from the original.
        if (_p.NeedsCopyMarking)
            e.Text(Lbl("ORIGINAL", "الأصل"), x, 3.4, w, 6, 600, End, null, Faint, null, 3.2, null, null, null,
                new Flow("clip", true, false, null, null, null, null), _mir);
        // Advance documents bind both title lines instead of using the fixed titles, and stop
        // here.
        if (_adr)
        {
            e.Field("doc.title", x, 7, w, 18, 700, null, null, End, _mir, Ink, null, 9D, null, null, false, null,
                new Flow("shrink", true, false, null, null, null, null), null, false);
            e.Field("doc.titleAr", x, 16.8, w, 13, 400, null, null, End, true, TitleAr, null, 7D, null, null, false, null,
                new Flow("shrink", true, false, null, null, null, null), null, false);
            return;
        }
        // Both titles use a "shrink" flow rather than wrapping. The Arabic title comes from the
        // profile and always passes true for its last argument.
        e.Text(_titleEn, x, 7, w, 20, 700, End, null, Ink, null, 9D, null, null, null,
            new Flow("shrink", true, false, null, null, null, null), _mir);
        e.Text(_p.TitleAr, x, 16.8, w, 14, 400, End, null, TitleAr, null, 7D, null, null, null,
            new Flow("shrink", true, false, null, null, null, null), true);
    }

    /// <summary>
    /// Number, dates, status and the reference ids. Returns the y below the last row.
    /// </summary>
    private double MetaRows(Elements e)
    {
        // The rows cover x 126..196.5 and start at y = 28, under the title. Values start 34 mm in
        // on mirrored paper and 26 mm otherwise.
        double mx = 126D, mw = 196.5D - mx, vx = mx + (_mir ? 34 : 26), y = 28D;

        // Each call draws one row at the shared y and moves y down 5 mm. The calls below therefore
        // set the order on the page, and the returned y counts every row, gated or not.
        void Meta(string en, string ar, string bind, string fmt = null, bool always = false, bool bold = true, string when = null)
        {
            Row(e, mx, mw, vx, y, en, ar, bind, fmt, bold, false, always, when, 9, null, End, 5D);
            y += 5D;
        }

        if (_adr)
        {
            // This is the same lowering as Row's keyPull, applied to the bound number label: about
            // 0.28 mm for 8.5 against 7.5 pt, taken off its 5 mm line.
            double pull = 0.8 * (Cap(SzV) - Cap(SzL));
            e.Field("doc.numberLabel", mx, y + pull, 28D, SzL, 400, null, null, Start, _mir, Muted, null, 5 - pull, null, null, true, null,
                new Flow("clip", true, false, null, null, null, null), null, false);
            e.Field("doc.docNo", vx, y, mx + mw - vx, SzV, 700, null, null, End, _mir, Ink, null, 5D, null, null, false, null,
                new Flow("ellipsis", true, false, null, null, null, null), null, false);
            y += 5;
        }
        else
        {
            var (numEn, numAr) = _p.DocType switch
            {
                "SI" or "POS"          => ("Invoice no.", "رقم الفاتورة"),
                "SR"                  => ("Credit note no.", "رقم الإشعار"),
                "PFI"                 => ("Proforma no.", "رقم الفاتورة المبدئية"),
                "SQ"                  => ("Quotation no.", "رقم العرض"),
                "SO"                  => ("Order no.", "رقم الأمر"),
                "DN"                  => ("Delivery note no.", "رقم المذكرة"),
                "PO"                  => ("Order no.", "رقم الأمر"),
                "RV"                  => ("Receipt no.", "رقم السند"),
                "PV"                  => ("Voucher no.", "رقم السند"),
                "STMT"                => ("Statement no.", "الرقم"),
                _                     => ("Number", "الرقم"),
            };
            Meta(numEn, numAr, "doc.docNo", always: true);
        }
        // "Date of issue" is used only for invoices and credit notes. The number and date rows are
        // both always printed.
        Meta(_si || _sr ? "Date of issue" : "Date", _si || _sr ? "تاريخ الإصدار" : "التاريخ", "doc.date", "date", always: true);
        if (_stmt) { Meta("Period from", "من تاريخ", "doc.periodFrom", "date", always: true); Meta("Period to", "إلى تاريخ", "doc.periodTo", "date", always: true); }
        if (_adr)
        {
            // The advance documents' own date: of payment, of receipt, or of the original advance on the credit/debit notes.
            string arEn = _p.DocType == "ATP" ? "Date of payment"
                : _p.DocType is "ACN" or "ADN" ? "Original advance date" : "Date of receipt";
            string arAr = _p.DocType == "ATP" ? "تاريخ دفع الدفعة"
                : _p.DocType is "ACN" or "ADN" ? "تاريخ الدفعة الأصلية" : "تاريخ استلام الدفعة";
            Meta(arEn, arAr, "doc.receiptDate", "date");
        }
        if (_tax && !_adr) Meta("Date of supply", "تاريخ التوريد", "doc.supplyDate", "date");
        if (_si || _pfi || _adr) Meta("Due date", "تاريخ الاستحقاق", "doc.dueDate", "date");
        if (_sq) Meta("Valid until", "صالح حتى", "doc.validUntil", "date");
        if (_sq) Meta("Prepared by", "أعدّه", "doc.preparedBy");
        if (_so || _po) Meta("Expected delivery", "التاريخ المتوقع", "doc.expectedDate", "date");
        Meta("Manual ref. no", "الرقم اليدوي", "doc.manualRef", bold: false);
        if (_p.DocType is "SI" or "PI" or "SR" or "PR" or "SQ" or "SO" or "DN") Meta("Place of supply", "مكان التوريد", "doc.emirate", bold: false);
        if (_money && !_stmt) Meta("Exchange rate", "سعر الصرف", "doc.fxNote", bold: false);
        // The status row prints only when the status is not SUBMITTED.
        Meta("Status", "الحالة", "doc.status", when: "doc.status != 'SUBMITTED'");
        // Worked example: an SI that carries tax particulars and money gets number, date, supply
        // date, due date, manual ref, place of supply, exchange rate and status. That is eight
        // rows, so y returns 28 + 8 × 5 = 68 and HeadBand asks for 69.
        return y;
    }

    /// <summary>Band 2: the two detail cards side by side.</summary>
    private string CardsBand()
    {
        var e = New();
        Card(e, X0, ColW);
        Card(e, RX, ColW);

        // Card content is inset 4.5 mm on each side, which leaves 80.5 mm. The band height is the
        // taller card's y plus 3.5.
        double y2 = PartyCard(e, X0 + 4.5D, ColW - 9D);
        double y3 = RightCard(e, RX + 4.5D, ColW - 9D);
        return Band("summary", Math.Max(y2, y3) + 3.5D, e, "\"marginTop\": 4, ");
    }

    private double PartyCard(Elements e, double x, double w)
    {
        // vx stays 0 until the name and address lines are placed. PartyRow reads it through the
        // closure, so it must be set before the first PartyRow call.
        double y = 3.4D, vx = 0;

        void PartyRow(string en, string ar, string bind, bool bold = false)
        {
            Row(e, x, w, vx, y, en, ar, bind, null, bold, false, false, null, 8, null, null, 4D);
            y += 4D;
        }

        // The caption is "Customer" unless the profile names the party; quotations and proformas
        // always use "Prepared for".
        string who = _p.PartyLabel ?? "Customer", whoAr = _p.PartyLabelAr ?? "العميل";
        if (_sq || _pfi) { who = "Prepared for"; whoAr = "مقدم إلى"; }
        CardCaption(e, x, w, y, who, whoAr);
        y += 5.9D;
        e.Field("party.name", x, y, w, 10.5D, 700, null, null, Start, _mir, Ink, null, 5.4D, null, null, false, null,
            new Flow("grow", false, false, null, null, null, null), null, false); y += 5.4D;
        e.Field("party.nameAr", x, y, w, 9.5D, 400, null, null, Start, true, Ink, null, 4.8D, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false); y += 4.8D;
        // The address grows with a 16 mm limit, but y moves on by only one Pitch.
        e.Field("party.address", x, y, w, 8, 400, null, null, Start, _mir, Muted, null, Pitch, null, null, true, null,
            new Flow("grow", false, true, 16D, null, null, null), null, false); y += Pitch;
        vx = x + (_mir ? 30 : 17);
        PartyRow("PO Box", "ص.ب", "party.poBox");
        PartyRow("Contact", "الشخص المسؤول", "party.contactPerson");
        // On mirrored paper the phone and the email each get their own row.
        if (_mir)
        {
            PartyRow("Phone", "الهاتف", "party.phone");
            PartyRow("Email", "البريد الإلكتروني", "party.email");
        }
        else
        {
            // phone and email share one row, halved so they read as the pair they are.
            Row(e, x, w * 0.55, vx, y, "Phone", "الهاتف", "party.phone", size: 8, pitch: 4D);
            // The email field starts 1 mm past the phone row's 55% and takes the remaining 45%
            // less 1 mm, so it ends at the card's inner edge.
            e.Field("party.email", x + w * 0.55 + 1, y, w * 0.45 - 1, 8, 400, null, null, Start, false, Ink, null, 4D, null, null, true, null,
                new Flow("ellipsis", true, true, null, null, null, null), null, false); y += 4;
        }
        PartyRow("TRN", "الرقم الضريبي", "party.trn", true);
        PartyRow("Trade licence", "رقم الرخصة التجارية", "party.tradeLicense");
        return y;
    }

    private double RightCard(Elements e, double x, double w)
    {
        // Reference rows use 8 pt values on a 4 mm pitch. Values start 31 mm in on mirrored paper
        // and 25 mm in otherwise.
        double y = 3.4D, vx = x + (_mir ? 31 : 25);

        void RefRow(string en, string ar, string bind, string fmt = null, bool bold = false, bool grow = false)
        {
            // Rows marked grow get a 14 mm limit; the others use an ellipsis.
            Row(e, x, w, vx, y, en, ar, bind, fmt, bold, grow, false, null, 8, grow ? 14D : null, null, 4D);
            y += 4D;
        }

        // Adds 5.9 for the caption, 5.4 for a fixed heading and 4.8 for its Arabic line. For the
        // proforma, y runs 3.4 → 9.3 → 14.7 → 19.5 before its first row.
        void Heading(string en, string ar, string heading, string headingAr = null)
        {
            CardCaption(e, x, w, y, en, ar);
            y += 5.9D;
            if (heading != null)
            {
                e.Text(heading, x, y, w, 10.5, 700, Start, null, Ink, null, 5.4D, null, null, null,
                    new Flow("grow", false, false, null, null, null, null), _mir);
                y += 5.4D;
                if (headingAr != null)
                {
                    e.Text(headingAr, x, y, w, 9.5, 400, Start, null, Ink, null, 4.8D, null, null, null,
                        new Flow("grow", false, false, null, null, null, null), true);
                    y += 4.8D;
                }
            }
        }

        // The card's rows are chosen by type. SI, POS, SR and any type without a case of its own
        // take the default.
        switch (_p.DocType)
        {
            case "PFI":
                Heading("Purpose", "الغرض", "Request for payment", "طلب دفع");
                RefRow("Advance requested", "نسبة الدفعة المقدمة", "doc.advancePct", "percent");
                RefRow("Reference docs", "المستندات المصدر", "doc.sourceRefs", grow: true);
                RefRow("Payment terms", "شروط الدفع", "doc.paymentTermName");
                RefRow("Salesperson", "مندوب المبيعات", "doc.salesmanName");
                RefRow("Project", "مركز المشروع", "doc.projectCenter");
                break;
            case "SQ":
                Heading("Reference", "المرجع", null);
                RefRow("Project", "مركز المشروع", "doc.projectCenter");
                RefRow("Location", "الموقع", "doc.location");
                RefRow("Validity", "الصلاحية", "doc.validityNote", grow: true);
                RefRow("Payment terms", "شروط الدفع", "doc.paymentTermName");
                RefRow("Salesperson", "مندوب المبيعات", "doc.salesmanName");
                RefRow("Price list", "قائمة الأسعار", "doc.priceList");
                break;
            case "ADR" or "ADN" or "ATI" or "ATP" or "ACN":
                Heading("Advance against", "الدفعة مقابل", null);
                if (_p.DocType == "ATP")
                {
                    RefRow("Supplier inv. no.", "رقم فاتورة المورد الضريبية", "doc.supplierInvoiceNo", bold: true);
                    RefRow("Supplier inv. date", "تاريخ فاتورة المورد", "doc.supplierInvoiceDate", "date");
                }
                // The advance-against text grows with a 20 mm limit, while y moves on by one 5.2
                // mm line.
                e.Field("doc.advanceAgainst", x, y, w, 10, 700, null, null, Start, _mir, Ink, null, 5.2, null, null, true, null,
                    new Flow("grow", false, true, 20D, null, null, null), null, false); y += 5.2;
                RefRow("Payment terms", "شروط الدفع", "doc.paymentTermName");
                RefRow("Salesperson", "مندوب المبيعات", "doc.salesmanName");
                RefRow("Project", "مركز المشروع", "doc.projectCenter");
                break;
            case "SO" or "PO":
                Heading(_so ? "Order details" : "Order details", "تفاصيل الأمر", null);
                if (_so) RefRow("Customer PO", "رقم أمر الشراء", "doc.lpoNo", bold: true);
                if (_so) RefRow("LPO date", "تاريخ أمر الشراء", "doc.lpoDate", "date");
                RefRow("Reference docs", "المستندات المصدر", "doc.sourceRefs", grow: true);
                RefRow(_po ? "Requested by" : "Salesperson", _po ? "مقدم الطلب" : "مندوب المبيعات", "doc.salesmanName");
                if (_po) RefRow("Contact person", "الشخص المسؤول", "doc.contactPerson");
                if (_po) RefRow("Contact number", "رقم التواصل", "doc.contactPhone");
                RefRow("Payment terms", "شروط الدفع", "doc.paymentTermName");
                RefRow("Warehouse", "المستودع", "doc.warehouseName");
                RefRow("Project", "مركز المشروع", "doc.projectCenter");
                break;
            case "DN":
                Heading("Delivery", "التسليم", null);
                RefRow("Reference docs", "المستندات المصدر", "doc.sourceRefs", grow: true);
                RefRow("LPO no.", "رقم أمر الشراء", "doc.lpoNo", bold: true);
                RefRow("Driver", "اسم السائق", "doc.driverName");
                RefRow("Vehicle no.", "رقم المركبة", "doc.vehicleNo");
                RefRow("Gate pass no.", "رقم تصريح البوابة", "doc.gatePassNo");
                RefRow("Packages", "عدد الطرود", "doc.packages");
                RefRow("Gross weight", "الوزن الإجمالي", "doc.grossWeight");
                RefRow("Warehouse", "المستودع", "doc.warehouseName");
                RefRow("Location", "الموقع", "doc.location");
                break;
            // The statement's card shows the account totals, formatted as money, in place of
            // references.
            case "STMT":
                Heading("Account summary", "ملخص الحساب", null);
                RefRow("Opening balance", "الرصيد الافتتاحي", "totals.opening", "money");
                RefRow("Total debits", "إجمالي المدين", "totals.debits", "money");
                RefRow("Total credits", "إجمالي الدائن", "totals.credits", "money");
                RefRow("Closing balance", "الرصيد الختامي", "totals.closing", "money", bold: true);
                RefRow("Overdue", "المتأخر", "totals.overdue", "money");
                break;
            default:
                Heading("Reference", "المرجع", null);
                RefRow("Project", "مركز المشروع", "doc.projectCenter");
                RefRow("LPO no.", "رقم أمر الشراء", "doc.lpoNo", bold: true);
                RefRow("LPO date", "تاريخ أمر الشراء", "doc.lpoDate", "date");
                if (_p.DocType == "SR") RefRow("Original invoice", "الفاتورة الأصلية", "doc.originalInvoice", bold: true, grow: true);
                RefRow("Reference docs", "المستندات المصدر", "doc.sourceRefs", grow: true);
                if (_si) RefRow("Delivery notes", "مراجع التسليم", "doc.deliveryRefs", grow: true);
                // A credit note owes no instalments, so it prints no payment terms.
                if (!_sr) RefRow("Payment terms", "شروط الدفع", "doc.paymentTermName");
                if (_p.DocType == "POS") RefRow("Cashier", "الكاشير", "doc.cashier");
                RefRow("Salesperson", "مندوب المبيعات", "doc.salesmanName");
                RefRow("Warehouse", "المستودع", "doc.warehouseName");
                break;
        }
        return y;
    }

    // ---- Tables --------------------------------------------------------------------------

    private string TableBand(string binding, ColumnSet cols, bool hideEmpty, double keep, double marginTop = 0)
    {
        // The table is drawn at X0 across W, with navy heads and SubOnNavy as a head colour. keep
        // is passed only when it is positive, and hideEmpty is passed through as given.
        var e = New();
        e.Table(binding, X0, 0, W, cols, SzT, Navy, White, RuleLine, 0.2D, Ink, "rows", null, 2.2D, 4.8D,
            SzL, 11.5D, keep > 0 ? keep : null, hideEmpty, true, SubOnNavy, Muted, null, null, null, false);
        // No height is passed, so the band object has no height key. A marginTop key is added only
        // when the margin is positive.
        return Band("table", null, e, marginTop > 0 ? "\"marginTop\": " + TemplateFactory.N(marginTop) + ", " : "");
    }

    private ColumnSet LineColumns()
    {
        // Columns are added in print order, with widths in mm; the description is the one column
        // marked grow.
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 6, align: "left");
        // Delivery notes carry no prices. Their columns are #, description, unit and quantity: 6 +
        // 120 + 25 + 32 = 183, the full width.
        if (_dn)
        {
            c.Add("Description", "الوصف", "detail", 120, grow: true);
            c.Add("Unit", "الوحدة", "uom", 25);
            c.Add("Qty", "الكمية", "qty", 32, fmt: "qty", align: "right");
        }
        else if (_so || _po)
        {
            // A sales order's lines are delivered against, a purchase order's received;
            // the balance is what the line is still owed.
            var (sHead, sHeadAr) = _so ? ("Delivered", "المسلّم") : ("Received", "المستلم");
            c.Add("Description", "الوصف", "detail", 40, grow: true);
            c.Add("Unit", "الوحدة", "uom", 9);
            c.Add("Ordered", "المطلوب", "qty", 13, fmt: "qty", align: "right");
            c.Add(sHead, sHeadAr, "deliveredQty", 14, fmt: "qty", align: "right");
            c.Add("Balance", "المتبقي", "balanceQty", 13, fmt: "qty", align: "right");
            c.Add("Unit price", "سعر الوحدة", "rate", 16, fmt: "money", align: "right");
            if (_vat)
            {
                c.Add("Net amount", "المبلغ قبل الضريبة", "taxable", 20, fmt: "money", align: "right");
                c.Add("VAT amount", "مبلغ الضريبة", "vatAmt", 17, fmt: "money", align: "right");
            }
            c.Add("Total", "الإجمالي", "lineTotal", 20, fmt: "money", align: "right");
        }
        else
        {
            c.Add("Description", "الوصف", "detail", 44, grow: true);
            c.Add("Unit", "الوحدة", "uom", 9);
            c.Add("Qty", "الكمية", "qty", 10, fmt: "qty", align: "right");
            c.Add("Unit price", "سعر الوحدة", "rate", 17, fmt: "money", align: "right");
            // The discount column is marked hideEmpty.
            c.Add("Disc.", "الخصم", "discAmt", 11, fmt: "money", align: "right", hideEmpty: true);
            if (_vat)
            {
                c.Add("Net amount", "المبلغ قبل الضريبة", "taxable", 19, fmt: "money", align: "right");
                c.Add("VAT", "الضريبة", "vatRate", 10, fmt: "percent", align: "right");
                c.Add("VAT amount", "مبلغ الضريبة", "vatAmt", 17, fmt: "money", align: "right");
            }
            else
            {
                // Without VAT, one net amount column takes the place of the three VAT columns.
                c.Add("Net amount", "المبلغ", "taxable", 44, fmt: "money", align: "right");
            }
            c.Add("Total", "الإجمالي", "lineTotal", 19, fmt: "money", align: "right");
        }
        return c;
    }

    private ColumnSet AdvanceColumns()
    {
        // The body of an advance tax document: the advance before VAT, the VAT on it and the total.
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 6);
        c.Add("Description", "الوصف", "description", 78, grow: true);
        c.Add("Net amount", "المبلغ قبل الضريبة", "taxable", 30, fmt: "money", align: "right");
        c.Add("VAT", "الضريبة", "vatRate", 14, fmt: "percent", align: "right");
        c.Add("VAT amount", "مبلغ الضريبة", "vatAmt", 26, fmt: "money", align: "right");
        c.Add("Total", "الإجمالي", "lineTotal", 28, fmt: "money", align: "right");
        return c;
    }

    private ColumnSet PaymentColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 6);
        c.Add("Payment mode", "طريقة الدفع", "modeName", 56);
        c.Add("Reference", "المرجع", "refNo", 86);
        c.Add("Amount", "المبلغ", "amount", 40, fmt: "money", align: "right");
        return c;
    }

    private ColumnSet SettledColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 6);
        // "Invoice no." carries the total row's label. Invoice total and Settled now are summed;
        // the balance column has no total.
        c.Add("Invoice no.", "رقم الفاتورة", "docNo", 36, totalLabel: "Total");
        c.Add("Invoice date", "تاريخ الفاتورة", "docDate", 26, fmt: "date");
        c.Add("Invoice total", "إجمالي الفاتورة", "total", 32, fmt: "money", align: "right", total: "sum");
        c.Add("Settled now", "المسدد", "settled", 30, fmt: "money", align: "right", total: "sum");
        c.Add("Balance outstanding", "الرصيد بعد", "balance", 34, fmt: "money", align: "right");
        return c;
    }

    private ColumnSet StatementColumns()
    {
        var c = new ColumnSet(W);
        c.Add("#", "", "lineNo", 6);
        c.Add("Date", "التاريخ", "date", 19, fmt: "date");
        c.Add("Document", "المستند", "docNo", 30);
        c.Add("Description", "البيان", "description", 40);
        c.Add("Reference", "المرجع", "reference", 26);
        // Debit and credit are both marked hideEmpty.
        c.Add("Debit", "مدين", "debit", 21, fmt: "money", align: "right", hideEmpty: true);
        c.Add("Credit", "دائن", "credit", 21, fmt: "money", align: "right", hideEmpty: true);
        c.Add("Balance", "الرصيد", "balance", 24, fmt: "money", align: "right");
        return c;
    }

    /// <summary>The statement's ageing table under the transactions.</summary>
    private string AgingBand()
    {
        // Unlike TableBand, this passes hideEmpty false and no keep, with its own row sizes. Its
        // last column is the total, labelled as equal to the balance.
        var e = New();
        var c = new ColumnSet(W);
        c.Add("Not yet due", "غير مستحق", "current", 28, fmt: "money", align: "right");
        c.Add("1 - 30 days", "1-30 يوم", "days30", 28, fmt: "money", align: "right");
        c.Add("31 - 60 days", "31-60 يوم", "days60", 29, fmt: "money", align: "right");
        c.Add("61 - 90 days", "61-90 يوم", "days90", 29, fmt: "money", align: "right");
        c.Add("Over 90 days", "أكثر من 90 يوم", "over90", 26, fmt: "money", align: "right");
        c.Add("Advance", "دفعة مقدمة", "advance", 22, fmt: "money", align: "right", hideEmpty: true);
        c.Add("Total (= balance)", "الإجمالي = الرصيد", "total", 28, fmt: "money", align: "right");
        e.Table("aging[]", X0, 0, W, c, SzT, Navy, White, RuleLine, 0.2D, Ink, "rows", null, 2.2D, 4D,
            SzL, 11D, null, false, true, SubOnNavy, null, null, null, null, false);
        return Band("table", null, e, "\"marginTop\": 5, ");
    }

    /// <summary>
    /// The statement's totals band: the closing-balance pill and the balance in words.
    /// </summary>
    private string StatementTotalsBand()
    {
        var e = New();
        // cx = 119.7 makes the pill 76.8 mm wide, ending at 196.5.
        double cx = 119.7D, cw = 196.5D - cx;
        double cH = 11.5D, y = 3D;
        e.Box(cx, y, cw, cH, Pill, Pill, 0.05D, null, false, 3D, false, null);
        e.Text(PaperLabel("Closing balance", "الرصيد الختامي"), cx, y, 40, 8, 700, Start, null, White, null, cH, 4D, null, null,
            new Flow("clip", true, false, null, null, "middle", null), _mir);
        // The closing balance starts 34 mm into the pill and shrinks to fit rather than wrapping.
        e.Field("totals.closing", cx + 34D, y, cw - 34D, 14, 700, null, "money", "right", false, White, null, cH, 4D, null, false, null,
            new Flow("shrink", true, false, null, null, "middle", null), null, true);
        double wy = 3D;
        e.Text(PaperLabel("Balance in words", "الرصيد بالكلمات"), X0, wy, 98, SzL, 400, Start, null, Muted, null, 4D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir); wy += 4.2D;
        e.Field("totals.amountInWordsEn", X0, wy, 98, SzV, 700, null, null, Start, _mir, Ink, null, 4.6D, null, null, false, null,
            new Flow("grow", false, false, null, null, null, null), null, false); wy += 4.6D;
        e.Field("totals.amountInWordsAr", X0, wy, 98, SzV, 400, null, null, "right", true, Ink, null, 4.6D, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false); wy += 4.6D;
        // The height is max(3 + 11.5, 3 + 4.2 + 4.6 + 4.6) + 1.5, which is max(14.5, 16.4) + 1.5 =
        // 17.9 before Band's own check.
        return Band("summary", Math.Max(y + cH, wy) + 1.5D, e, "\"marginTop\": 4, ");
    }

    // ---- Totals and the info column ------------------------------------------------------

    /// <summary>
    /// The totals band: the totals card at the end side, the amount in words and the
    /// payment and discount summaries at the start side.
    /// </summary>
    private string TotalsBand()
    {
        // Statements get their own totals layout; everything below serves the other documents.
        if (_stmt) return StatementTotalsBand();
        var e = New();
        // The totals sit in a 76.8 mm column at 119.7. Labels take the first 48 mm and amounts the
        // rest.
        double cx = 119.7D, cw = 196.5D - cx, y = 3D, lw = 48D;

        // Sum rows share y. The label and the amount carry the same when gate, and the label is
        // lowered by the size difference as in Row.
        void Sum(string en, string ar, string bind, string when = null, bool bold = false, double size = SzV, double pitch = 5.4D, string color = null)
        {
            double lift = 0.8D * (Cap(size) - Cap(SzL));
            e.Text(PaperLabel(en, ar), cx, y + lift, lw, 8, 400, Start, null, Muted, null, pitch - lift, null, null, when,
                new Flow("clip", true, true, null, pitch, null, null), _mir);
            e.Field(bind, cx + lw, y, cw - lw, size, bold ? 700 : 400, null, "money", "right", false, color ?? Ink, null, pitch, null, null, true, when,
                new Flow("clip", true, true, null, null, null, null), null, false);
            y += pitch;
        }

        // "excluding VAT" only makes sense when a VAT line exists.
        Sum(_vat ? "Subtotal, excluding VAT" : "Subtotal", _vat ? "المجموع قبل الضريبة" : "المجموع الفرعي", "totals.subtotal");
        // The discount row is gated on its own value.
        Sum("Discount", "الخصم", "totals.discount", when: "totals.discount");
        if (_vat)
        {
            // The taxable line shows only when a discount exists and it is not an after-tax
            // discount. With an after-tax discount, both the taxable amount and the VAT move under
            // the pill as "Of which" rows.
            Sum("Taxable amount", "المبلغ الخاضع للضريبة", "totals.taxable", when: "totals.discount && !totals.discountAfterTax");
            Sum("VAT", "ضريبة القيمة المضافة", "totals.vatTotal", when: "!totals.discountAfterTax");
        }
        // These two rows show only with an after-tax discount.
        Sum("Total before discount", "الإجمالي قبل الخصم", "totals.totalBeforeAfterTaxDiscount", when: "totals.discountAfterTax");
        Sum("Discount (after tax)", "الخصم بعد الضريبة", "totals.discountAfterTax", when: "totals.discountAfterTax");
        // The rounding row prints only when rounding is not zero.
        Sum("Rounding", "التقريب", "totals.rounding", when: "totals.rounding != 0");

        // A 0.8 mm gap, the rule, and 2.6 mm more before the pill.
        y += 0.8D;
        e.Rule(cx, y, cw, RuleLine, 0.2D, null);
        y += 2.6D;

        // The amount payable: a pill with the label at the start and the amount at the end.
        double cH = 11.5D;
        e.Box(cx, y, cw, cH, Pill, Pill, 0.05D, null, false, 3D, false, null);
        // The pill's label depends on the type: quotation, proforma or credit note first;
        // otherwise "Total due" with VAT and "Total" without.
        string bigEn = _sq ? "Total, including VAT" : _pfi ? "Amount payable" : _sr ? "Credit total" : (_vat ? "Total due" : "Total");
        string bigAr = _sq ? "الإجمالي شامل الضريبة" : _pfi ? "المبلغ المستحق" : _sr ? "إجمالي الإشعار" : "الإجمالي المستحق";
        // Both labels sit in the same spot with opposite gates, so only one of them prints. With
        // an after-tax discount the pill always reads "Amount payable".
        e.Text(PaperLabel(bigEn, bigAr), cx, y, 36, 8, 700, Start, null, White, null, cH, 4D, null, "!totals.discountAfterTax",
            new Flow("clip", true, false, null, null, "middle", null), _mir);
        e.Text(PaperLabel("Amount payable", "المبلغ المستحق"), cx, y, 36, 8, 700, Start, null, White, null, cH, 4D, null, "totals.discountAfterTax",
            new Flow("clip", true, false, null, null, "middle", null), _mir);
        e.Field("totals.grandTotal", cx + 34D, y, cw - 34D, 15, 700, null, "money", "right", false, White, null, cH, 4D, null, false, null,
            new Flow("shrink", true, false, null, null, "middle", null), null, true);
        y += cH + 2.4D;

        // The taxable base and its VAT under the payable total, and the same figures in AED.
        if (_vat)
        {
            Sum("Of which taxable", "المبلغ الخاضع للضريبة", "totals.taxable", "totals.discountAfterTax", size: 8, pitch: 5);
            Sum("Of which VAT", "إجمالي الضريبة", "totals.vatTotal", "totals.discountAfterTax", size: 8, pitch: 5);
            // These AED rows are gated on totals.vatTotalBase, so they need that base-currency VAT
            // value.
            Sum("Taxable amount in AED", "المبلغ الخاضع بالدرهم", "totals.taxableBase", "totals.vatTotalBase", size: 8, pitch: 5);
            Sum("VAT amount in AED", "مبلغ الضريبة بالدرهم", "totals.vatTotalBase", "totals.vatTotalBase", bold: true, size: 8, pitch: 5);
            Sum("Total in AED", "الإجمالي بالدرهم", "totals.grandTotalBase", "totals.vatTotalBase", size: 8, pitch: 5);
        }

        if (_si)
        {
            // The advances set off against this invoice; each row is hidden while its field is empty.
            Row(e, cx, cw, cx + lw, y, "Less: Advance Tax Invoice nos.", "", "doc.advanceRefs", size: 8, align: "right", pitch: 5D);
            y += 5;
            Row(e, cx, cw, cx + lw, y, "Less: Advance", "", "doc.advanceNet", "money", size: 8, align: "right", pitch: 5D);
            y += 5;
            Row(e, cx, cw, cx + lw, y, "Less: VAT on advance", "", "doc.advanceVat", "money", size: 8, align: "right", pitch: 5D);
            y += 5;
            Row(e, cx, cw, cx + lw, y, "Balance Net Value", "", "doc.advanceBalance", "money", bold: true, size: 8, align: "right", pitch: 5D);
            y += 5;
        }

        if (_si)
        {
            // Paid and balance due show only when paid lies outside ±0.005: 0.004 hides both rows,
            // while 0.01 or -0.01 shows them.
            Sum("Paid", "المدفوع", "totals.paid", "totals.paid && (totals.paid > 0.005 || totals.paid < -0.005)", size: 8, pitch: 5);
            Sum("Balance due", "الرصيد المستحق", "totals.balanceDue", "totals.paid && (totals.paid > 0.005 || totals.paid < -0.005)", bold: true, pitch: 5);
        }

        double qy = 3, qx = X0, qw = 98D;
        // && binds before ||. The quote line prints for SI but not for POS, and for SR, advance
        // documents and proformas; a POS receipt, whose _si is also true, skips it.
        if (_si && _p.DocType != "POS" || (_sr || _adr || _pfi))
        {
            e.FormulaText("CONCAT('Please quote ', doc.docNo, ' with your payment.')", qx, qy, qw, SzV, _mir, Start, Ink, 400, 5D,
                new Flow("clip", true, false, null, null, null, null), null);
            qy += 7;
        }
        e.Text(PaperLabel("Amount in words", "المبلغ بالكلمات"), qx, qy, qw, SzL, 400, Start, null, Muted, null, 4D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        qy += 4.2D;
        e.Field("totals.amountInWordsEn", qx, qy, qw, SzV, 700, null, null, Start, _mir, Ink, null, 4.6D, null, null, false, null,
            new Flow("grow", false, false, null, null, null, null), null, false); qy += 4.6D;
        e.Field("totals.amountInWordsAr", qx, qy, qw, SzV, 400, null, null, "right", true, Ink, null, 4.6D, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false); qy += 4.6D;
        qy += 1.5D;
        // The payment summary goes to invoices, proformas and advance documents, with a grow flow.
        if (_si || _pfi || _adr)
        {
            Row(e, qx, qw, qx + (_mir ? 28 : 22), qy, "Payments", "ملخص الدفع", "doc.paymentSummary", grow: true, size: 8, pitch: 4.6);
            qy += 4.6;
        }
        // The discount summary goes to the commercial and order families and to advance documents.
        if (_p.Family is DocFamily.Commercial or DocFamily.Order || _adr)
        {
            Row(e, qx, qw, qx + (_mir ? 28 : 22), qy, "Discounts", "ملخص الخصم", "doc.discountSummary", grow: true, size: 8, pitch: 4.6);
            qy += 4.6;
        }

        // The band height is the lower of the two columns' ends, the totals column or the words
        // column, plus 1.5.
        return Band("summary", Math.Max(y, qy) + 1.5D, e, "\"marginTop\": 4, ");
    }

    /// <summary>
    /// The reverse-charge statement, then the bank, terms, acceptance or receiver cards by
    /// document kind, and the signatory band on tax documents.
    /// </summary>
    private string InfoBand()
    {
        // Invoices, credit notes and advance documents also get the signatory band.
        bool signed = _si || _sr || _adr;
        var e = New();
        // The reverse-charge statement comes as two bound lines, English and then Arabic, in its
        // own 9.2 mm band.
        e.Field("doc.rcmStatement", X0, 0.5, W, 8, 700, null, null, Start, _mir, Ink, null, 4.2, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false);
        e.Field("doc.rcmStatementAr", X0, 4.7, W, 8, 400, null, null, "right", true, Ink, null, 4.2, null, null, true, null,
            new Flow("grow", false, true, null, null, null, null), null, false);
        string rcm = Band("footer", 9.2D, e, "\"marginTop\": 2, ");

        var cards = New();
        // The card methods read _top and _inset, so both are zeroed before the cards are drawn and
        // again afterwards.
        _top = 0D;
        _inset = 0D;
        double left, right;
        if (_dn)
        {
            left = TermsCard(cards, X0, ColW, "Notes", "ملاحظات");
            right = ReceiverCard(cards, RX, ColW);
        }
        else if (_sq || _so || _po)
        {
            left = TermsCard(cards, X0, ColW, "Terms", "الشروط");
            right = AcceptanceCard(cards, RX, ColW);
        }
        else if (_pfi)
        {
            // Proformas show only the bank card. Its condition lists the structured bank fields
            // and the free text, so the card is gated on any of them being filled.
            left = BankCard(cards, X0, ColW, "company.bankName || company.bankIban || company.bankAccountNo || company.bankSwift || company.bankDetails");
            right = 0D;
        }
        else if (_sr)
        {
            // Credit notes show only terms. With right at 0, the left card alone decides the
            // height.
            left = TermsCard(cards, X0, ColW, "Terms", "الشروط");
            right = 0D;
        }
        else
        {
            left = BankCard(cards, X0, ColW, "company.bankName || company.bankIban || company.bankAccountNo || company.bankSwift || company.bankDetails");
            // Statements title the right-hand card "Notes" instead of "Terms".
            right = TermsCard(cards, RX, ColW, _stmt ? "Notes" : "Terms", _stmt ? "ملاحظات" : "الشروط");
        }
        _top = 0D;
        _inset = 0D;
        // The card methods return their heights, and the band takes the taller one plus 0.5. For a
        // delivery note the terms card returns 16.1 and the receiver card 49.9, so the band asks
        // for 50.4.
        string info = rcm + ",\n" + Band("footer", Math.Max(left, right) + 0.5D, cards, "\"marginTop\": 1, ");
        // Returns two or three band strings joined by commas; Layout adds the separator that
        // follows them.
        return signed ? info + ",\n" + SignatoryBand() : info;
    }

    /// <summary>
    /// The bank card, hidden as a whole when no bank field is filled. The free-text details
    /// print only when none of the structured fields are filled.
    /// </summary>
    private double BankCard(Elements e, double x, double w, string cond)
    {
        Card(e, x, w, null, cond, true);
        // The content is inset 4.5 mm, and y starts 3.4 below the card's top.
        double ix = x + 4.5D, iw = w - 9D, y = _top + 3.4D;
        CardCaption(e, ix, iw, y, "Bank details", "التفاصيل المصرفية", Blue, cond, true);
        y += 5.5D;
        double vx = ix + (_mir ? 30 : 24);

        void Bank(string en, string ar, string bind, string when = null)
        {
            // Only the free-text details row grows; the structured rows use an ellipsis.
            Row(e, ix, iw, vx, y, en, ar, bind, null, false, bind == "company.bankDetails", false, when, 8, null, null, 4.2D);
            y += 4.2D;
        }

        // The 8 pt value against the 7.5 pt key gives a pull of about 0.16 mm.
        double pull = 0.8 * (Cap(8) - Cap(SzL));
        e.Text(PaperLabel("Account name", "اسم الحساب"), ix, y + pull, iw, SzL, 400, Start, null, Muted, null, 4.2 - pull, null, null, cond,
            new Flow("clip", true, true, null, 4.2D, null, null), _mir);
        // Prints the legal name when it is set and the company name otherwise, under the card's
        // gate.
        e.FormulaText("IF(company.legalName, company.legalName, company.name)", vx, y, ix + iw - vx, 8, _mir, Start, Ink, 400, 4.2D,
            new Flow("ellipsis", true, true, null, null, null, null), cond);
        y += 4.2D;
        Bank("Bank", "البنك", "company.bankName");
        Bank("Branch", "الفرع", "company.bankBranch");
        Bank("IBAN", "رقم الآيبان", "company.bankIban");
        Bank("Account no.", "رقم الحساب", "company.bankAccountNo");
        Bank("SWIFT", "سويفت", "company.bankSwift");
        // The free-text details print only when none of the structured bank fields is filled.
        Bank("Details", "التفاصيل", "company.bankDetails", "company.bankDetails && !company.bankName && !company.bankIban && !company.bankAccountNo && !company.bankSwift");
        return y + 1.5D;
    }

    private double TermsCard(Elements e, double x, double w, string en, string ar)
    {
        // Both the card and its caption are gated on doc.notes.
        Card(e, x, w, null, "doc.notes", true);
        double ix = x + 4.5D, iw = w - 9D, y = _top + 3.4D;
        CardCaption(e, ix, iw, y, en, ar, Blue, "doc.notes", true);
        y += 5.5D;
        e.Field("doc.notes", ix, y, iw, 8, 400, null, null, Start, _mir, Muted, null, 4.2D, null, null, true, null,
            new Flow("grow", false, true, 44D, null, null, null), null, false);
        // The height counts one 4.2 mm line of notes plus 3 mm: y = 8.9 + 7.2 = 16.1. The notes
        // field itself passes 44 mm as its grow limit.
        return y + 4.2D + 3D;
    }

    private double AcceptanceCard(Elements e, double x, double w)
    {
        Card(e, x, w);
        double ix = x + 4.5D, iw = w - 9D, y = _top + 3.4D;
        // Purchase orders ask for the supplier's acknowledgement; sales orders and quotations ask
        // for acceptance.
        var (cap, capAr) = _po ? ("Supplier acknowledgement", "إقرار المورد") : ("Acceptance", "الموافقة");
        CardCaption(e, ix, iw, y, cap, capAr);
        y += 5.5D;
        e.Text(_po ? "We acknowledge this order and agree to supply on its terms." : "We accept this quotation and its terms.",
            ix, y, iw, 8, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("grow", false, false, null, null, null, null), _mir);
        y += 5.5D;
        // Each label gets a rule from 28 mm in to the card's inner edge, 4.6 below the label's
        // top. Rows step 7.6, so y goes 14.4, 22.0, 29.6 and ends at 37.2.
        foreach (var (en, ar) in new[] { ("Name", "الاسم"), ("Signature", "التوقيع"), ("Date and stamp", "التاريخ والختم") })
        {
            e.Text(PaperLabel(en, ar), ix, y, iw, 8, 400, Start, null, Muted, null, 4.6D, null, null, null,
                new Flow("clip", true, false, null, null, null, null), _mir);
            e.Rule(ix + 28D, y + 4.6D, iw - 28D, Royal, 0.25D, null);
            y += 7.6D;
        }
        return y;
    }

    private double ReceiverCard(Elements e, double x, double w)
    {
        Card(e, x, w);
        double ix = x + 4.5D, iw = w - 9D, y = _top + 3.4D;
        CardCaption(e, ix, iw, y, "Receiver's acknowledgement", "إقرار المستلم");
        y += 5.5D;
        e.Text("Received the above goods in good order and condition.", ix, y, iw, 8, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("grow", false, false, null, null, null, null), _mir);
        y += 4.6D;
        // The Arabic sentence sits 4.6 below the English one, right-aligned and passing true for
        // its last argument.
        e.Text("استلمت البضاعة المذكورة أعلاه بحالة جيدة وسليمة.", ix, y, iw, 8, 400, "right", null, Muted, null, 4.2D, null, null, null,
            new Flow("grow", false, false, null, null, null, null), true);
        y += 6D;
        // These rules start 32 mm in. Four rows of 7.6 take y from 19.5 to 49.9.
        foreach (var (en, ar) in new[] { ("Receiver name", "اسم المستلم"), ("ID / Emirates ID", "رقم الهوية"), ("Date and time", "التاريخ والوقت"), ("Signature", "التوقيع") })
        {
            e.Text(PaperLabel(en, ar), ix, y, iw, 8, 400, Start, null, Muted, null, 4.6D, null, null, null,
                new Flow("clip", true, false, null, null, null, null), _mir);
            e.Rule(ix + 32D, y + 4.6D, iw - 32D, Royal, 0.25D, null);
            y += 7.6D;
        }
        return y;
    }

    /// <summary>The QR code, the signatory block and the computer-generated note, printed at the page bottom.</summary>
    private string SignatoryBand()
    {
        var e = New();
        // The signatory block covers x 135..196.5, which is 61.5 mm. The note starts at 39.5 when
        // a 22 mm QR code sits at 13.5..35.5, and at X0 otherwise.
        double sx = 135D, sw = 196.5D - sx, top = 2D;
        double tx = _qr ? 39.5D : X0;
        if (_qr)
            e.Barcode("QR", "doc.docNo", X0, top, 22, 22);
        e.FormulaText("CONCAT('For ', company.name)", sx, top + 0.8, sw, 8, _mir, End, Muted, 400, 4.2D,
            new Flow("clip", true, false, null, null, null, null), null);
        // The signature and the stamp sit side by side at the end of the block, above the rule at
        // 16.5.
        e.Image("company.signature", sx + sw - 44D, top + 5D, 26, 11, true, false);
        e.Image("company.stamp", sx + sw - 17D, top + 5D, 17, 11.4, true, false);
        e.Rule(sx, top + 16.5, sw, Pill, 0.3D, null);
        e.Text(PaperLabel("Authorised signatory", "المفوّض بالتوقيع"), sx, top + 17.4, sw, 8, 400, End, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        // The note's wording: a tax credit note for SR, a tax invoice for other documents with tax
        // particulars, and a plain document otherwise.
        string noteEn = _tax ? _sr ? "This is a computer-generated tax credit note." : "This is a computer-generated tax invoice." : "This is a computer-generated document.";
        string noteAr = _tax ? _sr ? "هذا إشعار دائن ضريبي صادر عن الحاسوب." : "هذه فاتورة ضريبية صادرة عن الحاسوب." : "هذا مستند صادر عن الحاسوب.";
        // The note is 100 mm wide less any QR shift: 74 mm with the code and 100 without.
        e.Text(noteEn, tx, top + 0.9, 100D - (tx - X0), 8, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        e.Text(noteAr, tx, top + 5.1, 100D - (tx - X0), SzL, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), true);
        // A 25 mm footer band, flagged to print at the bottom.
        return Band("footer", 25D, e, "\"printAtBottom\": true, ");
    }

    /// <summary>The voucher's amount band, in the navy money palette.</summary>
    private string HeroBand()
    {
        var e = New();
        // Payment vouchers read "paid" and receipt vouchers "received"; the captions in both
        // languages follow this flag.
        bool pv = _p.DocType == "PV";
        e.Box(X0, 0, W, 26, Navy, Navy, 0.05D, null, false, 3.5D, false, null);
        e.Text(pv ? "Amount paid" : "Amount received", 20.5, 4.4, 80, 8, 400, Start, null, SubOnNavy, null, 4.4D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        // The amount is start-aligned and shrinks to fit 107 mm instead of wrapping. The Arabic
        // caption at 127.5 mm stays clear of it.
        e.Field("totals.grandTotal", 20.5, 10, 107, 26, 700, null, "money", Start, false, White, null, 12D, null, null, false, null,
            new Flow("shrink", true, false, null, null, null, null), null, true);
        e.Text(pv ? "المبلغ المدفوع" : "المبلغ المستلم", 127.5, 8.4, 62, 16, 700, End, null, Cyan, null, 9D, null, null, null,
            new Flow("shrink", true, false, null, null, null, null), true);
        return Band("summary", 26D, e, "\"marginTop\": 1, ");
    }

    /// <summary>
    /// The voucher's rows: the party, the sum in words, and the rows the operator filled.
    /// Rows with an empty gate are skipped.
    /// </summary>
    private string VoucherRowsBand()
    {
        var e = New();
        bool pv = _p.DocType == "PV";
        double y = 3D;

        // VRow draws a 9.5 mm row with its rule underneath, gated like Row. both prints the two
        // languages together through Lbl instead of picking one.
        void VRow(string en, string ar, string bind, bool always = false, bool grow = true, string when = null, bool bold = false, string fmt = null, bool both = false)
        {
            string gate = always ? null : when ?? bind;
            e.Text(both ? Lbl(en, ar) : PaperLabel(en, ar), X0, y, 52, SzV, 400, Start, null, Muted, null, 9.5D, null, null, gate,
                new Flow("clip", true, !always, null, 9.5D, "middle", null), _mir);
            e.Field(bind, 69.5, y, 127, 9, bold ? 700 : 400, null, fmt, Start, _mir, Ink, null, 9.5D, null, null, !always, gate,
                new Flow(grow ? "grow" : "ellipsis", !grow, !always, 20D, null, "middle", null), null, false);
            e.Rule(X0, y + 9.5, W, RuleLine, 0.2D, null);
            y += 9.5D;
        }

        // The party block is fixed at 15.5 mm: the name, then a TRN line gated on party.trn, then
        // its rule at 15.3.
        e.Text(PaperLabel(pv ? "Paid to" : "Received from", pv ? "صرف إلى" : "استلمنا من"), X0, y + 2.4, 52, SzV, 400, Start, null, Muted, null, 5.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        e.Field("party.name", 69.5, y + 2, 127, 9.5, 700, null, null, Start, _mir, Ink, null, 5.2D, null, null, false, null,
            new Flow("grow", false, false, 11D, null, null, null), null, false);
        e.FormulaText("CONCAT('TRN ', party.trn)", 69.5, y + 7.6, 127, 8, _mir, Start, Muted, 400, 5.2D,
            new Flow("grow", false, true, 11D, null, null, null), "party.trn");
        e.Rule(X0, y + 15.3, W, RuleLine, 0.2D, null);
        y += 15.5D;
        e.Text(PaperLabel("The sum of", "مبلغ وقدره"), X0, y + 2.4, 52, SzV, 400, Start, null, Muted, null, 5.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        e.Field("totals.amountInWordsEn", 69.5, y + 2, 127, 9, 400, null, null, Start, _mir, Ink, null, 5.2D, null, null, false, null,
            new Flow("grow", false, false, 11D, null, null, null), null, false);
        e.Field("totals.amountInWordsAr", 69.5, y + 7.6, 127, 9, 400, null, null, "right", true, Ink, null, 5.2D, null, null, true, null,
            new Flow("grow", false, true, 11D, null, null, null), null, false);
        e.Rule(X0, y + 15.3, W, RuleLine, 0.2D, null);
        y += 15.5D;
        VRow("Being", "وذلك عن", "doc.notes");
        VRow("Payment method", "طريقة الدفع", "doc.paymentSummary");
        // The discount row is bound to the net discount but gated on totals.voucherDiscount; the
        // total-settled row uses the same gate.
        VRow("Discount", "الخصم", "totals.voucherDiscountNet", when: "totals.voucherDiscount", fmt: "money");
        VRow("VAT adjusted", "ضريبة الخصم المعدلة", "totals.voucherDiscountVat", fmt: "money", both: true);
        VRow("Total settled against invoices", "إجمالي المسدد من الفواتير", "totals.voucherSettled", when: "totals.voucherDiscount", bold: true, fmt: "money");
        VRow("Against", "مقابل", "doc.sourceRefs");
        VRow("Manual ref. no", "الرقم اليدوي", "doc.manualRef");
        // If every row is counted, y = 3 + 15.5 + 15.5 + 7 × 9.5 = 100.5, so the band asks for
        // 101.5.
        return Band("summary", y + 1D, e, "\"marginTop\": 2, ");
    }

    private string VoucherSignBand()
    {
        var e = New();
        // Two 70 mm columns: the receiver on the start side and the company from rx = 126.5 to
        // 196.5.
        double w = 70D, rx = 196.5D - w;
        string recEn = _p.DocType == "PV" ? "Received by (payee)" : "Received by";
        string recAr = _p.DocType == "PV" ? "المستلم (المستفيد)" : "المستلم";
        e.Text(PaperLabel(recEn, recAr), X0, 4, w, 8, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        e.Rule(X0, 17.5, w, Pill, 0.3D, null);
        e.Text(PaperLabel("Name and signature", "الاسم والتوقيع"), X0, 18.4, w, 8, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        e.FormulaText("CONCAT('For ', company.name)", rx, 4, w, 8, _mir, End, Muted, 400, 4.2D,
            new Flow("clip", true, false, null, null, null, null), null);
        // The signature and the stamp fit between the company line at 4 and the rule at 17.5.
        e.Image("company.signature", rx + w - 46D, 8.4, 26, 9, true, false);
        e.Image("company.stamp", rx + w - 17D, 8.4, 17, 9, true, false);
        e.Rule(rx, 17.5, w, Pill, 0.3D, null);
        e.Text(PaperLabel("Company stamp", "ختم الشركة"), rx, 18.4, w, 8, 400, End, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        return Band("footer", 24D, e, "\"marginTop\": 6, ");
    }

    private string VoucherNoteBand()
    {
        var e = New();
        e.Text("This voucher confirms the payment only. VAT details are on the tax invoice it settles.", X0, 0.5, W, 8, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        e.Text("يؤكد هذا السند الدفع فقط. تفاصيل ضريبة القيمة المضافة في الفاتورة الضريبية التي يسددها.", X0, 4.4, W, SzL, 400, Start, null, Muted, null, 4.2D, null, null, null,
            new Flow("clip", true, false, null, null, null, null), true);
        return Band("footer", 10D, e, "\"printAtBottom\": true, ");
    }

    /// <summary>The footer on every page: company contacts, the printed-by line and the page count.</summary>
    private string FooterStrip()
    {
        var e = New();
        e.Rule(X0, 0.5, W, RuleLine, 0.25D, null);
        // Four fields span the width: the name at 13.5..65.5, the phone at 69.5..99.5, the email
        // at 101.5..145.5 and the website at 147.5..196.5.
        e.Field("company.name", X0, 2, 52, 6.5, 400, null, null, Start, _mir, Faint, null, 3.4D, null, null, true, null,
            new Flow("ellipsis", true, false, null, null, null, null), null, false);
        e.Field("company.phone", 69.5, 2, 30, 6.5, 400, null, null, Start, _mir, Faint, null, 3.4D, null, null, true, null,
            new Flow("ellipsis", true, false, null, null, null, null), null, false);
        e.Field("company.email", 101.5, 2, 44, 6.5, 400, null, null, Start, _mir, Faint, null, 3.4D, null, null, true, null,
            new Flow("ellipsis", true, false, null, null, null, null), null, false);
        e.Field("company.website", 147.5, 2, 49, 6.5, 400, null, null, End, _mir, Faint, null, 3.4D, null, null, true, null,
            new Flow("ellipsis", true, false, null, null, null, null), null, false);
        // The printed-by field passes "Printed by" as an extra text argument to Field.
        e.Field("doc.printedBy", X0, 5.6, 70, 6, 400, "Printed by", null, Start, _mir, Faint, null, 3.2D, null, null, true, null,
            new Flow("clip", true, false, null, null, null, null), null, false);
        // The page count formula passes false for its mirror argument.
        e.FormulaText("PAGEOF()", 166.5, 5.6, 30, 6, false, End, Faint, 400, 3.2D,
            new Flow("clip", true, false, null, null, null, null), null);
        // This band is flagged both to repeat on every page and to print at the bottom.
        return Band("footer", 9.5D, e, "\"repeatOnEveryPage\": true, \"printAtBottom\": true, ");
    }

    /// <summary>
    /// Wraps one element set as a band object. With a height, the value is the larger of the one
    /// asked for and the lowest element plus 1.5, rounded to two decimals: asked 13.5 with Bottom
    /// 14 gives 15.5. Without a height, the key is left out. flags are inserted as given and must
    /// end in ", ".
    /// </summary>
    private string Band(string kind, double? height, Elements e, string flags = "")
    {
        string h = height.HasValue
            ? "\"height\": " + TemplateFactory.N(Math.Max(height.Value, Math.Round(e.Bottom + 1.5, 2))) + ", "
            : "";
        // In the interpolated string, doubled braces give literal JSON braces, and the element
        // set's own text fills the elements array.
        return $"    {{ \"kind\": \"{kind}\", {flags}{h}\"elements\": [\n{e}\n    ] }}";
    }
}
