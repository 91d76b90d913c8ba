using System.Linq;
using System.Text;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// The bridge between the print project's design (millimetres, origin top-left of the
/// page, Y down) and the media (native label) grid in printer dots. Rotation, per-printer
/// offsets, fitting and "this element doesn't fit" warnings all happen here.
///
/// Template page axes map to the media grid by the printer's Rotation (clockwise):
/// 0: same; 90: page-right is media-down; 180: both flip; 270: page-left is media-down.
/// </summary>
internal sealed class LabelCanvas
{
    public PrinterProfile P { get; }
    public PrintPlan Plan { get; }
    public double Dpm { get; }                 // dots per mm
    public int Rot { get; }                    // 0/90/180/270
    public int MediaW { get; }                 // dots, label width along media X
    public int MediaH { get; }
    public int DesignW { get; }               // dots, page width in template space
    public int DesignH { get; }
    public List<string> Warnings { get; }

    public LabelCanvas(PrintPlan plan, PrinterProfile p, List<string> warnings)
    {
        P = p;
        Plan = plan;
        // At 203 dpi this gives about 7.99 dots per mm, so a 50 mm label is 400 dots.
        Dpm = p.Dpi / 25.4;
        Rot = p.Rotation;
        Warnings = warnings;
        MediaW = (int)Math.Round(p.LabelWidthMm * Dpm);
        MediaH = (int)Math.Round(p.LabelHeightMm * Dpm);
        DesignW = (int)Math.Round(plan.WidthMm * Dpm);
        DesignH = (int)Math.Round(plan.HeightMm * Dpm);

        // A template that doesn't match the printer's label size is still printed,
        // placed at the top-left, and a warning says so.
        bool rotated = Rot is 90 or 270;
        double pageW = rotated ? plan.HeightMm : plan.WidthMm;
        double pageH = rotated ? plan.WidthMm : plan.HeightMm;
        if (Math.Abs(pageW - p.LabelWidthMm) > 0.6 || Math.Abs(pageH - p.LabelHeightMm) > 0.6)
            warnings.Add($"The label template is {plan.WidthMm:0.#} x {plan.HeightMm:0.#} mm but the printer profile is {p.LabelWidthMm:0.#} x {p.LabelHeightMm:0.#} mm" + (rotated ? " (rotated)" : "") + "; the design is placed at the top-left, not scaled.");
    }

    /// <summary>Millimetres to dots.</summary>
    public int D(double mm) => (int)Math.Round(mm * Dpm);

    /// <summary>An item's rectangle in the page's own mm space, in dots.</summary>
    public Rect DesignRect(PlanItem it) => new(D(it.X), D(it.Y), Math.Max(1, D(it.W)), Math.Max(1, D(it.H)));

    /// <summary>
    /// Maps a rectangle from page (template) dot coordinates to media (native label) dot
    /// coordinates and adds the per-printer offsets. The offset moves every element the
    /// same way, so inter-element spacing is unchanged.
    /// </summary>
    public Rect ToMedia(Rect r)
    {
        // Rotation swaps the page's width and height on the media grid. Example at 90: a 10x4 dot
        // box at page (2,3) on a page 50 dots high lands at (50-7, 2) = (43,2), 4x10 dots. Any Rot
        // other than 90, 180 or 270 is treated as 0.
        Rect m = Rot switch
        {
            90 => new Rect(DesignH - (r.Y + r.H), r.X, r.H, r.W),
            180 => new Rect(DesignW - (r.X + r.W), DesignH - (r.Y + r.H), r.W, r.H),
            270 => new Rect(r.Y, DesignW - (r.X + r.W), r.H, r.W),
            _ => r
        };
        int x = m.X + D(P.OffsetXMm);
        int y = m.Y + D(P.OffsetYMm);
        // Only negative results are clamped, so an offset can still push an element past the right
        // or bottom edge with no warning.
        if (x < 0 || y < 0)
        {
            Warnings.Add("A label offset moved an element past the label edge; it was kept on the label.");
            x = Math.Max(0, x);
            y = Math.Max(0, y);
        }
        // The width and height come from the rotated rectangle; only the position is changed by
        // the offsets.
        return m with { X = x, Y = y };
    }

