/*
 * Immutable record holding one document's key, id, number, status, optional supplier details and
 * gross amount.
 */
namespace Talroria.Contracts;

public record DocChargeBillDto(
    string Key,
    Guid DocId,
    string DocNo,
    string Status,
    string? Date,
    string? SupplierCode,
    string? SupplierName,
    string? SupplierInvoiceNo,
    decimal Gross,
    string? Currency
);
