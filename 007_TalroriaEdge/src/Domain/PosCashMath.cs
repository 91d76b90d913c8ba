namespace Talroria.Edge.Domain;

/// <summary>
/// The arithmetic of a till count, isolated so the variance rule (including the supervisor threshold) can be tested without a database.
/// </summary>
public static class PosCashMath
{
    /// <summary>What the drawer should hold now: opening float plus cash taken in sales, less cash refunded from it, plus any paid-in, less any paid-out.</summary>
    public static decimal ExpectedCash(decimal openingFloat, decimal cashSales, decimal cashRefunds, decimal paidIn, decimal paidOut, int decimals)
        => MoneyMath.Round(openingFloat + cashSales - cashRefunds + paidIn - paidOut, decimals);

    /// <summary>Counted minus expected: positive is over, negative is short.</summary>
    public static decimal Variance(decimal countedCash, decimal expectedCash, int decimals)
        => MoneyMath.Round(countedCash - expectedCash, decimals);

    /// <summary>True when the close needs a supervisor PIN: the absolute variance is over the configured threshold. A threshold of zero (or less) disables the rule.</summary>
    public static bool VarianceNeedsApproval(decimal variance, decimal threshold)
        => threshold > 0m && Math.Abs(variance) > threshold;

    /// <summary>True when a single paid in or out needs a supervisor PIN: it is a paid out and the amount is over the configured threshold. A threshold of zero disables the rule.</summary>
    public static bool PaidOutNeedsApproval(bool isPaidOut, decimal amount, decimal threshold)
        => isPaidOut && threshold > 0m && amount > threshold;
}
