// TextStyle and DrawTrace, moved here from PdfReport.cs: that file also repeats PdfForm (kept in PdfCanvas.cs),
// so PdfReport.cs stays out of the build (README).
namespace Talroria.Edge.Printing;

/// <summary>Phrase text style: bold/italic/underline/strike + optional font family.</summary>
public readonly record struct TextStyle(bool Bold = false, bool Italic = false, bool Underline = false, bool Strike = false, string? Family = null);

/// <summary>
/// Device-independent element placement trace (phrase/cell/rect painting) - so it can be asserted in unit tests instead of just the per-page text-op sequence.
/// Coordinates are those of the GENUINE MergeForm path: X/W in pt, Y = page-local from the TOP in pt (PDF y = PageH − (Y·PtPerPx + H) = the tl baseline of draw.ts);
/// Aux = the word-wrap width for RectStr/FillStr (= the phrase width, text0.ts/printReport.ts), for ConIm the width, for Phrase alignment.
/// </summary>
public sealed record DrawTrace(int Page, string Kind, double X, double Y, double W, double H, string Text = "", double Size = 0, bool Bold = false, string Aux = "");
