namespace Talroria.Contracts;

/// <summary>
/// Totals are carried as passed; the record never checks that debit equals credit.
/// ProvisionalCostNote: the provisional-cost texts of the sale's lines, null when every line had a cost.
/// </summary>
public record PosSaleResult(
    string DocNo,
    Guid DocId,
    decimal GrandTotal,
    decimal TotalDebit,
    decimal TotalCredit,
    string? ProvisionalCostNote = null);
