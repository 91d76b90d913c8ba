namespace Talroria.Contracts;

/// <summary>
/// A VAT ledger entry in the posting trail.
/// </summary>
public record PostingTrailVatDto(
    string Direction,
    string TaxCode,
    string TaxName,
    decimal Taxable,
    decimal Vat,
    short? Vat201Box,
    bool Filed);
