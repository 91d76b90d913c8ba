// The built-in quotation layouts (QuoteFormatDef, StandardLayout) name two enums differently from the rest of
// Printing: their PrintStyle is FormatStyle and their PaperSize is PaperClass.
global using PrintStyle = Talroria.Edge.Printing.FormatStyle;
global using PaperSize = Talroria.Edge.Printing.PaperClass;

namespace Talroria.Edge.Printing;

/// <summary>The quotation formats of the format modal (QuoteFormats.All lists each with its number and titles).</summary>
public enum QuoteFormat
{
    DetailedProposal,
    ServiceAgreement,
    OnePage,
    PriceSchedule,
    Letter,
    LumpSum,
    RateCard,
    Tender,
    Bilingual,
}
