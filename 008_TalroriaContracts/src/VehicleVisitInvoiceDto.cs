/*
 * Positional record for an invoice document that nests its settlements as a read-only list; party,
 * total and outstanding amount may be null.
 */
namespace Talroria.Contracts;

public record VehicleVisitInvoiceDto(
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string DueDate,
    Guid? PartyId,
    string PartyName,
    string Currency,
    decimal? GrandTotal,
    decimal? OutstandingBase,
    string PaymentStatus,
    IReadOnlyList<VehicleVisitSettlementDto> Settlements);
