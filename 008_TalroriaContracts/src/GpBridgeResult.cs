namespace Talroria.Contracts;

/// <summary>Result of a GP bridge: what changed Gross Profit between two periods.</summary>
public sealed record GpBridgeResult(
    string Title,
    string Crumb,
    decimal PriorGp,
    decimal CurrentGp,
    decimal Change,
    GpBridgeBar[] Bars,
    decimal Residual,
    decimal ResidualPct,
    bool Reconciles,
    string LargestPositive,
    string LargestNegative,
    string Insight,
    long Ms,
    string Note);
