/*
 * Carries a finished balance sheet as one immutable record: grouped liability and asset lists, a
 * closing-stock line, and decimal figures.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Record equality compares the two lists by reference, so equal contents in separate list
/// instances make sheets unequal.
/// </summary>
public sealed record FinBalanceSheetDto(
    string                        From,
    string                        To,
    IReadOnlyList<BsGroupDto>     Liabilities,
    IReadOnlyList<BsGroupDto>     Assets,
    StmtLine       ClosingStock,
    decimal        PreviousProfit,
    decimal        CurrentProfit,
    decimal        ClosingTransfer,
    decimal        OpeningDifference,
    decimal        TotalLiabilities,
    decimal        TotalAssets,
    decimal        Difference);
