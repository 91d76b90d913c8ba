using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// Builds a minimal text PDF in pure .NET: Helvetica for Latin text and an
/// embedded TrueType font (Identity-H CID) for Arabic runs. Lines are
/// word-wrapped to the text width; the first line is the title.
///
/// Input arrives as an <c>IReadOnlyList&lt;string&gt;</c>. Blank lines keep
/// their place; an over-long unbreakable token is hard-split so it fits; a
/// single glyph wider than the text column still keeps its own line.
/// </summary>
public static class SimplePdf
{
    private const double PageWidth = 595;
    private const double PageHeight = 842;
    private const double Margin = 50;
    private const double TopY = 780;
    private const double LineHeight = 22;
    private const double TextWidth = 495;
    private const int LinesPerPage = 34;
    private const int MaxTokenLength = 2000;

    private static readonly object Gate = new();
    private static TrueTypeFont _arabic;

    private static TrueTypeFont Arabic()
    {
        lock (Gate)
        {
            if (_arabic != null)
            {
                return _arabic;
            }
            foreach (string path in FontCandidates())
            {
                try
                {
                    if (File.Exists(path))
                    {
                        return _arabic = new TrueTypeFont(File.ReadAllBytes(path));
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }

    private static IEnumerable<string> FontCandidates()
    {
        string baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Printing", "fonts", "NotoSansArabic-Regular.ttf");
        yield return Path.Combine(baseDir, "fonts", "NotoSansArabic-Regular.ttf");
        var dir = new DirectoryInfo(baseDir);
        for (int i = 0; i < 8 && dir != null; i++)
        {
            yield return Path.Combine(dir.FullName, "src", "Talroria.Web", "src", "assets", "fonts", "NotoSansArabic-Regular.ttf");
            dir = dir.Parent;
        }
    }

    public static byte[] BuildTextPage(IReadOnlyList<string> lines, double titleSize = 15, double bodySize = 11)
    {
        TrueTypeFont arabic = Arabic();
        var used = new SortedSet<ushort>();
        var wrapped = new List<(string Text, double Size, bool Rtl)>();

        for (int i = 0; i < lines.Count; i++)
        {
            double size = i == 0 ? titleSize : bodySize;
            string line = lines[i] ?? "";
            bool rtl = BidiText.IsRtlParagraph(BidiText.Clean(line), false);
            foreach (string part in Wrap(line, size, rtl, arabic))
            {
                wrapped.Add((part, size, rtl));
            }
        }

        if (wrapped.Count == 0)
        {
            wrapped.Add(("", bodySize, false));
        }

        var pages = new List<string>();
        for (int start = 0; start < wrapped.Count; start += LinesPerPage)
        {
            var sb = new StringBuilder("BT\n");
            double y = TopY;
            foreach (var (text, size, rtl) in wrapped.Skip(start).Take(LinesPerPage))
            {
                AppendLine(sb, text, Margin, y, size, rtl, arabic, used);
                y -= LineHeight;
            }
            sb.Append("ET");
            pages.Add(sb.ToString());
        }

        return Assemble(pages, arabic, used);
    }

    private static Func<char, bool> FontHas(TrueTypeFont arabic)
    {
        if (arabic != null)
        {
            return ch => arabic.GlyphId(ch) != 0;
        }
        return null;
    }

    private static List<BidiText.Piece> PiecesOf(string text, bool rtl, TrueTypeFont arabic)
    {
        return BidiText.VisualRuns(text, rtl, false)
            .SelectMany(r => BidiText.Pieces(r, FontHas(arabic)))
            .ToList();
    }

    private static double Measure(string text, bool rtl, double size, TrueTypeFont arabic)
    {
        double width = 0;
        foreach (BidiText.Piece piece in PiecesOf(text, rtl, arabic))
        {
            if (piece.ArabicFont && arabic != null)
            {
                foreach (char ch in piece.Text)
                {
                    width += arabic.WidthPdf(arabic.GlyphId(ch)) / 1000d * size;
                }
            }
            else
            {
                width += HelveticaWidth(piece.Text, size);
            }
        }
        return width;
    }

    private static IEnumerable<string> Wrap(string text, double size, bool rtl, TrueTypeFont arabic)
    {
        string clean = BidiText.Clean(text);
        if (clean.Length == 0 || Measure(clean, rtl, size, arabic) <= TextWidth)
        {
            yield return text;
            yield break;
        }

        string current = "";
        foreach (string word in clean.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string token = word.Length > MaxTokenLength ? word.Substring(0, MaxTokenLength) : word;
            string candidate = current.Length == 0 ? token : current + " " + token;
            if (Measure(candidate, rtl, size, arabic) <= TextWidth)
            {
                current = candidate;
                continue;
            }

            if (current.Length > 0)
            {
                yield return current;
                current = "";
            }

            while (token.Length > 1 && Measure(token, rtl, size, arabic) > TextWidth)
            {
                int lo = 1;
                int hi = token.Length - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Measure(token.Substring(0, mid), rtl, size, arabic) <= TextWidth)
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid - 1;
                    }
                }
                yield return token.Substring(0, lo);
                token = token.Substring(lo);
            }

            current = token;
        }

        if (current.Length > 0)
        {
            yield return current;
        }
    }

    private static void AppendLine(StringBuilder sb, string text, double x, double y, double size, bool rtl, TrueTypeFont arabic, SortedSet<ushort> used)
    {
        if (text.Length == 0)
        {
            return;
        }

        foreach (BidiText.Piece piece in PiecesOf(text, rtl, arabic))
        {
            if (piece.ArabicFont && arabic != null)
            {
                var hex = new StringBuilder(piece.Text.Length * 4);
                double advance = 0;
                foreach (char ch in piece.Text)
                {
                    ushort glyph = arabic.GlyphId(ch);
                    used.Add(glyph);
                    hex.Append(glyph.ToString("X4", CultureInfo.InvariantCulture));
                    advance += arabic.WidthPdf(glyph) / 1000d * size;
                }
                sb.Append("/F2 ").Append(N(size)).Append(" Tf 1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm <").Append(hex).Append("> Tj\n");
                x += advance;
            }
            else
            {
                sb.Append("/F1 ").Append(N(size)).Append(" Tf 1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm (").Append(EscapeWinAnsi(piece.Text)).Append(") Tj\n");
                x += HelveticaWidth(piece.Text, size);
            }
        }
    }

    private static byte[] Assemble(IReadOnlyList<string> pageContents, TrueTypeFont arabic, SortedSet<ushort> used)
    {
        string firstPage = pageContents[0];
        bool embedArabic = arabic != null && used.Count > 0;
        int firstExtra = embedArabic ? 10 : 6;
        var output = new MemoryStream();
        var offsets = new List<int>();

        int ContentObj(int page) => page == 0 ? 5 : firstExtra + 2 * (page - 1);
        int PageObj(int page) => page == 0 ? 3 : firstExtra + 2 * (page - 1) + 1;

        void Raw(string s)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(s);
            output.Write(bytes, 0, bytes.Length);
        }

        void Obj(int number, string body)
        {
            offsets.Add((int)output.Length);
            Raw($"{number} 0 obj\n{body}\nendobj\n");
        }

        void StreamObj(int number, string dict, byte[] payload)
        {
            offsets.Add((int)output.Length);
            Raw($"{number} 0 obj\n{dict}\nstream\n");
            output.Write(payload, 0, payload.Length);
            Raw("\nendstream\nendobj\n");
        }

        Raw("%PDF-1.4\n");
        string fonts = embedArabic ? "/F1 4 0 R /F2 6 0 R" : "/F1 4 0 R";
        Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Obj(2, $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pageContents.Count).Select(p => $"{PageObj(p)} 0 R"))}] " + $"/Count {pageContents.Count} >>");
        Obj(3, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] " + $"/Resources << /Font << {fonts} >> >> /Contents 5 0 R >>");
        Obj(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        byte[] firstBytes = Encoding.Latin1.GetBytes(firstPage);
        StreamObj(5, $"<< /Length {firstBytes.Length} >>", firstBytes);

        if (embedArabic)
        {
            Obj(6, "<< /Type /Font /Subtype /Type0 /BaseFont /NotoSansArabic /Encoding /Identity-H /DescendantFonts [7 0 R] >>");
            Obj(7, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /NotoSansArabic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor 8 0 R /DW 1000 /W [" + Widths(arabic, used) + "] /CIDToGIDMap /Identity >>");
            Obj(8, "<< /Type /FontDescriptor /FontName /NotoSansArabic /Flags 4 /FontBBox [-1000 -500 2000 1200] /ItalicAngle 0 /Ascent 1069 /Descent -293 /CapHeight 700 /StemV 80 /FontFile2 9 0 R >>");
            byte[] fontBytes = arabic.Raw.ToArray();
            StreamObj(9, $"<< /Length {fontBytes.Length} /Length1 {fontBytes.Length} >>", fontBytes);
        }

        for (int page = 1; page < pageContents.Count; page++)
        {
            byte[] content = Encoding.Latin1.GetBytes(pageContents[page]);
            StreamObj(ContentObj(page), $"<< /Length {content.Length} >>", content);
            Obj(PageObj(page), $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] " + $"/Resources << /Font << {fonts} >> >> /Contents {ContentObj(page)} 0 R >>");
        }

        int size = offsets.Count + 1;
        int xrefOffset = (int)output.Length;
        Raw($"xref\n0 {size}\n0000000000 65535 f \n");
        foreach (int offset in offsets)
        {
            Raw(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        }
        Raw($"trailer\n<< /Size {size} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return output.ToArray();
    }

    private static string Widths(TrueTypeFont font, SortedSet<ushort> used)
    {
        var sb = new StringBuilder();
        foreach (ushort glyph in used)
        {
            if (glyph != 0)
            {
                sb.Append(glyph.ToString(CultureInfo.InvariantCulture)).Append(" [").Append(font.WidthPdf(glyph).ToString(CultureInfo.InvariantCulture)).Append("] ");
            }
        }
        return sb.ToString().TrimEnd();
    }

    private static string EscapeWinAnsi(string value) => WinAnsi.Escape(value);

    private static double HelveticaWidth(string s, double size) => WinAnsi.TextWidth(s, size, false);

    private static string N(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
}
