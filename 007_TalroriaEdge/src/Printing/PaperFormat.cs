namespace Talroria.Edge.Printing;

// ════════════════════════════════════════════════════════════════════════════
//  PaperFormat — Edge's own copy of Server/Printing/PaperFormats.cs
//
//  Same 9-format catalog as the Server (A4 / A5 / Continuous × all three
//  styles). They share NO code: keeping them separate is the architectural
//  rule that the Edge must not reference the Server project.
// ════════════════════════════════════════════════════════════════════════════

/// <summary>
/// An immutable printable paper format. Carries the page geometry the print
/// branches interpolate, plus the text sizes they use.
///
/// Geometry note: on A4, WidthMm/HeightMm are null — the page size is given
/// as the "A4" keyword. A5 and Continuous carry explicit mm dims, emitted as
/// a custom page (WidthMm × HeightMm).
/// </summary>
public sealed record PaperFormat(
    string Id,
    string Label,
    PaperClass Class,
    FormatStyle Style,
    double? WidthMm,          // explicit page width in mm · null = the A4 keyword
    double? HeightMm,
    double MarginX,           // horizontal page margin
    double ContentW,          // content width between the margins
    double HeaderH,           // fixed header band
    double SummaryH,          // fixed summary band
    double FooterH,           // footer band
    double BodyPx,            // body text size
    double TablePx,           // table rows + header row
    double TitlePx,           // title size
    bool Mono = false,        // monospaced text throughout
    bool Wide = false         // landscape / wide variants
)
{
    /// <summary>
    /// A quotation sheet (QuoteFormats.Paper): its class and size, margins and content width, mirrored for the
    /// Arabic side, with the band sizes and type sizes of the A4 classic preset.
    /// </summary>
    public PaperFormat(string id, string label, PaperClass @class, double widthMm, double marginX, double contentW,
        bool mirror, FormatStyle style, PaperClass size, double heightMm)
        : this(id, label, size, style, widthMm, heightMm, marginX, contentW, 68, 46, 30, 12, 10.5, 19)
    {
        Mirror = mirror;
    }

    /// <summary>The Arabic side: the layout mirrors left and right.</summary>
    public bool Mirror { get; init; }

    /// <summary>The sheet size (StandardLayout's name for <see cref="Class"/>).</summary>
    public PaperClass Size => Class;

    /// <summary>
    /// Either a JSON object or the quoted keyword "A4" comes back, so consumers must accept both
    /// shapes. HeightMm is forced non-null whenever WidthMm is set, so every row with a width must
    /// also carry a height. "0.##" keeps at most two decimals and drops trailing zeros. For
    /// example, lp-80col gives { "w": 241.3, "h": 279.4, "unit": "mm" } and 148 gives "148".
    /// </summary>
    public string PageSizeJson => WidthMm is { } w
        ? $"{{ \"w\": {Fmt(w)}, \"h\": {Fmt(HeightMm!.Value)}, \"unit\": \"mm\" }}"
        : "\"A4\"";

    /// <summary>Locale-independent number for the injected JSON — invariant
    /// culture can't be dropped by one careless interpolation edit (a de-DE
    /// host would give "241,3").</summary>
    private static string Fmt(double d) => d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// The production catalog: 9 formats = 3 A4 + 3 A5 + 3 continuous.
/// </summary>
public static class PaperFormats
{
    /// <summary>
    /// Ids must stay unique, because Seeded resolves them with Single. Arguments are positional in
    /// record order, so a swapped number silently changes a band or a text size. ContentW is the
    /// page width minus both margins. For example, 148 − 2×8 = 132 and 381 − 2×19 = 343, while A4
    /// is taken as 210 wide (210 − 2×12 = 186). The landscape docket swaps width and height.
    /// </summary>
    public static readonly IReadOnlyList<PaperFormat> All =
    [
        // ─── A4 (3 presets) ──────────────────────────────────────
        new("a4-classic", "A4 · Classic", PaperClass.A4, FormatStyle.Classic,
            null, null, 10, 190, 68, 46, 30, 12, 10.5, 19),
        new("a4-modern", "A4 · Modern", PaperClass.A4, FormatStyle.Modern,
            null, null, 12, 186, 74, 50, 26, 12.5, 11.5, 22),
        new("a4-detailed", "A4 · Detailed", PaperClass.A4, FormatStyle.Detailed,
            null, null, 10, 190, 70, 54, 36, 11.5, 10, 18),

        // ─── A5 (3 presets) ──────────────────────────────────────
        new("a5-compact", "A5 · Compact", PaperClass.A5, FormatStyle.Classic,
            148, 210, 8, 132, 52, 38, 20, 9.5, 8.5, 14),
        new("a5-retail", "A5 · Retail bill", PaperClass.A5, FormatStyle.Modern,
            148, 210, 8, 132, 46, 40, 16, 10, 9.5, 15),
        // Landscape docket — Detailed's page form
        new("a5-docket", "A5 · Landscape docket", PaperClass.A5, FormatStyle.Detailed,
            210, 148, 10, 190, 38, 30, 16, 9.5, 8.5, 14, Wide: true),

        // ─── Continuous (3: 80-column full + 132-column + 80-column half) ─
        new("lp-80col", "Continuous 9.5×11″ · 80 col", PaperClass.Continuous, FormatStyle.Classic,
            241.3, 279.4, 19, 203, 56, 40, 24, 16, 16, 16, Mono: true),
        new("lp-132col", "Continuous 15×11″ · 132 col", PaperClass.Continuous, FormatStyle.Detailed,
            381, 279.4, 19, 343, 50, 36, 22, 9.4, 9.4, 12, Mono: true, Wide: true),
        new("lp-80half", "Continuous 9.5×5.5″ · 80 col", PaperClass.Continuous, FormatStyle.Modern,
            241.3, 139.7, 19, 203, 34, 28, 14, 16, 16, 16, Mono: true),
    ];

    /// <summary>Defaults for a fresh store.</summary>
    public static readonly IReadOnlyList<string> SeededIds = ["a4-classic", "a5-compact"];

    /// <summary>
    /// Static initializers run in text order, so this must stay below All and SeededIds or they are
    /// still null here. Single makes type initialization throw if a seeded id is missing from All
    /// or appears there twice.
    /// </summary>
    public static readonly IReadOnlyList<PaperFormat> Seeded =
        SeededIds.Select(id => All.Single(f => f.Id == id)).ToList();
}
