/*
 * Renders a garage job sheet into PDF bytes. It produces either a one-page intake/enquiry sheet or
 * workshop job card, or a workshop job card that flows over several pages. Render stores the
 * chosen copy's format and the document in thread-static fields, and RenderCore then picks a path.
 * Detailed cards and A5 workshop copies go to RenderFlow, which runs FlowLayout twice through a
 * Pen: a dry pass that counts pages, then a drawing pass. Every other sheet tries a ladder of Caps
 * on dry pens until Layout ends above PageBottom, then draws once with those caps. All block
 * helpers draw in millimetres measured from the top-left and read their page geometry from the
 * thread-static Metrics, so they only work during a render call.
 */
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Printing;

/// <summary>
/// The customer-signed intake / enquiry sheet and the workshop copy of the job card, on A4 or A5.
///
/// Neither carries a price: not the advised price, not a repair cost, not the total promised,
/// not the VAT figure.
///
/// The detailed job card and the A5 workshop copy flow over as many pages as they need; every
/// other sheet is fitted to one page by trimming its lists.
/// </summary>
public static class JobSheetPdf
{
    /// <summary>
    /// Paired English and Arabic labels. Each En text prints beside its Ar partner, with the Arabic
    /// drawn right-aligned in right-to-left mode.
    /// </summary>
    private const string IssuedEn = "Parts and materials issued";
    private const string IssuedAr = "القطع والمواد المصروفة";
    private const string TechniciansHoursEn = "Technicians & hours";
    private const string TechniciansHoursAr = "الفنيون والساعات";
    private const string CodeEn = "Code";
    private const string CodeAr = "الرمز";
    private const string DescriptionEn = "Description";
    private const string DescriptionAr = "الوصف";
    private const string HoursEn = "Hours";
    private const string HoursAr = "الساعات";
    private const string TakenEn = "Taken";
    private const string TakenAr = "مصروف";
    private const string FromEn = "From";
    private const string FromAr = "المصدر";
    private const string TechnicianEn = "Technician";
    private const string TechnicianAr = "الفني";
    private const string LinesEn = "Lines";
    private const string LinesAr = "البنود";
    private const string PlannedEn = "Planned hrs";
    private const string PlannedAr = "الساعات المخططة";
    private const string ClockedEn = "Clocked hrs";
    private const string ClockedAr = "الساعات الفعلية";
    private const string NoneEn = "None";
    private const string NoneAr = "لا يوجد";
    private const string ContinuedEn = "continued";
    private const string ContinuedAr = "تابع";
    private const string CheckOutEn = "Check-out";
    private const string CheckOutAr = "وقت التسليم";
    private const string CheckInEn = "Check-in";
    private const string CheckInAr = "وقت الاستلام";
    private const string NotYetEn = "Not yet";
    private const string NotYetAr = "لم يتم بعد";
    private const string OdometerOutEn = "Odometer out";
    private const string OdometerOutAr = "العداد عند التسليم";
    private const string FuelOutEn = "Fuel in / out";
    private const string FuelOutAr = "الوقود دخول / خروج";
    private const string BayEn = "Branch / Bay";
    private const string BayAr = "الفرع / المحطة";
    private const string TakenByEn = "Received by";
    private const string TakenByAr = "المستلم";
    private const string AdvisorSignEn = "Advisor";
    private const string AdvisorSignAr = "مستشار الخدمة";
    private const string WarrantyEn = "Warranty";
    private const string WarrantyAr = "الضمان";
    private const string TrnEn = "TRN";
    private const string TrnAr = "الرقم الضريبي";

    /// <summary>Points per millimetre.</summary>
    private const double Pt = 2.834645669291339;
    /// <summary>
    /// Height in millimetres kept for the footer above PageBottom. PageFooter draws its rule at
    /// PageBottom minus this height, Layout returns y plus this height, and Flow stops content 2 mm
    /// above it.
    /// </summary>
    private const double FooterH = 11;

    /// <summary>
    /// Geometry for the render in progress on this thread. Only RenderFlow sets it, and it clears
    /// it in a finally block; while it is null, M falls back to A4. The single-page path therefore
    /// lays out A5 sheets in A4 millimetres and lets the Pen scale shrink them.
    /// </summary>
    [ThreadStatic] private static Metrics? _metrics;
    /// <summary>
    /// Date and number format of the chosen copy, set by Render and null when the document has no
    /// Choice. While it is null, FormatDateTime, FormatDate and Num fall back to invariant
    /// dd-MMM-yyyy output with Western digits.
    /// </summary>
    [ThreadStatic] private static Fmt? _fmt;
    /// <summary>
    /// The document being rendered, read by SectionRow and LineRow to decide whether technician
    /// names print. Outside a Render call it is null, and those rows then print the names.
    /// </summary>
    [ThreadStatic] private static JobSheetDto? _current;

    /// <summary>
    /// RenderCore only compares the paper against "A5", ignoring case; any other value renders on
    /// A4.
    /// </summary>
    public static readonly IReadOnlyList<string> Papers = GatePassPdf.Papers;

    /// <summary>
    /// Ink is the default for strokes and text, Mute greys labels and stamps, Hair colours the thin
    /// row rules, and Fill is the background that Shade paints.
    /// </summary>
    private static readonly Rgb Ink = new(0, 0, 0);
    private static readonly Rgb Mute = new(0.294, 0.333, 0.388);
    private static readonly Rgb Hair = new(0.612, 0.639, 0.686);
    private static readonly Rgb Fill = new(0.953, 0.957, 0.965);