    /// <summary>
    /// The media-grid pixel origin for commands that position an element by its top-left
    /// origin in that element's own (pre-rotated) space, e.g. TSPL BITMAP/TEXT. For a
    /// rotated label this is not the label's own top-left corner; it's the corner the
    /// element's anchor lands on after the printer rotates it.
    /// </summary>
    public (int X, int Y) TsplOrigin(Rect media) => Rot switch
    {
        90 => (media.X + media.W, media.Y),
        180 => (media.X + media.W, media.Y + media.H),
        270 => (media.X, media.Y + media.H),
        _ => (media.X, media.Y)
    };

    // -------- text lanes (smart-fit) --------

    /// <summary>
    /// Where a text item may lay its line horizontally: anchored left, right or centred by
    /// where it sits on the page, and widened to the free strip between the page margin and
    /// the neighbouring items that share its vertical band.
    /// </summary>
    public (Anchor Anchor, int X0, int X1) TextRoom(PlanItem it)
    {
        double cx = it.X + (it.W / 2);
        // Centred needs the item's middle within 1.2 mm of the page middle and the item not
        // hugging the left edge. Right needs the middle past 62% of the width and the right edge
        // within 4 mm of the page edge.
        var anchor = Math.Abs(cx - (Plan.WidthMm / 2)) < 1.2 && it.X > 1 ? Anchor.Center
                   : cx > Plan.WidthMm * 0.62 && it.X + it.W > Plan.WidthMm - 4 ? Anchor.Right
                   : Anchor.Left;
        // Strip between the side margin and the nearest, side-by-side unit columns that
        // share this one's vertical band.
        double lo = 0.4;
        double hi = Plan.WidthMm - 0.4;
        foreach (var o in Plan.Items)
        {
            if (ReferenceEquals(o, it) || o.Kind is not ("text" or "barcode" or "image")) continue;
            double vOverlap = Math.Min(it.Y + it.H, o.Y + o.H) - Math.Max(it.Y, o.Y);
            // A neighbour counts only if it shares at least 35% of the shorter height. The 0.1 mm
            // floor stops a zero-height item from matching everything.
            if (vOverlap < 0.35 * Math.Min(it.H, Math.Max(o.H, 0.1))) continue;
            // The 0.05 mm slack lets items that just touch count as side by side. The 0.5 mm gap
            // keeps text from running into the neighbour.
            if (o.X >= it.X + it.W - 0.05) hi = Math.Min(hi, o.X - 0.5);
            else if (o.X + o.W <= it.X + 0.05) lo = Math.Max(lo, o.X + o.W + 0.5);
        }
        // The item's own box is always inside the room, even when a neighbour overlaps it.
        lo = Math.Min(lo, it.X);
        hi = Math.Max(hi, it.X + it.W);
        if (anchor == Anchor.Left) return (anchor, D(it.X), D(hi));
        if (anchor == Anchor.Right) return (anchor, D(lo), D(it.X + it.W));
        // A centred line takes the narrower side twice so it stays centred on the item. Example:
        // cx=30, lo=10, hi=45 gives 30 +/- 15.
        double half = Math.Min(cx - lo, hi - cx);
        return (anchor, D(cx - half), D(cx + half));
    }

    /// <summary>Left edge (design dots) for an element whose own text box is <paramref name="widthDots"/> wide.</summary>
    public int PlaceX(PlanItem it, (Anchor Anchor, int X0, int X1) room, int widthDots) => room.Anchor switch
    {
        Anchor.Right => room.X1 - widthDots,
        Anchor.Center => (room.X0 + room.X1 - widthDots) / 2,
        _ => room.X0
    };

    /// <summary>The text height in dots for the item's point size, with a small floor.</summary>
    public int TargetHeightDots(PlanItem it) => Math.Max(8, (int)Math.Round(it.SizePt * P.Dpi / 72.0 * 1.0));

    // -------- graphics (one-bit mask, media grid) --------

