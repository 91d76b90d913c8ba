using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// Renders gate passes as single-page PDFs on A4, A5 or a continuous 80 mm
/// thermal slip.
///
/// The A4 / A5 form is framed: a letterhead, two-column Customer / Vehicle
/// blocks, an In / Out table, the work-done list (NO prices), a release checklist
/// with ticked boxes, the accounts clearance and three signature blocks. The
/// 80 mm variant is a single continuous slip as tall as its content.
///
/// A gate pass carries NO money: the layout never prints a price, a total or a
/// VAT figure.
///
/// The page is laid out once as a dry run to measure it, then drawn again with a
/// stretch factor that widens the vertical gaps so the form fills the page. Values
/// shrink to fit their cell on one line and are cut with an ellipsis when still too
/// long. The stretch is clamped to 1.45×.
/// </summary>
public static class GatePassPdf
{
    /// <summary>
    /// The work-done list holds only this many lines on every paper; the rest are
    /// counted in a "+ n more (see the job card)" line.
    /// </summary>
    public const int MaxWorkLines = 14;

    /// <summary>
    /// The release checklist holds only this many items on every paper; the rest
    /// are counted in a "+ n more" line.
    /// </summary>
    public const int MaxChecklistItems = 8;

    /// <summary>Points per millimetre.</summary>
    private const double Pt = 2.834645669291339;

    // ── A4 / A5 geometry ─────────────────────────────────────────────────────
    // Content is laid out in a 210 mm reference page; A5 scales by 148 / 210.
    // The bottom of the page holds three signature blocks (advisor / security /
    // customer).
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>Top of the form area — resting position.</summary>
    private const double Top = 10;

    /// <summary>Bottom edge the form fills to — resting position.</summary>
    private const double ContentBottom = 284;

    /// <summary>Maximum vertical stretch factor.</summary>
    private const double MaxStretch = 1.45;

    /// <summary>Thermal slip width.</summary>
    private const double SlipW = 80;

    /// <summary>Left / right edge of the printed area on the slip.</summary>
    private const double SlipLeft = 4, SlipRight = 76;

    public static byte[] Render(GatePassDto d, string paper,
        DateTimeOffset printedAt, string printedBy)
    {
        // "80" and "80MM" select the thermal slip. Any other value, including null or an unknown
        // paper, falls through to the framed form and prints on A4 unless it is "A5".
        if (string.Equals(paper, "80", StringComparison.OrdinalIgnoreCase)
            || string.Equals(paper, "80MM", StringComparison.OrdinalIgnoreCase))
            return RenderThermal(d, printedAt, printedBy);

        var a5 = string.Equals(paper, "A5", StringComparison.OrdinalIgnoreCase);
        var pageW = a5 ? 148.0 : 210.0;                 // mm
        var pageH = a5 ? 210.0 : 297.0;
        // All form coordinates are written for a 210 mm page. On A5, k = 148 / 210 ≈ 0.705, which
        // scales both positions and line widths through the Pen.
        var k = pageW / 210.0;                          // geometry scale vs A4 reference

        // Two-pass layout: measure at rest, then paint with the stretch.
        var probe = new PdfCanvas(pageW * Pt, pageH * Pt);
        var probePen = new Pen(probe, k, pageH, dry: true);
        // The dry run passes stretch 1 and bottom 0, so the signature blocks take their minimum
        // height and the returned value is the natural content height.
        var contentH = Layout(probePen, d, printedAt, printedBy, 1, 0);
        // Stretch fills the gap between Top and ContentBottom. Content ending at 200 mm gives (284
        // - 10) / 190 ≈ 1.44, and content ending at 150 mm gives 1.96, which is clamped to 1.45.
        // The Math.Max(…, 1) guards a zero or negative divisor. Content taller than the frame
        // stays at 1.0 and is never squeezed.
        var stretch = Math.Clamp((ContentBottom - Top) / Math.Max(contentH - Top, 1), 1.0, MaxStretch);

        var c = new PdfCanvas(pageW * Pt, pageH * Pt);
        var pen = new Pen(c, k, pageH);
        // Passing ContentBottom here lets the signature row grow until the footer ends near the
        // bottom edge of the page.
        Layout(pen, d, printedAt, printedBy, stretch, ContentBottom);
        return c.Build();
    }

    // ── Continuous 80 mm thermal slip ────────────────────────────────────────

    private static byte[] RenderThermal(GatePassDto d, DateTimeOffset printedAt, string printedBy)
    {
        // 80 mm wide, as tall as the content needs (hardware cuts the roll).
        var probe = new PdfCanvas(SlipW * Pt, 600 * Pt);
        // The 600 mm probe height only has to be tall enough for measuring. The dry Pen emits
        // nothing, so the height is thrown away.
        var contentH = LayoutThermal(new Pen(probe, 1, 600, dry: true), d, printedAt, printedBy);
        // Adds a 4 mm foot under the last line. The slip is never shorter than 60 mm, even when
        // the content is.
        var height = Math.Max(60, contentH + 4);
        var c = new PdfCanvas(SlipW * Pt, height * Pt);
        // This second pass has to use the same data and order as the measuring pass, or the
        // measured height will not match what is drawn.
        LayoutThermal(new Pen(c, 1, height), d, printedAt, printedBy);
        return c.Build();
    }

