/*
 * Immutable value-compared row; only Id, LedgerId, Amount and BankId cannot be null.
 */
namespace Talroria.Migrate.Sources.Selmetix;

public sealed record PdcHeader(
    long Id,
    string? VoucherNo,
    string? InvoiceNo,
    DateTime? Date,
    long LedgerId,
    decimal Amount,
    string? ChequeNo,
    DateTime? ChequeDate,
    string? Narration,
    string? CustomerBank,
    long BankId
);
