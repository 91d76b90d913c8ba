/*
 * Holds a trading and profit-and-loss statement for the From–To period, built from StmtLine and
 * StmtBlock parts.
 */
namespace Talroria.Contracts;

/// <summary>
/// The nullable stock figures can be absent, and Reconciles is a stored flag, not computed here.
/// </summary>
public sealed record FinTradingPlDto(
    string From, string To,
    StmtLine OpeningStock,
    StmtBlock Purchases, StmtBlock DirectExpenses,
    decimal  StockAdjustment,
    StmtBlock Sales,
    StmtLine  ClosingStock,
    decimal   GrossProfit,
    StmtBlock DirectIncome,
    StmtBlock IndirectIncome,
    StmtBlock IndirectExpenses,
    decimal   NetProfit,
    decimal   LedgerNetProfit,
    decimal?  StockLedgerValue,
    decimal?  StockValuationDifference,
    bool      Reconciles);
