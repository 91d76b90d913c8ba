/*
 * Immutable value-compared row; Type and Status are nullable strings, not constrained values.
 */
namespace Talroria.Migrate.Sources.Selmetix;

public sealed record PdcClearance(
    long Id,
    string? VoucherNo,
    string? InvoiceNo,
    DateTime? Date,
    long LedgerId,
    string? Type,
    long AgainstId,
    string? Status
);
