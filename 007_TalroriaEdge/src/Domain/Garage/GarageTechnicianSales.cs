using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// A technician's sales: invoiced revenue with the jobs they
/// were sent on, the quote lines and the sold hours behind it,
/// plus revenue per hour when hours were sold. The unallocated
/// bucket (<see cref="GarageTechnicianSales.NotAssigned"/>) renders
/// with an empty name; its revenue per hour is always null.
/// </summary>
public sealed record TechnicianSalesRow(
    Guid TechnicianId,
    string Name,
    int Jobs,
    int Lines,
    decimal SoldHours,
    decimal Revenue,
    decimal? RevenuePerHour);

/// <summary>
/// A technician's sales for a period: invoiced revenue is split
/// across the quote lines' best-fit events by the labour hours
/// each one sold (quantity → base hours), so work handed over
/// between technicians is split too. The remainder is the
/// unallocated ("Not assigned") bucket — a job that was never
/// sent to a technician is not an error, it is still sold
/// revenue; the bucket keeps the report and its drill-down fully
/// comparable.
/// </summary>
public static class GarageTechnicianSales
{
    /// <summary>
    /// The reserved technician key of the unallocated bucket.
    /// Defined in <see cref="GarageProductivity"/> —
    /// re-exported here so the bucket's drill-down resolves
    /// unchanged.
    /// </summary>
    public static readonly Guid NotAssigned = GarageProductivity.NotAssigned;

    /// <summary>
    /// Splits a line's invoiced net across technicians
    /// proportionally to their sold-hour weights. When nothing was
    /// sold against the line, the line's net goes to the
    /// unallocated bucket; when hours were sold but every weight
    /// is zero, the weights of the real technicians are treated as
    /// equal so no invoiced net is suppressed. The rounding
    /// remainder lands on the heaviest technician (ties: smallest
    /// Guid), so each line's parts always sum exactly to its net.
    /// </summary>
    public static IReadOnlyDictionary<Guid, decimal> Split(
        decimal net,
        IReadOnlyDictionary<Guid, decimal> hoursByTechnician,
        int decimals)
    {
        var result = new Dictionary<Guid, decimal>();

        // With no sold hours against the line, the whole net goes to the unallocated bucket.
        if (hoursByTechnician.Count == 0)
        {
            result[NotAssigned] = net;
            return result;
        }

        // Negative hours are clamped to zero, so no share can turn negative or inflate the others.
        var zeroed = hoursByTechnician.ToDictionary(
            kv => kv.Key, kv => Math.Max(kv.Value, 0m));

        if (zeroed.Values.Sum() <= 0m)
        {
            // The unallocated key is left out of the equal split, so net only falls back to the
            // bucket when no real technician is present.
            var realTechnicians = zeroed.Keys.Where(k => k != NotAssigned).ToList();
            if (realTechnicians.Count == 0)
            {
                result[NotAssigned] = net;
                return result;
            }

            zeroed = realTechnicians.ToDictionary(k => k, _ => 1m);
        }

        var total = zeroed.Values.Sum();
        // Each share is rounded separately. For example, net 100 over hours 1 and 2 at 2 decimals
        // gives 33.33 and 66.67.
        foreach (var (technicianId, hours) in zeroed)
        {
            result[technicianId] = Math.Round(
                net * hours / total, decimals, MidpointRounding.AwayFromZero);
        }

        // Three equal weights on net 100 give 33.33 each, totalling 99.99. The 0.01 left over is
        // added below, so the parts always sum to net.
        var remainder = net - result.Values.Sum();
        if (remainder != 0m)
        {
            // Ties on weight are broken by Guid order, so the same input always puts the remainder
            // on the same technician.
            var heaviest = zeroed
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .First();
            result[heaviest.Key] = result[heaviest.Key] + remainder;
        }

        return result;
    }

