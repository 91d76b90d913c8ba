/*
 * Turns a print design into the colours and rule settings the renderers draw with, and makes one
 * such look current while a document is drawn. For resolves a GaragePrintDesigns entry by parsing
 * its hex colours and mapping its caption and table-head styles to fills and text colours. The
 * classic design maps to the fixed Classic palette instead. Use stores the look in a per-thread
 * slot that Current reads, and disposing the returned Scope puts back the previous value.
 * DrawStrip reads Current, so it belongs inside the Use scope of the document being drawn.
 */
namespace Talroria.Edge.Printing;

// The look of one print design: its paper, its ink, and the accent the design picked.
// The Classic look is the original black-and-white bill.

/// <summary>
/// One design's resolved palette. Classic reproduces the original look; every other design
/// draws from its GaragePrintDesigns entry.
/// </summary>
internal sealed class SheetLook
{
    private static readonly Rgb Black = new(0.000, 0.000, 0.000);

    // Classic is the pre-existing black-and-white bill and feeds the defaults.
    public static readonly SheetLook Classic = new()
    {
        Ink = Black,
        Mute = new Rgb(0.294, 0.333, 0.388),
        Hair = new Rgb(0.612, 0.639, 0.686),
        Frame = Black,
        Fill = new Rgb(0.953, 0.957, 0.965),
        Accent = Black, Accent2 = Black,
        SectionFill = new Rgb(0.953, 0.957, 0.965), SectionText = Black,
        SectionBar = false,
        TableFill = new Rgb(0.953, 0.957, 0.965), TableText = new Rgb(0.294, 0.333, 0.388),
        Boxed = true, RuleW = 1.4, DoubleRule = false,
    };

    /// <summary>
    /// ThreadStatic gives each thread its own slot, so Use, the drawing that reads Current and the
    /// Dispose must all run on the same thread.
    /// </summary>
    [ThreadStatic] private static SheetLook? _current;

    /// <summary>The look the renderers are currently drawing with. Defaults to Classic.</summary>
    public static SheetLook Current => _current ?? Classic;

    /// <summary>Sets the design for one document; disposing restores the previous one.</summary>
    public static IDisposable Use(string? designId)
    {
        // The previous value, possibly null, is kept so that nested Use calls unwind correctly
        // when disposed innermost first.
        var previous = _current;
        _current = For(designId);
        return new Scope(previous);
    }

    public static SheetLook For(string? designId)
    {
        var d = GaragePrintDesigns.Get(designId);
        // The reference check returns the shared Classic instance, so the classic design's own
        // colour strings are never parsed.
        if (ReferenceEquals(d, GaragePrintDesigns.Classic)) return Classic;

        var accent = Hex(d.Accent);
        var onAccent = new Rgb(1, 1, 1);
        var ink = Hex(d.Ink);

        // Filled captions are white on accent and Strip captions are ink on Tint. Underline and
        // Card captions are accent text with no fill, and every other style, SideBar included, is
        // ink with no fill.
        var (sectionFill, sectionText) = d.Caption switch
        {
            PrintCaption.Filled => ((Rgb?)accent, onAccent),
            PrintCaption.Strip => ((Rgb?)Hex(d.Tint), ink),
            PrintCaption.Underline => (null, accent),
            PrintCaption.Card => (null, accent),
            _ => (null, ink),
        };
        // Solid table heads are white on accent and Tint heads are ink on Tint2; any other value
        // gives accent text with no fill.
        var (tableFill, tableText) = d.Head switch
        {
            PrintFill.Solid => ((Rgb?)accent, onAccent),
            PrintFill.Tint => ((Rgb?)Hex(d.Tint2), ink),
            _ => (null, accent),
        };

        // RuleW is doubled and clamped to 0.5..2.4, so 0.6 gives 1.2, 1.5 gives 2.4 and 0.1 gives
        // 0.5. StripFrom is set only for the Selmetix layout, from StripFrom or else Accent2.
        return new SheetLook
        {
            Ink = ink,
            Mute = Hex(d.Muted),
            Hair = Hex(d.Hair),
            Frame = Hex(d.Frame),
            Fill = Hex(d.Tint),
            Accent = accent,
            Accent2 = Hex(d.Accent2),
            SectionFill = sectionFill,
            SectionText = sectionText,
            SectionBar = d.Caption == PrintCaption.SideBar,
            TableFill = tableFill,
            TableText = tableText,
            Boxed = d.Boxed,
            RuleW = Math.Clamp(d.RuleW * 2, 0.5, 2.4),
            DoubleRule = d.DoubleRule,
            Layout = d.Layout,
            StripFrom = d.Layout == PrintLayout.Selmetix ? Hex(d.StripFrom ?? d.Accent2) : null,
        };
    }

