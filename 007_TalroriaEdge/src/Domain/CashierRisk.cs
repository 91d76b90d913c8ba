using System.Globalization;

namespace Talroria.Edge.Domain;

/// <summary>
/// One cashier's shape in a period: how many receipts they rang and how many times a receipt went wrong
/// (refund, cancelled/voided receipt, line void, manual discount), and how the till did on their shifts.
/// </summary>
public sealed record CashierStat(
    Guid? UserId,
    string Name,
    int Receipts,
    decimal Takings,
    int Refunds,
    decimal RefundValue,
    int Cancellations,
    int Voids,
    int Discounts,
    int PriceOverrides,
    int ShiftsClosed,
    int ShortShifts,
    decimal OverShort);

/// <summary>
/// A cashier who met at least one listing condition, with the shop rate kept beside theirs so the
/// sentence can show both.
/// </summary>
public sealed record CashierAttention(
    Guid? UserId,
    string Name,
    int Events,
    decimal EventsPer100,
    decimal ShopEventsPer100,
    int ShortShifts,
    decimal OverShort,
    decimal Score,
    IReadOnlyList<string> Reasons);

/// <summary>
/// Ranking cashiers by how often things go wrong on the till, against the rest of the staff in the same period.
///
/// THIS IS A RISK SIGNAL, NOT A FINDING AGAINST SOMEONE. A bookshop's returns desk, a training cashier, the person
/// who runs the gift counter, someone on a different till - all of them look different from the team average for
/// perfectly innocent reasons. The output is a prompt for a conversation with that cashier (or for looking at the
/// till together), never a conclusion to put on a personnel file.
/// </summary>
public static class CashierRisk
{
    /// <summary>
    /// A cashier must be at least this many times the shop average to be listed (and have enough events/shifts to
    /// mean anything at all). One refund in a quiet shift is not a pattern.
    /// </summary>
    public const decimal Multiple = 1.5m; // 1.5x the shop average per 100 receipts

    /// <summary>A cashier with fewer receipts than this is never flagged on rates - the rate is meaningless.</summary>
    public const int MinReceipts = 20;

    /// <summary>A cashier with fewer than this many wrong-receipt events is never flagged on rates.</summary>
    public const int MinEvents = 5;

    /// <summary>The till must have been short on at least this many of their closed shifts to be flagged on that.</summary>
    public const int MinShortShifts = 2;

    /// <summary>The human-readable rule.</summary>
    public const string Rule = "A cashier is listed when (1) refunds + cancelled receipts + line voids + manual discounts per 100 receipts are at least 1.5 times the shop average (and there are at least 20 receipts and 5 such events), or (2) the till was short on 2 or more closed shifts. This is a prompt for a conversation, not a finding: a busy returns desk or a training cashier can look like this for good reasons.";

    /// <summary>
    /// Price overrides are not counted as events.
    /// </summary>
    public static int Events(CashierStat c) => c.Refunds + c.Cancellations + c.Voids + c.Discounts;

    /// <summary>Events per 100 receipts, rounded to 0.1. Zero when there were no receipts at all.</summary>
    public static decimal Per100(int events, int receipts) =>
        receipts <= 0 ? 0 : Math.Round(events * 100m / receipts, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The cashiers worth a conversation, most notable first. <paramref name="stats"/> should be every mover who
    /// rang at least one receipt in the period - the shop average has to be "of the team", or a busy desk flags itself.
    /// </summary>
    public static IReadOnlyList<CashierAttention> Rank(IReadOnlyList<CashierStat> stats, Func<decimal, string>? money = null)
    {
        // Without a formatter the short total prints as an invariant two-decimal number with no
        // currency.
        money ??= v => v.ToString("0.00", CultureInfo.InvariantCulture);

        int shopReceipts = stats.Sum(c => c.Receipts);
        // The shop rate is pooled over all receipts, not an average of per-cashier rates, so busy
        // cashiers weigh more; e.g. 30 events on 1000 receipts is 3.0.
        decimal shop = Per100(stats.Sum(Events), shopReceipts);

        var list = new List<CashierAttention>();
        foreach (var c in stats)
        {
            int events = Events(c);
            var per100 = Per100(events, c.Receipts);

            var reasons = new List<string>();
            decimal score = 0m;

            // No rate flag when the shop rate is zero, since the multiple has no meaning and the
            // score would divide by zero.
            if (c.Receipts >= MinReceipts && events >= MinEvents && shop > 0 && per100 >= shop * Multiple)
            {
                var parts = new List<string>();
                if (c.Refunds > 0) parts.Add($"{c.Refunds} refund{(c.Refunds == 1 ? "" : "s")}");
                if (c.Cancellations > 0) parts.Add($"{c.Cancellations} cancelled receipt{(c.Cancellations == 1 ? "" : "s")}");
                if (c.Voids > 0) parts.Add($"{c.Voids} line void{(c.Voids == 1 ? "" : "s")}");
                if (c.Discounts > 0) parts.Add($"{c.Discounts} manual discount{(c.Discounts == 1 ? "" : "s")}");
                reasons.Add($"{per100.ToString("0.0", CultureInfo.InvariantCulture)} refunds, cancellations, voids and " +
                    $"discounts per 100 receipts against a shop average of {shop.ToString("0.0", CultureInfo.InvariantCulture)} " +
                    $"({string.Join(", ", parts)} on {c.Receipts} receipts).");
                // With shop 3.0 and cashier 6.0 this adds 2.0; at the threshold it is at least
                // 1.5.
                score += per100 / shop; // how many times the shop average
            }

            if (c.ShortShifts >= MinShortShifts)
            {
                // Only a net shortfall prints an amount; a till that was short on some shifts but
                // over in total gets no figure.
                reasons.Add($"The till was short on {c.ShortShifts} of {c.ShiftsClosed} closed shifts" +
                    (c.OverShort < 0 ? $" ({money(-c.OverShort)} short in total)." : "."));
                // Each short shift adds one point, so two short shifts outweigh a rate of about
                // twice the shop average.
                score += c.ShortShifts;
            }

            if (reasons.Count == 0) continue;

            // The score is rounded to two places before ordering, so near-equal scores tie and
            // fall to event count, then name.
            list.Add(new CashierAttention(c.UserId, c.Name, events, per100, shop, c.ShortShifts, c.OverShort, Math.Round(score, 2), reasons));
        }

        return list
            .OrderByDescending(a => a.Score)
            .ThenByDescending(a => a.Events)
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
