namespace Talroria.Edge.Domain;

/// <summary>One row in acc_tax_txn.</summary>
public sealed record VatRow(
    string Direction,
    Guid TaxCodeId,
    decimal Taxable,
    decimal Vat,
    short? Vat201Box,
    Guid? RcmCategoryId = null,
    string? EmirateCode = null);
