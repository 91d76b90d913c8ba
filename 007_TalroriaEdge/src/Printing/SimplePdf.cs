/*
 * Produces a complete PDF as bytes from a list of text lines, on A4 pages with a fixed left margin
 * and line step. BuildTextPage decides each line's direction and wraps it through Wrap and
 * Measure. It then cuts the wrapped lines into pages of 34 and writes each page's text operators
 * with AppendLine, which records every Arabic glyph id it emits. Assemble writes the objects, the
 * cross-reference table and the trailer, embedding the Arabic face only when a glyph from it was
 * used. The face is loaded once per process by Arabic() under a lock and shared by all calls.
 */
namespace Talroria.Edge.Printing;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// A small PDF 1.4 builder in plain C#.
///
/// Latin text is set in a Helvetica Type 1 face (WinAnsi). Each line is split by
/// <see cref="BidiText"/> into direction-decided runs in visual order, and pieces the bundled
/// Arabic face has glyphs for are drawn from it, embedded as a Type0 / CIDFontType2 font with an
/// Identity-H encoding and an identity CID-to-GID map, so the text string carries hex glyph ids.
/// When the Arabic face is not available, every piece takes the Helvetica path.
/// </summary>
public static class SimplePdf
{
    /// <summary>
    /// A4 in PDF points (1/72 inch): 595 x 842.
    /// </summary>
    private const double PageWidth = 595;
    private const double PageHeight = 842;
    private const double Margin = 50;
    /// <summary>
    /// Baseline of each page's first line; with the 22 pt step and 34 lines, the last baseline
    /// falls at 780 - 33 x 22 = 54.
    /// </summary>
    private const double TopY = 780;
    private const double LineHeight = 22;

    private static readonly object Gate = new();
    /// <summary>
    /// Only a successful load is stored, so while no candidate is readable every call walks the
    /// candidates again.
    /// </summary>
    private static TrueTypeFont? _arabic;

