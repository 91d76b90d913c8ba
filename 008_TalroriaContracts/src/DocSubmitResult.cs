namespace Talroria.Contracts;

/// <summary>
/// Výstup DocService.SubmitAsync() — podepíše, spočítá totals, zapíše warnings.
/// </summary>
public record DocSubmitResult(
    string DocNo,
    Guid DocId,
    decimal TotalDebit,
    decimal TotalCredit,
    IReadOnlyList<string>? StockWarnings = null);
