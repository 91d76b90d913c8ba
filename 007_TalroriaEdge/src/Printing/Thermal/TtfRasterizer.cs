/*
 * Turns TrueType glyph outlines into ink in a 1-bit MonoBitmap. The constructor copies the font
 * bytes and indexes the table directory once, caching glyf and loca positions, the loca format,
 * the glyph count, vertical metrics and a per-glyph advance array. DrawGlyph asks Contours for a
 * glyph's points, following composite references, and Flatten turns each contour into a closed
 * polyline. A scan-line pass then accumulates coverage per pixel row before thresholding. Advance
 * reads only the cached array, so callers can measure text without drawing it.
 */
using System.Buffers.Binary;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// Scan-line TrueType rasteriser for the Arabic label face. Walks simple and composite glyf
/// outlines (flattening quadratics with a small segment count) and fills each pixel row with
/// non-zero winding over four sub-scans. A pixel becomes ink in the label's 1-bit bitmap once
/// its coverage reaches the threshold. Horizontal advances only (Arabic is horizontal; RTL
/// stepping is applied by the caller placing successive runs). Kerning and GPOS marks aren't
/// modelled. Small, allocation-light and pure managed.
/// </summary>
public sealed class TtfRasterizer
{
    /// <summary>
    /// Private copy of the font bytes; every table read goes through U16 and U32 against this
    /// array.
    /// </summary>
    private readonly byte[] _d;
    private readonly int _glyf;
    private readonly int _loca;
    private readonly bool _longLoca;
    private readonly int _numGlyphs;
    /// <summary>
    /// Advance widths in font units, indexed by glyph id; empty when the font has no hhea table, so
    /// Advance then falls back to half the pixel size.
    /// </summary>
    private readonly ushort[] _adv;

    public TrueTypeFont Font { get; }
    public double Ascent { get; }
    public double Descent { get; }

    public TtfRasterizer(TrueTypeFont font)
    {
        Font = font;
        _d = font.Raw.ToArray();
        // numTables sits at offset 4; each 16-byte directory record starts at 12, with a
        // four-character tag and the table offset at +8. A duplicate tag keeps the last record's
        // offset.
        ushort n = U16(4);
        var dir = new Dictionary<string, int>();
        for (int i = 0; i < n; i++)
        {
            int o = 12 + i * 16;
            dir[System.Text.Encoding.ASCII.GetString(_d, o, 4)] = (int)U32(o + 8);
        }
        // -1 marks a missing table; GlyphRange then returns an empty range, so every glyph draws
        // nothing.
        _glyf = dir.GetValueOrDefault("glyf", -1);
        _loca = dir.GetValueOrDefault("loca", -1);
        // indexToLocFormat at head+50: non-zero means 32-bit loca offsets, zero means 16-bit
        // offsets stored halved.
        _longLoca = dir.TryGetValue("head", out int head) && U16(head + 50) != 0;
        _numGlyphs = dir.TryGetValue("maxp", out int maxp) ? U16(maxp + 4) : 0;
        double upm = font.UnitsPerEm;
        if (dir.TryGetValue("hhea", out int hhea))
        {
            Ascent = (short)U16(hhea + 4) / upm;
            Descent = -(short)U16(hhea + 6) / upm;
            // Glyphs past numberOfHMetrics reuse the last listed advance, which the loop carries
            // forward in last: numH 3 and 5 glyphs give advances a0, a1, a2, a2, a2.
            ushort numH = U16(hhea + 34);
            _adv = new ushort[Math.Max(_numGlyphs, numH)];
            // Without hmtx the array stays zero-filled, so every glyph in range advances by 0.
            if (dir.TryGetValue("hmtx", out int hmtx))
            {
                ushort last = 0;
                for (int i = 0; i < _adv.Length; i++)
                {
                    if (i < numH)
                        last = U16(hmtx + i * 4);
                    _adv[i] = last;
                }
            }
        }
        else
        {
            Ascent = 0.95;
            Descent = 0.30;
            _adv = Array.Empty<ushort>();
        }
        if (Ascent <= 0) Ascent = 0.95;
        if (Descent <= 0) Descent = 0.30;
    }

