/*
 * Turns one period's point-of-sale figures into a list of plain sentences for an owner. PosFigures
 * carries the counts and amounts, and PosAssessment.Lines reads them in a fixed order: sales,
 * average ticket, busiest hour, tender mix, refunds, till events, drawer, paid-outs, promotions,
 * exchanges, and finally cashier attention. Each sentence is added only when its threshold is met.
 * Money is formatted by OwnerDigestText.Money with the caller's currency and decimal count, and
 * percentages use the invariant culture.
 */
namespace Talroria.Edge.Domain;

/// <summary>PosLens's figures for one period, factored as their own type so every reading of them
/// (<see cref="PosAssessment"/> among them) works from the same numbers.</summary>
public sealed record PosFigures(int Receipts, decimal Takings, int PriorReceipts, decimal PriorTakings,
    int Refunds, decimal RefundValue, int Cancellations, int Voids, int Discounts, int PriceOverrides,
    int ShiftsClosed, int ShortShifts, decimal OverShort, decimal PaidIn, decimal PaidOut, int PaidOutCount,
    string? TopTender, decimal TopTenderPct, int? PeakHour, decimal PeakHourPct, int PromoReceipts,
    string? TopPromo, int AttentionCount, int Exchanges);

/// <summary>Plain-English reading of PosLens figures - English only, no AI. Threshold-based text
/// templates.</summary>
public static class PosAssessment
{
    /// <summary>
    /// Builds a new list on each call, and the order of the sentences follows the order of the
    /// checks below.
    /// </summary>
    public static IReadOnlyList<string> Lines(PosFigures f, string currency, int decimals)
    {
        // Prefixes the currency text and a space to each formatted amount, for example "GBP 12.50"
        // when decimals is 2.
        string M(decimal v) => currency + " " + OwnerDigestText.Money(v, decimals);
        var lines = new List<string>();
        // With no receipts the method returns here, which also keeps the later divisions by
        // Receipts from ever dividing by zero.
        if (f.Receipts == 0)
        {
            lines.Add("No till sales were recorded in this period.");
            // Refunds are still reported on a day without sales, with the verb agreeing in number.
            if (f.Refunds > 0) lines.Add($"{f.Refunds} refund{(f.Refunds == 1 ? " was" : "s were")} still processed ({M(f.RefundValue)}).");
            return lines;
        }

        // Sales - and how they sit against the period before.
        var salesLine = $"The tills took {M(f.Takings)} from {f.Receipts} receipt{(f.Receipts == 1 ? "" : "s")}";
        // A comparison is made only when there were prior takings; a null or "new" result from
        // Change leaves the sales sentence without a comparison.
        if (f.PriorTakings > 0)
        {
            var change = OwnerDigestText.Change(f.Takings, f.PriorTakings);
            if (change is not null && change != "new") salesLine += ", " + change + " against the period before";
        }
        lines.Add(salesLine + ".");

        // For example, takings of 1,200 over 48 receipts give an average ticket of 25.
        var avgTicket = f.Takings / f.Receipts;
        if (f.PriorReceipts > 0 && f.PriorTakings > 0)
        {
            var priorTicket = f.PriorTakings / f.PriorReceipts;
            // Reported only for a move of at least 5%: a prior ticket of 25 against a current one
            // of 27 is 2/25 = 8%, so the sentence reads "up 8%".
            if (priorTicket > 0 && Math.Abs(avgTicket - priorTicket) / priorTicket >= 0.05m)
            {
                var dir = avgTicket > priorTicket ? "up" : "down";
                lines.Add($"The average ticket is {M(avgTicket)}, {dir} {(Math.Abs(avgTicket - priorTicket) / priorTicket * 100m).ToString("0", Inv)}% on the period before.");
            }
        }

        // Busiest hour.
        if (f.PeakHour is { } hr && f.Receipts >= 20 && f.PeakHourPct >= 12)
            lines.Add($"The busiest hour is {hr:00}:00 to {((hr + 1) % 24):00}:00, with {f.PeakHourPct.ToString("0", Inv)}% of all receipts.");

        // Takings mix.
        if (f.TopTender is not null && f.TopTenderPct >= 60)
            lines.Add($"{f.TopTenderPct.ToString("0", Inv)}% of takings were paid by {f.TopTender.ToLowerInvariant()}.");

        // Refunds.
        if (f.Refunds > 0 && f.Refunds * 10 >= f.Receipts)
            lines.Add($"{f.Refunds} refund{(f.Refunds == 1 ? "" : "s")} ({M(f.RefundValue)}) against {f.Receipts} receipts is a high return rate - worth a look.");
        else if (f.Refunds > 0)
            lines.Add($"{f.Refunds} refund{(f.Refunds == 1 ? " was" : "s were")} processed, worth {M(f.RefundValue)}.");

        // Other till events.
        var events = new List<string>();
        if (f.Cancellations > 0) events.Add($"{f.Cancellations} cancelled receipt{(f.Cancellations == 1 ? "" : "s")}");
        if (f.Voids > 0) events.Add($"{f.Voids} line void{(f.Voids == 1 ? "" : "s")}");
        if (f.Discounts > 0) events.Add($"{f.Discounts} manual discount{(f.Discounts == 1 ? "" : "s")}");
        if (f.PriceOverrides > 0) events.Add($"{f.PriceOverrides} price override{(f.PriceOverrides == 1 ? "" : "s")}");
        if (events.Count > 0) lines.Add("At the tills there were " + string.Join(", ", events) + ".");

        // Drawer.
        if (f.ShiftsClosed > 0 && Math.Abs(f.OverShort) >= 1m)
            lines.Add($"Drawer counts were {(f.OverShort < 0 ? "short" : "over")} by {M(Math.Abs(f.OverShort))} across {f.ShiftsClosed} closed shift{(f.ShiftsClosed == 1 ? "" : "s")}{(f.ShortShifts > 0 ? $", {f.ShortShifts} of them short." : ".")}");
        else if (f.ShiftsClosed > 0 && f.ShortShifts == 0)
            lines.Add($"All {f.ShiftsClosed} closed shift{(f.ShiftsClosed == 1 ? "" : "s")} counted correctly.");

        // Paid-outs.
        if (f.PaidOut > 0)
        {
            // The share stays 0 when takings are zero. For example, 60 paid out of 1,000 takings
            // is 6%, which passes the 5% mark and adds the "check the reasons" warning.
            var share = f.Takings > 0 ? f.PaidOut / f.Takings * 100m : 0m;
            lines.Add($"{M(f.PaidOut)} was paid out of the tills in {f.PaidOutCount} movement{(f.PaidOutCount == 1 ? "" : "s")}{(share >= 5 ? " (" + share.ToString("0", Inv) + "% of takings) - check the reasons." : ".")}");
        }

        // Promotions.
        if (f.PromoReceipts > 0)
            lines.Add($"Promotions were used on {((decimal)f.PromoReceipts * 100m / f.Receipts).ToString("0", Inv)}% of receipts" + (f.TopPromo is null ? "." : ", most often " + f.TopPromo + "."));

        // Exchanges.
        if (f.Exchanges > 0)
            lines.Add($"{f.Exchanges} exchange{(f.Exchanges == 1 ? " was" : "s were")} done at the tills.");

        // Flagged cashiers take precedence over the all-clear. The all-clear also needs no
        // cancellations, voids, discounts, refunds or short shifts, but price overrides and
        // paid-outs do not block it.
        if (f.AttentionCount > 0)
            lines.Add($"{f.AttentionCount} cashier{(f.AttentionCount == 1 ? " shows" : "s show")} a pattern worth a conversation - see the attention list for the rule and the figures.");
        else if (lines.Count > 0 && f.Cancellations + f.Voids + f.Discounts + f.Refunds == 0 && f.ShortShifts == 0)
            lines.Add("Nothing at the tills needs attention.");

        return lines;
    }

    /// <summary>
    /// Used with the "0" format so that percentages render the same whatever the server's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
