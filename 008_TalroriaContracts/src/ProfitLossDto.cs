namespace Talroria.Contracts;

public record PlRowDto(string AccountCode, string AccountName, decimal Amount);

/// <summary>
/// Record equality compares the Income and Expense lists by reference, not contents.
/// </summary>
public record ProfitLossDto(
    string From,
    string To,
    List<PlRowDto> Income,
    List<PlRowDto> Expense,
    decimal TotalIncome,
    decimal TotalExpense,
    decimal NetProfit);
