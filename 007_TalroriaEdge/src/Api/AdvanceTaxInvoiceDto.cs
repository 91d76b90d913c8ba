namespace Talroria.Edge.Api
{
    /// <summary>
    /// Immutable receipt or tax-invoice print data; ReceiptDate is carried as preformatted text.
    /// Cheque is the cheque phrase of a cheque receipt (ChequeDetails.Describe), null otherwise.
    /// </summary>
    public sealed record AdvanceTaxInvoiceDto(bool IsTaxInvoice, string Title, string TitleAr, string NumberLabel, string TaxCode, decimal VatRate, decimal Taxable, decimal Vat, decimal Gross, string Currency, string ReceiptDate, string Against, string Description, string VatDisplay,
        string? Cheque = null);
}
