/*
 * Works out the decorations printed around a document's content, all in millimetres until drawing
 * converts to points. PickBackground chooses the background source and settings for the page's
 * paper, ReadBackgroundSettings normalises them, and Place turns them into image cells that
 * DrawBackground draws clipped and faded. DrawWatermark draws one rotated line of text, shrunk to
 * fit the page diagonal. ReadStationery reads letterhead settings from the company record for each
 * render; callers then use AppliesTo, ImageHeightMm and DrawStationeryImage to reserve and fill
 * header and footer bands. The Str and Num helpers return null for a missing or wrongly typed
 * property, and every setting then falls back to a default.
 */
using System.Globalization;
using System.Text.Json;

namespace Talroria.Edge.Printing;

/// Page furniture: the paper background, the watermark and the letterhead
/// (stationery). Units are millimetres; page geometry converts to points at
/// draw time.
internal static class PageFurniture
{
    /// <summary>
    /// 72 points per inch over 25.4 mm per inch, about 2.835; an A4 width of 210mm becomes about
    /// 595.3pt.
    /// </summary>
    internal const double MmToPt = 72.0 / 25.4;

    internal const string HeaderKey = " stationery-header";
    internal const string FooterKey = " stationery-footer";

    /// True when the element is bound to one of the company's identity
    /// fields (company.name, company.address, company.logo, ...), the only
    /// ones stationery hides.
    internal static bool IsCompanyIdentity(JsonElement el)
    {
        // The length test ensures something follows the eight-character "company." prefix, so
        // "company.logo" yields "logo" while "company." alone is rejected.
        var b = Str(el, "binding");
        return b is { Length: > 8 } && b.StartsWith("company.", StringComparison.Ordinal) &&
               IdentityFields.Contains(b[8..]);
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "company.Name" is not treated as identity.
    /// </summary>
    private static readonly HashSet<string> IdentityFields = new(StringComparer.Ordinal)
    {
        "name", "nameAr", "legalName", "address", "phone", "email", "website", "logo", "headerImage", "footerImage",
    };

    /// Named sheet sizes in mm. A sheet matches in either orientation,
    /// within 1.5mm.
    internal static readonly (string Guide, double WMm, double HMm)[] Sheets =
    [
        ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210), ("A6", 105, 148),
        ("B5", 176, 250), ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6),
    ];

    /// Every furniture key this PAPER answers to, best first: its sheet
    /// name, a roll key ("roll" + narrow side) for paper up to 120mm wide,
    /// then an exact "WxH" signature.
    internal static List<string> PaperKeys(double wMm, double hMm)
    {
        // Worked keys: 210x297 gives ["A4", "210x297"]; 105x148 gives ["A6", "roll105",
        // "105x148"]; Letter gives ["Letter", "216x279"]. Math.Round here rounds halves to even,
        // so 58.5 becomes 58.
        var keys = new List<string>();
        foreach (var (guide, gw, gh) in Sheets)
        {
            if ((Math.Abs(wMm - gw) <= 1.5 && Math.Abs(hMm - gh) <= 1.5) ||
                (Math.Abs(wMm - gh) <= 1.5 && Math.Abs(hMm - gw) <= 1.5))
                keys.Add(guide);
        }
        // The roll key uses the narrow side whichever way the page is turned, so 200x80 also gives
        // "roll80".
        if (Math.Min(wMm, hMm) <= 120)
            keys.Add("roll" + Math.Round(Math.Min(wMm, hMm)).ToString(CultureInfo.InvariantCulture));
        keys.Add(Math.Round(wMm).ToString(CultureInfo.InvariantCulture) + "x" +
                 Math.Round(hMm).ToString(CultureInfo.InvariantCulture));
        return keys;
    }

    /// A variant decides HOW it looks. It decides FOR WHICH PAPER only when
    /// those settings carry a background — a bare paper option ("Black
    /// paper", dark print colours, no backgroundImage) restyles without
    /// stripping the page under the artwork.
    internal static BackgroundPick PickBackground(JsonElement layout, double pageWMm, double pageHMm)
    {
        var keys = PaperKeys(pageWMm, pageHMm);
        // Variant array order sets priority, not key order: the first variant whose paper matches
        // any key, ignoring case, and that has an image or PDF wins.
        if (layout.TryGetProperty("backgroundVariants", out var variants) && variants.ValueKind == JsonValueKind.Array)
            foreach (var v in variants.EnumerateArray())
            {
                var paper = Str(v, "paper");
                if (paper is null || !keys.Contains(paper, StringComparer.OrdinalIgnoreCase)) continue;
                var img = Str(v, "pageBackgroundImage");
                var pdf = Str(v, "pageBackgroundPdf");
                // A variant with neither source never claims the paper, so a styling-only variant
                // falls through to the layout's own background.
                if (string.IsNullOrEmpty(img) && string.IsNullOrEmpty(pdf)) continue;
                // A variant without its own settings object borrows the layout's default settings.
                var settings = v.TryGetProperty("background", out var vb) && vb.ValueKind == JsonValueKind.Object
                    ? vb : DefaultSettings(layout);
                // A fractional pdfPage is truncated by the cast, so 2.7 becomes page 2; a missing
                // one means page 1.
                return new BackgroundPick(img, pdf, (int)(Num(v, "pdfPage") ?? 1), settings, paper);
            }
        // No variant matched. Variant is null, and Image and Pdf may both be null when the layout
        // has no background.
        return new BackgroundPick(
            Str(layout, "pageBackgroundImage"),
            Str(layout, "pageBackgroundPdf"),
            (int)(Num(layout, "backgroundPdfPage") ?? 1),
            DefaultSettings(layout),
            null);
    }

    internal readonly record struct BackgroundPick(
        string? Image, string? Pdf, int PdfPage, JsonElement Settings, string? Variant);

    /// <summary>
    /// Without an object this returns a default JsonElement, whose Undefined kind makes
    /// ReadBackgroundSettings use its built-in defaults.
    /// </summary>
    private static JsonElement DefaultSettings(JsonElement layout) =>
        layout.TryGetProperty("background", out var b) && b.ValueKind == JsonValueKind.Object ? b : default;

    internal readonly record struct Background(
        string Fit, double XMm, double YMm, double ScalePct, double OpacityPct, string Pages);

    internal static Background ReadBackground(JsonElement layout) => ReadBackgroundSettings(DefaultSettings(layout));

    internal static Background ReadBackgroundSettings(JsonElement b)
    {
        // Scale is held to 5–400% and opacity to 0–100%. Offsets are not limited, and an unknown
        // fit is drawn as stretch by Place's default branch.
        if (b.ValueKind != JsonValueKind.Object)
            return new Background("stretch", 0, 0, 100, 100, "all");
        return new Background(
            Str(b, "fit") ?? "stretch",
            Num(b, "x") ?? 0, Num(b, "y") ?? 0,
            Math.Clamp(Num(b, "scale") ?? 100, 5, 400),
            Math.Clamp(Num(b, "opacity") ?? 100, 0, 100),
            Str(b, "pages") ?? "all");
    }

    /// The image's cells on the page, in mm (top-left origin, like the
    /// layout). stretch fills, contain fits (gutters), cover crops, center
    /// keeps 1:1, tile repeats. scale then resizes, x/y offset from center.
    internal static List<(double X, double Y, double W, double H)> Place(
        Background s, double pageWMm, double pageHMm, int imgWpx, int imgHpx)
    {
        var cells = new List<(double, double, double, double)>();
        if (imgWpx <= 0 || imgHpx <= 0) return cells;
        // Pixels convert to mm at 96 per inch, so 960px is 254mm.
        var natW = imgWpx * 25.4 / 96.0;
        var natH = imgHpx * 25.4 / 96.0;
        double w, h;
        switch (s.Fit)
        {
            case "contain":
                // For a 960x480px image (254x127mm) on A4, contain uses k = min(0.827, 2.339) =
                // 0.827 to give 210x105mm; cover uses 2.339 to give about 594x297mm, cropped by
                // the page clip.
                var k = Math.Min(pageWMm / natW, pageHMm / natH);
                (w, h) = (natW * k, natH * k);
                break;
            case "cover":
                var k2 = Math.Max(pageWMm / natW, pageHMm / natH);
                (w, h) = (natW * k2, natH * k2);
                break;
            case "center":
            case "tile":
                (w, h) = (natW, natH);
                break;
            default:
                (w, h) = (pageWMm, pageHMm);
                break;
        }
        // The 1mm floor keeps the tile loop's step positive however small the image is scaled.
        w = Math.Max(1, w * s.ScalePct / 100);
        h = Math.Max(1, h * s.ScalePct / 100);
        if (s.Fit == "tile")
        {
            // The start is at least one cell before the page edge and lines up with the offset.
            // With w=50 and x=20, ceil(0.4+1)=2 gives -80. The -80 cell is skipped because it ends
            // at -30, so cells start at -30, 20, 70 and so on.
            var startX = s.XMm - Math.Ceiling(s.XMm / w + 1) * w;
            var startY = s.YMm - Math.Ceiling(s.YMm / h + 1) * h;
            // Tiling stops at 400 cells, which bounds work for small tiles on large pages.
            for (var y = startY; y < pageHMm && cells.Count < 400; y += h)
                for (var x = startX; x < pageWMm && cells.Count < 400; x += w)
                    if (x + w > 0 && y + h > 0) cells.Add((x, y, w, h));
            return cells;
        }
        // Single cell: centred on the page, then shifted by x right and y down.
        cells.Add(((pageWMm - w) / 2 + s.XMm, (pageHMm - h) / 2 + s.YMm, w, h));
        return cells;
    }

    /// Draws the picture UNDER the content, clipped to the page.
    internal static void DrawBackground(PdfCanvas c, double pageWPt, double pageHPt, Background s, EmbeddableImage img)
    {
        // Page size goes back to mm because Place works in mm; a zero-sized image yields no cells
        // and draws nothing.
        var cells = Place(s, pageWPt / MmToPt, pageHPt / MmToPt, img.Width, img.Height);
        if (cells.Count == 0) return;
        // Opacity and the page clip apply to every tile until EndScope, so the two calls must stay
        // paired.
        c.BeginScope(s.OpacityPct / 100, (0, 0, pageWPt, pageHPt));
        foreach (var (x, y, w, h) in cells)
            c.DrawImage(x * MmToPt, pageHPt - (y + h) * MmToPt, w * MmToPt, h * MmToPt, img);
        c.EndScope();
    }

    /// The pages the watermark prints on, or null when there is none.
    internal static string? WatermarkPages(JsonElement layout)
    {
        // A missing watermark object returns null; an object without "pages" prints on every page.
        if (!layout.TryGetProperty("watermark", out var w) || w.ValueKind != JsonValueKind.Object) return null;
        return Str(w, "pages") ?? "all";
    }

    /// Diagonal watermark. A text longer than 85% of the page diagonal is
    /// shrunk so it does not run past the paper edge.
    internal static void DrawWatermark(PdfCanvas c, JsonElement layout, double pageWPt, double pageHPt,
        TemplateData? data = null)
    {
        if (!layout.TryGetProperty("watermark", out var w) || w.ValueKind != JsonValueKind.Object) return;
        var binding = Str(w, "binding");
        // When a binding is set and data exists, the bound value is used even if it resolves to
        // nothing, and the drawing is skipped rather than using the fixed text.
        var text = binding is { Length: > 0 } && data is not null
            ? data.Resolve(binding)?.ToString()
            : Str(w, "text");
        if (string.IsNullOrWhiteSpace(text)) return;
        var size = Math.Clamp(Num(w, "size") ?? 72, 8, 400);
        var angle = Math.Clamp(Num(w, "angle") ?? 45, -90, 90);
        var opacity = Math.Clamp(Num(w, "opacity") ?? 15, 1, 100);
        var color = Rgb.Parse(Str(w, "color")) ?? new Rgb(0.5, 0.5, 0.5);
        // On A4 (595.3x841.9pt) the diagonal is about 1031pt, so the reach is about 876pt. A
        // 1200pt-wide string at size 72 drops to about 52.6, because width scales with size.
        var reach = Math.Sqrt(pageWPt * pageWPt + pageHPt * pageHPt) * 0.85;
        var width = c.TextWidthPt(text, size, false, false, true);
        if (width > reach && width > 0)
        {
            size *= reach / width;
            width = reach;
        }
        c.BeginScope(opacity / 100, null);
        // Rotates about the page centre.
        c.RotateAbout(pageWPt / 2, pageHPt / 2, angle);
        // Minus half the width centres the string on the pivot, and lowering it by 35% of the size
        // roughly centres the glyphs vertically.
        c.Text(-width / 2, -size * 0.35, width + 1, text, size, color, true, "left", false, true);
        c.EndScope();
    }

    /// The ways stationery can be set up, read once per render. A
    /// stationery field always comes from the person's own company record
    /// (data, not template) — an unbound or empty one is a setup choice.
    internal readonly record struct Stationery(bool Active, string Mode, double HeaderMm, double FooterMm,
        string HeaderPages, bool HasHeader, bool HasFooter, bool HideIdentity)
    {
        public static readonly Stationery None = new(false, "none", 0, 0, "all", false, false, false);
    }

    internal static Stationery ReadStationery(JsonElement layout, TemplateData data)
    {
        // "none" on the layout turns it off outright; otherwise the
        // company's setup decides mode and band heights.
        if (Str(layout, "stationery") == "none") return Stationery.None;
        // A missing or non-numeric value gives 0, and a negative one is raised to 0.
        double CompanyMm(string key)
        {
            var raw = data.Resolve("company." + key)?.ToString();
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? Math.Max(0, v) : 0d;
        }
        var mode = data.Resolve("company.stationeryMode")?.ToString();
        // A blank mode counts as "none".
        if (string.IsNullOrWhiteSpace(mode)) mode = "none";
        if (mode == "none") return Stationery.None;
        var hasHeader = !string.IsNullOrEmpty(data.Resolve("company.headerImage")?.ToString());
        var hasFooter = !string.IsNullOrEmpty(data.Resolve("company.footerImage")?.ToString());
        // Only the exact string "false" turns hiding off; a missing value keeps identity hidden.
        var hide = data.Resolve("company.stationeryHideIdentity")?.ToString() != "false";
        // Default all: a header only reaching page 1 would print a
        // multi-page report's letterhead once and never again.
        var hp = data.Resolve("company.stationeryHeaderPages")?.ToString() == "first" ? "first" : "all";
        // Preprinted: the paper already carries the design — band heights
        // only, nothing drawn, identity hidden.
        if (mode == "preprinted")
            return new Stationery(true, mode, CompanyMm("stationeryHeaderMm"),
                CompanyMm("stationeryFooterMm"), hp, false, false, true);
        // An image mode with no images is treated as off, so its band heights are not reserved.
        if (!hasHeader && !hasFooter) return Stationery.None;
        // Identity is hidden only when a header image is there to replace it.
        return new Stationery(true, mode, CompanyMm("stationeryHeaderMm"),
            CompanyMm("stationeryFooterMm"), hp, hasHeader, hasFooter, hasHeader && hide);
    }

    /// Which pages a piece prints on: "all", "first" (page 1 only) or
    /// "notFirst" (every later page).
    internal static bool AppliesTo(string? pages, int pageIndex) => pages switch
    {
        "first" => pageIndex == 0,
        "notFirst" => pageIndex > 0,
        _ => true,
    };

    /// Natural height when none is configured: keep the image's aspect at
    /// page width, at most 70mm.
    internal static double ImageHeightMm(double configuredMm, EmbeddableImage? img, double pageWMm)
    {
        // A configured height of zero or less falls back to the image. For a 2000x400px image on
        // 210mm paper this gives 42mm, while 1000x800px would give 168mm, capped at 70.
        if (configuredMm > 0) return configuredMm;
        if (img is null || img.Width <= 0) return 0;
        return Math.Min(70, pageWMm * img.Height / img.Width);
    }

    /// One image per band: page width, given height, at the top or bottom.
    internal static void DrawStationeryImage(PdfCanvas c, EmbeddableImage img,
        double pageWPt, double pageHPt, double hMm, bool atTop)
    {
        // In PDF's bottom-up coordinates a top band starts at pageH − hPt and a bottom band starts
        // at 0.
        var hPt = hMm * MmToPt;
        c.DrawImage(0, atTop ? pageHPt - hPt : 0, pageWPt, hPt, img);
    }

    /// <summary>
    /// A wrongly typed value is ignored, so "scale":"50" as a string counts as missing and its
    /// default applies.
    /// </summary>
    private static string? Str(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static double? Num(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : null;

    /// A value into mm; an unknown unit is taken as mm.
    internal static double ToMm(double v, string unit) => unit switch
    {
        "cm" => v * 10,
        "in" => v * 25.4,
        _ => v,
    };
}
