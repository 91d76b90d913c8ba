/*
 * Builds a print layout as a hand-written JSON string from a document profile and a paper format,
 * in one of three styles (Standard, Modern, Classic) on A4 or A5. Build makes a fresh instance
 * whose constructor turns the document type and family into read-only flags, then Layout writes
 * page size, margins and watermark and appends the bands in page order. The header bands are drawn
 * by filling an Elements object through the block helpers and wrapping it with Band. Row and
 * Caption place labels on the Start edge, which flips to the right when the format is mirrored for
 * Arabic.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Talroria.Edge.Printing.ThermalLayout;

namespace Talroria.Edge.Printing;

/// <summary>
/// The standard print layouts — one family behind three paper styles (Standard, Modern,
/// Classic), built as key/value rows, panels and rules around the company block.
/// </summary>
internal sealed partial class StandardLayout
{
    /// <summary>
    /// Colour strings written straight into element colours and the watermark JSON, so changing one
    /// recolours every place that uses it.
    /// </summary>
    internal const string Ink = "#222222";
    internal const string Muted = "#666666";
    internal const string Brand = "#111111";
    internal const string Accent = "#888888";
    internal const string Soft = "#f2f2f2";
    internal const string Pale = "#f8f8f8";
    internal const string Mid = "#e6e6e6";
    internal const string Line = "#d4d4d4";
    internal const string White = "#ffffff";

    // The label sits in one 91mm column and its value in the other.
    private const double X0 = 10, W = 190;
    private const double ColW = 91;              // left column 10→101
    private const double RX = 109;               // right column 109→200
    /// <summary>
    /// Line step in millimetres: Row uses it as the text pitch, and CompanyBlock advances y by it
    /// after each row.
    /// </summary>
    private const double Pitch = 4.2;
    /// <summary>
    /// Point sizes for values, labels and the centred caveat text; Row turns the value/label
    /// difference into millimetres with Cap.
    /// </summary>
    private const double SzV = 8.5, SzL = 6.5, SzS = 8, SzT = 7.5;
    private readonly DocProfile _p;
    private readonly PaperFormat _f;
    private readonly bool _mir, _tax, _qr, _money, _vat, _voucher, _journal,
        _stock, _stockLines, _dn, _sq, _orderLike, _stmt, _paidDoc, _daily, _creditLike;
    private readonly PrintStyle _style;
    private readonly bool _a5;
    private readonly QuoteFormatDef? _q;

    // Points to millimetres; Cz dilates offsets by 1.2 on the A5 sheet.
    private static double Cap(double pt) => pt * 25.4 / 72;
    /// <summary>
    /// On A5 this scales rails such as the TRN value, which sits at 32mm on A4 and 36.4mm on A5.
    /// </summary>
    private double Cz => _a5 ? 1.2 : 1;

    private bool Std => _style == PrintStyle.Standard;
    private bool Mod => _style == PrintStyle.Modern;
    private bool Cls => _style == PrintStyle.Classic;
    /// <summary>
    /// Classic pages set a serif family on every element set; the other styles leave the family
    /// unset.
    /// </summary>
    private Elements New() => new(_f) { Family = Cls ? "serif" : null };

    /// <summary>
    /// Standard panels start at the page edge with full 91mm columns; the other styles start 3mm in
    /// with 88mm columns.
    /// </summary>
    private double Lx => Std ? X0 : 13;
    private double Lw => Std ? ColW : 88;
    private double Rx => RX;
    private double Rw => Std ? ColW : 88;

    private StandardLayout(DocProfile p, PaperFormat f)
    {
        _p = p; _f = f; _mir = f.Mirror;
        _style = f.Style;
        _a5 = f.Size == PaperSize.A5;
        _tax = p.CarriesTaxParticulars;
        // Document types are compared as literal codes, so a code not listed leaves these flags
        // false.
        _qr = p.DocType is "SI" or "POS" or "SR";
        _creditLike = p.DocType is "SR" or "PR" or "CN" or "DBN";
        _dn = p.DocType == "DN";
        _sq = p.DocType == "SQ";
        _orderLike = p.DocType is "SO" or "PO";
        _stmt = p.Family == DocFamily.Statement;
        _daily = p.Family == DocFamily.Report;
        _paidDoc = p.DocType is "SI" or "POS" or "SR" or "PI" or "PR" or "PFI";
        _money = p.HasMoney; _vat = p.HasVat; _voucher = p.Family == DocFamily.Voucher; _journal = p.Family == DocFamily.Journal;
        // Stock documents are those with lines but no money.
        _stock = !p.HasMoney && p.HasLines; _stockLines = p.StockLines;
    }

    /// <summary>
    /// Each call builds a new instance, so no state carries over between documents.
    /// </summary>
    public static string Build(DocProfile p, PaperFormat f) => new StandardLayout(p, f).Layout();

    /// <summary>English / Arabic, Arabic leading the pair on a mirrored page.</summary>
    private string Lbl(string en, string ar) => string.IsNullOrEmpty(ar) ? en
        : (_mir ? ar + " / " + en : en + " / " + ar);

    /// <summary>The label's paper edge — right on a mirrored Arabic page, left otherwise.</summary>
    private string Start => _mir ? "right" : "left";
    /// <summary>
    /// The edge opposite Start, used to push the title and document number to the far side of the
    /// continuation mark.
    /// </summary>
    private string End => _mir ? "left" : "right";

    private string Layout()
    {
        if (_q is { } def) return QuoteLayout();
        var s = new StringBuilder();
        s.Append("{\n  \"pageSize\": ").Append(_f.PageSizeJson).Append(',');
        // Left and right margins are zero because every element carries its own x, starting at X0.
        int mm = _a5 ? 7 : 10;                                 // narrower margins on the small page
        s.Append($"\n  \"margins\": {{ \"top\": {mm}, \"right\": 0, \"bottom\": {mm}, \"left\": 0 }},");
        s.Append($"\n  \"watermark\": {{ \"binding\": \"doc.watermark\", \"size\": {(_a5 ? 64 : 96)}, \"angle\": 40, \"opacity\": 14, \"color\": \"{Accent}\" }},");
        s.Append("\n  \"bands\": [\n");
        // Sections appended here without a separator must end with their own ",\n", and PageStrip
        // comes last with none, so the bands array stays valid JSON.
        s.Append(ContinuationBand()).Append(",\n");
        s.Append(HeaderBand()).Append(",\n");
        // Daily reports replace the statement strip, table, totals and footer with their own
        // bands.
        if (_daily) s.Append(DailyBands());
        else
        {
            if (_stmt) s.Append(StatementStrip()).Append(",\n");
            s.Append(TableBands());
            s.Append(TotalsBands());
            s.Append(FooterBand()).Append(",\n");
        }
        s.Append(PageStrip());
        s.Append("\n  ]\n}");
        return s.ToString();
    }

    /// <summary>One label/value pair on a value rail — the label has its own column, the
    /// value starts at the rail.</summary>
    private void Row(Elements e, double x, double w, double valueX, double y,
        string en, string ar, string binding, string? format = null,
        bool bold = false, bool grow = false, bool always = false, string? when = null,
        double? size = null, double? maxH = null, string? align = null)
    {
        // The row's visibility is bound to `when`, or else to its own field; `always` removes the
        // binding so the row prints even when the field is empty.
        string? viz = always ? null : (when ?? binding);           // skip the row when its field is empty
        double t = size ?? SzV;
        // The label drops by .8·(Cap(t) − Cap(SzL)) to line up with the larger value.
        double lift = .8 * (Cap(t) - Cap(SzL));
        // With the default 8.5pt value, Cap gives about 3.00mm against 2.29mm for the 6.5pt label,
        // so the label drops about 0.56mm. Its pitch shrinks by the same amount, so it still ends
        // at y + Pitch.
        e.Text(Lbl(en, ar), x, y + lift, w, SzL, align: Start, color: Muted, bind: viz, pitch: Pitch - lift,
            flow: new Flow("clip", true, !always, null, Pitch), mirror: _mir);
        // The value runs from the rail to the column's end: x 10, w 94 and rail 32 give 72mm.
        // Money values default to right alignment. `grow` lets a value wrap and grow instead of
        // being cut with an ellipsis on one line.
        e.Field(binding, valueX, y, x + w - valueX, t, bold ? 700 : 400, format: format,
            align: align ?? (format == "money" ? "right" : Start), mirror: _mir, color: Ink, pitch: Pitch,
            hideEmpty: !always, bind: viz, flow: new Flow(grow ? "grow" : "ellipsis", !grow, !always, maxH));
    }

    /// <summary>A group caption in upper case, in the brand colour unless one is given.</summary>
    private void Caption(Elements e, double x, double w, double y, string en, string ar, string? when = null, string? color = null)
        => e.Text(Lbl(en.ToUpperInvariant(), ar), x, y + LblDy, w, SzL, 700, align: Start,
            color: color ?? Brand, mirror: _mir, pitch: Pitch - LblDy, bind: when,
            flow: new Flow("clip", true, when != null, null, Pitch));

    // ------------------------------------------------------------------ continuation

    /// <summary>The continuation mark that repeats on every page, margin to margin.</summary>
    private string ContinuationBand()
    {
        // This band repeats on every page, with a different first page. It holds only the company
        // name, the title and the number.
        var e = New();
        e.Field("company.name", X0, .5, 100, 9, 700, align: Start, mirror: _mir, color: Ink, pitch: 5, hideEmpty: true, flow: new Flow("ellipsis", true, false));
        // Advance tax invoices bind their title from the data; other documents print the profile's
        // fixed English title.
        if (_p.AdvanceTaxInvoice) e.Field("doc.title", RX, .5, 56, 8, 700, align: End, mirror: _mir, color: Muted, pitch: 5, flow: new Flow("ellipsis", true, false));
        else e.Text(_p.TitleEn, RX, .5, 56, 8, 700, End, color: Muted, mirror: _mir, pitch: 5, flow: new Flow("ellipsis", true, false));
        // The title spans 109→165 and the number 167→200, leaving a 2mm gap between them.
        e.Field("doc.docNo", 167, .5, 33, 8, 700, align: End, mirror: _mir, color: Ink, pitch: 5, flow: new Flow("ellipsis", true, false));
        // The rule at 6.2mm sits inside the 9.5mm band.
        e.Rule(X0, 6.2, W, Line, .2);
        return Band("header", 9.5, e, "\"repeatOnEveryPage\": true, \"differentFirstPage\": true, ");
    }

    // ------------------------------------------------------------------ header

    private string HeaderBand()
    {
        // Only the Standard style on A4 for non-report documents uses this single fixed band;
        // every other case goes to the styled multi-band header.
        if (!Std || _a5 || _daily) return StyledHeaderBands();
        var e = New();
        e.Box(X0, 0, W, 1.4, Brand, Brand, .05);                                       // the top brand rule, full width

        CompanyBlock(e);
        TitleBlock(e);
        DateRows(e, RX, ColW);

        // This rule at 71mm closes the company and title block; both panels start at 73mm, just
        // below it.
        e.Rule(X0, 71, W, Line, .2, 2);

        double partyH = PartyBlock(e, X0, ColW, 73);                                  // left column under the rule
        double bankH = RefsBlock(e, RX, ColW, 73);                                    // right column

        // The band is as tall as the taller of the two columns plus 2mm.
        double captionH = System.Math.Max(partyH, bankH) + 2;
        if (_p.Caveat != null)
        {
            e.Text(_p.CaveatAr == null ? _p.Caveat : Lbl(_p.Caveat, _p.CaveatAr), X0, captionH + 1, 190, SzT, 700, "center", color: Muted, mirror: _mir, pitch: 4.6, flow: new Flow("grow", false, false, null, null, null, 2.5));
            // A caveat adds a fixed 9mm to the band before the banners are placed below it.
            captionH += 9;
        }
        // Banners places its rows from the given height and returns the new bottom, which becomes
        // the band height.
        captionH = Banners(e, captionH);
        return Band("header", captionH, e, "");
    }

    /// <summary>The styled bar: a 1.4 brand rule on the Standard, the Modern's small
    /// bar, the Classic's framing rules — then the company block, title and dates, and
    /// the party/document panels with their banners.</summary>
    private string StyledHeaderBands()
    {
        var parts = new List<string>();
        var back = New();
        if (Std) back.Box(X0, 0, W, 1.4, Brand, Brand, .05);                                       // 10→200
        if (Mod) back.Box(5, 0, 1.2, .5, Brand, Brand, .05, stretch: true);
        if (Cls) back.Box(106, 0, 94, .5, null, Ink, .3, stretch: true);                          // 106→200
        CompanyBlock(back);
        TitleBlock(back);
        DateRows(back, RX, Cls ? 88 : ColW);
        parts.Add(Band("header", 0, back, ""));

        if (Std)
        {
            var back2 = New(); back2.Rule(X0, .5, W, Line, .2);
            parts.Add(Band("header", 2, back2, "\"marginTop\": 1, "));
        }
        if (Cls)
        {
            var rules = New();
            rules.Rule(X0, .5, W, Ink, .7); rules.Rule(X0, 2, W, Ink, .2);
            parts.Add(Band("header", 3, rules, "\"marginTop\": 1.5, "));
        }

        var fg = New();
        bool hasParty = _p.PartyLabel != null;
        // Statements and reports have no document-reference panel.
        bool hasDoc = !_stmt && !_daily;
        bool both = hasParty && hasDoc;
        double h1 = 0, h2 = 0;
        if (Std)
        {
            if (hasParty) h1 = PartyBlock(fg, X0, ColW, 1);
            // Without a party panel, the reference panel takes the full 190mm width from the page
            // edge.
            if (hasDoc) h2 = RefsBlock(fg, hasParty ? RX : X0, hasParty ? ColW : W, 1);
        }
        else if (Mod)
        {
            fg.Box(X0, 0, W, .5, Pale, Line, .15, padding: 2.5, stretch: true);
            // The 0.15mm divider starting at 104.925 is centred on 105, halfway between 10 and
            // 200.
            if (both) fg.Box(104.925, 3, .15, .5, Line, Line, .05, stretch: true, inset: 3);       // the divider between the two panels
            // Party content sits 3mm inside the panel: 13→101 beside the reference panel, or
            // 13→197 on its own.
            if (hasParty) h1 = PartyBlock(fg, 13, both ? 88 : 184, _a5 ? 1.6 : 2.5);                // panel padding 2.5 (1.6 on the small sheet)
            if (hasDoc) h2 = both ? RefsBlock(fg, RX, 88, _a5 ? 1.6 : 2.5) : RefsBlock(fg, 13, 184, _a5 ? 1.6 : 2.5);
        }
        else
        {
            if (hasParty)
            {
                // Classic panels are two 94mm boxes (10→104 and 106→200) with a 2mm gutter, each
                // topped by a 4.6mm shaded strip.
                double w1 = both ? 94 : W;
                fg.Box(X0, 0, w1, .5, null, Ink, .3, stretch: true);
                fg.Box(X0, 0, w1, 4.6, Soft, Ink, .3);
                h1 = PartyBlock(fg, 13, w1 - 6, .2);
            }
            if (hasDoc)
            {
                double x2 = both ? 106 : X0, w2 = both ? 94 : W;
                fg.Box(x2, 0, w2, .5, null, Ink, .3, stretch: true);
                fg.Box(x2, 0, w2, 4.6, Soft, Ink, .3);
                // Content is inset 3mm on both sides of each box, hence the width of w2 − 6 and
                // the start at 109 inside a box that begins at 106.
                h2 = RefsBlock(fg, both ? RX : 13, w2 - 6, .2);
            }
        }
        if (hasParty || hasDoc)
            parts.Add(Band("summary", System.Math.Max(h1, h2) + (Mod ? 2 : 2), fg, Mod ? "\"marginTop\": 2, " : "\"marginTop\": 1.5, "));

        // The banner band is emitted only when there is a caveat or the document is a quotation or
        // an order.
        if (_p.Caveat != null || _sq || _orderLike)
        {
            var c = New();
            double y = 0;
            if (_p.Caveat != null)
            {
                c.Text(_p.CaveatAr == null ? _p.Caveat : Lbl(_p.Caveat, _p.CaveatAr), X0, y + .5, 190, SzT, 700,
                    "center", color: Muted, mirror: _mir, pitch: 4.6, flow: new Flow("grow", false, false, null, null, null, 2.5));
                y += 6;
            }
            y = Banners(c, y);
            parts.Add(Band("summary", y, c, "\"marginTop\": 1, "));
        }
        // The parts are joined without a trailing comma, matching the ",\n" that Layout appends
        // after the header.
        return string.Join(",\n", parts);
    }

    private void CompanyBlock(Elements e)
    {
        // Lines stack down from 4mm, and y advances by a fixed step after each line whether or not
        // its field prints.
        double y = 4;
        // On Modern the logo box is 42×17.5mm instead of 40×16mm, which pushes everything below it
        // down by 1.5mm.
        double lw = Mod ? 42 : 40, lh = Mod ? 17.5 : 16;                               // the Modern steps one up
        e.Image("company.logo", X0, y, lw, lh, true, true);
        y += lh;
        double nameSz = Mod ? 14 : 12.5;
        e.Field("company.name", X0, y, 94, nameSz, 700, align: Start, mirror: _mir, color: Ink, pitch: 6.4, flow: new Flow("grow", false, false));
        y += 6.4;
        // The Arabic name is always mirrored, whatever the page direction.
        e.Field("company.nameAr", X0, y, 94, X0, align: Start, mirror: true, color: Ink, pitch: 5.4, hideEmpty: true, flow: new Flow("grow", false, true));  // Arabic script
        y += 5.4;
        e.Field("company.address", X0, y, 94, 8, align: Start, mirror: _mir, color: Muted, pitch: 4, hideEmpty: true, flow: new Flow("grow", false, true));
        y += 4;
        e.Field("company.addressAr", X0, y, 94, 8, align: Start, mirror: true, color: Muted, pitch: 4, hideEmpty: true, flow: new Flow("grow", false, true));
        y += 4;
        // Phone (10→54) and email (56→104) share one line with a 2mm gap, each cut with an
        // ellipsis.
        e.Field("company.phone", X0, y, 44, 8, align: Start, mirror: _mir, color: Muted, pitch: 4, hideEmpty: true, flow: new Flow("ellipsis", true, true));
        e.Field("company.email", 56, y, 48, 8, align: Start, mirror: _mir, color: Muted, pitch: 4, hideEmpty: true, flow: new Flow("ellipsis", true, true));
        y += 4;
        e.Field("company.website", X0, y, 94, 8, align: Start, mirror: _mir, color: Muted, pitch: 4, hideEmpty: true, flow: new Flow("ellipsis", true, true));
        y += 4;
        Row(e, X0, 94, X0 + 22 * Cz, y, "TRN", "الرقم الضريبي", "company.trn", bold: true, size: SzV);  // value rail dilated with the small sheet
        y += Pitch;
        Row(e, X0, 94, X0 + 22 * Cz, y, "Branch", "الفرع", "doc.branch");
        y += Pitch;
    }
}