    /// <summary>
    /// The banded signature along a sheet's foot: a 1.6 mm band of 48 steps along the bottom edge,
    /// blended from StripFrom to Accent. A no-op when the look has no strip.
    /// </summary>
    public static void DrawStrip(PdfCanvas canvas)
    {
        var look = Current;
        // Outside a Use scope Current is Classic, whose StripFrom is null, so nothing is drawn.
        if (look.StripFrom is not { } from) return;
        const double h = 1.6 * 72 / 25.4;        // 1.6 mm in points
        double w = canvas.WidthPt / 48;          // forty-eight bands across the page
        for (int i = 0; i < 48; i++)
        {
            // t runs from 0 to 1 over 47 steps, so the first band is exactly StripFrom and the
            // last exactly Accent, each channel blended linearly.
            double t = i / 47.0;
            var c = new Rgb(from.R + ((look.Accent.R - from.R) * t), from.G + ((look.Accent.G - from.G) * t), from.B + ((look.Accent.B - from.B) * t));
            // Each band is 0.4 pt wider than its step, so neighbours overlap; on a 595 pt page a
            // step is about 12.4 pt.
            canvas.FillRect(i * w, canvas.HeightPt - h, w + 0.4, h, c);
        }
    }

    /// <summary>
    /// Expects six hex digits after any leading '#' characters: '#FF8000' gives (1, 0.502, 0).
    /// Fewer digits make AsSpan throw, non-hex digits make int.Parse throw, and characters after
    /// the sixth digit are ignored.
    /// </summary>
    private static Rgb Hex(string hex)
    {
        var h = hex.TrimStart('#');
        double Ch(int i) => int.Parse(h.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) / 255.0;
        return new Rgb(Ch(0), Ch(2), Ch(4));
    }

    public Rgb Ink { get; init; }
    public Rgb Mute { get; init; }
    public Rgb Hair { get; init; }
    public Rgb Frame { get; init; }
    public Rgb Fill { get; init; }
    public Rgb Accent { get; init; }
    public Rgb Accent2 { get; init; }
    /// <summary>
    /// Null means the caption has no background fill.
    /// </summary>
    public Rgb? SectionFill { get; init; }
    public Rgb SectionText { get; init; }
    public bool SectionBar { get; init; }
    /// <summary>
    /// Null means the table head has no background fill.
    /// </summary>
    public Rgb? TableFill { get; init; }
    public Rgb TableText { get; init; }
    public bool Boxed { get; init; }
    public double RuleW { get; init; }
    public bool DoubleRule { get; init; }
    public PrintLayout Layout { get; init; }

    /// <summary>Selmetix: the colour at the strip's near end, blended to Accent across it.</summary>
    public Rgb? StripFrom { get; init; }

    /// <summary>
    /// Restores the value captured by Use rather than Classic, so an enclosing scope stays in
    /// effect.
    /// </summary>
    private sealed class Scope(SheetLook? previous) : IDisposable
    {
        public void Dispose() => _current = previous;
    }
}
