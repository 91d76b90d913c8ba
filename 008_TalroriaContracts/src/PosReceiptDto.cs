using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// One receipt row per posted sale line. RemainingQty is carried separately from Qty, so a row
    /// can hold both what was sold and what is still outstanding on it.
    /// </summary>
    public record PosReceiptLineDto(
        string ItemCode,
        string Name,
        string? UomCode,
        decimal Qty,
        decimal RemainingQty,
        decimal Rate,
        decimal DiscPct,
        string? TaxCode,
        decimal TaxRate,
        decimal VatAmt,
        decimal LineTotal
    );

    /// <summary>
    /// One tender applied to the sale. Payments is a list, so a split tender shows as several rows.
    /// Mode is always present, while ModeCode and Ref may be null.
    /// </summary>
    public record PosReceiptPaymentDto(
        string Mode,
        string? ModeCode,
        decimal Amount,
        string? Ref
    );

    /// <summary>
    /// Resolved POS Invoice snapshot returned to the browser after a successful
    /// checkout. The POS uses this for the print/receipt UI so the cashier can
    /// reprint without a second round-trip to the DB.
    /// </summary>
    public record PosReceiptDto(
        Guid DocId,
        string DocNo,
        string? Status,            // "Submitted" | "Draft"
        string Date,               // yyyy-MM-dd
        string? PostedAt,          // ISO datetime; null for drafts
        string? Currency,
        string? Terminal,
        string? ShiftId,
        string? PartyCode,
        string? PartyName,
        string? CustomerName,      // resolved Customer.CustomerName when distinct
        decimal Subtotal,          // net of tax (GrandTotal - VatTotal)
        decimal VatTotal,
        decimal GrandTotal,
        List<PosReceiptLineDto> Lines,
        List<PosReceiptPaymentDto> Payments,
        string? ExchangeReturnDocNo = null,  // non-null when an exchange return was posted
        decimal? ExchangeReturnTotal = null
    );
}
