namespace Talroria.Edge.Domain;
/// <summary>
/// Automatic promotions — the pure decision logic, no I/O (the store loads the facts
/// beforehand and hands them in).
///
/// Per cart line, every eligible rule whose scope matches yields a percentage:
///   - all combinable rules are summed together;
///   - the best non-combinable rule (by priority, then by percentage) wins instead of the
///     sum when its percentage is at least as large as the sum;
///   - the result is capped by the smallest MaxCapPct among the chosen rules and by 100%.
///
/// AMOUNT is turned into a percentage of the line's rate before it is combined.
/// QTY_SLAB picks the band the line's quantity falls in.
/// BOGO is given the whole cart so it can pair a get-item with a buy-item.
/// </summary>
public static class PromotionEngine
{
    /// <summary>
    /// The percentage of a promotion, rounded to four decimal places.
    /// </summary>
    public static decimal RoundPct(decimal pct) => Math.Round(pct, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Evaluate all the known promotions over the cart (the lines that have quantity and rate).
    ///
    /// A <see cref="PromoLineResult"/> is only given back for a line that gets a discount.
    /// </summary>
    public static IReadOnlyList<PromoLineResult> Evaluate(
        IReadOnlyList<PromoRule> rules, IReadOnlyList<PromoCartLine> lines, PromoContext ctx)
    {
        var active = rules.Where(r => IsEligible(r, ctx)).ToList();
        var results = new List<PromoLineResult>();
        if (active.Count == 0) return results;
        foreach (var line in lines)
        {
            if (line.Qty <= 0 || line.Rate <= 0) continue;
            var candidates = new List<(PromoRule Rule, decimal Pct)>();
            foreach (var r in active)
            {
                if (!ScopeMatches(r, line, ctx)) continue;
                var linePct = PercentFor(r, line, lines);
                if (linePct > 0) candidates.Add((r, Math.Min(linePct, 100m)));
            }
            if (candidates.Count == 0) continue;
            // Combinable rates are summed; the best non-combinable one wins if it is at least as large.
            var combinable = candidates.Where(c => c.Rule.Combinable).ToList();
            // A lower Priority value wins first, and Pct only breaks ties. So a
            // low-priority-number rule can beat a larger percentage.
            var bestNonCombinable = candidates.Where(c => !c.Rule.Combinable)
                .OrderBy(c => c.Rule.Priority)
                .ThenByDescending(c => c.Pct).FirstOrDefault();
            decimal summed = combinable.Sum(c => c.Pct);
            List<(PromoRule Rule, decimal Pct)> chosen;
            // A tie goes to the non-combinable rule. With no candidates at all, FirstOrDefault
            // gives a default tuple whose Rule is null.
            if (bestNonCombinable.Rule is not null && bestNonCombinable.Pct >= summed)
                chosen = new() { bestNonCombinable };
            else
                chosen = combinable;
            if (chosen.Count == 0) continue;
            // No combination of rates can exceed the smallest cap among the chosen rules,
            // and the hard limit of 100% is always respected.
            decimal sum = chosen.Sum(c => c.Pct);
            decimal cap = chosen.Where(c => c.Rule.MaxCapPct.HasValue)
                             .Select(c => c.Rule.MaxCapPct!.Value)
                             .DefaultIfEmpty(100m).Min();
            decimal pct = RoundPct(Math.Min(Math.Min(sum, cap), 100m));
            if (pct <= 0) continue;
            var applied = chosen.Select(c => new PromoApplied(
                c.Rule.Code, c.Rule.Name, c.Rule.RuleType, RoundPct(c.Pct), c.Rule.RequiresApproval)).ToList();
            // The amount is the whole line value times the final percent. Example: 3 × 10 × 40 /
            // 100 = 12.
            var amount = Math.Round(line.Qty * line.Rate * pct / 100m, 4, MidpointRounding.AwayFromZero);
            results.Add(new PromoLineResult(line.Index, pct, amount,
                chosen.Any(c => c.Rule.RequiresApproval), applied));
        }
        return results;
    }

    /// <summary>Checks the rule's date range, weekdays, time window, branch and customer group; a COUPON
    /// rule is only eligible when its code is among the codes in <c>ctx.Coupons</c>.</summary>
    public static bool IsEligible(PromoRule rule, PromoContext ctx)
    {
        var today = DateOnly.FromDateTime(ctx.LocalNow);
        if (rule.DateFrom is { } df && today < df) return false;
        if (rule.DateTo is { } dt && today > dt) return false;
        var now = TimeOnly.FromDateTime(ctx.LocalNow);
        if (rule.DaysOfWeek is { Count: > 0 })
        {
            int day = (int)ctx.LocalNow.DayOfWeek;   // A time window that wraps past midnight
                                                     // (e.g. Fri 23:00 → Sat 03:00) counts its early hours
                                                     // as belonging to the previous day.
            if (rule.TimeFrom is { } wtf && rule.TimeTo is { } wtt && wtt <= wtf
                && now < rule.TimeTo.Value) day = (day + 6) % 7;
            if (!rule.DaysOfWeek.Contains(day)) return false;
        }
        if (rule.TimeFrom is { } tf && rule.TimeTo is { } tt)
        {
            // When start and end are equal, the window covers the whole day.
            bool within = tf < tt ? now >= tf && now < tt : now >= tf || now < tt; // wraps around midnight when the end is not after the start
            if (!within) return false;
        }
        else if (rule.TimeFrom is { } from && now < from) return false;
        else if (rule.TimeTo is { } until && now >= until) return false;
        if (rule.BranchId is { } b && ctx.BranchId != b) return false;
        if (!string.IsNullOrWhiteSpace(rule.CustomerGroup) &&
            !string.Equals(rule.CustomerGroup.Trim(), ctx.CustomerGroup?.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(rule.RuleType, "COUPON", StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(rule.CouponCode)) return false;
            // The codes in ctx.Coupons are compared exactly, so they must already be trimmed and
            // upper-cased to match.
            if (!ctx.Coupons.Contains(rule.CouponCode.Trim().ToUpperInvariant())) return false;
        }
        return true;
    }

    /// <summary>Whether the rule's <see cref="PromoRule.ScopeCode"/> matches the line for its
    /// <see cref="PromoRule.ScopeKind"/>; PRICE_LIST compares against <c>ctx.PriceListCode</c>.</summary>
    private static bool ScopeMatches(PromoRule rule, PromoCartLine line, PromoContext ctx)
    {
        string? code = rule.ScopeCode?.Trim();
        // ScopeKind is compared exactly and case-sensitively. An unknown kind matches nothing.
        return rule.ScopeKind switch
        {
            "ALL" => true,
            "ITEM" => Same(code, line.ItemCode),
            "CATEGORY" => Same(code, line.CategoryCode),
            "GROUP" => Same(code, line.GroupCode),
            "BRAND" => Same(code, line.BrandCode),
            "PRICE_LIST" => Same(code, ctx.PriceListCode),
            _ => false
        };
    }

    /// <summary>
    /// A blank rule code never matches, even against a blank line code.
    /// </summary>
    private static bool Same(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static decimal PercentFor(PromoRule rule, PromoCartLine line, IReadOnlyList<PromoCartLine> cart) => rule.RuleType switch
    {
        // A coupon's percentage works like any other percentage; it only differs in eligibility.
        "PERCENT" or "COUPON" => rule.Value is > 0 ? rule.Value.Value : 0m,
        // The amount is turned into a percentage of the line's rate; the cap limits it later.
        "AMOUNT" => rule.Value is > 0 ? rule.Value.Value / line.Rate * 100m : 0m,
        // QTY_SLAB: the band with the highest QtyFrom that the line's quantity falls in.
        "QTY_SLAB" => rule.Slabs
               .OrderByDescending(s => s.QtyFrom)
               .FirstOrDefault(s => line.Qty >= s.QtyFrom && (s.QtyTo is null || line.Qty <= s.QtyTo.Value)) is { } slab
               && slab.Pct > 0 ? slab.Pct : 0m,
        // BOGO: the free quantity expressed as a percentage of the line.
        "BOGO" => BogoPercent(rule, line, cart),
        _ => 0m
    };

    private static decimal BogoPercent(PromoRule rule, PromoCartLine line, IReadOnlyList<PromoCartLine> cart)
    {
        var p = rule.Bogo;
        if (p is null || p.BuyQty <= 0 || p.GetQty <= 0) return 0m;
        // Value is the share of each free unit that is given away, from 0 to 100. Without a
        // positive Value the unit is entirely free.
        decimal free = rule.Value is > 0 ? Math.Min(rule.Value.Value, 100m) : 100m;
        var buyItem = string.IsNullOrWhiteSpace(p.BuyItem) ? null : p.BuyItem.Trim();
        var getItem = string.IsNullOrWhiteSpace(p.GetItem) ? null : p.GetItem.Trim();
        // A deal counts as same-item when no get-item is named or when both codes are equal. The
        // paid and free units then come from this one line.
        bool isBuy = getItem is null || (buyItem is null && getItem is null) || Same(getItem, buyItem);
        decimal freeQty;
        if (isBuy)
        {
            if (buyItem is not null && !Same(buyItem, line.ItemCode)) return 0m;
            // Each repeat uses BuyQty + GetQty units of the line. Example: buy 2 get 1 with Qty 7
            // gives floor(7 / 3) = 2 repeats and 2 free units.
            decimal repeats = Math.Floor((line.Qty) / (p.BuyQty + p.GetQty));
            // MaxRepeats, if set, caps how many times the deal repeats.
            if (p.MaxRepeats > 0) repeats = Math.Min(repeats, p.MaxRepeats);
            freeQty = repeats * p.GetQty;
        }
        else
        {
            if (!Same(getItem, line.ItemCode)) return 0m;
            // The buy quantity is summed over every cart line with the buy-item code. When no
            // buy-item is named, Same returns false, so buys is 0 and nothing is free.
            decimal buys = cart.Where(c => Same(buyItem, c.ItemCode)).Sum(c => c.Qty);
            decimal repeats = Math.Floor(buys / p.BuyQty);
            if (p.MaxRepeats > 0) repeats = Math.Min(repeats, p.MaxRepeats);
            // The free quantity can never be more than what is on this get-line, nor more than
            // the get-lines before it in the cart have left of the deal.
            decimal taken = cart.Where(c => c.Index < line.Index && c.Qty > 0 && c.Rate > 0 && Same(getItem, c.ItemCode)).Sum(c => c.Qty);
            freeQty = Math.Min(Math.Max(repeats * p.GetQty - taken, 0m), line.Qty);
        }
        if (freeQty <= 0) return 0m;
        // Example: buy 2 get 1 free on a line of 3 at 100% gives 1 × 100 / 3 ≈ 33.33% of the line.
        // Qty is positive here because Evaluate skips lines without quantity.
        return freeQty * free / line.Qty;
    }
}
