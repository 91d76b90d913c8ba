using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// A multi-page PDF canvas: filled/stroked rectangles, dashed lines, aligned
/// text in PDF's bottom-left origin, embeddable raster images, transparency
/// scopes with optional clipping, and rotation. Top-left layout coordinates are
/// flipped by the caller with <see cref="HeightPt"/>.
///
/// Latin text is drawn with the base-14 Helvetica faces (WinAnsi). Arabic runs
/// go to an embedded Noto Sans Arabic TTF via <see cref="TrueTypeFont"/>, and
/// their order is resolved through <see cref="BidiText"/>
/// (BidiText.VisualRuns/Pieces).
/// </summary>
public sealed class PdfCanvas
{
    private readonly double _widthPt;
    private readonly double _heightPt;
    private StringBuilder _content;
    private readonly TrueTypeFont _arabic;
    private Rgb? _fill;
    private Rgb? _stroke;
    private readonly List<StringBuilder> _pages = new();
    private readonly SortedSet<ushort> _usedGlyphs = new();
    private double _lineWidth = -1;
    private readonly List<EmbeddableImage> _images = new();
    private readonly List<double> _alphas = new();

    public PdfCanvas(double widthPt, double heightPt)
    {
        _widthPt = widthPt;
        _heightPt = heightPt;
        _arabic = LoadArabic();
        _content = new StringBuilder();
        _pages.Add(_content);
    }

    public void NewPage()
    {
        _content = new StringBuilder();
        _pages.Add(_content);
        _fill = null;
        _stroke = null;
        _lineWidth = -1;
    }

    public double HeightPt => _heightPt;

    public void FillRect(double x, double y, double w, double h, Rgb color)
    {
        SetFill(color);
        _content.Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n");
    }

    public void StrokeLine(double x1, double y1, double x2, double y2, Rgb color, double width, double[] dash = null)
    {
        SetStroke(color);
        SetLineWidth(width);
        bool dashed = dash != null && dash.Length > 0;
        if (dashed)
        {
            _content.Append('[').Append(string.Join(" ", dash.Select(N))).Append("] 0 d ");
        }
        _content.Append(N(x1)).Append(' ').Append(N(y1)).Append(" m ").Append(N(x2)).Append(' ').Append(N(y2)).Append(" l S\n");
        if (dashed)
        {
            _content.Append("[] 0 d\n");
        }
    }

    public void StrokeRect(double x, double y, double w, double h, Rgb color, double width)
    {
        SetStroke(color);
        SetLineWidth(width);
        _content.Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re S\n");
    }

    public void Text(double x, double y, double width, string text, double size, Rgb color, bool bold, string align, bool rtl, bool autoDirection = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        List<BidiText.Piece> pieces = Pieces(text, rtl, autoDirection);
        double total = pieces.Sum(p => PieceWidth(p, size, bold));
        double start = align switch
        {
            "right" => x + Math.Max(0, width - total),
            "center" => x + Math.Max(0, (width - total) / 2),
            _ => x,
        };

        SetFillText(color);
        double cursor = start;
        foreach (BidiText.Piece piece in pieces)
        {
            if (piece.ArabicFont && _arabic != null)
            {
                var hex = new StringBuilder(piece.Text.Length * 4);
                foreach (char ch in piece.Text)
                {
                    ushort glyph = _arabic.GlyphId(ch);
                    _usedGlyphs.Add(glyph);
                    hex.Append(glyph.ToString("X4", CultureInfo.InvariantCulture));
                }
                _content.Append("BT /F2 ").Append(N(size)).Append(" Tf ").Append(N(cursor)).Append(' ').Append(N(y)).Append(" Td <").Append(hex).Append("> Tj ET\n");
            }
            else
            {
                string font = bold ? "F3" : "F1";
                _content.Append("BT /").Append(font).Append(' ').Append(N(size)).Append(" Tf ").Append(N(cursor)).Append(' ').Append(N(y)).Append(" Td (").Append(WinAnsi.Escape(piece.Text)).Append(") Tj ET\n");
            }
            cursor += PieceWidth(piece, size, bold);
        }
        _fill = null;
    }

    public void DrawImage(double x, double y, double w, double h, EmbeddableImage img)
    {
        if (img is null)
        {
            return;
        }
        int index = _images.Count;
        _images.Add(img);
        _content.Append("q ").Append(N(w)).Append(" 0 0 ").Append(N(h)).Append(' ').Append(N(x)).Append(' ').Append(N(y)).Append(" cm /Im").Append(index).Append(" Do Q\n");
        _fill = null;
        _stroke = null;
        _lineWidth = -1;
    }

    private int AlphaIndex(double alpha)
    {
        double rounded = Math.Round(Math.Clamp(alpha, 0, 1), 3);
        int existing = _alphas.IndexOf(rounded);
        if (existing >= 0)
        {
            return existing;
        }
        _alphas.Add(rounded);
        return _alphas.Count - 1;
    }

