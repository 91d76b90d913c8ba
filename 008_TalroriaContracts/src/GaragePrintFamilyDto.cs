/*
 * Holds one family's print choices and a design's display fields; the design defaults to
 * "classic".
 */
namespace Talroria.Contracts;

public record GaragePrintFamilyDto(string Paper, string Variant, Dictionary<string, bool> Show, string TermsEn, string TermsAr, string Design = GaragePrintKeys.Classic);

public record GaragePrintDesignDto(string Id, string NameEn, string NameAr, string Note, string Accent, string Tint, string Ink);
