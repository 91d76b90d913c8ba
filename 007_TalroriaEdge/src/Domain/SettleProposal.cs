namespace Talroria.Edge.Domain;

/// <summary>
/// One proposed settlement: consumed stock that was booked at a provisional rate is revalued at
/// the matched goods receipt's rate; the difference is the delta.
/// </summary>
public sealed record SettleProposal(
    Guid SaleDocId,
    string SaleDocNo,
    Guid SaleDocLineId,
    Guid ItemId,
    Guid ReceiptDocId,
    string ReceiptDocNo,
    Guid ReceiptDocLineId,
    decimal Qty,                 // matched qty
    decimal ProvRate,            // the consumed qty's provisional rate
    decimal ProvValue,           // the consumed qty's provisional cost
    decimal ActualRate,          // the receipt's rate
    decimal ActualValue,         // qty x ActualRate
    decimal Delta);
