using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain;

/// <summary>
/// The after-tax discount rule: a fixed amount off the document's after-tax total, apportioned across
/// the lines by VAT-inclusive value. It reduces each line's net base and with it the line's VAT.
/// </summary>
public static class AfterTaxDiscount
{
    /// <summary>The pre-discount taxable total Σ (round(net) + round(net × rate/100)).</summary>
    public static decimal PreTotal(IReadOnlyList<decimal> rawNet, IReadOnlyList<decimal> rate, int dp)
    {
        decimal s = 0m;
        for (var i = 0; i < rawNet.Count; i++)
        {
            s += MoneyMath.Round(rawNet[i], dp) + MoneyMath.Round(rawNet[i] * rate[i] / 100m, dp);
        }

        return s;
    }

    /// <summary>
    /// Rejects a <paramref name="d"/> below zero or above the pre-total, apportions it by VAT-inclusive value
    /// (the last line absorbs the share remainder, the largest line the rounding difference), and returns the
    /// per-line nets/VATs, the new raw nets and the totals.
    /// </summary>
    public static Result Apply(IReadOnlyList<decimal> rawNet, IReadOnlyList<decimal> rate, decimal d, int dp)
    {
        // rate must have at least as many entries as rawNet; the code indexes it in step with
        // rawNet.
        var n = rawNet.Count;

        var preNet = new decimal[n];
        var preVat = new decimal[n];
        var preTotal = 0m;
        var preVatTotal = 0m;
        for (var i = 0; i < n; i++)
        {
            preNet[i] = MoneyMath.Round(rawNet[i], dp);
            preVat[i] = MoneyMath.Round(rawNet[i] * rate[i] / 100m, dp);
            preTotal += preNet[i] + preVat[i];
            preVatTotal += preVat[i];
        }

        // Zero is a complete no-op: the document taxes and totals exactly as before.
        if (d == 0m)
        {
            // NewRaw is a copy of the input, so callers can change it without touching rawNet.
            return new Result(preNet, preVat, rawNet.ToArray(), preTotal, preVatTotal, preVatTotal, preTotal);
        }

        if (d < 0m)
        {
            throw new TalroriaPostingException("DISCOUNT_AFTER_TAX_NEGATIVE", "Discount after tax cannot be negative.");
        }

        // d == pre-tot: base zero, VAT zero.
        if (d == preTotal)
        {
            // A discount equal to the whole pre-total zeroes every line, and this case is handled
            // before the share arithmetic.
            return new Result(new decimal[n], new decimal[n], new decimal[n], preTotal, preVatTotal, 0m, 0m);
        }

        var vatIncl = new decimal[n];
        var vatInclSum = 0m;
        for (var i = 0; i < n; i++)
        {
            // Weights are unrounded VAT-inclusive values, unlike preTotal, which sums rounded
            // parts.
            vatIncl[i] = rawNet[i] * (1m + rate[i] / 100m);
            vatInclSum += vatIncl[i];
        }

        // d > pre-tot, or nothing positive to apportion over: rejected.
        if (d > preTotal || vatInclSum <= 0m)
        {
            throw new TalroriaPostingException(
                "DISCOUNT_AFTER_TAX_TOO_HIGH",
                $"Discount after tax {d} exceeds the document total {preTotal}.");
        }

        // Largest absorber = the line with the largest VAT-inclusive value; a strict '>' keeps the earliest
        // index on a tie.
        var newRaw = new decimal[n];
        var nets = new decimal[n];
        var vats = new decimal[n];
        var assigned = 0m;
        var total = 0m;
        var vatTotal = 0m;
        var big = 0;
        for (var i = 0; i < n; i++)
        {
            // last-absorbs, unquantized so the shares add up to d exactly
            var share = i == n - 1 ? d - assigned : MoneyMath.Round4(d * vatIncl[i] / vatInclSum);
            assigned += share;
            // The share is VAT-inclusive, so it is converted back to a net reduction by dividing
            // by (1 + rate/100).
            var netI = rawNet[i] - share / (1m + rate[i] / 100m);
            newRaw[i] = netI;
            nets[i] = MoneyMath.Round(netI, dp);
            vats[i] = MoneyMath.Round(netI * rate[i] / 100m, dp);
            total += nets[i] + vats[i];
            if (vatIncl[i] > vatIncl[big])
            {
                big = i;
            }
        }

        var target = preTotal - d;

        // The largest absorber takes the cumulative rounding difference, so the document reconciles to
        // (preTot − d) exactly.
        nets[big] += target - total;

        foreach (var v in vats)
        {
            vatTotal += v;
        }

        return new Result(nets, vats, newRaw, preTotal, preVatTotal, vatTotal, target);
    }

    /// <param name="Net">Per-line net amounts after the discount share has been removed from the bases.</param>
    /// <param name="Vat">Per-line VAT recomputed on the reduced bases.</param>
    /// <param name="NewRaw">The reduced, unrounded net bases.</param>
    /// <param name="PreTotal">Σ (round(net) + round(net × rate)) before the discount.</param>
    /// <param name="PreVat">Σ VAT before the discount.</param>
    /// <param name="VatTotal">Σ VAT after the discount.</param>
    /// <param name="Target">pre-tot − d - the reconciliation target the largest line absorbs to.</param>
    public sealed record Result(
        decimal[] Net,
        decimal[] Vat,
        decimal[] NewRaw,
        decimal PreTotal,
        decimal PreVat,
        decimal VatTotal,
        decimal Target)
    {
        /// <summary>The taxable total: Σ Net.</summary>
        public decimal TaxableTotal => Net.Sum();

        /// <summary><c>PreVat − VatTotal</c>.</summary>
        public decimal VatPart => PreVat - VatTotal;
    }
}
