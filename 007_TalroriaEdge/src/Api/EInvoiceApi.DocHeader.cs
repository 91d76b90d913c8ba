namespace Talroria.Edge.Api;

static partial class EInvoiceApi
{

    /// <summary>
    /// Dates are carried as strings, not DateTime, so any parsing or formatting happens where the
    /// header is built or consumed.
    /// </summary>
    sealed partial record EInvoiceDocHeader(
        Guid Id, string DocNo, string DocType, string DocDate, string Status, string Currency,
        Guid? InvoiceUuid, decimal Subtotal, decimal Taxable, decimal VatTotal, decimal GrandTotal,
        string? LpoNo, string? LpoDate, string? Location, int PaymentTermsDays,
        string? DueDate, string? PaymentModes, string? OriginalInvoiceNo, string? OriginalInvoiceDate,
        Guid? OriginalInvoiceUuid,
        string? SellerLegalName, string? SellerTrn, string? SellerTin,
        string? SellerPeppolParticipantId, string? SellerEndpointSchemeId,
        string? SellerEmirateCode, string? SellerCountryCode,
        string? BuyerLegalName, string? BuyerTrn, string? BuyerTin,
        string? BuyerPeppolParticipantId, string? BuyerEndpointSchemeId,
        string? BuyerEmirateCode, string? BuyerCountryCode);
}
