/*
 * Accumulates PDF content operators for one or more equally sized pages and serializes them into a
 * complete PDF file. Drawing calls append to the current page's buffer. A cache of fill colour,
 * stroke colour and line width skips repeated state operators, and it is cleared wherever q/Q or
 * text could leave it stale. Text is split into bidi pieces, measured, then drawn either in a
 * standard-14 font or as glyph ids of the embedded Arabic font. Build numbers and writes the
 * fonts, images, forms and alpha levels registered while drawing, and all pages share one resource
 * dictionary.
 */
using System.Globalization;
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// Mutable drawing surface that emits PDF content operators, in points.
///
/// Text pieces whose glyphs the embedded Noto Sans Arabic font provides are
/// drawn through an Identity-H CID-keyed TrueType font; everything else uses
/// the standard-14 WinAnsi fonts.
/// </summary>
public sealed class PdfCanvas
{
    /// <summary>
    /// One content buffer per page, in page order; Build turns index p into the p-th page, and the
    /// last entry is the one FitLastPage trims.
    /// </summary>
    private readonly List<StringBuilder> _pages = new();
    /// <summary>
    /// Always the last element of _pages; every drawing call appends here, so NewPage only has to
    /// swap this reference.
    /// </summary>
    private StringBuilder _content;
    private readonly double _widthPt;
    private readonly double _heightPt;
    /// <summary>
    /// Null when no bundled Arabic font could be loaded; every Arabic branch then falls back to the
    /// WinAnsi fonts and Build embeds no Type0 font.
    /// </summary>
    private readonly TrueTypeFont? _arabic;
    /// <summary>
    /// Glyph ids written through /F2 on any page; sorted so the /W array comes out in ascending
    /// order, and an empty set keeps the font out of the file.
    /// </summary>
    private readonly SortedSet<ushort> _usedGlyphs = new();
    /// <summary>
    /// Last fill and stroke colours emitted; null means unknown, which forces the next SetFill or
    /// SetStroke to write its operator.
    /// </summary>
    private Rgb? _fill, _stroke;
    /// <summary>
    /// -1 marks the width as unknown so the next SetLineWidth always emits a w operator.
    /// </summary>
    private double _lineWidth = -1;
    /// <summary>
    /// Position k is the /Im{k} name used in content streams and the k-th image object in Build; a
    /// form appears once, a raster image once per draw.
    /// </summary>
    private readonly List<EmbeddableImage> _images = new();
    /// <summary>
    /// Distinct alpha values rounded to three decimals; position k becomes the /GS{k} graphics
    /// state.
    /// </summary>
    private readonly List<double> _alphas = new();
    /// <summary>
    /// Maps a font resource id to the standard-14 base font name for each styled variant FontRes
    /// has used; sorted so Build numbers them in id order.
    /// </summary>
    private readonly SortedDictionary<int, string> _extraFonts = new();

    /// <summary>
    /// When set, Text and DrawImage append a record with the page index and the box drawn.
    /// </summary>
    public List<DrawTrace>? Trace { get; set; }
    public List<DrawTrace>? Extra { get; set; }

    /// <summary>0-based index of the page currently being drawn on.</summary>
    internal int PageIndex => _pages.Count - 1;

    /// <summary>
    /// Creates the first page at once, so _content is never null and PageIndex starts at 0; the
    /// Arabic font is looked up on disk for every canvas.
    /// </summary>
    public PdfCanvas(double widthPt, double heightPt)
    {
        _widthPt = widthPt;
        _heightPt = heightPt;
        _arabic = LoadArabic();
        _content = new StringBuilder();
        _pages.Add(_content);
    }

    /// <summary>The height the last page is fitted to, or 0 when it is not fitted.</summary>
    public double FittedHeightPt => _fitLastPagePt ?? 0;

    /// <summary>Start a new page of the same dimensions: everything drawn
    /// afterwards lands on it, and <see cref="Build"/> writes it out as a
    /// sibling <c>/Page</c> with its own content stream.</summary>
    public void NewPage()
    {
        // The old buffer stays in _pages; only the target of later appends changes.
        _content = new StringBuilder();
        _pages.Add(_content);
        // A new page implies a fresh graphics-state zone.
        _fill = _stroke = null;
        _lineWidth = -1;
    }

    /// <summary>
    /// Fit the <b>last page</b> to <paramref name="heightPt"/> (clamped between
    /// 20 points and the label height); its width stays the label width.
    /// </summary>
    public void FitLastPage(double heightPt) => _fitLastPagePt =
        Math.Clamp(heightPt, 20, _heightPt);
    /// <summary>
    /// Null until FitLastPage is called; Build then raises the last page's MediaBox bottom by the
    /// label height minus this value.
    /// </summary>
    private double? _fitLastPagePt;

    public double HeightPt => _heightPt;
    public double WidthPt => _widthPt;

    /// <summary>
    /// re takes a corner and signed extents in PDF user space, which grows upward; only the fill
    /// colour needs setting for the re f path.
    /// </summary>
    public void FillRect(double x, double y, double w, double h, Rgb color)
    {
        SetFill(color);
        _content.Append(N(x)).Append(' ').Append(N(y)).Append(' ')
            .Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n");
    }

