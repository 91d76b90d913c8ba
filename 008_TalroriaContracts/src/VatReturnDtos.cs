/*
 * Records for VAT return data: box totals with optional per-emirate breakdowns, and document lines
 * that carry only a taxable amount.
 */
namespace Talroria.Contracts;

public record VatEmirateBoxDto(
    string SubBox,
    string EmirateCode,
    string EmirateLabel,
    decimal Taxable,
    decimal Vat);

/// <summary>
/// Box is nullable, and Emirates stays null unless a breakdown list is passed.
/// </summary>
public record VatBoxDto(
    short? Box,
    decimal Taxable,
    decimal Vat,
    System.Collections.Generic.List<VatEmirateBoxDto>? Emirates = null);

public record VatUnclassifiedLineDto(
    string DocNo,
    string DocType,
    int LineNo,
    string ItemDescription,
    decimal Taxable);
