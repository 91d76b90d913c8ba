/*
 * Draws a monthly customer statement as an A4 PDF from a GarageFleetStatementDto, working in
 * millimetres measured from the page's top-left corner. Render moves a running y down the page
 * through several blocks: the header, the party block, then a block per PO holding a block per car
 * holding one row per invoice, then the month total, the balance and ageing, and the currency
 * notes. Before each block it calls Room, which closes a full page with Footer, opens a new page
 * and reprints the column header. Pen wraps the canvas, converts millimetres to points with the
 * origin at the bottom-left, and keeps the page counter that Footer prints.
 */
using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>Monthly fleet statement PDF: one customer, one month, bilingual (English/Arabic).</summary>
public static class FleetStatementPdf
{
    /// <summary>
    /// Converts millimetres to PDF points at 72 points per 25.4 mm, so 10 mm becomes about 28.35
    /// pt.
    /// </summary>
    private const double Pt = 72 / 25.4;
    private const double PageW = 210.0; // A4 in mm
    private const double PageH = 297.0;
    private const double Left = 12;
    private const double Right = 198;
    private const double Top = 12;
    /// <summary>
    /// Rows may reach down to this y. The footer is drawn 6 to 7.5 mm below it, which still fits on
    /// the 297 mm page.
    /// </summary>
    private const double Bottom = 282;

    private static readonly Rgb Ink = new(0, 0, 0);
    private static readonly Rgb Mute = new(0.294, 0.333, 0.388);   // #4B5563
    private static readonly Rgb Hair = new(0.612, 0.639, 0.686);   // #9CA3AF
    private static readonly Rgb Band = new(0.953, 0.957, 0.965);   // #F3F4F6

    /// <summary>
    /// The "N" format with the invariant culture adds thousands separators and fixed decimals, so
    /// 1234.5 with 2 decimals prints as "1,234.50".
    /// </summary>
    private static string Money(decimal v, int decimals) => v.ToString("N" + decimals, CultureInfo.InvariantCulture);

