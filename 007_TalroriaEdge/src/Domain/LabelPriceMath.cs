/*
 * Adds VAT to a label price through MoneyMath.Round2, leaving it unchanged when it is already
 * inclusive or the rate is not positive.
 */
namespace Talroria.Edge.Domain;

public static class LabelPriceMath
{       
    public static decimal? InclVat(decimal? price, decimal? vatRatePercent, bool alreadyInclusive = false)
        => price is { } p
            ? (alreadyInclusive || vatRatePercent is not > 0
                ? p
                : MoneyMath.Round2(p * (1 + vatRatePercent!.Value / 100m)))
            : null;
}