    /// <summary>
    /// Invoiced revenue per technician across the set's invoice
    /// facts in base, attributed at line level through the sold
    /// facts, always displayed with its sold hours (revenue per
    /// hour where hours were sold). Rows ordered by revenue
    /// descending, then by name, with the unallocated bucket
    /// wherever that ranks; <paramref name="onlyTechnician"/> keeps
    /// just one technician's row.
    /// </summary>
    /// <remarks>
    /// A job with lines sold against several technicians counts
    /// as one job for each — so the jobs column sums above the
    /// total's unique job count.
    /// </remarks>
    public static (IReadOnlyList<TechnicianSalesRow> Rows, TechnicianSalesRow Total) Build(
        WorkSet set,
        Guid? onlyTechnician,
        int decimals)
    {
        var revenue = new Dictionary<Guid, decimal>();
        var hours = new Dictionary<Guid, decimal>();
        var lines = new Dictionary<Guid, int>();
        var jobs = new Dictionary<Guid, HashSet<Guid>>();

        // Only lines flagged InBase contribute to revenue, hours, lines or jobs.
        foreach (var line in set.Lines.Where(l => l.InBase))
        {
            // Assignments for the job are narrowed to this line's key, so each line is split only
            // by the estimates made for it.
            var withHours = set.Assignments[line.JobId]
                .Where(a => a.Key.LineKey == line.LineKey)
                .Select(a => (a.Key.TechnicianId, a.Value.EstHours))
                .ToList();
            var sold = GarageProductivity.SoldByTechnician(line.Qty, line.Uom, withHours);
            foreach (var (technicianId, net) in Split(line.Net, sold, decimals))
            {
                // The filter is applied after the split, so a technician's share here equals their
                // share in the unfiltered report.
                if (onlyTechnician is { } key && technicianId != key)
                {
                    continue;
                }

                revenue[technicianId] = revenue.GetValueOrDefault(technicianId) + net;
                // A technician who got net through the equal-weight fallback or the bucket may
                // have no entry in sold, so they add 0 hours.
                hours[technicianId] =
                    hours.GetValueOrDefault(technicianId) + sold.GetValueOrDefault(technicianId);
                // A line counts once for every technician who receives a share, so the line counts
                // can exceed the number of lines in the set.
                lines[technicianId] = lines.GetValueOrDefault(technicianId) + 1;
                if (!jobs.TryGetValue(technicianId, out var jobSet))
                {
                    jobs[technicianId] = jobSet = new HashSet<Guid>();
                }

                // The HashSet keeps a job counted once per technician, however many of its lines
                // that technician shares in.
                jobSet.Add(line.JobId);
            }
        }

        // Technician rows with their sold hours; the unallocated
        // bucket has no name and no revenue per hour.
        var rows = revenue.Keys
            .Select(t => new TechnicianSalesRow(
                t,
                t == NotAssigned
                    ? string.Empty
                    : set.TechnicianNames.GetValueOrDefault(t) ?? "?",
                jobs[t].Count,
                lines[t],
                hours.GetValueOrDefault(t),
                revenue[t],
                t == NotAssigned
                    ? null
                    : GarageLabourHours.RevenuePerHour(
                        revenue[t], hours.GetValueOrDefault(t), decimals)))
            .OrderByDescending(r => r.Revenue)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Job counts cannot be summed per row (a job sent to two
        // technicians counts once per technician), but the total
        // is unique jobs; revenue and lines sum.
        var total = new TechnicianSalesRow(
            Guid.Empty,
            "Total",
            jobs.Values.SelectMany(j => j).Distinct().Count(),
            rows.Sum(r => r.Lines),
            rows.Sum(r => r.SoldHours),
            rows.Sum(r => r.Revenue),
            GarageLabourHours.RevenuePerHour(
                rows.Where(r => r.TechnicianId != NotAssigned).Sum(r => r.Revenue),
                rows.Where(r => r.TechnicianId != NotAssigned).Sum(r => r.SoldHours),
                decimals));

        return (rows, total);
    }
}
