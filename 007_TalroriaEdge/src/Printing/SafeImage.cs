/*
 * Checks an uploaded picture in stages and returns either a freshly encoded copy or a message the
 * customer can read. Process runs the cheap byte checks first: size, Sniff's signature test,
 * LooksLikeMarkup and HasTrailingData. It then reads the header through SKCodec, so oversized
 * dimensions are refused before any pixels are allocated. Next it decodes one bitmap, turns it
 * upright with ApplyOrigin and scales it twice with Fit. Both bitmaps go through Jpeg, and the
 * result carries the full picture, the thumbnail, their sizes and a SHA-256 of the full JPEG.
 */
namespace Talroria.Edge.Printing;

using System.Security.Cryptography;
using SkiaSharp;

/// <summary>
/// THE ONLY place a customer picture is decoded. It sniffs the real signature, refuses markup,
/// trailing data and oversized images, then re-encodes a fresh JPEG. Nothing from the upload is
/// stored or copied; re-encoding drops every hidden payload or script.
/// </summary>
public static class SafeImage
{
    /// <summary>Everything the customer may send, shared by the wire limit and the decoder.</summary>
    public const int MaxUploadBytes = 2 * 1024 * 1024;
    /// <summary>Largest side kept; phone screens are 1080 px, so 1200 leaves headroom.</summary>
    public const int MaxFullPx = 1200;
    public const int ThumbPx = 200;
    /// <summary>Pixel-bomb guards.</summary>
    public const int MaxSourceSidePx = 8000;
    /// <summary>
    /// Pixel-count cap applied alongside the per-side cap: 8000 x 5000 = 40,000,000 passes, while
    /// 8000 x 8000 = 64,000,000 is refused even though each side is within 8000.
    /// </summary>
    public const long MaxSourcePixels = 40_000_000;

