/*
 * Produces a single-page PDF gate pass as a byte array, either on an A4/A5 page or on an 80mm
 * roll. Render picks the path. Both paths run the same layout function twice: first through a Pen
 * in dry mode that only advances the y cursor, then on a real canvas. The first result sizes the
 * slip's page, or sets a vertical stretch factor for A4/A5. All drawing goes through Pen, which
 * turns millimetre, top-down coordinates into PDF points and applies the scale. Colours, frames
 * and fills come from SheetLook.Current, which Render sets in a using block that encloses both
 * passes.
 */
using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// The gate pass / vehicle delivery note: a one-page, bilingual print that
/// carries no prices. A4 or A5 portrait, or an 80mm slip.
///
/// Layout rules:
///  - The page layouts are drawn at their natural size first. If the content
///    falls short of the page, a SINGLE page-level stretch is applied (capped
///    at 1.45) so all sections stay aligned; proportions are never changed.
///  - No prices anywhere. Everything is vector strokes and text, and the QR
///    code is drawn as vector squares, so there is no raster image.
///
/// Coordinates are millimetres, origin top-left, y down; the scale multiplies
/// everything uniformly, so the geometry stays proportional.
/// </summary>
public static class GatePassPdf
{
    /// <summary>
    /// How many work lines a print lists. Further lines are pointed to the
    /// job card. The page layouts set the listed lines in two columns.
    /// </summary>
    public const int MaxWorkLines = 14;
    /// <summary>
    /// Checklist cap — prints list at most this many items.
    /// </summary>
    public const int MaxChecklistItems = 8;

    private const double Pt = 2.834645669291339;    // 1mm in points
    private const double Top = 10;                  // top margin, mm
    /// <summary>
    /// Content bottom, mm — the footer (hairline · bilingual note · QR) sits
    /// just above it.
    /// </summary>
    private const double ContentBottom = 284;

    /// <summary>Fit-to-page stretch cap (max 145%).</summary>
    private const double MaxStretch = 1.45;

    /// <summary>
    /// The slip template — narrow form: 80mm wide, one page, no prices.
    /// All vector draw calls, so Arabic stays correct.
    /// </summary>
    private const double SlipW = 80;
    /// <summary>Slip margins, 4mm each side.</summary>
    private const double SlipLeft = 4;
    /// <summary>
    /// Right text edge: 80 − 4. The slip's full text width of 72mm is SlipRight − SlipLeft, which
    /// is why the slip helpers below use 4 and 72 directly.
    /// </summary>
    private const double SlipRight = 76;

    /// <summary>
    /// Read through SheetLook.Current on every access rather than cached, so they follow whatever
    /// look Render put in scope. Pen.Text and Pen.Fit fall back to Ink when no colour is passed.
    /// </summary>
    private static Rgb Ink => SheetLook.Current.Ink;
    private static Rgb Mute => SheetLook.Current.Mute;
    private static Rgb Hair => SheetLook.Current.Hair;

    /// <summary>Paper sizes the gate pass document accepts.</summary>
    public static readonly IReadOnlyList<string> Papers = ["A4", "A5", "80"];

    /// <summary>
    /// Generate the gate pass print for one exit event.
    /// Always one page. '80' produces the narrow-paper slip and overrides
    /// A4/A5; A5 derives from the page size.
    /// </summary>
    public static byte[] Render(
        GatePassDto d, string paper, DateTimeOffset printedAt, string printedBy,
        string? design = null)
    {
        // Both "80" and "80MM", in any letter case, select the roll slip. Every other value goes
        // to the page path.
        bool thermal = string.Equals(paper, "80", StringComparison.OrdinalIgnoreCase)
            || string.Equals(paper, "80MM", StringComparison.OrdinalIgnoreCase);

        // The slip passes null instead of the design, so a requested design only reaches A4/A5.
        // Both layout passes run inside this block, so they read the same SheetLook.Current.
        using (SheetLook.Use(thermal ? null : design))
        {
        if (thermal) return RenderThermal(d, printedAt, printedBy);

        // Any paper value other than A5, including an unknown one, prints A4.
        bool a5 = string.Equals(paper, "A5", StringComparison.OrdinalIgnoreCase);
        double wMm = a5 ? 148 : 210;
        double hMm = a5 ? 210 : 297;
        // The page layout is written for a 210mm-wide sheet, and v shrinks it for A5: 148/210 ≈
        // 0.705, so the 297mm layout height becomes about 209mm, inside A5's 210mm. The Pen scales
        // x, y, line widths and font sizes by v alike.
        double v = wMm / 210;     // scale to the 210mm A4 geometry

        // First pass to measure the natural height — the page stretch is the
        // ONLY stretch point.
        double need = Layout(new Pen(new PdfCanvas(wMm * Pt, hMm * Pt), v, hMm, dry: true),
            d, printedAt, printedBy, 1, 0);
        // Stretch is the available height divided by the natural height, both measured from Top.
        // Examples: need 220 gives 274/210 ≈ 1.30; need 150 gives 274/140 ≈ 1.96, capped to 1.45;
        // need 300 gives less than 1, raised to 1, so the layout is never compressed. Math.Max(…,
        // 1) prevents dividing by zero or by a negative.
        double k = Math.Clamp((ContentBottom - Top) / Math.Max(need - Top, 1), 1, MaxStretch);

        // A fresh canvas for the drawn pass; the dry pass's canvas is not used again.
        var c = new PdfCanvas(wMm * Pt, hMm * Pt);
        // The strip goes only on the real canvas, and it is drawn before Layout, so the content is
        // drawn after it.
        SheetLook.DrawStrip(c);
        // In the drawn pass, k becomes Layout's v (the gap stretch), and ContentBottom lets the
        // signature band grow down to the footer.
        Layout(new Pen(c, v, hMm), d, printedAt, printedBy, k, ContentBottom);
        return c.Build();
        }
    }

    // -------------------------------------------------------------------
    // Slip template — thermal 80mm, length-adaptive
    // -------------------------------------------------------------------

    /// <summary>
    /// Paper '80': a plain narrow pass. One continuous page, 80mm wide and as
    /// tall as the content flows, never clipped.
    /// </summary>
    private static byte[] RenderThermal(GatePassDto d, DateTimeOffset printedAt, string printedBy)
    {
        // First pass to measure the natural height, then draw at that exact height.
        var dry = new Pen(new PdfCanvas(SlipW * Pt, 600 * Pt), 1, 600, dry: true);
        // With dry set, the draw calls return at once, so only the returned y matters. Wrap still
        // measures text against the canvas, so wrapped remarks and override reasons count in the
        // height.
        double need = LayoutThermal(dry, d, printedAt, printedBy);
        // Page height is the content plus 4mm, never below 60mm. Example: need 183.5 gives a
        // 187.5mm page, and a very short pass still gets 60mm.
        double pageH = Math.Max(60, need + 4);

        var c = new PdfCanvas(SlipW * Pt, pageH * Pt);
        // Drawn with pageH set to the final height, because Pen.Y flips coordinates against pageH.
        // Drawing with the 600mm measuring height would shift everything by the difference.
        LayoutThermal(new Pen(c, 1, pageH), d, printedAt, printedBy);
        return c.Build();
    }

