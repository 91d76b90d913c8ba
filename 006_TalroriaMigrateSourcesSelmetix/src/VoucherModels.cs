using System;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>Header of a purchase invoice.</summary>
public sealed record PiHeader(
    long Id,
    string? VoucherNo,
    string? InvoiceNo,
    DateTime? Date,
    long LedgerId,
    long PurchaseAccount,
    decimal TaxAmount,
    decimal BillDiscount,
    decimal AdditionalCost,
    decimal GrandTotal,
    string? Status,
    string? VendorInvoiceNo,
    DateTime? VendorInvoiceDate,
    string? ManualInvNo,
    string? Narration,
    int CreditPeriod,
    long RefMasterId);

/// <summary>Header of a voucher.</summary>
public sealed record VoucherHeader(
    long Id,
    string? VoucherNo,
    string? InvoiceNo,
    DateTime? Date,
    long TenderLedgerId,
    decimal TotalAmount,
    decimal Discount,
    decimal NetAmount,
    decimal Commission,
    string? Narration,
    string? ManualInvNo);

/// <summary>Ledger line of a voucher.</summary>
public sealed record VoucherDetail(
    long MasterId,
    long LedgerId,
    decimal Amount,
    string? ChequeNo,
    DateTime? ChequeDate,
    string? Bank,
    decimal Commission);