    // ISO date → dd-MMM-yyyy; anything that does not parse is drawn as given.
    private static string Day(string iso)
    {
        // Only an exact yyyy-MM-dd value is reformatted. An empty string or any other shape is
        // returned unchanged.
        if (!DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return iso;
        return d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Expects a yyyy-MM month and appends "-01" so it can be parsed as a full date. If parsing
    /// fails, the raw month text is printed.
    /// </summary>
    private static string MonthWords(string month) =>
        DateOnly.TryParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMMM yyyy", CultureInfo.InvariantCulture)
            : month;

    // Column positions and widths (mm); the last column ends at Right.
    private static readonly (double X, double W)[] Cols =
    {
        (Left, 28),      // Invoice
        (40, 21),        // Date
        (61, 23),        // Job
        (84, 23),        // Amount
        (107, 19),       // VAT
        (126, 24),       // Total
        (150, 24),       // Received
        (174, 24)        // Outstanding
    };

    public static byte[] Render(GarageFleetStatementDto s)
    {
        // The page size in points is 210·Pt by 297·Pt, which is about 595.3 by 841.9.
        var c = new PdfCanvas(PageW * Pt, PageH * Pt);
        var p = new Pen(c);
        var d = s.Decimals;
        double y = Top;

        // ── header: company (EN/AR) left, "MONTHLY STATEMENT" right (Latin display).
        p.Text(Left, y, 96, s.CompanyName ?? "", 13, true);
        if (!string.IsNullOrWhiteSpace(s.CompanyNameAr))
            p.Text(Left, y + 6, 96, s.CompanyNameAr!, 11, false, rtl: true);
        if (!string.IsNullOrWhiteSpace(s.CompanyPhone))
            p.Text(Left, y + 12, 96, "Tel " + s.CompanyPhone, 7, color: Mute);

        p.Text(100, y, 98, "MONTHLY STATEMENT", 12, true, align: "right");
        p.Text(100, y + 6, 98, "كشف حساب شهري", 11, true, align: "right", rtl: true);

        // The 17 mm step clears the three header lines drawn at y, y+6 and y+12.
        y += 17;
        p.Line(Left, y, Right, y, 1.2);
        y += 3;

        // ── party block: the CUSTOMER this statement is for, the month, and the agreed terms.
        p.Text(Left, y, 120, "Monthly statement — " + s.PartyName + " — " + MonthWords(s.Month), 10.5, true);
        y += 5.5;
        if (!string.IsNullOrWhiteSpace(s.PartyNameAr))
        {
            p.Text(Left, y, 120, s.PartyNameAr!, 10, rtl: true);
            y += 5;
        }
        var meta = new List<string?> { s.PartyCode, Day(s.From) + " – " + Day(s.To), s.Currency };
        // The TRN is inserted at index 1, so it comes right after the party code and before the
        // date range.
        if (!string.IsNullOrWhiteSpace(s.Trn)) meta.Insert(1, "TRN " + s.Trn);
        p.Text(Left, y, 140, string.Join("  ·  ", meta), 8, color: Mute);

        // The terms are right-aligned on the same line as the meta text. The later y += 6 moves
        // past both.
        if (s.CreditDays is not null || s.CreditLimit is not null)
        {
            var term = new List<string>();
            if (s.CreditDays is { } cd) term.Add($"{cd} days");
            if (s.CreditLimit is { } lim) term.Add("Credit limit " + s.Currency + " " + Money(lim, d));
            p.Text(100, y, 98, "Terms: " + string.Join(" · ", term), 8, align: "right", color: Mute);
        }

        y += 6;

        // ── one labelled block per PO (a customer PO / job) → its invoices + a PO total.
        y = TableHeader(p, y);
        foreach (var l in s.Lpos)
        {
            // Reserves 14 mm so the 7 mm PO band does not sit alone at the foot of a page.
            y = Room(p, y, 14);
            p.Fill(Left, y, Right - Left, 6);
            p.Text(Left + 1.5, y + 1.3, 110, l.Lpo is null ? "No PO / LPO number" : "PO / LPO  " + l.Lpo, 9, true);
            // The PO totals are right-aligned under the Amount to Outstanding columns, reusing the
            // Cols positions.
            p.Text(Cols[3].X, y + 1.3, Cols[3].W, Money(l.Totals.Amount, d), 8, true, "right");
            p.Text(Cols[4].X, y + 1.3, Cols[4].W, Money(l.Totals.Vat, d), 8, true, "right");
            p.Text(Cols[5].X, y + 1.3, Cols[5].W, Money(l.Totals.Total, d), 8, true, "right");
            p.Text(Cols[6].X, y + 1.3, Cols[6].W, Money(l.Totals.Received, d), 8, true, "right");
            p.Text(Cols[7].X, y + 1.3, Cols[7].W, Money(l.Totals.Outstanding, d), 8, true, "right");
            y += 7;

            // ── every VEHICLE under this PO → its own rows + a VEHICLE subtotal.
            foreach (var car in l.Cars)
            {
                y = Room(p, y, 12);
                p.Text(Left + 3, y, 100, car.Plate is null ? "No car" : "Car  " + car.Plate, 8.5, true);
                // Chooses between singular and plural text from the car's invoice count.
                p.Text(Left + 65, y + 0.4, 40,
                    car.Totals.Count == 1 ? "1 invoice" : $"{car.Totals.Count} invoices", 7, false, "left", false, Mute);
                y += 5;
                foreach (var r in car.Invoices)
                {
                    y = Room(p, y, 6);
                    p.Text(Cols[0].X + 3, y, Cols[0].W, r.InvoiceNo, 8);
                    p.Text(Cols[1].X, y, Cols[1].W, Day(r.Date), 8);
                    // The job column shows the manual reference after "·" when there is one.
                    var job = string.IsNullOrWhiteSpace(r.ManualRef) ? r.JobNo ?? "" : (r.JobNo + " · " + (r.ManualRef.Length > 12 ? r.ManualRef[..11] + "…" : r.ManualRef)).TrimStart(' ', '·');
                    p.Text(Cols[2].X, y, Cols[2].W, job, 8);
                    p.Text(Cols[3].X, y, Cols[3].W, Money(r.Amount, d), 8, align: "right");
                    p.Text(Cols[4].X, y, Cols[4].W, Money(r.Vat, d), 8, align: "right");
                    p.Text(Cols[5].X, y, Cols[5].W, Money(r.Total, d), 8, align: "right");
                    p.Text(Cols[6].X, y, Cols[6].W, Money(r.Received, d), 8, align: "right");
                    // The Outstanding value is bold only when it is above zero.
                    p.Text(Cols[7].X, y, Cols[7].W, Money(r.Outstanding, d), 8, r.Outstanding > 0, "right");
                    y += 4.6;
                    // Rows are 4.6 mm apart. The hairline sits 0.6 mm above the top of the next
                    // row and starts at the indented invoice column.
                    p.Line(Cols[0].X + 3, y - 0.6, Right, y - 0.6, 0.2);
                }
                y += 1.5;
            }
            y += 1.5;
        }

        // Prints a placeholder when there are no PO blocks, so the month total that follows does
        // not come straight after the column header.
        if (s.Lpos.Count == 0)
        {
            p.Text(Left, y, 186, "No job invoices this month.", 9, color: Mute);
            y += 8;
        }

        // ── month total.
        y = Room(p, y, 12);
        p.Line(Left, y, Right, y, 1);
        y += 1.5;
        p.Text(Left + 1.5, y, 60, "Month total", 9, true);
        p.Text(Left + 1.5, y + 4.2, 60, "إجمالي الشهر", 8, false, "left", true, Mute);
        p.Text(Cols[2].X, y, Cols[2].W, s.MonthTotals.Count == 1 ? "1 invoice" : $"{s.MonthTotals.Count} invoices",
               7.5, false, "left", false, Mute);
        p.Text(Cols[3].X, y, Cols[3].W, Money(s.MonthTotals.Amount, d), 9, true, "right");
        p.Text(Cols[4].X, y, Cols[4].W, Money(s.MonthTotals.Vat, d), 9, true, "right");
        p.Text(Cols[5].X, y, Cols[5].W, Money(s.MonthTotals.Total, d), 9, true, "right");
        p.Text(Cols[6].X, y, Cols[6].W, Money(s.MonthTotals.Received, d), 9, true, "right");
        p.Text(Cols[7].X, y, Cols[7].W, Money(s.MonthTotals.Outstanding, d), 9, true, "right");
        y += 10;

        // ── balance and ageing.
        y = Room(p, y, 36);
        // Reserving 36 mm keeps the band, the brought-forward line, the total and the ageing row
        // together on one page.
        p.Fill(Left, y, Right - Left, 6);
        p.Text(Left + 1.5, y + 1.3, 90, "Balance and ageing (days since the invoice date)", 8.5, true);
        p.Text(100, y + 1.3, 96.5, "الرصيد وأعمار الذمم", 8.5, true, "right", true);
        y += 8;

        // The brought-forward line is drawn only when the amount is positive, so a zero or
        // negative amount adds no line.
        if (s.BroughtForward > 0)
        {
            p.Text(Left + 1.5, y, 100, s.BroughtForwardCount == 1
                ? "Brought forward from earlier months (1 invoice)"
                : $"Brought forward from earlier months ({s.BroughtForwardCount} invoices)", 8.5);
            p.Text(148, y, 48.5, Money(s.BroughtForward, d), 8.5, align: "right");
            y += 5;
        }
        p.Text(Left + 1.5, y, 100, "Total outstanding", 9.5, true);
        p.Text(Left + 1.5 + 60, y + 0.5, 40, "إجمالي المتبقي", 8, false, "left", true, Mute);
        p.Text(148, y, 48.5, s.Currency + " " + Money(s.TotalOutstanding, d), 9.5, true, "right");
        y += 7;

        // Draws at most four ageing buckets, 46.5 mm apart. The fourth starts at 153 mm and ends
        // at 196.5 mm, inside Right.
        for (var i = 0; i < s.Ageing.Count && i < 4; i++)
        {
            var b = s.Ageing[i];
            var bx = Left + 1.5 + (i * 46.5);
            p.Text(bx, y, 43.5, b.Bucket + " days", 7.5, color: Mute);
            // An ageing amount is bold only when it is above zero.
            p.Text(bx, y + 4, 43.5, Money(b.Amount, d), 9, b.Amount > 0);
        }
        y += 11;

        // Each note that starts with this marker prints the line again.
        foreach (var note in s.Notes.Where(n => n.StartsWith("FOREIGN_CURRENCY_EXCLUDED", StringComparison.Ordinal)))
        {
            p.Text(Left, y, 186, "Invoices in another currency are not listed here.", 7.5, color: Mute);
            y += 4;
        }

        // Gives the last page its footer. Earlier pages get theirs from Room.
        Footer(p);
        return c.Build();
    }

    /// <summary>
    /// Draws the English heading above the Arabic one between two 0.8 pt rules. The first column is
    /// inset by 3 mm to line up with the invoice rows. Returns y + 9.9.
    /// </summary>
    private static double TableHeader(Pen p, double y)
    {
        p.Line(Left, y, Right, y, 0.8);
        var heads = new (string En, string Ar, string Align)[]
        {
            ("Invoice", "الفاتورة", "left"), ("Date", "التاريخ", "left"), ("Job", "أمر العمل", "left"),
            ("Amount", "المبلغ", "right"), ("VAT", "الضريبة", "right"), ("Total", "الإجمالي", "right"),
            ("Received", "المقبوض", "right"), ("Outstanding", "المتبقي", "right")
        };
        for (var i = 0; i < heads.Length; i++)
        {
            var (x, w) = Cols[i];
            var pad = i == 0 ? 3 : 0;
            p.Text(x + pad, y + 0.8, w - pad, heads[i].En, 7.5, true, heads[i].Align);
            p.Text(x + pad, y + 4.2, w - pad, heads[i].Ar, 7, false, heads[i].Align, true, Mute);
        }
        y += 8.4;
        p.Line(Left, y, Right, y, 0.8);
        return y + 1.5;
    }

    /// <summary>
    /// For example, y = 278 with need = 6 gives 284, which is past 282. That closes the page and
    /// returns 12 + 8.4 + 1.5 = 21.9 below the new header.
    /// </summary>
    private static double Room(Pen p, double y, double need)
    {
        if (y + need <= Bottom) return y;
        Footer(p);
        p.NewPage();
        return TableHeader(p, Top);
    }

    private static void Footer(Pen p)
    {
        p.Line(Left, Bottom + 6, Right, Bottom + 6, 0.4);
        p.Text(Left, Bottom + 7.5, 120,
            "Monthly statement · read-only summary of posted invoices · Talroria Garage Pro", 6.5, color: Mute);
        // Uses the current page number, so it must run before NewPage.
        p.Text(168, Bottom + 7.5, 30, $"Page {p.Page}", 6.5, align: "right", color: Mute);
    }

    private sealed class Pen
    {
        public Pen(PdfCanvas c) { Canvas = c; Page = 1; }
        public PdfCanvas Canvas { get; }
        public int Page { get; private set; }
        /// <summary>
        /// Flips the top-based millimetre value into bottom-based points, then subtracts 0.8·size
        /// to reach a baseline. For yTop 12 and size 10: 285·2.8346 − 8 ≈ 799.9.
        /// </summary>
        private static double Y(double mm, double size) => (PageH - mm) * Pt - size * 0.8;
        public void Text(double x, double yTop, double w, string text, double size,
            bool bold = false, string align = "left", bool rtl = false, Rgb? color = null)
            => Canvas.Text(x * Pt, Y(yTop, size), w * Pt, text, size, color ?? Ink, bold, align, rtl, true);
        public void Line(double x1, double y1, double x2, double y2, double widthPt = 0.4)
            => Canvas.StrokeLine(x1 * Pt, (PageH - y1) * Pt, x2 * Pt, (PageH - y2) * Pt, Hair, widthPt, null);
        /// <summary>
        /// The canvas rectangle is given by its lower-left corner, so the bottom edge is PageH −
        /// yTop − h.
        /// </summary>
        public void Fill(double x, double yTop, double w, double h)
            => Canvas.FillRect(x * Pt, (PageH - yTop - h) * Pt, w * Pt, h * Pt, Band);
        /// <summary>
        /// Opens a new canvas page and increments the counter that Footer prints.
        /// </summary>
        public void NewPage() { Canvas.NewPage(); Page++; }
    }
}
