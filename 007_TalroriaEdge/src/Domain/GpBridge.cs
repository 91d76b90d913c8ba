namespace Talroria.Edge.Domain;

/// <summary>
/// Gross-profit reconciliation:
/// Change in GP = Volume + Mix + Price + Discount + Cost-inflation + Residual.
/// Price is measured on gross unit price, with discount isolated in its own effect.
/// </summary>
public static class GpBridge
{
    /// <summary>One period's totals for a group key.</summary>
    public readonly record struct Side(decimal Qty, decimal Gross, decimal Discount, decimal Net, decimal Cost);

    /// <summary>The five effects, the change they must explain, and both GP totals.</summary>
    public readonly record struct Effects(decimal Volume, decimal Mix, decimal Price,
        decimal Discount, decimal CostInflation, decimal PriorGp, decimal CurrentGp)
    {
        public decimal Change => CurrentGp - PriorGp;
        public decimal Sum => Volume + Mix + Price + Discount + CostInflation;
        /// <summary>
        /// Residual absorbs the cross terms the five effects leave out, plus rounding, since each
        /// effect is rounded separately.
        /// </summary>
        public decimal Residual => Change - Sum;
    }

    public static Effects Build(
        IReadOnlyDictionary<string, Side> prior,
        IReadOnlyDictionary<string, Side> current)
    {
        // GP is Net minus Cost. Gross and Discount are used only to derive the per-unit rates
        // below.
        decimal priorGp = 0, currGp = 0, priorQty = 0, currQty = 0;
        foreach (var s in prior.Values) { priorGp += s.Net - s.Cost; priorQty += s.Qty; }
        foreach (var s in current.Values) { currGp += s.Net - s.Cost; currQty += s.Qty; }

        // Period-average margin per unit — the Volume effect values quantity change
        // at the average, so it carries no mix component.
        var avgMargin = priorQty != 0 ? priorGp / priorQty : 0m;

        decimal volume = 0, mix = 0, price = 0, discount = 0, cost = 0;
        foreach (var key in prior.Keys.Union(current.Keys))
        {
            // A key missing from one side comes back as the default Side with all zeros, so its
            // quantity reads as 0.
            prior.TryGetValue(key, out var a);
            current.TryGetValue(key, out var b);

            var pm = a.Qty;  var cm = b.Qty;
            if (pm == 0 && cm == 0) continue;   // appeared and vanished within the pair

            // Each effect prices ONE side; where an item is new the other side's
            // rates stand in (it has no position there).
            var pGross = pm != 0 ? a.Gross / pm : cm != 0 ? b.Gross / cm : 0m;
            var pDisc  = pm != 0 ? a.Discount / pm : cm != 0 ? b.Discount / cm : 0m;
            var pCost  = pm != 0 ? a.Cost / pm : cm != 0 ? b.Cost / cm : 0m;

            // A dropped item (cm is 0) falls back to prior rates. Its price, discount and cost
            // terms are multiplied by cm and so are zero anyway.
            var cGross = cm != 0 ? b.Gross / cm : pGross;
            var cDisc  = cm != 0 ? b.Discount / cm : pDisc;
            var cCost  = cm != 0 ? b.Cost / cm : pCost;

            var pMargin = pGross - pDisc - pCost;
            var cMargin = cGross - cDisc - cCost;

            volume += (cm - pm) * pMargin;                          // quantity change at prior unit margin
            mix    += (cm - pm) * (pMargin - avgMargin);            // …the part of it above the average
            price    += cm * (cGross - pGross);                     // per-unit price moves at current volume
            discount -= cm * (cDisc - pDisc);                       // growing discounts cost
            cost     -= cm * (cCost - pCost);
        }

        // Volume is returned as volume minus mix, which is quantity change at the average margin.
        // Volume plus Mix is then the change at each item's own prior margin. Example: quantity up
        // 10, item margin 6, average 4 gives 60 raw, reported as Volume 40 and Mix 20.
        return new Effects(
            MoneyMath.Round2(volume - mix), MoneyMath.Round2(mix),
            MoneyMath.Round2(price), MoneyMath.Round2(discount), MoneyMath.Round2(cost),
            MoneyMath.Round2(priorGp), MoneyMath.Round2(currGp));
    }
}
