/*
 * Turns a SalesFacts value into plain-English assessment sentences for a sales period. HeatStats
 * reduces the weekday-by-hour heat cells to the busiest cell and its share of sales, and
 * optionally to the quietest weekday and its share. Assessment calls HeatStats and then runs a
 * fixed series of threshold checks covering the busiest hour, salesman, customer concentration,
 * below-cost and below-target items, discounts, promotions and returns. Most checks add a sentence
 * only when their threshold is met. Money goes through OwnerDigestText.Money with the facts'
 * currency and decimals.
 */
namespace Talroria.Edge.Domain;

using System.Globalization;

// The Summary assessment sentences.
public static class SalesText
{
    /// <summary>
    /// Invariant culture makes percentages print with a '.' separator whatever the server locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Indexed by HeatCell.Dow and by the quiet day, so 0 is Sunday and 6 is Saturday.
    /// </summary>
    public static readonly string[] DayNames = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

    /// <summary>
    /// 9 gives "09:00-10:00"; 23 wraps to "23:00-00:00".
    /// </summary>
    public static string HourLabel(int h) => $"{h:00}:00-{(h + 1) % 24:00}:00";

    /// <summary>
    /// Shares are fractions from 0 to 1. When no cell has positive sales it returns nulls and zero
    /// shares, and with wholeWeeks false QuietDow stays null.
    /// </summary>
    public static (HeatCell? TopCell, int? QuietDow, decimal Share, decimal DowShare) HeatStats(
        System.Collections.Generic.IReadOnlyList<HeatCell> cells, bool wholeWeeks = true)
    {
        // Zero and negative cells are dropped, so they neither lower the total nor compete for
        // busiest.
        var worked = cells.Where(c => c.Sales > 0m).ToList();
        var total = worked.Sum(c => c.Sales);
        if (total <= 0m) return (null, null, 0m, 0m);
        var best = worked.OrderByDescending(c => c.Sales).First();
        int? quiet = null;
        decimal dowShare = 0m;
        if (wholeWeeks)
        {
            var byDay = worked.GroupBy(c => c.Dow).ToDictionary(g => g.Key, g => g.Sum(c => c.Sales));
            // All seven days are ranked, and a day missing from byDay counts as 0, so a day with
            // no sales is quietest. Ties go to the lower day number: if only Monday to Saturday
            // sold, Sunday (0) wins with a 0 share.
            var q = Enumerable.Range(0, 7).Select(d => (d, v: byDay.GetValueOrDefault(d))).OrderBy(x => x.v).ThenBy(x => x.d).First();
            quiet = q.d; dowShare = q.v / total;
        }
        return (best, quiet, best.Sales / total, dowShare);
    }