    public void BeginScope(double alpha = 1, (double, double, double, double)? clip = null)
    {
        _content.Append("q ");
        if (clip.HasValue)
        {
            var rect = clip.Value;
            _content.Append(N(rect.Item1)).Append(' ').Append(N(rect.Item2)).Append(' ').Append(N(rect.Item3)).Append(' ').Append(N(rect.Item4)).Append(" re W n ");
        }
        if (alpha < 0.999)
        {
            _content.Append("/GS").Append(AlphaIndex(alpha)).Append(" gs ");
        }
        _content.Append('\n');
        _fill = null;
        _stroke = null;
        _lineWidth = -1;
    }

    public void RotateAbout(double cx, double cy, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);

        static string F(double v) => Math.Round(v, 5).ToString("0.#####", CultureInfo.InvariantCulture);

        _content.Append(F(cos)).Append(' ').Append(F(sin)).Append(' ').Append(F(-sin)).Append(' ').Append(F(cos)).Append(' ').Append(N(cx)).Append(' ').Append(N(cy)).Append(" cm\n");
    }

    public void EndScope()
    {
        _content.Append("Q\n");
        _fill = null;
        _stroke = null;
        _lineWidth = -1;
    }

    private string ExtGStateRes()
    {
        if (_alphas.Count == 0)
        {
            return "";
        }
        var sb = new StringBuilder(" /ExtGState << ");
        for (int i = 0; i < _alphas.Count; i++)
        {
            string value = _alphas[i].ToString("0.###", CultureInfo.InvariantCulture);
            sb.Append("/GS").Append(i).Append(" << /Type /ExtGState /ca ").Append(value).Append(" /CA ").Append(value).Append(" >> ");
        }
        sb.Append(">>");
        return sb.ToString();
    }

    private void SetFill(Rgb c)
    {
        if (_fill.HasValue && _fill.Value == c)
        {
            return;
        }
        _fill = c;
        _content.Append(RgbOp(c, "rg"));
    }

    private void SetFillText(Rgb c)
    {
        _content.Append(RgbOp(c, "rg"));
        _fill = null;
    }

    private void SetStroke(Rgb c)
    {
        if (_stroke.HasValue && _stroke.Value == c)
        {
            return;
        }
        _stroke = c;
        _content.Append(RgbOp(c, "RG"));
    }

    private void SetLineWidth(double w)
    {
        if (Math.Abs(_lineWidth - w) < 0.001)
        {
            return;
        }
        _lineWidth = w;
        _content.Append(N(w)).Append(" w\n");
    }

    private static string RgbOp(Rgb c, string op) => $"{C(c.R)} {C(c.G)} {C(c.B)} {op}\n";

    private static string C(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    private List<BidiText.Piece> Pieces(string text, bool rtl, bool autoDirection = true)
    {
        Func<char, bool> has = _arabic == null ? null : ch => _arabic.GlyphId(ch) != 0;
        return BidiText.VisualRuns(text, rtl, autoDirection)
            .SelectMany(r => BidiText.Pieces(r, has))
            .ToList();
    }

    public double TextWidthPt(string text, double size, bool rtl = false, bool bold = false, bool autoDirection = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        return Pieces(text, rtl, autoDirection).Sum(p => PieceWidth(p, size, bold));
    }

    private double PieceWidth(BidiText.Piece piece, double size, bool bold)
    {
        if (piece.ArabicFont && _arabic != null)
        {
            double width = 0;
            foreach (char ch in piece.Text)
            {
                width += _arabic.WidthPdf(_arabic.GlyphId(ch)) / 1000d * size;
            }
            return width;
        }
        return HelveticaWidth(piece.Text, size, bold);
    }

    private static double HelveticaWidth(string s, double size, bool bold) => WinAnsi.TextWidth(s, size, bold);

    public byte[] Build()
    {
        bool embedArabic = _arabic != null && _usedGlyphs.Count > 0;
        int next = 1;
        int catalogObj = next++;
        int pagesObj = next++;
        int helveticaObj = next++;
        int helveticaBoldObj = next++;
        int type0Obj = 0;
        int cidFontObj = 0;
        int descriptorObj = 0;
        int fontFileObj = 0;
        if (embedArabic)
        {
            type0Obj = next++;
            cidFontObj = next++;
            descriptorObj = next++;
            fontFileObj = next++;
        }

        int[] imageObjs = new int[_images.Count];
        for (int i = 0; i < _images.Count; i++)
        {
            imageObjs[i] = next++;
        }

        int[] contentObjs = new int[_pages.Count];
        int[] pageObjs = new int[_pages.Count];
        for (int i = 0; i < _pages.Count; i++)
        {
            contentObjs[i] = next++;
            pageObjs[i] = next++;
        }

        int objectCount = next;
        string fonts = embedArabic
            ? $"/F1 {helveticaObj} 0 R /F2 {type0Obj} 0 R /F3 {helveticaBoldObj} 0 R"
            : $"/F1 {helveticaObj} 0 R /F3 {helveticaBoldObj} 0 R";
        string xObjects = XObjectRes(imageObjs);
        string resources = $"/Resources << /Font << {fonts} >>{xObjects}{ExtGStateRes()} >>";

        var output = new MemoryStream();
        int[] offsets = new int[objectCount + 1];

        void Raw(string s)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(s);
            output.Write(bytes, 0, bytes.Length);
        }

        void Obj(int number, string body)
        {
            offsets[number] = (int)output.Length;
            Raw($"{number} 0 obj\n{body}\nendobj\n");
        }

        void StreamObj(int number, string dict, byte[] payload)
        {
            offsets[number] = (int)output.Length;
            Raw($"{number} 0 obj\n{dict}\nstream\n");
            output.Write(payload, 0, payload.Length);
            Raw("\nendstream\nendobj\n");
        }

        Raw("%PDF-1.4\n");
        Obj(catalogObj, $"<< /Type /Catalog /Pages {pagesObj} 0 R >>");
        Obj(pagesObj, $"<< /Type /Pages /Kids [{string.Join(" ", pageObjs.Select(p => $"{p} 0 R"))}] " + $"/Count {_pages.Count} >>");
        Obj(helveticaObj, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj(helveticaBoldObj, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

        if (embedArabic)
        {
            Obj(type0Obj, "<< /Type /Font /Subtype /Type0 /BaseFont /NotoSansArabic /Encoding /Identity-H " + $"/DescendantFonts [{cidFontObj} 0 R] >>");
            Obj(cidFontObj, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /NotoSansArabic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " + $"/FontDescriptor {descriptorObj} 0 R /DW 1000 /W [{Widths()}] /CIDToGIDMap /Identity >>");
            Obj(descriptorObj, "<< /Type /FontDescriptor /FontName /NotoSansArabic /Flags 4 /FontBBox [-1000 -500 2000 1200] /ItalicAngle 0 /Ascent 1069 /Descent -293 " + $"/CapHeight 700 /StemV 80 /FontFile2 {fontFileObj} 0 R >>");
            byte[] fontBytes = _arabic.Raw.ToArray();
            StreamObj(fontFileObj, $"<< /Length {fontBytes.Length} /Length1 {fontBytes.Length} >>", fontBytes);
        }

        for (int i = 0; i < _images.Count; i++)
        {
            EmbeddableImage image = _images[i];
            string filter = image.Filter == null ? "" : "/Filter " + image.Filter + " ";
            StreamObj(imageObjs[i], $"<< /Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} " + $"/ColorSpace {image.ColorSpace} /BitsPerComponent {image.BitsPerComponent} {filter}/Length {image.Stream.Length} >>", image.Stream);
        }

        for (int i = 0; i < _pages.Count; i++)
        {
            byte[] content = Encoding.Latin1.GetBytes(_pages[i].ToString());
            StreamObj(contentObjs[i], $"<< /Length {content.Length} >>", content);
            Obj(pageObjs[i], $"<< /Type /Page /Parent {pagesObj} 0 R " + $"/MediaBox [0 0 {N(_widthPt)} {N(_heightPt)}] {resources} " + $"/Contents {contentObjs[i]} 0 R >>");
        }

        int xrefOffset = (int)output.Length;
        Raw($"xref\n0 {objectCount}\n0000000000 65535 f \n");
        for (int i = 1; i < objectCount; i++)
        {
            Raw(offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        }
        Raw($"trailer\n<< /Size {objectCount} /Root {catalogObj} 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return output.ToArray();
    }

    private string XObjectRes(int[] imageObjs)
    {
        if (imageObjs.Length == 0)
        {
            return "";
        }
        var sb = new StringBuilder(" /XObject << ");
        for (int i = 0; i < imageObjs.Length; i++)
        {
            sb.Append("/Im").Append(i).Append(' ').Append(imageObjs[i]).Append(" 0 R ");
        }
        sb.Append(">>");
        return sb.ToString();
    }

    private string Widths()
    {
        var sb = new StringBuilder();
        foreach (ushort glyph in _usedGlyphs)
        {
            if (glyph != 0)
            {
                sb.Append(glyph).Append(" [").Append(_arabic.WidthPdf(glyph)).Append("] ");
            }
        }
        return sb.ToString().TrimEnd();
    }

    private static TrueTypeFont LoadArabic()
    {
        foreach (string path in FontCandidates())
        {
            try
            {
                if (File.Exists(path))
                {
                    return new TrueTypeFont(File.ReadAllBytes(path));
                }
            }
            catch (Exception)
            {
            }
        }
        return null;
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

    private static string N(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
}