    /// <summary>
    /// The slip flow, straight down the roll: header → gate pass number and
    /// identity → customer and vehicle → In | Out → work done (no prices) →
    /// checklist → accounts → remarks → signature lines → footer with QR.
    /// Returns the height used.
    /// </summary>
    private static double LayoutThermal(Pen p, GatePassDto d, DateTimeOffset printedAt, string printedBy)
    {
        // The slip is drawn at scale 1 in real millimetres. Every block is 72mm wide (w − 8) from
        // SlipLeft, and y is a running cursor that each helper returns advanced.
        double w = SlipW;
        double left = SlipLeft, right = SlipRight, center = SlipW / 2;
        double y = 3;

        // Header.
        p.Fit(left, y, w - 8, d.CompanyName ?? "", 11, 7.5, true, "center");
        y += 5.2;
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
        { p.Fit(left, y, w - 8, d.CompanyNameAr, 10, 7.5, false, "center", rtl: true); y += 4.8; }
        // Phone and TRN are joined with a middle dot, and a blank one is dropped. When both are
        // blank the string is empty, so the line and its 3.4mm advance are skipped.
        var meta = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(d.CompanyPhone) ? null : "Tel " + d.CompanyPhone,
            string.IsNullOrWhiteSpace(d.CompanyTrn) ? null : "TRN " + d.CompanyTrn,
        }.Where(s => s != null));
        if (meta.Length > 0) { p.Fit(left, y, w - 8, meta, 6.5, 5.5, false, "center", color: Mute); y += 3.4; }
        y += 0.8;
        p.Line(left, y, right, y, 0.5);
        y += 1.6;
        p.Fit(left, y, w - 8, "GATE PASS / VEHICLE DELIVERY NOTE", 8.5, 5.5, true, "center");
        y += 3.8;
        p.Fit(left, y, w - 8, "تصريح خروج / إشعار تسليم المركبة", 8.5, 6, true, "center", rtl: true);
        y += 4.4;
        // A 40mm pill centred in the 72mm text width: x = 4 + (72 − 40)/2 = 20, so it spans
        // 20–60mm. The English word sits in its left 14mm, and the Arabic is right-aligned within
        // 38mm, ending 1mm inside the right edge.
        p.Rect(left + (w - 8 - 40) / 2, y, 40, 4.6, 0.35);
        p.Text(left + (w - 8 - 40) / 2 + 1, y + 0.9, 14, "NO PRICES", 6.5, true);
        p.Text(left + (w - 8 - 40) / 2 + 1, y + 0.9, 38, "بدون أسعار", 7, align: "right", rtl: true);
        y += 6.6;

        // Release time in local time. Local falls back to the current time when ReleasedAt does
        // not parse, so the out time is never blank.
        var released = Local(d.ReleasedAt);

        // document number + scan line.
        y = Pair(p, y, "Gate Pass No", "رقم التصريح", d.GatePassNo, bold: true, size: 13);
        y = Pair(p, y, "Date & time out", "وقت الخروج", FormatDateTime(released));
        y = Pair(p, y, "Job No", "أمر العمل", d.JobNo);
        // The slip drops the advisor row when the name is blank, whereas the page layout prints
        // "—" in its fixed cell.
        if (!string.IsNullOrWhiteSpace(d.AdvisorName))
            y = Pair(p, y, "Advisor", "المستشار", d.AdvisorName);

        y = Rule(p, y);

        // Customer, then vehicle.
        y = Pair(p, y, "Customer", "العميل", d.CustomerName ?? "—", bold: true);
        if (!string.IsNullOrWhiteSpace(d.CustomerPhone)) y = Pair(p, y, "Mobile", "الجوال", d.CustomerPhone);
        // Pair prints the caption row even when ReleasedToName is blank. Fit skips blank values,
        // so the value line stays empty.
        y = Pair(p, y, "Driver", "السائق", d.ReleasedToName);
        if (!string.IsNullOrWhiteSpace(d.ReleasedToPhone)) y = Pair(p, y, "Driver mobile", "جوال السائق", d.ReleasedToPhone);
        y = Rule(p, y);
        var year = d.ModelYear?.ToString(CultureInfo.InvariantCulture);
        y = Pair(p, y, "Plate", "رقم اللوحة", d.PlateText ?? "—", bold: true, size: 12);
        // Join drops blank parts and trims the rest. If every part is blank it returns null and
        // the row shows "—".
        y = Pair(p, y, "Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model) ?? "—");
        var yearColour = Join(" / ", year, d.Colour);
        // On the slip, year and colour are optional: the row appears only when at least one of
        // them is present.
        if (yearColour != null) y = Pair(p, y, "Year / Colour", "السنة / اللون", yearColour);
        if (!string.IsNullOrWhiteSpace(d.Vin)) y = Pair(p, y, "VIN", "رقم الشاصي", d.Vin);
        y = Rule(p, y);

        // In | Out.
        y = InOut(p, y, "Vehicle in / out", "دخول / خروج المركبة",
            FormatDateTime(ParseLocal(d.ReceivedAt) ?? ParseDate(d.JobDate)), FormatDateTime(released));
        // Km formats readings with thousands separators and up to two decimals, or "—" when the
        // reading is absent.
        y = InOut(p, y, "Odometer", "قراءة العداد", Km(d.OdometerIn), Km(d.OdometerOut));
        y = InOut(p, y, "Fuel", "الوقود",
            GatePassLabels.FuelText(d.FuelLevelIn), GatePassLabels.FuelText(d.FuelLevelOut));

        y = Rule(p, y);

        // Work done — every word, prices off.
        y = Head(p, y, "Work done · no prices", "الأعمال المنجزة");
        // Null work is treated as an empty list. Lines are numbered in their given order, and only
        // the first MaxWorkLines are listed.
        var works = d.Work ?? [];
        if (works.Count == 0)
        {
            p.Text(left, y, w - 8, "—", 8, color: Mute);
            y += 4;
        }
        // The number is right-aligned in 5mm (4–9mm). The description starts at 10.5mm with 51.5mm
        // of width, shrinking to 6pt and then ending in "…". The quantity is right-aligned in the
        // last 13mm, ending at 76mm.
        foreach (var (work, i) in works.Take(MaxWorkLines).Select((x, i) => (x, i)))
        {
            p.Text(left, y, 5, $"{i + 1}", 7.5, align: "right", color: Mute);
            p.Fit(left + 6.5, y, w - 8 - 20.5, work.Description, 8, 6, align: "left");
            p.Text(right - 13, y, 13, work.Qty, 8, align: "right");
            y += 4.1;
        }
        // Example: 20 lines list 14 and print "+ 6 more (see the job card)".
        if (works.Count > MaxWorkLines)
        {
            p.Text(left, y, w - 8, $"+ {works.Count - MaxWorkLines} more (see the job card)", 7, color: Mute);
            y += 3.8;
        }

        y = Rule(p, y);

        // Release checklist — only the items the garage offered, in library order.
        y = Head(p, y, "Release checklist · items returned", "قائمة التسليم");
        // Capped at MaxChecklistItems. The count of dropped items is taken from the full list
        // further down.
        var cl = (d.Checklist ?? new List<string>()).Take(MaxChecklistItems).ToList();
        if (cl.Count == 0)
        {
            p.Text(left, y, w - 8, "—", 8, color: Mute);
            y += 4;
        }
        foreach (var item in cl)
        {
            // A 3mm box with a tick drawn as two strokes; every listed item is printed as checked.
            p.Rect(left, y + 0.2, 3, 3, 0.35);
            p.Line(left + 0.6, y + 1.7, left + 1.3, y + 2.5, 0.5);
            p.Line(left + 1.3, y + 2.5, left + 2.5, y + 0.6, 0.5);
            var ar = GatePassLabels.ChecklistItemAr(item);
            // With an Arabic label, the 67mm row (w − 13) gives 55% to the English from 9mm and
            // 43% to the Arabic, flush right, leaving a small gap. Without one, the English gets
            // the full 67mm.
            p.Fit(left + 5, y, ar == null ? w - 13 : (w - 13) * 0.55, item, 8, 6, align: "left");
            if (ar != null)
                p.Fit(right - (w - 13) * 0.43, y, (w - 13) * 0.43, ar, 8, 6, align: "right", rtl: true);
            y += 4.1;
        }
        int totalCl = d.Checklist?.Count ?? 0;
        // Example: 11 items list 8 and print "+ 3 more".
        if (totalCl > cl.Count)
        {
            p.Text(left, y, w - 8, $"+ {totalCl - cl.Count} more", 7, color: Mute);
            y += 3.8;
        }

        y = Rule(p, y);

        // Accounts — cleared stamp, or override block (search: override).
        y = Head(p, y, "Accounts clearance", "مخالصة الحسابات");
        // When there is no override, a framed stamp 52mm wide (w − 28) is centred on the slip.
        if (!d.IsOverride)
        {
            double bw = w - 28;
            p.Rect(center - bw / 2, y, bw, 9, 0.9);
            p.Text(center - bw / 2, y + 0.8, bw, "CLEARED", 10, true, "center");
            p.Text(center - bw / 2, y + 5, bw, "تمت المخالصة", 8, align: "center", rtl: true);
            y += 11.5;
        }
        else
        {
            // Concatenating a null OverrideByName adds nothing, and Trim then removes the space
            // left after "by".
            p.Fit(left, y, w - 8, ("Released on credit — approved by " + d.OverrideByName).Trim(),
                7.5, 5.5, true);
            y += 3.8;
            p.Text(left, y, w - 8, "تسليم بالآجل", 7.5, align: "right", rtl: true);
            y += 4;
            var reason = GatePassLabels.OverrideReason(d.OverrideReasonCode);
            // For a known code other than "OTHER", the text is the code's English label, followed
            // by " — " and the free text when that is present. For "OTHER" or an unknown code,
            // only the free text is printed, or nothing.
            var reasonText = d.OverrideReasonCode != "OTHER" && reason != null
                ? (string.IsNullOrWhiteSpace(d.OverrideReason) ? reason.Value.En : reason.Value.En + " — " + d.OverrideReason)
                : (d.OverrideReason ?? "");
            // At most three wrapped lines; anything beyond them is not printed.
            foreach (var ln in p.Wrap(reasonText, w - 8, 7.5).Take(3))
            { p.Text(left, y, w - 8, ln, 7.5); y += 3.6; }
            // The Arabic label line is printed only for the same known, non-OTHER codes that used
            // the English label.
            if (reason != null && d.OverrideReasonCode != "OTHER")
            { p.Text(left, y, w - 8, reason.Value.Ar, 7, align: "right", rtl: true, color: Mute); y += 3.8; }
            y += 1;
        }

        y = Rule(p, y);

        // Remarks.
        if (!string.IsNullOrWhiteSpace(d.Note))
        {
            // The whole remarks block, including its header and closing rule, is left out when the
            // note is blank. At most four wrapped lines are shown.
            y = Head(p, y, "Remarks", "ملاحظات");
            foreach (var ln in p.Wrap(d.Note, w - 8, 8).Take(4))
            { p.Text(left, y, w - 8, ln, 8); y += 3.9; }
            y = Rule(p, y);
        }

        // Signature lines.
        y = Sign(p, y, "Released by · Advisor", "سلّمها", d.ReleasedByName);
        y = Sign(p, y, "Gate Security", "أمن البوابة", "");
        y = Sign(p, y, "Received by · Customer / Driver", "استلمها", d.ReleasedToName,
            statement: "I received the vehicle in good condition.",
            statementAr: "استلمت المركبة بحالة جيدة.");

        // Footer banner.
        p.Line(left, y, right, y, 0.8);
        y += 1.4;
        p.Text(left, y, w - 8, "This gate pass carries no prices.", 7, true, align: "center");
        y += 3.4;
        p.Text(left, y, w - 8, "هذا التصريح لا يتضمن أي أسعار.", 7.5, true, align: "center", rtl: true);
        y += 4;
        // The stamp uses the local print time, and the printer's name is appended only when given.
        var stamp = "Talroria Garage Pro · " + FormatDateTime(printedAt.ToLocalTime())
            + (string.IsNullOrWhiteSpace(printedBy) ? "" : " · " + printedBy);
        p.Fit(left, y, w - 8, stamp, 6, 5, align: "center", color: Mute);
        y += 4;
        // A 22mm QR code of the gate pass number, centred: x = 4 + (72 − 22)/2 = 29. The number is
        // repeated as text 0.6mm below the code.
        p.Qr(left + ((w - 8) - 22) / 2, y, 22, d.GatePassNo);
        p.Text(left, y + 22.6, w - 8, d.GatePassNo, 6.5, align: "center", color: Mute);

        // The returned height covers the 22mm code, its caption and a margin. RenderThermal adds
        // another 4mm to get the page height.
        return y + 27;   // bottom margin
    }

    private static double Rule(Pen p, double y)
    {
        // Hairline across the slip width, 0.6mm below the cursor. The cursor moves 2.2mm, leaving
        // a gap after the line.
        p.Line(4, y + 0.6, SlipRight, y + 0.6, 0.25, Hair);
        return y + 2.2;   // small gap after the rule
    }

    /// <summary>Section header band — the look's light fill, bilingual bold letters.</summary>
    private static double Head(Pen p, double y, string en, string ar)
    {
        // The band is 4.4mm tall and the cursor moves 5.6mm, leaving 1.2mm before the content.
        // English is upper-cased into the left 60% (43.2mm); Arabic is right-aligned across the
        // band, less 1.2mm padding on each side.
        p.Shade(4, y, 72, 4.4);
        p.Fit(4 + 1.2, y + 0.8, 72 * 0.6, en.ToUpperInvariant(), 6.5, 5, true);
        p.Fit(4 + 1.2, y + 0.7, 72 - 2.4, ar, 7.5, 6, true, "right", rtl: true);
        return y + 5.6;
    }

    /// <summary>
    /// The captions, English left and Arabic right, share one line, and the value sits 2.5mm below.
    /// Values over 10pt (the gate pass number at 13 and the plate at 12) then advance 6mm; others
    /// advance 4.4mm.
    /// </summary>
    private static double Pair(Pen p, double y, string en, string ar, string value, bool bold = false, double size = 8.5)
    {
        p.Text(4, y, 72 * 0.6, en.ToUpperInvariant(), 5.6, true, color: Mute);
        p.Text(4, y, 72, ar, 6.2, align: "right", rtl: true, color: Mute);
        y += 2.5;
        p.Fit(4, y, 72, value, size, 6, bold);
        return y + (size > 10 ? 6 : 4.4);
    }

    /// <summary>
    /// An In|Out pair on ONE visual line with In at the left and Out at the right,
    /// under a bilingual label.
    /// </summary>
    private static double InOut(Pen p, double y, string en, string ar, string inValue, string outValue)
    {
        p.Text(4, y, 72 * 0.6, en.ToUpperInvariant(), 5.6, true, color: Mute);
        p.Text(4, y, 72, ar, 6.2, align: "right", rtl: true, color: Mute);
        y += 2.5;
        // The In label is at 4mm with its value in 11–39mm; the Out label is at 40mm with its
        // value in 48–76mm, so both halves fit the 72mm width. Values are raised 0.4mm to share
        // the labels' line.
        p.Text(4, y, 8, "In", 5.5, true, color: Mute);
        p.Fit(11, y - 0.4, 28, inValue, 7.5, 5.5, true);
        p.Text(40, y, 9, "Out", 5.5, true, color: Mute);
        p.Fit(48, y - 0.4, 28, outValue, 7.5, 5.5, true);
        return y + 4.2;
    }

    private static double Sign(Pen p, double y, string en, string ar, string name,
        string? statement = null, string? statementAr = null)
    {
        // The header band comes first. The name line always takes 4mm, even when no name is
        // printed, so every block keeps the same spacing.
        y = Head(p, y, en, ar);
        if (!string.IsNullOrWhiteSpace(name))
            p.Fit(4, y, 72, name, 8.5, 6, true);
        y += 4;
        if (statement != null)
        {
            p.Fit(4, y, 72, statement, 6.2, 5, color: Mute);
            y += 2.8;
            p.Fit(4, y, 72, statementAr ?? "", 6.2, 5, align: "right", rtl: true, color: Mute);
            y += 2.8;
        }
        // 6.5mm of blank space to sign in, then the line with its caption directly under it.
        y += 6.5;
        p.Line(4, y, SlipRight, y, 0.3, Hair);
        p.Text(4, y + 0.4, 72 * 0.5, "Signature · Date / time", 5.6, color: Mute);
        p.Text(4, y + 0.4, 72, "التوقيع · التاريخ", 6.2, align: "right", rtl: true, color: Mute);
        return y + 4.6;
    }

    /// <summary>
    /// The letterhead for the banner-style page layouts. Returns the height it used.
    /// </summary>
    private static double LetterheadAlt(Pen p, GatePassDto d, double left, double right, double y)
    {
        // Layout calls this only for the Banner and Site looks. Banner takes the band branch, and
        // Site falls through to the centred letterhead.
        var look = SheetLook.Current;
        double w = right - left;
        var addr = d.CompanyAddress;
        var meta = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(d.CompanyPhone) ? null : "Tel " + d.CompanyPhone,
            string.IsNullOrWhiteSpace(d.CompanyTrn) ? null : "TRN " + d.CompanyTrn,
        }.Where(s => s != null));

        // Banner: accent band with the document name, company block below.
        if (look.Layout == PrintLayout.Banner)
        {
            // Accent band 7.4mm tall across the frame, with the titles in white: English in the
            // left 62%, Arabic right-aligned.
            p.Band(left, y, w, 7.4, look.Accent);
            p.Text(left + 2, y + 1.5, w * 0.62, "GATE PASS / VEHICLE DELIVERY NOTE", 11.5, true,
                color: new Rgb(1, 1, 1));
            p.Text(left, y + 1.4, w - 2, "تصريح خروج / إشعار تسليم المركبة", 11, true,
                align: "right", rtl: true, color: new Rgb(1, 1, 1));

            // The company block starts Top (10mm) below the band's top edge, which is 2.6mm under
            // the band.
            double ytop = y + Top;
            p.Fit(left, ytop, 96, d.CompanyName ?? "", 13, 8.5, true);
            if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
                p.Fit(left, ytop + 6, 96, d.CompanyNameAr, 11, 8, rtl: true);
            if (!string.IsNullOrWhiteSpace(addr))
                p.Fit(left, ytop + 12.5, 96, addr, 7, 5.5, color: Mute);
            if (meta.Length > 0)
                p.Fit(left, ytop + 16.5, 96, meta, 7, 5.5, color: Mute);

            p.Rect(right - 40, ytop, 40, 5.6, 0.45);
            p.Text(right - 40 + 1.5, ytop + 1.4, 17, "NO PRICES", 7, true);
            p.Text(right - 40 + 18, ytop + 1.4, 20.5, "بدون أسعار", 7.5, align: "right", rtl: true);
            // Returns a fixed height whether or not the address and meta lines were printed, so
            // Layout's accent rule always lands in the same place for this look.
            return Top + 22;
        }

        // Name and Arabic name are centred inside a 10mm inset on each side (width w − 20). The
        // address and meta lines are centred with a 6mm inset.
        p.Fit(left + Top, y, w - 20, d.CompanyName ?? "", 13, 8.5, true, "center");
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
            p.Fit(left + Top, y + 6, w - 20, d.CompanyNameAr, 11, 8, align: "center", rtl: true);
        if (!string.IsNullOrWhiteSpace(addr))
            p.Fit(left + 6, y + 10.8, w - 12, addr, 7, 5.5, false, "center", color: Mute);
        if (meta.Length > 0)
            p.Fit(left + 6, y + 14, w - 12, meta, 7, 5.5, false, "center", color: Mute);
        // The pill is centred horizontally at y + 30, below the titles, which start after the
        // hairline at y + 17.4.
        double pillX = left + (w - 40) / 2;
        p.Rect(pillX, y + 30, 40, 5.6, 0.45);
        p.Text(pillX + 1.5, y + 31.4, 17, "NO PRICES", 7, true);
        p.Text(pillX + 18, y + 31.4, 20.5, "بدون أسعار", 7.5, align: "right", rtl: true);

        p.Line(left, y + 17.4, right, y + 17.4, 0.3, Hair);
        p.Text(left, y + 19, w, "GATE PASS / VEHICLE DELIVERY NOTE", 11.5, true,
            "center", color: look.Accent);
        p.Text(left, y + 24.6, w, "تصريح خروج / إشعار تسليم المركبة", 11, true,
            "center", rtl: true, color: look.Accent);
        // Fixed 37mm height, which covers the pill's bottom edge at y + 35.6.
        return 37;
    }

    /// <summary>
    /// The whole pass at the given vertical scale. Two calls happen: a dry
    /// pass (no canvas writes) that returns the natural height so the page
    /// scale can be computed first, then the drawn pass. No prices anywhere.
    /// </summary>
    private static double Layout(Pen p, GatePassDto d, DateTimeOffset printedAt, string printedBy, double v, double bottom)
    {
        // All page geometry is in a 210mm-wide frame, with blocks spanning 12–198mm (186mm). The
        // Pen scales this to the paper; the v here is only the fit-to-page stretch.
        double left = 12, right = 198;   // block frames

        // S applies the stretch to vertical gaps and row heights. Fixed sizes, such as the 5.4mm
        // section headers and the font sizes, are not stretched, so extra space goes into spacing.
        // At v = 1.3, S(3) = 3.9mm.
        double S(double gr) => gr * v;   // vertical gap, gr-point units
        double y = Top;

        // Letterhead — company left, document name right.
        bool banner = SheetLook.Current.Layout is PrintLayout.Banner or PrintLayout.Site;
        // Letterhead height for the plain layout; the banner looks replace it with what
        // LetterheadAlt returns.
        double top = 22;
        if (banner)
        {
            top = LetterheadAlt(p, d, left, right, y);
        }
        else
        {
            p.Fit(left, y, 96, d.CompanyName ?? "", 13, 8.5, true);
        }
        if (!banner && !string.IsNullOrWhiteSpace(d.CompanyNameAr))
            p.Fit(left, y + 6, 96, d.CompanyNameAr, 11, 8, rtl: true, color: Ink);
        // Only the address is joined here, so addr is the address itself, or an empty string when
        // the address is blank.
        var addr = string.Join(" · ", new[] { d.CompanyAddress }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (!banner && addr.Length > 0)
            p.Fit(left, y + 12.5, 96, addr, 7, 5.5, color: Mute);
        var meta = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(d.CompanyPhone) ? null : "Tel " + d.CompanyPhone,
            string.IsNullOrWhiteSpace(d.CompanyTrn) ? null : "TRN " + d.CompanyTrn,
        }.Where(s => s != null));
        if (!banner && meta.Length > 0)
            p.Fit(left, y + 16.5, 96, meta, 7, 5.5, color: Mute);

        if (!banner)
        {
            // The title block sits in the right half (100–198mm), right-aligned. The pill's 40mm
            // width puts its right edge at 198mm, flush with the frame.
            p.Text(100, y, 98, "GATE PASS / VEHICLE DELIVERY NOTE", 11.5, true, "right");
            p.Text(100, y + 6, 98, "تصريح خروج / إشعار تسليم المركبة", 11, true, "right", rtl: true);
            p.Rect(158, y + 12.5, 40, 5.6, 0.45);
            p.Text(158 + 1.5, y + 12.5 + 1.4, 17, "NO PRICES", 7, true);
            p.Text(158 + 18, y + 12.5 + 1.4, 20.5, "بدون أسعار", 7.5, align: "right", rtl: true);
        }

        // The cursor jumps past the letterhead by a fixed height, not by what was actually
        // printed.
        y += top;
        p.Line(left, y, right, y, SheetLook.Current.RuleW, SheetLook.Current.Accent);
        // An optional second rule 1.1mm below, in the second accent colour, for looks that set
        // DoubleRule.
        if (SheetLook.Current.DoubleRule)
            p.Line(left, y + 1.1, right, y + 1.1, 0.3, SheetLook.Current.Accent2);
        y += S(3);

        // Document number bar + identity row (gate pass number · out · job ·
        // advisor) — the scan line.
        var released = Local(d.ReleasedAt);
        // Segment widths 50 + 52 + 40 + 44 = 186mm, exactly the frame width. Changing one needs
        // another changed, or the bar no longer closes on the right.
        var idSegs = new (double W, string En, string Ar, string Value, double Size)[]
        {
            (50, "Gate Pass No", "رقم التصريح", d.GatePassNo, 14),
            (52, "Date & time out", "وقت الخروج", FormatDateTime(released), 10.5),
            (40, "Job No", "أمر العمل", d.JobNo, 10.5),
            (44, "Advisor", "المستشار", d.AdvisorName ?? "—", 10.5),
        };
        // Only the bar height and the text offsets scale with the stretch; the segment widths stay
        // fixed.
        double barH = S(11.5);
        p.Outline(left, y, 186, barH, 0.45);
        double ix = left;
        for (int i = 0; i < idSegs.Length; i++)
        {
            var (segW, en, ar, value, size) = idSegs[i];
            // The first segment, the gate pass number, is shaded. Every later segment starts with
            // a vertical divider on its left edge.
            if (i == 0) p.Shade(left, y, segW, barH);
            if (i > 0) p.Line(ix, y, ix, y + barH, 0.45);
            p.Text(ix + 1.5, y + S(1), segW - 3, en, 6, true, color: Mute);
            p.Text(ix + 1.5, y + S(1), segW - 3, ar, 6.5, align: "right", rtl: true, color: Mute);
            p.Fit(ix + 1.5, y + S(4.6), segW - 3, value, size, 7, true);
            ix += segW;
        }
        y += barH + S(3);

        // Customer + Vehicle — two form boxes (rows grow so they share one height)
        double colW = 90;                                    // (186 − 6gap) / 2
        double rowH = S(6.2);
        // A null value shows "—", but an empty or blank one is skipped by Fit and leaves the cell
        // empty.
        var custRows = new List<(string En, string Ar, string V, bool Bold)>
        {
            ("Name", "الاسم", d.CustomerName ?? "—", false),
            ("Mobile", "الجوال", d.CustomerPhone ?? "—", false),
            ("Driver", "السائق", d.ReleasedToName, false),
        };
        // The driver's mobile row is added only when present, so the customer box has three or
        // four rows.
        if (!string.IsNullOrWhiteSpace(d.ReleasedToPhone))
            custRows.Add(("Driver mobile", "جوال السائق", d.ReleasedToPhone!, true));
        var year = d.ModelYear?.ToString(CultureInfo.InvariantCulture);
        var vehRows = new List<(string En, string Ar, string V, bool Bold)>
        {
            ("Plate", "رقم اللوحة", d.PlateText ?? "—", true),
            ("Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model) ?? "—", false),
            ("Year / Colour", "السنة / اللون", Join(" / ", year, d.Colour) ?? "—", false),
            ("VIN", "رقم الشاصي", d.Vin ?? "—", true),
        };
        // The vehicle box always has four rows, so frows is 4 and both boxes get the same height:
        // 5.4 + 4 × 6.2 = 30.2mm at v = 1.
        int frows = Math.Max(custRows.Count, vehRows.Count);
        double fh = 5.4 + frows * rowH;
        Section(p, 12, y, colW, fh, "Customer", "العميل");
        Section(p, 12 + colW + 6, y, colW, fh, "Vehicle", "المركبة");
        FormRows(p, 12, y + 5.4, colW, rowH, custRows, v);
        FormRows(p, 12 + colW + 6, y + 5.4, colW, rowH, vehRows, v);
        y += fh + S(3);

        // In | Out — Date & time / Odometer / Fuel
        double gH = S(13);
        // The In time is ReceivedAt in local time or, if that is missing or unparsable, JobDate; a
        // date-only JobDate prints without a time. The widths 74.4 + 66.96 + 44.64 = 186mm split
        // the frame 40/36/24%.
        var grp = new[]
        {
            (74.4, "Vehicle in / out", "دخول / خروج المركبة",
                FormatDateTime(ParseLocal(d.ReceivedAt) ?? ParseDate(d.JobDate)),
                FormatDateTime(released)),
            (66.96, "Odometer", "قراءة العداد", Km(d.OdometerIn), Km(d.OdometerOut)),
            (44.64, "Fuel", "الوقود",
                GatePassLabels.FuelText(d.FuelLevelIn), GatePassLabels.FuelText(d.FuelLevelOut)),
        };
        p.Outline(left, y, 186, gH, 0.45);
        ix = left;
        for (int i = 0; i < grp.Length; i++)
        {
            var (sw, en, ar, inV, outV) = grp[i];
            if (i > 0) p.Line(ix, y, ix, y + gH, 0.45);
            // Each group has its own 4.6mm shaded header. Below it, a hairline splits the group
            // into In and Out halves.
            p.Shade(ix, y, sw, 4.6);
            p.Text(ix + 1.5, y + 0.9, sw - 3, en, 6.5, true);
            p.Text(ix + 1.5, y + 0.9, sw - 3, ar, 7, align: "right", rtl: true);
            p.Line(ix + sw / 2, y + 4.6, ix + sw / 2, y + gH, 0.25, Hair);
            p.Text(ix + 1.5, y + 4.6 + S(0.6), sw / 2 - 3, "In", 5.5, true, color: Mute);
            p.Text(ix + 1.5, y + 4.6 + S(0.6), sw / 2 - 3, "دخول", 6, align: "right", rtl: true, color: Mute);
            p.Text(ix + 1.5, y + 4.6 + S(3.6), sw / 2 - 3, inV, 8.5, true);
            p.Text(ix + sw / 2 + 1.5, y + 4.6 + S(0.6), sw / 2 - 3, "Out", 5.5, true, color: Mute);
            p.Text(ix + sw / 2 + 1.5, y + 4.6 + S(0.6), sw / 2 - 3, "خروج", 6, align: "right", rtl: true, color: Mute);
            p.Text(ix + sw / 2 + 1.5, y + 4.6 + S(3.6), sw / 2 - 3, outV, 8.5, true);
            ix += sw;
        }
        y += gH + S(3);

        // Work done — no prices. Two columns: rows take ⌈n/2⌉; a reader goes
        // down the left column then the right — line numbers keep the
        // original order.
        var works = d.Work ?? [];
        var shown = works.Take(MaxWorkLines).ToList();
        // half is the row count of the taller left column, at least 1, so an empty list still
        // reserves a row for "—".
        int half = Math.Max(1, (int)Math.Ceiling(shown.Count / 2.0));
        double rowMm = S(4.8);
        // Height is the 5.4 header, plus the rows, plus one extra row for the "+ n more" note when
        // lines were cut, plus 1.5 padding. Example at v = 1 with 14 of 20 lines: 5.4 + 7 × 4.8 +
        // 4.8 + 1.5 = 45.3mm.
        double wh = 5.4 + half * rowMm + (works.Count > shown.Count ? rowMm : 0) + 1.5;
        Section(p, 12, y, 186, wh, "Work done · no prices", "الأعمال المنجزة");
        if (shown.Count == 0)
            p.Text(14, y + 6.8, 182, "—", 8.5, color: Mute);
        int perCol = (shown.Count + 1) / 2;
        for (int i = 0; i < shown.Count; i++)
        {
            int col = i >= perCol ? 1 : 0;     // left column first, then down the right
            int r = i < perCol ? i : i - perCol;
            // Columns start at 14mm and 107mm. In each, the number is right-aligned in 5mm, the
            // description gets 69mm, and the quantity is right-aligned in 12mm, ending 88.5mm into
            // the column.
            double dx = left + 2 + col * (93), dy = y + 6.2 + r * rowMm;
            p.Text(dx, dy, 5, $"{i + 1}", 8, align: "right", color: Mute);
            p.Fit(dx + 6.5, dy, 69, shown[i].Description, 8.5, 6.5, align: "left");
            p.Text(dx + 93 - 16.5, dy, 12, shown[i].Qty, 8.5, align: "right");
        }
        if (works.Count > shown.Count)
            p.Text(14, y + 6.2 + half * rowMm, 182, $"+ {works.Count - shown.Count} more (see the job card)", 7.5, color: Mute);
        // The column divider at 105mm runs below the header and is drawn only when there are
        // lines.
        if (shown.Count > 0)
            p.Line(12 + 93, y + 5.4, 12 + 93, y + wh, 0.25, Hair);
        y += wh + S(3);

        // Release checklist — only offered items, in library order
        var cl = (d.Checklist ?? new List<string>()).Take(MaxChecklistItems).ToList();
        double ch = S(5);
        // One row per listed item (one row for "—" when there are none), plus a row for the "+ n
        // more" note.
        int crows = Math.Max(cl.Count, 1) + (((d.Checklist?.Count) ?? 0) > cl.Count ? 1 : 0);
        // The box is never shorter than S(22), or S(24) for an override, because the accounts box
        // beside it shares this height and its stamp or credit text needs the room. Examples at v
        // = 1: 8 items give 5.4 + 8 × 5 + 2 = 47.4mm; no items give 22mm.
        double ckH = Math.Max(5.4 + crows * ch + 2, S(d.IsOverride ? 24 : 22));
        Section(p, 12, y, colW, ckH, "Release checklist · items returned", "قائمة التسليم");
        if (cl.Count == 0)
            p.Text(14, y + 6.8, colW - 4, "—", 8.5, color: Mute);
        // The note takes the row right after the last listed item.
        if (d.Checklist != null && d.Checklist.Count > cl.Count)
            p.Text(14, y + 6.6 + cl.Count * ch, colW - 4, $"+ {d.Checklist.Count - cl.Count} more", 7.5, color: Mute);

        for (int i = 0; i < cl.Count; i++)
        {
            double cy = y + 6.6 + i * ch;
            // checkbox with a checked tick
            p.Rect(left + 2, cy + 0.3, 3.2, 3.2, 0.4);
            p.Line(left + 2.6, cy + 1.9, left + 3.4, cy + 2.8, 0.6);
            p.Line(left + 3.4, cy + 2.8, left + 4.8, cy + 0.7, 0.6);
            var ar = GatePassLabels.ChecklistItemAr(cl[i]);
            // With an Arabic label, the English gets 45mm from 19mm and the Arabic 38mm flush
            // right, ending 2mm inside the box. Otherwise the English gets the full 81mm.
            if (ar != null)
            {
                p.Fit(left + 7, cy, colW * 0.5, cl[i], 8.5, 6.5);
                p.Fit(left + colW - 2 - 38, cy, 38, ar, 8.5, 6.5, align: "right", rtl: true);
            }
            else
            {
                p.Fit(left + 7, cy, colW - 9, cl[i], 8.5, 6.5);   // no Arabic label
            }
        }

        double ccx = left + colW + 6;
        Section(p, ccx, y, colW, ckH, "Accounts clearance", "مخالصة الحسابات");
        if (!d.IsOverride)
        {
            // The stamp is centred in the box body: by = y + 5.4 + (ckH − 5.4 − 9.5)/2. Example:
            // ckH = 22 gives y + 8.95, and bw = 74 leaves 8mm on each side.
            double bw = colW - 16, by = y + 5.4 + (ckH - 5.4 - 9.5) / 2;
            p.Rect(ccx + 8, by, bw, 9.5, 1.4);
            p.Text(ccx + 8, by + 0.9, bw, "CLEARED", 11, true, "center");
            p.Text(ccx + 8, by + 5.1, bw, "تمت المخالصة", 8.5, align: "center", rtl: true);
        }
        else
        {
            // Override texts sit at fixed offsets from the box top and are not scaled by the
            // stretch. The reason text follows the same rules as on the slip, but keeps only two
            // wrapped lines.
            p.Fit(ccx + 2, y + 6.8, colW - 4, ("Released on credit — approved by " + d.OverrideByName).Trim(),
                8, 6, true);
            p.Text(ccx + 2, y + 10.6, colW - 4, "تسليم بالآجل", 8, align: "right", rtl: true);
            var reason = GatePassLabels.OverrideReason(d.OverrideReasonCode);
            var reasonText = d.OverrideReasonCode != "OTHER" && reason != null
                ? (string.IsNullOrWhiteSpace(d.OverrideReason) ? reason.Value.En : reason.Value.En + " — " + d.OverrideReason)
                : (d.OverrideReason ?? "");
            double ry = y + 15;
            foreach (var ln in p.Wrap(reasonText, colW - 4, 8).Take(2))
            { p.Text(ccx + 2, ry, colW - 4, ln, 8); ry += 3.8; }
            if (reason != null && d.OverrideReasonCode != "OTHER")
                p.Text(ccx + 2, ry, colW - 4, reason.Value.Ar, 7.5, align: "right", rtl: true, color: Mute);
        }
        y += ckH + S(3);

        // Remarks
        var noteLines = p.Wrap(d.Note ?? "", 186 - 4, 8.5).Take(3).ToList();
        // Up to three wrapped lines at 4.2mm each, in a box at least S(15) tall. Example at v = 1
        // with 3 lines: 5.4 + 12.6 + 1.5 = 19.5mm. Wrap measures even in the dry pass, so the
        // measured height matches the drawn one.
        double nh = Math.Max(5.4 + Math.Max(1, noteLines.Count) * 4.2 + 1.5, S(15));
        Section(p, 12, y, 186, nh, "Remarks", "ملاحظات");
        if (noteLines.Count == 0)
            p.Text(14, y + 6.8, 182, "—", 8.5, color: Mute);
        for (int i = 0; i < noteLines.Count; i++)
            p.Text(14, y + 6.4 + i * 4.2, 182, noteLines[i], 8.5);
        y += nh + S(3);

        // Signatures
        double sgc = bottom > 0
            ? Math.Max(31, bottom - 16 - 3 - y)    // bottom = ContentBottom − footer band
            : 31;                                  // dry pass: only the measured height
        // In the drawn pass, sgc takes all the room left above the footer: y + sgc + 3 (gap) + 16
        // (footer) = bottom, so the footer ends on ContentBottom. It never drops below 31mm, the
        // height the dry pass measured with. The three bands are 30/30/40% of 174mm (186 less two
        // 6mm gaps): 52.2, 52.2 and 69.6mm.
        double sgw = 186 - 12;
        double[] bandWidths = [sgw * 0.3, sgw * 0.3, sgw * 0.4];
        var sigs = new[]
        {
            ("Released by · Advisor", "سلّمها", d.ReleasedByName, (string?)null, (string?)null),
            ("Gate Security", "أمن البوابة", "", (string?)null, (string?)null),
            ("Received by · Customer / Driver", "استلمها", d.ReleasedToName,
                "I received the vehicle in good condition.", "استلمت المركبة بحالة جيدة."),
        };
        double sx = left;
        double sy = y;
        // Signature line sits 13mm up from the signature band bottom.
        double linY = sy + sgc - 13;
        // The signature line (13mm up) and the date line (3.4mm up) are tied to the band's bottom,
        // so they move down in a taller band. The name line stays 10.2mm under the top.
        for (int i = 0; i < sigs.Length; i++)
        {
            var (en, ar, name, stmt, stmtAr) = sigs[i];
            Section(p, sx, sy, bandWidths[i], sgc, en, ar);
            p.Text(sx + 2, sy + 6.6, 14, "Name", 6, true, color: Mute);
            p.Fit(sx + 17, sy + 6.2, bandWidths[i] - 19, name, 8.5, 6.5, true);
            p.Line(sx + 17, sy + 10.2, sx + bandWidths[i] - 2, sy + 10.2, 0.25, Hair);
            p.Text(sx + 2, linY - 3.6, 14, "Signature", 6, true, color: Mute);
            p.Line(sx + 17, linY, sx + bandWidths[i] - 2, linY, 0.25, Hair);
            if (stmt != null)
            {
                // The statement's two lines sit 7.2mm and 4.0mm above the signature line.
                p.Fit(sx + 17, linY - 7.2, bandWidths[i] - 19, stmt, 6.2, 5, color: Mute);
                p.Fit(sx + 17, linY - 4.0, bandWidths[i] - 19, stmtAr ?? "", 6.2, 5, align: "right", rtl: true, color: Mute);
            }
            // date/time line at the band bottom (left blank for the gate)
            p.Text(sx + 2, sy + sgc - 7.4, 14, "Date / time", 6, true, color: Mute);
            // The gate column (index 1) leaves the date blank; the other columns are prefilled
            // with the release time.
            p.Fit(sx + 17, sy + sgc - 7.6, bandWidths[i] - 19, i == 1 ? "" : FormatDateTime(released), 8.5, 6.5);
            p.Line(sx + 17, sy + sgc - 3.4, sx + bandWidths[i] - 2, sy + sgc - 3.4, 0.25, Hair);
            // Advance by the band width plus the 6mm gap.
            sx += bandWidths[i] + 6;
        }
        y += sgc + 3;

        // Footer + print meta
        p.Line(left, y, right, y, 1f);
        // The no-price notes take the left 62%. The print meta is right-aligned in 86.4–181mm, and
        // a 14mm QR code sits at 184–198mm, all within the 16mm footer returned below.
        p.Text(left, y + 1.6, 186 * 0.62, "This gate pass carries no prices.", 8, true);
        p.Text(left, y + 5.4, 186 * 0.62, "هذا التصريح لا يتضمن أي أسعار.", 8.5, true, rtl: true);
        var printed = "Printed by Talroria Garage Pro · " + FormatDateTime(printedAt.ToLocalTime())
            + (string.IsNullOrWhiteSpace(printedBy) ? "" : " · " + printedBy);
        p.Text(left + 74.4, y + 1.6, 94.6, printed, 6.5, align: "right", color: Mute);
        p.Text(left + 74.4, y + 4.8, 94.6, "Page 1 of 1  " + d.GatePassNo + " · " + d.JobNo, 6.5, align: "right", color: Mute);
        p.Qr(right - 14, y + 1.6, 14, d.GatePassNo);
        // The returned value is the footer's bottom edge; in the dry pass this is what Render
        // compares with ContentBottom.
        return y + 16;
    }

    /// <summary>Section frame with a header band: optional fill + outline.</summary>
    private static void Section(Pen p, double x, double y, double w, double h, string en, string ar)
    {
        // Draws the frame, an optional fill, the header rule at 4.6mm, then the titles. With the
        // accent bar, the English title moves right by 2.6mm to clear it.
        var look = SheetLook.Current;
        p.Outline(x, y, w, h, 0.45);
        if (look.SectionFill is Rgb sf)
            p.Band(x, y, w, 4.6, sf);
        p.Line(x, y + 4.6, x + w, y + 4.6, 0.45);           // header rule
        double left = look.SectionBar ? 2.6 : 0;             // accent bar
        if (look.SectionBar) p.Band(x + 0.9, y + 0.9, 1.1, 2.8, look.Accent);
        p.Text(x + 1.8 + left, y + 0.9, w - 3.6 - left, en.ToUpperInvariant(), 6.8, true,
            color: look.SectionText);
        p.Text(x + 1.8, y + 0.8, w - 3.6, ar, 7.5, true,
            align: "right", rtl: true, color: look.SectionText);
    }

    /// <summary>
    /// Rows of a form box: a small bilingual caption beside the body value;
    /// a light rule parts consecutive rows. The first row's value is bold.
    /// </summary>
    private static void FormRows(Pen p, double x, double y, double w, double rowH,
        List<(string En, string Ar, string V, bool Bold)> rows, double v)
    {
        // Rows grow with the stretch but fonts do not, so ds moves the text down by part of that
        // growth: 0.72mm at v = 1.45, and zero at v = 1.
        double ds = (v - 1) * 1.6;     // vertical share of the page stretch
        for (int i = 0; i < rows.Count; i++)
        {
            var (en, ar, value, bold) = rows[i];
            double ry = y + i * rowH;
            if (i > 0) p.Line(x, ry, x + w, ry, 0.2, Hair);
            p.Text(x + 1.8, ry + 1.6 + ds, 22, en.ToUpperInvariant(), 5.8, true, color: Mute);
            p.Text(x + 1.8, ry + 1.4 + ds, w - 3.6, ar, 6.2, align: "right", rtl: true, color: Mute);
            // The caption gets 22mm, and the value starts at 24mm with w − 44 of width, so a 90mm
            // box leaves 46mm for values.
            p.Fit(x + 24, ry + 1.2 + ds, w - 24 - 20, value, 8.8, 6.5, i == 0);
        }
    }

    private static string? Join(string sep, params string?[] parts)
    {
        // Example: Join(" / ", null, " Red ") returns "Red", while Join(" ", "", " ") returns
        // null, which callers turn into "—" or use to skip a row.
        var j = string.Join(sep, parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
        return j.Length == 0 ? null : j;
    }

    /// <summary>
    /// Invariant format "#,0.##": 123456.5 becomes "123,456.5 km" and 1200 becomes "1,200 km".
    /// </summary>
    private static string Km(decimal? value) =>
        value is { } v ? v.ToString("#,0.##", CultureInfo.InvariantCulture) + " km" : "—";

    private static DateTimeOffset Local(string iso)
    {
        // AssumeUniversal reads a string without an offset as UTC before converting it to local
        // time. A failed parse yields the current local time instead of an error.
        var parsed = DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var dt);
        return parsed ? dt.ToLocalTime() : DateTimeOffset.Now;
    }

    /// <summary>
    /// Null when the value is absent OR unparsable: the fields it feeds
    /// (<c>received_at</c>, <c>job_date</c>) may be missing — a pass must
    /// never fail its own render over a blank In cell.
    /// </summary>
    private static DateTimeOffset? ParseLocal(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // With DateTimeStyles.None, a string without an offset is read as local time.
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt) ? dt.ToLocalTime() : null;
    }

    private static DateTimeOffset? ParseDate(string? date)
    {
        if (string.IsNullOrWhiteSpace(date)) return null;
        // The parsed value gets a zero offset and is not converted to local time. A date-only
        // value is therefore midnight at offset zero, which FormatDateTime prints as a date alone.
        return DateTime.TryParse(date, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt) ? new DateTimeOffset(dt, TimeSpan.Zero) : null;
    }

    /// <summary>
    /// Null prints "—". Midnight at a zero offset prints only dd-MMM-yyyy; anything else adds
    /// HH:mm. A local midnight on a machine whose offset is zero also prints as a date alone.
    /// </summary>
    private static string FormatDateTime(DateTimeOffset? at) =>
        at is not { } x ? "—"
        : x.TimeOfDay == TimeSpan.Zero && x.Offset == TimeSpan.Zero
            ? x.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
            : x.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// k scales every millimetre value and line width. pageH is the page height in mm used to flip
    /// y, and it is not scaled. In dry mode every draw call returns without touching the canvas,
    /// while Wrap still measures.
    /// </summary>
    private sealed class Pen(PdfCanvas c, double k, double pageH, bool dry = false)
    {
        private double X(double mm) => mm * k * Pt;
        /// <summary>
        /// X is mm·k·Pt. Y counts up from the page bottom, so a larger layout y gives a lower point
        /// on the page.
        /// </summary>
        private double Y(double mm) => (pageH - mm * k) * Pt;   // top-left origin, y down

        public void Line(double x1, double y1, double x2, double y2, double w, Rgb? color = null)
        { if (!dry) c.StrokeLine(X(x1), Y(y1), X(x2), Y(y2), color ?? SheetLook.Current.Frame, w * k); }
        /// <summary>
        /// PDF rectangles are given by their bottom-left corner, hence Y(y + h) for the top-down
        /// layout.
        /// </summary>
        public void Rect(double x, double y, double w, double h, double lw)
        { if (!dry) c.StrokeRect(X(x), Y(y + h), w * k * Pt, h * k * Pt, SheetLook.Current.Frame, lw * k); }

        /// <summary>
        /// A section/box frame: boxed looks keep the frame, hairline looks drop
        /// every frame to a fine divider (the content and its alignment are
        /// untouched).
        /// </summary>
        public void Outline(double x, double y, double w, double h, double lw)
        {
            var look = SheetLook.Current;
            // Boxed looks stroke in the frame colour at the given width. Other looks use the hair
            // colour at no more than 0.25mm.
            if (!dry) c.StrokeRect(X(x), Y(y + h), w * k * Pt, h * k * Pt,
                look.Boxed ? look.Frame : look.Hair, (look.Boxed ? lw : Math.Min(lw, 0.25)) * k);
        }

        /// <summary>
        /// The fill is inset 0.3pt on each side so it stays inside a stroked frame. The inset is in
        /// points and is not scaled.
        /// </summary>
        public void Band(double x, double y, double w, double h, Rgb fill)
        { if (!dry) c.FillRect(X(x) + 0.3, Y(y + h) + 0.3, w * k * Pt - 0.6, h * k * Pt - 0.6, fill); }

        /// <summary>
        /// Box/section header band — the look's light fill.
        /// </summary>
        public void Shade(double x, double y, double w, double h)
            => Band(x, y, w, h, SheetLook.Current.Fill);

        /// <summary>QR code as real vector squares — plain black, one-module margin.</summary>
        public void Qr(double x, double y, double size, string value)
        {
            // Nothing is drawn in the dry pass or for a blank value, but the caller still counts
            // the code's space in its height.
            if (dry || string.IsNullOrWhiteSpace(value)) return;
            var writer = new ZXing.BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions { Margin = 1, Height = 0, Width = 0, PureBarcode = true },
            };
            // With Width and Height set to 0, the writer returns the code at its natural size, so
            // each cell of bits is one module, margin included.
            var bits = writer.Encode(value);
            if (bits.Width <= 0 || bits.Height <= 0) return;
            // Each cell becomes a mod × mod mm square. Example: a code 25 cells wide in a 22mm
            // square gives 0.88mm cells. Every dark cell is filled as a separate square.
            double mod = size / bits.Width;   // square after uniform scaling
            for (int py = 0; py < bits.Height; py++)
                for (int px = 0; px < bits.Width; px++)
                    if (bits[px, py])
                        c.FillRect(X(x + px * mod), Y(y + (py + 1) * mod), mod * k * Pt, mod * k * Pt, new Rgb(0, 0, 0));
        }

        public void Text(double x, double y, double w, string text, double size,
            bool bold = false, string align = "left", bool rtl = false, Rgb? color = null)
        {
            if (dry || string.IsNullOrEmpty(text)) return;
            // The font size scales with k but never drops below 5pt. y marks the top of the line,
            // and the baseline is placed 0.82 × the font size below it.
            double fs = Math.Max(size * k, 5);
            c.Text(X(x), Y(y) - fs * 0.82, w * k * Pt, text, fs, color ?? GatePassPdf.Ink, bold,
                align, rtl, true);
        }

        /// <summary>
        /// One-line text that must never spill: shrinks toward <paramref name="minSize"/>
        /// first, then truncates with "…".
        /// </summary>
        public void Fit(double x, double y, double w, string text, double size,
            double minSize, bool bold = false, string align = "left", bool rtl = false, Rgb? color = null)
        {
            // Blank text prints nothing, so callers can pass optional values directly.
            if (dry || string.IsNullOrWhiteSpace(text)) return;
            double wMm = w * k * Pt;
            double minFs = Math.Max(minSize * k, 5);
            double fs = Math.Max(size * k, 5);
            var t = text.Trim();
            // Shrinks in 0.25pt steps until the trimmed text fits or the minimum is reached.
            // Example: 13pt text in too narrow a box steps through 12.75, 12.5 and so on toward
            // the minimum.
            while (fs > minFs && c.TextWidthPt(t, fs, rtl, bold) > wMm)
                fs = Math.Max(minFs, fs - 0.25);       // tighten in small steps
            if (c.TextWidthPt(t, fs, rtl, bold) > wMm)
            {
                // If the text is still too wide, characters are dropped from the end until the
                // text plus "…" fits. The loop stops at one character.
                int len = t.Length;
                while (len > 1 && c.TextWidthPt(t[..len].TrimEnd() + "…", fs, rtl, bold) > wMm)
                {
                    len--;
                    if (len > 0 && char.IsHighSurrogate(t[len - 1])) len--;  // never split a surrogate pair
                }
                t = t[..len].TrimEnd() + "…";
            }
            c.Text(X(x), Y(y) - fs * 0.82, wMm, t, fs, color ?? GatePassPdf.Ink, bold, align, rtl, true);
        }

        public List<string> Wrap(string text, double w, double size)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return lines;
            double fs = Math.Max(size * k, 5);
            double maxPt = w * k * Pt;
            // Carriage returns are removed and each line break starts a new paragraph; blank
            // paragraphs add no lines.
            foreach (var para in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string trial = line.Length == 0 ? word : line + " " + word;
                    // Greedy fill: a word joins the current line unless that makes the line too
                    // wide. A single word wider than the box gets a line of its own and is not
                    // broken. Width is measured as regular left-to-right text, whatever style the
                    // caller draws with.
                    if (line.Length > 0 && c.TextWidthPt(trial, fs) > maxPt)
                    { lines.Add(line); line = word; }
                    else line = trial;
                }
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }

    }
}
