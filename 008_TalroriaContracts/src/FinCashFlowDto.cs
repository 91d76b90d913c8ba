/*
 * Holds a cash-flow statement as an immutable record: opening and closing cash, three line
 * sections each with its own net, and summary figures.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// From and To are plain strings, so no date format or ordering is checked here.
/// </summary>
public sealed record FinCashFlowDto(
    string                   From,
    string                   To,
    decimal                  OpeningCash,
    decimal                  ClosingCash,
    decimal                  NetChange,
    decimal                  Difference,
    decimal                  OperatingProfit,
    IReadOnlyList<StmtLine>  OperatingLines,
    decimal                  NetOperating,
    IReadOnlyList<StmtLine>  InvestingLines,
    decimal                  NetInvesting,
    IReadOnlyList<StmtLine>  FinancingLines,
    decimal                  NetFinancing,
    decimal                  NetIncrease);
