namespace Talroria.Edge.Domain;

/// <summary>
/// The arithmetic of a till count. Pure, so the number a cashier is shown on screen and the
/// number the server acts on are the same function of the same inputs - there is only one
/// definition of "expected", and it lives here.
/// </summary>
public static class PosCashMath
{
  /// <summary>Expected physical cash: float + cash sales - cash refunds + paid in - paid out.</summary>
  public static decimal ExpectedCash(decimal openingFloat, decimal cashSales, decimal cashRefunds,
    decimal paidIn, decimal paidOut, int decimals)
    => MoneyMath.Round(openingFloat + cashSales - cashRefunds + paidIn - paidOut, decimals);

  /// <summary>Counted less expected. Negative is short, positive is over.</summary>
  public static decimal Variance(decimal countedCash, decimal expectedCash, int decimals)
    => MoneyMath.Round(countedCash - expectedCash, decimals);

  /// <summary>
  /// True when a close needs a manager's approval: a positive threshold and an absolute
  /// variance above it.
  /// </summary>
  public static bool VarianceNeedsApproval(decimal variance, decimal threshold)
    => threshold > 0 && Math.Abs(variance) > threshold;

  /// <summary>
  /// True when a paid-out needs a manager's approval.
  /// A paid-in is never gated - only money coming out of the till.
  /// </summary>
  public static bool PaidOutNeedsApproval(bool isPaidOut, decimal amount, decimal threshold)
    => isPaidOut && threshold > 0 && amount > threshold;
}