    /// <summary>
    /// Renders a text item to a media-grid mask. Text wider than its room steps down in
    /// size (not below 14 dots); if it still doesn't fit it is cut off and a warning says so.
    /// </summary>
    public (MonoBitmap Mask, Rect Media) Graphic(PlanItem it, (Anchor Anchor, int X0, int X1) room)
    {
        // The 16-dot floor keeps a very thin room from cropping text down to almost nothing.
        int avail = Math.Max(16, room.X1 - room.X0);
        int h = TargetHeightDots(it);
        var bmp = RasterText.Render(it.Text, h, it.Bold, it.Rtl);
        while (bmp.Width > avail && h > 14)
        {
            // Each step shrinks the text by 10%. The 14-dot floor ends the loop even when the text
            // never fits.
            h = Math.Max(14, (int)(h * 0.9));
            bmp = RasterText.Render(it.Text, h, it.Bold, it.Rtl);
        }
        if (bmp.Width > avail)
        {
            Warnings.Add($"The text \"{(it.Text.Length > 20 ? it.Text[..20] + "..." : it.Text)}\" is longer than its space on the label and was cut off.");
            bmp = RasterText.Crop(bmp, avail);
        }

        // The text is centred vertically in its box. If the text is taller than the box it starts
        // at the box top rather than above it.
        var design = new Rect(PlaceX(it, room, bmp.Width), D(it.Y) + Math.Max(0, (D(it.H) - bmp.Height) / 2), bmp.Width, bmp.Height);
        // Rot/90 gives the number of quarter turns. The rectangle is mapped from the unrotated
        // design box, so its width and height end up swapped to match the rotated mask.
        return (bmp.Rotate(Rot / 90), ToMedia(design));
    }

    /// <summary>The solid (black) pixels of an image item, scaled to fit its box, rotated
    /// and placed on the media grid.</summary>
    public (MonoBitmap Mask, Rect Media) ImageBitmap(PlanItem it)
    {
        var design = DesignRect(it);
        var src = it.Bitmap!;
        // Scaling keeps the aspect ratio and fits the image inside the box. Sampling is
        // nearest-neighbour, so only black source pixels become black.
        double scale = Math.Min((double)design.W / src.Width, (double)design.H / src.Height);
        int w = Math.Max(1, (int)(src.Width * scale));
        int h = Math.Max(1, (int)(src.Height * scale));
        var resized = new MonoBitmap(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (src[(int)(x / scale), (int)(y / scale)]) resized[x, y] = true;
        // The image is centred across its box but kept to the top of the box.
        return (resized.Rotate(Rot / 90), ToMedia(new Rect(design.X + (design.W - w) / 2, design.Y, w, h)));
    }

    // -------- barcodes --------

    public sealed record BarPlace(BarSpec Spec, int Module, Rect Media, int BarHeight);

    /// <summary>Sizes and places a barcode inside its box: a 2D symbol is centred in the
    /// box; 1D bars are centred across the box width and take the box height.</summary>
    public BarPlace PlaceBarcode(PlanItem it)
    {
        var spec = BarcodeSupport.Prepare(it.BarType, it.Text);
        var design = DesignRect(it);
        int module = BarcodeSupport.ModuleDots(spec, design.W, design.H, P, Warnings);
        Rect media;
        int barHeight = 0;
        if (spec.Is2D)
        {
            var m = BarcodeSupport.Modules(spec.Type, spec.Payload);
            int w = m.GetLength(0) * module;
            int h = m.GetLength(1) * module;
            // Only the height is checked against the quiet zone; the width is not checked here.
            if (h + 2 * spec.QuietModules * module > design.H)
                Warnings.Add(BarcodeSupport.Label(spec.Type) + " '" + Short(spec.Payload) + "' does not fit the height of its box with a quiet zone; widen or heighten the box.");
            media = new Rect(design.X + (design.W - w) / 2, design.Y + Math.Max(0, (design.H - h) / 2), w, h);
        }
        else
        {
            int len = spec.Modules * module;
            // 1D bars fill the box height, with at least 8 dots. barHeight stays 0 for 2D symbols.
            barHeight = Math.Max(8, design.H);
            // A symbol wider than its box gets a negative offset and spills out on both sides.
            media = new Rect(design.X + (design.W - len) / 2, design.Y, len, barHeight);
        }
        return new(spec, module, ToMedia(media), barHeight);
    }

    public static string Short(string s) => s.Length <= 24 ? s : s[..24] + "...";

    /// <summary>Upper-case hex of a byte run.</summary>
    public static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (var x in b) sb.Append(x.ToString("X2"));
        return sb.ToString();
    }

    /// <summary>True when every character is printable ASCII.</summary>
    public static bool NativeAscii(string s) => s.All(c => c >= 32 && c <= 126);

    /// <summary>How a text item's line is aligned and positioned horizontally.</summary>
    public enum Anchor
    {
        Left, Right, Center
    }
}
