namespace Talroria.Contracts;

/// <summary>Trial Balance: rows as at AsOf, or for a period when From is non-empty,
/// with the debit and credit totals and the opening imbalance.</summary>
public record TrialBalanceDto(string AsOf, List<TbRowDto> Rows, decimal TotalDebit, decimal TotalCredit,
    string From = "", decimal OpeningImbalance = 0m);
