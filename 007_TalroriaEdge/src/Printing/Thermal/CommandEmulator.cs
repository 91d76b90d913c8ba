/*
 * Renders TSPL, ZPL and ESC/POS command bytes into monochrome page bitmaps, with a readable
 * listing of each command and notes for device actions such as cuts and drawer pulses. Run picks
 * one parser, which makes a single forward pass over the bytes. Each command updates shared state,
 * such as the page, origin, rotation, mirror flag or field prefixes, and that state holds for
 * later commands until something resets it. TSPL and ZPL add an EmulatedPage at their print or
 * end-of-label command. ESC/POS collects horizontal bands and stacks them into one page when the
 * stream ends. All barcodes go through Symbol, and all text goes through the 5x8 font helpers,
 * scaled to the declared size.
 */
using System.Globalization;
using System.Text;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>Reads back a sent command byte stream with the printer's own interpretation
/// — the "what the printer would do" view in the simulators. Reconstructed from the
/// same bytes the real printer would get, not from the job definition.</summary>
public static class CommandEmulator
{
    /// <summary>
    /// Dispatches on the exact, case-sensitive type string; any other value throws rather than
    /// returning an empty result.
    /// </summary>
    public static EmulatorResult Run(string type, byte[] bytes, PrinterProfile p) => type switch
    {
        "TSPL"   => Tspl(bytes, p),
        "ZPL"    => Zpl(bytes, p),
        "ESCPOS" => EscPos(bytes, p),
        _        => throw new ThermalEncodeException($"There is no command stream to read for printer type {type}.")
    };

    static void Place(MonoBitmap page, MonoBitmap sym, int x, int y) => page.Blit(sym, x, y);

