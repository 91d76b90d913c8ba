/*
 * Turns a layout plan into one ESC/POS byte stream for a receipt printer. Encode writes a setup
 * header, then BuildEvents groups text boxes that share a bottom edge into print rows and adds
 * barcode, rule and image events, all sorted by top edge. Encode walks those events while tracking
 * how far down the design the paper has reached, in mm, and feeds paper across any gap. Each
 * output method returns the new bottom position. Text rows go out as native characters laid out in
 * columns, or as raster bands when they are right-to-left or cannot be encoded. One warning list
 * is shared by every step and is deduplicated at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// Translates the layout <see cref="PrintPlan"/> into ESC/POS for a receipt roll. Unlike
/// sticker printers, receipt printers work in LINES: text is flowed into the printer's native
/// fonts (normal, emphasised, double-height), so a label's boxes become sentences.
/// </summary>
public static class EscPosEncoder
{
    /// <summary>
    /// TextRowOut's normal advance of 4.25 mm equals 34 dots at Dpm, so the design's row spacing
    /// matches this printer pitch.
    /// </summary>
    private const int LineDots = 34;   // design line pitch: 4.25 mm at 203 DPI
    /// <summary>
    /// Converts design millimetres to printer dots, for example 10 mm gives 80 dots.
    /// </summary>
    private const double Dpm = 8.0;    // dots per mm

    /// <summary>
    /// A null openDrawer falls back to the profile's setting. BarOut can throw
    /// ThermalEncodeException, which aborts the whole encode.
    /// </summary>
    public static EncodeResult Encode(PrintPlan plan, PrinterProfile p, bool? openDrawer = null)
    {
        // Shared by every output method. Duplicate warnings are removed on return.
        var warnings = new List<string>();
        // Null when the code-page provider fails. Bytes then falls back to ASCII, and Encodable
        // accepts only printable ASCII, so other text is rasterised.
        var enc = CodePageEncoding(p.CodePage);
        // Any width other than 58 is treated as the wide roll. At 12 dots per character that gives
        // 32 columns on 58 mm and 48 columns otherwise.
        var widthDots = p.PaperWidthMm == 58 ? 384 : 576;
        var cols = widthDots / 12;

        var o = new MemoryStream();
        o.Write(new byte[] { 0x1B, 0x40 });                    // initialise
        // Selects the printer's character table with ESC t, using the number from CodePageNumber,
        // so the printed glyphs match the bytes from enc.
        o.Write(new byte[] { 0x1B, 0x74, CodePageNumber(p.CodePage) });
        o.Write(new byte[] { 0x1B, 0x4D, 0x00 });              // font A
        o.Write(new byte[] { 0x1B, 0x33, LineDots });          // 34-dot line pitch
        // Starts in left alignment. Every later alignment change restores 0 after its line.
        o.Write(new byte[] { 0x1B, 0x61, 0 });

        // A blank design is a manual roll feed: no label, just an advance.
        var baseSize = BaseSize(plan);
        var events = BuildEvents(plan);
        // The paper position in design mm. Each event handler returns the bottom of what it
        // printed.
        var y = 0.0;
        foreach (var ev in events)
        {
            // Measures from the event's top, using the same key as the sort. For example, y = 10
            // and a row at 15 give a gap of 5, so 40 dots are fed. Gaps of 0.8 mm or less, and
            // overlaps, feed nothing.
            var gap = (ev is TextRow tr ? tr.Items.Min(x => x.Y) : ev.Y) - y;
            if (gap > 0.8)
                Feed(o, (int)Math.Round(gap * Dpm));
            switch (ev)
            {
                case TextRow row:
                    y = TextRowOut(o, row, plan, p, enc, widthDots, cols, baseSize, warnings); break;
                case BarEvent b:
                    y = BarOut(o, b.Item, plan, p, widthDots, warnings); break;
                case RuleEvent r:
                    // A rule is cols copies of one byte: '-' under CP1252, otherwise 0xC4 from the
                    // selected table.
                    var dash = p.CodePage == "CP1252" ? (byte)'-' : (byte)0xC4;
                    o.Write(Enumerable.Repeat(dash, cols).ToArray());
                    o.WriteByte(0x0A);
                    // Advances one 4.25 mm line pitch below the rule's Y.
                    y = r.Y + 4.25;
                    break;
                case ImageEvent im:
                    y = ImageOut(o, im.Item, plan, widthDots); break;
            }
        }

        // The drawer pulse is sent before the final feed and cut.
        if (openDrawer ?? p.OpenDrawer)
            o.Write(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA });   // pulse pin 2

        // Advance past the blade (or feed on for tear-off / dispensers).
        if (p.Cut)
        {
            // Feeds 24 dots (3 mm) before the partial cut, or 80 dots (10 mm) when there is no
            // cutter.
            Feed(o, 24);
            o.Write(new byte[] { 0x1D, 0x56, 0x42, 0x03 });   // feed and partial cut
        }
        else
        {
            Feed(o, 80);
        }

        return new EncodeResult(o.ToArray(), warnings.Distinct().ToList());
    }

    // ------------------------------------------------------------ line model

    private abstract record Event(double Y);
    /// <summary>
    /// Y holds the first item's top, but sorting and gap measuring use the smallest top among the
    /// row's items.
    /// </summary>
    private sealed record TextRow(double Y, List<PlanItem> Items) : Event(Y);
    private sealed record BarEvent(double Y, PlanItem Item) : Event(Y);
    private sealed record RuleEvent(double Y) : Event(Y);
    private sealed record ImageEvent(double Y, PlanItem Item) : Event(Y);

    /// <summary>Group text boxes that share a row into one print line, in column order.</summary>
    private static List<Event> BuildEvents(PrintPlan plan)
    {
        var events = new List<Event>();
        // Sorting by bottom edge, then by X, puts boxes that sit on one baseline next to each
        // other, in column order.
        var texts = plan.Items.Where(i => i.Kind == "text").OrderBy(i => i.Y + i.H).ThenBy(i => i.X)
            .ToList();
        TextRow current = null;
        double currentBottom = 0;
        foreach (var t in texts)
        {
            var bottom = t.Y + t.H;
            // Compares against the bottom of the row's first item, which is never updated. Bottoms
            // of 20.0, 20.5 and 20.95 give one row for the first two, and 20.95 starts a new row.
            if (current != null && Math.Abs(bottom - currentBottom) < 0.9)
                current.Items.Add(t);          // same line as the last
            else
            {
                current = new TextRow(t.Y, new List<PlanItem> { t });
                currentBottom = bottom;
                events.Add(current);
            }
        }
        // Text is already grouped. Unknown kinds, and images without a bitmap, produce no event.
        foreach (var other in plan.Items)
        {
            switch (other.Kind)
            {
                case "barcode": events.Add(new BarEvent(other.Y, other)); break;
                case "line": events.Add(new RuleEvent(other.Y)); break;
                case "image" when other.Bitmap != null:
                    events.Add(new ImageEvent(other.Y, other)); break;
            }
        }
        // OrderBy is stable, so events with equal tops keep their insertion order: text rows come
        // first, then the others in plan order.
        return events.OrderBy(e => e is TextRow r ? r.Items.Min(x => x.Y) : e.Y).ToList();
    }

    /// <summary>The median text size on the design stands for the normal receipt font.</summary>
    private static double BaseSize(PrintPlan plan)
    {
        var sizes = plan.Items.Where(i => i.Kind == "text" && i.SizePt > 0)
            .Select(i => i.SizePt).OrderBy(x => x).ToList();
        // Takes the upper median for even counts. For sizes 8, 10, 12 and 14 it returns 12. It
        // defaults to 8 when no text has a positive size.
        return sizes.Count == 0 ? 8 : sizes[sizes.Count / 2];
    }

    /// <summary>Feed by dots, splitting into the 255-dot maximum of each feed command.</summary>
    private static void Feed(Stream o, int dots)
    {
        // ESC J takes one byte, so 600 dots are sent as 255, 255 and 90. Zero or negative values
        // send nothing.
        while (dots > 0)
        {
            var n = Math.Min(255, dots);
            o.Write(new byte[] { 0x1B, 0x4A, (byte)n });
            dots -= n;
        }
    }

    private static double TextRowOut(Stream o, TextRow row, PrintPlan plan, PrinterProfile p,
        Encoding enc, int widthDots, int cols, double baseSize, List<string> warnings)
    {
        var rowY = row.Items.Min(i => i.Y);
        var maxSize = row.Items.Max(i => i.SizePt);
        // Big when the tallest text is at least 1.2 times the base size. With base 10, a 12 pt row
        // is big. Big rows print at doubled size, so they get half the columns.
        var big = maxSize >= baseSize * 1.2 && maxSize > 0;
        var colsP = big ? cols / 2 : cols;
        var needsRaster = row.Items.Any(i =>
            i.Rtl || RasterText.NeedsGraphic(i.Text, false) || !Encodable(i.Text, enc));

        if (needsRaster)
        {
            // Receipt printers are 203 DPI: render the row as a picture at that resolution.
            var lineDots = Math.Max(26, (int)Math.Round(maxSize * 203.0 / 72.0 * 1.3));
            var band = new MonoBitmap(widthDots, lineDots);
            foreach (var it in row.Items)
            {
                var part = RasterText.Render(it.Text, lineDots, it.Bold || big, it.Rtl);
                // Centres each rendered part on its box's centre, scaled to the paper width. The
                // clamp keeps it inside the band.
                var cx = (it.X + it.W / 2) / plan.WidthMm * widthDots;
                var px = (int)Math.Round(cx - part.Width / 2.0);
                px = Math.Clamp(px, 0, Math.Max(0, widthDots - part.Width));
                // A part wider than the paper has already clamped to x = 0, and cropping keeps its
                // left side.
                if (part.Width > widthDots)
                    part = RasterText.Crop(part, widthDots);
                band.Blit(part, px, 0);
            }
            Raster(o, band);
            // Advances by the band height in mm.
            return rowY + lineDots / 8.0;
        }

        // Only single-item rows are wrapped. Each line recurses as its own row, and a line that
        // fits colsP falls through to plain layout. If wrapping yields one line, the original text
        // continues below and is truncated.
        if (row.Items.Count == 1 && row.Items[0].Text.Length > colsP)
        {
            // Too long for one line: word-wrap inside the item's own width.
            var it = row.Items[0];
            var lines = WrapWords(it.Text, colsP);
            if (lines.Count > 1)
            {
                var wy = rowY;
                foreach (var ln in lines)
                    wy = TextRowOut(o, new TextRow(wy, new List<PlanItem> { it with { Text = ln, Y = wy } }),
                        plan, p, enc, widthDots, cols, baseSize, warnings);
                return wy;
            }
        }

        // Lay the boxes out by column. A single full-width item sets its own alignment;
        // several boxes on a row use absolute columns so nothing drifts.
        var leftMost = plan.Items.Where(i => i.Kind == "text").Min(i => i.X);
        var rightMost = plan.Items.Where(i => i.Kind == "text").Max(i => i.X + i.W);
        var segments = new List<(int col, string text, bool bold)>();
        var nextFree = 0;
        var leftOfRow = row.Items.Min(i => i.X);
        foreach (var it in row.Items.OrderBy(i => i.X))
        {
            var txt = it.Text.Replace('\t', ' ');
            int col;
            // Left-anchored boxes start at their scaled X. Right-anchored boxes end at their
            // scaled right edge. Other boxes are centred. For example, with a 48 mm design, 32
            // columns, X = 24 and W = 24, "TOTAL" gets round(32) − 5 = 27.
            if (Math.Abs(it.X - leftMost) < 0.8 || (row.Items.Count > 1 && it.X <= leftOfRow))
                col = (int)Math.Round(it.X / plan.WidthMm * colsP);
            else if (Math.Abs(it.X + it.W - rightMost) < 0.8)
                col = (int)Math.Round((it.X + it.W) / plan.WidthMm * colsP) - txt.Length;
            else
                col = (int)Math.Round((it.X + it.W / 2.0) / plan.WidthMm * colsP - txt.Length / 2.0);
            // Leaves at least one space after the previous segment.
            col = Math.Max(col, nextFree == 0 ? 0 : nextFree + 1);
            col = Math.Max(0, Math.Min(col, colsP - 1));
            var room = colsP - col;
            if (txt.Length > room)
            {
                // A box with fewer than 2 columns left is dropped. Otherwise its text is cut so
                // the last column holds a '.'.
                if (room < 2) continue;              // nothing fits: the box was sized wrong
                txt = txt.Substring(0, room - 1) + ".";
            }
            segments.Add((col, txt, it.Bold));
            nextFree = col + txt.Length;
        }
        if (big && segments.Count > 0 && segments.Max(s => s.col + s.text.Length) > colsP)
            big = false;                              // too wide to double: print normal size

        // Sets character size with GS !, using 0x11 for big rows and 0x00 for normal ones. It is
        // reset after the line feed.
        o.Write(new byte[] { 0x1D, 0x21, (byte)(big ? 0x11 : 0x00) });
        if (segments.Count == 1)
        {
            var (col, txt, bold) = segments[0];
            var it = row.Items.OrderBy(i => i.X).First();
            var cx = it.X + it.W / 2.0;
            // Centred when the box centre is within 1.5 mm of the paper centre and X > 1.
            // Right-aligned when the box ends within 3.5 mm of the edge and starts past 40% of the
            // width. Otherwise the text is left-aligned and padded to col.
            int align = Math.Abs(cx - plan.WidthMm / 2.0) < 1.5 && it.X > 1 ? 1
                : it.X + it.W > plan.WidthMm - 3.5 && it.X > plan.WidthMm * 0.4 ? 2 : 0;
            if (align != 0) o.Write(new byte[] { 0x1B, 0x61, (byte)align });
            Bold(o, bold);
            o.Write(Bytes(enc, (align == 0 ? new string(' ', col) : "") + txt));
            Bold(o, false);
            if (align != 0) o.Write(new byte[] { 0x1B, 0x61, 0 });
        }
        else
        {
            // Tracks the current column, so the gaps between segments are filled with spaces.
            var at = 0;
            foreach (var (col, txt, bold) in segments)
            {
                if (col > at)
                {
                    o.Write(Bytes(enc, new string(' ', col - at)));
                    at = col;
                }
                Bold(o, bold);
                o.Write(Bytes(enc, txt));
                Bold(o, false);
                at += txt.Length;
            }
        }
        o.WriteByte(0x0A);
        o.Write(new byte[] { 0x1D, 0x21, 0x00 });
        // Advances 6 mm for a doubled row and 4.25 mm for a normal one.
        return rowY + (big ? 6 : 4.25);
    }

    private static List<string> WrapWords(string text, int width)
    {
        var lines = new List<string>();
        var cur = new StringBuilder();
        foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Cuts a word longer than the width. Empty or all-space text returns no lines.
            var word = w.Length > width ? w.Substring(0, width) : w;
            if (cur.Length > 0 && cur.Length + 1 + word.Length > width)
            { lines.Add(cur.ToString()); cur.Clear(); }
            if (cur.Length > 0) cur.Append(' ');
            cur.Append(word);
        }
        if (cur.Length > 0) lines.Add(cur.ToString());
        return lines;
    }

    private static void Bold(Stream o, bool on)
        => o.Write(new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) });

    private static byte[] Bytes(Encoding enc, string s) => (enc ?? Encoding.ASCII).GetBytes(s);

    private static bool Encodable(string s, Encoding enc)
    {
        // Without an encoding, only characters 0x20 to 0x7E count as printable.
        if (enc == null) return s.All(c => c >= 0x20 && c <= 0x7E);
        // The exception fallback set in CodePageEncoding makes GetBytes throw on any character it
        // cannot map.
        try { enc.GetBytes(s); return true; }
        catch (EncoderFallbackException) { return false; }
    }

    private static Encoding CodePageEncoding(string cp)
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Maps CP858 to 858, CP1252 to 1252, and any other name to 437. Any failure yields
            // null.
            return Encoding.GetEncoding(cp == "CP858" ? 858 : cp == "CP1252" ? 1252 : 437,
                EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
        }
        catch { return null; }
    }

    /// <summary>
    /// Unknown names get 0, which matches the 437 fallback in CodePageEncoding.
    /// </summary>
    private static byte CodePageNumber(string cp) => cp == "CP858" ? (byte)19
        : cp == "CP1252" ? (byte)16 : (byte)0;

    // --------------------------------------------------------- barcodes/images

    private static double BarOut(Stream o, PlanItem it, PrintPlan plan, PrinterProfile p,
        int widthDots, List<string> warnings)
    {
        var spec = BarcodeSupport.Prepare(it.BarType, it.Text);
        // Both limits are in dots, and the width never exceeds the paper.
        var maxWidth = Math.Min(widthDots, (int)Math.Round(it.W * Dpm));
        var maxHeight = Math.Max(8, (int)Math.Round(it.H * Dpm));
        o.Write(new byte[] { 0x1B, 0x61, 1 });                 // center the code
        if (spec.Type == "QR")
        {
            // The module is the smaller box side divided by the symbol width plus quiet zones,
            // clamped to 1..16. For example, 200 dots over 25 + 2 × 4 modules gives 6.
            var module = Math.Clamp((int)Math.Floor(
                Math.Min(maxWidth, maxHeight) / (double)(spec.Modules + 2 * spec.QuietModules)), 1, 16);
            if (module < 3)
                warnings.Add($"The QR code prints with {module}-dot modules; phones may struggle below 3 dots. Use a larger QR box.");
            var data = Encoding.UTF8.GetBytes(spec.Payload);
            if (data.Length > 7000)
                throw new ThermalEncodeException("The QR value is too long for a receipt printer.");
            // Model 2, module size, medium error correction, then store and print the symbol.
            o.Write(new byte[] { 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 50, 0 });
            o.Write(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, (byte)module });
            o.Write(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 49 });
            // The stored length counts the payload plus the three bytes 0x31 0x50 0x30. It is sent
            // low byte first.
            var n = data.Length + 3;
            o.Write(new byte[] { 0x1D, 0x28, 0x6B, (byte)(n & 0xFF), (byte)(n >> 8), 0x31, 0x50, 0x30 });
            o.Write(data);
            o.Write(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 48 });
            o.WriteByte(0x0A);
            o.Write(new byte[] { 0x1B, 0x61, 0 });
            // The returned bottom counts only the modules, plus 0.5 mm.
            return it.Y + spec.Modules * module / 8.0 + 0.5;
        }
        if (spec.Type == "DATAMATRIX")
        {
            // No printer command: draw the module matrix as a picture.
            warnings.Add("ESC/POS has no Data Matrix command; it was printed as a picture.");
            var m = BarcodeSupport.Modules("DATAMATRIX", spec.Payload);
            // Uses integer division, with at least 2 dots per module.
            var module = Math.Max(2, Math.Min(maxWidth, maxHeight) / (m.GetLength(0) + 2 * spec.QuietModules));
            var mb = TsplEncoder.MatrixBitmap(m, module);
            // The band spans the paper width and adds a quiet zone above and below. The matrix is
            // centred horizontally.
            var band = new MonoBitmap(widthDots, mb.Height + 2 * spec.QuietModules * module);
            band.Blit(mb, (widthDots - mb.Width) / 2, spec.QuietModules * module);
            o.Write(new byte[] { 0x1B, 0x61, 0 });
            Raster(o, band);
            return it.Y + band.Height / 8.0;
        }
        // Native linear codes.
        var narrow = Math.Min(maxWidth / (spec.Modules + 2 * spec.QuietModules + 4), 6);
        var min = Math.Max(2, BarcodeSupport.MinBarDots(p));
        if (narrow < min)
        {
            var msg = $"{BarcodeSupport.Label(spec.Type)} '{LabelCanvas.Short(spec.Payload)}' gets {narrow}-dot bars on this {p.PaperWidthMm} mm roll; {min} dots is the minimum for reliable scanning. Shorten the value or widen the barcode box.";
            // Strict profiles, or bars under 1 dot, throw. Otherwise the warning is kept and the
            // bars print at 2 dots.
            if (p.StrictBarcodes || narrow < 1)
                throw new ThermalEncodeException(msg);
            warnings.Add(msg);
        }
        narrow = Math.Max(2, narrow);
        // The height must fit in one byte and is kept at 24 dots or more.
        var height = Math.Clamp(maxHeight, 24, 255);
        o.Write(new byte[] { 0x1D, 0x77, (byte)Math.Clamp(narrow, 2, 6) });   // module width
        o.Write(new byte[] { 0x1D, 0x68, (byte)height });                      // bar height in dots
        o.Write(new byte[] { 0x1D, 0x48, 0x00 });                              // no human text
        byte barcodeSystem; byte[] bytes;
        switch (spec.Type)
        {
            case "CODE39":
                barcodeSystem = 0x45; bytes = Encoding.ASCII.GetBytes(spec.Payload); break;
            case "EAN13":
                barcodeSystem = 0x43; bytes = Encoding.ASCII.GetBytes(spec.Payload); break;
            case "EAN8":
                barcodeSystem = 0x44; bytes = Encoding.ASCII.GetBytes(spec.Payload); break;
            case "UPCA":
                barcodeSystem = 0x41; bytes = Encoding.ASCII.GetBytes(spec.Payload); break;
            case "UPCE":
                barcodeSystem = 0x42; bytes = Encoding.ASCII.GetBytes(spec.Payload); break;
            default:
                // Any other type uses system 0x49, with "{B" placed before the payload.
                barcodeSystem = 0x49; bytes = Encoding.ASCII.GetBytes("{B" + spec.Payload); break;
        }
        o.Write(new byte[] { 0x1D, 0x6B, barcodeSystem, (byte)bytes.Length });
        o.Write(bytes);
        o.WriteByte(0x0A);
        o.Write(new byte[] { 0x1B, 0x61, 0 });
        return it.Y + height / 8.0 + 0.5;
    }

    private static double ImageOut(Stream o, PlanItem it, PrintPlan plan, int widthDots)
    {
        var b = it.Bitmap;
        var maxWidth = Math.Min(widthDots, (int)Math.Round(it.W * Dpm));
        var maxDots = (int)Math.Round(it.H * Dpm);
        // One factor fits both limits while keeping the aspect ratio. It can enlarge as well as
        // shrink.
        var scale = Math.Min((double)maxWidth / b.Width, (double)maxDots / b.Height);
        var w = Math.Max(1, (int)(b.Width * scale));
        var h = Math.Max(1, (int)(b.Height * scale));
        var band = new MonoBitmap(widthDots, h);
        var px = (int)Math.Round((it.X + it.W / 2) / plan.WidthMm * widthDots - w / 2.0);
        px = Math.Clamp(px, 0, widthDots - w);
        for (var yy = 0; yy < h; yy++)
            for (var xx = 0; xx < w; xx++)
            {
                // Nearest-neighbour sampling: at scale 2, target column 5 reads source column 2.
                var sx = (int)(xx / scale);
                var sy = (int)(yy / scale);
                if (b[sx, sy]) band[px + xx, yy] = true;
            }
        Raster(o, band);
        return it.Y + h / 8.0;
    }

    /// <summary>GS v 0: one raster command per band of up to 255 rows.</summary>
    private static void Raster(Stream o, MonoBitmap bmp)
    {
        // A 600-row bitmap is sent as bands of 255, 255 and 90 rows. Each header gives the row
        // bytes and row count, low byte first.
        for (var y0 = 0; y0 < bmp.Height; y0 += 255)
        {
            var rows = Math.Min(255, bmp.Height - y0);
            o.Write(new byte[]
            {
                0x1D, 0x76, 0x30, 0x00,
                (byte)(bmp.RowBytes & 0xFF), (byte)(bmp.RowBytes >> 8),
                (byte)(rows & 0xFF), (byte)(rows >> 8),
            });
            // Data is row-major, so each band is one contiguous slice.
            o.Write(bmp.Data, y0 * bmp.RowBytes, rows * bmp.RowBytes);
        }
    }
}