    /// <summary>
    /// True only for the workshop copy (Kind "FLOOR") whose chosen variant is "detailed", in any
    /// case; a null Choice gives false. This flag sends the card down the flowed path and splits
    /// its lines into per-kind sections.
    /// </summary>
    internal static bool IsDetailed(JobSheetDto d) =>
        d.Kind == "FLOOR" && string.Equals(d.Choice?.Variant, "detailed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Page size is in millimetres: 148 × 210 for A5, 210 × 297 otherwise. Both pens use scale 1
    /// because the metrics are already in page millimetres. The finally block clears _metrics even
    /// when layout throws.
    /// </summary>
    private static byte[] RenderFlow(JobSheetDto d, bool a5, DateTimeOffset printedAt, TimeZoneInfo tz)
    {
        double wmm = a5 ? 148 : 210, hmm = a5 ? 210 : 297;
        // Must be set before either pass, because Left, Width, PageBottom and the A5 switches
        // inside the helpers all read it through M.
        _metrics = a5 ? A5Metrics : A4Metrics;
        try
        {
            // Two passes, sized by the layout itself rather than by a guess at how many lines fit:
            // the dry pass counts the pages, the second draws them with the page total known.
            var m = new Pen(new PdfCanvas(wmm * Pt, hmm * Pt), 1, hmm, dry: true);
            // The sizing pass gets a total of 0. Its Flow still turns pages through Need, so
            // m.Pages ends up holding the count of pages.
            FlowLayout(m, d, printedAt, tz, 0);
            var canvas = new PdfCanvas(wmm * Pt, hmm * Pt);
            // The drawing pass repeats the same layout on a fresh canvas, now with the page total,
            // so each footer can print "of N".
            FlowLayout(new Pen(canvas, 1, hmm, dry: false), d, printedAt, tz, m.Pages);
            return canvas.Build();
        }
        finally { _metrics = null; }
    }

    /// <summary>
    /// Draws the footer band in the FooterH strip above PageBottom. On the left half is a bilingual
    /// note; on the right 60% are the print stamp, shrunk down to 5 pt if needed, and the page
    /// line.
    /// </summary>
    private static void PageFooter(Pen p, JobSheetDto d, DateTimeOffset printedAt, TimeZoneInfo tz,
        int page, int total)
    {
        double y = PageBottom - FooterH;
        p.Line(Left, y, Right, y, 1);
        p.Text(Left, y + 1.6, Width * .5, "This sheet carries no prices.", 8, bold: true);
        p.Text(Left, y + 5.4, Width * .5, "هذه الورقة لا تتضمن أي أسعار.", 8.5, bold: true, rtl: true);
        // The print time is converted into the chosen zone and formatted in invariant culture. The
        // printer's name is added only when it is not blank.
        var stamp = "Printed by Talroria Garage Pro · " + TimeZoneInfo.ConvertTime(printedAt, tz)
            .ToString("dd-MMM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            + (string.IsNullOrWhiteSpace(d.PrintedBy) ? "" : " · " + d.PrintedBy);
        p.Fit(Left + Width * .40, y + 1.6, Width * .60, stamp, 7, 5, align: "right", color: Mute);
        // Math.Max covers the sizing pass, where total is 0. For example, page 3 with total 0
        // prints "Page 3 of 3" rather than "of 0".
        p.Text(Left + Width * .40, y + 4.8, Width * .60,
            $"Page {page} of {Math.Max(total, page)}  {d.JobNo}", 7, align: "right", color: Mute);
    }

    /// <summary>One copy, flowed down however many pages it needs.</summary>
    private static void FlowLayout(Pen p, JobSheetDto d, DateTimeOffset printedAt, TimeZoneInfo tz, int total)
    {
        // Flow carries the running Y and turns pages through Need. It starts below whichever
        // header fits the paper: the compact A5 head or the full A4 one.
        var f = new Flow(p, d, printedAt, tz, total);
        f.Y = M.A5 ? DrawHeadA5(p, d, tz, Top) : DrawHead(p, d, tz, Top);

        // The detailed card splits the lines into up to four sections in a fixed order.
        if (IsDetailed(d))
        {
            // One section per line kind: services, then labour, then parts, then the rest.
            foreach (GarageLineKind kind in new[] {
                GarageLineKind.Service, GarageLineKind.Labour, GarageLineKind.Part, GarageLineKind.Other })
            {
                // A line lands in a kind's section only when its Section string equals that kind's
                // key exactly, with case-sensitive ordinal comparison.
                var ofKind = d.Lines.Where(l => string.Equals(
                    l.Section, GarageLineKinds.Key(kind), StringComparison.Ordinal)).ToList();
                // Kinds with no matching lines are skipped entirely, so no empty title bar is
                // drawn.
                if (ofKind.Count > 0) WorkSection(p, f, kind, true,
                    GarageLineKinds.LabelEn(kind), GarageLineKinds.LabelAr(kind), ofKind);
            }
        }
        else if (d.Lines.Count > 0)
            WorkSection(p, f, GarageLineKind.Service, false, "Work to do · no prices", "الأعمال المطلوبة", d.Lines);

        // A job with no lines still gets the work box, showing a dash. Need asks for 14 mm, the
        // box is 10 mm tall, and Y moves 13 mm, which leaves a 3 mm gap.
        if (d.Lines.Count == 0)
        {
            f.Need(14);
            Section(p, Left, f.Y, Width, 10, "Work to do · no prices", "الأعمال المطلوبة");
            p.Text(Left + 2, f.Y + 6.4, Width - 4, "—", 8.5, color: Mute);
            f.Y += 13;
        }

        // The issued parts and the technician-hours tables print only on the detailed card. The
        // technicians table also depends on the copy's show flag.
        if (IsDetailed(d))
        {
            IssuedBlock(p, f, d);
            if (On(d, "technicians")) TechniciansBlock(p, f, d);
        }

        // Complaints and inspection are drawn as single fixed-height boxes, not flowed row by row.
        // Each box is measured on a dry pen first, so the whole box, or at least 40 mm, moves to a
        // new page when it will not fit.
        f.Need(Math.Max(40, DrawComplaints(new Pen(new PdfCanvas(1, 1), 1, 1, dry: true), d, 0, 12)));
        // The real draw starts at the current Y and returns the position below the box, including
        // its 3 mm gap.
        f.Y = DrawComplaints(p, d, f.Y, 12);
        // Inspection is measured the same way, capped at four note lines and twelve findings.
        f.Need(Math.Max(40, DrawInspection(new Pen(new PdfCanvas(1, 1), 1, 1, dry: true), d, 0, noteCap: 4, findingCap: 12)));
        f.Y = DrawInspection(p, d, f.Y, noteCap: 4, findingCap: 12);

        // Warranty, terms, release line and signatures go above the two workshop blocks, and they
        // move to a page of their own rather than split across the foot of a nearly-full one.
        double extrasH = DrawSignOffExtras(new Pen(new PdfCanvas(1, 1), 1, 1, dry: true), d, 0);
        // Reserves the extras, the 24 mm workshop blocks drawn next, and 4 mm more, so the extras
        // and the two blocks turn over together and share a page.
        f.Need(extrasH + 24 + 4);
        f.Y = DrawSignOffExtras(p, d, f.Y);

        // Two equal blocks with a 6 mm gutter. On A4 the width is 186, so each block is (186 − 6)
        // / 2 = 90 mm.
        var blocks = new (double W, string En, string Ar)[] {
            ((Width - 6) / 2, "Workshop supervisor", "مشرف الورشة"),
            ((Width - 6) / 2, "Quality check", "فحص الجودة") };
        double bx = Left;
        foreach (var blk in blocks)
        {
            Section(p, bx, f.Y, blk.W, 24, blk.En, blk.Ar);
            // Name sits near the top of the 24 mm box; the signature and date rules sit 11.5 mm
            // and 4.6 mm above its bottom edge.
            double nm = f.Y + 6.6, sg = f.Y + 24 - 11.5, dt = f.Y + 24 - 4.6;
            // Larger labels on A5, where Pen.Text would in any case raise anything smaller than
            // 6.5 pt to that size.
            int lbl = M.A5 ? 7 : 6;
            p.Text(bx + 2, nm, 14, "Name", lbl, bold: true, color: Mute);
            p.Line(bx + 17, nm + 3.6, bx + blk.W - 2, nm + 3.6, 0.25, Hair);
            p.Text(bx + 2, sg - 3.4, 16, "Signature", lbl, bold: true, color: Mute);
            p.Line(bx + 17, sg, bx + blk.W - 2, sg, 0.25, Hair);
            p.Text(bx + 2, dt - 3.4, 14, "Date", lbl, bold: true, color: Mute);
            p.Line(bx + 17, dt, bx + blk.W - 2, dt, 0.25, Hair);
            bx += blk.W + 6;
        }

        // Closes the last page with its own footer. Earlier pages were closed by Flow.NewPage as
        // it turned over.
        PageFooter(p, d, printedAt, tz, p.Pages, total);
    }

    /// <summary>
    /// Compact A5 header, stacked from top to bottom: company block, captions, badges, meta strip,
    /// customer and vehicle boxes, and intake strip. It returns the Y 3 mm below the strip.
    /// </summary>
    private static double DrawHeadA5(Pen p, JobSheetDto d, TimeZoneInfo tz, double y)
    {
        // The company block is 66 mm wide. On A5, Fit's own floor of 8 pt applies, whatever
        // minimum is passed here.
        p.Fit(Left, y, 66, d.CompanyName ?? "", 11.5, 8.5, bold: true);
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
            p.Fit(Left, y + 5, 66, d.CompanyNameAr, 10, 8, rtl: true);
        if (!string.IsNullOrWhiteSpace(d.CompanyAddress))
            p.Fit(Left, y + 10, 66, d.CompanyAddress, 8, 8, color: Mute);
        if (!string.IsNullOrWhiteSpace(d.CompanyPhone))
            p.Fit(Left, y + 14, 66, "Tel " + d.CompanyPhone, 8, 8, color: Mute);

        double sx = Left + 66 + 2;
        p.Text(sx, y, Right - sx, "JOB CARD · WORKSHOP COPY", 9.5, bold: true, align: "right");
        p.Text(sx, y + 5, Right - sx, "بطاقة العمل · نسخة الورشة", 9.5, bold: true, rtl: true, align: "right");

        // The no-prices badge is 36 mm wide and sits flush with the right margin.
        p.Rect(Right - 36, y + 11.5, 36, 5.4, 0.45);
        p.Text(Right - 36 + 1.2, y + 12.8, 16, "NO PRICES", 7, bold: true);
        p.Text(Right - 36 + 16, y + 12.8, 18.8, "بدون أسعار", 7, rtl: true, align: "right");
        if (d.Cancelled)
        {
            // The cancelled stamp is 34 mm wide and sits 3 mm to the left of the badge.
            double cx = Right - 36 - 3 - 34;
            p.Rect(cx, y + 11.2, 34, 6, 1.2);
            p.Text(cx + 1.5, y + 12.3, 22, "CANCELLED", 9, bold: true);
            p.Text(cx + 22, y + 12.5, 10.5, "ملغى", 8.5, bold: true, rtl: true, align: "right");
        }
        y += 19;
        p.Line(Left, y, Right, y, 1.4);
        y += 2.5;

        // On A5 the meta strip leaves out the job date cell. The remaining cells are stretched
        // across the full width.
        var meta = MetaCells(d, tz, a5: true);
        p.Rect(Left, y, Width, 11.5, 0.45);
        double mx = Left;
        for (int i = 0; i < meta.Length; i++)
        {
            var c = meta[i];
            // Only the first cell, which holds the job number, is shaded.
            if (i == 0) p.Shade(Left, y, c.W, 11.5);
            if (i > 0) p.Line(mx, y, mx, y + 11.5, 0.45);
            p.Text(mx + 1.5, y + .9, c.W - 3, c.En, 6.5, bold: true, color: Mute);
            p.Text(mx + 1.5, y + .8, c.W - 3, c.Ar, 6.5, rtl: true, align: "right", color: Mute);
            p.Fit(mx + 1.5, y + 4.6, c.W - 3, c.Value, c.Size, 8, bold: true);
            mx += c.W;
        }
        y += 14;

        double bw = (Width - 4) / 2;
        // The name falls back to the Arabic name, then to a dash.
        var cust = new List<Row> { new("Name", "الاسم", d.CustomerName ?? d.CustomerNameAr ?? "—") };
        cust.Add(new Row("Mobile", "الجوال", d.CustomerPhone ?? "—"));
        if (TrnValue(d) is { } custTrn) cust.Add(new Row(TrnEn, TrnAr, custTrn));
        // A5 puts the driver's name and mobile on one row, joined by two spaces. A4 uses two rows.
        if (d.DriverName is not null || d.DriverMobile is not null)
            cust.Add(new Row("Driver", "السائق", Join("  ", d.DriverName, d.DriverMobile) ?? "—"));
        string? yr = d.ModelYear?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var veh = new List<Row>
        {
            new("Plate", "رقم اللوحة", d.PlateText ?? "—"),
            new("Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model, yr, d.Colour) ?? "—"),
        };
        // The engine number appears on A5 only inside the VIN row, so hiding the VIN also hides
        // the engine number here.
        if (On(d, "vin")) veh.Add(new Row("VIN", "رقم الشاصي",
            Join("  ·  ", d.Vin, d.EngineNo) ?? "—"));

        // The rows sit 8.2 mm apart, with the label on top and the value below; the first value is
        // bold. Captured y and bw place them.
        void Stack(double x, List<Row> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                double cy = y + 5.4 + i * 8.2;
                if (i > 0) p.Line(x, cy, x + bw, cy, 0.2, Hair);
                p.Text(x + 1.8, cy + .7, bw * .5, list[i].En.ToUpperInvariant(), 6, bold: true, color: Mute);
                p.Text(x + 1.8, cy + .6, bw - 3.6, list[i].Ar, 6.5, rtl: true, align: "right", color: Mute);
                p.Fit(x + 1.8, cy + 3.3, bw - 3.6, list[i].Value, 9, 8, bold: i == 0, rtl: list[i].Rtl);
            }
        }

        // Both boxes take the height of the longer list. For example, 3 customer rows against 2
        // vehicle rows give 5.4 + 3 × 8.2 = 30 mm each.
        int rowsN = Math.Max(cust.Count, veh.Count);
        double boxH = 5.4 + rowsN * 8.2;
        Section(p, Left, y, bw, boxH, "Customer", "العميل");
        Section(p, Left + bw + 4, y, bw, boxH, "Vehicle", "المركبة");
        Stack(Left, cust);
        Stack(Left + bw + 4, veh);
        y += boxH + 2.5;

        // Intake values get two label lines a cell on A5, so the strip is taller than on A4.
        var aged = IntakeParts(d);
        p.Rect(Left, y, Width, 16.5, 0.45);
        double ix = Left;
        for (int i = 0; i < aged.Length; i++)
        {
            var c = aged[i];
            if (i > 0) p.Line(ix, y, ix, y + 16.5, 0.45);
            // Each cell's 8.4 mm shaded band holds the English and the Arabic label on separate
            // lines. The value sits below the band, at 10.2 mm.
            p.Shade(ix, y, c.W, 8.4);
            p.Text(ix + 1.5, y + .9, c.W - 3, c.En, 7, bold: true);
            p.Text(ix + 1.5, y + 4.4, c.W - 3, c.Ar, 7, rtl: true, align: "right");
            DrawIntakeValue(p, d, ix + 1.5, y + 10.2, c.W - 3, c.Kind, a5: true);
            ix += c.W;
        }
        // The strip is 16.5 mm tall, followed by a 3 mm gap.
        return y + 16.5 + 3;
    }

    /// <summary>
    /// Shares of the printable width, applied and then closed on the last so a rounded column
    /// cannot strand a strip of white. Built per section because the detailed job card's
    /// sections take different columns.
    /// </summary>
    private static (double W, string En, string Ar)[] Shares(params (double Share, string En, string Ar)[] shares)
    {
        var cols = new (double W, string En, string Ar)[shares.Length];
        double used = 0;
        for (int i = 0; i < shares.Length; i++)
        {
            // The last share is never multiplied; that column takes whatever width is left.
            // Example for A4 labour (Width 186): 8.37 + 63.24 + 18.6 + 26.04 + 31.62 + 16.74 =
            // 164.61, so Checked gets 21.39 mm.
            double w = i == shares.Length - 1 ? Width - used : Math.Round(shares[i].Share * Width, 2);
            cols[i] = (w, shares[i].En, shares[i].Ar);
            used += w;
        }
        return cols;
    }

    /// <summary>
    /// Column set for one section of the work table. <paramref name="sections"/> is false when
    /// the lines print as one merged list. Labour shows hours in place of the quantity; parts
    /// show the item code and a Taken tick.
    /// </summary>
    private static (double W, string En, string Ar)[] SectionColumns(GarageLineKind kind, bool sections)
    {
        // A5 gives the From and Done or Taken columns a larger share of the narrower page, and
        // narrows the description to make room.
        bool a5 = M.A5;
        // The labour section swaps Qty for Hours; its columns end with the Done and Checked tick
        // columns.
        if (sections && kind == GarageLineKind.Labour)
            return Shares(
                (0.045, "#", ""), (a5 ? 0.27 : 0.34, DescriptionEn, DescriptionAr), (a5 ? 0.09 : 0.1, HoursEn, HoursAr),
                (a5 ? 0.19 : 0.14, FromEn, FromAr), (0.17, "Technicians", "الفنيون"),
                (a5 ? 0.115 : 0.09, "Done", "تم"), (1.0, "Checked", "فُحص"));
        // The parts section puts Code before Description, which moves the description to index 2,
        // and uses Taken in place of Done.
        if (sections && kind == GarageLineKind.Part)
            return Shares(
                (0.045, "#", ""), (0.13, CodeEn, CodeAr), (a5 ? 0.24 : 0.31, DescriptionEn, DescriptionAr),
                (0.1, "Qty", "الكمية"), (a5 ? 0.19 : 0.14, FromEn, FromAr),
                (a5 ? 0.115 : 0.13, TakenEn, TakenAr), (1.0, "Checked", "فُحص"));
        // Used for the merged list and for the Service and Other sections.
        return Shares(
            (0.045, "#", ""), (a5 ? 0.3 : 0.41, DescriptionEn, DescriptionAr), (0.1, "Qty", "الكمية"),
            (a5 ? 0.19 : 0.15, FromEn, FromAr), (a5 ? 0.17 : 0.15, "Technicians", "الفنيون"),
            (a5 ? 0.115 : 0.09, "Done", "تم"), (1.0, "Checked", "فُحص"));
    }

    /// <summary>
    /// One work section flowed onto pages: a title bar, the column heads, the approved lines with
    /// their tick boxes, then the lines still waiting for approval under a warning strip, and a
    /// line count at the foot. The title bar repeats, marked as continued, on every new page.
    /// </summary>
    private static void WorkSection(Pen p, Flow f, GarageLineKind kind, bool sections, string title,
        string titleAr, List<JobSheetLineDto> lines)
    {
        // Column order here has to match the order in which SectionRow draws its cells.
        var cols = SectionColumns(kind, sections);
        int descCol = sections && kind == GarageLineKind.Part ? 2 : 1;
        // Any status other than "WAITING", including null, counts as approved. Only "WAITING"
        // lines go under the warning strip.
        var active = lines.Where(l => l.Status != "WAITING").ToList();
        var carded = lines.Where(l => l.Status == "WAITING").ToList();

        // Draws the 4.8 mm title bar followed by the column heads, moving Y down 9.8 mm in total.
        // When continued is true, both titles get the continued suffix.
        void Bar(bool continued)
        {
            p.Rect(Left, f.Y, Width, 4.8, 0.45);
            p.Shade(Left, f.Y, Width, 4.8);
            p.Text(Left + 1.8, f.Y + 1, Width * .6,
                continued ? title.ToUpperInvariant() + " (" + ContinuedEn + ")" : title.ToUpperInvariant(), 7.2, bold: true);
            p.Text(Left + 1.8, f.Y + .9, Width - 3.6,
                continued ? titleAr + " (" + ContinuedAr + ")" : titleAr, 7.8, bold: true, align: "right", rtl: true);
            f.Y += 4.8;
            HeaderRow(p, f.Y, cols);
            f.Y += 5;
        }

        void Rows(List<JobSheetLineDto> set, bool boxes)
        {
            foreach (var l in set)
            {
                // The description is wrapped at its column width minus 3 mm padding, at the 8.5 pt
                // row size.
                var text = p.Wrap(l.Description, cols[descCol].W - 3, 8.5);
                // A row shows one or two description lines. If the text wraps to three lines, n is
                // 2 and the second line ends with " …".
                int n = Math.Min(2, Math.Max(1, text.Count));
                var shown = text.Take(n).Select((t, i) => i == n - 1 && text.Count > n ? t + " …" : t).ToList();
                double rowH = n == 1 ? 5.2 : 9.4;
                // The extra 1.5 mm keeps a row clear of the footer margin. If Need turns the page,
                // the bar is repeated so the row lands under column heads.
                if (f.Need(rowH + 1.5)) Bar(true);
                SectionRow(p, f.Y, cols, kind, sections, l, boxes, shown, descCol);
                p.Line(Left, f.Y + rowH - .6, Right, f.Y + rowH - .6, 0.2, Hair);
                f.Y += rowH;
            }
        }

        // Reserves 21.6 mm: 9.8 mm for the bar and its heads, and the rest for the first rows on
        // the same page.
        f.Need(21.6);
        Bar(false);
        Rows(active, true);
        if (carded.Count > 0)
        {
            // The warning strip and at least one row need 11.1 mm. If the page turns first, the
            // bar repeats above the strip.
            if (f.Need(11.1)) Bar(true);
            p.Shade(Left, f.Y - .4, Width, 4.4);
            p.Text(Left + 2, f.Y + .2, Width / 2, "Not approved yet: do not start".ToUpperInvariant(), 7, bold: true);
            p.Text(Left + Width / 2, f.Y + .1, Width / 2 - 2, "لم تتم الموافقة بعد: لا تبدأ", 7.5, bold: true, rtl: true, align: "right");
            f.Y += 5;
            Rows(carded, false);
        }

        f.Need(6);
        // The count covers every line in the section, waiting lines included.
        string summary = $"{lines.Count} {(lines.Count == 1 ? "line" : "lines")}";
        if (sections && kind == GarageLineKind.Labour)
        {
            // Hours are parsed in invariant culture; a null or unparsable value counts as 0. For
            // example, "1.5", "2" and "x" add up to 3.5. The total prints only when it is above 0,
            // with trailing zeros trimmed.
            decimal hours = lines.Sum(l => decimal.TryParse(l.Hours, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 0m);
            if (hours > 0)
                summary += " · " + HoursEn.ToLowerInvariant() + ": "
                    + hours.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }
        p.Text(Left, f.Y + .6, Width, summary, 7.5, align: "right", color: Mute);
        f.Y += 6.2;
    }

    /// <summary>
    /// Draws one row at ty. The local helpers advance a shared x by each column's width, so the
    /// calls must follow the column order of SectionColumns.
    /// </summary>
    private static void SectionRow(Pen p, double ty, (double W, string En, string Ar)[] cols, GarageLineKind kind,
        bool sections, JobSheetLineDto l, bool boxes, List<string> description, int descCol)
    {
        double x = Left;

        void Cell(int i, string? text, double size = 8.5, bool bold = false, Rgb? color = null, string align = "left")
        {
            // The minimum size passed in is 8 on A5 and 6 elsewhere. On A5, Fit applies its own 8
            // pt floor in any case.
            p.Fit(x + 1.5, ty, cols[i].W - 3, text, size, M.A5 ? 8 : 6, bold, align, false, color);
            x += cols[i].W;
        }

        void Description(int i)
        {
            // Up to two description lines, set 4.2 mm apart. This matches the 9.4 mm row height
            // used by WorkSection.
            for (int k = 0; k < description.Count; k++)
                p.Fit(x + 1.5, ty + k * 4.2, cols[i].W - 3, description[k], 8.5, M.A5 ? 8 : 6);
            x += cols[i].W;
        }

        void Box(int i)
        {
            // The 3.4 mm tick box is centred in its column. Waiting rows still advance x but draw
            // no box.
            if (boxes) p.Rect(x + (cols[i].W - 3.4) / 2, ty + .2, 3.4, 3.4, 0.4);
            x += cols[i].W;
        }

        // The quantity carries its unit only when a unit is set.
        string qty = l.Uom is null ? l.Qty : l.Qty + " " + l.Uom;
        Cell(0, l.LineNo.ToString(System.Globalization.CultureInfo.InvariantCulture), 8, color: Mute, align: "right");
        if (sections && kind == GarageLineKind.Part)
        {
            Cell(1, l.ItemCode ?? "", 8, color: Mute);
            Description(descCol);
            Cell(3, qty);
            Cell(4, l.Origin, 8, color: Mute);
            Box(5);
            Box(6);
            return;
        }
        Description(descCol);
        // Labour rows show the line's hours, falling back to the quantity when hours are null.
        Cell(2, sections && kind == GarageLineKind.Labour ? l.Hours ?? qty : qty);
        Cell(3, l.Origin, 8, color: Mute);
        // Technician names are left blank when the chosen copy hides the technicians row.
        Cell(4, _current is null || On(_current, "technicians") ? (l.Technicians ?? "") : "", 8);
        Box(5);
        Box(6);
    }

    /// <summary>
    /// A plain table flowed onto pages: as many rows as the page has room for, then the rest
    /// under a continued heading on the next page.
    /// </summary>
    private static void TableBlock(Pen p, Flow f, string en, string ar, (double W, string En, string Ar)[] cols,
        int count, Action<int> row)
    {
        int done = 0;
        bool first = true;
        do
        {
            // 18.4 mm covers the 10.4 mm heading, one 5 mm row and the 3 mm gap after the table.
            f.Need(18.4);
            // Rows are 5 mm each after the heading and gap. For example, with 40 mm remaining,
            // floor((40 − 13.4) / 5) = 5 rows fit. At least 1 row is taken even when none fit.
            int fit = Math.Max(1, (int)Math.Floor((f.Remaining - 10.4 - 3) / 5));
            // Taking at least 1 lets an empty table still draw its "None" line inside a box sized
            // for one row.
            int take = Math.Min(Math.Max(count - done, 1), fit);
            // The box is sized to the rows taken on this page, plus 1.5 mm of bottom padding.
            Section(p, Left, f.Y, Width, 10.4 + take * 5 + 1.5,
                first ? en : en + " (" + ContinuedEn + ")", first ? ar : ar + " (" + ContinuedAr + ")");
            f.Y += 5.4;
            HeaderRow(p, f.Y, cols);
            f.Y += 5;
            if (count == 0)
            {
                p.Text(Left + 2, f.Y, Width - 4, NoneEn + " · " + NoneAr, 8.5, color: Mute);
                f.Y += 5;
            }
            else
            {
                for (int i = 0; i < take; i++)
                {
                    // The row callbacks read f.Y when they run, so Y has to move on only after
                    // each row is drawn.
                    row(done + i);
                    f.Y += 5;
                }
            }
            // For an empty table, take is 1 and count is 0, so the loop ends after one pass.
            done += take;
            first = false;
            f.Y += 3;
        } while (done < count);
    }

    private static void IssuedBlock(Pen p, Flow f, JobSheetDto d)
    {
        // A null issued list prints as an empty table showing "None".
        var parts = d.PartsIssued ?? new List<JobSheetIssuedPartDto>();
        var cols = Shares(
            (0.045, "#", ""), (0.17, CodeEn, CodeAr), (0.43, DescriptionEn, DescriptionAr),
            (0.13, "Qty", "الكمية"), (1.0, FromEn, FromAr));
        // Columns are: row number, code, description, quantity with optional unit, and source. The
        // columns are the same on both papers.
        TableBlock(p, f, IssuedEn, IssuedAr, cols, parts.Count, i =>
        {
            double x = Left;
            var part = parts[i];
            p.Text(x + 1.5, f.Y, cols[0].W - 2, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 8,
                align: "right", color: Mute);
            x += cols[0].W;
            p.Fit(x + 1.5, f.Y, cols[1].W - 3, part.ItemCode ?? "", 8, 6, color: Mute);
            x += cols[1].W;
            p.Fit(x + 1.5, f.Y, cols[2].W - 3, part.Description, 8.5, 6);
            x += cols[2].W;
            p.Fit(x + 1.5, f.Y, cols[3].W - 3, part.Uom is null ? part.Qty : part.Qty + " " + part.Uom, 8.5, 6);
            x += cols[3].W;
            p.Fit(x + 1.5, f.Y, cols[4].W - 3, part.Source, 8, 6, color: Mute);
        });
    }

    private static void TechniciansBlock(Pen p, Flow f, JobSheetDto d)
    {
        // A null list prints as an empty table showing "None". Planned and clocked hours print as
        // given, without parsing.
        var techs = d.TechnicianHours ?? new List<JobSheetTechnicianDto>();
        var cols = Shares(
            (0.045, "#", ""), (0.45, TechnicianEn, TechnicianAr), (0.13, LinesEn, LinesAr),
            (0.19, PlannedEn, PlannedAr), (1.0, ClockedEn, ClockedAr));
        TableBlock(p, f, TechniciansHoursEn, TechniciansHoursAr, cols, techs.Count, i =>
        {
            double x = Left;
            var tech = techs[i];
            p.Text(x + 1.5, f.Y, cols[0].W - 2, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 8,
                align: "right", color: Mute);
            x += cols[0].W;
            p.Fit(x + 1.5, f.Y, cols[1].W - 3, tech.Name, 8.5, 6, bold: true);
            x += cols[1].W;
            p.Text(x + 1.5, f.Y, cols[2].W - 3, tech.Lines.ToString(System.Globalization.CultureInfo.InvariantCulture), 8.5);
            x += cols[2].W;
            p.Text(x + 1.5, f.Y, cols[3].W - 3, tech.PlannedHours, 8.5);
            x += cols[3].W;
            p.Text(x + 1.5, f.Y, cols[4].W - 3, tech.ClockedHours, 8.5);
        });
    }

    // ---- Page geometry ------------------------------------------------------

    private static Metrics M => _metrics ?? A4Metrics;
    /// <summary>
    /// These properties read M on every call. They give the active geometry, where Width is 186 mm
    /// on A4 and 132 mm on A5.
    /// </summary>
    private static double Top => M.Top;
    private static double Left => M.Left;
    private static double Right => M.Right;
    private static double Width => M.Right - M.Left;
    private static double PageBottom => M.PageBottom;

    /// <summary>An A4 width in millimetres, scaled to the current printable width.</summary>
    private static double S(double a4Width) => a4Width * Width / 186;

    /// <summary>
    /// Ordered from the most content to the least, and tried in that order like FloorCaps. Lines is
    /// 0 because the intake sheet has no work list.
    /// </summary>
    private static readonly Caps[] EnquiryCaps =
    {
        new(Complaints: 8, Findings: 10, NoteLines: 3, Lines: 0),
        new(Complaints: 6, Findings: 8, NoteLines: 3, Lines: 0),
        new(Complaints: 5, Findings: 6, NoteLines: 2, Lines: 0),
        new(Complaints: 4, Findings: 5, NoteLines: 2, Lines: 0),
        new(Complaints: 3, Findings: 4, NoteLines: 1, Lines: 0),
        new(Complaints: 2, Findings: 3, NoteLines: 1, Lines: 0),
        new(Complaints: 1, Findings: 2, NoteLines: 1, Lines: 0),
    };

    // Tried in order until the one-page layout fits; the last one is used regardless.
    private static readonly Caps[] FloorCaps =
    {
        new(Complaints: 6, Findings: 8, NoteLines: 2, Lines: 20),
        new(Complaints: 5, Findings: 6, NoteLines: 2, Lines: 16),
        new(Complaints: 4, Findings: 5, NoteLines: 2, Lines: 14),
        new(Complaints: 3, Findings: 4, NoteLines: 1, Lines: 12),
        new(Complaints: 2, Findings: 3, NoteLines: 1, Lines: 10),
        new(Complaints: 2, Findings: 2, NoteLines: 1, Lines: 8),
        new(Complaints: 1, Findings: 1, NoteLines: 1, Lines: 6)
    };

    public static byte[] Render(JobSheetDto d, string paper,
        IReadOnlyDictionary<Guid, byte[]> photoBytes, DateTimeOffset printedAt,
        TimeZoneInfo? zone = null)
    {
        // The chosen copy, read once per document rather than threaded through every helper.
        // Its date pattern and language shape every date and number on the sheet; `On` decides,
        // row by row, what the copy carries.
        _fmt = d.Choice is { } c ? new Fmt(c.DatePattern, c.TwentyFourHour,
            string.Equals(c.Lang, "ar", StringComparison.OrdinalIgnoreCase)) : null;
        // _current feeds the technician checks in row drawing. Both fields are cleared in finally,
        // so the next render on this thread does not inherit them.
        _current = d;
        try { return RenderCore(d, paper, photoBytes, printedAt, zone); }
        finally { _fmt = null; _current = null; }
    }

    private static byte[] RenderCore(JobSheetDto d, string paper,
        IReadOnlyDictionary<Guid, byte[]> photoBytes, DateTimeOffset printedAt, TimeZoneInfo? zone)
    {
        // A missing zone falls back to the machine's local zone for every printed time.
        var tz = zone ?? TimeZoneInfo.Local;
        bool a5 = string.Equals(paper, "A5", StringComparison.OrdinalIgnoreCase);
        double wmm = a5 ? 148 : 210, hmm = a5 ? 210 : 297;
        // Scale factor for the single-page path. A5 gives 148 / 210 ≈ 0.705, so a layout built in
        // A4 millimetres shrinks onto the smaller page.
        double k = wmm / 210.0;

        // The detailed job card and the A5 workshop copy flow over pages at the printed scale.
        if (IsDetailed(d) || (a5 && d.Kind == "FLOOR")) return RenderFlow(d, a5, printedAt, tz);

        // Photos decode up front, so a missing or undecodable file is a hole rather than a
        // failed print.
        var images = new Dictionary<Guid, EmbeddableImage>();
        // A photo is embedded only when its bytes are present and decode. Anything else is left
        // out of the dictionary, and Layout draws its filename instead.
        foreach (var p in d.Photos)
            if (photoBytes is not null && photoBytes.TryGetValue(p.AttachmentId, out var bytes)
                && ImageEmbed.Decode(bytes) is { } img)
                images[p.AttachmentId] = img;

        var ladder = d.Kind == "FLOOR" ? FloorCaps : EnquiryCaps;
        // If no rung fits, the last and tightest caps are used.
        Caps taken = ladder[^1];
        foreach (var caps in ladder)
        {
            var dry = new PdfCanvas(wmm * Pt, hmm * Pt);
            // The dry pass uses bottom 0, which keeps the signature boxes at their 24 mm minimum
            // while measuring.
            double end = Layout(new Pen(dry, k, hmm, dry: true), d, images, printedAt, tz, caps, 0);
            // The end position includes the footer. On the single-page path it is compared with A4
            // PageBottom (290), even for A5, because there the geometry stays A4 and is only
            // scaled.
            if (end <= PageBottom) { taken = caps; break; }
        }

        var canvas = new PdfCanvas(wmm * Pt, hmm * Pt);
        // Passing PageBottom lets Layout stretch the signature boxes into the room left over by
        // the chosen caps.
        Layout(new Pen(canvas, k, hmm), d, images, printedAt, tz, taken, PageBottom);
        return canvas.Build();
    }

    /// <summary>Draws one copy and returns where it stopped. A positive <paramref name="bottom"/>
    /// stretches the signature blocks to take up the room left above the footer.</summary>
    private static double Layout(Pen p, JobSheetDto d, IReadOnlyDictionary<Guid, EmbeddableImage> images,
        DateTimeOffset printedAt, TimeZoneInfo tz, Caps caps, double bottom)
    {
        // Any kind other than "FLOOR" is treated as the intake or enquiry sheet.
        bool enquiry = d.Kind != "FLOOR";

        double y = Top;

        // Header — the company, and a caption that distinguishes the two papers.
        y = DrawHead(p, d, tz, y);

        // The workshop copy lists the work to do, without prices.
        if (!enquiry)
            y = WorkLines(p, d, y, caps.Lines) + 3;

        // Caps decide how many complaints, note lines, findings and work lines fit on the one
        // page.
        y = DrawComplaints(p, d, y, caps.Complaints);

        y = DrawInspection(p, d, y, caps.NoteLines, caps.Findings);

        if (d.Photos.Count > 0)
        {
            // Up to six thumbnails across, with a gap between each and an inset on either side.
            double shotW = (Width - 4 - 15) / 6;
            double shotH = 21.4;
            double secH = shotH + 11.4;
            Section(p, Left, y, Width, secH, "Check-in photos", "صور الاستلام");
            // Photos after the sixth are not drawn.
            for (int i = 0; i < d.Photos.Count && i < 6; i++)
            {
                var ph = d.Photos[i];
                double sx = Left + 2 + i * (shotW + 3), sy = y + 6.6;
                p.Rect(sx, sy, shotW, shotH, 0.25);
                // Without a decoded image, the frame shows the filename centred instead.
                if (images.TryGetValue(ph.AttachmentId, out var img))
                    p.Image(sx + .4, sy + .4, shotW - .8, shotH - .8, img);
                else
                    p.Fit(sx + 1, sy + shotH / 2 - 1.5, shotW - 2, ph.Filename, 6.5, 5, align: "center",
                        color: Mute);
                // The caption is the linked work line number when there is one, otherwise the
                // filename.
                string cap = ph.LineNo is { } ln ? $"Line {ln}" : ph.Filename;
                p.Fit(sx, sy + shotH + .6, shotW, cap, 6.5, 5, align: "left", color: Mute);
            }
            y += secH + 3;
        }

        // Warranty, terms, release line and signatures above the signature blocks
        // (DrawSignOffExtras; the workshop copy only).
        y = DrawSignOffExtras(p, d, y);

        // The customer's declaration, on the intake sheet only.
        double afterGap = 8.4;
        double decl;
        if (enquiry)
        {
            // The declaration takes two lines, English then Arabic, within an 8.4 mm band.
            decl = afterGap;
            p.Fit(Left, y, Width, "I confirm the details above and the condition of my car as received.",
                8.5, 6.5, bold: true);
            p.Fit(Left, y + 4, Width, "أؤكد صحة البيانات أعلاه وحالة سيارتي عند الاستلام.",
                8.5, 6.5, bold: true, align: "right", rtl: true);
            y += decl;
        }

        // Signature blocks, two side by side: workshop supervisor and quality check on the
        // workshop copy, customer and receiving advisor on the intake sheet.
        double preferred = bottom > 0
            ? Math.Clamp(bottom - FooterH - 3 - y, 24, 60) : 24;

        // Worked example for preferred: bottom 290 and y 230 give 290 − 11 − 3 − 230 = 46 mm,
        // inside the 24–60 clamp. On the intake sheet the advisor box is prefilled with the
        // advisor's name, and the customer box takes 58% of the width.
        var boxes = !enquiry
            ? new (double W, string En, string Ar, string Value)[] {
                ((Width - 6) / 2, "Workshop supervisor", "مشرف الورشة", ""),
                ((Width - 6) / 2, "Quality check", "فحص الجودة", "") }
            : new (double W, string En, string Ar, string Value)[] {
                ((Width - 6) * 0.58, "Customer / Driver", "العميل / السائق", ""),
                ((Width - 6) * 0.42, "Received by · Advisor", "استلمها", d.AdvisorName ?? "") };
        double bx = Left;
        foreach (var blk in boxes)
        {
            // Each box shares the preferred height. Its signature and date rules are measured up
            // from the bottom edge, so they follow the stretch.
            double boxH = preferred;
            Section(p, bx, y, blk.W, boxH, blk.En, blk.Ar);
            double nm = y + 6.6, sg = y + boxH - 11.5, dt = y + boxH - 4.6;
            p.Text(bx + 2, nm, 14, "Name", 6, bold: true, color: Mute);
            p.Fit(bx + 17, nm - .4, blk.W - 19, blk.Value, 8.5, 6.5, bold: true);
            p.Line(bx + 17, nm + 3.6, bx + blk.W - 2, nm + 3.6, 0.25, Hair);
            p.Text(bx + 2, sg - 3.4, 14, "Signature", 6, bold: true, color: Mute);
            p.Line(bx + 17, sg, bx + blk.W - 2, sg, 0.25, Hair);
            p.Text(bx + 2, dt - 3.4, 14, "Date", 6, bold: true, color: Mute);
            p.Line(bx + 17, dt, bx + blk.W - 2, dt, 0.25, Hair);
            bx += blk.W + 6;
        }
        // The footer begins 3 mm below the signature boxes.
        y += preferred + 3;

        // Footer — the no-prices note and the print time, so a copy handed around says when it was.
        p.Line(Left, y, Right, y, 1);
        p.Text(Left, y + 1.6, Width * .5,
            "This sheet carries no prices.", 8, bold: true);
        p.Text(Left, y + 5.4, Width * .5,
            "هذه الورقة لا تتضمن أي أسعار.", 8.5, bold: true, rtl: true);
        var stamp = "Printed by Talroria Garage Pro · " + TimeZoneInfo.ConvertTime(printedAt, tz)
            .ToString("dd-MMM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            + (string.IsNullOrWhiteSpace(d.PrintedBy) ? "" : " · " + d.PrintedBy);
        p.Fit(Left + Width * .45, y + 1.6, Width * .55, stamp, 6.5, 5, align: "right", color: Mute);
        // This path always lays out exactly one page.
        p.Text(Left + Width * .45, y + 4.8, Width * .55, $"Page 1 of 1  {d.JobNo}", 6.5, align: "right", color: Mute);

        // The returned end includes the footer band. RenderCore compares it with PageBottom to
        // pick the caps.
        return y + FooterH;
    }

    // ---- Blocks -------------------------------------------------------------

    private static double DrawHead(Pen p, JobSheetDto d, TimeZoneInfo tz, double y)
    {
        // Full A4-scale header. Its captions change with the kind, the intake sheet gets the
        // longer title, and it returns the Y 3 mm below the intake strip.
        bool floor = d.Kind == "FLOOR";

        // Company block on its own, at full width, so a long trading name still fits.
        p.Fit(Left, y, 96, d.CompanyName ?? "", 13, 8.5, bold: true);
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
            p.Fit(Left, y + 6, 96, d.CompanyNameAr, 11, 8, rtl: true);
        if (!string.IsNullOrWhiteSpace(d.CompanyAddress))
            p.Fit(Left, y + 12.5, 96, d.CompanyAddress, 7, 5.5, color: Mute);
        if (!string.IsNullOrWhiteSpace(d.CompanyPhone))
            p.Fit(Left, y + 16.5, 96, "Tel " + d.CompanyPhone, 7, 5.5, color: Mute);

        // The caption column starts 100 mm from the page edge, not from Left, just right of the 96
        // mm company block.
        const double sx = 100;
        p.Text(sx, y, Right - sx,
            floor ? "JOB CARD · WORKSHOP COPY" : "VEHICLE INTAKE / ENQUIRY SHEET",
            11.5, bold: true, align: "right");
        p.Text(sx, y + 6, Right - sx,
            floor ? "بطاقة العمل · نسخة الورشة" : "نموذج استلام المركبة / الاستفسار",
            11, bold: true, rtl: true, align: "right");

        // "No prices" badge at the right edge, with a cancelled stamp beside it when it applies.
        p.Rect(Right - 40, y + 12.5, 40, 5.6, 0.45);
        // The badge is 40 mm wide at the right margin, with English on the left and Arabic on the
        // right.
        p.Text(Right - 40 + 1.5, y + 13.9, 17, "NO PRICES", 7, bold: true);
        p.Text(Right - 40 + 18, y + 13.9, 20.5, "بدون أسعار", 7.5, rtl: true, align: "right");
        if (d.Cancelled)
        {
            // The cancelled stamp is 38 mm wide, 3 mm to the left of the badge.
            double cx = Right - 40 - 3 - 38;
            p.Rect(cx, y + 12, 38, 6.6, 1.4);
            p.Text(cx + 1.5, y + 13.1, 24, "CANCELLED", 10, bold: true);
            p.Text(cx + 24, y + 13.3, 12.5, "ملغى", 9, bold: true, rtl: true, align: "right");
        }
        y += 22;
        p.Line(Left, y, Right, y, 1.4);
        y += 3;

        // Unlike A5, the full header keeps the job date cell.
        var cells = MetaCells(d, tz, a5: false);
        p.Rect(Left, y, Width, 11.5, 0.45);
        double cx2 = Left;
        for (int i = 0; i < cells.Length; i++)
        {
            var c = cells[i];
            if (i == 0) p.Shade(Left, y, c.W, 11.5);
            if (i > 0) p.Line(cx2, y, cx2, y + 11.5, 0.45);
            p.Text(cx2 + 1.5, y + 1, c.W - 3, c.En, 6, bold: true, color: Mute);
            p.Text(cx2 + 1.5, y + 1, c.W - 3, c.Ar, 6.5, rtl: true, align: "right", color: Mute);
            p.Fit(cx2 + 1.5, y + 4.6, c.W - 3, c.Value, c.Size, 6.5, bold: true);
            cx2 += c.W;
        }
        y += 14.5;

        double bw = (Width - 6) / 2;
        var cust = new List<Row> { new("Name", "الاسم", d.CustomerName ?? d.CustomerNameAr ?? "—") };
        // A separate right-to-left Arabic name row is added only when both names exist and differ.
        if (d.CustomerName is not null && d.CustomerNameAr is not null
            && d.CustomerNameAr != d.CustomerName)
            cust.Add(new Row("Name (Arabic)", "الاسم بالعربية", d.CustomerNameAr, Rtl: true));
        cust.Add(new Row("Mobile", "الجوال", d.CustomerPhone ?? "—"));
        if (TrnValue(d) is { } custTrnFull) cust.Add(new Row(TrnEn, TrnAr, custTrnFull));
        // The driver takes one row, with the driver's mobile on a second row only when it is set.
        if (d.DriverName is not null || d.DriverMobile is not null)
        {
            cust.Add(new Row("Driver", "السائق", d.DriverName ?? "—"));
            if (d.DriverMobile is not null) cust.Add(new Row("Driver mobile", "جوال السائق", d.DriverMobile));
        }
        string? yrFull = d.ModelYear?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var veh = new List<Row>
        {
            new("Plate", "رقم اللوحة", d.PlateText ?? "—"),
            new("Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model) ?? "—"),
            new("Year / Colour", "السنة / اللون", Join(" / ", yrFull, d.Colour) ?? "—"),
        };
        // The VIN follows the copy's show flag. The engine number prints on its own row whenever
        // it is set.
        if (On(d, "vin")) veh.Add(new Row("VIN", "رقم الشاصي", d.Vin ?? "—"));
        if (d.EngineNo is not null) veh.Add(new Row("Engine No", "رقم المحرك", d.EngineNo));

        int rowsN = Math.Max(cust.Count, veh.Count);
        // Rows here are 6.2 mm, tighter than A5's 8.2 mm, because FormRows puts the label and the
        // value side by side.
        double twoBoxH = 5.4 + rowsN * 6.2;
        Section(p, Left, y, bw, twoBoxH, "Customer", "العميل");
        Section(p, Left + bw + 6, y, bw, twoBoxH, "Vehicle", "المركبة");
        FormRows(p, Left, y + 5.4, bw, 6.2, cust);
        FormRows(p, Left + bw + 6, y + 5.4, bw, 6.2, veh);
        y += twoBoxH + 3;

        // Intake values: odometer, fuel and branch, with the release readings on the workshop copy.
        var parts = IntakeParts(d);
        // Each A4 cell has a single 4.6 mm label band, with English and Arabic on the same line,
        // and the value at 6.2 mm.
        p.Rect(Left, y, Width, 12.5, 0.45);
        double px = Left;
        for (int i = 0; i < parts.Length; i++)
        {
            var c = parts[i];
            if (i > 0) p.Line(px, y, px, y + 12.5, 0.45);
            p.Shade(px, y, c.W, 4.6);
            p.Text(px + 1.5, y + .9, c.W - 3, c.En, 6.5, bold: true);
            p.Text(px + 1.5, y + .9, c.W - 3, c.Ar, 7, rtl: true, align: "right");
            DrawIntakeValue(p, d, px + 1.5, y + 6.2, c.W - 3, c.Kind, a5: false);
            px += c.W;
        }
        y += 15.5;
        return y;
    }

    private static double DrawComplaints(Pen p, JobSheetDto d, double y, int cap)
    {
        // When the copy hides complaints, nothing is drawn and y returns unchanged.
        if (!On(d, "complaints")) return y;
        var shown = d.Complaints.Take(cap).ToList();
        int rest = d.Complaints.Count - shown.Count;
        // One 4.6 mm row per complaint, or one for the dash when there are none, plus a row for
        // the overflow note. For example, 15 complaints capped at 12 give 5.4 + 55.2 + 4.6 + 1.5 =
        // 66.7 mm.
        double h = 5.4 + Math.Max(1, shown.Count) * 4.6 + (rest > 0 ? 4.6 : 0) + 1.5;
        Section(p, Left, y, Width, h, "Customer complaints", "شكاوى العميل");
        if (shown.Count == 0) p.Text(Left + 2, y + 6.6, Width - 4, "—", 8.5, color: Mute);
        for (int i = 0; i < shown.Count; i++)
        {
            double cy = y + 6.4 + i * 4.6;
            // Complaints are labelled C1, C2 and so on, in list order.
            p.Text(Left + 2, cy, 8, $"C{i + 1}", 8, bold: true, color: Mute);
            p.Fit(Left + 10, cy, Width - 12, shown[i], 8.8, 6.5);
        }
        if (rest > 0)
            p.Text(Left + 2, y + 6.4 + shown.Count * 4.6, Width - 4,
                $"+ {rest} more (see the job card)", 7.5, color: Mute);
        y += h + 3;
        return y;
    }

    private static double DrawInspection(Pen p, JobSheetDto d, double y, int noteCap, int findingCap)
    {
        // Notes are wrapped to the section width, then capped; a cut last line ends in an ellipsis.
        var noteLines = On(d, "notes") ? p.Wrap(d.InspectionNotes ?? "", Width - 4, 8.5) : new List<string>();
        var noteShown = noteLines.Take(noteCap).ToList();
        // The ellipsis goes on the last kept line only when lines were cut and at least one line
        // is shown.
        if (noteLines.Count > noteShown.Count && noteShown.Count > 0)
            noteShown[^1] += " …";

        var shown = d.Findings.Take(findingCap).ToList();
        int rest = d.Findings.Count - shown.Count;

        // Notes take 4.2 mm a line plus 1.2 mm below them, and nothing when there are no notes.
        double notesH = noteShown.Count * 4.2 + (noteShown.Count > 0 ? 1.2 : 0);
        // The height adds up the title band, the notes, the 4.6 mm column-head band, one row per
        // finding (at least one), an overflow row, and bottom padding.
        double h = 5.4 + notesH + 4.6 + Math.Max(1, shown.Count) * 4.6 + (rest > 0 ? 4.6 : 0) + 1.5;
        Section(p, Left, y, Width, h, "Inspection notes & findings", "الفحص والملاحظات");
        for (int i = 0; i < noteShown.Count; i++)
            p.Text(Left + 2, y + 6.4 + i * 4.2, Width - 4, noteShown[i], 8.5);

        // The widths are A4 millimetres scaled by S. On A5 flow, Width is 132, so S(94) = 94 × 132
        // / 186 ≈ 66.7 mm; the last column takes the remainder.
        var cols = new (double W, string En, string Ar)[]
        {
            (8, "#", ""), (S(94), "Finding", "الملاحظة"),
            (S(30), "Action", "الإجراء"),
            (S(26), "Result", "النتيجة"),
            (Width - 8 - S(94) - S(30) - S(26), LinesEn, LinesAr),
        };
        double hy = y + 5.4 + notesH;
        HeaderRow(p, hy, cols);
        if (shown.Count == 0) p.Text(Left + 2, hy + 5.4, Width - 4, "—", 8.5, color: Mute);
        for (int i = 0; i < shown.Count; i++)
        {
            var f = shown[i];
            double ty = hy + 5.2 + i * 4.6;
            if (i > 0) p.Line(Left, ty - .6, Right, ty - .6, 0.2, Hair);
            double x = Left;
            p.Text(x + 1.5, ty, cols[0].W - 2, $"I{i + 1}", 8, bold: true, color: Mute);
            x += cols[0].W;
            p.Fit(x + 1.5, ty, cols[1].W - 3, f.Text, 8.5, 6.5);
            x += cols[1].W;
            // Action and result print in English, with the Arabic text added after a dot when a
            // translation exists.
            p.Fit(x + 1.5, ty, cols[2].W - 3, WithArabic(JobSheetLabels.ActionText(f.Action), JobSheetLabels.ActionTextAr(f.Action)), 8, 6);
            x += cols[2].W;
            p.Fit(x + 1.5, ty, cols[3].W - 3, WithArabic(JobSheetLabels.ResultText(f.Result), JobSheetLabels.ResultTextAr(f.Result)), 8, 6);
            x += cols[3].W;
            // The last column, headed Lines, shows the finding's QuotedAs value, or a dash.
            p.Fit(x + 1.5, ty, cols[4].W - 3, f.QuotedAs ?? "—", 8, 6);
        }
        if (rest > 0)
            p.Text(Left + 2, hy + 5.2 + shown.Count * 4.6, Width - 4,
                $"+ {rest} more (see the job card)", 7.5, color: Mute);
        y += h + 3;
        return y;
    }

    private static double WorkLines(Pen p, JobSheetDto d, double y, int cap)
    {
        var active = d.Lines.Where(l => l.Status != "WAITING").ToList();
        var carded = d.Lines.Where(l => l.Status == "WAITING").ToList();
        // Approved lines fill the cap first, and waiting lines take whatever room is left. For
        // example, cap 10 with 8 approved and 5 waiting shows 8 and 2 and reports 3 more.
        var shown = active.Take(cap).ToList();
        var notShown = carded.Take(Math.Max(0, cap - shown.Count)).ToList();
        int rest = d.Lines.Count - shown.Count - notShown.Count;

        // Fixed A4 widths; the last column takes what is left, 186 − 166 = 20 mm. The description
        // head is the part of the title before " · ".
        var cols = new (double W, string En, string Ar)[]
        {
            (8, "#", ""), (66, "Work to do · no prices".Split(" · ")[0], "الأعمال المطلوبة"),
            (16, "Qty", "الكمية"), (28, FromEn, FromAr),
            (32, "Technicians", "الفنيون"), (16, "Done", "تم"),
            (Width - 8 - 66 - 16 - 28 - 32 - 16, "Checked", "فُحص"),
        };
        // Height is the header and column heads (10 mm), 5 mm per shown row, the waiting strip and
        // its rows, an overflow row, and 1.5 mm of padding.
        double h = 10 + Math.Max(1, shown.Count) * 5 + (notShown.Count > 0 ? 5 + notShown.Count * 5 : 0) + (rest > 0 ? 5 : 0) + 1.5;
        Section(p, Left, y, Width, h, "Work to do · no prices", "الأعمال المطلوبة");
        double ry = y + 5.4;
        HeaderRow(p, ry, cols);
        ry += 5;
        if (shown.Count == 0) { p.Text(Left + 2, ry, Width - 4, "—", 8.5, color: Mute); ry += 5; }
        foreach (var l in shown)
        {
            LineRow(p, ry, cols, l, boxes: true);
            ry += 5;
        }
        if (notShown.Count > 0)
        {
            p.Shade(Left, ry - .4, Width, 4.4);
            p.Text(Left + 2, ry + .2, Width / 2, "Not approved yet: do not start".ToUpperInvariant(), 7, bold: true);
            p.Text(Left + Width / 2, ry + .1, Width / 2 - 2, "لم تتم الموافقة بعد: لا تبدأ", 7.5, bold: true, rtl: true, align: "right");
            ry += 5;
            foreach (var l in notShown)
            {
                LineRow(p, ry, cols, l, boxes: false);
                ry += 5;
            }
        }
        if (rest > 0)
            p.Text(Left + 2, ry, Width - 4, $"+ {rest} more (see the job card)", 7.5, color: Mute);
        // Returns the bottom of the box with no gap; Layout adds the 3 mm.
        return y + h;
    }

    /// <summary>
    /// Draws one row of the single-page work list. Waiting rows skip both tick boxes.
    /// </summary>
    private static void LineRow(Pen p, double ty, (double W, string En, string Ar)[] cols, JobSheetLineDto l, bool boxes)
    {
        double x = Left;
        p.Text(x + 1.5, ty, cols[0].W - 2, l.LineNo.ToString(System.Globalization.CultureInfo.InvariantCulture), 8, color: Mute, align: "right");
        x += cols[0].W;
        p.Fit(x + 1.5, ty, cols[1].W - 3, l.Description, 8.8, 6.5);
        x += cols[1].W;
        p.Fit(x + 1.5, ty, cols[2].W - 3, l.Uom is null ? l.Qty : l.Qty + " " + l.Uom, 8.5, 6);
        x += cols[2].W;
        p.Fit(x + 1.5, ty, cols[3].W - 3, l.Origin, 7.5, 5.5, color: Mute);
        x += cols[3].W;
        p.Fit(x + 1.5, ty, cols[4].W - 3,
            _current is null || On(_current, "technicians") ? (l.Technicians ?? "") : "", 7.5, 5.5);
        x += cols[4].W;
        if (boxes)
        {
            p.Rect(x + (cols[5].W - 3.4) / 2, ty + .2, 3.4, 3.4, 0.4);
            x += cols[5].W;
            p.Rect(x + (cols[6].W - 3.4) / 2, ty + .2, 3.4, 3.4, 0.4);
        }
    }

    /// <summary>
    /// A framed box with a 4.6 mm shaded title band. The English title is upper-cased on the left
    /// and the Arabic title is set on the right.
    /// </summary>
    private static void Section(Pen p, double x, double y, double w, double h, string en, string ar)
    {
        p.Rect(x, y, w, h, 0.45);
        p.Shade(x, y, w, 4.6);
        p.Line(x, y + 4.6, x + w, y + 4.6, 0.45);
        p.Text(x + 1.8, y + .9, w - 3.6, en.ToUpperInvariant(), 6.8, bold: true);
        p.Text(x + 1.8, y + .8, w - 3.6, ar, 7.5, bold: true, align: "right", rtl: true);
    }

    private static void HeaderRow(Pen p, double y, (double W, string En, string Ar)[] cols)
    {
        // The shaded band and its rule span the full printable width, whatever the columns add up
        // to.
        p.Shade(Left, y, Width, 4.4);
        p.Line(Left, y + 4.4, Right, y + 4.4, 0.25, Hair);
        double x = Left;
        foreach (var c in cols)
        {
            // Column heads are 7 pt on A5 and 6 pt on A4.
            p.Text(x + 1.5, y + .8, c.W - 3, c.En, M.A5 ? 7 : 6, bold: true, color: Mute);
            // The Arabic head only where the column is wide enough to hold it beside the English.
            if (c.Ar.Length > 0 && c.W >= (M.A5 ? 27 : 14))
                p.Text(x + 1.5, y + .7, c.W - 3, c.Ar, M.A5 ? 7 : 6.2, align: "right", rtl: true, color: Mute);
            x += c.W;
        }
    }

    /// <summary>
    /// Each row has the label in a 22 mm column and the value from 24 mm in. The value stops 22 mm
    /// short of the right edge to leave room for the right-aligned Arabic label.
    /// </summary>
    private static void FormRows(Pen p, double x, double y, double w, double rowH, List<Row> rows)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            double ry = y + i * rowH;
            if (i > 0) p.Line(x, ry, x + w, ry, 0.2, Hair);
            p.Text(x + 1.8, ry + 1.6, 22, rows[i].En.ToUpperInvariant(), 5.8, bold: true, color: Mute);
            p.Text(x + 1.8, ry + 1.4, w - 3.6, rows[i].Ar, 6.2, align: "right", rtl: true, color: Mute);
            p.Fit(x + 24, ry + 1.2, w - 24 - 22, rows[i].Value, 8.8, 6.5, bold: i == 0, rtl: rows[i].Rtl);
        }
    }

    private static void FuelGauge(Pen p, double x, double y, double w, string? level, string? outLevel = null)
    {
        // Five 6 mm cells at a 6.8 mm pitch, filled up to the count given by FuelCells. When that
        // count is null, none are filled.
        int? cells = JobSheetLabels.FuelCells(level);
        p.Text(x, y + .1, 3, "E", 6.5, bold: true, color: Mute);
        for (int i = 0; i < 5; i++)
        {
            double cx = x + 3.2 + i * 6.8;
            p.Rect(cx, y + .2, 6, 3.6, 0.35);
            if (cells is { } filled && i < filled) p.Block(cx + .5, y + .7, 5, 2.6);
        }
        // F sits just past the fifth cell, 37.2 mm from x. The text after it shows the level, or
        // "in → out" when an out level is passed.
        double fx = x + 3.2 + 34;
        p.Text(fx, y + .1, 3, "F", 6.5, bold: true, color: Mute);
        string text = outLevel is null
            ? GatePassLabels.FuelText(level)
            : GatePassLabels.FuelText(level) + " → " + GatePassLabels.FuelText(outLevel);
        // The text width is never allowed below 4 mm, even when the gauge uses up the cell.
        p.Fit(fx + 4.5, y - .4, Math.Max(4, w - (fx + 4.5 - x)), text, 10, M.A5 ? 8 : 6.5, bold: true);
    }

    private static string WithArabic(string en, string? ar) => ar is not null ? en + " · " + ar : en;

    /// <summary>
    /// Trims each part and skips blank ones. For example, Join(" / ", null, "Red") gives "Red".
    /// When every part is blank it returns null, so callers can fall back to a dash.
    /// </summary>
    private static string? Join(string sep, params string?[] parts)
    {
        var joined = string.Join(sep, parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
        return joined.Length != 0 ? joined : null;
    }

    private static string Km(decimal? value)
    {
        // For example, 12345.5 becomes "12,345.5 km"; digits are then switched to Arabic when the
        // copy's language is Arabic. A null value prints a dash.
        if (value is not { } km) return "—";
        return Num(km.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture)) + " km";
    }

    private static string FormatDateTime(string? iso, TimeZoneInfo tz)
    {
        // A blank or unparsable timestamp prints a dash rather than failing the sheet.
        if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso,
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at))
            return "—";
        var fmt = _fmt;
        if (fmt is null)
            return TimeZoneInfo.ConvertTime(at, tz)
                .ToString("dd-MMM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // With a chosen copy, the pattern, 24-hour setting and language are handed to the shared
        // stamp formatter.
        return GarageJobFacts.FormatStamp(at, tz, fmt.Pattern, fmt.TwentyFour, fmt.Arabic);
    }

    private static string FormatDate(string? date)
    {
        if (string.IsNullOrWhiteSpace(date) || !DateTime.TryParse(date,
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day))
            return "—";
        var fmt = _fmt;
        if (fmt is null)
            return day.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Slashes and dots are quoted so they print as themselves rather than as format
        // separators. Num then applies Arabic digits when the copy's language needs them.
        return Num(day.ToString(fmt.Pattern.Replace("/", "'/'").Replace(".", "'.'"),
            System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Whether the chosen copy shows a row; everything shows on the intake sheet or without a choice.</summary>
    internal static bool On(JobSheetDto d, string key) =>
        d.Kind != "FLOOR" || d.Choice is null || !d.Choice.Show.TryGetValue(key, out var shown) || shown;

    /// <summary>
    /// Arabic digits only when a chosen copy asks for Arabic; otherwise the text is unchanged.
    /// </summary>
    private static string Num(string text) => GarageJobFacts.Digits(text, _fmt?.Arabic ?? false);

    private static (double W, string En, string Ar, string Value, double Size)[] MetaCells(JobSheetDto d,
        TimeZoneInfo tz, bool a5)
    {
        bool floor = d.Kind == "FLOOR";
        // Widths are relative weights, rescaled below to fill Width. For example, an A4 workshop
        // copy with every cell gives 38 + 26 + 38 + 46 + 40 + 32 = 220, so each weight is
        // multiplied by 186 / 220 ≈ 0.845.
        var cells = new List<(double W, string En, string Ar, string Value, double Size)>
        {
            (a5 ? 28 : 38, "Job No", "أمر العمل", d.JobNo, a5 ? 11 : 14)
        };
        if (!a5)
            cells.Add((26, "Job date", "التاريخ", FormatDate(d.JobDate), 10));
        if (On(d, "checkIn"))
            cells.Add((38, "Received", CheckInAr, FormatDateTime(d.ReceivedAt, tz), a5 ? 9 : 10));
        if (On(d, "promised"))
            cells.Add((a5 ? 38 : 46, "Promised", "موعد التسليم", FormatDateTime(d.PromisedAt, tz),
                floor ? (a5 ? 10.5 : 14) : 10));
        // The check-out cell appears only on the workshop copy and reads "Not yet" until a
        // check-out time exists.
        if (floor && On(d, "checkOut"))
            cells.Add((a5 ? 36 : 40, CheckOutEn, CheckOutAr,
                d.CheckOutAt is null ? NotYetEn + " · " + NotYetAr : FormatDateTime(d.CheckOutAt, tz), a5 ? 9 : 10));
        if (On(d, "advisor"))
            cells.Add((a5 ? 28 : 32, AdvisorSignEn, "المستشار", d.AdvisorName ?? "—", a5 ? 9 : 10));

        double k = Width / cells.Sum(c => c.W);
        return cells.Select(c => (c.W * k, c.En, c.Ar, c.Value, c.Size)).ToArray();
    }

    private static (double W, string En, string Ar, string Kind)[] IntakeParts(JobSheetDto d)
    {
        bool floor = d.Kind == "FLOOR";
        var parts = new List<(double W, string En, string Ar, string Kind)>();
        // A5 workshop copies use their own weights, with a wider fuel cell because fuel shows both
        // in and out levels.
        if (M.A5 && floor)
        {
            if (On(d, "odometerIn"))
                parts.Add((22, "Odometer in", "العداد عند الاستلام", "ODO_IN"));
            if (On(d, "odometerOut"))
                parts.Add((22, OdometerOutEn, OdometerOutAr, "ODO_OUT"));
            if (On(d, "fuel"))
                parts.Add((56, FuelOutEn, FuelOutAr, "FUEL"));
            bool bay = On(d, "bay");
            // The branch cell is always present; its label mentions the bay only when the bay is
            // shown.
            parts.Add((32, bay ? BayEn : "Branch", bay ? BayAr : "الفرع", "BRANCH"));
            double sum = parts.Sum(c => c.W);
            return parts.Select(c => (c.W * Width / sum, c.En, c.Ar, c.Kind)).ToArray();
        }

        if (On(d, "odometerIn"))
            parts.Add((floor ? 22 : 34, "Odometer in", "العداد عند الاستلام", "ODO_IN"));
        if (floor && On(d, "odometerOut"))
            parts.Add((22, OdometerOutEn, OdometerOutAr, "ODO_OUT"));
        if (On(d, "fuel"))
            parts.Add((floor ? 30 : 40, floor ? FuelOutEn : "Fuel in", floor ? FuelOutAr : "الوقود عند الاستلام", "FUEL"));
        parts.Add((26, floor && On(d, "bay") ? BayEn : "Branch", floor && On(d, "bay") ? BayAr : "الفرع", "BRANCH"));

        // For example, an intake sheet with both cells gives 34 + 40 + 26 = 100, so each weight
        // becomes 1.86 mm per unit on A4.
        double k = Width / parts.Sum(c => c.W);
        return parts.Select(c => (c.W * k, c.En, c.Ar, c.Kind)).ToArray();
    }

    private static void DrawIntakeValue(Pen p, JobSheetDto d, double x, double vy, double w, string kind, bool a5)
    {
        bool floor = d.Kind == "FLOOR";
        switch (kind)
        {
            case "ODO_IN":
                p.Fit(x, vy, w, Km(d.OdometerIn), a5 ? 10 : 11, a5 ? 8 : 7, bold: true);
                return;
            case "ODO_OUT":
                // The out reading stays a dash until check-out has happened.
                p.Fit(x, vy, w, d.CheckOutAt is null ? "—" : Km(d.OdometerOut), a5 ? 10 : 11, a5 ? 8 : 7, bold: true);
                return;
            case "FUEL":
                // The out level is passed only for the workshop copy after check-out, turning the
                // text into "in → out".
                FuelGauge(p, x, vy, w, d.FuelLevelIn, floor && d.CheckOutAt is not null ? d.FuelLevelOut : null);
                return;
            default:
                // The default case draws the branch, followed by the bay when the workshop copy
                // shows it.
                var branch = Join("  ·  ", d.BranchName, floor && On(d, "bay") ? d.BayName : null);
                p.Fit(x, vy, w, branch ?? "—", a5 ? 9 : 10, a5 ? 8 : 6.5, bold: true);
                return;
        }
    }

    /// <summary>
    /// The workshop copy's sign-off: warranty line, terms, who the car was released to, and the
    /// customer and advisor signatures, each as the chosen copy allows. Returns where it stopped.
    /// </summary>
    private static double DrawSignOffExtras(Pen p, JobSheetDto d, double y)
    {
        // The intake sheet has no sign-off extras and returns y unchanged, so its measured height
        // is 0.
        if (d.Kind != "FLOOR") return y;
        double size = M.A5 ? 8.5 : 8;

        if (On(d, "warranty") && !string.IsNullOrWhiteSpace(d.WarrantyLine))
        {
            // Right-to-left when the copy's language is "ar" or the line contains a character in
            // the Unicode Arabic block (U+0600 to U+06FF).
            bool rtl = d.Choice?.Lang == "ar" || d.WarrantyLine.Any(c => c >= '\u0600' && c <= '\u06FF');
            p.Fit(Left, y, Width, d.WarrantyLine, size + .5, M.A5 ? 8 : 6.5, bold: true,
                align: rtl ? "right" : "left", rtl: rtl);
            y += 5.2;
        }

        // Terms need a chosen copy. Each language prints at most four wrapped lines, 4 mm apart,
        // with 0.8 mm after each language.
        if (On(d, "terms") && d.Choice is { } choice)
        {
            foreach (var (terms, rtl) in new[] { (choice.TermsEn, false), (choice.TermsAr, true) })
            {
                if (string.IsNullOrWhiteSpace(terms)) continue;
                foreach (var line in p.Wrap(terms, Width - 2, size).Take(4))
                {
                    p.Text(Left + 1, y, Width - 2, line, size, align: rtl ? "right" : "left", rtl: rtl, color: Mute);
                    y += 4;
                }
                y += .8;
            }
        }

        if (On(d, "receivedBy"))
        {
            p.Text(Left, y, 30, TakenByEn, 7, bold: true, color: Mute);
            p.Text(Left, y + .1, Width * .46, TakenByAr, 7, align: "right", rtl: true, color: Mute);
            // The released-to name sits on the left 46% rule; the date rule starts at 52% of the
            // width.
            p.Fit(Left + 24, y - .6, Width * .46 - 26, d.ReleasedTo ?? "", 8.5, 6.5, bold: true);
            p.Line(Left + 24, y + 4.2, Left + Width * .46, y + 4.2, 0.25, Hair);
            p.Text(Left + Width * .52, y, 14, "Date", 7, bold: true, color: Mute);
            p.Line(Left + Width * .52 + 12, y + 4.2, Right, y + 4.2, 0.25, Hair);
            y += 8.5;
        }

        var signers = new List<(string En, string Ar, string Name)>();
        if (On(d, "signatureCustomer"))
            signers.Add(("Customer / Driver", "العميل / السائق", ""));
        if (On(d, "signatureAdvisor"))
            signers.Add((AdvisorSignEn, AdvisorSignAr, d.AdvisorName ?? ""));
        if (signers.Count > 0)
        {
            // Signers split the width with 6 mm gutters. Two signers on A4 get (186 − 6) / 2 = 90
            // mm each, and one signer gets the full width.
            double sw = (Width - 6 * (signers.Count - 1)) / signers.Count;
            double sx = Left;
            foreach (var s in signers)
            {
                Section(p, sx, y, sw, 21, s.En, s.Ar);
                int lbl = M.A5 ? 7 : 6;
                p.Text(sx + 2, y + 6.4, 14, "Name", lbl, bold: true, color: Mute);
                p.Fit(sx + 17, y + 6, sw - 19, s.Name, 8.5, 6.5, bold: true);
                p.Line(sx + 17, y + 10, sx + sw - 2, y + 10, 0.25, Hair);
                p.Text(sx + 2, y + 11.8, 16, "Signature", lbl, bold: true, color: Mute);
                p.Line(sx + 17, y + 15.4, sx + sw - 2, y + 15.4, 0.25, Hair);
                p.Text(sx + 2, y + 16.6, 14, "Date", lbl, bold: true, color: Mute);
                p.Line(sx + 17, y + 20, sx + sw - 2, y + 20, 0.25, Hair);
                sx += sw + 6;
            }
            // The 21 mm boxes plus 3 mm gap; FlowLayout's reservation of 24 mm for its own blocks
            // uses the same step.
            y += 24;
        }
        return y;
    }

    /// <summary>
    /// The customer's TRN shows only on the workshop copy, when its flag is on and the value is not
    /// blank.
    /// </summary>
    private static string? TrnValue(JobSheetDto d) =>
        !On(d, "customerTrn") || d.Kind != "FLOOR" || string.IsNullOrWhiteSpace(d.CustomerTrn)
            ? null : d.CustomerTrn;

    private sealed record Fmt(string Pattern, bool TwentyFour, bool Arabic);

    /// <summary>
    /// Printable area in page millimetres. A4 gives Width 186 and a 290 mm content bottom; A5 gives
    /// Width 132 and 203.
    /// </summary>
    private static readonly Metrics A4Metrics = new(Top: 10, Left: 12, Right: 198, PageBottom: 290, A5: false);
    private static readonly Metrics A5Metrics = new(Top: 8, Left: 8, Right: 140, PageBottom: 203, A5: true);

    private sealed record Metrics(double Top, double Left, double Right, double PageBottom, bool A5);

    /// <summary>
    /// Caps limit how much the one-page sheets print for each list: complaints, findings, note
    /// lines and work lines.
    /// </summary>
    private sealed record Caps(int Complaints, int Findings, int NoteLines, int Lines);

    /// <summary>
    /// Rtl applies to the value only; labels always print left-to-right English with right-to-left
    /// Arabic.
    /// </summary>
    private sealed record Row(string En, string Ar, string Value, bool Rtl = false);

    /// <summary>
    /// Draws in millimetres from the top-left onto a PDF canvas, scaled by <c>k</c>. A dry pen
    /// draws nothing and only counts pages, for sizing passes.
    /// </summary>
    private sealed class Pen
    {
        /// <summary>
        /// Measurement calls (TextWidthPt in Fit and Wrap) still go through the canvas, so a dry
        /// pen on a 1 × 1 canvas can still wrap text.
        /// </summary>
        private readonly PdfCanvas canvas;
        private readonly double k;
        private readonly double pageH;
        private readonly bool dry;

        public Pen(PdfCanvas c, double k, double pageH, bool dry = false)
        {
            canvas = c;
            this.k = k;
            this.pageH = pageH;
            this.dry = dry;
            // A pen starts on page 1. NewPage only increments this count, and the count is what
            // the sizing pass reports.
            Pages = 1;
        }

        /// <summary>
        /// Millimetres times the scale, then times points per millimetre.
        /// </summary>
        private double X(double mm) => mm * k * Pt;
        /// <summary>
        /// PDF y runs up from the bottom, so layout y is flipped against the page height. For
        /// example, an A4 page at k = 1 puts y = 10 at (297 − 10) × 2.8346 ≈ 813.5 pt.
        /// </summary>
        private double Y(double mm) => (pageH - mm * k) * Pt;

        public int Pages { get; private set; }

        public void NewPage()
        {
            Pages++;
            // A dry pen counts the page without touching the canvas.
            if (!dry) canvas.NewPage();
        }

        public void Line(double x1, double y1, double x2, double y2, double w, Rgb? color = null)
        {
            if (!dry) canvas.StrokeLine(X(x1), Y(y1), X(x2), Y(y2), color ?? Ink, w * k, null);
        }

        public void Rect(double x, double y, double w, double h, double lw)
        {
            // The canvas anchors rectangles at their lower-left corner, which here is y + h from
            // the top.
            if (!dry) canvas.StrokeRect(X(x), Y(y + h), w * k * Pt, h * k * Pt, Ink, lw * k);
        }

        public void Shade(double x, double y, double w, double h)
        {
            // Inset by 0.3 pt on every side so the fill sits inside the stroke of a surrounding
            // Rect.
            if (!dry) canvas.FillRect(X(x) + 0.3, Y(y + h) + 0.3, w * k * Pt - 0.6, h * k * Pt - 0.6, Fill);
        }

        public void Block(double x, double y, double w, double h)
        {
            if (!dry) canvas.FillRect(X(x), Y(y + h), w * k * Pt, h * k * Pt, Ink);
        }

        /// <summary>Fits the image inside the box, keeping its proportions, centred.</summary>
        public void Image(double x, double y, double w, double h, EmbeddableImage img)
        {
            // Images with no width or height are skipped, which also avoids dividing by zero.
            if (dry || img.Width <= 0 || img.Height <= 0) return;
            double scale = Math.Min(w / img.Width, h / img.Height);
            double iw = img.Width * scale, ih = img.Height * scale;
            double ix = x + (w - iw) / 2, iy = y + (h - ih) / 2;
            canvas.DrawImage(X(ix), Y(iy + ih), iw * k * Pt, ih * k * Pt, img);
        }

        public void Text(double x, double y, double w, string? text, double size, bool bold = false,
            string align = "left", bool rtl = false, Rgb? color = null)
        {
            if (dry || string.IsNullOrEmpty(text)) return;
            // After scaling, text is never smaller than 6.5 pt on A5 or 5 pt elsewhere. The
            // baseline is dropped by 0.82 of the size, so y marks the top of the text.
            double sz = Math.Max(size * k, M.A5 ? 6.5 : 5);
            canvas.Text(X(x), Y(y) - sz * 0.82, w * k * Pt, text, sz, color ?? Ink, bold, align, rtl, true);
        }

        /// <summary>Shrinks the text down to its minimum size to fit the width, then cuts it with an ellipsis.</summary>
        public void Fit(double x, double y, double w, string? text, double size, double minSize, bool bold = false,
            string align = "left", bool rtl = false, Rgb? color = null)
        {
            // Blank text draws nothing. A dry pen returns before measuring anything, so Fit never
            // affects sizing.
            if (dry || string.IsNullOrWhiteSpace(text)) return;
            double maxW = w * k * Pt;
            // On A5 the floor is the size itself, capped at 8, so minSize is not used there.
            // Elsewhere the floor is the scaled minSize, never below 5 pt.
            double min = M.A5 ? Math.Min(size, 8) : Math.Max(minSize * k, 5);
            double sz = Math.Max(size * k, M.A5 ? Math.Min(size, 8) : 5);
            string s = text.Trim();
            // Shrinks in 0.25 pt steps until the text fits or the floor is reached.
            while (sz > min && canvas.TextWidthPt(s, sz, rtl, bold, true) > maxW)
                sz = Math.Max(min, sz - 0.25);
            if (canvas.TextWidthPt(s, sz, rtl, bold, true) > maxW)
            {
                int n = s.Length;
                // Cuts characters from the end until the text plus "…" fits. A high surrogate left
                // dangling is dropped too, so a pair is never split.
                while (n > 1 && canvas.TextWidthPt(s.Substring(0, n).TrimEnd() + "…", sz, rtl, bold, true) > maxW)
                {
                    n--;
                    if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
                }
                s = s.Substring(0, n).TrimEnd() + "…";
            }
            canvas.Text(X(x), Y(y) - sz * 0.82, maxW, s, sz, color ?? Ink, bold, align, rtl, true);
        }

        /// <summary>Breaks the text into lines no wider than <paramref name="w"/>, keeping its own line breaks.</summary>
        public List<string> Wrap(string? text, double w, double size)
        {
            var lines = new List<string>();
            // Blank text gives an empty list. Callers count the lines, so a blank note takes no
            // height.
            if (string.IsNullOrWhiteSpace(text)) return lines;
            double sz = Math.Max(size * k, 5);
            double maxW = w * k * Pt;
            // Carriage returns are removed and each remaining line break starts a new paragraph.
            // Paragraphs that are empty add no line.
            foreach (var para in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    // Measured as regular left-to-right text. A single word wider than w stays
                    // whole on its own line.
                    if (line.Length > 0 && canvas.TextWidthPt(next, sz, false, false, true) > maxW)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                        line = next;
                }
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }
    }

    // ---- Multi-page card ------------------------------------------------------------------------

    /// <summary>
    /// The running position down the page for a flowed copy; turns over to a new page when a
    /// block will not fit above the footer. <c>total</c> is 0 on the sizing pass.
    /// </summary>
    private sealed class Flow
    {
        private readonly Pen p; private readonly JobSheetDto d; private readonly DateTimeOffset printedAt;
        private readonly TimeZoneInfo tz; private readonly int total;
        public double Y;

        public Flow(Pen p, JobSheetDto d, DateTimeOffset printedAt, TimeZoneInfo tz, int total)
        {
            this.p = p; this.d = d; this.printedAt = printedAt; this.tz = tz; this.total = total;
        }

        /// <summary>
        /// The lowest Y content may reach: 290 − 11 − 2 = 277 mm on A4 and 190 mm on A5.
        /// </summary>
        private static double Limit => PageBottom - FooterH - 2;

        public bool Fits(double h) => Y + h <= Limit;
        public double Remaining => Limit - Y;

        /// <summary>Closes the page with its footer and opens the next under a running head.</summary>
        public void NewPage()
        {
            // Footer first, while p.Pages still numbers the page being closed.
            PageFooter(p, d, printedAt, tz, p.Pages, total);
            p.NewPage();
            // Each continuation page opens with a bilingual running head and rule, and content
            // resumes 8 mm below the top.
            Y = Top;
            p.Text(Left, Y, Width * .7, $"JOB CARD · WORKSHOP COPY · {d.JobNo}",
                9, bold: true);
            p.Text(Left, Y, Width, "بطاقة العمل · نسخة الورشة", 9, bold: true, rtl: true, align: "right");
            p.Line(Left, Y + 5.2, Right, Y + 5.2, 0.8);
            Y += 8;
        }

        /// <summary>Room for a block, by turning over when it will not fit. True when it turned over.</summary>
        public bool Need(double h)
        {
            // Returns false without drawing when the block fits. Callers use a true result to
            // repeat their headings.
            if (Fits(h)) return false;
            NewPage();
            return true;
        }
    }
}
