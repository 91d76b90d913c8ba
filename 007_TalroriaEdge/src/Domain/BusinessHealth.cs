/*
 * Turns one period's trading figures into a 0–100 health score built from five weighted measures:
 * sales momentum, gross margin, cash cover, receivables quality and stock health. Each measure
 * maps a ratio through Ramp to a fraction, and Scored converts that fraction into points out of
 * the measure's weight. A measure whose inputs are missing or would divide by zero is marked
 * unavailable and left out. Score then divides the points earned by the weight of the measures
 * that counted, but only when that weight reaches MinimumWeight.
 */
using System.Globalization;

namespace Talroria.Edge.Domain;

public static class BusinessHealth
{
    /// <summary>
    /// Formatting with the invariant culture keeps the reason text using "." as the decimal point
    /// whatever the server's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The five weights add up to 100. When every measure is available, the score is therefore
    /// simply the sum of the points.
    /// </summary>
    public const int SalesWeight = 25;
    public const int MarginWeight = 20;
    public const int CashWeight = 20;
    public const int ReceivablesWeight = 20;
    public const int StockWeight = 15;
    /// <summary>
    /// This is the least total weight of available measures that still gives a score. For example,
    /// cash plus receivables (40) is enough, but sales alone (25) is not.
    /// </summary>
    public const int MinimumWeight = 40;

    /// <summary>
    /// These texts are shown to the user and repeat the knots used in each measure's method, so a
    /// change to a knot needs the matching text changed too.
    /// </summary>
    private const string SalesRule =
        "Sales growth against the prior period: +20% or more earns full points, flat earns 60%, a fall of 30% or more earns none.";
    private const string MarginRule =
        "Gross margin against the prior period: up 2 points or more earns full points, unchanged earns 70%, down 5 points or more earns none. Selling below cost overall earns none.";
    private const string CashRule =
        "Cash and bank balance divided by a month of outgoings (cost of sales plus expenses, scaled to 30 days): three months of cover earns full points, none or overdrawn earns zero.";
    private const string ReceivablesRule =
        "Share of what customers owe that is past its due date: 10% or less earns full points, 50% or more earns none. Nothing owed earns full points.";
    private const string StockRule =
        "Share of stocked items that are at or below their reorder level or have run out: 5% or less earns full points, 40% or more earns none.";

    /// <summary>
    /// Piecewise-linear ramp through the given knots (metric, points). Flat beyond the ends.
    /// Knots must be ordered by metric. Returns the interpolated points.
    /// </summary>
    public static decimal Ramp(decimal x, params (decimal Metric, decimal Points)[] knots)
    {
        // With no knots there is nothing to interpolate, so the result is 0.
        if (knots.Length == 0)
            return 0m;
        // Knot metrics are compared in ascending order, while the points may go either way.
        // Receivables and stock use points that fall as the metric rises.
        if (x <= knots[0].Metric)
            return knots[0].Points;
        for (var i = 1; i < knots.Length; i++)
        {
            if (x <= knots[i].Metric)
            {
                var (lowMetric, lowPoints) = knots[i - 1];
                var (highMetric, highPoints) = knots[i];
                // Two knots at the same metric make a step, and returning here avoids a division
                // by zero.
                if (highMetric == lowMetric)
                    return highPoints;
                // For example, with sales knots (0, 0.6) and (0.20, 1) and x = 0.10, the result is
                // 0.6 + 0.4 × 0.10 / 0.20 = 0.8.
                return lowPoints + (highPoints - lowPoints) * (x - lowMetric) / (highMetric - lowMetric);
            }
        }

        return knots[^1].Points;
    }

