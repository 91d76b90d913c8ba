namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// Renders a short text to a monochrome bitmap, for labels that can't travel as plain
/// Latin-1/ASCII printer text (Arabic, control characters, characters beyond Latin-1).
/// Arabic runs go through the scan-line TTF rasteriser; other runs use the 5x8 bitmap font.
/// The Arabic face is loaded on first use from <c>Printing/fonts</c> or <c>fonts</c> under the
/// application directory.
/// </summary>
public static class RasterText
{
    private static TtfRasterizer? _arabic;
    private static bool _arabicTried;
    private static readonly object Gate = new();

    public static TtfRasterizer? ArabicFace()
    {
        lock (Gate)
        {
            if (_arabicTried)
                return _arabic;
            // Marked before loading so a missing or unreadable font isn't retried on every call;
            // the result, even null, is cached for the process.
            _arabicTried = true;
            {
                foreach (string path in new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "Printing", "fonts", "NotoSansArabic-Regular.ttf"),
                    Path.Combine(AppContext.BaseDirectory, "fonts", "NotoSansArabic-Regular.ttf"),
                })
                    try
                    {
                        if (File.Exists(path))
                        {
                            _arabic = new TtfRasterizer(new TrueTypeFont(File.ReadAllBytes(path)));
                            break;
                        }
                    }
                    catch { }
            }
            return _arabic;
        }
    }

    /// <summary>Whether <paramref name="text"/> can't be a plain Latin-1/ASCII label and therefore
    /// has to travel as raster.</summary>
    public static bool NeedsGraphic(string text, bool latin1Ok)
    {
        foreach (char c in text)
        {
            if (ArabicShaper.IsArabicChar(c)) return true;
            // Control characters other than tab force raster output.
            if (c < ' ' && c != '\t') return true;
            // Characters past '~' are fine only when the printer accepts Latin-1 and the code is
            // at most 0xFF.
            if (c > '~' && (!latin1Ok || c > 0xFF)) return true;
        }
        return false;
    }

    /// <summary>
    /// Render <paramref name="text"/> to a bitmap, cropped to <paramref name="maxWidthPx"/> when
    /// it is wider. Arabic runs go through the scan-line face; everything else falls back to the
    /// 5x8 bitmap font scaled to the height. Runs are placed left to right in the order the
    /// shaper returns them.
    /// </summary>
    public static MonoBitmap Render(string text, int heightPx, bool bold, bool rtl, int? maxWidthPx = null)
    {
        heightPx = Math.Max(8, heightPx);
        var face = ArabicFace();
        var runs = ArabicShaper.VisualRuns(text, rtl, true)
            .Select(r => new Run(r.Text, r.Arabic))
            .ToList();
        // Bitmap-font scale tracks height in 12-pixel steps, e.g. 24 px gives scale 2 and 12-pixel
        // cells.
        int scale = Math.Max(1, (int)Math.Round(heightPx / 12.0));
        double px = heightPx * 0.80;
        double baseline = heightPx * 0.70;
        double width = 0;
        var placed = new List<(Run Run, string Shaped, double X)>();
        foreach (var r in runs)
        {
            string shaped = r.Text;
            placed.Add((r, shaped, width));
            // Arabic runs fall back to the bitmap font when the face couldn't be loaded.
            if (r.Arabic && face != null)
                foreach (char c in shaped)
                    width += face.Advance(face.Font.GlyphId(c), px);
            else
                width += shaped.Length * 6 * scale;
        }
        // Two extra columns leave room for the bold offset and glyph overhang.
        var bmp = new MonoBitmap((int)Math.Ceiling(width) + 2, heightPx);
        foreach (var (run, shaped, start) in placed)
        {
            double x = start;
            if (run.Arabic && face != null)
                foreach (char c in shaped)
                {
                    ushort gid = face.Font.GlyphId(c);
                    face.DrawGlyph(bmp, gid, x, baseline, px, bold);
                    x += face.Advance(gid, px);
                }
            else
                foreach (char c in shaped)
                {
                    int top = (int)Math.Round(baseline - 7 * scale);
                    Font5x8.Draw(bmp, c, (int)Math.Round(x), Math.Max(0, top), scale, scale);
                    // Bold in the bitmap font is the glyph drawn again one pixel to the right.
                    if (bold) Font5x8.Draw(bmp, c, (int)Math.Round(x) + 1, Math.Max(0, top), scale, scale);
                    x += 6 * scale;
                }
        }
        if (maxWidthPx is int w && bmp.Width > w)
            return Crop(bmp, w);
        return bmp;
    }

    /// <summary>The leftmost <paramref name="width"/> pixel columns of a bitmap.</summary>
    public static MonoBitmap Crop(MonoBitmap b, int width)
    {
        var cropped = new MonoBitmap(width, b.Height);
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < Math.Min(width, b.Width); x++)
                if (b[x, y]) cropped[x, y] = true;
        return cropped;
    }

    private readonly record struct Run(string Text, bool Arabic);
}