    /// <summary>
    /// The single-slip gate pass on the 80 mm thermal profile: one narrow pass of
    /// the same facts, EN primary with the AR line beside or under it. No boxed
    /// header, no border rules — hairlines between the blocks.
    /// </summary>
    private static double LayoutThermal(Pen p, GatePassDto d,
        DateTimeOffset printedAt, string printedBy)
    {
        // The printed width is 72 mm, with a 4 mm margin on each side of the 80 mm roll.
        const double x = SlipLeft, w = SlipRight - SlipLeft;   // 72 mm inside 80
        double y = 3;

        p.Fit(x, y, w, d.CompanyName ?? "", 11, 7.5, bold: true, align: "center");
        y += 5.2;
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
        {
            p.Fit(x, y, w, d.CompanyNameAr!, 10, 7.5, rtl: true, align: "center");
            y += 4.8;
        }
        // Empty phone or TRN entries become null and are dropped, so no stray " · " separator is
        // printed. If both are empty, the whole line and its spacing are skipped.
        var ids = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(d.CompanyPhone) ? null : "Tel " + d.CompanyPhone,
            string.IsNullOrWhiteSpace(d.CompanyTrn) ? null : "TRN " + d.CompanyTrn
        }.Where(s => s != null));
        if (ids.Length > 0)
        {
            p.Fit(x, y, w, ids, 6.5, 5.5, align: "center", color: Mute);
            y += 3.4;
        }
        y += 0.8;
        p.Line(x, y, SlipRight, y, 0.5);
        y += 1.6;

        p.Fit(x, y, w, "GATE PASS / VEHICLE DELIVERY NOTE", 8.5, 5.5, bold: true, align: "center");
        y += 3.8;
        p.Fit(x, y, w, "تصريح خروج / إشعار تسليم المركبة", 8.5, 6, bold: true, rtl: true, align: "center");
        y += 4.4;

        // NO PRICES — a plain rule box, the printed form's promise.
        p.Rect(20, y, 40, 4.6, 0.35);
        // The English and Arabic texts share one baseline inside the 40 × 4.6 mm box. English is
        // left-aligned in a 14 mm span and Arabic is right-aligned to the box's inner edge, at 21
        // + 38 = 59 mm.
        p.Text(21, y + 0.9, 14, "NO PRICES", 6.5, bold: true);
        p.Text(21, y + 0.9, 38, "بدون أسعار", 7, rtl: true, align: "right");
        y += 6.6;

        var released = Local(d.ReleasedAt);
        // Pair returns the next y. Sizes above 10 (13 here, 12 for the plate) take a 6 mm step
        // instead of 4.4 mm.
        y = Pair(p, y, "Gate Pass No", "رقم التصريح", d.GatePassNo, bold: true, size: 13);
        y = Pair(p, y, "Date & time out", "وقت الخروج", FormatDateTime(released));
        y = Pair(p, y, "Job No", "أمر العمل", d.JobNo);
        if (!string.IsNullOrWhiteSpace(d.AdvisorName)) y = Pair(p, y, "Advisor", "المستشار", d.AdvisorName!);
        y = Rule(p, y);

        y = Pair(p, y, "Customer", "العميل", d.CustomerName ?? "—", bold: true);
        if (!string.IsNullOrWhiteSpace(d.CustomerPhone)) y = Pair(p, y, "Mobile", "الجوال", d.CustomerPhone!);
        y = Pair(p, y, "Driver", "السائق", d.ReleasedToName);
        if (!string.IsNullOrWhiteSpace(d.ReleasedToPhone)) y = Pair(p, y, "Driver mobile", "جوال السائق", d.ReleasedToPhone!);
        y = Rule(p, y);

        var year = d.ModelYear?.ToString(CultureInfo.InvariantCulture);
        y = Pair(p, y, "Plate", "رقم اللوحة", d.PlateText ?? "—", bold: true, size: 12);
        y = Pair(p, y, "Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model) ?? "—");
        var yearColour = Join(" / ", year, d.Colour);
        if (yearColour != null) y = Pair(p, y, "Year / Colour", "السنة / اللون", yearColour);
        if (!string.IsNullOrWhiteSpace(d.Vin)) y = Pair(p, y, "VIN", "رقم الشاصي", d.Vin!);
        y = Rule(p, y);

        // The "in" time comes from ReceivedAt. It falls back to JobDate, which prints as a date
        // only, and shows "—" when neither can be parsed.
        y = InOut(p, y, "Vehicle in / out", "دخول / خروج المركبة",
            FormatDateTime(ParseLocal(d.ReceivedAt) ?? ParseDate(d.JobDate)),
            FormatDateTime(released));
        y = InOut(p, y, "Odometer", "قراءة العداد", Km(d.OdometerIn), Km(d.OdometerOut));
        y = InOut(p, y, "Fuel", "الوقود", GatePassLabels.FuelText(d.FuelLevelIn), GatePassLabels.FuelText(d.FuelLevelOut));
        y = Rule(p, y);

        y = Head(p, y, "Work done · no prices", "الأعمال المنجزة");
        var work = d.Work ?? [];
        if (work.Count == 0)
        {
            p.Text(x, y, w, "—", 8, color: Mute);
            y += 4;
        }

        // The slip shows the same capped list as the page; a long line shrinks
        // rather than clipping.
        foreach (var (line, i) in work.Take(MaxWorkLines).Select((v, i) => (v, i)))
        {
            p.Text(4, y, 5, $"{i + 1}", 7.5, align: "right", color: Mute);
            p.Fit(10.5, y, 51.5, line.Description, 8, 6);
            p.Text(63, y, 13, line.Qty, 8, align: "right");
            y += 4.1;
        }
        if (work.Count > MaxWorkLines)
        {
            p.Text(4, y, w, $"+ {work.Count - MaxWorkLines} more (see the job card)", 7, color: Mute);
            y += 3.8;
        }
        y = Rule(p, y);

        y = Head(p, y, "Release checklist · items returned", "قائمة التسليم");
        var items = (d.Checklist ?? []).Take(MaxChecklistItems).ToList();
        if (items.Count == 0)
        {
            p.Text(x, y, w, "—", 8, color: Mute);
            y += 4;
        }

        // Two columns: English on the left, Arabic right-aligned against the
        // slip's right margin.
        foreach (var item in items)
        {
            p.Rect(4, y + 0.2, 3, 3, 0.35);            // tick box
            p.Line(4.6, y + 1.7, 5.3, y + 2.5, 0.5);    // draw tick
            p.Line(5.3, y + 2.5, 6.5, y + 0.6, 0.5);
            var ar = GatePassLabels.ChecklistItemAr(item);
            // With no Arabic label, the English text gets the full 67 mm. Otherwise it gets 36.85
            // mm, and the Arabic fills 47.19 to 76 mm so the two never overlap.
            p.Fit(9, y, ar == null ? 67 : 36.85, item, 8, 6);
            if (ar != null) p.Fit(47.19, y, 28.81, ar, 8, 6, align: "right", rtl: true);
            y += 4.1;
        }
        // The overflow count uses the full checklist, not the truncated list. For example, 11
        // items prints 8 rows and "+ 3 more".
        var extra = (d.Checklist?.Count ?? 0) - items.Count;
        if (extra > 0)
        {
            p.Text(4, y, w, $"+ {extra} more", 7, color: Mute);
            y += 3.8;
        }
        y = Rule(p, y);

        y = Head(p, y, "Accounts clearance", "مخالصة الحسابات");
        if (!d.IsOverride)
        {
            p.Rect(14, y, w - 20, 9, 0.9);
            p.Text(14, y + 0.8, w - 20, "CLEARED", 10, bold: true, align: "center");
            p.Text(14, y + 5, w - 20, "تمت المخالصة", 8, rtl: true, align: "center");
            y += 11.5;
        }
        else
        {
            // Trim removes the trailing space when OverrideByName is null or empty, so the line
            // ends at "approved by".
            p.Fit(4, y, w, ("Released on credit — approved by " + d.OverrideByName).Trim(), 7.5, 5.5, bold: true);
            y += 3.8;
            p.Text(4, y, w, "تسليم بالآجل", 7.5, rtl: true, align: "right");
            y += 4;
            // A standing reason prints in words, with any typed text after it; an
            // "Other" reason prints as typed.
            var kind = GatePassLabels.OverrideReason(d.OverrideReasonCode);
            // A known code other than "OTHER" prints its English label, followed by any typed text
            // after " — ". "OTHER" or an unknown code prints only the typed text, or nothing if
            // there is none.
            var reason = d.OverrideReasonCode != "OTHER" && kind is { } kindFound
                ? string.IsNullOrWhiteSpace(d.OverrideReason) ? kindFound.En : kindFound.En + " — " + d.OverrideReason
                : d.OverrideReason ?? "";
            // The reason is capped at three wrapped lines on the slip, against two on the page.
            foreach (var rl in p.Wrap(reason, w, 7.5).Take(3))
            {
                p.Text(4, y, w, rl, 7.5, color: null);
                y += 3.6;
            }
            // The Arabic line appears only when the reason has a standing label. Typed text is
            // never translated.
            if (kind is { } found && d.OverrideReasonCode != "OTHER")
            {
                p.Text(4, y, w, found.Ar, 7, rtl: true, align: "right", color: Mute);
                y += 3.8;
            }
            y += 1;
        }
        y = Rule(p, y);

        if (!string.IsNullOrWhiteSpace(d.Note))
        {
            y = Head(p, y, "Remarks", "ملاحظات");
            // Remarks are capped at four wrapped lines on the slip. The block is skipped entirely
            // when there is no note.
            foreach (var rl in p.Wrap(d.Note!, w, 8).Take(4))
            {
                p.Text(4, y, w, rl, 8, color: null);
                y += 3.9;
            }
            y = Rule(p, y);
        }

        y = Sign(p, y, "Released by · Advisor", "سلّمها", d.ReleasedByName, null, null);
        // The security block has no name, so only its header and signature line print.
        y = Sign(p, y, "Gate Security", "أمن البوابة", "", null, null);
        y = Sign(p, y, "Received by · Customer / Driver", "استلمها", d.ReleasedToName,
            "I received the vehicle in good condition.",
            "استلمت المركبة بحالة جيدة.");

        // Closing rule and the two promises.
        p.Line(4, y, SlipRight, y, 0.8);
        y += 1.4;
        p.Text(4, y, w, "This gate pass carries no prices.", 7, bold: true, align: "center");
        y += 3.4;
        p.Text(4, y, w, "هذا التصريح لا يتضمن أي أسعار.", 7.5, rtl: true, align: "center", bold: true);
        y += 4;
        p.Fit(4, y, w, "Talroria Garage Pro · " + FormatDateTime(printedAt.ToLocalTime())
                                              + (string.IsNullOrWhiteSpace(printedBy) ? "" : " · " + printedBy),
            6, 5, align: "center", color: Mute);
        // The 4 mm below the last line is included in the measured height that RenderThermal adds
        // its margin to.
        return y + 4;
    }

    private static double Rule(Pen p, double y)
    {
        const double x = SlipLeft, w = SlipRight - SlipLeft;
        // The hairline sits 0.6 mm below y, and the next block starts 2.2 mm below y.
        p.Line(x, y + 0.6, SlipRight, y + 0.6, 0.25, Hair);
        return y + 2.2;
    }

    // ── Slip blocks ──────────────────────────────────────────────────────────

    private static double Head(Pen p, double y, string en, string ar)
    {
        // A full-width shaded band with the EN title on the left and the Arabic
        // title on the right — the separator between blocks.
        const double x = 4, w = 72;
        p.Shade(x, y, w, 4.4);
        // English is limited to w - 28.8 mm so it cannot run into the Arabic title, which is
        // right-aligned across the full band.
        p.Fit(x + 1.2, y + 0.8, w - 28.8, en.ToUpperInvariant(), 6.5, 5, bold: true);
        p.Fit(x + 1.2, y + 0.7, w - 2.4, ar, 7.5, 6, bold: true, align: "right", rtl: true);
        return y + 5.6;
    }

    /// <summary>
    /// A slip field: the EN label on the left and the AR label on the right of one
    /// line, the value below it at full width. Long values shrink to fit on one
    /// line.
    /// </summary>
    private static double Pair(Pen p, double y, string en, string ar, string value,
        bool bold = false, double size = 8.5)
    {
        const double x = 4, w = 72;
        p.Text(x, y, w - 28.8, en.ToUpperInvariant(), 5.6, bold: true, color: Mute);
        p.Text(x, y, w, ar, 6.2, rtl: true, align: "right", color: Mute);
        y += 2.5;
        p.Fit(x, y, w, value, size, 6, bold: bold);
        // The gap depends on the value's point size compared with Top (10). Only the gate pass
        // number and plate currently exceed it.
        return y + (size > Top ? 6 : 4.4);
    }

    /// <summary>The slip's In / Out row: the label line, then the In and Out values
    /// side by side, each shrunk to its column so a long odometer or fuel reading
    /// never overlaps its neighbour.</summary>
    private static double InOut(Pen p, double y, string en, string ar, string inValue, string outValue)
    {
        const double x = 4, w = 72;
        p.Text(x, y, w - 28.8, en.ToUpperInvariant(), 5.6, bold: true, color: Mute);
        p.Text(x, y, w, ar, 6.2, rtl: true, align: "right", color: Mute);
        y += 2.5;
        p.Text(x, y, 8, "In", 5.5, bold: true, color: Mute);
        // Values sit 0.4 mm above their "In" / "Out" labels to line up optically with the smaller
        // caption. Each value column is 28 mm wide.
        p.Fit(11, y - 0.4, 28, inValue, 7.5, 5.5, bold: true);
        p.Text(40, y, 9, "Out", 5.5, bold: true, color: Mute);
        p.Fit(48, y - 0.4, 28, outValue, 7.5, 5.5, bold: true);
        return y + 4.2;
    }

    /// <summary>
    /// One signature block on the slip: the header band, the name, the optional
    /// statement in EN and AR, then a ruled signature line with its caption under
    /// it.
    /// </summary>
    private static double Sign(Pen p, double y, string en, string ar, string name,
        string? statement, string? statementAr)
    {
        y = Head(p, y, en, ar);
        if (!string.IsNullOrWhiteSpace(name))
            p.Fit(4, y, w: 72, name, 8.5, 6, bold: true);
        // The 4 mm step is taken even when the name is blank, so every block keeps the same shape.
        y += 4;
        if (statement != null)
        {
            p.Fit(4, y, w: 72, statement, 6.2, 5, color: Mute);
            y += 2.8;
            p.Fit(4, y, w: 72, statementAr ?? "", 6.2, 5, color: Mute, align: "right", rtl: true);
            y += 2.8;
        }
        // The signature area: a ruled line at its foot the signer writes on, with
        // the caption under it.
        y += 6.5;
        p.Line(4, y, SlipRight, y, 0.3, Hair);
        p.Text(4, y + 0.4, 36, "Signature · Date / time", 5.6, color: Mute);
        p.Text(4, y + 0.4, 72, "التوقيع · التاريخ", 6.2, rtl: true, align: "right", color: Mute);
        return y + 4.6;
    }

    // ── A4 / A5 layout ───────────────────────────────────────────────────────

    private static double Layout(Pen p, GatePassDto d,
        DateTimeOffset printedAt, string printedBy, double v, double bottom)
    {
        // Only gaps wrapped in S(…) grow with the stretch. Bare millimetre values, such as header
        // bands and label offsets, stay fixed.
        double S(double mm) => mm * v;
        double y = Top;   // resting position — keep the form home near the top

        // Letterhead: name on the left, a boxed title and the NO PRICES promise on
        // the right.
        p.Fit(12, y, 96, d.CompanyName ?? "", 13, 8.5, bold: true);
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
            p.Fit(12, y + 6, 96, d.CompanyNameAr!, 11, 8, color: Ink, rtl: true);
        var identification = string.Join(" · ", new[] { d.CompanyAddress }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (identification.Length > 0) p.Fit(12, y + 12.5, 96, identification, 7, 5.5, color: Mute);
        var contact = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(d.CompanyPhone) ? null : "Tel " + d.CompanyPhone,
            string.IsNullOrWhiteSpace(d.CompanyTrn) ? null : "TRN " + d.CompanyTrn
        }.Where(s => s != null));
        if (contact.Length > 0) p.Fit(12, y + 16.5, 96, contact, 7, 5.5, color: Mute);

        p.Text(100, y, 98, "GATE PASS / VEHICLE DELIVERY NOTE", 11.5, bold: true, align: "right");
        p.Text(100, y + 6, 98, "تصريح خروج / إشعار تسليم المركبة", 11, rtl: true, align: "right", bold: true);
        const double noPricesBoxW = 40;
        p.Rect(198 - noPricesBoxW, y + 12.5, noPricesBoxW, 5.6, 0.45);
        // The boxed promise: it must stay inside its box, so it shares one
        // baseline (7 Latin, 7.5 Arabic), the Arabic in the right half.
        p.Text(198 - noPricesBoxW + 1.5, y + 13.9, 17, "NO PRICES", 7, bold: true);
        p.Text(198 - noPricesBoxW + 18, y + 13.9, noPricesBoxW - 19.5, "بدون أسعار", 7.5, rtl: true, align: "right");
        // The letterhead always takes 22 mm, whether or not the Arabic name, address and contact
        // lines are present.
        y += 22;
        p.Line(12, y, 198, y, 1.4);
        y += S(3);

        var released = Local(d.ReleasedAt);
        // Each cell keeps its Latin and Arabic labels on one shared baseline, the
        // value below them.
        var cells = new (double W, string En, string Ar, string Value, double Size)[]
        {
            (50, "Gate Pass No", "رقم التصريح", d.GatePassNo, 14),
            (52, "Date & time out", "وقت الخروج", FormatDateTime(released), 10.5),
            (40, "Job No", "أمر العمل", d.JobNo, 10.5),
            (44, "Advisor", "المستشار", d.AdvisorName ?? "—", 10.5)
        };
        const double headerH = 11.5;
        p.Rect(12, y, 186, S(headerH), 0.45);
        double x = 12;
        foreach (var (cellW, en, ar, value, size) in cells)
        {
            // The index is found by value equality of the tuple. It is used to shade the first
            // cell and to skip the divider before it.
            var i = Array.IndexOf(cells, (cellW, en, ar, value, size));
            if (i == 0) p.Shade(12, y, cellW, S(headerH));   // the gate pass number, highlighted
            if (i > 0) p.Line(x, y, x, y + S(headerH), 0.45);
            p.Text(x + 1.5, y + S(1), cellW - 3, en, 6, bold: true, color: Mute);
            p.Text(x + 1.5, y + S(1), cellW - 3, ar, 6.5, rtl: true, align: "right", color: Mute);
            // Values start 4.6 mm (stretched) below the cell top, under the shared label baseline.
            p.Fit(x + 1.5, y + S(4.6), cellW - 3, value, size, 7, bold: true);
            x += cellW;
        }
        y += S(headerH) + S(3);

        const double halfW = 90;
        double rowH = S(6.2);
        var customerRows = new List<(string En, string Ar, string Value, bool Bold)>
        {
            ("Name", "الاسم", d.CustomerName ?? "—", false),
            ("Mobile", "الجوال", d.CustomerPhone ?? "—", false),
            ("Driver", "السائق", d.ReleasedToName, false)
        };
        // The driver's mobile row is added only when present. The customer's mobile always has a
        // row and shows "—" when empty.
        if (!string.IsNullOrWhiteSpace(d.ReleasedToPhone))
            customerRows.Add(("Driver mobile", "جوال السائق", d.ReleasedToPhone!, true));
        var year = d.ModelYear?.ToString(CultureInfo.InvariantCulture);
        var vehicleRows = new List<(string En, string Ar, string Value, bool Bold)>
        {
            ("Plate", "رقم اللوحة", d.PlateText ?? "—", true),
            ("Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model) ?? "—", false),
            ("Year / Colour", "السنة / اللون", Join(" / ", year, d.Colour) ?? "—", false),
            ("VIN", "رقم الشاصي", d.Vin ?? "—", true)
        };
        // Both blocks use the taller column's row count, so the Customer and Vehicle boxes are
        // always the same height.
        var rows = Math.Max(customerRows.Count, vehicleRows.Count);
        var blockH = 5.4 + rows * rowH;

        Section(p, 12, y, halfW, blockH, "Customer", "العميل");
        Section(p, 12 + halfW + 6, y, halfW, blockH, "Vehicle", "المركبة");

        FormRows(p, 12, y + 5.4, halfW, rowH, customerRows, v);
        FormRows(p, 12 + halfW + 6, y + 5.4, halfW, rowH, vehicleRows, v);
        y += blockH + S(3);

        const double inOutH = 13;
        const double wInOut = 186;
        // The widths 74.4 + 66.96 + 44.64 = 186 mm, which is 40 %, 36 % and 24 % of the row.
        var cellsH = new (double W, string En, string Ar, string Inval, string Outval)[]
        {
            (74.4, "Vehicle in / out", "دخول / خروج المركبة",
                FormatDateTime(ParseLocal(d.ReceivedAt) ?? ParseDate(d.JobDate)),
                FormatDateTime(released)),
            (66.96, "Odometer", "قراءة العداد", Km(d.OdometerIn), Km(d.OdometerOut)),
            (44.64, "Fuel", "الوقود", GatePassLabels.FuelText(d.FuelLevelIn), GatePassLabels.FuelText(d.FuelLevelOut))
        };
        const double inOutLeft = 12;
        p.Rect(inOutLeft, y, wInOut, S(inOutH), 0.45);
        x = inOutLeft;
        foreach (var (cellW, en, ar, inval, outval) in cellsH)
        {
            var i = Array.IndexOf(cellsH, (cellW, en, ar, inval, outval));
            if (i > 0) p.Line(x, y, x, y + S(inOutH), 0.45);
            p.Shade(x, y, cellW, 4.6);
            p.Text(x + 1.5, y + 0.9, cellW - 3, en, 6.5, bold: true);
            p.Text(x + 1.5, y + 0.9, cellW - 3, ar, 7, rtl: true, align: "right");
            // The hairline splits each cell into In and Out halves below its 4.6 mm header band.
            p.Line(x + cellW / 2, y + 4.6, x + cellW / 2, y + S(inOutH), 0.25, Hair);
            p.Text(x + 1.5, y + 4.6 + S(0.6), cellW / 2 - 3, "In", 5.5, bold: true, color: Mute);
            p.Text(x + 1.5, y + 4.6 + S(0.6), cellW / 2 - 3, "دخول", 6, rtl: true, align: "right", color: Mute);
            p.Text(x + 1.5, y + 4.6 + S(3.6), cellW / 2 - 3, inval, 8.5, bold: true);
            p.Text(x + cellW / 2 + 1.5, y + 4.6 + S(0.6), cellW / 2 - 3, "Out", 5.5, bold: true, color: Mute);
            p.Text(x + cellW / 2 + 1.5, y + 4.6 + S(0.6), cellW / 2 - 3, "خروج", 6, rtl: true, align: "right", color: Mute);
            p.Text(x + cellW / 2 + 1.5, y + 4.6 + S(3.6), cellW / 2 - 3, outval, 8.5, bold: true);
            x += cellW;
        }
        y += S(inOutH) + S(3);

        // Work done — two columns over the full width.
        var work = d.Work ?? [];
        var workShown = work.Take(MaxWorkLines).ToList();
        const int workCols = 2;
        // At least one row is reserved so an empty list still has room for the "—" placeholder.
        var workRows = Math.Max(1, (int)Math.Ceiling(workShown.Count / (double)workCols));
        var rowH2 = S(4.8);
        // The block height is its 5.4 mm header, plus the rows, plus one extra row when an
        // overflow line is needed, plus 1.5 mm of padding.
        var workH = 5.4 + workRows * rowH2 + (work.Count > workShown.Count ? rowH2 : 0) + 1.5;
        Section(p, 12, y, 186, workH, "Work done · no prices", "الأعمال المنجزة");
        if (workShown.Count == 0)
            p.Text(14, y + 6.8, 182, "—", 8.5, color: Mute);
        // Items fill the left column first, using ceiling division. For example, 7 items put 4 on
        // the left and 3 on the right.
        var perCol = (workShown.Count + workCols - 1) / workCols;
        for (var i = 0; i < workShown.Count; i++)
        {
            var col = i >= perCol ? 1 : 0;
            var row = i < perCol ? i : i - perCol;
            // Each column is 93 mm wide, with a 2 mm inset from its left edge.
            var colX = 12 + col * 93 + 2;
            var rowY = y + 6.2 + row * rowH2;
            p.Text(colX, rowY, 5, $"{i + 1}", 8, align: "right", color: Mute);
            p.Fit(colX + 6.5, rowY, 69, workShown[i].Description, 8.5, 6.5);
            p.Text(colX + 93 - 16.5, rowY, 12, workShown[i].Qty, 8.5, align: "right");
        }
        if (work.Count > workShown.Count)
            p.Text(14, y + 6.2 + workRows * rowH2, 182,
                $"+ {work.Count - workShown.Count} more (see the job card)", 7.5, color: Mute);
        // The centre divider is drawn only when there is at least one item, so an empty list shows
        // a single open box.
        if (workShown.Count > 0)
            p.Line(12 + 93, y + 5.4, 12 + 93, y + workH, 0.25, Hair);
        y += workH + S(3);

        // Checklist + accounts clearance, side by side.
        var checkItemsAll = d.Checklist ?? [];
        var checkItems = checkItemsAll.Take(MaxChecklistItems).ToList();
        var rowH3 = S(5);
        // The row count is the number of shown items (at least one, for the "—"), plus one row for
        // the "+ n more" line when items were cut.
        var checkRows = Math.Max(checkItems.Count, 1) + (checkItemsAll.Count > checkItems.Count ? 1 : 0);
        // The shared height never drops below 22 mm, or 24 mm when the block holds the longer
        // credit banner. Both minimums are stretched.
        var halfH = Math.Max(5.4 + checkRows * rowH3 + 2, S(d.IsOverride ? 24 : 22));

        Section(p, 12, y, halfW, halfH, "Release checklist · items returned", "قائمة التسليم");
        if (checkItems.Count == 0)
            p.Text(14, y + 6.8, halfW - 4, "—", 8.5, color: Mute);
        if (checkItemsAll.Count > checkItems.Count)
            p.Text(14, y + 6.6 + checkItems.Count * rowH3, halfW - 4,
                $"+ {checkItemsAll.Count - checkItems.Count} more", 7.5, color: Mute);
        for (var i = 0; i < checkItems.Count; i++)
        {
            var rowY = y + 6.6 + i * rowH3;
            p.Rect(14, rowY + 0.3, 3.2, 3.2, 0.4);      // tick box
            p.Line(14.6, rowY + 1.9, 15.4, rowY + 2.8, 0.6);   // draw tick
            p.Line(15.4, rowY + 2.8, 16.8, rowY + 0.7, 0.6);
            // The Arabic sits right-aligned in its own column at the block's
            // right edge.
            var ar = GatePassLabels.ChecklistItemAr(checkItems[i]);
            // When an Arabic label exists, English is limited to half the block's width and the
            // Arabic gets its own 38 mm column ending 2 mm inside the right edge.
            if (ar != null)
            {
                p.Fit(19, rowY, halfW * 0.5, checkItems[i], 8.5, 6.5);
                p.Fit(12 + halfW - 2 - 38, rowY,
                    38, ar, 8.5, 6.5, align: "right", rtl: true);
            }
            else
            {
                p.Fit(19, rowY, halfW - 9, checkItems[i], 8.5, 6.5);
            }
        }

        const double accX = 12 + halfW + 6;
        Section(p, accX, y, halfW, halfH, "Accounts clearance", "مخالصة الحسابات");
        if (!d.IsOverride)
        {
            // Centred vertically in the block.
            var boxY = y + 5.4 + (halfH - 5.4 - 9.5) / 2;
            p.Rect(accX + 8, boxY, halfW - 16, 9.5, 1.4);
            p.Text(accX + 8, boxY + 0.9, halfW - 16, "CLEARED", 11, bold: true, align: "center");
            p.Text(accX + 8, boxY + 5.1, halfW - 16, "تمت المخالصة", 8.5, rtl: true, align: "center");
        }
        else
        {
            // The credit banner with the approver's name, the Arabic banner under it.
            p.Fit(accX + 2, y + 6.8, halfW - 4, ("Released on credit — approved by " + d.OverrideByName).Trim(), 8, 6, bold: true);
            p.Text(accX + 2, y + 10.6, halfW - 4, "تسليم بالآجل", 8, rtl: true, align: "right");
            // A standing reason prints in words, with any typed text after it; an
            // "Other" reason prints as typed.
            var kind = GatePassLabels.OverrideReason(d.OverrideReasonCode);
            var reason = d.OverrideReasonCode != "OTHER" && kind is { } kindFound
                ? string.IsNullOrWhiteSpace(d.OverrideReason)
                    ? kindFound.En : kindFound.En + " — " + d.OverrideReason
                : d.OverrideReason ?? "";
            // At most two lines of reason under the banners.
            var reasonY = y + 15;
            foreach (var rl in p.Wrap(reason, halfW - 4, 8).Take(2))
            {
                p.Text(accX + 2, reasonY, halfW - 4, rl, 8);
                reasonY += 3.8;
            }
            // A standing reason also prints its Arabic translation.
            if (kind is { } found && d.OverrideReasonCode != "OTHER")
                p.Text(accX + 2, reasonY, halfW - 4, found.Ar, 7.5, rtl: true, align: "right", color: Mute);
        }
        y += halfH + S(3);

        // Remarks, the full width.
        var remarkLines = p.Wrap(d.Note ?? "", 182, 8.5).Take(3).ToList();
        // The remarks box is never shorter than 15 mm (stretched) and holds at most three wrapped
        // lines.
        var noteH = Math.Max(5.4 + Math.Max(1, remarkLines.Count) * 4.2 + 1.5, S(15));
        Section(p, 12, y, 186, noteH, "Remarks", "ملاحظات");
        if (remarkLines.Count == 0)
            p.Text(14, y + 6.8, 182, "—", 8.5, color: Mute);
        for (var i = 0; i < remarkLines.Count; i++)
            p.Text(14, y + 6.4 + i * 4.2, 182, remarkLines[i], 8.5);
        y += noteH + S(3);

        // The signature blocks fill the space down to `bottom`, less 11 mm for the footer and a 3
        // mm gap, with a minimum of 31 mm. In the dry run, bottom is 0, so they take exactly 31
        // mm.
        var targetY = bottom > 0 ? Math.Max(31, bottom - 11 - 3 - y) : 31.0;
        // These values are the widths of the three blocks. 52.2 + 52.2 + 69.6 + 2 × 6 mm gaps =
        // 186 mm.
        var sigHeights = new[] { 52.2, 52.2, 69.60 };
        var signatures = new (string En, string Ar, string Name, string? Statement, string? StatementAr)[]
        {
            ("Released by · Advisor", "سلّمها", d.ReleasedByName, null, null),
            ("Gate Security", "أمن البوابة", "", null, null),
            ("Received by · Customer / Driver", "استلمها", d.ReleasedToName,
                "I received the vehicle in good condition.", "استلمت المركبة بحالة جيدة.")
        };
        const double sigX = 12;
        // The signature line sits 13 mm above the foot of its block, so it moves down as the block
        // grows.
        var sigY = y + targetY - 13;
        var sigLeft = sigX;
        for (var i = 0; i < signatures.Length; i++)
        {
            var (en, ar, name, statement, statementAr) = signatures[i];
            var w = sigHeights[i];
            Section(p, sigLeft, y, w, targetY, en, ar);
            p.Text(sigLeft + 2, y + 6.6, 14, "Name", 6, bold: true, color: Mute);
            p.Fit(sigLeft + 17, y + 6.2, w - 19, name, 8.5, 6.5, bold: true);
            p.Line(sigLeft + 17, y + 10.2, sigLeft + w - 2, y + 10.2, 0.25, Hair);
            p.Text(sigLeft + 2, sigY - 3.6, 14, "Signature", 6, bold: true, color: Mute);
            p.Line(sigLeft + 17, sigY, sigLeft + w - 2, sigY, 0.25, Hair);
            if (statement != null)
            {
                p.Fit(sigLeft + 17, sigY - 7.2, w - 19, statement, 6.2, 5, color: Mute);
                p.Fit(sigLeft + 17, sigY - 4, w - 19, statementAr ?? "", 6.2, 5, color: Mute, align: "right", rtl: true);
            }
            p.Text(sigLeft + 2, y + targetY - 7.4, 14, "Date / time", 6, bold: true, color: Mute);
            // The Gate Security block leaves its date blank for handwriting. The other two print
            // the release time.
            p.Fit(sigLeft + 17, y + targetY - 7.6, w - 19, i == 1 ? "" : FormatDateTime(released), 8.5, 6.5);
            p.Line(sigLeft + 17, y + targetY - 3.4, sigLeft + w - 2, y + targetY - 3.4, 0.25, Hair);
            sigLeft += w + 6;
        }
        y += targetY + 3;

        p.Line(12, y, 198, y, 1);
        p.Text(12, y + 1.6, 115.32, "This gate pass carries no prices.", 8, bold: true);
        p.Text(12, y + 5.4, 115.32, "هذا التصريح لا يتضمن أي أسعار.", 8.5, bold: true, rtl: true);
        var printed = "Printed by Talroria Garage Pro · " + FormatDateTime(printedAt.ToLocalTime())
                       + (string.IsNullOrWhiteSpace(printedBy) ? "" : " · " + printedBy);
        // The right-hand footer text runs from 95.7 to 198 mm, and the no-prices text on the left
        // is limited to 115.32 mm.
        p.Text(95.7, y + 1.6, 102.30, printed, 6.5, align: "right", color: Mute);
        p.Text(95.7, y + 4.8, 102.30, "Page 1 of 1  " + d.GatePassNo + " · " + d.JobNo, 6.5, align: "right", color: Mute);
        // The returned y includes the 11 mm footer, which is what the stretch calculation measures
        // against.
        return y + 11;
    }

    /// <summary>A bordered form block with its header band.</summary>
    private static void Section(Pen p, double x, double y, double w, double h, string en, string ar)
    {
        // Every form block draws a 4.6 mm header band with a rule under it. Callers start their
        // content at y + 5.4 or lower.
        p.Rect(x, y, w, h, 0.45);
        p.Shade(x, y, w, 4.6);
        p.Line(x, y + 4.6, x + w, y + 4.6, 0.45);
        p.Text(x + 1.8, y + 0.9, w - 3.6, en.ToUpperInvariant(), 6.8, bold: true);
        p.Text(x + 1.8, y + 0.8, w - 3.6, ar, 7.5, bold: true, align: "right", rtl: true);
    }

    /// <summary>Renders <paramref name="rows"/> down a block's content area: the
    /// EN label on the left, the value beside it, the AR label right-aligned,
    /// dividers between rows. The first row's value is bold.</summary>
    private static void FormRows(Pen p, double x, double y, double w, double rowH,
        List<(string En, string Ar, string Value, bool Bold)> rows, double stretch)
    {
        // The row's text moves down with the stretch so it keeps to the middle of
        // its taller row.
        var gap = (stretch - 1) * 1.6;
        for (var i = 0; i < rows.Count; i++)
        {
            var rowY = y + i * rowH;
            if (i > 0) p.Line(x, rowY, x + w, rowY, 0.2, Hair);
            var (en, ar, value, _) = rows[i];
            p.Text(x + 1.8, rowY + 1.6 + gap, 22, en.ToUpperInvariant(), 5.8, bold: true, color: Mute);
            p.Text(x + 1.8, rowY + 1.4 + gap, w - 3.6, ar, 6.2, rtl: true, align: "right", color: Mute);
            // The value column starts 24 mm in and stops 20 mm short of the right edge, which
            // leaves room for the right-aligned Arabic label.
            p.Fit(x + 24, rowY + 1.2 + gap, w - 24 - 20, value, 8.8, 6.5, bold: i == 0);
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static string? Join(string sep, params string?[] parts)
    {
        var s = string.Join(sep, parts
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
        // Returns null when every part is blank, so callers can fall back to "—" or skip the row.
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Prints a thousands separator and up to two decimals, so 12345.5 becomes "12,345.5 km". A
    /// null value prints "—".
    /// </summary>
    private static string Km(decimal? value)
        => value is { } v ? v.ToString("#,0.##", CultureInfo.InvariantCulture) + " km" : "—";

    /// <summary>Parses an ISO timestamp (taken as UTC when it carries no offset)
    /// into local time; the current time when it cannot be parsed.</summary>
    private static DateTimeOffset Local(string iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime() : DateTimeOffset.Now;

    /// <summary>
    /// Unlike Local, a timestamp without an offset is read as local time. Blank or unparseable
    /// input returns null.
    /// </summary>
    private static DateTimeOffset? ParseLocal(string? iso)
        => !string.IsNullOrWhiteSpace(iso) && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var at)
            ? at.ToLocalTime() : null;

    /// <summary>
    /// The date is pinned to offset zero at midnight, so FormatDateTime prints it without a time.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? date)
        => !string.IsNullOrWhiteSpace(date) && DateTime.TryParse(date, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt)
            ? new DateTimeOffset(dt, TimeSpan.Zero) : null;

    /// <summary>
    /// Only midnight at offset zero prints as a date alone. A local midnight with a non-zero offset
    /// still shows "00:00".
    /// </summary>
    private static string FormatDateTime(DateTimeOffset? at)
        => at is not { } t ? "—" : t.TimeOfDay == TimeSpan.Zero && t.Offset == TimeSpan.Zero
            ? t.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
            : t.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture);

    // ── Text layout ──────────────────────────────────────────────────────────
    // Drawing primitives over the canvas: the top/left mm geometry the layout
    // uses, the mm-to-point conversion, and Fit with its shrink-then-cut rule.
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>Printer paper sizes this profile can be made to print on.</summary>
    public static readonly IReadOnlyList<string> Papers = ["A4", "A5", "80"];

    private static readonly Rgb Ink = new(0, 0, 0);
    private static readonly Rgb Mute = new(0.294, 0.333, 0.388);
    private static readonly Rgb Hair = new(0.612, 0.639, 0.686);
    private static readonly Rgb Fill = new(0.953, 0.957, 0.965);

    /// <summary>A drawing cursor over a <see cref="PdfCanvas"/> that speaks the
    /// form's coordinates: top/left mm, converted to the PDF's bottom-left points
    /// with the page's geometry scale applied — and as a dry run (no ops emitted)
    /// when <paramref name="dry"/> is set, for the measuring pass.</summary>
    private sealed class Pen(PdfCanvas c, double k, double pageH, bool dry = false)
    {
        /// <summary>
        /// The page scale k applies to the millimetre values before they are converted to points.
        /// On A5, 100 mm becomes 70.5 mm.
        /// </summary>
        private double X(double mm) => mm * k * Pt;
        /// <summary>
        /// PDF coordinates start at the bottom, so a top-down millimetre value is flipped. On A4,
        /// 10 mm from the top becomes 287 mm from the bottom.
        /// </summary>
        private double Y(double mm) => (pageH - mm * k) * Pt;

        public void Line(double x1, double y1, double x2, double y2, double w, Rgb? color = null)
        {
            if (!dry)
                c.StrokeLine(X(x1), Y(y1), X(x2), Y(y2), color ?? Ink, w * k);
        }

        public void Rect(double x, double y, double w, double h, double lw)
        {
            if (!dry) c.StrokeRect(X(x), Y(y + h), w * k * Pt, h * k * Pt, Ink, lw * k);
        }

        public void Shade(double x, double y, double w, double h)
        {
            // The fill is inset by 0.3 pt on each side so the band does not paint over the border
            // strokes around it.
            if (!dry) c.FillRect(X(x) + 0.3, Y(y + h) + 0.3, w * k * Pt - 0.6, h * k * Pt - 0.6, Fill);
        }

        public void Text(double x, double y, double w, string text, double size,
            bool bold = false, string align = "left", bool rtl = false, Rgb? color = null)
        {
            if (dry || string.IsNullOrEmpty(text)) return;
            // Text never goes below 5 pt. On A5, a 6 pt label scales to 4.2 pt and is raised to 5.
            var pt = Math.Max(size * k, 5);
            // y is a line's top; the baseline sits 0.82 of the font size below it.
            c.Text(X(x), Y(y) - pt * 0.82, w * k * Pt, text, pt, color ?? Ink, bold, align, rtl, loose: true);
        }

        /// <summary>
        /// Draws text on one line inside a cell: it shrinks in quarter points down
        /// to <paramref name="minSize"/>, and a value still too long is cut with an
        /// ellipsis so it never runs into the cell beside.
        /// </summary>
        public void Fit(double x, double y, double w, string text, double size, double minSize,
            bool bold = false, string align = "left", bool rtl = false, Rgb? color = null)
        {
            if (dry || string.IsNullOrWhiteSpace(text)) return;
            var advance = w * k * Pt;
            // The shrink floor is also held at 5 pt or more, so on A5 a minSize of 6 works out to
            // 5 pt rather than 4.2.
            var floor = Math.Max(minSize * k, 5);
            var pt = Math.Max(size * k, 5);
            var clipped = text.Trim();

            // Shrink a quarter-point at a time down to the floor.
            while (pt > floor && c.TextWidthPt(clipped, pt, rtl, bold, loose: true) > advance)
                pt = Math.Max(floor, pt - 0.25);
            if (c.TextWidthPt(clipped, pt, rtl, bold, loose: true) > advance)
            {
                // Cut at a CHARACTER, never mid-surrogate-pair: one emoji is two
                // UTF-16 units.
                var cut = clipped.Length;
                // The loop keeps at least one character, so even a very narrow cell prints
                // something followed by "…".
                while (cut > 1 && c.TextWidthPt(clipped[..cut].TrimEnd() + "…", pt, rtl, bold, loose: true) > advance)
                {
                    cut--;
                    // Stepping back over the high half of a surrogate pair as well keeps the cut
                    // off the middle of a character.
                    if (cut > 0 && char.IsHighSurrogate(clipped[cut - 1])) cut--;
                }
                clipped = clipped[..cut].TrimEnd() + "…";
            }
            c.Text(X(x), Y(y) - pt * 0.82, advance, clipped, pt, color ?? Ink, bold, align, rtl, loose: true);
        }

        /// <summary>
        /// Word-wraps <paramref name="text"/> to fit a cell at this font size and
        /// returns the lines in top-to-bottom reading order.
        /// </summary>
        public List<string> Wrap(string text, double w, double size)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return lines;
            var pt = Math.Max(size * k, 5);
            var limit = w * k * Pt;

            // An author's own line break is part of the text, not whitespace: each
            // paragraph starts on its own row.
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = "";
                // Repeated spaces collapse to one. Tabs and other whitespace stay inside words.
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    // A single word wider than the limit still gets its own line. It is not broken
                    // up.
                    if (line.Length > 0
                        && c.TextWidthPt(candidate, pt, rtl: false, bold: false, loose: true) > limit)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }
    }
}