    /// <summary>
    /// Builds one barcode or 2D symbol as a bitmap. The width is module count times module size
    /// unless forceW is given. The height is the bar height for linear codes, or rows times module
    /// for 2D codes unless forceH is given. Example: a 21-module QR at module 4 becomes 84x84.
    /// </summary>
    static MonoBitmap Symbol(string type, string payload, int module, int barH,
        string? ecc = null, int? forceW = null, int? forceH = null)
    {
        var prepared = BarcodeSupport.Prepare(type, payload);
        bool[,] m;
        // A QR code with an explicit level is encoded through ZXing here so that the L, M, Q or H
        // level takes effect; every other case uses BarcodeSupport.Modules.
        if (prepared.Type == "QR" && ecc is { Length: > 0 })
        {
            var hints = new Dictionary<ZXing.EncodeHintType, object>
            {
                [ZXing.EncodeHintType.MARGIN] = 0,
                [ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8",
                [ZXing.EncodeHintType.ERROR_CORRECTION] = ecc switch
                {
                    "L" => ZXing.QrCode.Internal.ErrorCorrectionLevel.L,
                    "Q" => ZXing.QrCode.Internal.ErrorCorrectionLevel.Q,
                    "H" => ZXing.QrCode.Internal.ErrorCorrectionLevel.H,
                    _ => ZXing.QrCode.Internal.ErrorCorrectionLevel.M
                }
            };
            // With a requested size of 0x0 and margin 0, ZXing returns one grid cell per module,
            // so the later scaling works on raw modules.
            var grid = new ZXing.MultiFormatWriter().encode(prepared.Payload, ZXing.BarcodeFormat.QR_CODE, 0, 0, hints);
            m = new bool[grid.Width, grid.Height];
            for (int y = 0; y < grid.Height; y++)
                for (int x = 0; x < grid.Width; x++)
                    m[x, y] = grid[x, y];
        }
        else
        {
            m = BarcodeSupport.Modules(prepared.Type, prepared.Payload);
        }
        int w = forceW ?? m.GetLength(0) * module;
        // Linear codes have a single module row, so their height comes from barH instead of the
        // matrix.
        int h = forceH ?? (prepared.Is2D ? m.GetLength(1) * module : barH);
        var bmp = new MonoBitmap(w, h);
        if (prepared.Is2D)
        {
            int mw = m.GetLength(0), mh = m.GetLength(1);
            // Nearest-neighbour scaling from pixels back to modules lets forced sizes stretch the
            // symbol. Example: mw 16 and w 100 gives x 99 → 99*16/100 = 15. The Min clamps guard
            // the last index.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (m[System.Math.Min(mw - 1, x * mw / w), System.Math.Min(mh - 1, y * mh / h)]) bmp[x, y] = true;
        }
        else
        {
            // Each module column covers module pixels and is filled over the full height. Example:
            // module 2 means pixels 0–1 read module 0 and pixels 2–3 read module 1.
            for (int x = 0; x < w; x++)
                if (m[System.Math.Min(m.GetLength(0) - 1, x / module), 0])
                    for (int y = 0; y < h; y++) bmp[x, y] = true;
        }
        return bmp;
    }

    /// <summary>
    /// Maps a TSPL font id to a cell width and height in dots. TEXT uses (16,24) for any id not
    /// listed here.
    /// </summary>
    static readonly Dictionary<string, (int W, int H)> TsplFonts =
        new() { ["1"] = (8, 12), ["2"] = (12, 20), ["3"] = (16, 24), ["4"] = (24, 32),
                ["5"] = (32, 48), ["6"] = (14, 19), ["7"] = (14, 25), ["8"] = (21, 27) };

    /// <summary>TEXT cells are sized to their declared font — reader legibility, not
    /// metric fidelity.</summary>
    static MonoBitmap TextBitmap(string text, int cellW, int cellH, bool allowGraphic = false)
    {
        // Cells are placed edge to edge at cellW spacing, and an empty string still gets a bitmap
        // 1 dot wide.
        var bmp = new MonoBitmap(System.Math.Max(1, text.Length * cellW), cellH);
        // Integer scale of the 5x8 glyph into the cell. Example: font "3" (16x24) gives sx 2 and
        // sy 3, so each glyph is about 10x24 dots.
        int sx = System.Math.Max(1, cellW / 6), sy = System.Math.Max(1, cellH / 8);
        for (int i = 0; i < text.Length; i++) Font5x8.Draw(bmp, text[i], i * cellW, 0, sx, sy);
        return bmp;
    }

    /// <summary>Glyphs scaled to a target height with integer horizontal advance — for
    /// commands (ZPL) whose declared font size is only a height hint.</summary>
    static MonoBitmap ScaledText(string text, int heightPx)
    {
        // The character advance is 0.55 of the height and may be fractional. Each glyph is drawn
        // at the truncated position i*cw, so rounding errors do not build up along the string.
        double cw = heightPx * 0.55;
        // Math.Round uses banker's rounding here, so a cw of 16.5 gives 16. The glyph footprint is
        // at least 3 dots.
        int stroke = System.Math.Max(3, (int)System.Math.Round(cw));
        var bmp = new MonoBitmap(System.Math.Max(1, (int)System.Math.Ceiling(cw * text.Length)), heightPx);
        var glyph = new MonoBitmap(6, 8);
        for (int i = 0; i < text.Length; i++)
        {
            // The scratch glyph is cleared for each character because Draw only sets dots and
            // would otherwise merge characters.
            System.Array.Clear(glyph.Data);
            Font5x8.Draw(glyph, text[i], 0, 0, 1, 1);        // 5-wide glyph in a 6-wide cell
            // Sampling is nearest-neighbour from the 5x8 glyph. Example: height 20 gives cw 11 and
            // srcW 10, columns map through xx*5/10 to 0–4, and rows map through y*8/20 to 0–7.
            int srcW = System.Math.Max(1, stroke - 1);
            for (int y = 0; y < heightPx; y++)
                for (int xx = 0; xx < srcW; xx++)
                    if (glyph[System.Math.Min(4, xx * 5 / srcW), System.Math.Min(7, y * 8 / heightPx)])
                        bmp[(int)(i * cw) + xx, y] = true;
        }
        return bmp;
    }

    /// <summary>
    /// TSPL is read one line at a time, split on LF with any trailing CR removed. BITMAP is the
    /// exception, because its raw data can contain newline bytes.
    /// </summary>
    static EmulatorResult Tspl(byte[] b, PrinterProfile p)
    {
        var res = new EmulatorResult();
        double dpmm = p.Dpi / 25.4;
        // This 1x1 page is only a placeholder until SIZE sets the real dimensions.
        MonoBitmap page = new(1, 1);
        bool mirror = false;
        int i = 0;

        while (i < b.Length)
        {
            // The end of the line is found in the raw bytes rather than the string, so a BITMAP
            // payload can be measured in bytes from i.
            int eol = System.Array.IndexOf(b, (byte)0x0A, i);
            if (eol < 0) eol = b.Length;
            string line = Encoding.ASCII.GetString(b, i, eol - i).TrimEnd('\r');

            // A BITMAP header ends after its fifth comma, and the binary data starts right after
            // it. ASCII decoding is one char per byte, so the string index k is also the byte
            // offset from i.
            if (line.StartsWith("BITMAP ", System.StringComparison.Ordinal))
            {
                int consumed = 0, k = 0;
                while (k < line.Length && consumed < 5) { if (line[k] == ',') consumed++; k++; }
                // Drops the "BITMAP " prefix and the trailing comma, leaving x, y, bytes per row,
                // rows and mode.
                var head = line[..k][7..].TrimEnd(',').Split(',');
                int x = int.Parse(head[0]), y = int.Parse(head[1]), bpl = int.Parse(head[2]), bh = int.Parse(head[3]);
                int dataAt = i + k;
                var sym = new MonoBitmap(bpl * 8, bh);
                // TSPL marks dark dots with 0 bits, so every byte is inverted before it goes into
                // the bitmap, where a set bit means dark.
                for (int n = 0; n < bpl * bh; n++) sym.Data[n] = (byte)~b[dataAt + n];   // 1 dark → set
                page.Blit(sym, x, y);
                res.Listing.Add($"BITMAP {x},{y},{bpl},{bh},{head[4]},<{bpl * bh} bytes>");
                // Skips past the data and any CR or LF bytes, so the next line starts on a
                // command.
                i = dataAt + bpl * bh;
                while (i < b.Length && (b[i] == 13 || b[i] == 10)) i++;
                continue;
            }
            i = eol + 1;
            if (line.Length == 0) continue;
            // Blank lines add nothing. Every other line is listed whether or not it is recognised,
            // so commands with no visible effect still show up in the listing.
            res.Listing.Add(line);

            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line[..sp];
            string args = sp < 0 ? "" : line[(sp + 1)..];

            switch (cmd)
            {
                case "SIZE":
                    // SIZE is read in millimetres and converted at the profile DPI. Example: 203
                    // dpi gives about 7.99 dots/mm, so 50 mm rounds to 400 dots.
                    var sz = args.Replace("mm", "").Split(',');
                    page = new MonoBitmap((int)System.Math.Round(double.Parse(sz[0].Trim(), CultureInfo.InvariantCulture) * dpmm),
                                     (int)System.Math.Round(double.Parse(sz[1].Trim(), CultureInfo.InvariantCulture) * dpmm));
                    break;
                case "DIRECTION":
                    // Only the second DIRECTION argument is used, and "1" turns on mirroring. This
                    // takes effect at PRINT time, not at drawing time.
                    mirror = args.Split(',').ElementAtOrDefault(1)?.Trim() == "1";
                    break;
                case "CLS":
                    // CLS blanks the page but keeps the size set by SIZE.
                    page = new MonoBitmap(page.Width, page.Height);
                    break;
                case "BAR":
                {
                    // BAR is x, y, width, height in dots, filled solid.
                    var v = args.Split(',').Select(int.Parse).ToArray();
                    page.FillRect(v[0], v[1], v[2], v[3], true);
                    break;
                }
                case "TEXT":
                {
                    // x,y,"font",rotation,x-mult,y-mult,"content"
                    var (a, text) = SplitQuoted(args, 6);
                    string font = a[2].Trim('"');
                    int x = int.Parse(a[0]), y = int.Parse(a[1]), rot = int.Parse(a[3]), mul = int.Parse(a[4]);
                    // The multiplier a[4] scales both dimensions of the cell. The y-multiplier
                    // a[5] is read but not used.
                    var fs = TsplFonts.TryGetValue(font, out var f) ? f : (16, 24);
                    var t = TextBitmap(text, fs.Item1 * mul, fs.Item2 * mul);
                    DrawRotated(page, t, x, y, rot);
                    break;
                }
                case "BARCODE":
                {
                    // x,y,"type",height,human,rotation,narrow,wide,"content"
                    var (a, text) = SplitQuoted(args, 8);
                    int x = int.Parse(a[0]), y = int.Parse(a[1]), h = int.Parse(a[3]);
                    int rot = int.Parse(a[5]), narrow = int.Parse(a[6]);
                    // TSPL's numeric type names 39 and 128 are translated. Any other type string
                    // is passed to Symbol as written.
                    string ct = a[2].Trim('"') switch { "39" => "CODE39", "128" => "CODE128", var o => o };
                    DrawRotated(page, Symbol(ct, text, narrow, h), x, y, rot);
                    break;
                }
                case "QRCODE":
                {
                    // x,y,ecc,cellwidth,mode,rotation,"content"
                    var (a, text) = SplitQuoted(args, 6);
                    int x = int.Parse(a[0]), y = int.Parse(a[1]), cell = int.Parse(a[3]), rot = int.Parse(a[5]);
                    // The ECC letter goes to Symbol, which sends it through the ZXing path. The
                    // cell width becomes the module size.
                    DrawRotated(page, Symbol("QR", text, cell, 0, a[2].Trim()), x, y, rot);
                    break;
                }
                case "DMATRIX":
                {
                    // x,y,width,height,"content"
                    var (a, text) = SplitQuoted(args, 4);
                    int x = int.Parse(a[0]), y = int.Parse(a[1]), w = int.Parse(a[2]), h = int.Parse(a[3]);
                    // Data Matrix is forced to the declared width and height, and
                    // nearest-neighbour scaling in Symbol stretches it to fit. It is drawn without
                    // rotation.
                    page.Blit(Symbol("DATAMATRIX", text, 1, 0, null, w, h), x, y);
                    break;
                }
                case "PRINT":
                {
                    // The count is PRINT's first argument (label sets) times its second (copies
                    // per set); either one that is absent is taken as one.
                    var pa = args.Split(',');
                    // Example: "PRINT 2,3" gives 6 and "PRINT 1" gives 1. int.Parse accepts
                    // surrounding spaces, so the second field works without a trim.
                    int n = (string.IsNullOrWhiteSpace(pa[0]) ? 1 : int.Parse(pa[0].Trim()))
                          * int.Parse(pa.ElementAtOrDefault(1) ?? "1");
                    // The recorded page is a mirrored or Clone'd copy, so drawing after PRINT goes
                    // onto the working page and not onto the stored one.
                    res.Pages.Add(new EmulatedPage(mirror ? page.MirrorHorizontal() : page.Clone(), n));
                    break;
                }
            }
        }
        return res;
    }

    /// <summary>Rotates a symbol by TSPL's clockwise rotation steps at its origin.</summary>
    static void DrawRotated(MonoBitmap page, MonoBitmap bmp, int ox, int oy, int rot)
    {
        // Turns the symbol by rot/90 quarter turns, then shifts it so the TSPL origin stays at the
        // pivot corner. Example: rot 180, a rotated 100x20 symbol and origin (300,200) give a blit
        // at (200,180).
        var r = bmp.Rotate(rot / 90);
        var (x, y) = rot switch
        {
            90 => (ox - r.Width, oy),
            180 => (ox - r.Width, oy - r.Height),
            270 => (ox, oy - r.Height),
            _ => (ox, oy)
        };
        page.Blit(r, x, y);
    }

    /// <summary>Splits a command's argument list into its first <paramref name="n"/> fields
    /// and the final quoted content — TSPL quotes the content field, nothing else.</summary>
    static (string[] A, string Content) SplitQuoted(string args, int n)
    {
        // Walks the fields one by one. A comma only ends a field when it is outside double quotes,
        // and the quote state flips at every quote character.
        var head = new List<string>();
        int i = 0;
        while (head.Count < n)
        {
            int start = i;
            bool q = false;
            while (i < args.Length && (q || args[i] != ',')) { if (args[i] == '"') q = !q; i++; }
            head.Add(args[start..i]);
            i++;
        }
        // Everything after the n-th separator is the content. One pair of surrounding quotes is
        // removed, and the sequence backslash, [, ", ] is turned back into a double quote.
        // Example: 10,20,"3",0,1,1,"A,B" with n 6 gives content A,B.
        string tail = args[i..].Trim();
        if (tail.StartsWith('"') && tail.EndsWith('"')) tail = tail[1..^1];
        return (head.Select(h => h.Trim()).ToArray(), tail.Replace("\\[\"]", "\""));
    }

    // ---------------- ZPL ----------------

    static EmulatorResult Zpl(byte[] b, PrinterProfile p)
    {
        var res = new EmulatorResult();
        // ZPL is split into commands that each start at ^ or ~ and run up to the next one. Any
        // text before the first command is skipped.
        string s = Encoding.ASCII.GetString(b);
        MonoBitmap page = new(1, 1);
        int pw = 0, ph = 0;
        int ml = 1;
        bool mirror = false;
        // The field origin and the ^BY module width stay in effect across fields. fbW, hex and
        // kind are reset at ^FS.
        int fx = 0, fy = 0, bar = 2;
        char orient = 'N';
        string? kind = null;
        string[] extra = System.Array.Empty<string>();
        bool hex = false;
        int fbW = 0;
        char fbJ = 'L';

        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (c != '^' && c != '~') { i++; continue; }
            int eol = s.IndexOfAny(new[] { '^', '~' }, i + 1);
            if (eol < 0) eol = s.Length;
            // f holds the two-letter command plus its parameters. A command shorter than two
            // characters is skipped without being listed.
            string f = s[(i + 1)..eol].TrimEnd('\r', '\n');
            i = eol;
            if (f.Length >= 2)
            {
                string op = f[..2], v = f[2..];
                if (c is '~')
                {
                    // Device control — printer action, not layout.
                    res.Listing.Add($"~{f}");
                    continue;
                }
                // Long commands, usually ^GF raster data, are cut to 90 characters in the listing.
                res.Listing.Add(f.Length > 90 ? $"^{f[..90]}..." : $"^{f}");
                switch (op)
                {
                    case "XA":
                        // ^XA starts a fresh page from the last ^PW and ^LL values, or 1 dot if
                        // none were given. It also resets quantity and mirroring for the new
                        // label.
                        page = new MonoBitmap(System.Math.Max(1, pw), System.Math.Max(1, ph));
                        ml = 1; mirror = false;
                        break;
                    case "PW":
                        pw = int.Parse(v);
                        // A change in width or height replaces the page, and anything already
                        // drawn on it is lost.
                        if (page.Width != pw) page = new MonoBitmap(pw, page.Height);
                        break;
                    case "LL":
                        ph = int.Parse(v);
                        if (page.Height != ph) page = new MonoBitmap(page.Width, ph);
                        break;
                    case "PM":
                        mirror = v.StartsWith('Y');
                        break;
                    case "PQ":
                        // Only the first ^PQ parameter, the total quantity, is used as the copy
                        // count.
                        ml = int.Parse(v.Split(',')[0]);
                        break;
                    case "BY":
                        bar = int.Parse(v.Split(',')[0]);
                        break;
                    case "FO":
                    {
                        var a = v.Split(',');
                        fx = int.Parse(a[0]);
                        fy = int.Parse(a[1]);
                        // Prefixes are per field and cleared at ^FS, so they may come before or
                        // after ^FO.
                        break;
                    }
                    case "FB":
                    {
                        var a = v.Split(',');
                        fbW = int.Parse(a[0]);
                        // Only the width (first) and justification (fourth) ^FB parameters matter.
                        // A missing or empty justification means left.
                        fbJ = a.Length > 3 && a[3].Length > 0 ? a[3][0] : 'L';
                        break;
                    }
                    case "FH":
                        hex = true;
                        break;
                    case "GB":
                    {
                        var box = v.Split(',').Select(int.Parse).ToArray();
                        int t = box.Length > 2 ? box[2] : 1;
                        // A border at least half the short side fills the box. Example:
                        // ^GB200,100,3 draws four 3-dot edges, while ^GB200,4,4 gives 8 ≥ 4 and
                        // fills a solid bar.
                        if (t * 2 >= System.Math.Min(box[0], box[1]))
                            page.FillRect(fx, fy, box[0], box[1], true);
                        else
                        {
                            page.FillRect(fx, fy, box[0], t, true);
                            page.FillRect(fx, fy + box[1] - t, box[0], t, true);
                            page.FillRect(fx, fy, t, box[1], true);
                            page.FillRect(fx + box[0] - t, fy, t, box[1], true);
                        }
                        break;
                    }
                    case "FS":
                        // Origin, orientation and the font or barcode arguments stay in effect.
                        // Only the field kind, hex flag and block width are cleared.
                        kind = null; hex = false; fbW = 0;
                        break;
                    case "XZ":
                        // The page is stored without copying. ^XA, ^PW and ^LL replace the page
                        // object instead of drawing on it, so the stored page stays as it was.
                        res.Pages.Add(new EmulatedPage(mirror ? page.MirrorHorizontal() : page, ml));
                        break;
                    case "FD":
                    {
                        string data = v;
                        // ^FH makes underscore escapes in this field's data decode as hex bytes.
                        if (hex) data = UnHex(data);
                        Draw(page, kind, extra, orient, data, fx, fy, bar, fbW, fbJ);
                        break;
                    }
                    case "GF":
                    {
                        // Removing the leading A and comma characters leaves total bytes, field
                        // bytes, bytes per row and data. ZPL raster uses 1 for dark, so it is
                        // copied without inversion. Example: bpl 10 and 400 hex digits give 200
                        // bytes, so the image is 80x20.
                        var a = v.TrimStart('A', ',').Split(',');
                        int bpl = int.Parse(a[2]);
                        string raster = a[3];
                        var gfData = System.Convert.FromHexString(raster);
                        var gfBmp = new MonoBitmap(bpl * 8, gfData.Length / bpl);
                        System.Array.Copy(gfData, gfBmp.Data, gfData.Length);
                        page.Blit(gfBmp, fx, fy);
                        break;
                    }
                    default:
                    {
                        // Any ^A-prefixed font command such as ^A0N,30,20 sets a text field. The
                        // first character of v is taken as the orientation, and the rest, such as
                        // 30,20, is kept for Draw.
                        if (op[0] == 'A')
                        {
                            kind = "TEXT";
                            orient = v.Length > 0 ? v[0] : 'N';
                            extra = v.Split(',').Skip(1).ToArray();
                        }
                        else if (op is "BC" or "BE" or "B8" or "B3" or "BU" or "B9" or "BQ" or "BX")
                        {
                            kind = op;
                            // Orientation is only taken from a leading letter. Without one, N is
                            // assumed, although extra still skips the first comma-separated value.
                            orient = v.Length > 0 && char.IsLetter(v[0]) ? v[0] : 'N';
                            extra = v.Split(',').Skip(1).ToArray();
                        }
                        break;
                    }
                }
            }
        }
        return res;
    }

