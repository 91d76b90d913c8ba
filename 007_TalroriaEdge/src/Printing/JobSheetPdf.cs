/*
 * Turns a job sheet DTO into PDF bytes, either as one fixed page or as a card that flows over as
 * many pages as it needs. Render makes the chosen style, date format and DTO current in
 * thread-static state, and RenderCore then picks the path. The single-page path lays the sheet out
 * dry once for each rung of a row-cap ladder and keeps the first rung that ends above the page
 * bottom. The flowing path makes a dry pass to count pages and then a real one, with Flow breaking
 * pages and drawing each page's footer. Both paths share the same block helpers, which read page
 * geometry through M and draw in millimetres through Pen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Printing;

/// <summary>
/// Renders the garage job sheet — the paper that travels with the car through the floor,
/// and the paper the customer drops the car with at intake. It shows what is wanted and
/// what is taken, and no prices at all.
///
/// Like the gate pass this file carries the PDF layout of its own rather than taking it
/// from <see cref="GatePassPdf"/>.
///
/// Two layouts, chosen by kind and variant: the single-page sheet with its fixed blocks,
/// and the flowing floor card with its continuing tables.
///
/// <para>Mm coordinates are authored for an 186&#160;mm content width (the A4 layout
/// the sheet was drawn at).</para>
/// </summary>
public static class JobSheetPdf
{
    /// <summary>
    /// The paper names are shared with GatePassPdf, so both documents accept the same paper
    /// choices.
    /// </summary>
    public static readonly IReadOnlyList<string> Papers = GatePassPdf.Papers;
    
    // Ink and rules track the paper style (SheetLook.Current).

    private static Rgb Ink => SheetLook.Current.Ink;
    private static Rgb Mute => SheetLook.Current.Mute;
    private static Rgb Hair => SheetLook.Current.Hair;

    // Page geometry follows the paper. The flowing card reads its page coordinates from
    // <see cref="M"/>, so A4 and A5 share the same drawing code.
    private static readonly Metrics A4Metrics = new(Top: 10, Left: 12, Right: 198, PageBottom: 290, A5: false);
    /// <summary>
    /// The A5 content runs from 8 to 140 mm, which is 132 mm wide. The A4 content runs from 12 to
    /// 198 mm, which is the 186 mm that S and the mm column widths are measured against.
    /// </summary>
    private static readonly Metrics A5Metrics = new(Top: 8, Left: 8, Right: 140, PageBottom: 203, A5: true);
    /// <summary>
    /// Only RenderFlow sets this, and only for the length of one render. Left null, M falls back to
    /// A4, so the single-page path always lays out in A4 millimetres and lets Pen's scale factor
    /// shrink them onto an A5 page.
    /// </summary>
    [ThreadStatic] private static Metrics? _metrics;

    /// <summary>
    /// Every geometry property below goes through M, so the same drawing code serves A4 and A5 once
    /// RenderFlow has chosen the metrics.
    /// </summary>
    private static Metrics M => _metrics ?? A4Metrics;
    private static double Top => M.Top;
    private static double Left => M.Left;
    private static double Right => M.Right;
    /// <summary>
    /// This is 186 mm on A4 and 132 mm on A5. Column shares and centring are computed from it.
    /// </summary>
    private static double Width => M.Right - M.Left;
    private static double PageBottom => M.PageBottom;
    /// <summary>
    /// This is the band kept free for the footer at the page bottom. Flow keeps content a further 2
    /// mm above it, and the single-page layout sizes its signature boxes against it.
    /// </summary>
    private const double FooterH = 11;

    /// <summary>
    /// Scales a width measured against the 186&#160;mm A4 content width to the current page.
    /// </summary>
    private static double S(double a4Width) => a4Width * Width / 186d;

    // ---- English / Arabic pairs.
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
    private const string EstNoEn = "Estimate no.";
    private const string EstNoAr = "رقم التقدير";
    private const string LpoEn = "LPO No";
    private const string LpoAr = "رقم أمر الشراء";

    /// <summary>PDF points per millimetre (72&#160;pt per inch).</summary>
    private const double Pt = 72.0 / 25.4;

    // ------------------------------------------------------------------
    // Flowing floor card.
    // ------------------------------------------------------------------
    //
    // It stands apart from the basic layout because it has two volumes rather than one: the
    // work lines, and what was taken from stock. So it runs its own flow instead of Layout().
    //
    // The floor copy never carries prices, whatever the choices say.

    /// <summary>
    /// True for the floor card with the detailed variant chosen.
    /// </summary>
    internal static bool IsDetailed(JobSheetDto d) =>
        d.Kind == "FLOOR" && string.Equals(d.Choice?.Variant, "detailed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lays out the detailed floor card, and the A5 floor card, over several pages. The page height
    /// is passed to Pen so that it can flip y. The scale is 1.0 because the A5 metrics already give
    /// A5 coordinates, unlike the single-page path, which scales A4 coordinates down.
    /// </summary>
    private static byte[] RenderFlow(JobSheetDto d, bool a5, DateTimeOffset printedAt, TimeZoneInfo tz)
    {
        var (w, h) = a5 ? (148.0, 210.0) : (210.0, 297.0);
        // The metrics must be set before any measuring, since the dry pass and the real pass both
        // read M. The finally block clears them, so a later single-page render on this thread
        // falls back to A4.
        _metrics = a5 ? A5Metrics : A4Metrics;

        try
        {
        // Two passes: a dry walk counts the pages, so every footer can print the total.
        var dry = new Pen(new PdfCanvas(w * Pt, h * Pt), 1.0, h, dry: true);
        // The dry pass runs with total 0. Its footers draw nothing, and its page breaks come from
        // the same Flow.Need calls and text measurements as the real pass, so dry.Pages matches
        // the page count of the real pass.
        FlowLayout(dry, d, printedAt, tz, 0);
        // Every footer in the real pass prints this as "of N". With a 3-page card, page 1 reads
        // "Page 1 of 3".
        int total = dry.Pages;

        var canvas = new PdfCanvas(w * Pt, h * Pt);
        // The style strip for the first page is drawn here. Later pages get theirs in Pen.NewPage.
        SheetLook.DrawStrip(canvas);
        FlowLayout(new Pen(canvas, 1.0, h, dry: false), d, printedAt, tz, total);
        return canvas.Build();
        }
        finally { _metrics = null; }
    }

    /// <summary>
    /// Draws the flow's footer: no-prices note, printed-by stamp, page count.
    /// </summary>
    private static void PageFooter(Pen p, JobSheetDto d, DateTimeOffset printedAt, TimeZoneInfo tz, int page, int total)
    {
        // The footer starts 11 mm above the page bottom: at 279 mm on A4 and at 192 mm on A5.
        double fy = PageBottom - FooterH;
        p.Line(Left, fy, Right, fy, 1.0);
        p.Text(Left, fy + 1.6, Width * 0.5, "This sheet carries no prices.", 8, bold: true);
        p.Text(Left, fy + 5.4, Width * 0.5, "هذه الورقة لا تتضمن أي أسعار.", 8.5, bold: true, rtl: true);
        // The print time is converted to the sheet's zone and formatted with the invariant
        // culture, so the month abbreviation stays English whatever the thread culture. The
        // printer's name is appended only when it is not blank.
        string walked = "Printed by Talroria Garage Pro · "
            + TimeZoneInfo.ConvertTime(printedAt, tz).ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)
            + (string.IsNullOrWhiteSpace(d.PrintedBy) ? "" : " · " + d.PrintedBy);
        // Fit starts at 7 pt and shrinks toward 5 pt, so a long printed-by name stays on one line
        // in the right 60 % of the width.
        p.Fit(Left + Width * 0.40, fy + 1.6, Width * 0.6, walked, 7, 5, align: "right", color: Mute);
        // Math.Max covers the dry pass, where total is 0, so the footer still reads "Page n of n"
        // rather than "of 0".
        p.Text(Left + Width * 0.40, fy + 4.8, Width * 0.6, $"Page {page} of {Math.Max(total, page)}  {d.JobNo}",
            7, align: "right", color: Mute);
    }

    /// <summary>
    /// The order of blocks is: header, the work tables, the issued and technician tables,
    /// complaints, inspection, the sign-off extras, and finally the two signature boxes.
    /// Flow.NewPage draws the footers of earlier pages. This method draws only the footer of the
    /// last page.
    /// </summary>
    private static void FlowLayout(Pen p, JobSheetDto d, DateTimeOffset printedAt, TimeZoneInfo tz, int total)
    {
        var f = new Flow(p, d, printedAt, tz, total);
        // The A5 or A4 header is chosen by the current metrics, not by the sheet kind. Both return
        // the y below the intake band, which becomes the flow's starting point.
        f.Y = M.A5 ? DrawHeadA5(p, d, tz, Top) : DrawHead(p, d, tz, Top);

        if (IsDetailed(d))
        {
            // The detailed card prints one table per line kind, in this fixed order. A line whose
            // Section key matches none of the four keys appears in no table.
            foreach (var kind in new[] { GarageLineKind.Service, GarageLineKind.Labour, GarageLineKind.Part, GarageLineKind.Other })
            {
                // The comparison is ordinal, so a line's Section must equal the key exactly, case
                // included.
                var group = d.Lines.Where(l => string.Equals(l.Section, GarageLineKinds.Key(kind), StringComparison.Ordinal)).ToList();
                if (group.Count > 0) WorkSection(p, f, kind, sections: true, GarageLineKinds.LabelEn(kind), GarageLineKinds.LabelAr(kind), group);
            }
        }
        else if (d.Lines.Count > 0)
        {
            // The non-detailed card, which is the A5 floor card, puts every line in one table. The
            // kind Service with sections false selects the general column set.
            WorkSection(p, f, GarageLineKind.Service, sections: false, "Work to do · no prices", "الأعمال المطلوبة", d.Lines);
        }

        // With no lines at all, a 10 mm box with a dash stands in for the work table. Need(14)
        // keeps it and its gap on one page.
        if (d.Lines.Count == 0)
        {
            f.Need(14);
            Section(p, Left, f.Y, Width, 10, "Work to do · no prices", "الأعمال المطلوبة");
            p.Text(Left + 2, f.Y + 6.4, Width - 4, "—", 8.5, color: Mute);
            f.Y += 13;
        }

        // What was taken out — its own table, because it arrives late and grows during the
        // job rather than in one go.
        if (IsDetailed(d)) IssuedBlock(p, f, d);
        // The issued table always prints on the detailed card. The technician table also needs the
        // "technicians" option, which On treats as shown unless it is set to false.
        if (IsDetailed(d) && On(d, "technicians")) TechniciansBlock(p, f, d);

        // Complaints and findings — the two planning inputs from intake.
        var measure = new Pen(new PdfCanvas(1, 1), 1, 1, dry: true);
        f.Need(Math.Max(40, DrawComplaints(measure, d, 0, cap: 12)));
        // Complaints and inspection are drawn as single boxes that cannot break. Each is measured
        // first and moves to a new page when its height, or at least 40 mm, does not fit.
        f.Y = DrawComplaints(p, d, f.Y, cap: 12);
        f.Need(Math.Max(40, DrawInspection(measure, d, 0, noteCap: 4, findingCap: 12)));
        f.Y = DrawInspection(p, d, f.Y, noteCap: 4, findingCap: 12);

        // Sign-off. The optional extras are measured first and a page is dropped for them
        // together with the boxes if they will not fit where they stand.
        double extras = DrawSignOffExtras(new Pen(new PdfCanvas(1, 1), 1, 1, dry: true), d, 0);
        // The space needed is the extras' height, plus 24 mm for the supervisor and quality boxes,
        // plus a 4 mm margin. If that does not fit, both move to a new page together.
        f.Need(extras + 24 + 4);
        f.Y = DrawSignOffExtras(p, d, f.Y);

        // The two boxes share the width with a 6 mm gap between them. On A4 each box is (186 − 6)
        // / 2 = 90 mm wide.
        var boxes = new[] { ((Width - 6) / 2, "Workshop supervisor", "مشرف الورشة"),
                ((Width - 6) / 2, "Quality check", "فحص الجودة") };
        double bx = Left;
        foreach (var (w, en, ar) in boxes)
        {
            Section(p, bx, f.Y, w, 24, en, ar);
            double lx = bx + 2, ly = f.Y + 6.6;
            // A5 labels use 7 pt, since Pen.Text raises any A5 text below 6.5 pt anyway.
            int nf = M.A5 ? 7 : 6;
            p.Text(lx, ly, 14, "Name", nf, bold: true, color: Mute);
            p.Line(lx + 15, ly + 3.6, bx + w - 2, ly + 3.6, 0.25, Hair);
            // The Signature and Date rules sit 11.5 mm and 4.6 mm above the box bottom, with their
            // labels 3.4 mm higher. These match the single-page boxes at their minimum 24 mm
            // height.
            p.Text(lx, f.Y + 24 - 11.5 - 3.4, 16, "Signature", nf, bold: true, color: Mute);
            p.Line(lx + 15, f.Y + 24 - 11.5, bx + w - 2, f.Y + 24 - 11.5, 0.25, Hair);
            p.Text(lx, f.Y + 24 - 4.6 - 3.4, 14, "Date", nf, bold: true, color: Mute);
            p.Line(lx + 15, f.Y + 24 - 4.6, bx + w - 2, f.Y + 24 - 4.6, 0.25, Hair);
            bx += w + 6;
        }

        // p.Pages is the number of the page now being drawn, so the last page gets its own footer
        // here.
        PageFooter(p, d, printedAt, tz, p.Pages, total);
    }

    // ---- Flowing card ------------------------------------------------

    /// <summary>
    /// A5 header: the company identity at the left, the card title and the no-prices plate
    /// at the right, or the alternative letterhead for the banner and offset styles.
    /// </summary>
    private static double DrawHeadA5(Pen p, JobSheetDto d, TimeZoneInfo tz, double y)
    {
        // Banner and Offset head the sheet with the company's own block.
        if (SheetLook.Current.Layout is PrintLayout.Banner or PrintLayout.Offset)
        {
            // LetterheadAlt returns the height it used (30 or 37 mm). The rule goes 1.5 mm below
            // that, and the rest of the header starts 2.5 mm under the rule.
            y += LetterheadAlt(p, d, y, floor: true) + 1.5;
            p.Line(Left, y, Right, y, SheetLook.Current.RuleW, SheetLook.Current.Accent);
            if (SheetLook.Current.DoubleRule) p.Line(Left, y + 1.1, Right, y + 1.1, 0.3, SheetLook.Current.Accent2);
            return DrawHeadA5Body(p, d, tz, y + 2.5);
        }
        // Company identity at the left of the band, title and plate at the right.
        p.Fit(Left, y, 66, d.CompanyName ?? "", 11.5, 8.5, bold: true);
        // The company block takes 66 mm at the left. The Arabic name, address and phone each print
        // only when they are not blank, on fixed rows, so a missing one leaves a gap rather than
        // shifting the rows below.
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
            p.Fit(Left, y + 5.0, 66, d.CompanyNameAr, 10, 8, rtl: true);
        if (!string.IsNullOrWhiteSpace(d.CompanyAddress))
            p.Fit(Left, y + 10.0, 66, d.CompanyAddress, 8, 8, color: Mute);
        if (!string.IsNullOrWhiteSpace(d.CompanyPhone))
            p.Fit(Left, y + 14.0, 66, "Tel " + d.CompanyPhone, 8, 8, color: Mute);
        // The title band starts 2 mm right of the company block and runs to the right margin. The
        // titles are right-aligned inside it.
        double bandX = Left + 66 + 2;
        p.Text(bandX, y + 0, Right - bandX, "JOB CARD · WORKSHOP COPY", 9.5, bold: true, align: "right");
        p.Text(bandX, y + 5, Right - bandX, "بطاقة العمل · نسخة الورشة", 9.5, bold: true, align: "right", rtl: true);
        // The NO PRICES plate is 36 mm wide and flush with the right margin. The English text sits
        // at its left and the Arabic text is right-aligned within it.
        p.Rect(Right - 36, y + 11.5, 36, 5.4, 0.45);
        p.Text(Right - 36 + 1.2, y + 12.8, 16, "NO PRICES", 7, bold: true);
        p.Text(Right - 36 + 16, y + 12.8, 18.8, "بدون أسعار", 7, align: "right", rtl: true);
        if (d.Cancelled)
        {
            // The CANCELLED stamp sits 3 mm left of the plate. On A5 it starts at 140 − 36 − 3 −
            // 34 = 67 mm.
            double sx = Right - 36 - 3 - 34;
            p.Rect(sx, y + 11.2, 34, 6, 1.2);
            p.Text(sx + 1.5, y + 12.3, 22, "CANCELLED", 9, bold: true);
            p.Text(sx + 22, y + 12.5, 10.5, "ملغى", 8.5, bold: true, align: "right", rtl: true);
        }
        // The A5 header band is a fixed 19 mm high, whichever company lines were drawn.
        y += 19;
        p.Line(Left, y, Right, y, SheetLook.Current.RuleW, SheetLook.Current.Accent);
        if (SheetLook.Current.DoubleRule) p.Line(Left, y + 1.1, Right, y + 1.1, 0.3, SheetLook.Current.Accent2);
        return DrawHeadA5Body(p, d, tz, y + 2.5);
    }

    private static double DrawHeadA5Body(Pen p, JobSheetDto d, TimeZoneInfo tz, double y)
    {
        // MetaCells has already scaled the cell widths so that together they fill the full content
        // width.
        var meta = MetaCells(d, tz, a5: true);
        p.Outline(Left, y, Width, 11.5, 0.45);
        double x = Left;
        for (int i = 0; i < meta.Length; i++)
        {
            var (w, en, ar, v, minSize) = meta[i];
            // Only the first cell, the job or estimate number, is shaded, to mark it as the
            // sheet's identity.
            if (i == 0) p.Shade(Left, y, w, 11.5);
            if (i > 0) p.Line(x, y, x, y + 11.5, 0.45);
            // The English label sits at the cell's left and the Arabic label is right-aligned on
            // the same row, so both fit in a 4.6 mm label strip.
            p.Text(x + 1.5, y + 0.9, w - 3, en, 6.5, bold: true, color: Mute);
            p.Text(x + 1.5, y + 0.8, w - 3, ar, 6.5, align: "right", rtl: true, color: Mute);
            // The cell's fifth value is the starting size here, and Fit shrinks toward 8. On A5
            // the job number starts at 11 pt and the other cells at 9 to 10.5 pt.
            p.Fit(x + 1.5, y + 4.6, w - 3, v, minSize, 8, bold: true);
            x += w;
        }
        y += 11.5 + 3;

        // Customer / Vehicle.
        var customer = new List<Row>
        {
            new("Name", "الاسم", d.CustomerName ?? d.CustomerNameAr ?? "—"),
            new("Mobile", "الجوال", d.CustomerPhone ?? "—"),
        };
        // TrnValue is null unless this is a floor card with the customerTrn option on and a
        // non-blank number, so the row is simply left out.
        var trn = TrnValue(d);
        if (trn != null) customer.Add(new Row(TrnEn, TrnAr, trn));
        // On A5 the driver's name and mobile share one row, joined by two spaces. The A4 header
        // uses two rows for them.
        if (d.DriverName != null || d.DriverMobile != null)
            customer.Add(new Row("Driver", "السائق", Join("  ", d.DriverName, d.DriverMobile) ?? "—"));

        var vehicle = new List<Row>
        {
            new("Plate", "رقم اللوحة", d.PlateText ?? "—"),
            new("Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model,
                    d.ModelYear?.ToString(CultureInfo.InvariantCulture), d.Colour) ?? "—"),
        };
        // The VIN and the engine number share one row. Join drops either one when it is blank, and
        // the row shows a dash when both are blank.
        if (On(d, "vin")) vehicle.Add(new Row("VIN", "رقم الشاصي", Join("  ·  ", d.Vin, d.EngineNo) ?? "—"));
        // Both boxes get the height of the longer list, so the Customer and Vehicle boxes line up
        // side by side.
        int rows = Math.Max(customer.Count, vehicle.Count);
        const double rowH = 8.2;
        // Each box gets half the width less a 4 mm gap. On A5 that is (132 − 4) / 2 = 64 mm.
        double boxW = (Width - 4) / 2;
        // The lambda captures y as it stands here. Rows start 5.4 mm below the box top, under its
        // title strip, and are spaced 8.2 mm apart.
        var stack = new Action<double, List<Row>>((x, list) =>
        {
            for (int i = 0; i < list.Count; i++)
            {
                var (en, ar, v, rtl) = list[i];
                double ty = y + 5.4 + i * rowH;
                if (i > 0) p.Line(x, ty, x + boxW, ty, 0.2, Hair);
                p.Text(x + 1.8, ty + 0.7, boxW * 0.5, en.ToUpperInvariant(), 6.0, bold: true, color: Mute);
                p.Text(x + 1.8, ty + 0.6, boxW - 3.6, ar, 6.5, align: "right", rtl: true, color: Mute);
                // The value is fitted from 9 pt down to 8 pt. Only the first row, the name or the
                // plate, is bold.
                p.Fit(x + 1.8, ty + 3.3, boxW - 3.6, v, 9, 8, bold: i == 0, rtl: rtl);
            }
        });
        // With three customer rows and two vehicle rows, both boxes are 5.4 + 3 × 8.2 = 30 mm
        // high.
        double boxH = 5.4 + rows * rowH;
        Section(p, Left, y, boxW, boxH, "Customer", "العميل");
        Section(p, Left + boxW + 4, y, boxW, boxH, "Vehicle", "المركبة");
        stack(Left, customer);
        stack(Left + boxW + 4, vehicle);
        y += boxH + 2.5;

        // Vehicle intake band: only the readings the shop actually takes.
        var cells = IntakeParts(d);
        p.Outline(Left, y, Width, 16.5, 0.45);
        double ex = Left;
        for (int i = 0; i < cells.Length; i++)
        {
            var (w, en, ar, kind) = cells[i];
            if (i > 0) p.Line(ex, y, ex, y + 16.5, 0.45);
            p.Shade(ex, y, w, 8.4);
            p.Text(ex + 1.5, y + 0.9, w - 3, en, 7, bold: true);
            p.Text(ex + 1.5, y + 4.4, w - 3, ar, 7, align: "right", rtl: true);
            // Each cell's kind key chooses what DrawIntakeValue prints: an odometer reading, the
            // fuel gauge, or the branch.
            DrawIntakeValue(p, d, ex + 1.5, y + 10.2, w - 3, kind, a5: true);
            ex += w;
        }
        return y + 16.5 + 3;
    }

    /// <summary>
    /// Turns fractions of the content width into column widths. Each width is rounded to 0.01 mm,
    /// and the last column gets whatever width is left, so the columns always add up to exactly
    /// Width whatever the last share says.
    /// </summary>
    private static (double Width, string En, string Ar)[] Shares(params (double, string, string)[] shares)
    {
        var cols = new (double Width, string En, string Ar)[shares.Length];
        double used = 0;
        for (int i = 0; i < shares.Length; i++)
        {
            // For the A4 labour table, 0.045, 0.34, 0.10, 0.14, 0.17 and 0.09 of 186 mm give 8.37,
            // 63.24, 18.6, 26.04, 31.62 and 16.74 mm. That leaves 186 − 164.61 = 21.39 mm for
            // Checked.
            double w = i == shares.Length - 1 ? Width - used : Math.Round(shares[i].Item1 * Width, 2);
            cols[i] = (w, shares[i].Item2, shares[i].Item3);
            used += w;
        }
        return cols;
    }

    // Column shares per table; the last column takes what is left of the width.
    private static (double Width, string En, string Ar)[] SectionColumns(GarageLineKind kind, bool sections)
    {
        // On A5, width moves from Description to the From and Done columns, so they stay readable
        // at the A5 minimum text size.
        bool a5 = M.A5;
        // The labour table puts Hours where the others have Qty. The part table adds a Code
        // column, which moves Description to index 2. SectionRow relies on this same column order.
        if (sections && kind == GarageLineKind.Labour)
            return Shares((0.045, "#", ""), (a5 ? 0.27 : 0.34, DescriptionEn, DescriptionAr),
                (a5 ? 0.09 : 0.10, HoursEn, HoursAr), (a5 ? 0.19 : 0.14, FromEn, FromAr),
                (0.17, "Technicians", "الفنيون"), (a5 ? 0.115 : 0.09, "Done", "تم"), (1.0, "Checked", "فُحص"));
        if (sections && kind == GarageLineKind.Part)
            return Shares((0.045, "#", ""), (0.13, CodeEn, CodeAr),
                (a5 ? 0.24 : 0.31, DescriptionEn, DescriptionAr), (0.10, "Qty", "الكمية"),
                (a5 ? 0.19 : 0.14, FromEn, FromAr), (a5 ? 0.115 : 0.13, TakenEn, TakenAr), (1.0, "Checked", "فُحص"));
        // This is the general column set, used for service and other lines and for the single
        // table on the non-detailed card.
        return Shares((0.045, "#", ""), (a5 ? 0.3 : 0.41, DescriptionEn, DescriptionAr),
            (0.10, "Qty", "الكمية"), (a5 ? 0.19 : 0.15, FromEn, FromAr),
            (a5 ? 0.17 : 0.15, "Technicians", "الفنيون"), (a5 ? 0.115 : 0.09, "Done", "تم"), (1.0, "Checked", "فُحص"));
    }

    /// <summary>
    /// One continuing section of the work to do — a fresh table per section, with the
    /// header repeated under a continuation bar when the rows run onto a new page.
    /// Waiting lines follow the approved ones under a "not approved" band, without
    /// tick boxes.
    /// </summary>
    private static void WorkSection(Pen p, Flow f, GarageLineKind kind, bool sections,
        string title, string titleAr, List<JobSheetLineDto> lines)
    {
        // The column set and the description index must agree. The part table's description is in
        // column 2 and every other table's is in column 1.
        var cols = SectionColumns(kind, sections);
        // SectionRow draws the description in this column, and the wrap width is taken from it.
        int descCol = sections && kind == GarageLineKind.Part ? 2 : 1;

        // The bar is a 4.8 mm title strip followed by a 5 mm header row, 9.8 mm in all. A
        // continued bar adds a "(continued)" suffix in both languages.
        var bar = new Action<bool>(continued =>
        {
            p.Rect(Left, f.Y, Width, 4.8, 0.45);
            p.Shade(Left, f.Y, Width, 4.8);
            p.Text(Left + 1.8, f.Y + 1, Width * 0.6, continued ? title.ToUpperInvariant() + " (continued)" : title.ToUpperInvariant(),
                7.2, bold: true);
            p.Text(Left + 1.8, f.Y + 0.9, Width - 3.6, continued ? titleAr + " (تابع)" : titleAr,
                7.8, bold: true, align: "right", rtl: true);
            f.Y += 4.8;
            HeaderRow(p, f.Y, cols);
            f.Y += 5;
        });

        // Approved lines.
        var placed = lines.Where(l => l.Status != "WAITING").ToList();

        // Lines still waiting for approval.
        var carried = lines.Where(l => l.Status == "WAITING").ToList();

        // The lambda draws a set of rows. The boxes flag chooses whether the Done and Checked tick
        // boxes are drawn, and approved lines get them.
        var rows = new Action<List<JobSheetLineDto>, bool>((set, boxes) =>
        {
            foreach (var l in set)
            {
                // The description is the one column of unknown length: at most two lines,
                // the second ending in an ellipsis when more was cut.
                var lines2 = p.Wrap(l.Description, cols[descCol].Item1 - 3, 8.5);
                // A blank description wraps to no lines. Math.Max still gives the row one line's
                // height, and the cell stays empty.
                int take = Math.Min(2, Math.Max(1, lines2.Count));
                // If a description wraps to four lines, take is 2, and only the second shown line
                // gets " …" to mark the text that was cut.
                var show = lines2.Take(take).Select((t, i) => i == take - 1 && lines2.Count > take ? t + " …" : t).ToList();
                double rowH = take == 1 ? 5.2 : 9.4;

                // Need keeps 1.5 mm of slack below the row. When it starts a new page, the
                // continued bar and header are drawn first, so no row sits on a page without a
                // header.
                if (f.Need(rowH + 1.5)) bar(true);
                SectionRow(p, f.Y, cols, kind, sections, l, boxes, show, descCol);
                // The hairline sits 0.6 mm above the next row's top, so it closes this row.
                p.Line(Left, f.Y + rowH - 0.6, Right, f.Y + rowH - 0.6, 0.2, color: Hair);
                f.Y += rowH;
            }
        });

        // The bar and its header never sit alone at the foot of a page.
        f.Need(21.6);
        // The Need(21.6) just above covers 9.8 mm of bar and header plus two 5.2 mm rows, so a
        // table never starts with its header alone at a page foot.
        bar(false);
        rows(placed, true);

        // Waiting lines go under their own shaded band so they are not started by mistake. The
        // 11.1 mm check covers the 5 mm band plus one single-line row, and on a page break the bar
        // is repeated above the band.
        if (carried.Count > 0)
        {
            if (f.Need(11.1)) bar(true);
            p.Shade(Left, f.Y - 0.4, Width, 4.4);
            p.Text(Left + 2, f.Y + 0.2, Width / 2, "Not approved yet: do not start".ToUpperInvariant(), 7,
                bold: true);
            p.Text(Left + Width / 2, f.Y + 0.1, Width / 2 - 2, "لم تتم الموافقة بعد: لا تبدأ", 7.5,
                bold: true, align: "right", rtl: true);
            f.Y += 5;
            // Waiting rows get no tick boxes. Their Done and Checked columns stay empty.
            rows(carried, false);
        }

        // Line count, and for labour the booked hours.
        f.Need(6);
        // The count includes waiting lines as well as approved ones, for example "3 lines" or "1
        // line".
        string foot = $"{lines.Count} {(lines.Count == 1 ? "line" : "lines")}";
        if (sections && kind == GarageLineKind.Labour)
        {
            // Hours are parsed with the invariant culture. A missing or unparsable value counts as
            // 0, so "1.5", "2" and "x" add up to 3.5.
            decimal hours = lines.Sum(l => decimal.TryParse(l.Hours, NumberStyles.Number, CultureInfo.InvariantCulture, out var h) ? h : 0m);
            // The "0.####" format drops trailing zeros, so 3.50 prints as "3.5". A total of zero
            // adds nothing to the footer.
            if (hours > 0) foot += " · " + HoursEn.ToLowerInvariant() + ": " + hours.ToString("0.####", CultureInfo.InvariantCulture);
        }
        p.Text(Left, f.Y + 0.6, Width, foot, 7.5,
            align: "right", color: Mute);
        f.Y += 6.2;
    }

    /// <summary>
    /// Draws one table row at ty. Each column helper draws its cell and then moves x by that
    /// column's width.
    /// </summary>
    private static void SectionRow(Pen p, double ty, (double Width, string En, string Ar)[] cols, GarageLineKind kind, bool sections,
        JobSheetLineDto l, bool boxes, List<string> description, int descCol)
    {
        double x = Left;
        // Since cell, desc and box all move x forward, they must be called once for each column,
        // in column order. A skipped call would shift every cell after it into the wrong column.
        void cell(int i, string? text, double size = 8.5, bool bold = false, Rgb? color = null, string align = "left")
        {
            // Text shrinks toward 8 pt on A5 and 6 pt on A4.
            p.Fit(x + 1.5, ty, cols[i].Width - 3, text, size, M.A5 ? 8 : 6, align: align, bold: bold, color: color);
            x += cols[i].Width;
        }
        void desc(int i)
        {
            // The wrapped description lines are drawn 4.2 mm apart, which fits the 9.4 mm two-line
            // row.
            for (int j = 0; j < description.Count; j++) p.Fit(x + 1.5, ty + j * 4.2, cols[i].Width - 3, description[j], 8.5, M.A5 ? 8 : 6);
            x += cols[i].Width;
        }
        void box(int i)
        {
            // The 3.4 mm tick box is centred in its column. Without boxes, x still moves on so the
            // next column stays aligned.
            if (boxes) p.Rect(x + (cols[i].Width - 3.4) / 2, ty + 0.2, 3.4, 3.4, 0.4);
            x += cols[i].Width;
        }

        // With a unit, the quantity reads "2 L". Without one, it is the bare quantity.
        string qty = l.Uom == null ? l.Qty : l.Qty + " " + l.Uom;
        cell(0, l.LineNo.ToString(CultureInfo.InvariantCulture), 8, color: Mute, align: "right");

        // The part table reads: #, code, description, qty, from, a Taken box and a Checked box. It
        // returns early because its order differs from the other tables.
        if (sections && kind == GarageLineKind.Part)
        {
            cell(1, l.ItemCode ?? "", 8, color: Mute);
            desc(descCol);
            cell(3, qty);
            cell(4, l.Origin, 8, color: Mute);
            box(5);
            box(6);
            return;
        }

        desc(descCol);
        // The labour table shows the booked hours, falling back to the quantity when the line has
        // none.
        if (sections && kind == GarageLineKind.Labour) cell(2, l.Hours ?? qty, 8.5); else cell(2, qty);
        cell(3, l.Origin, 8, color: Mute);
        // Technicians are shown unless the floor card's options turn them off. _current is the DTO
        // that Render has made current.
        cell(4, (_current == null || On(_current, "technicians")) ? l.Technicians ?? "" : "", 8);
        box(5);
        box(6);
    }

    /// <summary>
    /// A table that continues on the next page under a repeated header.
    /// </summary>
    private static void TableBlock(Pen p, Flow f, string en, string ar,
        (double Width, string En, string Ar)[] cols, int count, Action<int> row)
    {
        // The do-while runs at least once, so an empty table still prints its title, its header
        // and a "None" row.
        int done = 0;
        bool first = true;
        do
        {
            // 18.4 mm is the room for the 5.4 mm title, the 5 mm header, one 5 mm row and the 3 mm
            // gap after the table.
            f.Need(18.4);
            // The header is always here, so the rows left on a page are the same whether
            // the block is continuing or starting.
            int can = Math.Max(1, (int)Math.Floor((f.Remaining - 10.4 - 3) / 5));
            // With 60 mm remaining, (60 − 10.4 − 3) / 5 = 9.32, so 9 rows fit. A 12-row table
            // prints 9 here and the other 3 under a continued title on the next page.
            int n = Math.Min(Math.Max(count - done, 1), can);

            // The box height is 10.4 mm for the title and header, plus 5 mm for each row, plus 1.5
            // mm of padding. When count is 0, n is 1, which leaves room for the None row.
            Section(p, Left, f.Y, Width, 10.4 + n * 5.0 + 1.5,
                first ? en : en + " (continued)", first ? ar : ar + " (تابع)");
            f.Y += 5.4;
            HeaderRow(p, f.Y, cols);
            f.Y += 5;
            // For an empty table, done becomes 1 below, which exceeds count and ends the loop
            // after this single pass.
            if (count == 0)
            {
                p.Text(Left + 2, f.Y, Width - 4, "None · لا يوجد", 8.5, color: Mute);
                f.Y += 5;
            }
            else
            {
                for (int i = 0; i < n; i++) { row(done + i); f.Y += 5; }
            }
            done += n;
            first = false;
            // A 3 mm gap separates each box from whatever follows it.
            f.Y += 3;
        } while (done < count);
    }

    private static void IssuedBlock(Pen p, Flow f, JobSheetDto d)
    {
        // A null list is treated as empty, so the table prints "None".
        var parts = d.PartsIssued ?? [];
        // Description takes 0.43 of the width. From, as the last column, gets the rest: 186 −
        // 170.35 = 41.65 mm on A4.
        var cols = Shares(((double)0.045, "#", ""), ((double)0.17, CodeEn, CodeAr),
            ((double)0.43, DescriptionEn, DescriptionAr), ((double)0.13, "Qty", "الكمية"), ((double)1.0, FromEn, FromAr));
        // The row callback reads f.Y, which TableBlock moves down by 5 mm after each row.
        TableBlock(p, f, IssuedEn, IssuedAr, cols, parts.Count, i =>
        {
            var l = parts[i]; double x = Left;
            // The number shown is the row's position in the issued list, starting at 1. It is not
            // a work line number.
            p.Text(x + 1.5, f.Y, cols[0].Width - 2, (i + 1).ToString(CultureInfo.InvariantCulture), 8, align: "right", color: Mute);
            x += cols[0].Width;
            p.Fit(x + 1.5, f.Y, cols[1].Width - 3, l.ItemCode ?? "", 8, 6, color: Mute);
            x += cols[1].Width;
            p.Fit(x + 1.5, f.Y, cols[2].Width - 3, l.Description, 8.5, 6);
            x += cols[2].Width;
            p.Fit(x + 1.5, f.Y, cols[3].Width - 3, l.Uom == null ? l.Qty : l.Qty + " " + l.Uom, 8.5, 6);
            x += cols[3].Width;
            p.Fit(x + 1.5, f.Y, cols[4].Width - 3, l.Source, 8, 6, color: Mute);
        });
    }

    private static void TechniciansBlock(Pen p, Flow f, JobSheetDto d)
    {
        // A null list is treated as empty, so the table prints "None".
        var techs = d.TechnicianHours ?? [];
        var cols = Shares(((double)0.045, "#", ""), ((double)0.45, TechnicianEn, TechnicianAr),
            ((double)0.13, LinesEn, LinesAr), ((double)0.19, PlannedEn, PlannedAr), ((double)1.0, ClockedEn, ClockedAr));
        TableBlock(p, f, TechniciansHoursEn, TechniciansHoursAr, cols, techs.Count, i =>
        {
            var t = techs[i]; double x = Left;
            p.Text(x + 1.5, f.Y, cols[0].Width - 2, (i + 1).ToString(CultureInfo.InvariantCulture), 8, align: "right", color: Mute);
            x += cols[0].Width;
            // The technician's name is bold and shrinks from 8.5 pt toward 6 pt. The counts and
            // hours that follow are printed as given.
            p.Fit(x + 1.5, f.Y, cols[1].Width - 3, t.Name, 8.5, 6, bold: true);
            x += cols[1].Width;
            p.Text(x + 1.5, f.Y, cols[2].Width - 3, t.Lines.ToString(CultureInfo.InvariantCulture), 8.5);
            x += cols[2].Width;
            p.Text(x + 1.5, f.Y, cols[3].Width - 3, t.PlannedHours, 8.5);
            x += cols[3].Width;
            p.Text(x + 1.5, f.Y, cols[4].Width - 3, t.ClockedHours, 8.5);
        });
    }

    /// <summary>
    /// Draws the A4 header. It serves every single-page sheet and the A4 flowing card, and returns
    /// the y below the intake band. The title block starts at a fixed 100 mm, which relies on A4
    /// metrics.
    /// </summary>
    private static double DrawHead(Pen p, JobSheetDto d, TimeZoneInfo tz, double y)
    {
        bool floor = d.Kind == "FLOOR";

        bool alt = SheetLook.Current.Layout is PrintLayout.Banner or PrintLayout.Offset;
        // The standard header is 22 mm high. The Banner and Offset letterheads return their own
        // height, and in that case every standard element below is skipped.
        double off = 22.0;
        if (alt) off = LetterheadAlt(p, d, y, floor);

        // The company name takes 96 mm at the left, shrinking from 13 pt toward 8.5 pt. The
        // address and phone rows print only when they are not blank.
        if (!alt) p.Fit(Left, y, 96, d.CompanyName ?? "", 13, 8.5, bold: true);
        if (!alt && !string.IsNullOrWhiteSpace(d.CompanyNameAr)) p.Fit(Left, y + 6, 96, d.CompanyNameAr, 11, 8, rtl: true);
        if (!alt && !string.IsNullOrWhiteSpace(d.CompanyAddress)) p.Fit(Left, y + 12.5, 96, d.CompanyAddress, 7, 5.5, color: Mute);
        if (!alt && !string.IsNullOrWhiteSpace(d.CompanyPhone)) p.Fit(Left, y + 16.5, 96, "Tel " + d.CompanyPhone, 7, 5.5, color: Mute);
        // The floor card is titled as the job card and the intake sheet as the enquiry sheet. Both
        // titles are right-aligned between 100 mm and the right margin.
        if (!alt) p.Text(100, y, Right - 100, floor ? "JOB CARD · WORKSHOP COPY" : "VEHICLE INTAKE / ENQUIRY SHEET", 11.5, bold: true, align: "right");
        if (!alt) p.Text(100, y + 6, Right - 100, floor ? "بطاقة العمل · نسخة الورشة" : "نموذج استلام المركبة / الاستفسار", 11, bold: true, align: "right", rtl: true);
        if (!alt)
        {
            // The 40 mm NO PRICES plate sits flush with the right margin, under the titles.
            p.Rect(Right - 40, y + 12.5, 40, 5.6, 0.45);
            p.Text(Right - 40 + 1.5, y + 13.9, 17, "NO PRICES", 7, bold: true);
            p.Text(Right - 40 + 18, y + 13.9, 20.5, "بدون أسعار", 7.5, align: "right", rtl: true);
        }
        if (!alt && d.Cancelled)
        {
            // The CANCELLED stamp sits 3 mm left of the plate, at 198 − 40 − 3 − 38 = 117 mm.
            double sx = Right - 40 - 3 - 38;
            p.Rect(sx, y + 12, 38, 6.6, 1.4);
            p.Text(sx + 1.5, y + 13.1, 24, "CANCELLED", 10, bold: true);
            p.Text(sx + 24, y + 13.3, 12.5, "ملغى", 9, bold: true, align: "right", rtl: true);
        }
        // The accent rule goes below the header. The optional second rule goes 1.1 mm under it,
        // and the meta band starts 3 mm down.
        y += off;
        p.Line(Left, y, Right, y, SheetLook.Current.RuleW, SheetLook.Current.Accent);
        if (SheetLook.Current.DoubleRule) p.Line(Left, y + 1.1, Right, y + 1.1, 0.3, SheetLook.Current.Accent2);
        y += 3;

        // Meta band. Widths carry the emphasis: the document number is the sheet's identity.
        var meta = MetaCells(d, tz, a5: false);
        // The meta band is 11.5 mm high. Each cell has a label strip, and the value starts 4.6 mm
        // down.
        p.Outline(Left, y, Width, 11.5, 0.45);
        double x = Left;
        for (int i = 0; i < meta.Length; i++)
        {
            var (w, en, ar, v, minSize) = meta[i];
            if (i == 0) p.Shade(Left, y, w, 11.5);
            if (i > 0) p.Line(x, y, x, y + 11.5, 0.45);
            p.Text(x + 1.5, y + 1.0, w - 3, en, 6, bold: true, color: Mute);
            p.Text(x + 1.5, y + 1.0, w - 3, ar, 6.5, align: "right", rtl: true, color: Mute);
            // The cell's fifth value is the starting size here, and Fit shrinks toward 6.5. The
            // job number starts at 14 pt on A4.
            p.Fit(x + 1.5, y + 4.6, w - 3, v, minSize, 6.5, bold: true);
            x += w;
        }
        y += 11.5 + 3;

        // Customer / Vehicle.
        const double rowH2 = 6.2;
        // The two columns are (186 − 6) / 2 = 90 mm each, with a 6 mm gap.
        double col = (Width - 6) / 2;
        var customer = new List<Row>
        {
            new("Name", "الاسم", d.CustomerName ?? d.CustomerNameAr ?? "—"),
            new("Mobile", "الجوال", d.CustomerPhone ?? "—"),
        };
        // A second, right-to-left name row is inserted just under the name, but only when both
        // names exist and differ. The name row itself shows the English name when there is one.
        if (d.CustomerName != null && d.CustomerNameAr != null && d.CustomerNameAr != d.CustomerName)
            customer.Insert(1, new Row("Name (Arabic)", "الاسم بالعربية", d.CustomerNameAr, true));
        var trn = TrnValue(d);
        if (trn != null) customer.Add(new Row(TrnEn, TrnAr, trn));
        // A driver row appears when either driver field is present. The mobile gets its own row
        // only when it is known.
        if (d.DriverName != null || d.DriverMobile != null)
        {
            customer.Add(new Row("Driver", "السائق", d.DriverName ?? "—"));
            if (d.DriverMobile != null) customer.Add(new Row("Driver mobile", "جوال السائق", d.DriverMobile));
        }

        var vehicle = new List<Row>
        {
            new("Plate", "رقم اللوحة", d.PlateText ?? "—"),
            new("Make / Model", "الصنع / الطراز", Join(" ", d.Make, d.Model) ?? "—"),
            new("Year / Colour", "السنة / اللون", Join(" / ", d.ModelYear?.ToString(CultureInfo.InvariantCulture), d.Colour) ?? "—"),
        };
        if (On(d, "vin")) vehicle.Add(new Row("VIN", "رقم الشاصي", d.Vin ?? "—"));
        // The engine number row appears only when there is a value, independently of the VIN
        // option.
        if (d.EngineNo != null) vehicle.Add(new Row("Engine No", "رقم المحرك", d.EngineNo));

        int rows = Math.Max(customer.Count, vehicle.Count);
        // With five customer rows, both boxes are 5.4 + 5 × 6.2 = 36.4 mm high.
        double boxH = 5.4 + rows * rowH2;
        Section(p, Left, y, col, boxH, "Customer", "العميل");
        Section(p, Left + col + 6, y, col, boxH, "Vehicle", "المركبة");
        // FormRows starts below each box's 5.4 mm title strip, in both columns.
        FormRows(p, Left, y + 5.4, col, rowH2, customer);
        FormRows(p, Left + col + 6, y + 5.4, col, rowH2, vehicle);
        y += boxH + 3;

        // Vehicle intake band, widths sized for what goes in each cell.
        var cells = IntakeParts(d);
        // The A4 band is 12.5 mm high. Its labels share a 4.6 mm shaded strip, English at the left
        // and Arabic at the right, with the value 6.2 mm down.
        p.Outline(Left, y, Width, 12.5, 0.45);
        double ex = Left;
        for (int i = 0; i < cells.Length; i++)
        {
            var (w, en, ar, kind) = cells[i];
            if (i > 0) p.Line(ex, y, ex, y + 12.5, 0.45);
            p.Shade(ex, y, w, 4.6);
            p.Text(ex + 1.5, y + 0.9, w - 3, en, 6.5, bold: true);
            p.Text(ex + 1.5, y + 0.9, w - 3, ar, 7, align: "right", rtl: true);
            DrawIntakeValue(p, d, ex + 1.5, y + 6.2, w - 3, kind, false);
            ex += w;
        }
        y += 12.5 + 3;

        return y;
    }

    /// <summary>
    /// The letterhead for the <see cref="PrintLayout.Banner"/> and <see cref="PrintLayout.Offset"/>
    /// styles: a coloured title band over the company block, or a centred company block over a
    /// centred title. Returns the height consumed, so the caller's frame rule lands below it.
    /// </summary>
    private static double LetterheadAlt(Pen p, JobSheetDto d, double y, bool floor)
    {
        // The layout is read once here. Banner draws the title band first. Any other layout that
        // reaches this method gets the centred Offset letterhead.
        var look = SheetLook.Current;
        string enTitle = floor ? "JOB CARD · WORKSHOP COPY" : "VEHICLE INTAKE / ENQUIRY SHEET";
        string arTitle = floor ? "بطاقة العمل · نسخة الورشة" : "نموذج استلام المركبة / الاستفسار";
        string? address = d.CompanyAddress;
        // The phone is turned into a "Tel …" line only when it is not blank, so both branches can
        // test it for null.
        string? tel = string.IsNullOrWhiteSpace(d.CompanyPhone) ? null : "Tel " + d.CompanyPhone;

        if (look.Layout == PrintLayout.Banner)
        {
            // Title in a coloured band, the company block and the NO PRICES mark below it.
            var white = new Rgb(1, 1, 1);
            // The accent band is 7.4 mm high, with white titles: English from the left and Arabic
            // right-aligned.
            p.Band(Left, y, Width, 7.4, look.Accent);
            p.Text(Left + 2, y + 1.5, Width * 0.6, enTitle, 11.5, bold: true, color: white);
            p.Text(Left, y + 1.4, Width - 2, arTitle, 11, bold: true, align: "right", rtl: true, color: white);

            // The company block starts 10 mm below the band top, clear of the band.
            double dy = y + 10;
            p.Fit(Left, dy, 96, d.CompanyName ?? "", 13, 8.5, bold: true);
            if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
                p.Fit(Left, dy + 6, 96, d.CompanyNameAr, 11, 8, rtl: true);
            if (!string.IsNullOrWhiteSpace(address))
                p.Fit(Left, dy + 12.5, 96, address, 7, 5.5, color: Mute);
            if (tel != null)
                p.Fit(Left, dy + 16.5, 96, tel, 7, 5.5, color: Mute);
            p.Rect(Right - 40, dy, 40, 5.6, 0.45);
            p.Text(Right - 40 + 1.5, dy + 1.4, 17, "NO PRICES", 7, bold: true);
            p.Text(Right - 40 + 18, dy + 1.4, 20.5, "بدون أسعار", 7.5, align: "right", rtl: true);
            // The CANCELLED stamp sits 8 mm below the top of the plate, near the right margin.
            if (d.Cancelled) Stamp(p, Right - 38, dy + 8);
            // The Banner letterhead always reports 30 mm, whichever optional company lines were
            // printed.
            return 30;
        }

        // Centred company block, a hairline, the centred title and the NO PRICES mark.
        p.Fit(Left + 10, y, Width - 20, d.CompanyName ?? "", 13, 8.5, bold: true, align: "center");
        // Each company line is centred in the width less 10 mm on each side. Lines that are blank
        // leave their row empty.
        if (!string.IsNullOrWhiteSpace(d.CompanyNameAr))
            p.Fit(Left + 10, y + 6, Width - 20, d.CompanyNameAr, 11, 8, align: "center", rtl: true);
        if (!string.IsNullOrWhiteSpace(address))
            p.Fit(Left + 10, y + 10.8, Width - 20, address, 7, 5.5, align: "center", color: Mute);
        if (tel != null)
            p.Fit(Left + 10, y + 14, Width - 20, tel, 7, 5.5, align: "center", color: Mute);
        // The plate is centred. On A4 it starts at 12 + (186 − 40) / 2 = 85 mm.
        double px = Left + (Width - 40) / 2;
        // The plate sits at 30 mm, below both titles (19 and 24.6 mm), and the stamp goes at the
        // left on the same row.
        p.Rect(px, y + 30, 40, 5.6, 0.45);
        p.Text(px + 1.5, y + 31.4, 17, "NO PRICES", 7, bold: true);
        p.Text(px + 18, y + 31.4, 20.5, "بدون أسعار", 7.5, align: "right", rtl: true);
        if (d.Cancelled) Stamp(p, Left, y + 29.4);
        // The hairline at 17.4 mm separates the company block from the titles.
        p.Line(Left, y + 17.4, Right, y + 17.4, 0.3, Hair);
        p.Text(Left, y + 19, Width, enTitle, 11.5, bold: true, align: "center", color: look.Accent);
        p.Text(Left, y + 24.6, Width, arTitle, 11, bold: true, align: "center", rtl: true, color: look.Accent);
        // The plate ends at 35.6 mm, so the reported 37 mm leaves the caller's rule just below it.
        return 37;
    }

    /// <summary>The CANCELLED stamp.</summary>
    private static void Stamp(Pen p, double x, double y)
    {
        // The CANCELLED stamp is a 38 × 6.6 mm box with the English text at the left and the
        // Arabic text right-aligned.
        p.Rect(x, y, 38, 6.6, 1.4);
        p.Text(x + 1.5, y + 1.1, 24, "CANCELLED", 10, bold: true);
        p.Text(x + 24, y + 1.3, 12.5, "ملغى", 9, bold: true, align: "right", rtl: true);
    }

    /// <summary>
    /// Draws the complaints box from y and returns the y 3 mm below it. When the floor card's
    /// options hide complaints, y comes back unchanged and nothing is drawn.
    /// </summary>
    private static double DrawComplaints(Pen p, JobSheetDto d, double y, int cap)
    {
        if (!On(d, "complaints")) return y;
        // Only the first `cap` complaints are drawn, and the rest are counted as "more".
        var list = d.Complaints.Take(cap).ToList();
        int more = d.Complaints.Count - list.Count;
        // With 5 complaints and cap 3, h = 5.4 + 3 × 4.6 + 4.6 + 1.5 = 25.3 mm. With no
        // complaints, one row is still kept for the dash.
        double h = 5.4 + Math.Max(1, list.Count) * 4.6 + (more > 0 ? 4.6 : 0) + 1.5;
        Section(p, Left, y, Width, h, "Customer complaints", "شكاوى العميل");
        if (list.Count == 0) p.Text(Left + 2, y + 6.6, Width - 4, "—", 8.5, color: Mute);
        for (int i = 0; i < list.Count; i++)
        {
            double ty = y + 6.4 + i * 4.6;
            // Complaints are labelled C1, C2 and so on, by position in the list.
            p.Text(Left + 2, ty, 8, $"C{i + 1}", 8, bold: true, color: Mute);
            p.Fit(Left + 10, ty, Width - 12, list[i], 8.8, 6.5);
        }
        // The "+ n more" note takes the row after the last one shown.
        if (more > 0) p.Text(Left + 2, y + 6.4 + list.Count * 4.6, Width - 4, $"+ {more} more (see the job card)", 7.5, color: Mute);
        return y + h + 3;
    }

    // Inspection notes and findings. Findings are the structured part of intake: an item, a
    // stated action and the result, and the line the finding was quoted as.
    private static double DrawInspection(Pen p, JobSheetDto d, double y, int noteCap, int findingCap)
    {
        // When the notes option is off, or the notes are blank, the list is empty. The box then
        // keeps only its title strip above the findings header.
        var noteLines = On(d, "notes") ? p.Wrap(d.InspectionNotes ?? "", Width - 4, 8.5) : [];
        var notes = noteLines.Take(noteCap).ToList();
        // When the notes are cut to noteCap lines, " …" goes on the last line kept.
        if (noteLines.Count > notes.Count && notes.Count > 0) notes[^1] += " …";

        var list = d.Findings.Take(findingCap).ToList();
        int more = d.Findings.Count - list.Count;
        // Two note lines give 5.4 + 8.4 + 1.2 = 15 mm before the findings header.
        double notesH = 5.4 + notes.Count * 4.2 + (notes.Count > 0 ? 1.2 : 0);
        // Adds the 4.6 mm header row and one 4.6 mm row per finding, with at least one row for the
        // dash, plus the "more" row when needed.
        double h = notesH + 4.6 + Math.Max(1, list.Count) * 4.6 + (more > 0 ? 4.6 : 0) + 1.5;
        Section(p, Left, y, Width, h, "Inspection notes & findings", "الفحص والملاحظات");

        for (int i = 0; i < notes.Count; i++)
            p.Text(Left + 2, y + 6.4 + i * 4.2, Width - 4, notes[i], 8.5);

        // The widths are authored for A4 and scaled by S. On A4 the Lines column gets 186 − 8 − 94
        // − 30 − 26 = 28 mm, and on A5 it gets about 17.5 mm.
        var cols = new (double Width, string En, string Ar)[]
        {
            (8.0, "#", ""), (S(94), "Finding", "الملاحظة"), (S(30), "Action", "الإجراء"), (S(26), "Result", "النتيجة"), (Width - 8 - S(94) - S(30) - S(26), LinesEn, LinesAr),
        };
        // The findings header starts right below the notes, at the height notesH worked out.
        double hy = y + notesH;
        HeaderRow(p, hy, cols);
        if (list.Count == 0) p.Text(Left + 2, hy + 5.4, Width - 4, "—", 8.5, color: Mute);
        for (int i = 0; i < list.Count; i++)
        {
            // Finding rows start 5.2 mm under the header and are spaced 4.6 mm apart. From the
            // second row on, a hairline sits above each one.
            var f = list[i]; double ty = hy + 5.2 + i * 4.6;
            if (i > 0) p.Line(Left, ty - 0.6, Right, ty - 0.6, 0.2, color: Hair);
            double x = Left;
            // Findings are labelled I1, I2 and so on, by position in the list.
            p.Text(x + 1.5, ty, cols[0].Width - 2, $"I{i + 1}", 8, bold: true, color: Mute);
            x += cols[0].Width;
            p.Fit(x + 1.5, ty, cols[1].Width - 3, f.Text!, 8.5, 6.5);
            x += cols[1].Width;
            // The action label gets its Arabic text appended after " · " when JobSheetLabels has
            // one.
            p.Fit(x + 1.5, ty, cols[2].Width - 3, WithArabic(JobSheetLabels.ActionText(f.Action), JobSheetLabels.ActionTextAr(f.Action)), 8, 6);
            x += cols[2].Width;
            p.Fit(x + 1.5, ty, cols[3].Width - 3, WithArabic(JobSheetLabels.ResultText(f.Result), JobSheetLabels.ResultTextAr(f.Result)), 8, 6);
            x += cols[3].Width;
            // This column shows the line the finding was quoted as, or a dash.
            p.Fit(x + 1.5, ty, cols[4].Width - 3, f.QuotedAs ?? "—", 8, 6);
        }
        if (more > 0) p.Text(Left + 2, hy + 5.2 + list.Count * 4.6, Width - 4, $"+ {more} more (see the job card)", 7.5, color: Mute);
        return y + h + 3;
    }

    /// <summary>
    /// Draws the work table for the single-page floor sheet. At most `cap` lines are drawn,
    /// approved lines first, and the rest are counted as "more".
    /// </summary>
    private static double WorkLines(Pen p, JobSheetDto d, double y, int cap)
    {
        // What is to be done. A waiting line sits in its own band beneath the approved
        // work - left in, it would be started.
        var work = d.Lines.Where(l => l.Status != "WAITING").ToList();
        var waiting = d.Lines.Where(l => l.Status == "WAITING").ToList();
        var shown = work.Take(cap).ToList();
        // Waiting lines only get the room the approved lines leave. With cap 8, 6 approved and 5
        // waiting lines give 6 shown, 2 shown waiting and 3 more.
        var shownWaiting = waiting.Take(Math.Max(0, cap - shown.Count)).ToList();
        int more = d.Lines.Count - shown.Count - shownWaiting.Count;
        // The widths are fixed A4 millimetres (8, 66, 16, 28, 32 and 16, which add up to 166),
        // leaving Checked 20 mm. On A5, Pen's scale factor shrinks them.
        var cols = new[]
        {
            (8.0, "#", ""), (66.0, "Work to do · no prices".Split(" · ")[0], "الأعمال المطلوبة"), (16.0, "Qty", "الكمية"), (28.0, FromEn, FromAr), (32.0, "Technicians", "الفنيون"), (16.0, "Done", "تم"), (Width - 166, "Checked", "فُحص"),
        };
        // For the example above, h = 10 + 30 + (5 + 10) + 5 + 1.5 = 61.5 mm.
        double h = 10 + Math.Max(1, shown.Count) * 5 + (shownWaiting.Count > 0 ? 5 + shownWaiting.Count * 5 : 0) + (more > 0 ? 5 : 0) + 1.5;
        Section(p, Left, y, Width, h, "Work to do · no prices", "الأعمال المطلوبة");
        double ty1 = y + 5.4;
        HeaderRow(p, ty1, cols);
        ty1 += 5;
        // With no approved lines, a dash takes the first row.
        if (shown.Count == 0) { p.Text(Left + 2, ty1, Width - 4, "—", 8.5, color: Mute); ty1 += 5; }
        foreach (var l in shown) { LineRow(p, ty1, cols, l, boxes: true); ty1 += 5; }
        if (shownWaiting.Count > 0)
        {
            p.Shade(Left, ty1 - 0.4, Width, 4.4);
            p.Text(Left + 2, ty1 + 0.2, Width / 2, "Not approved yet: do not start".ToUpperInvariant(), 7,
                bold: true);
            p.Text(Left + Width / 2, ty1 + 0.1, Width / 2 - 2, "لم تتم الموافقة بعد: لا تبدأ", 7.5,
                bold: true, align: "right", rtl: true);
            ty1 += 5;
            foreach (var l in shownWaiting) { LineRow(p, ty1, cols, l, boxes: false); ty1 += 5; }
        }
        // The "+ n more" note takes the row after the last line drawn.
        if (more > 0) p.Text(Left + 2, ty1, Width - 4, $"+ {more} more (see the job card)", 7.5, color: Mute);
        // This returns the y right at the box bottom, with no gap. Layout adds the 3 mm.
        return y + h;
    }

    /// <summary>
    /// Draws one row of the single-page work table. Waiting lines pass boxes false, so their Done
    /// and Checked columns stay empty.
    /// </summary>
    private static void LineRow(Pen p, double ty, (double Width, string En, string Ar)[] cols, JobSheetLineDto l, bool boxes)
    {
        double x = Left;
        p.Text(x + 1.5, ty, cols[0].Width - 2, l.LineNo.ToString(CultureInfo.InvariantCulture), 8, align: "right", color: Mute);
        x += cols[0].Width;
        p.Fit(x + 1.5, ty, cols[1].Width - 3, l.Description, 8.8, 6.5);
        x += cols[1].Width;
        p.Fit(x + 1.5, ty, cols[2].Width - 3, l.Uom == null ? l.Qty : l.Qty + " " + l.Uom, 8.5, 6);
        x += cols[2].Width;
        p.Fit(x + 1.5, ty, cols[3].Width - 3, l.Origin, 7.5, 5.5, color: Mute);
        x += cols[3].Width;
        // Condensed to fit the column.
        p.Fit(x + 1.5, ty, cols[4].Width - 3, (_current == null || On(_current, "technicians")) ? l.Technicians ?? "" : "", 7.5, 5.5);
        x += cols[4].Width;
        if (boxes)
        {
            // The two inspection boxes, centred in their columns.
            p.Rect(x + (cols[5].Width - 3.4) / 2, ty + 0.2, 3.4, 3.4, 0.4);
            x += cols[5].Width;
            p.Rect(x + (cols[6].Width - 3.4) / 2, ty + 0.2, 3.4, 3.4, 0.4);
        }
    }

    /// <summary>
    /// Draws a titled box. The optional fill sits behind the 4.6 mm title strip, and a rule closes
    /// the strip. The English title is left-aligned and the Arabic title right-aligned.
    /// </summary>
    private static void Section(Pen p, double x, double y, double w, double h, string en, string ar)
    {
        var look = SheetLook.Current;
        p.Outline(x, y, w, h, 0.45);
        if (look.SectionFill is { } fill) p.Band(x, y, w, 4.6, fill);
        p.Line(x, y + 4.6, x + w, y + 4.6, 0.45);
        // When the style draws an accent bar at the left of the title, the English title is pushed
        // 2.6 mm to its right.
        double inset = look.SectionBar ? 2.6 : 0;
        if (look.SectionBar) p.Band(x + 0.9, y + 0.9, 1.1, 2.8, look.Accent);
        p.Text(x + 1.8 + inset, y + 0.9, w - 3.6 - inset, en.ToUpperInvariant(), 6.8, bold: true, color: look.SectionText);
        p.Text(x + 1.8, y + 0.8, w - 3.6, ar, 7.5, bold: true, align: "right", rtl: true, color: look.SectionText);
    }

    private static void HeaderRow(Pen p, double y, (double Width, string En, string Ar)[] cols)
    {
        var look = SheetLook.Current;
        // The header row is 4.4 mm high, with an optional fill and a hairline beneath it.
        if (look.TableFill is { } fill) p.Band(Left, y, Width, 4.4, fill);
        p.Line(Left, y + 4.4, Right, y + 4.4, 0.25, Hair);
        double x = Left;
        foreach (var (w, en, ar) in cols)
        {
            // The Arabic column header prints only when it is not empty and the column is at least
            // 27 mm wide on A5, or 14 mm on A4. A 13.2 mm A5 Qty column therefore shows English
            // only.
            p.Text(x + 1.5, y + 0.8, w - 3, en, M.A5 ? 7 : 6, bold: true, color: look.TableText);
            // The Arabic header only where the column has room for both.
            if (ar.Length > 0 && w >= (M.A5 ? 27 : 14))
                p.Text(x + 1.5, y + 0.7, w - 3, ar, M.A5 ? 7 : 6.2, align: "right", rtl: true, color: look.TableText);
            x += w;
        }
    }

    /// <summary>
    /// Draws label-and-value rows. The English label takes 22 mm at the left, the Arabic label is
    /// right-aligned, and the value sits between them. In a 90 mm box the value gets 90 − 46 = 44
    /// mm.
    /// </summary>
    private static void FormRows(Pen p, double x, double y, double w, double rowH, List<Row> rows)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            double ty = y + i * rowH;
            if (i > 0) p.Line(x, ty, x + w, ty, 0.2, Hair);
            p.Text(x + 1.8, ty + 1.6, 22, rows[i].En.ToUpperInvariant(), 5.8, bold: true, color: Mute);
            p.Text(x + 1.8, ty + 1.4, w - 3.6, rows[i].Ar, 6.2, align: "right", rtl: true, color: Mute);
            // The first row is bold. Rows flagged Rtl, such as the Arabic name, are set right to
            // left.
            p.Fit(x + 24, ty + 1.2, w - 24 - 22, rows[i].Value, 8.8, 6.5, bold: i == 0, rtl: rows[i].Rtl);
        }
    }

    /// <summary>
    /// Draws an E-to-F gauge of five cells. JobSheetLabels.FuelCells gives how many cells to fill,
    /// and null leaves all five empty. Each cell is 6 mm wide, on a 6.8 mm pitch.
    /// </summary>
    private static void FuelGauge(Pen p, double x, double y, double w, string? level, string? outLevel = null)
    {
        int? filled = JobSheetLabels.FuelCells(level);
        p.Text(x, y + 0.1, 3, "E", 6.5, bold: true, color: Mute);
        for (int i = 0; i < 5; i++)
        {
            double cx = x + 3.2 + i * 6.8;
            p.Rect(cx, y + 0.2, 6, 3.6, 0.35);
            if (filled is { } n && i < n) p.Block(cx + 0.5, y + 0.7, 5, 2.6);
        }
        double fx = x + 3.2 + 34;
        p.Text(fx, y + 0.1, 3, "F", 6.5, bold: true, color: Mute);
        // At check-out the text reads "in → out". Otherwise it shows only the level the car came
        // in with.
        string text = outLevel == null
            ? GatePassLabels.FuelText(level)
            : GatePassLabels.FuelText(level) + " → " + GatePassLabels.FuelText(outLevel);
        // The text starts 4.5 mm after the F, at x + 41.7 mm, and gets at least 4 mm of width even
        // in a narrow cell.
        p.Fit(fx + 4.5, y - 0.4, Math.Max(4, w - (fx + 4.5 - x)), text, 10, M.A5 ? 8 : 6.5, bold: true);
    }

    /// <summary>
    /// Appends the Arabic text after " · " when there is one. Otherwise it returns the English text
    /// alone.
    /// </summary>
    private static string WithArabic(string en, string? ar) => ar != null ? en + " · " + ar : en;

    /// <summary>
    /// Drops blank parts and trims the rest. Join(" ", "Toyota", null, " Camry ") gives "Toyota
    /// Camry". When nothing is left it returns null, so callers can fall back to a dash with ??.
    /// </summary>
    private static string? Join(string sep, params string?[] parts)
    {
        string joined = string.Join(sep, parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
        return joined.Length != 0 ? joined : null;
    }

    /// <summary>
    /// 123456.5 becomes "123,456.5 km" before Num applies the sheet's Arabic choice. A missing
    /// reading gives a dash.
    /// </summary>
    private static string Km(decimal? value) =>
        value is { } v ? Num(v.ToString("#,0.##", CultureInfo.InvariantCulture)) + " km" : "—";

    /// <summary>
    /// The rungs are (complaints, findings, note lines, work lines), from the most generous down.
    /// The intake sheet prints no work table, so its line cap is 0.
    /// </summary>
    private static readonly Caps[] EnquiryCaps =
    [
        new(8, 10, 3, 0), new(6, 8, 3, 0), new(5, 6, 2, 0), new(4, 5, 2, 0), new(3, 4, 1, 0), new(2, 3, 1, 0), new(1, 2, 1, 0),
    ];

    /// <summary>
    /// The floor sheet gives up complaints and findings before it gives up work lines, which fall
    /// from 20 on the first rung to 6 on the last.
    /// </summary>
    private static readonly Caps[] FloorCaps =
    [
        new(6, 8, 2, 20), new(5, 6, 2, 16), new(4, 5, 2, 14), new(3, 4, 1, 12), new(2, 3, 1, 10), new(2, 2, 1, 8), new(1, 1, 1, 6),
    ];

    /// <summary>
    /// The public entry point. Choosing the style with a using statement means it is disposed when
    /// this method returns, even if rendering throws.
    /// </summary>
    public static byte[] Render(JobSheetDto d, string paper, IReadOnlyDictionary<Guid, byte[]>? photoBytes,
        DateTimeOffset printedAt, TimeZoneInfo? zone = null)
    {
        // Style, date format and shown blocks come from the sheet's chosen options.
        using var legible = SheetLook.Use(d.Choice?.Design);
        // Without options, _fmt stays null and dates keep the fixed dd-MMM-yyyy stamps. The Arabic
        // choice matches "ar" in any case.
        _fmt = d.Choice is { } ch ? new Fmt(ch.DatePattern, ch.TwentyFourHour, string.Equals(ch.Lang, "ar", StringComparison.OrdinalIgnoreCase)) : null;
        // SectionRow and LineRow read _current to apply the technicians option without having it
        // passed through.
        _current = d;
        // The thread-static state is cleared even on failure, so the next render on this thread
        // does not inherit this sheet's format or options.
        try { return RenderCore(d, paper, photoBytes, printedAt, zone); }
        finally { _fmt = null; _current = null; }
    }

    private static byte[] RenderCore(JobSheetDto d, string paper, IReadOnlyDictionary<Guid, byte[]>? photoBytes,
        DateTimeOffset printedAt, TimeZoneInfo? zone)
    {
        // Without a zone, times print in the machine's local zone.
        var tz = zone ?? TimeZoneInfo.Local;
        // Any paper name other than A5, in any case, gives A4.
        bool a5 = string.Equals(paper, "A5", StringComparison.OrdinalIgnoreCase);
        double w = a5 ? 148 : 210, h = a5 ? 210 : 297;
        // k is 148 / 210 ≈ 0.705 on A5. The single-page layout is drawn in A4 millimetres and Pen
        // multiplies every coordinate by k. PageBottom, 290 mm in A4 units, lands at about 204 mm
        // on the A5 page.
        double k = w / 210;

        // The detailed card and the A5 floor card flow over as many pages as they need.
        if (IsDetailed(d) || (a5 && d.Kind == "FLOOR"))
            return RenderFlow(d, a5, printedAt, tz);

        // Photo bytes are decoded once, up front, and both the dry passes and the real pass reuse
        // them.
        var images = new Dictionary<Guid, EmbeddableImage>();
        foreach (var ph in d.Photos)
            if (photoBytes != null && photoBytes.TryGetValue(ph.AttachmentId, out var raw))
            {
                // Images that fail to decode are left out, and Layout prints the file name in
                // their cell instead.
                var img = ImageEmbed.Decode(raw);
                if (img != null) images[ph.AttachmentId] = img;
            }

        // Try the caps from the most generous down and keep the first that fits one page.
        var ladder = d.Kind == "FLOOR" ? FloorCaps : EnquiryCaps;
        // When no rung fits, the last and smallest rung is used.
        var fit = ladder[^1];
        foreach (var cap in ladder)
        {
            // The dry passes use bottom 0, so the signature boxes take their minimum 24 mm. The
            // returned y, which ends at the footer, is what is compared against PageBottom.
            double until = Layout(new Pen(new PdfCanvas(w * Pt, h * Pt), k, h, dry: true), d, images, printedAt, tz, cap, 0);
            if (until <= PageBottom) { fit = cap; break; }
        }

        var canvas = new PdfCanvas(w * Pt, h * Pt);
        SheetLook.DrawStrip(canvas);
        // In the real pass the signature boxes stretch into the space left over. If they stop
        // before 60 mm, the footer ends exactly at PageBottom.
        Layout(new Pen(canvas, k, h, dry: false), d, images, printedAt, tz, fit, PageBottom);
        return canvas.Build();
    }

    /// <returns>The y after the last mark drawn.</returns>
    private static double Layout(Pen p, JobSheetDto d, IReadOnlyDictionary<Guid, EmbeddableImage> images,
        DateTimeOffset printedAt, TimeZoneInfo tz, Caps caps, double bottom)
    {
        // Draws the single-page sheet and returns the y after the footer. The caps limit every
        // growing block, and bottom 0 marks a measuring pass.
        bool floor = d.Kind == "FLOOR";
        double y = Top;

        y = DrawHead(p, d, tz, y);

        // What needs doing is the point of giving this to a floor hand, so it comes before
        // everything that describes the car. The intake sheet has no work attached.
        if (floor)
        {
            // WorkLines ends at its box bottom, so the 3 mm gap is added here.
            y = WorkLines(p, d, y, caps.Lines) + 3;
        }

        y = DrawComplaints(p, d, y, caps.Complaints);
        y = DrawInspection(p, d, y, caps.NoteLines, caps.Findings);

        // Up to six photos fit in one 32.8 mm row. Any further photos are not drawn.
        if (d.Photos.Count > 0)
        {
            // Six cells with 3 mm gaps fill the width less a 2 mm inset on each side. On A4, (186
            // − 4 − 15) / 6 ≈ 27.83 mm per cell.
            double cellW = (Width - 4 - 15) / 6, th = 32.8;
            Section(p, Left, y, Width, th, "Check-in photos", "صور الاستلام");
            for (int i = 0; i < d.Photos.Count && i < 6; i++)
            {
                var ph = d.Photos[i];
                double bx = Left + 2 + i * (cellW + 3), by = y + 6.6;
                p.Rect(bx, by, cellW, 21.4, 0.25);
                // The image keeps its proportions inside a 0.4 mm inset. When it was not decoded,
                // its file name is centred in the cell instead.
                if (images.TryGetValue(ph.AttachmentId, out var img))
                    p.Image(bx + 0.4, by + 0.4, cellW - 0.8, 20.6, img);
                else
                    p.Fit(bx + 1, by + 10.7 - 1.5, cellW - 2, ph.Filename, 6.5, 5, align: "center", color: Mute);
                // Captioned with the line it belongs to, or its file name.
                string tag = ph.LineNo is { } n ? $"Line {n}" : ph.Filename;
                p.Fit(bx, by + 21.4 + 0.6, cellW, tag, 6.5, 5, color: Mute);
            }
            y += th + 3;
        }

        // Only the floor sheet has extras. For the intake sheet this returns y unchanged.
        y = DrawSignOffExtras(p, d, y);

        // The intake sheet carries the customer's confirmation above the signatures.
        if (!floor)
        {
            p.Fit(Left, y, Width,
                "I confirm the details above and the condition of my car as received.", 8.5, 6.5, bold: true);
            p.Fit(Left, y + 4, Width,
                "أؤكد صحة البيانات أعلاه وحالة سيارتي عند الاستلام.", 8.5, 6.5, bold: true, align: "right", rtl: true);
            y += 8.4;
        }

        // In a measuring pass the boxes are 24 mm high. Otherwise they fill the space above the
        // footer, clamped to 24–60 mm. With y = 200 on A4, 290 − 11 − 3 − 200 = 76, clamped to 60.
        double signH = bottom <= 0 ? 24 : Math.Clamp(bottom - FooterH - 3 - y, 24, 60);
        // The floor sheet has two equal boxes. The intake sheet splits 58/42, giving 104.4 and
        // 75.6 mm on A4, and fills in the advisor's name.
        var boxes = floor ? new (double W, string En, string Ar, string Name)[]
        {
            ((Width - 6) / 2, "Workshop supervisor", "مشرف الورشة", ""),
            ((Width - 6) / 2, "Quality check", "فحص الجودة", ""),
        } : new (double W, string En, string Ar, string Name)[]
        {
            ((Width - 6) * 0.58, "Customer / Driver", "العميل / السائق", ""),
            ((Width - 6) * 0.42, "Received by · Advisor", "استلمها", d.AdvisorName ?? ""),
        };
        double bx2 = Left;
        foreach (var (w, en, ar, name) in boxes)
        {
            Section(p, bx2, y, w, signH, en, ar);
            double lx = bx2 + 2, ly = y + 6.6;
            p.Text(lx, ly, 14, "Name", 6, bold: true, color: Mute);
            // An empty name draws nothing, because Fit returns on blank text, and only the rule is
            // left for handwriting.
            p.Fit(lx + 15, ly - 0.4, w - 19, name, 8.5, 6.5, bold: true);
            p.Line(lx + 15, ly + 3.6, bx2 + w - 2, ly + 3.6, 0.25, Hair);
            p.Text(lx, y + signH - 11.5 - 3.4, 14, "Signature", 6, bold: true, color: Mute);
            p.Line(lx + 15, y + signH - 11.5, bx2 + w - 2, y + signH - 11.5, 0.25, Hair);
            p.Text(lx, y + signH - 4.6 - 3.4, 14, "Date", 6, bold: true, color: Mute);
            p.Line(lx + 15, y + signH - 4.6, bx2 + w - 2, y + signH - 4.6, 0.25, Hair);
            bx2 += w + 6;
        }
        // When signH was not clamped, y is now bottom − FooterH, so the 11 mm footer ends exactly
        // at the page bottom.
        y += signH + 3;

        // The footer follows the content rather than being pinned to the page. The sizing of the
        // signature boxes is what brings it down to the page bottom.
        p.Line(Left, y, Right, y, 1.0);
        p.Text(Left, y + 1.6, Width * 0.5, "This sheet carries no prices.", 8, bold: true);
        p.Text(Left, y + 5.4, Width * 0.5, "هذه الورقة لا تتضمن أي أسعار.", 8.5, bold: true, rtl: true);
        string stamp = TimeZoneInfo.ConvertTime(printedAt, tz).ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture);
        p.Fit(Left + Width * 0.45, y + 1.6, Width * 0.55,
            "Printed by Talroria Garage Pro · " + stamp + (string.IsNullOrWhiteSpace(d.PrintedBy) ? "" : " · " + d.PrintedBy),
            6.5, 5, align: "right", color: Mute);
        // The single-page sheet is one page by construction, so its page count is fixed.
        p.Text(Left + Width * 0.45, y + 4.8, Width * 0.55, $"Page 1 of 1  {d.JobNo}", 6.5, align: "right", color: Mute);

        // Measuring passes compare this value against PageBottom.
        return y + FooterH;
    }

    /// <summary>
    /// The optional floor-card lines below the work: warranty, terms, received-by and the
    /// customer and advisor signatures. Returns the y after the last one.
    /// </summary>
    private static double DrawSignOffExtras(Pen p, JobSheetDto d, double y)
    {
        // Everything below applies only to the floor card. For the intake sheet, y comes back
        // unchanged.
        if (d.Kind != "FLOOR") return y;
        // A5 uses a slightly larger size, since Pen scales nothing there and keeps A5 text at no
        // less than 8 pt.
        double fs = M.A5 ? 8.5 : 8;

        if (On(d, "warranty") && !string.IsNullOrWhiteSpace(d.WarrantyLine))
        {
            // Right to left when the sheet is Arabic or the line carries Arabic letters.
            bool ar = d.Choice?.Lang == "ar" || d.WarrantyLine.Any(c => c is >= '\u0600' and <= '\u06FF');
            p.Fit(Left, y, Width, d.WarrantyLine, fs + 0.5, M.A5 ? 8 : 6.5, bold: true, align: ar ? "right" : "left", rtl: ar);
            // The warranty line takes one 5.2 mm row. Fit shrinks it rather than wrapping it.
            y += 5.2;
        }

        if (On(d, "terms"))
        {
            // The English terms print first, left to right, then the Arabic terms, right to left.
            // Each takes at most four wrapped lines, 4 mm apart, with 0.8 mm after each.
            var ch = d.Choice;
            if (ch != null)
                foreach (var (text, ar) in new[] { (ch.TermsEn, false), (ch.TermsAr, true) })
                {
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Wrap measures as left-to-right, regular weight text at fs, for both
                    // languages.
                    foreach (var line in p.Wrap(text, Width - 2, fs).Take(4))
                    { p.Text(Left + 1, y, Width - 2, line, fs, align: ar ? "right" : "left", rtl: ar, color: Mute); y += 4; }
                    y += 0.8;
                }
        }

        if (On(d, "receivedBy"))
        {
            // The received-by block is one row 8.5 mm high: a name on a rule at the left and a
            // date rule from 52 % of the width to the right margin.
            double row = y + 8.5;
            p.Text(Left, y, 30, TakenByEn, 7, bold: true, color: Mute);
            p.Text(Left, y + 0.1, Width * 0.46, TakenByAr, 7, align: "right", rtl: true, color: Mute);
            // ReleasedTo is prefilled on the name rule, and is left blank when missing.
            p.Fit(Left + 24, y - 0.6, Width * 0.46 - 26, d.ReleasedTo ?? "", 8.5, 6.5, bold: true);
            p.Line(Left + 24, y + 4.2, Left + Width * 0.46, y + 4.2, 0.25, Hair);
            p.Text(Left + Width * 0.52, y, 14, "Date", 7, bold: true, color: Mute);
            p.Line(Left + Width * 0.52 + 12, y + 4.2, Right, y + 4.2, 0.25, Hair);
            y = row;
        }

        // Each signature box is added only when its option is on, and On treats a missing option
        // as on.
        var signs = new List<(string En, string Ar, string Name)>();
        if (On(d, "signatureCustomer")) signs.Add(("Customer / Driver", "العميل / السائق", ""));
        if (On(d, "signatureAdvisor")) signs.Add((AdvisorSignEn, AdvisorSignAr, d.AdvisorName ?? ""));
        if (signs.Count > 0)
        {
            // One box takes the full width. Two boxes get (186 − 6) / 2 = 90 mm each on A4.
            double slot = (Width - 6 * (signs.Count - 1)) / signs.Count;
            double sx = Left;
            foreach (var (en, ar, name) in signs)
            {
                Section(p, sx, y, slot, 21, en, ar);
                double lx = sx + 2, ly = y + 6.4;
                int nf = M.A5 ? 7 : 6;
                p.Text(lx, ly, 14, "Name", nf, bold: true, color: Mute);
                p.Fit(lx + 15, ly - 0.4, slot - 19, name, 8.5, 6.5, bold: true);
                p.Line(lx + 15, ly + 3.6, sx + slot - 2, ly + 3.6, 0.25, Hair);
                p.Text(lx, y + 11.8, 16, "Signature", nf, bold: true, color: Mute);
                p.Line(lx + 15, y + 15.4, sx + slot - 2, y + 15.4, 0.25, Hair);
                p.Text(lx, y + 16.6, 14, "Date", nf, bold: true, color: Mute);
                p.Line(lx + 15, y + 20, sx + slot - 2, y + 20, 0.25, Hair);
                sx += slot + 6;
            }
            // The signature boxes are 21 mm high, with 3 mm below them.
            y += 21 + 3;
        }

        // FlowLayout measures the extras' height by calling this from y = 0, so the return value
        // must be the y after the last block drawn.
        return y;
    }

    /// <summary>
    /// The customer's tax number, or null when the floor card does not show it.
    /// </summary>
    private static string? TrnValue(JobSheetDto d) =>
        On(d, "customerTrn") && d.Kind == "FLOOR" && !string.IsNullOrWhiteSpace(d.CustomerTrn) ? d.CustomerTrn : null;

    /// <summary>
    /// Only an explicit false in a floor card's options hides a block. The intake sheet, a card
    /// with no options and a key that is not listed all count as shown. With Show {"vin": false},
    /// the floor card hides the VIN and the intake sheet still prints it.
    /// </summary>
    internal static bool On(JobSheetDto d, string key)
        => d.Kind != "FLOOR" || d.Choice is not { } ch || !ch.Show.TryGetValue(key, out bool on) || on;

    /// <summary>
    /// The meta band cells: job (or estimate) number, estimate, LPO, dates, advisor — scaled
    /// to the content width.
    /// </summary>
    private static (double Width, string En, string Ar, string Value, double MinSize)[] MetaCells(JobSheetDto d, TimeZoneInfo tz, bool a5)
    {
        // Builds the meta cells in mm, then scales them to fill the width exactly. The fifth value
        // is the size the value text starts at.
        bool floor = d.Kind == "FLOOR";
        // When the estimate number is the job number, the first cell is labelled as the estimate,
        // and no separate estimate cell is added.
        bool estAsJob = d.EstNo != null && d.EstNo == d.JobNo;
        var cells = new List<(double Width, string En, string Ar, string Value, double MinSize)>
        {
            (a5 ? 28 : 38, estAsJob ? EstNoEn : "Job No", estAsJob ? EstNoAr : "أمر العمل", d.JobNo, a5 ? 11 : 14),
        };
        if (d.EstNo != null && !estAsJob)
            cells.Add((a5 ? 26 : 30, EstNoEn, EstNoAr, d.EstNo, a5 ? 9 : 10));
        if (d.LpoText != null)
            cells.Add((a5 ? 28 : 32, LpoEn, LpoAr, d.LpoText, a5 ? 9 : 10));
        // Only A4 has room for the job date. The A5 band goes straight to the times.
        if (!a5)
            cells.Add((26, "Job date", "التاريخ", FormatDate(d.JobDate), 10));
        if (On(d, "checkIn"))
            cells.Add((38, "Received", CheckInAr, FormatDateTime(d.ReceivedAt, tz), a5 ? 9 : 10));
        if (On(d, "promised"))
            cells.Add((a5 ? 38 : 46, "Promised", "موعد التسليم", FormatDateTime(d.PromisedAt, tz), floor ? (a5 ? 10.5 : 14) : 10));
        if (floor && On(d, "checkOut"))
            cells.Add((a5 ? 36 : 40, CheckOutEn, CheckOutAr,
                d.CheckOutAt == null ? "Not yet · لم يتم بعد" : FormatDateTime(d.CheckOutAt, tz), a5 ? 9 : 10));
        if (On(d, "advisor"))
            cells.Add((a5 ? 28 : 32, AdvisorSignEn, "المستشار", d.AdvisorName ?? "—", a5 ? 9 : 10));

        // An A4 floor band with cells of 38, 26, 38, 46, 40 and 32 mm adds up to 220 mm. k is then
        // 186 / 220 ≈ 0.845, and the job cell becomes about 32.1 mm.
        double k = Width / cells.Sum(c => c.Width);
        return [.. cells.Select(c => (c.Width * k, c.En, c.Ar, c.Value, c.MinSize))];
    }

    /// <summary>
    /// The intake band cells: odometer, fuel and branch, scaled to the content width.
    /// </summary>
    private static (double Width, string En, string Ar, string Kind)[] IntakeParts(JobSheetDto d)
    {
        // Builds the intake cells in mm and scales them to the width. The branch cell is always
        // present, so the band is never empty.
        bool floor = d.Kind == "FLOOR";
        var cells = new List<(double Width, string En, string Ar, string Kind)>();
        // The A5 floor widths, 22 + 22 + 56 + 32, add up to 132 mm, the A5 width, so with every
        // cell shown the scale is 1.
        if (M.A5 && floor)
        {
            if (On(d, "odometerIn")) cells.Add((22, "Odometer in", "العداد عند الاستلام", "ODO_IN"));
            if (On(d, "odometerOut")) cells.Add((22, OdometerOutEn, OdometerOutAr, "ODO_OUT"));
            if (On(d, "fuel")) cells.Add((56, FuelOutEn, FuelOutAr, "FUEL"));
            bool bayA5 = On(d, "bay");
            // The label mentions the bay only when the bay option is on. DrawIntakeValue then adds
            // the bay name to the value as well.
            cells.Add((32, bayA5 ? BayEn : "Branch", bayA5 ? BayAr : "الفرع", "BRANCH"));
            double sum = cells.Sum(c => c.Width);
            // When cells are hidden, the rest stretch by the same ratio to fill the width.
            return [.. cells.Select(c => (c.Width * Width / sum, c.En, c.Ar, c.Kind))];
        }

        // The A4 widths add up to 100 mm for both kinds (22 + 22 + 30 + 26 for the floor sheet, 34
        // + 40 + 26 for intake), so every cell is scaled by 1.86.
        if (On(d, "odometerIn")) cells.Add((floor ? 22 : 34, "Odometer in", "العداد عند الاستلام", "ODO_IN"));
        if (floor && On(d, "odometerOut")) cells.Add((22, OdometerOutEn, OdometerOutAr, "ODO_OUT"));
        if (On(d, "fuel"))
            cells.Add((floor ? 30 : 40, floor ? FuelOutEn : "Fuel in", floor ? FuelOutAr : "الوقود عند الاستلام", "FUEL"));
        bool bay = floor && On(d, "bay");
        cells.Add((26, bay ? BayEn : "Branch", bay ? BayAr : "الفرع", "BRANCH"));

        double k = Width / cells.Sum(c => c.Width);
        return [.. cells.Select(c => (c.Width * k, c.En, c.Ar, c.Kind))];
    }

    /// <summary>
    /// Prints a cell's value by its kind key. Any kind that is not an odometer or fuel kind falls
    /// through to the branch.
    /// </summary>
    private static void DrawIntakeValue(Pen p, JobSheetDto d, double x, double vy, double w, string kind, bool a5)
    {
        bool floor = d.Kind == "FLOOR";
        switch (kind)
        {
            case "ODO_IN":
                p.Fit(x, vy, w, Km(d.OdometerIn), a5 ? 10 : 11, a5 ? 8 : 7, bold: true);
                return;
            case "ODO_OUT":
                // The odometer-out reading shows a dash until the car is checked out, whatever
                // reading is stored.
                p.Fit(x, vy, w, d.CheckOutAt == null ? "—" : Km(d.OdometerOut), a5 ? 10 : 11, a5 ? 8 : 7, bold: true);
                return;
            case "FUEL":
                // The out level is passed only on a checked-out floor card, which switches the
                // gauge text to "in → out".
                FuelGauge(p, x, vy, w, d.FuelLevelIn, floor && d.CheckOutAt != null ? d.FuelLevelOut : null);
                return;
            default:
                // The bay name is joined to the branch only on the floor card with the bay option
                // on. A dash shows when both are blank.
                string? branch = Join("  ·  ", d.BranchName, floor && On(d, "bay") ? d.BayName : null);
                p.Fit(x, vy, w, branch ?? "—", a5 ? 9 : 10, a5 ? 8 : 6.5, bold: true);
                return;
        }
    }

    /// <summary>
    /// Blank or unparsable text gives a dash. Without options, the time is converted to the zone
    /// with a fixed invariant stamp. Otherwise GarageJobFacts.FormatStamp applies the chosen
    /// pattern, the 12- or 24-hour choice and the Arabic choice.
    /// </summary>
    private static string FormatDateTime(string? iso, TimeZoneInfo tz)
    {
        if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return "—";
        var f = _fmt;
        return f == null ? TimeZoneInfo.ConvertTime(dt, tz).ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)
            : GarageJobFacts.FormatStamp(dt, tz, f.Pattern, f.TwentyFour, f.Arabic);
    }

    private static string FormatDate(string? date)
    {
        // In .NET custom date formats, "/" stands for the culture's date separator. Quoting "/"
        // and "." makes both print as written, and Num then applies the Arabic choice.
        if (string.IsNullOrWhiteSpace(date) || !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return "—";
        var f = _fmt;
        return f == null ? d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
            : Num(d.ToString(f.Pattern.Replace("/", "'/'").Replace(".", "'.'"), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The dates and hours on this sheet follow what the printer chose. A sheet with no
    /// options keeps the dd-MMM-yyyy stamps.
    /// </summary>
    private sealed record Fmt(string Pattern, bool TwentyFour, bool Arabic);
    /// <summary>
    /// The format lives in thread-static state, so renders on different threads each keep their
    /// own. Render sets it and clears it around each sheet.
    /// </summary>
    [ThreadStatic] private static Fmt? _fmt;
    /// <summary>
    /// Passes the current Arabic choice to GarageJobFacts.Digits. With no options set, that choice
    /// is false.
    /// </summary>
    private static string Num(string text) => GarageJobFacts.Digits(text, _fmt?.Arabic == true);
    /// <summary>
    /// Holds the sheet being rendered, for the option checks in row drawing. Render sets it and
    /// clears it.
    /// </summary>
    [ThreadStatic] private static JobSheetDto? _current;

    /// <summary>
    /// Vertical flow over pages for the flowing card: breaks pages, draws the footer of the
    /// page left behind and a short running head on the next.
    /// </summary>
    private sealed class Flow
    {
        private readonly Pen _pen;
        private readonly JobSheetDto _doc;
        private readonly DateTimeOffset _printedAt;
        private readonly TimeZoneInfo _tz;
        private readonly int _total;
        /// <summary>
        /// Y is the running y in mm on the current page. Callers move it down as they draw, and
        /// NewPage resets it.
        /// </summary>
        public double Y;

        public Flow(Pen p, JobSheetDto d, DateTimeOffset printedAt, TimeZoneInfo tz, int total)
        {
            _pen = p;
            _doc = d;
            _printedAt = printedAt;
            _tz = tz;
            _total = total;
        }

        /// <summary>
        /// Content must end 2 mm above the footer: at 277 mm on A4 and at 190 mm on A5.
        /// </summary>
        private static double Limit => PageBottom - FooterH - 2;

        public bool Fits(double h) => Y + h <= Limit;

        public double Remaining => Limit - Y;

        /// <summary>
        /// Order matters here. The footer is drawn first, while Pages still numbers the page being
        /// left. Then the pen moves to the new page, and an 8 mm running head of title and job
        /// number starts the new page.
        /// </summary>
        public void NewPage()
        {
            PageFooter(_pen, _doc, _printedAt, _tz, _pen.Pages, _total);
            _pen.NewPage();
            Y = Top;
            _pen.Text(Left, Y, Width * 0.7, "JOB CARD · WORKSHOP COPY · " + _doc.JobNo, 9, bold: true);
            _pen.Text(Left, Y, Width, "بطاقة العمل · نسخة الورشة", 9, bold: true, align: "right", rtl: true);
            _pen.Line(Left, Y + 5.2, Right, Y + 5.2, 0.8);
            Y += 8;
        }

        /// <summary>Starts a new page unless <paramref name="h"/> fits; true when it did.</summary>
        public bool Need(double h)
        {
            // The bool tells callers that a page break happened, so they can repeat a table's
            // header.
            if (Fits(h)) return false;
            NewPage();
            return true;
        }
    }

    private sealed record Metrics(double Top, double Left, double Right, double PageBottom, bool A5);

    /// <summary>
    /// The positional order is complaints, findings, note lines and work lines, and the ladders
    /// above are written in that order.
    /// </summary>
    private sealed record Caps(int Complaints, int Findings, int NoteLines, int Lines);

    /// <summary>
    /// The optional Rtl flag sets the value right to left, as for the Arabic customer name.
    /// </summary>
    private sealed record Row(string En, string Ar, string Value, bool Rtl = false);

    /// <summary>
    /// Draws in millimetres on the canvas, scaled by <c>k</c>; a dry pen draws nothing and
    /// only counts pages.
    /// </summary>
    private sealed class Pen
    {
        private readonly PdfCanvas _canvas;
        /// <summary>
        /// _k scales mm on the single-page A5 sheet. _pageH is the page height in mm used to flip
        /// y, and _dry turns off every mark.
        /// </summary>
        private readonly double _k;
        private readonly double _pageH;
        private readonly bool _dry;

        public Pen(PdfCanvas c, double k, double pageH, bool dry = false)
        {
            _canvas = c;
            _k = k;
            _pageH = pageH;
            _dry = dry;
            // Counting starts at page 1. Only NewPage adds to it, in dry passes as well as real
            // ones.
            Pages = 1;
        }

        /// <summary>
        /// Converts mm to points: mm × k × 72 / 25.4.
        /// </summary>
        private double X(double mm) => mm * _k * Pt;
        /// <summary>
        /// PDF y runs up from the bottom of the page, while these coordinates run down from the
        /// top. On A4 with k = 1, y = 10 mm becomes (297 − 10) × 2.835 ≈ 813.5 pt.
        /// </summary>
        private double Y(double mm) => (_pageH - mm * _k) * Pt;

        public int Pages { get; private set; }

        public void NewPage()
        {
            // Pages is counted even when dry, because the dry pass exists to count pages.
            Pages++;
            if (!_dry)
            {
                _canvas.NewPage();
                SheetLook.DrawStrip(_canvas);
            }
        }

        public void Line(double x1, double y1, double x2, double y2, double w, Rgb? color = null)
        {
            if (!_dry)
                _canvas.StrokeLine(X(x1), Y(y1), X(x2), Y(y2), color ?? SheetLook.Current.Frame, w * _k, null);
        }

        public void Rect(double x, double y, double w, double h, double lw)
        {
            if (!_dry)
                _canvas.StrokeRect(X(x), Y(y + h), w * _k * Pt, h * _k * Pt, SheetLook.Current.Frame, lw * _k);
        }

        public void Outline(double x, double y, double w, double h, double lw)
        {
            var look = SheetLook.Current;
            if (!_dry)
                _canvas.StrokeRect(X(x), Y(y + h), w * _k * Pt, h * _k * Pt,
                    look.Boxed ? look.Frame : look.Hair, (look.Boxed ? lw : Math.Min(lw, 0.25)) * _k);
        }

        public void Band(double x, double y, double w, double h, Rgb fill)
        {
            if (!_dry)
                _canvas.FillRect(X(x) + 0.3, Y(y + h) + 0.3, w * _k * Pt - 0.6, h * _k * Pt - 0.6, fill);
        }

        public void Shade(double x, double y, double w, double h) => Band(x, y, w, h, SheetLook.Current.Fill);

        public void Block(double x, double y, double w, double h)
        {
            if (!_dry)
                _canvas.FillRect(X(x), Y(y + h), w * _k * Pt, h * _k * Pt, Ink);
        }

        public void Image(double x, double y, double w, double h, EmbeddableImage img)
        {
            // Images with no size are skipped. Others are scaled to fit inside the box with their
            // proportions kept, and are centred both ways.
            if (_dry || img.Width <= 0 || img.Height <= 0) return;
            double scale = Math.Min(w / img.Width, h / img.Height);
            double iw = img.Width * scale, ih = img.Height * scale;
            double ix = x + (w - iw) / 2, iy = y + (h - ih) / 2;
            _canvas.DrawImage(X(ix), Y(iy + ih), iw * _k * Pt, ih * _k * Pt, img);
        }

        public void Text(double x, double y, double w, string? text, double size, bool bold = false, string align = "left",
            bool rtl = false, Rgb? color = null)
        {
            if (_dry || string.IsNullOrEmpty(text)) return;
            // Text is never smaller than 6.5 pt on A5 or 5 pt elsewhere. The y given is the top of
            // the text, and 0.82 of the size moves it down to the baseline.
            double pt = Math.Max(size * _k, M.A5 ? 6.5 : 5);
            _canvas.Text(X(x), Y(y) - pt * 0.82, w * _k * Pt, text, pt, color ?? Ink, bold, align, rtl, true);
        }

        /// <summary>
        /// Text shrunk toward <paramref name="minSize"/> until it fits the width, and cut with
        /// an ellipsis if it still does not.
        /// </summary>
        public void Fit(double x, double y, double w, string? text, double size, double minSize, bool bold = false,
            string align = "left", bool rtl = false, Rgb? color = null)
        {
            // A dry pen draws nothing, and neither does blank text. Neither case changes the
            // caller's y.
            if (_dry || string.IsNullOrWhiteSpace(text)) return;
            double maxW = w * _k * Pt;
            // On A5 the floor is min(size, 8) and minSize is not used, so A5 text shrinks no
            // further than 8 pt. Elsewhere the floor is the scaled minSize, but not less than 5
            // pt.
            double floor = M.A5 ? Math.Min(size, 8) : Math.Max(minSize * _k, 5);
            double pt = Math.Max(size * _k, M.A5 ? Math.Min(size, 8) : 5);
            string s = text.Trim();
            // The size steps down by 0.25 pt until the text fits or reaches the floor.
            while (pt > floor && _canvas.TextWidthPt(s, pt, rtl, bold, true) > maxW)
                pt = Math.Max(floor, pt - 0.25);
            if (_canvas.TextWidthPt(s, pt, rtl, bold, true) > maxW)
            {
                int n = s.Length;
                // If the text still does not fit at the floor, characters are removed from the end
                // until the text plus "…" fits. At least one character is always kept.
                while (n > 1 && _canvas.TextWidthPt(s[..n].TrimEnd() + "…", pt, rtl, bold, true) > maxW)
                {
                    n--;
                    // When a cut would split a surrogate pair, the high surrogate is removed as
                    // well, so no half-character is printed.
                    if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
                }
                s = s[..n].TrimEnd() + "…";
            }
            _canvas.Text(X(x), Y(y) - pt * 0.82, maxW, s, pt, color ?? Ink, bold, align, rtl, true);
        }

        /// <summary>
        /// Breaks text into lines that fit w mm at the given size, paragraph by paragraph. Blank
        /// text and empty paragraphs produce no lines. A word wider than the width gets a line of
        /// its own and is not split.
        /// </summary>
        public List<string> Wrap(string? text, double w, double size)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return lines;
            // The size is scaled like the other drawing so that widths are measured in the same
            // points. Measuring still works on a dry pen, which FlowLayout's measuring passes
            // depend on.
            double pt = Math.Max(size * _k, 5);
            double maxW = w * _k * Pt;
            foreach (var para in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    // The first word of a line is always taken, so the loop always moves forward
                    // even on a very long word.
                    if (line.Length > 0 && _canvas.TextWidthPt(next, pt, false, false, true) > maxW)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = next;
                    }
                }
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }
    }
}
