namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One job's cost per bucket from its registered FullHistoryCost. Pure.
/// </summary>
public sealed record FullHistoryJobCost(
    decimal Parts, decimal Labour, string LabourBasis, decimal Consumables,
    decimal Outsourced, decimal Other, bool Partial)
{
    /// <summary>
    /// Labour is summed whatever LabourBasis says, and Partial does not change the sum, so a
    /// partial cost counts in full.
    /// </summary>
    public decimal Total => Parts + Labour + Consumables + Outsourced + Other;

    /// <summary>
    /// Zero cost for a job with nothing registered; Total is 0 and Partial is false.
    /// </summary>
    public static readonly FullHistoryJobCost None = new(0m, 0m, "CLOCK", 0m, 0m, 0m, false);
}

public static class VehicleFullHistoryMath
{
    /// <summary>Net sold = Σ(NET − DISCOUNT).</summary>
    public static decimal SoldNet(IEnumerable<(decimal NetOnManual, decimal Discount)> lines) =>
        lines.Sum(l => l.NetOnManual - l.Discount);

    /// <summary>
    /// Can go negative when cost exceeds sales, for example 100 sold against 130 cost gives −30.
    /// </summary>
    public static decimal Margin(decimal soldNet, FullHistoryJobCost cost) => soldNet - cost.Total;

    /// <summary>
    /// An empty sequence gives 0.
    /// </summary>
    public static decimal Total(IEnumerable<FullHistoryJobCost> costs) => costs.Sum(c => c.Total);

    /// Purchase payment = PAID/PART_PAID/UNPAID by owed − paid.
    public static string PurchasePayment(decimal owed, decimal paid) =>
        owed <= 0.005m || paid >= owed - 0.005m ? "PAID" :
        paid > 0.005m ? "PART_PAID" : "UNPAID";
}
