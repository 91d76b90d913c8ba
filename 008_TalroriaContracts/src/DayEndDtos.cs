namespace Talroria.Contracts;

// Written from their callers (BusinessDayEndApi): DayEndStatusDto in Reporting.cs carries them.

/// <summary>The close record of one business day; ReopenedAt and ReopenReason are set once it is reopened.</summary>
public record DayEndCloseDto(
    Guid Id,
    string CloseDate,
    string Status,
    string ClosedBy,
    DateTimeOffset ClosedAt,
    string? Notes,
    bool BooksLocked,
    DateTimeOffset? ReopenedAt,
    string? ReopenReason);

/// <summary>
/// The day's document figures (submitted or amended documents dated that day) and the balances
/// cumulative up to and including that day.
/// </summary>
public record DayEndSummaryDto(
    int SalesCount,
    decimal SalesNet,
    decimal SalesVat,
    decimal SalesTotal,
    int ReturnsCount,
    decimal ReturnsTotal,
    int PosCount,
    decimal PosTotal,
    int PurchasesCount,
    decimal PurchasesTotal,
    decimal ReceiptsTotal,
    decimal PaymentsTotal,
    decimal ExpensesTotal,
    decimal Cash,
    decimal Bank,
    decimal Receivable,
    decimal Payable,
    decimal Inventory);
