namespace Talroria.Contracts;

public record PlRowDto(string AccountCode, string AccountName, decimal Amount, bool Direct = false);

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
    decimal NetProfit,
    // The direct (trading) income and expense and the gross result between them.
    decimal GrossIncome = 0m,
    decimal GrossExpense = 0m,
    decimal GrossProfit = 0m);