    /// <summary>
    /// Returns null with a message in error on every refusal, or the image with error left null;
    /// error is cleared first so it is null on success.
    /// </summary>
    public static SanitizedImage? Process(byte[] bytes, out string? error)
    {
        error = null;
        if (bytes is null || bytes.Length == 0) { error = "Choose a picture to upload."; return null; }
        if (bytes.Length > MaxUploadBytes) { error = "That picture is larger than 2 MB. Choose a smaller one."; return null; }

        var kind = Sniff(bytes);
        if (kind is null) { error = LooksLikeMarkup(bytes)
            ? "That file is not a picture (SVG, HTML and script files are not accepted). Use a PNG, JPEG or WebP picture."
            : "Use a PNG, JPEG or WebP picture."; return null; }
        // Markup is refused even behind a valid signature, because the marker search covers every
        // byte of the file, not just the header.
        if (LooksLikeMarkup(bytes)) { error = "That picture contains script or markup and was refused."; return null; }
        if (HasTrailingData(bytes, kind)) { error = "That picture has extra data hidden after the image and was refused. Re-save it from a photo editor and try again."; return null; }

        try
        {
            // The codec decodes exactly one frame, so scripts and appended archives simply never
            // reach the output.
            using var data = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(data);
            // SKCodec.Create returns null for data it cannot recognise; that is reported as
            // damage, since Sniff has already matched a known signature.
            if (codec is null) { error = "That picture could not be read. It may be damaged."; return null; }

            // codec.Info comes from the header, so these limits apply before SKBitmap.Decode
            // allocates pixel memory; the product is taken in long.
            var info = codec.Info;
            if (info.Width <= 0 || info.Height <= 0 || info.Width > MaxSourceSidePx || info.Height > MaxSourceSidePx
                || (long)info.Width * info.Height > MaxSourcePixels) { error = "That picture is too large in pixels. Use one smaller than 8000 x 8000."; return null; }

            using var raw = SKBitmap.Decode(codec, new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            if (raw is null) { error = "That picture could not be read. It may be damaged."; return null; }

            // Orientation is applied once, before scaling, so the full picture and the thumbnail
            // are both upright and share one aspect ratio.
            using var oriented = ApplyOrigin(raw, codec.EncodedOrigin);
            using var full = Fit(oriented, MaxFullPx);
            using var thumb = Fit(oriented, ThumbPx);
            // The full picture is encoded at quality 85 and the thumbnail at 78; a full JPEG over
            // MaxUploadBytes is encoded once more at 60, with no further retry.
            var jpeg = Jpeg(full, 85);
            var jpegThumb = Jpeg(thumb, 78);
            if (jpeg.Length > MaxUploadBytes) jpeg = Jpeg(full, 60);

            return new SanitizedImage(jpeg, full.Width, full.Height, jpegThumb, thumb.Width, thumb.Height,
                Convert.ToHexString(SHA256.HashData(jpeg)).ToLowerInvariant());
        }
        catch (Exception)
        {
            // Never echo the codec exception; it can carry more detail than a customer needs.
            error = "That picture could not be read. It may be damaged.";
            return null;
        }
    }

    /// <summary>
    /// Recognises the PNG 8-byte signature, the JPEG start-of-image marker followed by FF, or a
    /// RIFF header whose bytes 8 to 11 read WEBP; returns the kind string that HasTrailingData
    /// switches on, or null.
    /// </summary>
    public static string? Sniff(byte[] b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return "png";
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpeg";
        if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "webp";
        return null;
    }

    private static readonly string[] MarkupMarkers = ["<svg", "<script", "<html", "<?php", "<!doctype", "<iframe", "<object", "<embed", "javascript:", "onerror=", "onload=", "<?xml"];

    public static bool LooksLikeMarkup(byte[] b)
    {
        // Latin1 maps each byte to exactly one char, so every byte is searched and no byte
        // sequence can fail to decode.
        var text = System.Text.Encoding.Latin1.GetString(b);
        return MarkupMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the container has extra bytes past its declared end. A real file ends exactly
    /// where the decoder stops, which is what lets us re-encode cleanly later.
    /// </summary>
    private static bool HasTrailingData(byte[] b, string kind)
    {
        switch (kind)
        {
            case "png":
                // Chunks start after the 8-byte signature; each is a 4-byte big-endian length, a
                // 4-byte type, the data and a 4-byte CRC, hence the extra 12.
                int pos = 8;
                while (pos + 12 <= b.Length)
                {
                    long len = (uint)(b[pos] << 24 | b[pos + 1] << 16 | b[pos + 2] << 8 | b[pos + 3]);
                    var type = System.Text.Encoding.ASCII.GetString(b, pos + 4, 4);
                    long next = pos + 12 + len;
                    // A chunk claiming to run past the end stops the walk with false, and the
                    // codec then accepts or rejects the file.
                    if (len < 0 || next > b.Length) return false;
                    // Only IEND decides: if its 12 bytes end at offset 1000 in a 1000-byte file
                    // nothing trails, while a 1010-byte file returns true.
                    if (type == "IEND") return next < b.Length;
                    pos = (int)next;
                }
                return false;
            case "jpeg":
                int end = b.Length;
                while (end > 2 && b[end - 1] == 0) end--;
                // Trailing zero bytes are trimmed, then the file must end with the FF D9
                // end-of-image marker: ... FF D9 00 00 passes, ... FF D9 12 34 is refused.
                return !(end >= 2 && b[end - 2] == 0xFF && b[end - 1] == 0xD9);
            case "webp":
                // The RIFF size at bytes 4 to 7 is little-endian and excludes the 8-byte RIFF
                // header, so a field of 1000 declares 1008 bytes and a 1010-byte upload is
                // refused.
                long declared = (uint)(b[4] | b[5] << 8 | b[6] << 16 | b[7] << 24) + 8;
                return declared < b.Length;
        }
        return false;
    }

    /// <summary>
    /// Always returns a new bitmap, even for TopLeft via Copy, so the caller can dispose both raw
    /// and the result independently.
    /// </summary>
    private static SKBitmap ApplyOrigin(SKBitmap src, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft) return src.Copy();

        // The four 90-degree orientations swap the sides: a 4000 x 3000 source with RightTop
        // becomes a 3000 x 4000 bitmap.
        var swap = origin is SKEncodedOrigin.LeftBottom or SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.RightTop;
        int w = swap ? src.Height : src.Width;
        int h = swap ? src.Width : src.Height;
        var dst = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight: canvas.Translate(w, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: canvas.Translate(w, h); canvas.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft: canvas.Translate(0, h); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop: canvas.Scale(-1, 1); canvas.RotateDegrees(90); canvas.Scale(1, 1); break;
            // Translating and then rotating sends a source point (x, y) to (w - y, x), so the
            // source's top-left corner lands at the top-right.
            case SKEncodedOrigin.RightTop: canvas.Translate(w, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: canvas.Translate(w, h); canvas.Scale(-1, 1); canvas.RotateDegrees(-90); canvas.Scale(1, 1); break;
            case SKEncodedOrigin.LeftBottom: canvas.Translate(0, h); canvas.RotateDegrees(-90); break;
        }
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }

    private static SKBitmap Fit(SKBitmap src, int maxPx)
    {
        // Only shrinks, since scale is capped at 1. A 4000 x 3000 picture becomes 1200 x 900 at
        // MaxFullPx (scale 0.3) and 200 x 150 at ThumbPx; an 800 x 600 picture keeps its size as
        // the full image.
        var scale = Math.Min(1d, (double)maxPx / Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)Math.Round(src.Width * scale));
        int h = Math.Max(1, (int)Math.Round(src.Height * scale));
        // The target is opaque and cleared to white, so transparent areas of a PNG or WebP come
        // out white, as JPEG has no alpha.
        var dst = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.White);
        using var img = SKImage.FromBitmap(src);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(img, new SKRect(0, 0, w, h), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
        return dst;
    }

    private static byte[] Jpeg(SKBitmap bmp, int quality)
    {
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }
}
