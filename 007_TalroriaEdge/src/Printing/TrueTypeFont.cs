using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>Just enough of a TrueType (or OpenType/CFF) font file to lay text out in a PDF:
/// character→glyph map, glyph advances, units per em. The font is embedded whole in the PDF
/// (a `Type0`/`Identity-H` font), so there is no subsetting, no outline parsing, no
/// hinting — those belong to the renderer. Sources: the spec, “TrueType Reference Manual”,
/// sections “The Font File”, “The ‘head’ Table”, “The ‘hhea’ Table”, “The ‘maxp’ Table”,
/// “The ‘hmtx’ Table”, “The ‘cmap’ Table” (formats 4, 6, 12).</summary>
public sealed class TrueTypeFont
{
    private readonly byte[] _data;
    private readonly Dictionary<uint, ushort> _cmap = new();     // code point → glyph id
    readonly ushort[] _advances;     // advance width in font units, per glyph id

    public ushort UnitsPerEm { get; }
    public int GlyphCount => _advances.Length;
    public ReadOnlySpan<byte> Raw => _data;     // the whole file, for embedding

    public TrueTypeFont(byte[] data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        // A 12-byte offset table precedes the table directory, so anything shorter cannot hold
        // numTables.
        if (_data.Length < 12) throw new InvalidDataException("not a font file — too short");
        ushort numTables = U16(4);
        var tables = new Dictionary<string, (uint offset, uint length)>(StringComparer.Ordinal);
        for (int i = 0; i < numTables; i++)
        {
            int r = 12 + i * 16;
            // A directory truncated by the file length stops the scan; the tables read so far are
            // kept.
            if (r + 16 > _data.Length) break;
            string tag = Encoding.ASCII.GetString(_data, r, 4);
            tables[tag] = (U32(r + 8), U32(r + 12));
        }
        // `head` — units per em at offset 18 in the table.
        if (!tables.TryGetValue("head", out var head)) throw new InvalidDataException("font has no head table");
        UnitsPerEm = U16((int)head.offset + 18);
        // A zero units-per-em would divide by zero in WidthPdf, so 1000 is assumed instead.
        if (UnitsPerEm == 0) UnitsPerEm = 1000;
        // `maxp` — number of glyphs (the widths array in `hmtx` is sized by it).
        ushort numGlyphs = tables.TryGetValue("maxp", out var maxp) ? U16((int)maxp.offset + 4) : (ushort)0;
        // `hhea` — how many of the glyphs have their own advance (`numberOfHMetrics`, at offset 34);
        // the rest share the last one.
        ushort numHMetrics = tables.TryGetValue("hhea", out var hhea) ? U16((int)hhea.offset + 34) : (ushort)0;
        // Sized by the larger count so a font whose hhea claims more metrics than maxp has glyphs
        // still gets every width; both zero leaves the array empty and every width 0.
        _advances = new ushort[Math.Max(numGlyphs, numHMetrics)];
        if (tables.TryGetValue("hmtx", out var hmtx) && numHMetrics > 0)
        {
            ushort last = 0;
            // Glyphs past numberOfHMetrics repeat the last advance read, e.g. 3 metrics and 5
            // glyphs give widths a,b,c,c,c.
            for (int g = 0; g < _advances.Length; g++)
            {
                if (g < numHMetrics)
                {
                    int at = (int)hmtx.offset + g * 4;
                    // A metric past the end of the file keeps the previous advance rather than
                    // dropping to zero.
                    if (at + 2 <= _data.Length) last = U16(at);
                }
                _advances[g] = last;
            }
        }
        if (tables.TryGetValue("cmap", out var cmap)) ReadCmap((int)cmap.offset);
    }

    /// <summary>Glyph id for a code point; 0 (`.notdef`) when the font has no glyph for it.</summary>
    public ushort GlyphId(uint codePoint) => _cmap.TryGetValue(codePoint, out ushort g) ? g : (ushort)0;

    /// <summary>
    /// Glyph 0 is never stored by the readers below, so the second test only guards a mapping to
    /// .notdef.
    /// </summary>
    public bool Has(uint codePoint) => _cmap.ContainsKey(codePoint) && _cmap[codePoint] != 0;

    /// <summary>Width of a glyph in PDF text-space units (1/1000 of the font size).</summary>
    public int WidthPdf(ushort glyph) => glyph < _advances.Length
        ? (int)Math.Round(_advances[glyph] * 1000.0 / UnitsPerEm) : 0;

