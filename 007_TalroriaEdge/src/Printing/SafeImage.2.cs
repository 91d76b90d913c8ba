using SkiaSharp;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// A picture a customer uploads: its full-size print version and its small
/// thumbnail, each a clean re-encode of the picture the customer chose.
/// </summary>
public sealed record SanitizedImage(
    byte[] Full,   int Width,  int Height,
    byte[] Thumb,  int ThumbWidth, int ThumbHeight,
    string Sha256);  // of the Full rendition

/// <summary>
/// Customer pictures, processed by allow-list.
///
/// The uploaded bytes are decoded and then re-encoded as fresh JPEGs. The result is
/// therefore a new picture: any polyglot contents the customer smuggled into the
/// upload are gone, because they existed only in the original bytes.
///
/// Only PNG, JPEG and WebP are accepted; the output is always JPEG. Nothing the
/// customer supplies is used as a path, a name or part of a file name.
/// </summary>
public static class SafeImage
{
    /// <summary>
    /// This is 2,097,152 bytes. It caps the upload and is also the target size for the re-encoded
    /// full picture.
    /// </summary>
    public const int MaxUploadBytes = 2 * 1024 * 1024;
    public const int MaxFullPx      = 1200;
    public const int ThumbPx        = 200;

    /// <summary>
    /// The largest side of an accepted picture. The declared size is validated before
    /// decoding (this extent and <see cref="MaxSourcePixels"/>), so the decode never
    /// allocates more than a legitimate picture needs.
    /// </summary>
    public const int MaxSourceSidePx = 8000;

    /// <summary>Total-pixel bound on the declared size.</summary>
    public const long MaxSourcePixels = 8000L * 5000L;

