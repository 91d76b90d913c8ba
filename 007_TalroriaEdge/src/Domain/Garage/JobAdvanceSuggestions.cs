namespace Talroria.Edge.Domain.Garage;

public readonly record struct AdvanceOption(int Percent, decimal Amount);

/// The "Deposit Advance" offer: a percentage of the estimate total. One option per share
/// percent (100/50/30), rounded to the currency's decimals; empty when there is no positive estimate.
public static class JobAdvanceSuggestions
{
    public static readonly int[] Percents = [100, 50, 30];

    public static IReadOnlyList<AdvanceOption> Options(decimal? estimateTotal, int currencyDecimals)
    {
        // A null, zero or negative estimate offers nothing.
        if (estimateTotal is null or <= 0) return [];
        var options = new List<AdvanceOption>(Percents.Length);
        foreach (var p in Percents)
        {
            var amt = MoneyMath.Round(estimateTotal.Value * p / 100m, currencyDecimals);
            // A small estimate can round a share down to zero. That share is dropped rather than
            // offered as zero.
            if (amt > 0) options.Add(new AdvanceOption(p, amt));
        }
        return options;
    }
}