    public static HealthScore Score(HealthInputs i)
    {
        var components = new List<HealthComponent>
        {
            SalesMomentum(i),
            GrossMargin(i),
            CashCover(i),
            ReceivablesQuality(i),
            StockHealth(i)
        };

        // Unavailable measures carry null Points and are left out of both the points earned and
        // the weight used, so they are not counted as zero.
        var scored = components.Where(p => p.Points is not null).ToList();
        var weightUsed = scored.Sum(p => p.Weight);
        if (weightUsed < MinimumWeight)
        {
            return new HealthScore(null, "Not enough data",
                $"Only {scored.Count} of {components.Count} measures could be worked out, which is too few to give a score.",
                weightUsed, components);
        }

        var earned = scored.Sum(p => p.Points!.Value);
        // For example, 52.5 points earned over 75 of weight used gives 70, which falls in the
        // "Good" band.
        var score = (int)Math.Round(earned / weightUsed * 100m, MidpointRounding.AwayFromZero);
        var band = score >= 80 ? "Strong" : score >= 65 ? "Good" : score >= 50 ? "Needs attention" : "At risk";
        var detail = scored.Count == components.Count
            ? $"All {components.Count} measures counted."
            : $"Based on {scored.Count} of {components.Count} measures; the others could not be worked out and are left out, not counted as zero.";
        return new HealthScore(score, band, detail, weightUsed, components);
    }

    private static string Pct(decimal fraction, bool signed = false) =>
        $"{(signed && fraction >= 0 ? "+" : "")}{(fraction * 100m).ToString("0.0", Inv)}%";

    private static string StatusOf(decimal points, int weight)
    {
        // A zero weight is guarded so that the division cannot throw.
        var ratio = weight == 0 ? 0m : points / weight;
        return ratio >= 0.75m ? "good" : ratio >= 0.4m ? "watch" : "bad";
    }

    private static HealthComponent Unavailable(string key, string label, int weight, string rule, string why) =>
        new(key, label, weight, null, "unavailable", rule, why);

    private static HealthComponent Scored(string key, string label, int weight, decimal fraction, string rule,
        string reason)
    {
        // The fraction is clamped to 0–1 and the points rounded to one decimal place. For example,
        // weight 20 and fraction 0.613 gives 12.26, which rounds to 12.3.
        var points = Math.Round(weight * Math.Clamp(fraction, 0m, 1m), 1, MidpointRounding.AwayFromZero);
        return new HealthComponent(key, label, weight, points, StatusOf(points, weight), rule, reason);
    }

    private static HealthComponent SalesMomentum(HealthInputs i)
    {
        // Prior sales are the divisor of growth, so growth cannot be measured when they are zero
        // or negative.
        if (i.PriorSales <= 0m)
        {
            var why = i.Sales <= 0m ? "No sales in this period or the one before." : "There were no sales in the prior period to compare with.";
            return Unavailable("sales", "Sales momentum", SalesWeight, SalesRule, why);
        }

        // For example, prior sales of 1000 and sales of 900 give -0.1. That sits between the knots
        // (-0.30, 0) and (0, 0.6), giving a fraction of 0.4, which is 10 of 25 points.
        var growth = (i.Sales - i.PriorSales) / i.PriorSales;
        var fraction = Ramp(growth,
            (-0.30m, 0m),
            (0m, 0.6m),
            (0.20m, 1m));
        var reason = growth >= 0
            ? $"Sales are {Pct(growth, signed: true)} against the prior period."
            : $"Sales fell {Pct(-growth)} against the prior period.";
        return Scored("sales", "Sales momentum", SalesWeight, fraction, SalesRule, reason);
    }

