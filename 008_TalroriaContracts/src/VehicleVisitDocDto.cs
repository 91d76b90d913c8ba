/*
 * Positional record summarizing one document; Date is text and GrandTotal may be null.
 */
namespace Talroria.Contracts;

public record VehicleVisitDocDto(
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string Status,
    string Currency,
    decimal? GrandTotal);
