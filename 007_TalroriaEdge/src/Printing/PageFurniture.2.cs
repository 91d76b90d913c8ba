/*
 * Reads page decoration settings from the layout JSON and company data, computes their geometry in
 * millimetres, and draws them on a PdfCanvas in points. For the background, ReadBackground parses
 * the settings, Place turns them into y-down rectangles in mm, and DrawBackground converts those
 * to y-up points and draws them inside an opacity scope. The watermark is read and drawn in one
 * call and shrunk to fit the page diagonal. ReadStationery decides whether header and footer bands
 * are reserved and whether company identity is hidden, and IsCompanyIdentity marks the layout
 * elements that setting applies to. Str and Num return null for missing or wrong-typed properties,
 * so each setting falls back to its default.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Talroria.Edge.Printing;

/// <summary>
/// Background image, the text watermark and the branded-stationery band.
/// All three sit outside the layout grid.
/// </summary>
internal static class PageFurniture
{
    /// <summary>
    /// Points per millimetre, which is 72 points per inch divided by 25.4 mm per inch.
    /// </summary>
    internal const double MmToPt = 2.834645669291339;

    /// <summary>Page-resource keys for the stationery header and footer images.</summary>
    internal const string HeaderKey = " stationery-header";
    internal const string FooterKey = " stationery-footer";

    /// Convert a configured length to mm ("cm", "in"; anything else is already mm).
    internal static double ToMm(double v, string unit) => unit switch
    {
        "cm" => v * 10,
        "in" => v * 25.4,
        _    => v,
    };

    /// Applies-Pages filter shared by background/watermark/header/footer.
    internal static bool AppliesTo(string pages, int pageIndex) => pages switch
    {
        "first"    => pageIndex == 0,
        "notFirst" => pageIndex > 0,
        _          => true,
    };

    // ---- Background image -------------------------------------------------

    /// How a background image is scaled and positioned across the whole page.
    internal readonly record struct Background(
        string Fit,     // cover | contain | stretch | center | tile
        double XMm,
        double YMm,
        double ScalePct,   // 5..400
        double OpacityPct, // 0..100, default 100
        string Pages);     // all | first | notFirst

    /// <summary>
    /// A missing or non-object "background" gives a full-page stretch at 100% scale and opacity.
    /// Scale and opacity are clamped, but fit and pages are passed through as is; Place treats an
    /// unknown fit as stretch, and AppliesTo treats unknown pages as every page.
    /// </summary>
    internal static Background ReadBackground(JsonElement layout)
    {
        if (layout.TryGetProperty("background", out var bg) && bg.ValueKind == JsonValueKind.Object)
        {
            var fit = Str(bg, "fit") ?? "stretch";
            var x = Num(bg, "x") ?? 0; var y = Num(bg, "y") ?? 0;
            var scale = Math.Clamp(Num(bg, "scale") ?? 100, 5, 400);
            var opacity = Math.Clamp(Num(bg, "opacity") ?? 100, 0, 100);
            var pages = Str(bg, "pages") ?? "all";
            return new Background(fit, x, y, scale, opacity, pages);
        }
        return new Background("stretch", 0, 0, 100, 100, "all");
    }

    /// Image top-left (mm, page coords, y-down) + drawn size, and the extra
    /// tiled instances for Tile. Non-tile fits are centred on the page before
    /// the X/Y offsets are applied.
    internal static List<(double x, double y, double w, double h)> Place(
        Background s, double pageWMm, double pageHMm, int imgWpx, int imgHpx)
    {
        var result = new List<(double x, double y, double w, double h)>();
        // A returned empty list makes DrawBackground draw nothing.
        if (imgWpx <= 0 || imgHpx <= 0) return result;
        // Pixels are taken at 96 per inch, so 960 px is 254 mm.
        var nativeW = imgWpx * 25.4 / 96;
        var nativeH = imgHpx * 25.4 / 96;
        double cellW, cellH;
        switch (s.Fit)
        {
            case "contain":
            {
                // The smaller ratio keeps the whole image on the page. On a 210×297 mm page, a
                // 254×127 mm image gets k = min(0.827, 2.34) and is drawn at 210×105 mm.
                var k = Math.Min(pageWMm / nativeW, pageHMm / nativeH);
                cellW = nativeW * k; cellH = nativeH * k; break;
            }
            case "cover":
            {
                // The larger ratio fills the page and lets the image overflow. The same image gets
                // k = 2.34 and is drawn at about 594×297 mm.
                var k = Math.Max(pageWMm / nativeW, pageHMm / nativeH);
                cellW = nativeW * k; cellH = nativeH * k; break;
            }
            case "center":
            case "tile":
                cellW = nativeW; cellH = nativeH; break;
            default: // stretch
                cellW = pageWMm; cellH = pageHMm; break;
        }
        // Scale is applied after the fit. The 1 mm floor keeps the tile step positive, so the
        // tiling loops always advance.
        cellW = Math.Max(1, cellW * s.ScalePct / 100);
        cellH = Math.Max(1, cellH * s.ScalePct / 100);
        if (s.Fit == "tile")
        {
            // Tile does NOT get the center anchor: the grid is offset from the
            // page's top-left corner.
            var x0 = s.XMm - Math.Ceiling(s.XMm / cellW + 1) * cellW;
            var y0 = s.YMm - Math.Ceiling(s.YMm / cellH + 1) * cellH;
            // Both loops stop at 400 rectangles, whatever the tile and page sizes.
            for (var y = y0; y < pageHMm && result.Count < 400; y += cellH)
                for (var x = x0; x < pageWMm && result.Count < 400; x += cellW)
                {
                    // Skips tiles that lie wholly above or left of the page.
                    if (x + cellW > 0 && y + cellH > 0) result.Add((x, y, cellW, cellH));
                }
            return result;
        }
        // Centres the image on the page, then shifts it by the configured offsets.
        result.Add(((pageWMm - cellW) / 2 + s.XMm, (pageHMm - cellH) / 2 + s.YMm, cellW, cellH));
        return result;
    }

    internal static void DrawBackground(PdfCanvas c, double pageWPt, double pageHPt, Background s, EmbeddableImage img)
    {
        // Place works in mm, so the page size is converted from points, and each returned
        // rectangle is converted back.
        var placements = Place(s, pageWPt / MmToPt, pageHPt / MmToPt, img.Width, img.Height);
        if (placements.Count == 0) return;
        // Opens a scope at the configured opacity, with the full page rectangle as its second
        // argument.
        c.BeginScope(s.OpacityPct / 100,
            (0, 0, pageWPt, pageHPt));
        foreach (var (x, y, w, h) in placements)
            c.DrawImage(x * MmToPt, pageHPt - (y + h) * MmToPt, w * MmToPt, h * MmToPt, img);
        c.EndScope();
    }

    // ---- Watermark --------------------------------------------------------

    /// The watermark's Applies-Pages value, or null when the layout has no watermark.
    internal static string? WatermarkPages(JsonElement layout)
    {
        // A null result means the layout has no watermark object.
        if (!layout.TryGetProperty("watermark", out var w) || w.ValueKind != JsonValueKind.Object) return null;
        return Str(w, "pages") ?? "all";
    }

    /// Centred, rotated text, scaled down to fit within the page diagonal.
    internal static void DrawWatermark(PdfCanvas c, JsonElement layout, double pageWPt, double pageHPt)
    {
        if (!layout.TryGetProperty("watermark", out var w) || w.ValueKind != JsonValueKind.Object) return;
        var text = Str(w, "text");
        // Empty or whitespace text draws no watermark at all.
        if (string.IsNullOrWhiteSpace(text)) return;
        var size = Math.Clamp(Num(w, "size") ?? 72, 8, 400);
        var angle = Math.Clamp(Num(w, "angle") ?? 45, -90, 90);
        var opacity = Math.Clamp(Num(w, "opacity") ?? 15, 1, 100);
        var color = Rgb.Parse(Str(w, "color")) ?? new Rgb(0.5, 0.5, 0.5);

        // Allows 85% of the page diagonal. For a 595×842 pt page the diagonal is about 1031, so
        // the limit is about 876 pt.
        var maxWidth = Math.Sqrt(pageWPt * pageWPt + pageHPt * pageHPt) * 0.85;
        var width = c.TextWidthPt(text, size);
        // Shrinks the font size by the same ratio the text is too wide, on the basis that text
        // width scales linearly with size.
        if (width > maxWidth && width > 0) { size *= maxWidth / width; width = maxWidth; }

        c.BeginScope(opacity / 100, null);
        // Text is then placed relative to the page centre. Starting half the width to its left
        // centres the line horizontally, and the y offset of 0.35 × size shifts it vertically.
        c.RotateAbout(pageWPt / 2, pageHPt / 2, angle);
        c.Text(-width / 2, -size * 0.35, width + 1, text, size, color, bold: true);
        c.EndScope();
    }

    // ---- Stationery band --------------------------------------------------

    internal readonly record struct Stationery(
        bool Active,
        string Mode,       // "none" | "created" | "preprinted"
        double HeaderMm,
        double FooterMm,
        string HeaderPages,
        bool HasHeader,
        bool HasFooter,
        bool HideIdentity) // company.stationeryHideIdentity != "false"

    {
        /// <summary>
        /// An inactive value with no bands and nothing hidden.
        /// </summary>
        public static readonly Stationery None = new(false, "none", 0, 0, "all", false, false, false);
    }

    internal static Stationery ReadStationery(JsonElement layout, TemplateData data)
    {
        // Reads a company value as an invariant-culture number. A missing, unparsable or negative
        // value becomes 0.
        double N(string k)
        {
            var v = data.Resolve("company." + k)?.ToString();
            return double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? Math.Max(0, d) : 0;
        }
        // A layout setting of "stationery": "none" overrides all company settings.
        if (Str(layout, "stationery") == "none") return Stationery.None;
        var mode = data.Resolve("company.stationeryMode")?.ToString() ?? "none";
        if (string.IsNullOrWhiteSpace(mode)) mode = "none";
        if (mode == "none") return Stationery.None;
        var hasHeader = !string.IsNullOrEmpty(data.Resolve("company.headerImage")?.ToString());
        var hasFooter = !string.IsNullOrEmpty(data.Resolve("company.footerImage")?.ToString());
        // Identity is hidden unless the value is exactly the string "false".
        var hide = data.Resolve("company.stationeryHideIdentity")?.ToString() != "false";
        // Preprinted stationery draws no images but still reserves the bands
        // and hides the company identity.
        var headerPages = data.Resolve("company.stationeryHeaderPages")?.ToString() == "first" ? "first" : "all";
        if (mode == "preprinted")
            return new Stationery(true, mode, N("stationeryHeaderMm"), N("stationeryFooterMm"),
                headerPages, false, false, HideIdentity: true);
        // Any mode other than "none" or "preprinted" needs at least one image, or no bands are
        // reserved.
        if (!hasHeader && !hasFooter) return Stationery.None;
        return new Stationery(true, mode, N("stationeryHeaderMm"), N("stationeryFooterMm"),
            headerPages, hasHeader, hasFooter, HideIdentity: hasHeader && hide);
    }

    private static readonly HashSet<string> IdentityFields = new(StringComparer.Ordinal)
    {
        "name", "nameAr", "legalName", "address", "phone", "email", "website",
        "logo", "headerImage", "footerImage",
    };

    internal static bool IsCompanyIdentity(JsonElement el)
    {
        var b = Str(el, "binding");
        // "company." is 8 characters long, so the length check ensures a field name follows it.
        // "company.phone" matches, but "company.phoneAlt" does not.
        return b != null && b.Length > 8 && b.StartsWith("company.", StringComparison.Ordinal)
            && IdentityFields.Contains(b[8..]);
    }

    /// Configured height, else an aspect-preserving default:
    /// min(70mm, pageWidthMm x imgHeightPx/imgWidthPx); 0 without an image.
    internal static double ImageHeightMm(double configuredMm, EmbeddableImage? img, double pageWMm)
    {
        // With no configured height, a 210 mm page with a 2000×500 px image gives 52.5 mm, and a
        // square image is capped at 70 mm.
        if (configuredMm > 0) return configuredMm;
        if (img == null || img.Width <= 0) return 0;
        return Math.Min(70, pageWMm * img.Height / img.Width);
    }

    internal static void DrawStationeryImage(PdfCanvas c, EmbeddableImage img, double pageWPt, double pageHPt, double hMm, bool atTop)
    {
        var hPt = hMm * MmToPt;
        // The image spans the full page width. At the top, its bottom edge sits hPt below the top
        // edge in y-up coordinates.
        c.DrawImage(0, atTop ? pageHPt - hPt : 0, pageWPt, hPt, img);
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value.
    /// </summary>
    private static string? Str(JsonElement e, string prop)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static double? Num(JsonElement e, string prop)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;
}
