/*
 * Describes one form box with its section, English and Arabic labels, amount, VAT, two flags and
 * optional emirate.
 */
namespace Talroria.Contracts;

public record Vat201LineDto(
    string Box,
    int Section,
    string LabelEn,
    string LabelAr,
    decimal Amount,
    decimal Vat,
    bool Empty,
    bool IsTotal,
    string? EmirateCode = null);