    /// <summary>
    /// Process an upload. Returns null and sets <paramref name="error"/> for anything
    /// that is not exactly what it claims to be.
    /// </summary>
    public static SanitizedImage? Process(byte[] bytes, out string? error)
    {
        error = null;
        if (bytes is null || bytes.Length == 0)
        { error = "Choose a picture to upload."; return null; }
        if (bytes.Length > MaxUploadBytes)
        { error = "That picture is larger than 2 MB. Choose a smaller one."; return null; }

        var kind = Sniff(bytes);
        if (kind is null)
        {
            // This runs only to choose the wording of the error. The upload is refused either way.
            error = LooksLikeMarkup(bytes)
                ? "That file is not a picture (SVG, HTML and script files are not accepted). Use a PNG, JPEG or WebP picture."
                : "Use a PNG, JPEG or WebP picture.";
            return null;
        }
        // A real image header does not clear the file. The markup scan covers every byte, so a
        // PNG, JPEG or WebP holding any marker text is refused, even when the text is inside image
        // data.
        if (LooksLikeMarkup(bytes))
        { error = "That picture contains script or markup and was refused."; return null; }
        // This depends on kind from Sniff, because each format finds its own end in a different
        // way.
        if (HasTrailingData(bytes, kind))
        { error = "That picture has extra data hidden after the image and was refused. Re-save it from a photo editor and try again."; return null; }

        try
        {
            using var data = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(data);
            if (codec is null) { error = "That picture could not be read. It may be damaged."; return null; }

            // The header size is checked before any pixels exist. The pixel cap is 8000 x 5000 =
            // 40,000,000 pixels, which is about 160 MB at four bytes per Rgba8888 pixel. A square
            // 8000 x 8000 passes the side check but fails this one.
            var info = codec.Info;
            // The declared size is checked BEFORE Decode() below, because Decode() is
            // what allocates the pixel buffer and runs the codec.
            if (info.Width <= 0 || info.Height <= 0
                || info.Width > MaxSourceSidePx || info.Height > MaxSourceSidePx
                || (long)info.Width * info.Height > MaxSourcePixels)
            { error = "That picture is too large in pixels. Use one smaller than 8000 x 8000."; return null; }

            using var src = SKBitmap.Decode(codec, new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            if (src is null) { error = "That picture could not be read. It may be damaged."; return null; }

            // Orientation comes before fitting, so the stored width and height describe the
            // upright picture.
            using var oriented = ApplyOrigin(src, codec.EncodedOrigin);
            using var full = Fit(oriented, MaxFullPx);
            // The thumbnail is fitted from the oriented source, not from full, so it is resampled
            // only once.
            using var thumb = Fit(oriented, ThumbPx);

            var fullBytes = Jpeg(full, 85);
            var thumbBytes = Jpeg(thumb, 78);
            // There is only one retry. The quality-60 result is kept whatever its size.
            if (fullBytes.Length > MaxUploadBytes)   // a busy picture can overshoot; step down once
                fullBytes = Jpeg(full, 60);

            // The hash is of fullBytes, the re-encoded picture, not the upload. It is 64 lowercase
            // hex characters.
            return new SanitizedImage(
                fullBytes, full.Width, full.Height,
                thumbBytes, thumb.Width, thumb.Height,
                Convert.ToHexString(SHA256.HashData(fullBytes)).ToLowerInvariant());
        }
        catch (Exception)
        {
            error = "That picture could not be read. It may be damaged.";
            return null;
        }
    }

    /// <summary>What the FILE'S BYTES say it is, independent of its name.</summary>
    public static string? Sniff(byte[] b)
    {
        // This is the full 8-byte PNG signature.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return "png";
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpeg";
        // "RIFF" is at offset 0 and "WEBP" at offset 8. Bytes 4 to 7 are the size used by
        // HasTrailingData.
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
            && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return "webp";
        return null;
    }

    /// <summary>Markup markers anywhere in the file (no regex over it).</summary>
    public static bool LooksLikeMarkup(byte[] b)
    {
        // Latin1 maps each byte to exactly one char, so any byte sequence converts without error.
        // Up to 2 MB is searched as text.
        var head = Encoding.Latin1.GetString(b);
        foreach (var marker in MarkupMarkers)
            if (head.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static readonly string[] MarkupMarkers =
    {
        "<svg", "<script", "<html", "<?php", "<!doctype", "<iframe",
        "<object", "<embed", "javascript:", "onerror=", "onload=", "<?xml"
    };

    /// <summary>
    /// Bytes after the image's own end marker. Decoders read only up to that marker, so
    /// anything after it is invisible to the re-encode yet could be served as a second
    /// polyglot identity if the original bytes were ever returned. JPEG (FFD9), PNG (IEND
    /// chunk) and WebP (its declared size vs. the file) have end markers the file itself
    /// declares, so a trailing tail is unambiguous and refused. Nothing here comes from
    /// the customer's filename.
    /// </summary>
    static bool HasTrailingData(byte[] b, string? kind)
    {
        switch (kind)
        {
            case "jpeg":
                // Scan back over padding zeros to the last real byte.
                var end = b.Length;
                while (end > 2 && b[end - 1] == 0) end--;
                // JPEG must end in FFD9 once trailing zero bytes are skipped. Zero padding after
                // the marker is allowed. Any other tail is refused.
                return !(b[end - 2] == 0xFF && b[end - 1] == 0xD9);
            case "png":
            {
                // Walk chunks from the signature; the first IEND is the real end. Any
                // byte after it is hidden data the re-encode drops.
                var pos = 8;
                while (pos + 12 <= b.Length)
                {
                    long length = (long)b[pos] << 24 | (long)b[pos + 1] << 16 | (long)b[pos + 2] << 8 | b[pos + 3];
                    var type = Encoding.ASCII.GetString(b, pos + 4, 4);
                    long next = pos + 12 + length;     // length + type + crc
                    // A chunk length that runs past the file is not counted as trailing data. That
                    // file is left for the decoder to accept or reject.
                    if (length < 0 || next > b.Length) return false;
                    // Only the first IEND counts. Anything after it, even one byte, is refused.
                    if (type == "IEND") return next < b.Length;
                    pos = (int)next;
                }
                return false;
            }
            case "webp":
            {
                // RIFF size is little-endian at offset 4 and counts from byte 8.
                long declared = (b[4] | b[5] << 8 | b[6] << 16 | (long)b[7] << 24) + 8;
                return declared < b.Length;
            }
            default:
                return false;
        }
    }

    /// <summary>EXIF orientation: the file's <i>bits</i> must match how the owner sees them.</summary>
    static SKBitmap ApplyOrigin(SKBitmap src, SKEncodedOrigin origin)
    {
        // A copy is returned even when nothing turns. The caller disposes the result and src
        // separately, so returning src would dispose it twice.
        if (origin == SKEncodedOrigin.TopLeft) return src.Copy();
        bool rotates = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
                                or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        // The four 90-degree origins swap width and height.
        int w = rotates ? src.Height : src.Width;
        int h = rotates ? src.Width  : src.Height;
        var dst = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                canvas.Translate(w, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight:
                canvas.Translate(w, h); canvas.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Translate(0, h); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop:
                canvas.Scale(-1, 1); canvas.RotateDegrees(90); canvas.Scale(1, 1); break;
            case SKEncodedOrigin.RightTop:
                canvas.Translate(w, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom:
                canvas.Translate(w, h); canvas.Scale(-1, 1); canvas.RotateDegrees(-90); canvas.Scale(1, 1); break;
            case SKEncodedOrigin.LeftBottom:
                canvas.Translate(0, h); canvas.RotateDegrees(-90); break;
        }
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }

    /// <summary>Fit within a square, never enlarging, flattened onto white (no transparency prints).</summary>
    static SKBitmap Fit(SKBitmap src, int maxPx)
    {
        // The long side is scaled to maxPx and never enlarged. For example, 4000 x 3000 at 1200
        // gives scale 0.3 and 1200 x 900. At 200 it gives 200 x 150. An 800 x 600 picture stays
        // 800 x 600.
        double scale = Math.Min(1.0, (double)maxPx / Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)Math.Round(src.Width * scale));
        int h = Math.Max(1, (int)Math.Round(src.Height * scale));
        // Opaque over a white clear, so transparent areas print as white.
        var dst = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.White);
        using var img = SKImage.FromBitmap(src);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(img, new SKRect(0, 0, w, h),
            new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
        return dst;
    }

    static byte[] Jpeg(SKBitmap bmp, int quality)
    {
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }
}