    private static HealthComponent GrossMargin(HealthInputs i)
    {
        // Both periods' sales are divisors of their margins, so both must be positive.
        if (i.Sales <= 0m || i.PriorSales <= 0m)
            return Unavailable("margin", "Gross margin", MarginWeight, MarginRule, "Margin needs sales in both this period and the prior one.");

        var marginPct = i.GrossProfit / i.Sales * 100m;
        var priorPct = i.PriorGrossProfit / i.PriorSales * 100m;

        // A negative margin scores zero straight away, however much it improved on the prior
        // period.
        if (marginPct < 0m)
            return Scored("margin", "Gross margin", MarginWeight, 0m, MarginRule,
                $"Gross margin is negative ({marginPct.ToString("0.0", Inv)}%): items were sold below cost.");

        var delta = marginPct - priorPct;
        var fraction = Ramp(delta,
            (-5m, 0m),
            (0m, 0.7m),
            (2m, 1m));
        // Changes under 0.05 points would print as 0.0, so they are worded as unchanged.
        var change = Math.Abs(delta) < 0.05m ? "unchanged" : delta > 0 ? $"up {delta.ToString("0.0", Inv)} points" : $"down {(-delta).ToString("0.0", Inv)} points";
        var reason = $"Gross margin is {marginPct.ToString("0.0", Inv)}%, {change} on the prior {priorPct.ToString("0.0", Inv)}%.";
        return Scored("margin", "Gross margin", MarginWeight, fraction, MarginRule, reason);
    }

    private static HealthComponent CashCover(HealthInputs i)
    {
        // Cash cover needs a known cash figure and positive outgoings to divide by.
        if (i.Cash is null || i.MonthlyOutgoings is null || i.MonthlyOutgoings <= 0m)
            return Unavailable("cash", "Cash cover", CashWeight, CashRule,
                i.Cash is null ? "The cash position could not be worked out." : "There were no outgoings in the period to measure cash cover against.");

        // Overdrawn cash gives negative months, which Ramp holds at its first knot, so the measure
        // scores 0.
        var months = i.Cash.Value / i.MonthlyOutgoings.Value;
        var fraction = Ramp(months,
            (0m, 0m),
            (3m, 1m));
        var reason = i.Cash.Value < 0m
            ? "Cash and bank are overdrawn."
            : $"Cash covers {months.ToString("0.0", Inv)} month{(Math.Round(months, 1) == 1m ? "" : "s")} of outgoings.";
        return Scored("cash", "Cash cover", CashWeight, fraction, CashRule, reason);
    }

    private static HealthComponent ReceivablesQuality(HealthInputs i)
    {
        if (i.ReceivablesTotal is null || i.ReceivablesOverdue is null)
            return Unavailable("receivables", "Receivables quality", ReceivablesWeight, ReceivablesRule,
                "Customer balances could not be worked out.");

        // With nothing owed there is no share to work out, so the measure takes full points before
        // any division.
        if (i.ReceivablesTotal <= 0m)
            return Scored("receivables", "Receivables quality", ReceivablesWeight, 1m, ReceivablesRule,
                "Customers owe nothing at the end of the period.");

        var share = i.ReceivablesOverdue.Value / i.ReceivablesTotal.Value;
        // For example, a share of 0.30 lies halfway between 0.10 and 0.50, giving a fraction of
        // 0.5, which is 10 of 20 points.
        var fraction = Ramp(share,
            (0.10m, 1m),
            (0.50m, 0m));
        return Scored("receivables", "Receivables quality", ReceivablesWeight, fraction, ReceivablesRule,
            $"{Pct(share)} of the amount owed by customers is overdue.");
    }

    private static HealthComponent StockHealth(HealthInputs i)
    {
        if (i.StockItems is null || i.StockProblems is null || i.StockItems <= 0)
            return Unavailable("stock", "Stock health", StockWeight, StockRule,
                i.StockItems is null ? "Stock levels could not be worked out." : "There are no stocked items to measure.");

        // The cast makes the division decimal, so a share such as 3 of 20 comes out as 0.15.
        var share = (decimal)i.StockProblems.Value / i.StockItems.Value;
        var fraction = Ramp(share,
            (0.05m, 1m),
            (0.40m, 0m));
        return Scored("stock", "Stock health", StockWeight, fraction, StockRule,
            $"{i.StockProblems} of {i.StockItems} stocked item{(i.StockItems == 1 ? "" : "s")} {(i.StockProblems == 1 ? "is" : "are")} low or out ({Pct(share)}).");
    }
}
