/*
 * Turns a stock analysis and its batch and write-off extras into plain sentences for an owner, one
 * line per finding and each added only when its figure warrants it. A headline with stock value
 * and change since the period start comes first, then turnover, the A class, dead and slow stock,
 * shortages, excess, negative balances, expiry and write-offs. An all-clear line closes the list
 * when none of the warning counts fire.
 */
using System.Globalization;

namespace Talroria.Edge.Domain;

public static class InventoryAssessment
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static IReadOnlyList<string> Lines(InvAnalysis a, InvExtras x, string currency, int decimals, int windowDays)
    {
        // Formats a money amount as the currency text, a space, then the OwnerDigestText.Money
        // result at the given number of decimals.
        string M(decimal ar) => currency + " " + OwnerDigestText.Money(ar, decimals);
        var lines = new List<string>();
        // The early return needs both counts at zero, so a company holding only negative balances
        // still gets the full report, including the below-zero warning.
        if (a.StockedItems == 0 && a.NegativeItems == 0)
        {
            lines.Add("There is no stock on hand in this company.");
            return lines;
        }

        var head = $"Stock on hand is worth {M(a.StockValue)} across {a.StockedItems} item{(a.StockedItems == 1 ? "" : "s")}";
        if (a.StockChangePct is { } chg)
            head += $", {(chg >= 0 ? "+" : "")}{chg.ToString("0.0", Inv)}% since the start of the period";
        lines.Add(head + ".");

        // Turnover is reported only when both turnover and days of cover are present; the
        // no-movement line appears only when consumption is zero or less while items are stocked.
        if (a.Turnover is { } tn && a.DaysOfCover is { } dc)
            lines.Add($"Stock turns about {tn.ToString("0.0", Inv)} times a year, which is roughly {dc:0} days of cover at the recent rate of use.");
        else if (a.ConsumptionValue <= 0 && a.StockedItems > 0)
            lines.Add("Nothing was sold or issued from stock in this period, so turnover and days of cover cannot be worked out.");

        var aRow = a.Abc.FirstOrDefault(c => c.Class == "A");
        // The A share is a share of usage, so it is left out when nothing was consumed.
        if (aRow is { Items: > 0 } && a.StockedItems > 0 && a.ConsumptionValue > 0)
            lines.Add($"{aRow.Items} A item{(aRow.Items == 1 ? "" : "s")} make up {aRow.SharePct.ToString("0", Inv)}% of what you use - keep those in stock first.");

        if (a.Dead.Items > 0)
        {
            // Dead value as a share of stock value: 500 dead out of 10,000 gives 5%; under 1% the
            // bracket is dropped.
            var share = a.StockValue > 0 ? a.Dead.Value / a.StockValue * 100 : 0;
            lines.Add($"{a.Dead.Items} item{(a.Dead.Items == 1 ? " has" : "s have")} not moved for 180 days or more and tie up {M(a.Dead.Value)}" + (share >= 1 ? " (" + share.ToString("0", Inv) + "% of stock value)." : "."));
        }
        if (a.Slow.Items > 0)
            lines.Add($"A further {a.Slow.Items} item{(a.Slow.Items == 1 ? " is" : "s are")} slow (no movement for 90 to 179 days), worth {M(a.Slow.Value)}.");

        if (a.StockOuts > 0)
            lines.Add($"{a.StockOuts} item{(a.StockOuts == 1 ? " is" : "s are")} out of stock" + (a.LostSales is { } ls && ls > 0 ? ", an estimated " + M(ls) + " of sales lost while they were empty." : "."));
        if (a.BelowReorder > 0)
            lines.Add($"{a.BelowReorder} more item{(a.BelowReorder == 1 ? " is" : "s are")} at or below the reorder level.");
        if (a.Overstocked > 0)
            lines.Add($"{a.Overstocked} item{(a.Overstocked == 1 ? " is" : "s are")} overstocked, with about {M(a.ExcessValue)} more on the shelf than needed.");
        if (a.NegativeItems > 0)
            lines.Add($"{a.NegativeItems} item{(a.NegativeItems == 1 ? " is" : "s are")} recorded below zero - more issued than ever received. Fix the receipts or count before trusting those figures.");

        if (x.ExpiredBatches > 0)
            lines.Add($"{x.ExpiredBatches} batch{(x.ExpiredBatches == 1 ? " has" : "es have")} expired with {M(x.ExpiredValue)} still on the books.");
        if (x.NearExpiryBatches > 0)
            lines.Add($"{x.NearExpiryBatches} batch{(x.NearExpiryBatches == 1 ? " expires" : "es expire")} within 60 days ({M(x.NearExpiryValue)}) - sell or return them first.");
        if (x.ShrinkLoss > 0)
        {
            var sl = "Stock adjustments wrote off " + M(x.ShrinkLoss) + " in this period";
            // Write-off as a share of consumption: 50 written off against 2,000 used gives 2.5%.
            if (a.ConsumptionValue > 0) sl += " (" + ((x.ShrinkLoss / a.ConsumptionValue) * 100).ToString("0.0", Inv) + "% of what was used)";
            if (x.ShrinkLossPrior is { } prior && prior > 0)
            {
                var ch = OwnerDigestText.Change(x.ShrinkLoss, prior);
                // The comparison is appended only when Change returns text other than null or
                // "new".
                if (ch != null && ch != "new") sl += ", " + ch + " against the period before";
            }
            lines.Add(sl + ".");
        }

        // Slow items and lost sales are not among these conditions, so slow stock alone still lets
        // the all-clear line through.
        if (a.Dead.Items == 0 && a.StockOuts == 0 && a.BelowReorder == 0 && a.Overstocked == 0 && a.NegativeItems == 0 && x.ExpiredBatches == 0 && x.NearExpiryBatches == 0 && x.ShrinkLoss <= 0)
            lines.Add("Nothing in the stock room needs attention right now.");

        return lines;
    }
}
