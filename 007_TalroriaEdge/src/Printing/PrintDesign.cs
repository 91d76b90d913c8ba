/*
 * Immutable template record whose derived properties turn its stored colours and options into the
 * inks, fills and rule widths a renderer paints, while Info hands clients a short summary.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

public sealed record PrintDesign(
    string Id, string NameEn, string NameAr, string Note,
    string Ink, string Muted, string Hair,
    string Frame, string Accent, string Accent2,
    string Tint, string Tint2,
    PrintCaption Caption,
    PrintFill Head, PrintFill Grand,
    bool Boxed, double RuleW,
    bool DoubleRule, bool TitleTab, bool TitleAccent,
    // Hairline — rows are divided by a faint
    // hairline instead of a bordered cell.
    bool Hairline = false,
    // Layout — the document's structure, not just
    // its colouring.
    PrintLayout Layout = PrintLayout.Standard,
    // Radius — corner rounding, in points; 0 keeps
    // the hard right angle.
    double Radius = 0,
    // CapInk — the colour of the sheet's captions
    // when that differs from the heading ink. Null
    // falls back to Accent or Ink.
    string CapInk = null,
    // StripFrom — the colour the title strip starts
    // from, when that differs from the sheet's Hair
    // rule. Null is Hair.
    string StripFrom = null)
{
    /// <summary>
    /// The catalogue's short form: named settings in camelCase with the defaults GaragePrintDesigns.Make uses
    /// (boxed, 0.5 rule, accent title). The nullable rule width keeps it apart from the positional form.
    /// </summary>
    public PrintDesign(string id, string nameEn, string nameAr, string note,
        string ink, string muted, string hair, string frame, string accent, string accent2,
        string tint, string tint2, PrintCaption caption, PrintFill head, PrintFill grand,
        bool boxed = true, double? ruleW = 0.5, bool doubleRule = false, bool titleTab = false, bool titleAccent = true,
        bool hairline = false, PrintLayout layout = PrintLayout.Standard, double radius = 0,
        string capInk = null, string stripFrom = null)
        : this(id, nameEn, nameAr, note, ink, muted, hair, frame, accent, accent2, tint, tint2, caption, head, grand,
            boxed, ruleW ?? 0.5, doubleRule, titleTab, titleAccent, hairline, layout, radius, capInk, stripFrom)
    {
    }

    /// <summary>
    /// Resolution order: CapInk if set, else Accent when TitleAccent, else Ink; e.g. CapInk null
    /// and TitleAccent true gives Accent.
    /// </summary>
    public string Heading =>
        CapInk ?? (TitleAccent ? Accent : Ink);

    // TitleInk — the title's colour, separate from
    // the Heading the captions keep. Selmetix prints
    // it in the page's own Ink instead.
    public string TitleInk =>
        Layout == PrintLayout.Selmetix ? Ink : Heading;

    /// <summary>
    /// Solid paints Accent, Tint paints Tint2, and any other fill value falls back to plain White.
    /// </summary>
    public string HeadFill => Head switch
    {
        PrintFill.Solid => Accent,
        PrintFill.Tint => Tint2,
        _ => White
    };

    /// <summary>
    /// Paired with HeadFill so the text contrasts with its fill: White on Accent, Ink on Tint2,
    /// Accent on White.
    /// </summary>
    public string HeadText => Head switch
    {
        PrintFill.Solid => White,
        PrintFill.Tint => Ink,
        _ => Accent
    };

    /// <summary>
    /// Same mapping as HeadFill, applied to the grand-total row's Grand setting.
    /// </summary>
    public string GrandFill => Grand switch
    {
        PrintFill.Solid => Accent,
        PrintFill.Tint => Tint2,
        _ => White
    };

    public string GrandText => Grand switch
    {
        PrintFill.Solid => White,
        PrintFill.Tint => Ink,
        _ => Accent
    };

    // GridW — the row-divider thickness, in points:
    // hairline templates draw the lightest rule,
    // boxed ones a heavier one.
    public double GridW => Hairline ? 0.08 : Boxed ? 0.15 : 0.1;

    public string Soft => Tint;

    /// <summary>
    /// Only Accent, Tint and Ink go out with the id, names and note; the other colours, rules and
    /// layout are left out.
    /// </summary>
    public GaragePrintDesignDto Info() => new(Id, NameEn, NameAr, Note, Accent, Tint, Ink);

    public const string White = "#ffffff";
}
