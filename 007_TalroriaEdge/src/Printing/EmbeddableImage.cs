/*
 * Turns an image source, either a data: URI or an http(s) URL, into raw bytes, and then into a
 * record describing a PDF image: size, color space, bits per component, filter and stream data.
 * Decode detects JPEG or PNG from the leading bytes. JPEG bytes pass through unchanged for
 * DCTDecode, with only the first SOF segment read for size and component count. PNG data is
 * inflated, its row filters undone, any alpha blended onto white, and the RGB pixels recompressed
 * as a zlib stream for FlateDecode. Each step returns null on failure, so the caller can leave the
 * image out.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talroria.Edge.Printing;

/// <summary>Bild zur Einbettung in ein PDF (als DCTDecode bzw. FlateDecode).</summary>
public sealed record EmbeddableImage(
    int Width,
    int Height,
    string ColorSpace,
    int BitsPerComponent,
    string Filter,
    byte[] Stream)
{
    /// <summary>A PDF page drawn as a form XObject instead of a raster (letterhead backgrounds).</summary>
    public PdfForm? Form { get; init; }

    /// <summary>Wraps a loaded PDF page so the canvas draws it as a form at its own point size.</summary>
    public static EmbeddableImage FromPdf(PdfForm form) =>
        new(Math.Max(1, (int)Math.Round(form.WidthPt)), Math.Max(1, (int)Math.Round(form.HeightPt)), "/DeviceRGB", 8, "", Array.Empty<byte>()) { Form = form };
}

public static class ImageEmbed
{
    /// <summary>
    /// One client is shared by all calls, with a 3-second timeout; each request is also capped at 3
    /// seconds through a linked token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>Lädt die Bilddaten aus data: oder http(s)://.</summary>
    public static async Task<byte[]?> ResolveBytesAsync(string src, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(src)) return null;
        src = src.Trim();
        try
        {
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Splits at the first comma. For example, "data:image/png;base64,iVBOR" gives meta
                // "data:image/png;base64" and the payload after the comma.
                var comma = src.IndexOf(',');
                if (comma < 0) return null;
                var meta = src[..comma];
                var body = src[(comma + 1)..];
                // "base64" anywhere in the meta part selects base64 decoding; otherwise the body
                // is percent-decoded and encoded as UTF-8. Invalid base64 throws, and the catch
                // turns that into null.
                return meta.Contains("base64", StringComparison.OrdinalIgnoreCase)
                    ? Convert.FromBase64String(body)
                    : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(body));
            }
            if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The download stops on whichever comes first: the caller's cancellation or the
                // 3-second timer.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(3));
                return await Http.GetByteArrayAsync(src, cts.Token);
            }
        }
        catch (Exception) { /* kaputt / unerreichbar → Bild wird weggelassen */ }
        // Sources with other schemes, such as relative paths, also end here.
        return null;
    }

    /// <summary>Erkennt JPEG und PNG; sonstiges/defektes → null.</summary>
    public static EmbeddableImage? Decode(byte[] bytes)
    {
        try
        {
            // Only the first two bytes are compared: FF D8 starts a JPEG, and 0x89 'P' starts the
            // PNG signature.
            if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8) return DecodeJpeg(bytes);
            if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50) return DecodePng(bytes);
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>JPEG ist direkt über DCTDecode einbettbar — nur den SOFn-Block auslesen.</summary>
    private static EmbeddableImage? DecodeJpeg(byte[] b)
    {
        // Scanning starts after the 2-byte start marker; the loop bound keeps b[i + 9] in range.
        var i = 2;
        while (i + 9 < b.Length)
        {
            // Bytes other than 0xFF are skipped one at a time until the next marker.
            if (b[i] != 0xFF) { i++; continue; }
            var marker = b[i + 1];
            // SOF0–3, 5–7, 9–11, 13–15 (ohne 0xC4, 0xC8, 0xCC)
            if (marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                // An SOF segment holds marker (2 bytes), length (2), precision (1), height (2),
                // width (2) and component count (1), hence offsets 5, 7 and 9.
                var height = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan()[(i + 5) ..]);
                var width = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan()[(i + 7) ..]);
                var comps = b[i + 9];
                // One component maps to gray and four to CMYK; every other count is treated as
                // RGB.
                var cs = comps switch { 1 => "/DeviceGray", 4 => "/DeviceCMYK", _ => "/DeviceRGB" };
                return new EmbeddableImage(width, height, cs, 8, "/DCTDecode", b);
            }
            if (i + 3 >= b.Length) break;
            // The length field counts itself but not the 2 marker bytes, so the next marker lies 2
            // + segLen further on.
            var segLen = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan()[(i + 2) ..]);
            i += 2 + segLen;
        }
        return null;
    }

    /// <summary>
    /// PNG muss zu Flate-RGB werden; Alpha (Avatare, Logos) wird auf Weiß überblendet, sonst zeigt
    /// das PDF Schwarz statt transparent.
    /// </summary>
    private static EmbeddableImage? DecodePng(byte[] b)
    {
        var width = 0;
        var height = 0;
        var bitDepth = 0;
        var colorType = 0;
        using var idat = new MemoryStream();

        // Skips the 8-byte signature; each chunk is a 4-byte length, a 4-byte type, the data and a
        // 4-byte CRC, which is not checked.
        var p = 8;
        while (p + 8 <= b.Length)
        {
            var len = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan()[p ..]);
            var type = Encoding.ASCII.GetString(b, p + 4, 4);
            var data = p + 8;
            if (type == "IHDR")
            {
                width = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan()[data ..]);
                height = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan()[(data + 4) ..]);
                bitDepth = b[data + 8];
                colorType = b[data + 9];
            }
            else if (type == "IDAT") idat.Write(b, data, len);
            else if (type == "IEND") break;
            // Moves past the data and the trailing CRC.
            p = data + len + 4;
        }

        if (width <= 0 || height <= 0 || bitDepth != 8) return null;
        if (colorType is not (2 or 6)) return null;          // Palette/Gray-PNG nicht unterstützt

        // Color type 6 carries an alpha byte per pixel, so it has 4 channels; type 2 has 3.
        var channels = colorType == 6 ? 4 : 3;
        // Jede Zeile: 1 Filterbyte + width * channels Bytes
        var expected = (long)height * ((long)width * channels + 1);
        // The exact inflated size is known in advance. For example, 100×50 RGB gives 50 × (300 +
        // 1) = 15050 bytes; oversized images are rejected before any inflating.
        if (expected > Array.MaxLength) return null;
        var stride = width * channels;
        var raw = idat.ToArray();
        using var inflated = new MemoryStream();
        // DeflateStream reads raw deflate, so the 2-byte zlib header is skipped and the trailing
        // checksum is never checked.
        using (var z = new DeflateStream(new MemoryStream(raw, 2, raw.Length - 2), CompressionMode.Decompress))
        {
            var buffer = new byte[81920];
            int n;
            while ((n = z.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Inflating stops as soon as the output would pass the expected size, which bounds
                // memory use.
                if (inflated.Length + n > expected) return null;
                inflated.Write(buffer, 0, n);
            }
        }
        if (inflated.Length != expected) return null;

        var unfiltered = Unfilter(inflated.ToArray(), width, height, channels, stride);

        // RGB ohne Alpha, gegen Weiß überblendet
        var rgb = new byte[width * height * 3];
        var o = 0;
        for (var px = 0; px < width * height; px++)
        {
            var s = px * channels;
            if (channels == 4)
            {
                // Blends with a = alpha/255. For example, red 200 at alpha 128: 200·0.502 +
                // 255·0.498 ≈ 227.4, which the cast truncates to 227.
                var a = unfiltered[s + 3] / 255.0;
                rgb[o++] = (byte)(unfiltered[s] * a + 255 * (1 - a));
                rgb[o++] = (byte)(unfiltered[s + 1] * a + 255 * (1 - a));
                rgb[o++] = (byte)(unfiltered[s + 2] * a + 255 * (1 - a));
            }
            else
            {
                rgb[o++] = unfiltered[s];
                rgb[o++] = unfiltered[s + 1];
                rgb[o++] = unfiltered[s + 2];
            }
        }

        using var deflated = new MemoryStream();
        // leaveOpen keeps the target stream usable after disposal, and disposal writes the final
        // deflate block, so ToArray must come after this block.
        using (var z = new DeflateStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(rgb, 0, rgb.Length);

        // FlateDecode braucht einen zlib-Header (0x78 0x9C) + Adler-32.
        var deflateBytes = deflated.ToArray();
        // Adds 2 header bytes in front and a 4-byte big-endian Adler-32 of the uncompressed RGB
        // data at the end.
        var zlibbed = new byte[deflateBytes.Length + 6];
        zlibbed[0] = 0x78;
        zlibbed[1] = 0x9C;
        Array.Copy(deflateBytes, 0, zlibbed, 2, deflateBytes.Length);
        BinaryPrimitives.WriteUInt32BigEndian(zlibbed.AsSpan()[(zlibbed.Length - 4) ..], Adler32(rgb));
        return new EmbeddableImage(width, height, "/DeviceRGB", 8, "/FlateDecode", zlibbed);
    }

    /// <summary>PNG-Zeilenfilter rückgängig machen {0 None,1 Sub,2 Up,3 Average,4 Paeth}.</summary>
    private static byte[] Unfilter(byte[] f, int width, int height, int channels, int stride)
    {
        // Each row starts with a filter byte that picks how its bytes are rebuilt from the left
        // byte (one pixel back), the byte above and the upper-left byte. The first row sees a
        // zeroed previous row, and unknown filter values act as None.
        var dst = new byte[height * stride];
        var prev = new byte[stride];
        var pos = 0;
        for (var y = 0; y < height; y++)
        {
            var filter = f[pos++];
            var cur = new byte[stride];
            for (var x = 0; x < stride; x++)
            {
                var raw = f[pos++];
                var left = x >= channels ? cur[x - channels] : 0;
                var up = prev[x];
                var upLeft = x >= channels ? prev[x - channels] : 0;
                int recon = filter switch
                {
                    1 => raw + left,
                    2 => raw + up,
                    3 => raw + (left + up) / 2,
                    4 => raw + Paeth(left, up, upLeft),
                    _ => raw,
                };
                // Masking keeps the sum modulo 256, as the PNG filters require.
                cur[x] = (byte)(recon & 0xFF);
            }
            Array.Copy(cur, 0, dst, y * stride, stride);
            prev = cur;
        }
        return dst;
    }

    /// <summary>
    /// Returns the neighbor closest to a + b − c; ties prefer a, then b. For example, a=10, b=20,
    /// c=15 gives p=15 and distances 5, 5, 0, so c is returned.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    /// <summary>
    /// a sums the bytes plus 1 and b sums the running a values, both modulo 65521; an empty input
    /// gives 1.
    /// </summary>
    private static uint Adler32(byte[] data)
    {
        const uint mod = 65521;
        uint a = 1, b = 0;
        foreach (var v in data) { a = (a + v) % mod; b = (b + a) % mod; }
        return (b << 16) | a;
    }
}