    public void RoundRect(double x, double y, double w, double h, double r,
                          Rgb? fill, Rgb? stroke, double lineWidth)
    {
        // With nothing to paint, no operators are emitted, not even colour changes.
        if (fill is null && stroke is null) return;
        // The radius is clamped to half the shorter side and to zero: a 40 × 20 box with r = 15
        // uses r = 10, and a negative r gives square corners.
        r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2));
        const double k = 0.5522847498; // cubic-bezier circle approximation
        if (fill is Rgb fc) SetFill(fc);
        if (stroke is Rgb sc) { SetStroke(sc); SetLineWidth(lineWidth); }
        // Traces the outline counter-clockwise from the bottom edge as four straight sides, each
        // followed by a cubic quarter-circle whose control points sit r·k along the edges from the
        // curve ends, 5.52 pt when r = 10; h closes it, then B fills and strokes, f only fills, S
        // only strokes.
        _content.Append(N(x + r)).Append(' ').Append(N(y)).Append(" m ")
            .Append(N(x + w - r)).Append(' ').Append(N(y)).Append(" l ")
            .Append(N(x + w - r + r * k)).Append(' ').Append(N(y)).Append(' ')
            .Append(N(x + w)).Append(' ').Append(N(y + r - r * k)).Append(' ')
            .Append(N(x + w)).Append(' ').Append(N(y + r)).Append(" c ")
            .Append(N(x + w)).Append(' ').Append(N(y + h - r)).Append(" l ")
            .Append(N(x + w)).Append(' ').Append(N(y + h - r + r * k)).Append(' ')
            .Append(N(x + w - r + r * k)).Append(' ').Append(N(y + h)).Append(' ')
            .Append(N(x + w - r)).Append(' ').Append(N(y + h)).Append(" c ")
            .Append(N(x + r)).Append(' ').Append(N(y + h)).Append(" l ")
            .Append(N(x + r - r * k)).Append(' ').Append(N(y + h)).Append(' ')
            .Append(N(x)).Append(' ').Append(N(y + h - r + r * k)).Append(' ')
            .Append(N(x)).Append(' ').Append(N(y + h - r)).Append(" c ")
            .Append(N(x)).Append(' ').Append(N(y + r)).Append(" l ")
            .Append(N(x)).Append(' ').Append(N(y + r - r * k)).Append(' ')
            .Append(N(x + r - r * k)).Append(' ').Append(N(y)).Append(' ')
            .Append(N(x + r)).Append(' ').Append(N(y)).Append(" c h ")
            .Append(fill is not null && stroke is not null ? "B" : fill is not null ? "f" : "S")
            .Append('\n');
    }

    public void StrokeLine(double x1, double y1, double x2, double y2, Rgb color,
                           double width, double[]? dash = null)
    {
        SetStroke(color);
        SetLineWidth(width);
        // A dash array such as [3, 2] becomes [3 2] 0 d; the dash pattern is not cached, so it is
        // set just for this line.
        if (dash is { Length: > 0 })
            _content.Append('[').Append(string.Join(" ", dash.Select(N))).Append("] 0 d ");
        _content.Append(N(x1)).Append(' ').Append(N(y1)).Append(" m ")
            .Append(N(x2)).Append(' ').Append(N(y2)).Append(" l S\n");
        // Restores a solid line; without it the dash would carry over to every later stroke on
        // this page until a Q.
        if (dash is { Length: > 0 }) _content.Append("[] 0 d\n");
    }

    /// <summary>Stroked rectangle outline (for debug overlays).</summary>
    public void StrokeRect(double x, double y, double w, double h, Rgb color, double width)
    {
        SetStroke(color);
        SetLineWidth(width);
        _content.Append(N(x)).Append(' ').Append(N(y)).Append(' ')
            .Append(N(w)).Append(' ').Append(N(h)).Append(" re S\n");
    }

    /// <summary>Bold-only convenience for older call sites.</summary>
    public void Text(double x, double y, double width, string text, double size,
                     Rgb color, bool bold, string align, bool rtl,
                     bool autoDirection = true)
        => Text(x, y, width, text, size, color, new TextStyle(bold, false, false, false, null), align, rtl, autoDirection);

    /// <summary>
    /// Draws styled text with the chosen direction and alignment.
    ///
    /// <c>align</c> is one of <c>left</c>, <c>center</c>, <c>right</c>;
    /// <c>rtl</c> switches the paragraph direction. <paramref name="x"/> is
    /// the left edge of the <paramref name="width"/> zone and
    /// <paramref name="y"/> is the canvas-space baseline.
    /// </summary>
    /// <param name="width">Zone width in points; ignored unless aligning.</param>
    public void Text(double x, double y, double width, string text, double size,
                     Rgb color, TextStyle st, string align, bool rtl,
                     bool autoDirection = true)
    {
        // Null or empty text draws nothing and records no trace.
        if (string.IsNullOrEmpty(text)) return;
        // Pieces come back in visual, left-to-right order; TextWidthPt uses the same split, so
        // measuring and drawing agree.
        var pieces = Pieces(text, rtl, autoDirection);
        // The whole line's advance, needed before drawing to place right- and centre-aligned text.
        double total = pieces.Sum(p => PieceWidth(p, size, st));

        // The slack is floored at zero, so overflowing text starts at x: with width 100 and total
        // 40, right gives x + 60 and center x + 30, while a total of 120 gives x for both; any
        // other align value counts as left.
        double startX = align switch
        {
            "right" => x + Math.Max(0, width - total),
            "center" => x + Math.Max(0, (width - total) / 2),
            _ => x,
        };
        // The traced box spans from 0.24·size below the baseline to 0.74·size above it; at size 10
        // that is a bottom of y − 2.4 and a height of 9.8.
        Trace?.Add(new DrawTrace(PageIndex, "text", startX, y - size * 0.24, total, size * 0.98, text, size, st.Bold, rtl ? "rtl" : ""));

        // Written unconditionally, and it leaves the cache cleared; every piece below, in either
        // font, paints with this colour.
        SetFillText(color);
        // `startX` already encodes the alignment; pieces are laid out left to
        // right from it in visual order.
        double cur = startX;
        foreach (var piece in pieces)
        {
            // Must mirror PieceWidth's test, or a piece would be measured with one font and drawn
            // with another and the pen position would drift.
            if (piece.ArabicFont && _arabic != null)
            {
                // Two-byte GIDs hex string, glyphs in visual order.
                var hex = new StringBuilder(piece.Text.Length * 4);
                // Each character becomes one two-byte code, four hex digits; under Identity-H with
                // an identity CIDToGIDMap, that code is used directly as the glyph id.
                foreach (char c in piece.Text)
                {
                    ushort gid = _arabic.GlyphId(c);
                    // Recording the glyph lets Build emit its width in /W, and it decides whether
                    // the font is embedded at all.
                    _usedGlyphs.Add(gid);
                    hex.Append(gid.ToString("X4", CultureInfo.InvariantCulture));
                }
                // Each piece opens a fresh text object, so Td from the identity text matrix places
                // the piece at the absolute point (cur, y).
                _content.Append("BT /F2 ").Append(N(size)).Append(" Tf ")
                    .Append(N(cur)).Append(' ').Append(N(y))
                    .Append(" Td <").Append(hex).Append("> Tj ET\n");
            }
            else
            {
                // WinAnsi path. Styled runs use the matching standard-14 font
                // and underline/strike are drawn as offset lines.
                string font = FontRes(st);
                // FontRes may register a new font variant here, which Build then declares as a
                // resource for every page.
                _content.Append("BT /").Append(font).Append(' ').Append(N(size))
                    .Append(" Tf ").Append(N(cur)).Append(' ').Append(N(y))
                    .Append(" Td (").Append(WinAnsi.Escape(piece.Text))
                    .Append(") Tj ET\n");
            }
            // Advances by the measured width, so the next piece starts exactly where this one was
            // measured to end.
            cur += PieceWidth(piece, size, st);
        }

        // Decorations span from startX to the pen's final position; the cur > startX test skips
        // them when all pieces measured zero width.
        if ((st.Underline || st.Strike) && cur > startX)
        {
            // Thickness is 5.5% of the size with a 0.4 pt floor: size 10 gives 0.55 pt and size 5
            // gives 0.4 pt; the underline sits 0.14·size below the baseline and the strike
            // 0.27·size above it.
            double t = Math.Max(0.4, size * 0.055);
            if (st.Underline) FillRect(startX, y - size * 0.14, cur - startX, t, color);
            if (st.Strike) FillRect(startX, y + size * 0.27, cur - startX, t, color);
        }

        _fill = null; // last color was emitted as a text op
    }

    /// <summary>Images drawn so far, keyed by their XObject indices in <see cref="DrawImage"/>.</summary>
    public IReadOnlyList<EmbeddableImage> Images => _images;

    /// <summary>
    /// Places a raster <paramref name="img"/> into the <paramref name="w"/> ×
    /// <paramref name="h"/> point box, scaled with a <c>cm</c> matrix (width and
    /// height independently). A PDF form is scaled by its own point size and
    /// reused as one XObject wherever it is drawn again.
    /// </summary>
    public void DrawImage(double x, double y, double w, double h, EmbeddableImage img)
    {
        // A null image is ignored without a trace entry.
        if (img == null) return;
        var form = img.Form;
        if (form != null)
        {
            // Forms are matched by reference, so drawing the same PdfForm again reuses its XObject
            // index and its objects are written only once.
            int xid = _images.FindIndex(i => i.Form == form);
            if (xid < 0) { xid = _images.Count; _images.Add(img); }
            Trace?.Add(new DrawTrace(PageIndex, "image", x, y, w, h, "", 0, false, xid.ToString()));
            // The form draws in its own point space, so each scale is target size over form size:
            // a 595.28 pt wide form drawn 297.64 pt wide scales by 0.5. N2 keeps six decimals,
            // since two would distort small factors.
            _content.Append("q ").Append(N2(w / form.WidthPt)).Append(" 0 0 ")
                .Append(N2(h / form.HeightPt)).Append(' ').Append(N(x)).Append(' ')
                .Append(N(y)).Append(" cm /Im").Append(xid).Append(" Do Q\n");
            // Q restores the graphics state from before q, so the cached colours and width may no
            // longer match and are cleared.
            _fill = null; _stroke = null; _lineWidth = -1;
            return;
        }
        // A raster image always gets a new index equal to its position in _images, even when the
        // same image was drawn before.
        int i = _images.Count;
        Trace?.Add(new DrawTrace(PageIndex, "image", x, y, w, h, "", 0, false, i.ToString()));
        _images.Add(img);
        // An image XObject fills the unit square, so the matrix w 0 0 h x y stretches it to the w
        // × h box at (x, y) with no aspect correction.
        _content.Append("q ").Append(N(w)).Append(" 0 0 ").Append(N(h))
            .Append(' ').Append(N(x)).Append(' ').Append(N(y)).Append(" cm /Im").Append(i).Append(" Do Q\n");
        _fill = null; _stroke = null; _lineWidth = -1;
    }

    /// <summary>
    /// Opens a clip scope to the rounded rectangle. Pair with <see cref="EndScope"/>.
    /// </summary>
    public void BeginRoundClip(double x, double y, double w, double h, double r)
    {
        // Same radius clamp as RoundRect.
        r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2));
        // 0.4477 is 1 − 0.5523, so r·k measured from the outer corner lands on the same control
        // points that RoundRect places r·0.5523 from the tangent points.
        const double k = 0.4477;
        // The q is left open for EndScope's Q; W n makes the path the clip without painting it.
        _content.Append("q ")
            .Append(N(x + r)).Append(' ').Append(N(y)).Append(" m ")
            .Append(N(x + w - r)).Append(' ').Append(N(y)).Append(" l ")
            .Append(N(x + w - r * k)).Append(' ').Append(N(y)).Append(' ')
            .Append(N(x + w)).Append(' ').Append(N(y + r * k)).Append(' ')
            .Append(N(x + w)).Append(' ').Append(N(y + r)).Append(" c ")
            .Append(N(x + w)).Append(' ').Append(N(y + h - r)).Append(" l ")
            .Append(N(x + w)).Append(' ').Append(N(y + h - r * k)).Append(' ')
            .Append(N(x + w - r * k)).Append(' ').Append(N(y + h)).Append(' ')
            .Append(N(x + w - r)).Append(' ').Append(N(y + h)).Append(" c ")
            .Append(N(x + r)).Append(' ').Append(N(y + h)).Append(" l ")
            .Append(N(x + r * k)).Append(' ').Append(N(y + h)).Append(' ')
            .Append(N(x)).Append(' ').Append(N(y + h - r * k)).Append(' ')
            .Append(N(x)).Append(' ').Append(N(y + h - r)).Append(" c ")
            .Append(N(x)).Append(' ').Append(N(y + r)).Append(" l ")
            .Append(N(x)).Append(' ').Append(N(y + r * k)).Append(' ')
            .Append(N(x + r * k)).Append(' ').Append(N(y)).Append(' ')
            .Append(N(x + r)).Append(' ').Append(N(y)).Append(" c h W n\n");
        _fill = null; _stroke = null; _lineWidth = -1;
    }

    private int AlphaIndex(double alpha)
    {
        // Clamps to 0..1 and rounds to three decimals before lookup, so 0.5 and 0.5004 share one
        // /GS entry while 0.501 gets its own; the returned index is the position in _alphas.
        double key = Math.Round(Math.Clamp(alpha, 0, 1), 3);
        int existing = _alphas.IndexOf(key);
        if (existing >= 0) return existing;
        _alphas.Add(key);
        return _alphas.Count - 1;
    }

    /// <summary>Starts a graphics-state scope. Pair with <see cref="EndScope"/>.</summary>
    public void BeginScope(double alpha = 1, (double x, double y, double w, double h)? clip = default)
    {
        // The matching EndScope's Q undoes everything until then, including the clip and the
        // alpha.
        _content.Append("q ");
        if (clip is { } c)
            _content.Append(N(c.x)).Append(' ').Append(N(c.y)).Append(' ')
                .Append(N(c.w)).Append(' ').Append(N(c.h)).Append(" re W n ");
        // Values of 0.999 and above count as opaque and register no graphics state.
        if (alpha < 0.999)
            _content.Append("/GS").Append(AlphaIndex(alpha)).Append(" gs ");
        _content.Append('\n');
        _fill = null; _stroke = null; _lineWidth = -1;
    }
    /// <summary>
    /// Concatenates [cos sin −sin cos cx cy] without translating back, so later coordinates are
    /// measured from (cx, cy) in the rotated frame; positive degrees turn counter-clockwise in
    /// PDF's y-up space, and the matrix lasts until the enclosing Q.
    /// </summary>
    public void RotateAbout(double cx, double cy, double degrees)
    {
        // Moves the origin to (cx,cy) and rotates there.
        double r = degrees * Math.PI / 180.0;
        double cos = Math.Cos(r), sin = Math.Sin(r);
        _content.Append(Math.Round(cos, 5).ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ')
            .Append(Math.Round(sin, 5).ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ')
            .Append(Math.Round(-sin, 5).ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ')
            .Append(Math.Round(cos, 5).ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ')
            .Append(N(cx)).Append(' ').Append(N(cy)).Append(" cm\n");
    }

    /// <summary>Rotate by <paramref name="degrees"/> clockwise (as on screen) — (x, y) maps
    /// to (cos·x − sin·y + cx − cos·cx + sin·cy, sin·x + cos·y + cy − sin·cx − cos·cy).</summary>
    public void RotateClockwiseAbout(double cx, double cy, double degrees)
    {
        static string F(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        // A negative angle in PDF's y-up space turns content clockwise on the page.
        double a = -degrees * Math.PI / 180.0;
        // Rounding to five decimals turns cos 90° into exactly 0 rather than a tiny residue.
        double cos = Math.Round(Math.Cos(a), 5), sin = Math.Round(Math.Sin(a), 5);
        // e and f keep (cx, cy) fixed: at 90°, cos = 0 and sin = −1, giving e = cx − cy and f = cy
        // + cx, and the point (cx, cy) maps back onto itself.
        double e = cx - (cos * cx - sin * cy), f = cy - (sin * cx + cos * cy);
        _content.Append(F(cos)).Append(' ').Append(F(sin)).Append(' ')
            .Append(F(-sin)).Append(' ').Append(F(cos)).Append(' ')
            .Append(F(e)).Append(' ').Append(F(f)).Append(" cm\n");
    }

    /// <summary>
    /// Must balance an earlier BeginScope or BeginRoundClip on the same page; the cache cannot know
    /// the restored state, hence the reset.
    /// </summary>
    public void EndScope()
    {
        _content.Append("Q\n");
        _fill = null; _stroke = null; _lineWidth = -1;
    }

    /// <summary>Renders /ExtGState resources for the alpha keys recorded by BeginScope.</summary>
    private string ExtGStateRes()
    {
        // With no transparency used, the page resources carry no /ExtGState entry.
        if (_alphas.Count == 0) return "";
        var b = new StringBuilder(" /ExtGState << ");
        for (int i = 0; i < _alphas.Count; i++)
        {
            // The same value sets /ca and /CA, so fills, text and strokes in the scope share one
            // opacity.
            string a = _alphas[i].ToString("0.###", CultureInfo.InvariantCulture);
            b.Append("/GS").Append(i).Append(" << /Type /ExtGState /ca ").Append(a)
             .Append(" /CA ").Append(a).Append(" >> ");
        }
        b.Append(">>");
        return b.ToString();
    }

    private void SetFill(Rgb c)
    {
        if (_fill == c) return;
        _fill = c;
        _content.Append(RgbOp(c, "rg"));
    }

    /// <summary>
    /// Always emits, ignoring the cache, and leaves the cache cleared so the next SetFill writes
    /// its colour again.
    /// </summary>
    private void SetFillText(Rgb c)
    {
        _content.Append(RgbOp(c, "rg"));
        _fill = null;
    }

    private void SetStroke(Rgb c)
    {
        if (_stroke == c) return;
        _stroke = c;
        _content.Append(RgbOp(c, "RG"));
    }

    private void SetLineWidth(double w)
    {
        // Widths within 0.001 pt of the current one count as equal.
        if (Math.Abs(_lineWidth - w) < 0.001) return;
        _lineWidth = w;
        _content.Append(N(w)).Append(" w\n");
    }

    /// <summary>
    /// rg sets the fill colour and RG the stroke colour; each component is written with up to four
    /// decimals, trailing zeros dropped.
    /// </summary>
    private static string RgbOp(Rgb c, string op)
        => $"{C(c.R)} {C(c.G)} {C(c.B)} {op}\n";

    private static string C(double v)
        => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    private List<BidiText.Piece> Pieces(string text, bool rtl, bool autoDirection = true)
    {
        // With the font loaded, a character counts as covered when the font maps it to a non-zero
        // glyph id; without the font the predicate is null, and each visual run is then split into
        // pieces.
        Func<char, bool>? has = _arabic == null ? null : ch => _arabic.GlyphId(ch) != 0;
        return BidiText.VisualRuns(text, rtl, autoDirection)
            .SelectMany(r => BidiText.Pieces(r, has))
            .ToList();
    }

    /// <summary>Width of the full string at the direction the draw will use.</summary>
    public double TextWidthPt(string text, double size, bool rtl = false, bool bold = false,
                              bool autoDirection = true)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Uses the same default style as the bold-only Text overload, so these widths match what
        // that overload draws.
        return Pieces(text, rtl, autoDirection).Sum(p => PieceWidth(p, size, new TextStyle(bold, false, false, false, null)));
    }

    /// <summary>Width of the string using width-relevant text style.</summary>
    public double TextWidthPt(string text, double size, TextStyle st, bool rtl = false,
                              bool autoDirection = true)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        return Pieces(text, rtl, autoDirection).Sum(p => PieceWidth(p, size, st));
    }

    private double PieceWidth(BidiText.Piece piece, double size, TextStyle st)
    {
        // Arabic pieces sum the font's advance per glyph; WidthPdf is in thousandths of an em, so
        // a 500-unit glyph at size 12 adds 6 pt.
        if (piece.ArabicFont && _arabic != null)
        {
            double w = 0;
            foreach (char c in piece.Text)
                w += _arabic.WidthPdf(_arabic.GlyphId(c)) / 1000.0 * size;
            return w;
        }
        // Everything else, including Arabic text when no font was loaded, is measured with the
        // Latin metrics.
        return LatinWidth(piece.Text, size, st);
    }

    private static double LatinWidth(string s, double size, TextStyle st)
    {
        // A null family, or any value other than mono and serif, is measured as Helvetica; mono
        // counts 0.6 em per character, so abc at size 10 is 18 pt, and serif bold is taken as
        // Times Roman widths plus 6%.
        return st.Family switch
        {
            "mono" => s.Length * 0.6 * size,
            "serif" => TimesWidth(s, size) * (st.Bold ? 1.06 : 1.0),
            _ => HelveticaWidth(s, size, st.Bold),
        };
    }

    /// <summary>Width of ASCII in Times Roman, from the Adobe AFM widths (site serif families).</summary>
    private static readonly short[] TimesAfm =
    {
        250,333,408,500,500,833,778,333,333,333,500,564,250,333,250,278,
        500,500,500,500,500,500,500,500,500,500,278,278,564,564,564,444,
        921,722,667,667,722,611,556,722,722,333,389,722,611,889,722,722,
        556,722,667,556,611,722,722,944,722,722,611,333,278,333,469,500,
        333,444,500,444,500,444,333,500,500,278,278,500,278,778,500,500,
        500,500,333,389,278,500,500,722,500,500,444,480,200,480,541
    };

    private static double TimesWidth(string s, double size)
    {
        double w = 0;
        // The table holds one width per printable ASCII character from space to tilde, indexed by
        // c − ' '; any other character counts as 500 units, half an em, and the sum is scaled by
        // size / 1000.
        foreach (char c in s) w += c is >= ' ' and <= '~' ? TimesAfm[c - ' '] : 500;
        return w / 1000.0 * size;
    }

    /// <summary>Standard-14 resource name for this style (F1, F3, F4–F13). Lazily declares the
    /// oblique Helvetica, Courier and Times variants; plain Helvetica stays F1/F3.</summary>
    private string FontRes(TextStyle st)
    {
        // Id layout: F1 and F3 are plain and bold Helvetica, F2 belongs to the Arabic font, 4–5
        // are oblique Helvetica, 6–9 Times and 10–13 Courier, with +1 for bold and +2 for italic;
        // serif bold italic gives 6 + 1 + 2 = F9, Times-BoldItalic.
        byte id;
        bool serifOrMono = st.Family == "serif" || st.Family == "mono";
        // Any family other than serif or mono, null included, counts as sans.
        if (!serifOrMono && !st.Italic) return st.Bold ? "F3" : "F1"; // sans: pre-embedded
        if (st.Family == "serif")
            id = (byte)(6 + (st.Bold ? 1 : 0) + (st.Italic ? 2 : 0));
        else if (st.Family == "mono")
            id = (byte)(10 + (st.Bold ? 1 : 0) + (st.Italic ? 2 : 0));
        else
            id = (byte)(st.Bold ? 5 : 4); // sans oblique
        // Re-registering an id writes the same name again; only ids 4–13 reach here, and 13 takes
        // the default arm.
        _extraFonts[id] = id switch
        {
            4 => "Helvetica-Oblique", 5 => "Helvetica-BoldOblique",
            6 => "Times-Roman", 7 => "Times-Bold", 8 => "Times-Italic", 9 => "Times-BoldItalic",
            10 => "Courier", 11 => "Courier-Bold", 12 => "Courier-Oblique", _ => "Courier-BoldOblique",
        };
        return "F" + id;
    }

    private static double HelveticaWidth(string s, double size, bool bold)
        => WinAnsi.TextWidth(s, size, bold);

    /// <summary>Serializes the document to a PDF byte buffer, one page per drawn page.</summary>
    public byte[] Build()
    {
        // When no Arabic glyph was drawn, the four Type0 font objects, including the font file,
        // are left out and F2 is not declared.
        bool useArabic = _arabic != null && _usedGlyphs.Count > 0;

        // ---- objects: 1 Catalog, 2 Pages, 3 F1 Helvetica, 4 F3 Helvetica-Bold ----
        int next = 1;
        // Object numbers follow write order: catalog 1, pages 2, Helvetica 3, Helvetica-Bold 4,
        // then extra fonts, Arabic font objects, images and pages; with no extras, no Arabic, one
        // raster image and one page, the image is 5, the content stream 6, the page 7, and count
        // is 8.
        int oCatalog = next++, oPages = next++, oF1 = next++, oF3 = next++;
        // Styled variants chosen in FontRes, declared on demand.
        var extraFonts = new Dictionary<int, int>(); // F-id → object number
        foreach (int id in _extraFonts.Keys) extraFonts[id] = next++;
        int oF2 = 0, oCid = 0, oFd = 0, oFile = 0;
        if (useArabic) { oF2 = next++; oCid = next++; oFd = next++; oFile = next++; }

        // Image XObjects, plus any indirect objects forms reference. A standard
        // image is one object; a <b>form</b> occupies several consecutively (its
        // dictionary and referenced objects are renumbered by PdfLetterhead).
        var imageObjs = new int[_images.Count];
        var imageRangeStart = new int[_images.Count];
        for (int i = 0; i < _images.Count; i++)
        {
            imageObjs[i] = next++;
            // A form's dictionary takes imageObjs[i], and its referenced objects take the next
            // Objects.Count numbers from imageRangeStart[i], which Renumber receives as the base.
            if (_images[i].Form is { } f) { imageRangeStart[i] = next; next += f.Objects.Count; }
        }

        // Each page gets its own content stream and page object; resources and
        // image objects are shared.
        int[] pageObj = new int[_pages.Count];
        int[] pageNode = new int[_pages.Count];
        // For each page, the content stream gets the first number and the page dictionary the
        // second.
        for (int p = 0; p < _pages.Count; p++) { pageObj[p] = next++; pageNode[p] = next++; }
        // One past the highest object number, which is both the xref entry count and /Size, since
        // entry 0 is the free head.
        int count = next; // total objects

        string fontRes = useArabic
            ? $"/F1 {oF1} 0 R /F2 {oF2} 0 R /F3 {oF3} 0 R"
            : $"/F1 {oF1} 0 R /F3 {oF3} 0 R";
        // Every page shares this one resources dictionary, so fonts, images and alpha states used
        // on any page are declared on all of them.
        foreach (var (id, oid) in extraFonts) fontRes += $" /F{id} {oid} 0 R";
        string xobj = XObjectRes(imageObjs);
        string resources = $"/Resources << /Font << {fontRes} >>{xobj}{ExtGStateRes()} >>";

        var out_ = new MemoryStream();
        var offset = new int[count];
        // Latin-1 writes one byte per character for code points up to 255, so out_.Length stays a
        // true byte offset for the xref table.
        void Raw(string s) { byte[] b = Encoding.Latin1.GetBytes(s); out_.Write(b, 0, b.Length); }
        // Records the object's byte offset before writing it; each number below count must be
        // written once, or its xref entry stays 0.
        void Obj(int num, string body) { offset[num] = (int)out_.Length; Raw($"{num} 0 obj\n{body}\nendobj\n"); }
        void Stream(int num, string dict, byte[] payload)
        {
            offset[num] = (int)out_.Length;
            Raw($"{num} 0 obj\n{dict}\nstream\n");
            out_.Write(payload, 0, payload.Length);
            Raw("\nendstream\nendobj\n");
        }

        Raw("%PDF-1.4\n");
        Obj(oCatalog, $"<< /Type /Catalog /Pages {oPages} 0 R >>");
        // Kids lists the page dictionaries, not the content streams, in drawing order.
        Obj(oPages, $"<< /Type /Pages /Kids [{string.Join(" ", pageNode.Select(p => $"{p} 0 R"))}] " +
            $"/Count {_pages.Count} >>");
        Obj(oF1, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj(oF3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        foreach (var (id, oid) in extraFonts)
            Obj(oid, "<< /Type /Font /Subtype /Type1 /BaseFont /" + _extraFonts[id] +
                " /Encoding /WinAnsiEncoding >>");

        if (useArabic)
        {
            // Identity-H takes two-byte codes, matching the four-hex-digit strings Text writes for
            // /F2.
            Obj(oF2, $"<< /Type /Font /Subtype /Type0 /BaseFont /NotoSansArabic /Encoding /Identity-H " +
                $"/DescendantFonts [{oCid} 0 R] >>");
            Obj(oCid, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /NotoSansArabic " +
                "/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
                $"/FontDescriptor {oFd} 0 R /DW 1000 /W [{Widths()}] /CIDToGIDMap /Identity >>");
            Obj(oFd, "<< /Type /FontDescriptor /FontName /NotoSansArabic /Flags 4 " +
                "/FontBBox [-1000 -500 2000 1200] /ItalicAngle 0 /Ascent 1069 /Descent -293 " +
                $"/CapHeight 700 /StemV 80 /FontFile2 {oFile} 0 R >>");
            // The font program is embedded whole; Length1 equals Length because the stream is
            // written without a filter.
            byte[] fontBytes = _arabic!.Raw.ToArray();
            Stream(oFile, $"<< /Length {fontBytes.Length} /Length1 {fontBytes.Length} >>", fontBytes);
        }

        for (int i = 0; i < _images.Count; i++)
        {
            var img = _images[i];
            if (img.Form is { } form)
            {
                // Form content is compressed through PdfLetterhead.Zlib and declared /FlateDecode;
                // the form's other objects are written as given.
                byte[] fz = PdfLetterhead.Zlib(form.Content);
                Stream(imageObjs[i],
                    $"<< {PdfLetterhead.Renumber(form.DictBody, imageRangeStart[i])}" +
                    $" /Filter /FlateDecode /Length {fz.Length} >>", fz);
                for (int k = 0; k < form.Objects.Count; k++)
                {
                    var (sd, sb) = form.Objects[k];
                    string sdr = PdfLetterhead.Renumber(sd, imageRangeStart[i]);
                    // Entries without data become plain objects; for streams, the dictionary's
                    // last two characters are taken as the closing >> and replaced by a /Length
                    // matching the raw bytes.
                    if (sb == null) Obj(imageRangeStart[i] + k, sdr);
                    else Stream(imageRangeStart[i] + k,
                        sdr[..^2] + $"/Length {sb.Length} >>", sb);
                }
                continue;
            }
            // A null filter means the image bytes are written with no /Filter entry.
            string filter = img.Filter == null ? "" : $"/Filter {img.Filter} ";
            Stream(imageObjs[i],
                $"<< /Type /XObject /Subtype /Image /Width {img.Width} /Height {img.Height} " +
                $"/ColorSpace {img.ColorSpace} /BitsPerComponent {img.BitsPerComponent} {filter}/Length {img.Stream.Length} >>",
                img.Stream);
        }

        for (int p = 0; p < _pages.Count; p++)
        {
            // Page content uses Latin-1 like the rest of the file, so WinAnsi-escaped text keeps
            // one byte per character.
            byte[] content = Encoding.Latin1.GetBytes(_pages[p].ToString());
            Stream(pageObj[p], $"<< /Length {content.Length} >>", content);
            // A fitted last page keeps only its top band: the MediaBox bottom
            // is raised by the unused height.
            double pageBottom = p == _pages.Count - 1 && _fitLastPagePt is double hh
                ? _heightPt - hh : 0;
            // A MediaBox of [0 bottom width height] keeps the top band: a 300 pt label fitted to
            // 120 pt gets bottom 180, and earlier pages always keep bottom 0.
            Obj(pageNode[p], $"<< /Type /Page /Parent {oPages} 0 R " +
                $"/MediaBox [0 {N(pageBottom)} {N(_widthPt)} {N(_heightPt)}] {resources} " +
                $"/Contents {pageObj[p]} 0 R >>");
        }

        // startxref must point at the first byte of the xref keyword.
        int xref = (int)out_.Length;
        Raw($"xref\n0 {count}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a ten-digit offset, generation 00000, the n flag, and a
        // space-newline ending.
        for (int i = 1; i < count; i++) Raw(offset[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        Raw($"trailer\n<< /Size {count} /Root {oCatalog} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return out_.ToArray();
    }

    /// <summary>Resource dictionary entries for the drawn images, referencing them by index <c>/Im{k}</c>.</summary>
    private string XObjectRes(int[] imageObjs)
    {
        // Positions match the /Im{k} names DrawImage writes, so the order of _images must not
        // change after drawing.
        if (imageObjs.Length == 0) return "";
        var b = new StringBuilder(" /XObject << ");
        for (int i = 0; i < imageObjs.Length; i++) b.Append("/Im").Append(i).Append(' ').Append(imageObjs[i]).Append(" 0 R ");
        b.Append(">>");
        return b.ToString();
    }

    /// <summary>Builds the Identity-H <c>/W</c> array from used glyphs.</summary>
    private string Widths()
    {
        var sb = new StringBuilder();
        foreach (ushort gid in _usedGlyphs)
        {
            // Glyph 0 is skipped; it and any unlisted glyph fall back to the /DW 1000 default.
            if (gid == 0) continue;
            // Each entry has the form gid [width], a one-element run per glyph, in ascending gid
            // order from the sorted set.
            sb.Append(gid).Append(" [").Append(_arabic!.WidthPdf(gid)).Append("] ");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Loads the first readable bundled Arabic font, or null when none is found.</summary>
    private static TrueTypeFont? LoadArabic()
    {
        // Candidates are tried in order and produced lazily, so probing stops at the first font
        // that loads.
        foreach (string path in FontCandidates())
        {
            try
            {
                // A missing file or a constructor exception moves on to the next candidate; when
                // all fail, the canvas works without Arabic glyph support.
                if (File.Exists(path))
                    return new TrueTypeFont(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                // Malformed bundled font — fall through to the next candidate.
            }
        }
        return null;
    }

    private static IEnumerable<string> FontCandidates()
    {
        string dir = AppContext.BaseDirectory;
        // Production layout: Talroria.Edge/Printing/fonts/ next to the binary.
        yield return Path.Combine(dir, "Printing", "fonts", "NotoSansArabic-Regular.ttf");
        // Tests / alternate layouts.
        yield return Path.Combine(dir, "fonts", "NotoSansArabic-Regular.ttf");
        var probe = new DirectoryInfo(dir);
        // Probes the base directory and up to seven ancestors, stopping early at the file-system
        // root, where Parent is null.
        for (int up = 0; up < 8 && probe != null; up++)
        {
            yield return Path.Combine(probe.FullName, "src", "Talroria.Web", "src", "assets", "fonts",
                "NotoSansArabic-Regular.ttf");
            probe = probe.Parent;
        }
    }

    /// <summary>
    /// Six decimals for scale factors; InvariantCulture keeps the '.' decimal separator PDF syntax
    /// needs, whatever the server's culture.
    /// </summary>
    private static string N2(double v) => Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Coordinates round to two decimals with trailing zeros dropped: 3.14159 gives 3.14 and 10.0
    /// gives 10.
    /// </summary>
    private static string N(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>A letterhead PDF as an embeddable XObject: its own object graph
/// (content stream + every object it references, verbatim). The graph is what
/// rules out a blank page — vector logos commonly draw through resources the
/// content stream names. <see cref="WidthPt"/> × <see cref="HeightPt"/> lets the
/// caller keep the design's aspect instead of stretching it.</summary>
public sealed class PdfForm
{
    /// <summary>
    /// DrawImage divides the target box by these, so both must be non-zero.
    /// </summary>
    public double WidthPt { get; init; }
    public double HeightPt { get; init; }
    /// <summary>Pages in the source PDF.</summary>
    public int PageCount { get; init; }
    /// <summary>
    /// Body of the form XObject dictionary; Build renumbers its references into the form's object
    /// range and adds /Filter and /Length.
    /// </summary>
    internal string DictBody { get; init; } = "";
    /// <summary>
    /// Content stream bytes, compressed in Build; they are written once however often the form is
    /// drawn.
    /// </summary>
    internal byte[] Content { get; init; } = Array.Empty<byte>();
    /// <summary>One object body per referenced object. An entry with raw bytes
    /// is a stream, which the canvas re-emits with its real length.</summary>
    internal List<(string dict, byte[]? data)> Objects { get; init; } = new();
}
