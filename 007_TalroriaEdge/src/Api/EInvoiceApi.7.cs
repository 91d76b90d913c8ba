namespace Talroria.Edge.Api;

static partial class EInvoiceApi
{
    /// <summary>
    /// Links an inbound line back to a goods-received source line, identified by both the source
    /// document and the specific line within it.
    /// </summary>
    sealed record GrnMatch(Guid SourceDocId, Guid SourceLineId);

    /// <summary>
    /// WarehouseId is nullable, so a branch can be returned without a default warehouse.
    /// </summary>
    sealed record DefaultBranch(Guid BranchId, Guid? WarehouseId);

    sealed record InboundResolvedLine(
        int LineNo, InboundItem? Item, string Description, decimal Qty, Guid UomId, decimal Factor,
        decimal Rate, Guid TaxCodeId, decimal VatAmt, decimal LineTotal, Guid? RefLineId);

    /// <summary>
    /// Dates are carried as strings, not DateTime, so any parsing or formatting happens where the
    /// header is built or consumed.
    /// </summary>
    sealed record EInvoiceDocHeader(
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
