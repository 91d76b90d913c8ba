namespace Talroria.Contracts;

/// <summary>Material issue (part line) in the full history.</summary>
public record FullHistoryPartDto(
    Guid? LineKey,
    Guid? ItemId,
    string? ItemCode,
    string? Name,
    decimal Qty,
    string? Uom,
    string IssueKind,
    string Status,
    decimal? Amount,
    decimal? Cost,
    string? Warranty,
    string? WarrantyEnds,
    string? SupplierBasis,
    Guid? SupplierPartyId,
    string? SupplierName,
    Guid? PurchaseDocId,
    string? PurchaseDocNo,
    string? PurchaseDate);
