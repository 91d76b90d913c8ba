namespace Talroria.Contracts;

/// <summary>One column in the multi-year grid — a financial year
/// together with its From/To dates.</summary>
public record FinancialYearStatementColumnDto(int Year, string From, string To);

/// <summary>One year's figures for a row — opening / movement / closing, each
/// split into debit and credit.</summary>
public record FinancialYearStatementCellDto(
    int Year,
    decimal OpeningDebit, decimal OpeningCredit,
    decimal Debit, decimal Credit,
    decimal ClosingDebit, decimal ClosingCredit);

/// <summary>One account (or group) row across every selected year.</summary>
public record FinancialYearStatementRowDto(
    string AccountCode, string AccountName,
    int Level, bool IsGroup, bool HasChildren,
    string Root,
    List<FinancialYearStatementCellDto> Years);

/// <summary>Financial year statements — the multi-year grid: the year columns,
/// the account rows and the per-year Totals footer.</summary>
public record FinancialYearStatementDto(
    string Kind, int FromYear, int ToYear,
    List<FinancialYearStatementColumnDto> Years,
    List<FinancialYearStatementRowDto> Rows,
    List<FinancialYearStatementCellDto> Totals);
