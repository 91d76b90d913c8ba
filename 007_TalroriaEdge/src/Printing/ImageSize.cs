using System;
using System.Buffers.Binary;

namespace Talroria.Edge.Printing;

/// <summary>
/// Bildgröße direkt aus den Daten lesen, damit das HTML das Bild im richtigen Verhältnis erhält
/// {width:Wmm; height:Hmm}.
/// </summary>
public static class ImageSize
{
    /// <summary>Decodiert eine base64-data:-URI zu Bytes, sonst null.</summary>
    public static byte[]? FromDataUri(string? src)
    {
        if (string.IsNullOrWhiteSpace(src) || !src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        var comma = src.IndexOf(',');
        if (comma < 0) return null;
        var meta = src[..comma];
        if (!meta.Contains("base64", StringComparison.OrdinalIgnoreCase)) return null;
        try { return Convert.FromBase64String(src[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>px-Breite/Höhe (PNG: IHDR; JPEG: SOFn; sonst (0,0)).</summary>
    public static (int W, int H) Of(byte[]? b)
    {
        if (b == null || b.Length < 24) return (0, 0);

        // PNG: "\x89PNG" ... IHDR bei Offset 16
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return ((int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan()[16..]),
                    (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan()[20..]));

        // JPEG: FFD8 ... SOFn (ohne FF01/FFD0-D7) enthält {H,W}
        if (b[0] == 0xFF && b[1] == 0xD8)
        {
            int i = 2;
            while (i + 9 < b.Length)
            {
                if (b[i] != 0xFF) { i++; continue; }
                var marker = b[i + 1];
                if (marker is 0x01 or 0xD8 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                var segLen = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan()[(i + 2)..]);
                if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                    return ((int)BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan()[(i + 7)..]),
                            (int)BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan()[(i + 5)..]));
                i += 2 + segLen;
            }
        }
        return (0, 0);
    }

    /// <summary>Zielhöhe in mm zur gegebenen Breite einer data:-Bild-URI; 0 wenn nicht bestimmbar.</summary>
    public static double HeightMm(string? dataUri, double widthMm, double maxMm)
    {
        var (w, h) = Of(FromDataUri(dataUri));
        if (w <= 0 || h <= 0) return 0;
        return Math.Round(Math.Min(maxMm, widthMm * h / w), 2);
    }
}
