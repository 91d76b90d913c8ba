/*
 * Holds one immutable row of values, compared by value; text and date fields accept null.
 */
namespace Talroria.Migrate.Sources.Selmetix;

public sealed record AdvanceHeader(
    long Id,
    string? VoucherNo,
    string? InvoiceNo,
    DateTime? Date,
    long LedgerId,
    long TenderLedgerId,
    decimal Amount,
    string? ChequeNo,
    DateTime? ChequeDate,
    string? Narration,
    long AgainstMasterId
);
