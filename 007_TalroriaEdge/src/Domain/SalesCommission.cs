namespace Talroria.Edge.Domain;

/// <summary>
/// A seller's commission on one sale line: a percentage of the net sale (the amount
/// ex VAT).
/// </summary>
public static class SalesCommission
{
    /// <summary>
    /// Net (ex VAT) × percentage / 100, rounded to the given number of decimals.
    /// Zero when net or pct is not positive - a free line, a refund line or a zero
    /// percent earns nothing.
    /// </summary>
    public static decimal Compute(decimal net, decimal pct, int decimals)
        => net <= 0 || pct <= 0 ? 0m : MoneyMath.Round(net * pct / 100m, decimals);
}
