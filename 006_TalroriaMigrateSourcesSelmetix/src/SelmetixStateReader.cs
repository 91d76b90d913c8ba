/*
 * Immutable record types carry ledger data: bill settlements, journal and expense headers, expense
 * detail lines, and a key that pairs a voucher type with its number. Nullable fields allow text or
 * dates to be absent.
 */
using Microsoft.Data.SqlClient;

namespace Talroria.Migrate.Sources.Selmetix;

public sealed record BillSettlement(
    long LedgerId,
    long BillVoucherType,
    string? BillVoucherNo,
    decimal Amount
);

public sealed record JournalHeader(
    long Id,
    string? VoucherNo,
    string? InvoiceNo,
    DateTime? Date,
    string? Narration,
    decimal TotalAmount
);

public sealed record ExpenseHeader(
    long Id,
    string? VoucherNo,
    string? InvoiceNo,
    DateTime? Date,
    long PaidFromLedgerId,
    string? Narration,
    decimal TaxAmount,
    decimal GrandTotal
);

public sealed record ExpenseDetail(
    long MasterId,
    long LedgerId,
    decimal Amount,
    long TaxId,
    decimal TaxAmount,
    string? SupplierName,
    string? Memo,
    string? ChequeNo
);

/// <summary>
/// As a record, two keys with equal type and number compare and hash as equal, so it can serve as a
/// dictionary or set key.
/// </summary>
public sealed record VoucherKey(
    long VoucherType,
    string? VoucherNo
);