    /// <summary>
    /// Scales font units to pixels: advance 1024 in a 2048-unit em at px 16 gives 8. Ids outside
    /// the table advance by half the pixel size.
    /// </summary>
    public double Advance(ushort gid, double px) =>
        gid < _adv.Length ? _adv[gid] * px / Font.UnitsPerEm : px * 0.5;

    /// <summary>
    /// Negative or out-of-range offsets read as 0 instead of throwing.
    /// </summary>
    private ushort U16(int at) => at < 0 || at > _d.Length - 2 ? (ushort)0 : BinaryPrimitives.ReadUInt16BigEndian(_d.AsSpan(at, 2));
    private uint U32(int at) => at < 0 || at > _d.Length - 4 ? 0 : BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(at, 4));

    private (int Start, int End) GlyphRange(int gid)
    {
        // Glyphs with an empty range, such as a blank, and unknown ids both come back as (0,0).
        if (_glyf < 0 || _loca < 0 || gid < 0 || gid >= _numGlyphs)
            return (0, 0);
        int start, end;
        if (_longLoca)
        {
            start = (int)U32(_loca + gid * 4);
            end = (int)U32(_loca + gid * 4 + 4);
        }
        else
        {
            // Short loca entries hold the offset divided by two, so they are doubled back.
            start = U16(_loca + gid * 2) * 2;
            end = U16(_loca + gid * 2 + 2) * 2;
        }
        return (_glyf + start, _glyf + end);
    }

    /// <summary>Glyph contours as on/off-curve outline points (font units, y-up).</summary>
    private List<List<Pt>> Contours(int gid, int depth = 0)
    {
        var out_ = new List<List<Pt>>();
        var (s, e) = GlyphRange(gid);
        // depth caps composite nesting at six levels, so a glyph that references itself ends
        // instead of recursing forever.
        if (e <= s || depth > 6) return out_;
        short nc = (short)U16(s);
        // Skips numberOfContours and the four 16-bit bounding-box values.
        int p = s + 10;
        if (nc >= 0)
        {
            var ends = new int[nc];
            for (int i = 0; i < nc; i++) { ends[i] = U16(p); p += 2; }
            // The last contour's end index plus one is the point count.
            int total = nc == 0 ? 0 : ends[^1] + 1;
            ushort insLen = U16(p); p += 2 + insLen;
            var flags = new byte[total];
            for (int i = 0; i < total;)
            {
                byte f = _d[p++];
                flags[i++] = f;
                // Flag bit 3 means the next byte counts extra copies of this flag.
                if ((f & 8) != 0)
                {
                    byte rep = _d[p++];
                    while (rep-- > 0 && i < total) flags[i++] = f;
                }
            }
            var xs = new int[total];
            var ysArr = new int[total];
            int x = 0;
            for (int i = 0; i < total; i++)
            {
                byte f = flags[i];
                // Bit 1 marks a one-byte delta whose sign comes from bit 4; otherwise bit 4 set
                // repeats the previous coordinate and clear means a signed 16-bit delta follows.
                // Coordinates are running sums.
                if ((f & 2) != 0) { byte b = _d[p++]; x += (f & 16) != 0 ? b : -b; }
                else if ((f & 16) == 0) { x += (short)U16(p); p += 2; }
                xs[i] = x;
            }
            x = 0;
            for (int i = 0; i < total; i++)
            {
                byte f = flags[i];
                // Y uses the same scheme with bits 2 and 5; x is reused as the running y value.
                if ((f & 4) != 0) { byte b = _d[p++]; x += (f & 32) != 0 ? b : -b; }
                else if ((f & 32) == 0) { x += (short)U16(p); p += 2; }
                ysArr[i] = x;
            }
            int begin = 0;
            foreach (int end in ends)
            {
                var path = new List<Pt>();
                for (int i = begin; i <= end; i++)
                    path.Add(new Pt(xs[i], ysArr[i], (flags[i] & 1) != 0));
                out_.Add(path);
                begin = end + 1;
            }
        }
        else
        {
            ushort flags;
            do
            {
                flags = U16(p);
                ushort gi = U16(p + 2);
                p += 4;
                double dx = 0, dy = 0;
                // Bit 0 selects 16-bit component offsets instead of signed bytes.
                if ((flags & 1) != 0) { dx = (short)U16(p); dy = (short)U16(p + 2); p += 4; }
                else { dx = (sbyte)_d[p]; dy = (sbyte)_d[p + 1]; p += 2; }
                // Without bit 1 the arguments are point indices rather than offsets; they are read
                // past and give no shift.
                if ((flags & 2) == 0) { dx = 0; dy = 0; }
                double a = 1, b = 0, c = 0, dd = 1;
                // Scales are F2Dot14 values divided by 16384: bit 3 one uniform scale, bit 6
                // separate x and y scales, bit 7 a full 2x2 matrix.
                if ((flags & 8) != 0) { a = dd = (short)U16(p) / 16384.0; p += 2; }
                else if ((flags & 64) != 0) { a = (short)U16(p) / 16384.0; dd = (short)U16(p + 2) / 16384.0; p += 4; }
                else if ((flags & 128) != 0)
                {
                    a = (short)U16(p) / 16384.0; b = (short)U16(p + 2) / 16384.0;
                    c = (short)U16(p + 4) / 16384.0; dd = (short)U16(p + 6) / 16384.0; p += 8;
                }
                // Each component point maps to (a*x + c*y + dx, b*x + dd*y + dy); the loop
                // continues while bit 5 says more components follow.
                foreach (var sub in Contours(gi, depth + 1))
                    out_.Add(sub.Select(q => new Pt(a * q.X + c * q.Y + dx, b * q.X + dd * q.Y + dy, q.On)).ToList());
            } while ((flags & 0x20) != 0);
        }
        return out_;
    }

    private readonly record struct Pt(double X, double Y, bool On);

    /// <summary>Flatten one contour to a closed polyline, turning quadratic off-curve points
    /// into 6-segment approximations.</summary>
    private static List<(double X, double Y)> Flatten(List<Pt> c)
    {
        var pts = new List<(double X, double Y)>();
        int n = c.Count;
        if (n < 2) return pts;
        var list = new List<Pt>();
        for (int i = 0; i < n; i++)
        {
            Pt cur = c[i];
            Pt next = c[(i + 1) % n];
            list.Add(cur);
            // Two off-curve points in a row imply an on-curve point at their midpoint, so
            // afterwards every off-curve point sits between on-curve neighbours.
            if (!cur.On && !next.On)
                list.Add(new Pt((cur.X + next.X) / 2, (cur.Y + next.Y) / 2, true));
        }
        int start = list.FindIndex(q => q.On);
        // A contour with no on-curve point yields no polyline and is dropped by DrawGlyph.
        if (start < 0) return pts;
        // Starting on an on-curve point lets each curve begin from the last emitted pen position.
        var seq = list.Skip(start).Concat(list.Take(start)).ToList();
        pts.Add((seq[0].X, seq[0].Y));
        int m = seq.Count;
        // Running to m wraps back to the first point, closing the polyline.
        for (int i = 1; i <= m; i++)
        {
            Pt cur = seq[i % m];
            if (cur.On)
            {
                pts.Add((cur.X, cur.Y));
                continue;
            }
            Pt next = seq[(i + 1) % m];
            var prev = pts[^1];
            // Six samples of the quadratic from the pen through the control point to the next
            // on-curve point; with on (0,0), off (10,10), on (20,0) the t = 0.5 sample is (10,5).
            for (int s = 1; s <= 6; s++)
            {
                double t = s / 6.0, u = 1 - t;
                pts.Add((u * u * prev.X + 2 * u * t * cur.X + t * t * next.X,
                         u * u * prev.Y + 2 * u * t * cur.Y + t * t * next.Y));
            }
            // The end point was already emitted at t = 1, so it is skipped.
            i++;
        }
        return pts;
    }

    /// <summary>Rasterise <paramref name="gid"/> into <paramref name="bmp"/> with the glyph
    /// baseline at <paramref name="baseY"/> and x-pen at <paramref name="penX"/>; coverage is
    /// accumulated over four scans per row, and <paramref name="embolden"/> lowers the ink
    /// threshold.</summary>
    public void DrawGlyph(MonoBitmap bmp, ushort gid, double penX, double baseY, double px, bool embolden)
    {
        double scale = px / Font.UnitsPerEm;
        var contours = Contours(gid)
            .Select(Flatten)
            .Where(p => p.Count > 2)
            .ToList();
        if (contours.Count == 0) return;
        double minYu = contours.Min(p => p.Min(q => q.Y));
        double maxYu = contours.Max(p => p.Max(q => q.Y));
        // Font y points up and bitmap rows down, so the top row comes from the highest outline
        // point; each side gets slack pixels.
        int y0 = (int)Math.Floor(baseY - maxYu * scale) - 1;
        int y1 = (int)Math.Ceiling(baseY - minYu * scale) + 1;
        double minXu = contours.Min(p => p.Min(q => q.X));
        double maxXu = contours.Max(p => p.Max(q => q.X));
        int gx0 = (int)Math.Floor(penX + minXu * scale) - 1;
        int gx1 = (int)Math.Ceiling(penX + maxXu * scale) + 2;
        var cov = new double[Math.Max(1, gx1 - gx0 + 2)];
        const int SUB = 4;
        for (int y = y0; y < y1; y++)
        {
            Array.Clear(cov);
            for (int sub = 0; sub < SUB; sub++)
            {
                // Sub-scan centres at y+0.125, 0.375, 0.625 and 0.875.
                double py = y + (sub + 0.5) / SUB;
                double fontY = (baseY - py) / scale;
                var xs = new List<(double X, int Dir)>();
                foreach (var c in contours)
                    for (int j = 0; j < c.Count; j++)
                    {
                        var p0 = c[j];
                        var p1 = c[(j + 1) % c.Count];
                        // The half-open test counts a vertex shared by two edges once.
                        if (p0.Y <= fontY && p1.Y > fontY || p1.Y <= fontY && p0.Y > fontY)
                        {
                            double tx = (fontY - p0.Y) / (p1.Y - p0.Y);
                            xs.Add((penX + (p0.X + tx * (p1.X - p0.X)) * scale, p1.Y > p0.Y ? 1 : -1));
                        }
                    }
                xs.Sort((l, r) => l.X.CompareTo(r.X));
                int winding = 0;
                for (int i = 0; i < xs.Count - 1; i++)
                {
                    winding += xs[i].Dir;
                    // Non-zero winding: the span to the next crossing is inside unless the running
                    // sum is zero.
                    if (winding == 0) continue;
                    double x0 = xs[i].X - gx0, x1 = xs[i + 1].X - gx0;
                    for (int xi = (int)Math.Floor(x0); xi <= (int)Math.Floor(x1) && xi < cov.Length; xi++)
                    {
                        if (xi < 0) continue;
                        double a = Math.Max(x0, xi), b = Math.Min(x1, xi + 1);
                        // Each sub-scan adds at most a quarter per pixel, so full coverage in all
                        // four reaches 1.0; a span from 2.5 to 4.0 adds 0.125 to column 2 and 0.25
                        // to column 3.
                        if (b > a) cov[xi] += (b - a) / SUB;
                    }
                }
            }
            // A column becomes ink when coverage reaches 0.42, or 0.30 when emboldening, which
            // inks more partly covered edge pixels.
            for (int i = 0; i < cov.Length; i++)
                if (cov[i] >= (embolden ? 0.30 : 0.42))
                    bmp[gx0 + i, y] = true;
        }
    }
}