    /// <summary>
    /// Loads the bundled Arabic face once. Returns null when no candidate exists or none can be
    /// read.
    /// </summary>
    private static TrueTypeFont? Arabic()
    {
        // The lock makes concurrent first callers share one load instead of each reading the file.
        lock (Gate)
        {
            if (_arabic is not null) return _arabic;
            foreach (var candidate in FontCandidates())
            {
                try
                {
                    if (!File.Exists(candidate)) continue;
                    return _arabic = new TrueTypeFont(File.ReadAllBytes(candidate));
                }
                catch (System.Exception)
                {
                    // An unreadable or damaged candidate is skipped and the next one is tried.
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Locations of the bundled face. A published deployment carries it under Printing/fonts.
    /// The walk upward finds the web project's copy in a source checkout.
    /// </summary>
    private static IEnumerable<string> FontCandidates()
    {
        // Tried in order: the Printing/fonts folder, a fonts folder beside the binaries, then the
        // base directory and up to seven of its ancestors.
        var root = AppContext.BaseDirectory;
        yield return Path.Combine(root, "Printing", "fonts", "NotoSansArabic-Regular.ttf");
        yield return Path.Combine(root, "fonts", "NotoSansArabic-Regular.ttf");
        var dir = new DirectoryInfo(root);
        for (var up = 0; up < 8 && dir is not null; up++, dir = dir.Parent)
            yield return Path.Combine(dir.FullName, "src", "Talroria.Web", "src", "assets", "fonts", "NotoSansArabic-Regular.ttf");
    }

    /// <summary>
    /// Column width in points: 595 - 2 x 50.
    /// </summary>
    private const double TextWidth = 495; // PageWidth - 2 x Margin

    /// <summary>
    /// Builds a text document: the first line at the title size, the rest at the body size, each
    /// logical line wrapped word by word to the text width, 34 lines per page.
    /// </summary>
    public static byte[] BuildTextPage(IReadOnlyList<string> lines, double titleSize = 15, double bodySize = 11)
    {
        const int LinesPerPage = 34;
        // Loaded before wrapping, so Measure uses the same face that AppendLine will draw with.
        var arabic = Arabic();
        // Collected across all pages, so one embedded font serves every page; the SortedSet drops
        // duplicates and keeps ids ascending for the W array.
        var used = new SortedSet<ushort>();

        // (text line, size, right-to-left) across every page; an empty document still gets one
        // empty line.
        var items = new List<(string text, double size, bool rtl)>();
        for (int i = 0; i < lines.Count; i++)
        {
            var size = i == 0 ? titleSize : bodySize;
            var raw = lines[i] ?? "";
            // Direction is decided once per logical line on the cleaned text, and every wrapped
            // piece of that line inherits both the direction and the size.
            var rtl = BidiText.IsRtlParagraph(BidiText.Clean(raw), false);
            foreach (var piece in Wrap(raw, size, rtl, arabic))
                items.Add((piece, size, rtl));
        }
        // Guarantees at least one page, so Assemble always has pageContents[0] for object 5.
        if (items.Count == 0) items.Add(("", bodySize, false));

        var pageContents = new List<string>();
        // Items are cut into pages of 34, so 70 items make pages of 34, 34 and 2.
        for (int offset = 0; offset < items.Count; offset += LinesPerPage)
        {
            var sb = new StringBuilder();
            // Each page is one BT ... ET block; every line sets its own text matrix, so y is the
            // only running state.
            sb.Append("BT\n");
            double y = TopY;
            foreach (var (t, size, rtl) in items.Skip(offset).Take(LinesPerPage))
            {
                AppendLine(sb, t, Margin, y, size, rtl, arabic, used);
                y -= LineHeight;
            }
            sb.Append("ET");
            pageContents.Add(sb.ToString());
        }

        return Assemble(pageContents, arabic, used);
    }

    /// <summary>
    /// Font membership probe: a code point belongs to the Arabic font when the bundled face has a
    /// glyph for it. Without the face there is no probe, so every code point takes the Helvetica path.
    /// </summary>
    private static Func<char, bool>? FontHas(TrueTypeFont? arabic) =>
        arabic is null ? (Func<char, bool>?)null : ch => arabic.GlyphId(ch) != 0;

    /// <summary>The direction-decided runs of one paragraph, each cut at font boundaries.</summary>
    private static List<BidiText.Piece> PiecesOf(string text, bool rtl, TrueTypeFont? arabic) =>
        BidiText.VisualRuns(text, rtl).SelectMany(r => BidiText.Pieces(r, FontHas(arabic))).ToList();

    /// <summary>Width of a string at a size, in either font. Width is identical in logical and
    /// visual order, which is what lets the wrap measure the source and the draw reorder.</summary>
    private static double Measure(string text, bool rtl, double size, TrueTypeFont? arabic)
    {
        double width = 0;
        foreach (var piece in PiecesOf(text, rtl, arabic))
        {
            // Arabic-font pieces are measured glyph by glyph in thousandths of the size, so a
            // width of 500 at 11 pt adds 5.5 pt. With no face loaded, every piece uses the
            // Helvetica metrics.
            if (piece.ArabicFont && arabic is not null)
                foreach (var ch in piece.Text)
                    width += arabic.WidthPdf(arabic.GlyphId(ch)) / 1000.0 * size;
            else
                width += HelveticaWidth(piece.Text, size);
        }
        return width;
    }

    /// <summary>
    /// Word-wraps one logical line. A line that fits is returned unchanged. Otherwise the cleaned
    /// text is split on spaces, words are joined with single spaces while they fit, and a word
    /// wider than the column is cut where it still fits.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, double size, bool rtl, TrueTypeFont? arabic)
    {
        // Measuring and splitting use the cleaned text, but a line that already fits is returned
        // as given; an empty cleaned line also comes back once, so a blank line keeps its slot.
        var source = BidiText.Clean(text);
        if (source.Length == 0 || Measure(source, rtl, size, arabic) <= TextWidth)
        {
            yield return text;
            yield break;
        }

        var current = "";
        // RemoveEmptyEntries collapses runs of spaces, so a wrapped line never starts or ends with
        // a space.
        foreach (var word in source.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // A word alone wider than the column still has to fit somewhere, so it is cut inside
            // rather than left to run off the paper. Very long words are first cut to 2000 characters.
            var token = word.Length > 2000 ? word.Substring(0, 2000) : word;

            var merged = current.Length == 0 ? token : current + " " + token;
            // Words join the current line while the joined text fits; the first word that would
            // overflow flushes the line.
            if (Measure(merged, rtl, size, arabic) <= TextWidth) { current = merged; continue; }
            if (current.Length > 0) { yield return current; current = ""; }
            while (token.Length > 1 && Measure(token, rtl, size, arabic) > TextWidth)
            {
                int lo = 1, hi = token.Length - 1;
                // Binary search for the longest prefix that fits, at least one character; mid
                // rounds up so the range always narrows. If 37 characters fit, that prefix is
                // yielded and the remainder is measured again.
                while (lo < hi) { int mid = (lo + hi + 1) / 2; if (Measure(token[..mid], rtl, size, arabic) <= TextWidth) lo = mid; else hi = mid - 1; }
                yield return token[..lo];
                token = token[lo..];
            }
            // The last fitting remainder starts the next line, so the following words can join it.
            current = token;
        }
        if (current.Length > 0) yield return current;
    }

    /// <summary>
    /// Appends one logical line. Pieces are emitted in visual order, each placed at the running x.
    /// Arabic-font pieces are written as hex glyph ids and recorded as used; the rest go out as
    /// escaped WinAnsi strings.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string text, double x, double y, double size, bool rtl, TrueTypeFont? arabic, SortedSet<ushort> used)
    {
        // An empty line writes no operators, but BuildTextPage still moves y down a line for it.
        if (text.Length == 0) return;
        // Every line starts at the left margin and its pieces advance rightward in visual order,
        // whatever the line's direction.
        foreach (var piece in PiecesOf(text, rtl, arabic))
        {
            if (piece.ArabicFont && arabic is not null)
            {
                var hex = new StringBuilder(piece.Text.Length * 4);
                double w = 0;
                foreach (var ch in piece.Text)
                {
                    var id = arabic.GlyphId(ch);
                    used.Add(id);
                    // Four hex digits per glyph give the two-byte codes Identity-H expects, so
                    // glyph 419 is written as 01A3.
                    hex.Append(id.ToString("X4", CultureInfo.InvariantCulture));
                    w += arabic.WidthPdf(id) / 1000.0 * size;
                }
                // Each piece selects its font and size and sets an absolute text matrix at (x, y),
                // so it does not depend on where the previous Tj ended.
                sb.Append("/F2 ").Append(N(size)).Append(" Tf 1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm <").Append(hex).Append("> Tj\n");
                x += w;
            }
            else
            {
                sb.Append("/F1 ").Append(N(size)).Append(" Tf 1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm (").Append(EscapeWinAnsi(piece.Text)).Append(") Tj\n");
                x += HelveticaWidth(piece.Text, size);
            }
        }
    }

    /// <summary>
    /// Assembles the pages into one PDF. Objects 1 to 5 are fixed, the Arabic font takes 6 to 9 when
    /// it is used, and every further page adds its content stream and page object after them.
    /// </summary>
    private static byte[] Assemble(IReadOnlyList<string> pageContents, TrueTypeFont? arabic, SortedSet<ushort> used)
    {
        var out_ = new MemoryStream();
        var offsets = new List<int>();
        void Str(string s) { var b = Encoding.Latin1.GetBytes(s); out_.Write(b, 0, b.Length); }
        // Obj records each object's byte offset just before writing it, and the xref table reads
        // offsets back in write order.
        void Obj(int n, string body) { offsets.Add((int)out_.Length); Str($"{n} 0 obj\n{body}\nendobj\n"); }

        // Objects 6 to 9 are written only when a glyph from the face was actually used; otherwise
        // the file carries Helvetica alone.
        bool useArabic = arabic is not null && used.Count > 0;
        int firstExtra = useArabic ? 10 : 6;

        Str("%PDF-1.4\n");
        var fontRef = useArabic ? "/F1 4 0 R /F2 6 0 R" : "/F1 4 0 R";

        // Objects must be written in number order 1, 2, 3 and upward, because the xref lists the
        // recorded offsets consecutively from object 1.
        Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Obj(2, $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pageContents.Count).Select(p => $"{PageObj(p)} 0 R"))}] " +
               $"/Count {pageContents.Count} >>");
        Obj(3, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] " +
               $"/Resources << /Font << {fontRef} >> >> /Contents 5 0 R >>");
        Obj(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");

        {
            // Length is the byte count after Latin1 encoding, the same bytes that are written.
            var bytes = Encoding.Latin1.GetBytes(pageContents[0]);
            offsets.Add((int)out_.Length);
            Str($"{5} 0 obj\n<< /Length {bytes.Length} >>\nstream\n");
            out_.Write(bytes, 0, bytes.Length);
            Str("\nendstream\nendobj\n");
        }

        if (useArabic)
        {
            Obj(6, "<< /Type /Font /Subtype /Type0 /BaseFont /NotoSansArabic /Encoding /Identity-H /DescendantFonts [7 0 R] >>");
            // W lists only the used glyphs; every other CID takes the default width DW 1000.
            Obj(7, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /NotoSansArabic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor 8 0 R /DW 1000 /W [" + Widths(arabic!, used) + "] /CIDToGIDMap /Identity >>");
            Obj(8, "<< /Type /FontDescriptor /FontName /NotoSansArabic /Flags 4 /FontBBox [-1000 -500 2000 1200] /ItalicAngle 0 /Ascent 1069 /Descent -293 /CapHeight 700 /StemV 80 /FontFile2 9 0 R >>");
            // The whole font file is embedded uncompressed, so Length and Length1 are both its
            // byte count.
            var raw = arabic!.Raw.ToArray();
            offsets.Add((int)out_.Length);
            Str($"{9} 0 obj\n<< /Length {raw.Length} /Length1 {raw.Length} >>\nstream\n");
            out_.Write(raw, 0, raw.Length);
            Str("\nendstream\nendobj\n");
        }

        // Each later page writes its content stream and then its page object, keeping the object
        // numbers consecutive.
        for (int p = 1; p < pageContents.Count; p++)
        {
            var bytes = Encoding.Latin1.GetBytes(pageContents[p]);
            offsets.Add((int)out_.Length);
            Str($"{ContentObj(p)} 0 obj\n<< /Length {bytes.Length} >>\nstream\n");
            out_.Write(bytes, 0, bytes.Length);
            Str("\nendstream\nendobj\n");
            Obj(PageObj(p), $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] " +
                   $"/Resources << /Font << {fontRef} >> >> /Contents {ContentObj(p)} 0 R >>");
        }

        var xrefOffset = (int)out_.Length;
        // Size counts object 0 too, which the xref lists as the free head entry with generation
        // 65535.
        int total = offsets.Count + 1;
        Str($"xref\n0 {total}\n0000000000 65535 f \n");
        foreach (var off in offsets)
            Str(off.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        Str($"trailer\n<< /Size {total} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return out_.ToArray();

        // With the Arabic font, page 1 uses objects 10 and 11 and page 2 uses 12 and 13; without
        // it, page 1 uses 6 and 7.
        int ContentObj(int page) => page == 0 ? 5 : firstExtra + (2 * (page - 1));
        int PageObj(int page) => page == 0 ? 3 : firstExtra + (2 * (page - 1)) + 1;
    }

    /// <summary>"W" array: each used CID with its own width, in ascending order.</summary>
    private static string Widths(TrueTypeFont font, SortedSet<ushort> used)
    {
        var sb = new StringBuilder();
        foreach (var cid in used)
        {
            if (cid == 0) continue; // .notdef keeps the default advance
            // Entries read 'cid [width]', for example '45 [520] 78 [610]', in ascending CID order.
            sb.Append(cid.ToString(CultureInfo.InvariantCulture)).Append(" [").Append(font.WidthPdf(cid).ToString(CultureInfo.InvariantCulture)).Append("] ");
        }
        return sb.ToString().TrimEnd();
    }

    private static string EscapeWinAnsi(string value) => WinAnsi.Escape(value);

    // Helvetica width of a string at a size, from the WinAnsi metrics.
    private static double HelveticaWidth(string s, double size) => WinAnsi.TextWidth(s, size, false);

    /// <summary>
    /// Rounds to two decimals with a dot separator and no trailing zeros: 780 gives '780' and
    /// 4.5354 gives '4.54'.
    /// </summary>
    private static string N(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
}
