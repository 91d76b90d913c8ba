/*
 * Checks a pick of job lines against their current state, then prices it. Pick validates each
 * requested line and quantity and returns either a map of line key to quantity or a single
 * refusal. Preview prices that map with ShareOf and sums it. OpenTotal uses the same ShareOf
 * rounding to price what lines still have left to invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Per-line invoicing of a job's parts.
///
/// A job line that is <em>billable</em> and not yet <em>invoiced</em> is <em>open</em> — it has a quantity
/// and a <em>cost</em> left to invoice. Several lines can be picked for one invoice.
///
/// <para>
/// A line's invoiced share is <c>LineTotal × qty / Qty</c>, rounded to cents.
/// </para>
/// </summary>
public static class JobPartBilling
{
    /// <remarks>
    /// <c>Code</c> tells which kind of mistake was made: <see cref="PartLineCode"/> for the line itself,
    /// <see cref="PartQtyCode"/> for its quantity.
    /// </remarks>
    public sealed record Refusal(string Code, string Message);

    /// <summary>A picked line is wrong — a wrong Id, an empty pick, a duplicate, or a line that cannot be invoiced.</summary>
    public const string PartLineCode = "GARAGE_PART_LINE";

    /// <summary>A picked quantity is out of range.</summary>
    public const string PartQtyCode = "GARAGE_PART_QTY";

    /// <summary>
    /// What a line invoices for <c>qty</c> of its <c>lineQty</c>, rounded to cents.
    /// </summary>
    public static decimal ShareOf(decimal lineTotal, decimal lineQty, decimal qty) =>
        lineQty == 0m ? 0m : MoneyMath.Round2(lineTotal * qty / lineQty);

    /// <summary>
    /// Folds a pick's lines into the quantity each picked line invoices and what that quantity is worth.
    /// </summary>
    public static (IReadOnlyList<(Guid LineKey, decimal Qty, decimal Amount)> Lines, decimal Total) Preview(
        IReadOnlyList<JobLineState> states, IReadOnlyDictionary<Guid, decimal> picked)
    {
        // Line ids in states must be distinct, or ToDictionary throws. Every key in picked must be
        // one of them, or the indexer throws KeyNotFoundException, so picked is meant to come from
        // Pick.
        var byId = states.ToDictionary(s => s.LineId);
        // Each amount is rounded on its own: LineTotal 100, Qty 3 and picked qty 1 give 33.33.
        var lines = picked.Select(kv => (kv.Key, kv.Value, ShareOf(byId[kv.Key].LineTotal, byId[kv.Key].Qty, kv.Value))).ToList();
        // The total is the sum of the rounded amounts, so it always matches the returned lines.
        return (lines, lines.Sum(l => l.Item3));
    }

    /// <summary>
    /// The quantity each picked line invoices, checked before anything is written. An empty pick is a
    /// refusal too.
    /// </summary>
    public static (IReadOnlyDictionary<Guid, decimal>? Lines, Refusal? Refusal) Pick(IReadOnlyList<JobLineState> states, IReadOnlyList<(Guid LineKey, decimal Qty)> lines)
    {
        if (lines.Count == 0) return (null, new Refusal(PartLineCode, "Pick at least one line to invoice."));
        var byId = states.ToDictionary(s => s.LineId);
        var picked = new Dictionary<Guid, decimal>();
        foreach (var (lineKey, qty) in lines)
        {
            // The checks run in this order for each line, and the first one that fails refuses the
            // whole pick, so no partial map is ever returned.
            if (!byId.TryGetValue(lineKey, out var s)) return (null, new Refusal(PartLineCode, "One of the lines is not a line of this job. Reload the job and try again."));
            // Description comes first, then ItemCode, then the line number when both are null.
            var name = s.Description ?? s.ItemCode ?? $"Line {s.LineNo}";
            // This check works because a line is added to picked only after all of its checks
            // pass.
            if (picked.ContainsKey(lineKey)) return (null, new Refusal(PartLineCode, name + " is picked twice."));
            if (!s.Billable) return (null, new Refusal(PartLineCode, name + " is not approved, so it cannot be invoiced."));
            if (s.OpenQty <= 0m) return (null, new Refusal(PartLineCode, name + " is already invoiced."));
            if (qty <= 0m) return (null, new Refusal(PartQtyCode, name + ": the quantity to invoice must be more than 0."));
            // For example, OpenQty 2.5 with qty 3 is refused with "only 2.5 is left to invoice".
            if (qty > s.OpenQty) return (null, new Refusal(PartQtyCode, name + ": only " + QtyText(s.OpenQty) + " is left to invoice."));
            picked[lineKey] = qty;
        }
        return (picked, null);
    }

    /// <summary>An open line's open cost; zero for a line that is not billable or has nothing left to invoice.</summary>
    public static decimal OpenTotal(JobLineState s) => s.Billable && s.OpenQty > 0m ? ShareOf(s.LineTotal, s.Qty, s.OpenQty) : 0m;

    /// <summary>The summed open cost of the given lines.</summary>
    public static decimal OpenTotal(IEnumerable<JobLineState> lines) => lines.Sum(OpenTotal);

    /// <summary>
    /// Shows up to four decimals, drops trailing zeros and always uses a dot, so 2.5000 becomes 2.5
    /// and 3 becomes 3.
    /// </summary>
    private static string QtyText(decimal qty) => qty.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
