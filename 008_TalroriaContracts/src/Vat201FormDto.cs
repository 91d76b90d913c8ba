/*
 * Bundles the form lines with due, recoverable and net totals, a result with bilingual labels, and
 * emirate figures.
 */
namespace Talroria.Contracts;

public record Vat201FormDto(
    List<Vat201LineDto> Lines,
    decimal TotalDueTax,
    decimal TotalRecoverableTax,
    decimal NetAmount,
    string Result,
    string ResultLabelEn,
    string ResultLabelAr,
    string? CompanyEmirateCode,
    bool EmirateMissing,
    decimal EmirateNotSetTaxable,
    decimal UnboxedVat);
