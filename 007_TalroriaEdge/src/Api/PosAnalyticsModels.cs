namespace Talroria.Edge.Api;

/// <summary>
/// Headline POS trading figures for a date range, each headline metric carrying a
/// signed <c>…ChangePct</c> against a prior period.
/// </summary>
public sealed record PosKpis(
    int Receipts,
    decimal Takings,
    decimal AvgTicket,
    decimal ItemsPerTicket,
    int Refunds,
    decimal RefundValue,
    decimal NetTakings,
    decimal? TakingsChangePct,
    decimal? ReceiptsChangePct,
    decimal? TicketChangePct,
    decimal? RefundsChangePct,
    decimal PriorTakings,
    int PriorReceipts);

/// <summary>
/// One point of the sales trend.
/// </summary>
public sealed record PosTrendPoint(string Period, int Receipts, decimal Takings);

/// <summary>One per-hour row of the hour-of-day distribution.</summary>
public sealed record PosHourRow(int Hour, int Receipts, decimal Takings);

/// <summary>One per-terminal row of the POS analytics report.</summary>
public sealed record PosTerminalRow(string Terminal, int Receipts, decimal Takings,
    decimal AvgTicket, int ShiftsClosed, decimal OverShort);
