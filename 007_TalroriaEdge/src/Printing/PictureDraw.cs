namespace Talroria.Edge.Printing;

/// <summary>
/// Picture layers onto a print surface. An <c>itemImage</c> with no picture still shows the grey
/// placeholder.
/// </summary>
internal static class PictureDraw
{
    /// <summary>
    /// Light grey fill for a picture slot with nothing in it; the two lines drawn over it use the
    /// darker PlaceholderLine.
    /// </summary>
    internal static readonly Rgb PlaceholderFill = new(0.945, 0.953, 0.961); // slate-100
    internal static readonly Rgb PlaceholderLine = new(0.78, 0.80, 0.82);

    /// <summary>
    /// The binding counts as an item picture when it ends in "itemImage" or is exactly
    /// "item.image"; null is never one. Matching is case-sensitive.
    /// </summary>
    internal static bool IsItemPicture(string? binding) =>
        binding is not null
        && (binding.EndsWith("itemImage", StringComparison.Ordinal) || binding == "item.image");

    /// <summary>
    /// Draws <paramref name="img"/> into the box (points). A <c>cover</c> fit fills the box and is
    /// clipped to it; a rounded element is clipped to its rounded box. A <c>contain</c> fit fits the
    /// whole image, <c>stretch</c> fills the box.
    /// Nothing to draw when there is no image and <paramref name="placeholder"/> is off.
    /// </summary>
    internal static void Draw(
        PdfCanvas c, double x, double y, double w, double h,
        EmbeddableImage? img, string? fit, double radiusPt, bool placeholder)
    {
        if (w <= 0 || h <= 0)
            return;

        if (img is null)
        {
            if (placeholder)
                Placeholder(c, x, y, w, h, radiusPt);
            return;
        }

        // Any fit value other than "contain" or "cover", null included, is treated as "stretch".
        fit = fit is "contain" or "cover" ? fit : "stretch";
        var rounded = radiusPt > 0.01;

        // Where the art actually lands: centred, filling the box for "cover"
        // (the overspill is clipped), shrunk to the box for "contain", or
        // stretched to the box for "stretch".
        var dx = x; var dy = y; var dw = w; var dh = h;
        // A zero width or height would divide by zero in the scale, so such an image is stretched
        // to the box.
        if (fit != "stretch" && img.Width > 0 && img.Height > 0)
        {
            // Example: a 100×50 image in an 80×80 box scales by 0.8 for contain (80×40, centred 20
            // pt down) and by 1.6 for cover (160×80, starting 40 pt left of the box).
            var s = fit == "contain"
                ? Math.Min(w / img.Width, h / img.Height)
                : Math.Max(w / img.Width, h / img.Height);
            dw = img.Width * s;
            dh = img.Height * s;
            dx = x + (w - dw) / 2;
            dy = y + (h - dh) / 2;
        }

        // A contain or stretch image never leaves the box, so it only needs a clip when the
        // corners are rounded.
        var clip = rounded || fit == "cover";
        if (clip)
        {
            if (rounded) c.BeginRoundClip(x, y, w, h, radiusPt);
            else c.BeginScope(1, (x, y, w, h));
        }

        c.DrawImage(dx, dy, dw, dh, img);

        // Closes the scope opened above; the begin and end calls must stay paired.
        if (clip) c.EndScope();
    }

    private static void Placeholder(PdfCanvas c, double x, double y, double w, double h, double radiusPt)
    {
        if (radiusPt > 0.01)
        {
            c.BeginRoundClip(x, y, w, h, radiusPt);
            c.FillRect(x, y, w, h, PlaceholderFill);
            c.EndScope();
        }
        else
        {
            c.FillRect(x, y, w, h, PlaceholderFill);
        }
        // Two diagonals from 28% to 72% of the box form an X centred in it. They are drawn after
        // the rounded clip ends, so they are not clipped.
        c.StrokeLine(x + w * 0.28, y + h * 0.28, x + w * 0.72, y + h * 0.72, PlaceholderLine, 0.6, null);
        c.StrokeLine(x + w * 0.28, y + h * 0.72, x + w * 0.72, y + h * 0.28, PlaceholderLine, 0.6, null);
    }

    /// <summary>
    /// The picture's corner radius (points), from its JSON (<c>{"rounded": 0..50}</c>
    /// millimetres, or <c>true</c> → 2 mm). 0 if absent.
    /// </summary>
    internal static double RadiusPt(System.Text.Json.JsonElement el)
    {
        // Gives 0 mm when the key is missing, and also when it holds false, null, a string or any
        // other non-number.
        if (!el.TryGetProperty("rounded", out var r)) return 0;
        // 2.8346… is 72/25.4, points per millimetre, so 10 mm becomes about 28.35 pt. The true
        // value, 5.669… pt, is exactly 2 mm.
        return r.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => Math.Clamp(r.GetDouble(), 0, 50) * 2.834645669291339,
            System.Text.Json.JsonValueKind.True => 5.669291338582678,
            _ => 0,
        };
    }
}
