/*
 * Immutable record for one quick-invoice row, where DocId, DocNo, Date, Status and PhotoCount are
 * required and the other fields may be null.
 */
namespace Talroria.Contracts;

public record QuickInvoiceRowDto(
    Guid DocId,
    string DocNo,
    string Date,
    string Status,
    Guid? PartyId,
    string? PartyName,
    Guid? AssetId,
    string? PlateDisplay,
    string? Make,
    string? Model,
    decimal? OdometerIn,
    string? Complaint,
    string? AdvisorName,
    int PhotoCount,
    decimal? GrandTotal,
    decimal? Outstanding,
    string? PaymentStatus
);