    /// <summary>Picks the best Unicode subtable (3,10 → 3,1 → 0,*) and reads its mappings.</summary>
    private void ReadCmap(int baseOffset)
    {
        ushort count = U16(baseOffset + 2);
        int best = -1, bestRank = -1;
        for (int i = 0; i < count; i++)
        {
            int r = baseOffset + 4 + i * 8;
            if (r + 8 > _data.Length) break;
            int platform = U16(r), encoding = U16(r + 2);
            int sub = baseOffset + (int)U32(r + 4);
            // Rank: full-repertoire Unicode (wide subformats) > BMP Unicode > other Unicode.
            int rank = (platform, encoding) switch
            {
                (0, 6) => 0,             // Unicode: full repertoire (format 13, not read)
                (0, 4) => 4,             // Unicode 2.0+, non-BMP
                (0, 3) => 3,             // Unicode 2.0+, BMP
                (0, 2 or 1) => 2,        // ISO 10646 / Unicode 1.1
                (0, 0) => 1,             // Unicode 1.0
                (3, 10) => 5,            // Windows: full repertoire
                (3, 1) => 3,             // Windows: BMP
                _ => 0,
            };
            // Strictly greater keeps the first subtable among equal ranks; with no Unicode
            // subtable best stays -1 and nothing is mapped.
            if (rank > bestRank) { bestRank = rank; best = sub; }
        }
        if (best < 0 || best + 2 > _data.Length) return;
        switch (U16(best))
        {
            case 4: ReadFormat4(best); break;
            case 12: ReadFormat12(best); break;
            case 6: ReadFormat6(best); break;
            // other formats are not read
        }
    }

    /// <summary>Format 4 — segment map, the common one for the BMP.</summary>
    private void ReadFormat4(int off)
    {
        ushort segCountX2 = U16(off + 6);
        int segments = segCountX2 / 2;
        int endCounts = off + 14;
        // The two-byte reservedPad sits between the endCode and startCode arrays.
        int startCounts = endCounts + segCountX2 + 2;    // after reservedPad
        int idDeltas = startCounts + segCountX2;
        int idRangeOffsets = idDeltas + segCountX2;
        // Tracking the next unmapped code keeps an overlapping segment from overwriting codes an
        // earlier one already mapped.
        int next = 0;     // segments are sorted and do not overlap; lowest code not yet mapped
        for (int s = 0; s < segments; s++)
        {
            ushort end = U16(endCounts + s * 2);
            ushort start = U16(startCounts + s * 2);
            short delta = (short)U16(idDeltas + s * 2);
            ushort rangeOffset = U16(idRangeOffsets + s * 2);
            if (start > end) continue;
            int from = Math.Max((int)start, next);
            if (from > end) continue;
            next = end + 1;
            // Code 0xFFFF is the terminator segment's sentinel and is never mapped.
            for (int c = from; c <= end && c != 0xFFFF; c++)
            {
                ushort glyph;
                if (rangeOffset == 0) glyph = (ushort)((c + delta) & 0xFFFF);
                else
                {
                    // idRangeOffset is relative to its own slot in the array, so the glyph index
                    // lives at that slot plus the offset plus twice the distance from start.
                    int at = idRangeOffsets + s * 2 + rangeOffset + (c - start) * 2;
                    if (at + 2 > _data.Length) continue;
                    glyph = U16(at);
                    // Delta is only applied to a non-zero glyph from the array; zero stays
                    // .notdef.
                    if (glyph != 0) glyph = (ushort)((glyph + delta) & 0xFFFF);
                }
                if (glyph != 0) _cmap[(uint)c] = glyph;
            }
        }
    }

    /// <summary>Format 12 — segmented coverage, for non-BMP code points.</summary>
    private void ReadFormat12(int off)
    {
        uint groups = U32(off + 12);
        uint next = 0;     // groups are sorted and do not overlap; lowest code not yet mapped
        for (uint g = 0; g < groups; g++)
        {
            // Computed in long so a huge group count cannot overflow the offset before the bounds
            // check.
            long recAt = off + 16 + (long)g * 12;
            if (recAt + 12 > _data.Length) break;
            int rec = (int)recAt;
            uint start = U32(rec), end = U32(rec + 4), glyph = U32(rec + 8);
            // Groups wider than the Unicode range are skipped whole, which bounds the inner loop.
            if (start > end || end - start > 0x10FFFF) continue;
            uint from = Math.Max(start, next);
            uint to = Math.Min(end, 0x10FFFFu);
            if (from > to) continue;
            next = to + 1;
            for (uint c = from; c <= to; c++)
            {
                // Glyph ids wider than 16 bits are truncated to ushort.
                ushort gl = (ushort)(glyph + (c - start));
                if (gl != 0) _cmap[c] = gl;
            }
        }
    }

    /// <summary>Format 6 — trimmed table.</summary>
    private void ReadFormat6(int off)
    {
        ushort first = U16(off + 6), entryCount = U16(off + 8);
        for (int i = 0; i < entryCount; i++)
        {
            // Reads past the end come back as 0 from U16 and so are skipped.
            ushort glyph = U16(off + 10 + i * 2);
            if (glyph != 0) _cmap[(uint)(first + i)] = glyph;
        }
    }

    // helpers
    private ushort U16(int at)
    {
        // Out-of-range reads return 0 rather than throw, so a damaged font yields missing data,
        // not an exception.
        if (at < 0 || at > _data.Length - 2) return 0;
        return BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at, 2));
    }
    private uint U32(int at)
    {
        if (at < 0 || at > _data.Length - 4) return 0;
        return BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(at, 4));
    }
}
