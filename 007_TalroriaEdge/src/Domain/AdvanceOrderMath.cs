using System;
using System.Linq;

namespace Talroria.Edge.Domain;

public static class AdvanceOrderMath
{
    /// <summary>Tolerance for the deposit ceiling = half a unit of the document currency.</summary>
    public static decimal Tolerance(int decimals) => MoneyMath.HalfUnit(decimals);

    /// <summary>VAT portion contained in a gross amount at a given rate (no VAT when rate ≤ 0).</summary>
    public static decimal VatOf(decimal gross, decimal ratePct, int decimals)
        => ratePct <= 0 ? 0m : MoneyMath.Round(gross * ratePct / (100m + ratePct), decimals);

    /// <summary>
    /// Net part of a gross amount, taken as gross minus the rounded VAT so the two parts always sum
    /// back to the gross. For example, 121 at 21% gives VAT 21 and net 100.
    /// </summary>
    public static decimal AssessableOf(decimal gross, decimal ratePct, int decimals)
        => gross - VatOf(gross, ratePct, decimals);

    /// <summary>
    /// Remaining order value that can still be advanced, never negative once the advances exceed
    /// the order.
    /// </summary>
    public static decimal Room(decimal orderValueBeforeVat, decimal alreadyAdvanced)
        => Math.Max(0m, orderValueBeforeVat - alreadyAdvanced);

    /// <summary>
    /// The ceiling allows half a currency unit of slack, so with 2 decimals the advances may reach
    /// the order value plus 0.005 before this reports true.
    /// </summary>
    public static bool ExceedsCeiling(decimal orderValueBeforeVat, decimal alreadyAdvanced, decimal assessable, int decimals)
        => alreadyAdvanced + assessable > orderValueBeforeVat + Tolerance(decimals);

    /// <summary>
    /// A rate of 1, or a rate that is zero or negative, means no conversion and only rounding;
    /// otherwise the base amount is divided by the rate.
    /// </summary>
    public static decimal ToDocument(decimal baseAmount, decimal fxRate, int decimals)
        => fxRate == 1m || fxRate <= 0 ? MoneyMath.Round(baseAmount, decimals) : MoneyMath.Round(baseAmount / fxRate, decimals);

    /// <summary>Balance net of the advances: grand total less the advances' net and their VAT.</summary>
    public static decimal BalanceNet(decimal grandTotal, decimal advanceNet, decimal advanceVat)
        => grandTotal - advanceNet - advanceVat;
}

/// <summary>The amount-with-VAT → amount-net relationship.</summary>
public static class AdvanceVat
{
    /// <returns>(vat, net) for <paramref name="gross"/> at <paramref name="ratePercent"/>.</returns>
    public static (decimal Vat, decimal Net) Split(decimal gross, decimal ratePercent, int decimals)
    {
        // Same formula as VatOf, so the two stay in agreement.
        var vat = ratePercent <= 0m ? 0m : MoneyMath.Round(gross * ratePercent / (100m + ratePercent), decimals);
        return (vat, gross - vat);
    }
}