    public static System.Collections.Generic.IReadOnlyList<string> Assessment(SalesFacts f)
    {
        var lines = new System.Collections.Generic.List<string>();
        string cur = f.Currency; int dec = f.Decimals;
        string M(decimal s) => cur + " " + OwnerDigestText.Money(s, dec);
        // When both periods are zero the method returns this single sentence and skips every other
        // check.
        if (f.Sales == 0m && f.PriorSales == 0m) { lines.Add("No sales were recorded in this period or the one before it."); return lines; }
        var delta = OwnerDigestText.Change(f.Sales, f.PriorSales);
        // A "new" result gets the no-prior-sales wording, and null ends the sentence with no
        // comparison.
        lines.Add("Sales were " + M(f.Sales) + (delta == "new" ? ", with no sales in the prior period." : delta == null ? "." : ", " + delta + " against the prior period."));

        // Quiet-day figures are computed only for periods of at least 14 days.
        var (top, quietDow, share, dowShare) = HeatStats(f.Heat, wholeWeeks: f.PeriodDays >= 14);
        // Needs the busiest cell to hold at least 12% of sales; a share of 0.15 prints "15%".
        if (top != null && share >= 0.12m) lines.Add($"{DayNames[top.Dow]} {HourLabel(top.Hour)} is the busiest hour, taking {(share * 100m).ToString("0", Inv)}% of all sales.");
        if (quietDow is int qd) lines.Add($"{DayNames[qd]} is the quietest day of the week, with {(dowShare * 100m).ToString("0", Inv)}% of sales.");

        var people = f.Salesmen.Where(x => x.Amount > 0m).OrderByDescending(x => x.Amount).ToList();
        var all = people.Sum(x => x.Amount);
        // Needs at least two salesmen with positive amounts and a leader flagged Person holding
        // half or more: 600 of 1000 prints "60%".
        if (people.Count >= 2 && all > 0m && people[0].Person && people[0].Amount / all >= 0.5m)
            lines.Add(people[0].Name + " brought in " + (people[0].Amount / all * 100m).ToString("0", Inv) + "% of sales: results lean on one person.");

        if (f.CustomerSalesTotal > 0m)
        {
            // Checks the top five at 50% or more and the single top customer at 25% or more.
            var concentration = f.Top5CustomerSales / f.CustomerSalesTotal * 100m;
            if (concentration >= 50m) lines.Add("The five biggest customers account for " + concentration.ToString("0", Inv) + "% of sales: losing one of them would be felt.");
            if (f.TopCustomer != null && f.TopCustomerSales / f.CustomerSalesTotal >= 0.25m) lines.Add(f.TopCustomer + " alone is " + (f.TopCustomerSales / f.CustomerSalesTotal * 100m).ToString("0", Inv) + "% of customer sales.");
        }
        if (f.BelowCostItems > 0 && f.BelowCostLoss > 0m) lines.Add($"{f.BelowCostItems} item{(f.BelowCostItems == 1 ? " was" : "s were")} sold below cost, losing {M(f.BelowCostLoss)}.");
        if (f.BelowTargetItems > 0 && f.TargetShortfall > 0m) lines.Add($"{f.BelowTargetItems} item{(f.BelowTargetItems == 1 ? " earned" : "s earned")} less than the {f.TargetMarginPct.ToString("0.#", Inv)}% target margin, {M(f.TargetShortfall)} short of target.");

        if (f.GrossBeforeDiscount > 0m)
        {
            // Only rates of 1% or more are reported. The prior rate is mentioned only when it
            // differs by at least a point: 3.4% against 2.0% adds "up from 2.0%".
            var rate = f.Discount / f.GrossBeforeDiscount * 100m;
            if (rate >= 1m)
            {
                string sentence = $"Discounts cost {M(f.Discount)}, {rate.ToString("0.0", Inv)}% of the price before discount";
                if (f.PriorGrossBeforeDiscount > 0m)
                {
                    var prior = f.PriorDiscount / f.PriorGrossBeforeDiscount * 100m;
                    if (Math.Abs(rate - prior) >= 1m) sentence += rate > prior ? ", up from " + prior.ToString("0.0", Inv) + "%" : ", down from " + prior.ToString("0.0", Inv) + "%";
                }
                lines.Add(sentence + ".");
            }
        }
        if (f.PromoSales > 0m && f.OtherSales > 0m)
        {
            // A promoted margin more than 2 points below the rest gets the warning, one at or
            // above the rest gets the reassurance, and anything in between adds nothing.
            var pm = f.PromoGrossProfit / f.PromoSales * 100m;
            var om = f.OtherGrossProfit / f.OtherSales * 100m;
            if (pm < om - 2m) lines.Add($"Promoted sales earn {pm.ToString("0.0", Inv)}% margin against {om.ToString("0.0", Inv)}% on the rest: the offers are paid for out of margin.");
            else if (pm >= om) lines.Add($"Promoted sales hold a {pm.ToString("0.0", Inv)}% margin, no lower than the {om.ToString("0.0", Inv)}% on the rest.");
        }
        else if (f.PromoSales > 0m) lines.Add("Every sale in this period used a promotion (" + M(f.PromoSales) + ").");

        if (f.Sold > 0m)
        {
            // Reported only at 5% or more: 60 returned of 1000 sold prints "6.0%". The prior rate
            // is added when PriorSold is positive.
            var ret = f.Returned / f.Sold * 100m;
            if (ret >= 5m)
            {
                string s = "Returns are " + ret.ToString("0.0", Inv) + "% of sales";
                if (f.PriorSold > 0m) s += " (prior period " + (f.PriorReturned / f.PriorSold * 100m).ToString("0.0", Inv) + "%)";
                lines.Add(s + ": worth finding out why.");
            }
        }
        return lines;
    }
}
