namespace Talroria.Edge.Domain;

/// <summary>
/// One VAT row for a document body. Direction is OUTPUT for sales, INPUT for
/// purchases; a reverse-charge purchase also yields an OUTPUT row carrying the same tax.
/// </summary>
public sealed record VatRow(
    string Direction,
    Guid TaxCodeId,
    decimal Taxable,
    decimal Vat,
    short? Vat201Box,
    Guid? RcmCategoryId = null,
    string? EmirateCode = null);
