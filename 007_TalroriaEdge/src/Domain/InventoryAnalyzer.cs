namespace Talroria.Edge.Domain;

/// <summary>Where a stock row is worth and how fast it moves.</summary>
public static class InventoryAnalyzer
{
    public const int SlowDays = 90;       // no movement this long = slow-moving
    public const int DeadDays = 180;      // no movement this long = dead
    public const int CoverLimitDays = 180;// over this much cover = overstocked
    public const int TopN = 12;

    public const string AbcRule = "A = items that together make up the first 80% of consumption value, B = the next 15%, C = the last 5%. Consumption = stock issued to sales, POS and production over the period, at cost, net of returns.";
    public const string LostSalesRule = "Estimated sales lost = average daily sales of the item over the period x the days it has been out of stock (days since its last issue). A guide, not a ledger figure.";

    /// <summary>Consumption value annualised against average stock value.</summary>
    public static decimal? Turnover(decimal consumptionValue, decimal openingValue, decimal closingValue, int windowDays)
    {
        var avg = (openingValue + closingValue) / 2;
        // Returns null when there is no consumption or no average stock, instead of 0 or infinity.
        // Example: consumption 600 over 73 days on average stock 1000 gives 600 x 5 / 1000 = 3.
        if (consumptionValue <= 0 || avg <= 0 || windowDays <= 0) return null;
        return Math.Round(consumptionValue * 365 / windowDays / avg, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Days the on-hand quantity will last at the period's average consumption.</summary>
    public static decimal? DaysOfCover(decimal onHand, decimal consumption, int windowDays)
    {
        if (onHand <= 0 || consumption <= 0 || windowDays <= 0) return null;
        var daily = consumption / windowDays;
        // Example: 100 on hand with 30 used over 30 days gives 1 a day, so 100 days of cover.
        return Math.Round(onHand / daily, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Sales lost while out of stock: average daily sales over the period times the days the item
    /// has sat unissued. Null when that cannot be estimated.
    /// </summary>
    public static decimal? EstimateLostSales(decimal salesRevenue, int windowDays, int? daysOut)
    {
        if (salesRevenue <= 0 || windowDays <= 0 || daysOut is null or <= 0) return null;
        // Days out are capped at the window length, because average daily sales are only known for
        // the window. Example: revenue 300 over 30 days with 45 days out gives 10 x 30 = 300.
        var daysOutSale = Math.Min(daysOut.Value, windowDays);
        return Math.Round(salesRevenue / windowDays * daysOutSale, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>Days since the last sign of life - last issue, else first receipt.</summary>
    public static int? IdleDays(InvItemFact f) => f.DaysSinceLastOut ?? f.DaysSinceFirstIn;

    /// <summary>
    /// A items = first 80% of consumption value, B = next 15%, C = the rest. Items with no
    /// consumption at all are left out, otherwise a stockroom would be graded C on value it
    /// never moves.
    /// </summary>
    public static IReadOnlyDictionary<Guid, string> Abc(IEnumerable<(Guid Id, decimal ConsValue)> items)
    {
        // Ties are broken by Id so equal values always fall into the same band from run to run.
        var ranked = items.Where(i => i.ConsValue > 0).OrderByDescending(i => i.ConsValue).ThenBy(i => i.Id).ToList();
        var total = ranked.Sum(i => i.ConsValue);
        var map = new Dictionary<Guid, string>();
        decimal running = 0;
        foreach (var i in ranked)
        {
            // A row's band is set by the consumption ranked ahead of it, not including its own, so
            // the first item is always A even when it alone is over 80%. Example: values 90, 6, 4
            // of total 100 give A (0 before), A (90 not < 80? no, so B), then C at 96.
            map[i.Id] = running < total * ACut ? "A" : running < total * BCut ? "B" : "C";
            running += i.ConsValue;
        }
        return map;
    }

    public static InvAnalysis Analyze(IReadOnlyList<InvItemFact> facts, int windowDays)
    {
        // The window is floored at 1 day so the per-day divisions below never divide by zero.
        windowDays = Math.Max(1, windowDays);
        var abc = Abc(facts.Select(f => (f.Id, f.ConsValue)));
        string? Abcl(InvItemFact f) => abc.TryGetValue(f.Id, out var c) ? c : null;
        InvRow Row(InvItemFact f, decimal? amount = null, string? note = null) =>
            new(f.Id, f.Code, f.Name, f.Category, f.Qty, f.Value,
                f.ConsValue > 0 ? f.ConsValue : null,
                DaysOfCover(f.Qty, f.ConsQty, windowDays), IdleDays(f),
                f.ReorderLevel, f.MaxStock, amount, Abcl(f), note);
        InvRow AgedRow(InvItemFact f) =>
            Row(f, f.Value, f.DaysSinceLastOut is null ? "never sold since it was received" : null);

        var stocked = facts.Where(f => f.Qty > 0).ToList();
        var totalValue = facts.Sum(f => f.Value);
        var totalOpening = facts.Sum(f => f.OpenValue);
        var totalCons = facts.Where(f => f.ConsValue > 0).Sum(f => f.ConsValue);

        // ABC mix
        var abcClasses = new List<InvAbcClass>();
        foreach (var band in new[] { "A", "B", "C" })
        {
            var inBand = facts.Where(f => Abcl(f) == band).ToList();
            var v = inBand.Sum(f => f.ConsValue);
            abcClasses.Add(new InvAbcClass(band, inBand.Count, v,
                totalCons > 0 ? Math.Round(v / totalCons * 100, 1) : 0m,
                inBand.Sum(f => f.Value)));
        }

        // Biggest A items by consumption
        var topValue = facts.Where(f => Abcl(f) == "A").OrderByDescending(f => f.ConsValue).Take(TopN).Select(f => Row(f)).ToList();

        // Categories
        var categories = facts.GroupBy(f => f.Category).Select(g =>
            {
                var v = g.Sum(f => f.Value);
                var c = g.Where(f => f.ConsValue > 0).Sum(f => f.ConsValue);
                // The category item count covers only rows in hand. Its turnover uses the
                // category's closing value as the closing figure.
                return new InvCategoryRow(g.Key, g.Count(f => f.Qty > 0), v, c,
                    Turnover(c, g.Sum(f => f.OpenValue), v, windowDays),
                    DaysOfCover(v, c, windowDays));
            }).Where(c => c.Items > 0 || c.ConsumptionValue > 0)
            .OrderByDescending(c => c.Value).ToList();

        // In hand and idle for at least the slow-moving threshold
        var aged = stocked.Where(f => { var i = IdleDays(f); return i is >= SlowDays; }).ToList();
        // Dead stock - in hand but nothing issued for a long while
        var dead = aged.Where(f => { var i = IdleDays(f); return i is >= DeadDays; }).ToList();
        // Slow movers - between slow and dead
        var slow = aged.Where(f => { var i = IdleDays(f); return i is < DeadDays; }).ToList();

        // Stock that has run out
        var risk = facts.Where(f => f.Qty <= 0 && (f.ReorderLevel is > 0
                || f.DaysSinceLastOut is <= DeadDays))
            .Select(f =>
            {
                decimal? lost = EstimateLostSales(f.SalesRevenue, windowDays, f.DaysSinceLastOut);
                var reason = f.Qty < 0 ? "recorded below zero"
                    : f.DaysSinceLastOut is int d ? $"out for about {Math.Min(d, windowDays)} days" : "no sales history";
                return (F: f, Lost: lost, Row: Row(f, lost, reason));
            })
            .OrderByDescending(r => r.Lost ?? 0).ThenBy(r => r.F.Code).ToList();
        // Stock in hand but at or under its own reorder level
        var reorderRisk = facts.Where(f => f.Qty > 0 && f.ReorderLevel is > 0 && f.Qty <= f.ReorderLevel!.Value)
            .OrderBy(f => f.Qty / f.ReorderLevel!.Value)
            .Select(f => Row(f, null, $"reorder at {f.ReorderLevel:0.##}"))
            .ToList();

        // Over-stocked - above its maximum, or far more cover than it needs
        var overStock = new List<(InvItemFact F, decimal Excess, string Note)>();
        foreach (var f in stocked)
        {
            decimal excess = 0;
            var note = "";
            // Breaching the maximum takes precedence over the cover test, so each item is counted
            // once and carries a single note.
            if (f.MaxStock is > 0 && f.Qty > f.MaxStock)
            {
                excess = f.Qty - f.MaxStock.Value;
                note = $"above the maximum of {f.MaxStock:0.##}";
            }
            else if (f.ConsQty > 0)
            {
                var daily = f.ConsQty / windowDays;
                var cover = f.Qty / daily;
                if (cover > CoverLimitDays)
                {
                    // Excess is the quantity above 180 days of cover. Example: ConsQty 30 over 30
                    // days gives 1 a day, so Qty 250 leaves 70 in excess.
                    excess = f.Qty - daily * CoverLimitDays;
                    note = $"{cover:0} days of cover";
                }
            }
            if (excess <= 0) continue;
            // Excess is valued at average unit cost on hand. Qty is positive here because only
            // stocked rows get this far, so the division is defined. A zero or negative value
            // gives an excess of zero.
            var unitCost = f.Value > 0 ? f.Value / f.Qty : 0;
            overStock.Add((f, Math.Round(excess * unitCost, 4, MidpointRounding.AwayFromZero), note));
        }
        var overStockRows = overStock.OrderByDescending(o => o.Excess).Take(TopN)
            .Select(o => Row(o.F, o.Excess, o.Note)).ToList();

        // Negative balances
        var negatives = facts.Where(f => f.Qty < 0).OrderBy(f => f.Qty).Take(TopN)
            .Select(f => Row(f, null, "more issued than received")).ToList();

        // Null lost-sales estimates are skipped. The total is reported as null when no row has an
        // estimate, so that it is not shown as zero.
        var lostSales = risk.Where(r => r.Lost.HasValue).Sum(r => r.Lost!.Value);

        return new InvAnalysis(
            stocked.Count, totalValue, totalOpening, totalCons,
            Turnover(totalCons, totalOpening, totalValue, windowDays),
            DaysOfCover(totalValue, totalCons, windowDays),
            abcClasses,
            topValue,
            categories,
            new InvBucket(slow.Count, slow.Sum(f => f.Value)),
            new InvBucket(dead.Count, dead.Sum(f => f.Value)),
            dead.OrderByDescending(f => f.Value).Take(TopN).Select(AgedRow).ToList(),
            slow.OrderByDescending(f => f.Value).Take(TopN).Select(AgedRow).ToList(),
            risk.Count, risk.Any(r => r.Lost.HasValue) ? lostSales : null,
            risk.Take(TopN).Select(r => r.Row).ToList(),
            reorderRisk.Count,
            reorderRisk.Take(TopN).ToList(),
            overStock.Count,
            overStock.Sum(r => r.Excess),
            overStockRows,
            facts.Count(f => f.Qty < 0),
            negatives,
            totalOpening > 0 ? Math.Round((totalValue - totalOpening) / totalOpening * 100, 1, MidpointRounding.AwayFromZero) : null,
            totalValue > 0 ? Math.Round(dead.Sum(f => f.Value) / totalValue * 100, 1, MidpointRounding.AwayFromZero) : 0m);
    }

    /// <summary>Class boundaries: A up to 80%, B up to 95%, C the rest.</summary>
    public static readonly decimal ACut = 0.80m;
    public static readonly decimal BCut = 0.95m;
}
