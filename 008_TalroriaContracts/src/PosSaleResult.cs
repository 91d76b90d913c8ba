namespace Talroria.Contracts;

/// <summary>
/// Totals are carried as passed; the record never checks that debit equals credit.
/// </summary>
public record PosSaleResult(
    string DocNo,
    Guid DocId,
    decimal GrandTotal,
    decimal TotalDebit,
    decimal TotalCredit);