    static string UnHex(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // An underscore followed by two hex digits becomes one character with that code.
            // Example: "A_5FB" gives "A_B". Anything else, including an unfinished escape, is
            // copied through as it is.
            if (s[i] == '_' && i + 2 < s.Length && System.Uri.IsHexDigit(s[i + 1]) && System.Uri.IsHexDigit(s[i + 2]))
            {
                sb.Append((char)System.Convert.ToInt32(s.Substring(i + 1, 2), 16));
                i += 2;
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    static int Quarter(char o) => o == 'R' ? 1 : o == 'I' ? 2 : o == 'B' ? 3 : 0;

    /// <summary>
    /// Draws one ^FD field using the prefix stored since the last ^FS. Unlike TSPL, the rotated
    /// image is placed at the field origin with no shift.
    /// </summary>
    static void Draw(MonoBitmap page, string? kind, string[] a, char orient, string data, int x, int y, int module, int fbW = 0, char fbJ = 'L')
    {
        if (kind is null) return;
        MonoBitmap g;
        switch (kind)
        {
            case "TEXT":
                // The first font argument is the character height in dots, with a minimum of 6.
                // The width parameter is not used.
                g = ScaledText(data, System.Math.Max(6, int.Parse(a[0])));
                if (fbW > 0)
                {
                    var wrapped = new MonoBitmap(fbW, g.Height);
                    // The text is justified inside a strip as wide as ^FB. Example: fbW 400, text
                    // 110 wide, C gives offset 145.
                    wrapped.Blit(g, fbJ == 'R' ? fbW - g.Width : fbJ == 'C' ? (fbW - g.Width) / 2 : 0, 0);
                    g = wrapped;
                }
                break;
            case "BC": g = Symbol("CODE128", data, module, int.Parse(a[0])); break;
            case "BE": g = Symbol("EAN13", data, module, int.Parse(a[0])); break;
            case "B8": g = Symbol("EAN8", data, module, int.Parse(a[0])); break;
            case "BU": g = Symbol("UPCA", data, module, int.Parse(a[0])); break;
            case "B9": g = Symbol("UPCE", data, module, int.Parse(a[0])); break;
            // ^B3 parameters start with the check-digit flag, so the height is the second value.
            case "B3": g = Symbol("CODE39", data, module, int.Parse(a[1])); break;
            case "BQ":
            {
                // ^BQ data begins with an error-correction letter and a mode letter, then a comma.
                // Example: "MA,HELLO" gives level M and payload HELLO. The magnification is the
                // second ^BQ value.
                var m = data.Substring(3);
                g = Symbol("QR", m, int.Parse(a[1]), 0, data[0].ToString());
                break;
            }
            case "BX": g = Symbol("DATAMATRIX", data, int.Parse(a[0]), 0); break;
            default: return;
        }
        page.Blit(g.Rotate(Quarter(orient)), x, y);
    }

    // ---------------- ESC/POS ----------------

    static EmulatorResult EscPos(byte[] b, PrinterProfile p)
    {
        var res = new EmulatorResult();
        // 384 dots are used for 58 mm paper and 576 for any other width.
        int width = p.PaperWidthMm == 58 ? 384 : 576;
        var bands = new List<MonoBitmap>();
        int lineSpacing = 30, align = 0, dbl = 0;
        bool bold = false;
        var pending = new StringBuilder();
        var segs = new List<(string Txt, bool Bold, int Scale)>();
        // Turns the pending text and its segments into one line band. Each character takes 12x24
        // dots, times the segment's scale. The band height is the larger of the line spacing and
        // the tallest segment. With force, an empty line still adds a blank band of lineSpacing.
        void FlushLine(bool force)
        {
            if (segs.Count == 0 && pending.Length == 0 && !force) return;
            if (pending.Length > 0) { segs.Add((pending.ToString(), bold, dbl > 0 ? 2 : 1)); pending.Clear(); }
            int scale = segs.Count > 0 ? segs.Max(sg => sg.Scale) : (dbl > 0 ? 2 : 1);
            int cellH = 24 * scale;
            int total = segs.Sum(sg => sg.Txt.Length * 12 * sg.Scale);
            var line = new MonoBitmap(width, System.Math.Max(lineSpacing, cellH));
            // Example: 10 normal-size characters, centred on 576 dots, give a total of 120 and x =
            // 228.
            int x = align switch { 1 => (width - total) / 2, 2 => width - total, _ => 0 };
            foreach (var (txt, bold, sc) in segs)
            {
                var t = TextBitmap(txt, 12 * sc, 24 * sc);
                line.Blit(t, System.Math.Max(0, x), 0);
                // Bold is shown by drawing the same text again one dot to the right.
                if (bold) line.Blit(t, System.Math.Max(0, x) + 1, 0);
                x += txt.Length * 12 * sc;
            }
            bands.Add(line);
            segs.Clear();
        }
        void Centered(MonoBitmap sym)
        {
            // Symbols follow the current ESC a alignment and get 2 extra dots below them.
            var band = new MonoBitmap(width, sym.Height + 2);
            int x = align switch { 1 => (width - sym.Width) / 2, 2 => width - sym.Width, _ => 0 };
            band.Blit(sym, System.Math.Max(0, x), 0);
            bands.Add(band);
        }

        // Barcode width, height and QR settings carry over between symbols until a GS command
        // changes them. The stored QR data also stays after it is printed.
        int bcW = 3, bcH = 80, qrSize = 3;
        string qrEcc = "M";
        byte[]? qr = null;

        int i = 0;
        while (i < b.Length)
        {
            byte op = b[i];
            // Each recognised command moves i past its fixed number of argument bytes. An
            // unrecognised ESC or GS drops only its lead byte, and the bytes after it are handled
            // as text or control.
            if (op == 0x1B && i + 1 < b.Length)
            {
                byte c = b[i + 1];
                switch (c)
                {
                    case 0x40:                                  // ESC @ initialise
                        res.Listing.Add("ESC @  initialise");
                        i += 2; continue;
                    case 0x74:                                  // ESC t n — code page
                        res.Listing.Add($"ESC t {b[i + 2]}  code page");
                        i += 3; continue;
                    case 0x4D:                                  // ESC M n — font
                        res.Listing.Add($"ESC M {b[i + 2]}  font");
                        i += 3; continue;
                    case 0x33:                                  // ESC 3 n — line spacing
                        lineSpacing = b[i + 2];
                        res.Listing.Add($"ESC 3 {lineSpacing}  line spacing");
                        i += 3; continue;
                    case 0x61:                                  // ESC a n — alignment
                        // Alignment applies to a whole line, so text already queued is finished at
                        // the old alignment first.
                        FlushLine(false);
                        align = b[i + 2];
                        res.Listing.Add($"ESC a {align}  align {new[] { "left", "centre", "right" }[System.Math.Min(2, align)]}");
                        i += 3; continue;
                    case 0x45:                                  // ESC E n — emphasis
                        // Attribute per contiguous run, not per line — a run boundary splits a segment.
                        if (pending.Length > 0) { segs.Add((pending.ToString(), bold, dbl > 0 ? 2 : 1)); pending.Clear(); }
                        bold = b[i + 2] != 0;
                        res.Listing.Add($"ESC E {b[i + 2]}  bold {(bold ? "on" : "off")}");
                        i += 3; continue;
                    case 0x4A:                                  // ESC J n — feed
                        bands.Add(new MonoBitmap(width, b[i + 2]));
                        res.Listing.Add($"ESC J {b[i + 2]}  feed dots");
                        i += 3; continue;
                    case 0x70:                                  // ESC p — cash drawer pulse
                        res.Notes.Add("CASH DRAWER PULSE");
                        res.Listing.Add($"ESC p {b[i + 2]} {b[i + 3]} {b[i + 4]}  cash drawer pulse");
                        i += 5; continue;
                }
            }
            if (op == 0x1D && i + 1 < b.Length)
            {
                byte c = b[i + 1];
                switch (c)
                {
                    case 0x21:                                  // GS ! n — character size
                        // A size change only ends the current run, so normal and double text can
                        // share a line. The line takes the height of the tallest run.
                        FlushLineBoundary();
                        // Any nonzero size value is drawn as double width and double height.
                        dbl = b[i + 2];
                        res.Listing.Add($"GS ! 0x{b[i + 2]:X2}  size {(dbl != 0 ? "double" : "normal")}");
                        i += 3; continue;
                    case 0x77:                                  // GS w n — bar width
                        bcW = b[i + 2];
                        res.Listing.Add($"GS w {bcW}  bar width");
                        i += 3; continue;
                    case 0x68:                                  // GS h n — bar height
                        bcH = b[i + 2];
                        res.Listing.Add($"GS h {bcH}  bar height");
                        i += 3; continue;
                    case 0x48:                                  // GS H n — HRI position
                        res.Listing.Add($"GS H {b[i + 2]}  HRI position");
                        i += 3; continue;
                    case 0x56:                                  // GS V m [n]
                    {
                        byte m = b[i + 2];
                        // Function forms with m of 65 or more carry a feed byte, so the command is
                        // one byte longer.
                        int extra = m >= 65 ? 1 : 0;            // feed amount byte
                        res.Listing.Add(m >= 65 ? $"GS V {m} {b[i + 3]}  feed + partial cut" : $"GS V {m}  cut");
                        res.Notes.Add("CUT");
                        var mk = new MonoBitmap(width, 6);
                        // The cut is drawn as a dashed rule, with 6-dot dashes every 12 dots on
                        // rows 2–3 of a 6-dot band.
                        for (int x = 0; x < width; x += 12) mk.FillRect(x, 2, 6, 2, true);
                        bands.Add(mk);
                        i += 3 + extra; continue;
                    }
                    case 0x6B:                                  // GS k m n data — barcode
                    {
                        byte m = b[i + 2];
                        byte n = b[i + 3];
                        // This is the length-prefixed form of the command: n payload bytes follow
                        // the n byte directly.
                        string payload = Encoding.ASCII.GetString(b, i + 4, n);
                        var (ct, text) = m switch
                        {
                            0x41 => ("UPCA", payload),
                            0x42 => ("UPCE", payload),
                            0x43 => ("EAN13", payload),
                            0x44 => ("EAN8", payload),
                            0x45 => ("CODE39", payload),
                            _ => ("CODE128", payload.StartsWith("{B") ? payload[2..] : payload)
                        };
                        FlushLine(false);
                        Centered(Symbol(ct, text, bcW, bcH));
                        res.Listing.Add($"GS k {m} {n}  barcode {ct} \"{text}\"");
                        i += 4 + n; continue;
                    }
                    case 0x28 when b[i + 2] == 0x6B:            // GS ( k pL pH cn fn …
                    {
                        // The little-endian length counts from cn onward, so the whole command is
                        // 5 + plen bytes. Example: pL 8 and pH 0 give plen 8.
                        int plen = b[i + 3] | (b[i + 4] << 8);
                        byte cn = b[i + 5], fn = b[i + 6];
                        if (cn == 0x31 && fn == 0x43) qrSize = b[i + 7];
                        // Byte 49 and any unknown value map to M.
                        if (cn == 0x31 && fn == 0x45) qrEcc = b[i + 7] switch { 48 => "L", 50 => "Q", 51 => "H", _ => "M" };
                        // The stored data skips cn, fn and the m byte. Example: plen 8 keeps 5
                        // payload bytes.
                        if (cn == 0x31 && fn == 0x50) qr = b[(i + 8)..(i + 5 + plen)];
                        if (cn == 0x31 && fn == 0x51 && qr is not null)
                        {
                            FlushLine(false);
                            Centered(Symbol("QR", Encoding.UTF8.GetString(qr), qrSize, 0, qrEcc));
                            res.Listing.Add($"GS ( k  QR \"{(qr.Length > 30 ? Encoding.UTF8.GetString(qr, 0, 30) + "..." : Encoding.UTF8.GetString(qr))}\" module {qrSize}");
                        }
                        else if (fn != 0x51) res.Listing.Add($"GS ( k  QR function {fn}");
                        i += 5 + plen; continue;
                    }
                    case 0x76 when b[i + 2] == 0x30:            // GS v 0 raster
                    {
                        FlushLine(false);
                        // The byte at i+3 (mode) is skipped. The next four bytes are little-endian
                        // bytes-per-row and rows, and the raster is copied without inversion.
                        int bpl = b[i + 4] | (b[i + 5] << 8);
                        int rows = b[i + 6] | (b[i + 7] << 8);
                        var img = new MonoBitmap(bpl * 8, rows);
                        System.Array.Copy(b, i + 8, img.Data, 0, bpl * rows);
                        bands.Add(img);
                        res.Listing.Add($"GS v 0  raster {bpl * 8} x {rows}");
                        i += 8 + bpl * rows;
                        continue;
                    }
                }
            }
            // LF always ends a line. Other bytes below 0x20 are ignored without effect.
            if (op == 0x0A) { FlushLine(true); i++; }
            else if (op >= 0x20) { pending.Append(Cp437(op)); i++; }
            else i++;
        }
        // Any text left after the final LF is still drawn. The total height is at least 1, even
        // for an empty stream.
        FlushLine(false);
        int total = System.Math.Max(1, bands.Sum(x => x.Height));
        void FlushLineBoundary() { if (pending.Length > 0) { segs.Add((pending.ToString(), bold, dbl > 0 ? 2 : 1)); pending.Clear(); } }
        var page = new MonoBitmap(width, total);
        int yy = 0;
        foreach (var band in bands)
        {
            page.Blit(band, 0, yy);
            yy += band.Height;
        }
        // ESC/POS always gives exactly one page with a quantity of 1.
        res.Pages.Add(new EmulatedPage(page, 1));
        return res;
    }

    /// <summary>
    /// Bytes below 0x7F pass through as ASCII, 0xC4 becomes a hyphen and every other byte becomes
    /// '?'.
    /// </summary>
    static char Cp437(byte c) => c == 0xC4 ? '-' : c < 0x7F ? (char)c : '?';
}
