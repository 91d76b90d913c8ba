using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The services profitability report. It cuts the same priced-and-invoiced WorkSet three ways, picked one
/// per request and never stacked: by service (item), by technician, or by vehicle make. A TOTAL row is
/// built alongside.
///
/// Hours are clocked presence. A service line's hours are the clock booked against its own line key; a
/// make row takes the clock of the whole jobs in it; a technician row takes that technician's clock.
/// </summary>
public static class GarageServices
{
    public const string ByService = "service";
    public const string ByTechnician = "technician";
    public const string ByMake = "make";
    public const string ByTotal = "total";

    public const string HoursNotByLineNote = "SERVICE_HOURS_NOT_BY_LINE";

    public static readonly string[] Groups = { ByService, ByTechnician, ByMake };

    private static decimal Hours(IEnumerable<WorkSegment> segments) => segments.Sum(WorkTime.Hours);

    /// <summary>
    /// The page and its TOTAL line in one pass over a WorkSet. The third value counts the jobs with clocked
    /// time on no line key. Throws on an unknown groupBy.
    /// </summary>
    public static (IReadOnlyList<ServiceGroup> Services, ServiceGroup Total, int Jobs) Build(
        WorkSet set, string groupBy, int decimals)
    {
        // Throws on a duplicate JobId; every line and segment below must name a job present here,
        // or the make lookup throws.
        var jobsById = set.Jobs.ToDictionary(j => j.JobId);
        // Keyed by (job, line key), so a line's clock never mixes with the same key on another
        // job; segments with no line key are left out.
        var clockedByLine = set.Segments.Where(s => s.LineKey.HasValue)
            .GroupBy(s => (s.JobId, s.LineKey!.Value), s => WorkTime.Hours(s))
            .ToDictionary(g => g.Key, g => g.Sum());
        // Jobs with clocked time on no line key: their hours cannot be split by line.
        int jobCount = set.Segments.Where(s => !s.LineKey.HasValue).Select(s => s.JobId).Distinct().Count();

        var rows = new List<ServiceGroup>();

        ServiceGroup Row(string key, string label, Guid? itemId, string? code, IReadOnlyList<WorkLineFact> lines,
            decimal clocked, bool byLineClock)
        {
            var qty = lines.Sum(l => l.Qty);
            var quoted = lines.Sum(l => l.StandardHours ?? 0m);
            // With the clock taken by line, efficiency rates only the standard hours of lines that were clocked.
            var rated = byLineClock
                ? lines.Where(l => clockedByLine.GetValueOrDefault((l.JobId, l.LineKey)) > 0m)
                    .Sum(l => l.StandardHours ?? 0m)
                : quoted;
            var revenue = lines.Where(l => l.InBase).Sum(l => l.Net);
            return new ServiceGroup(
                key, label, itemId, code, lines.Count,
                Qty: qty,
                Jobs: lines.Select(l => l.JobId).Distinct().Count(),
                SoldHours: lines.Sum(l => l.SoldHours),
                QuotedHours: quoted,
                Clocked: clocked,
                // Nothing to rate against: no efficiency rather than 0%.
                Efficiency: rated > 0m ? GarageProductivity.Efficiency(rated, clocked) : null,
                Revenue: revenue,
                AveragePrice: GarageUsage.AveragePrice(revenue, qty, decimals));
        }

        // ---- group rows -------------------------------------------------------------------
        if (groupBy == ByService)
        {
            // Lines with no item share one row under the empty Guid, labelled and coded by
            // whichever line comes first.
            foreach (var g in set.Lines.GroupBy(l => l.ItemId ?? Guid.Empty))
            {
                var ls = g.ToList();
                // Two lines in the same group with the same job and line key each add that key's
                // clock, so it counts twice.
                var clocked = ls.Sum(l => clockedByLine.GetValueOrDefault((l.JobId, l.LineKey)));
                rows.Add(Row(g.Key.ToString(), ls[0].ItemName, g.Key == Guid.Empty ? null : g.Key, ls[0].ItemCode, ls,
                    clocked, byLineClock: true));
            }
        }
        else if (groupBy == ByMake)
        {
            // Makes are keyed trimmed and upper-cased, so spellings differing only in case or spacing share a
            // row; the row's hours are the clock of its whole jobs.
            foreach (var g in set.Lines.GroupBy(l => (jobsById[l.JobId].Make ?? "").Trim().ToUpperInvariant()))
            {
                var ls = g.ToList();
                var jobIds = ls.Select(l => l.JobId).ToHashSet();
                // The label is the first line's spelling as stored; the key is the normalized
                // form.
                rows.Add(Row(g.Key, jobsById[ls[0].JobId].Make ?? "", null, null, ls,
                    Hours(set.Segments.Where(s => jobIds.Contains(s.JobId))), byLineClock: false));
            }
        }
        else if (groupBy == ByTechnician)
        {
            // A line's sold hours are split between the technicians assigned to its line key; the share with
            // no assignee is left out.
            var productive = new Dictionary<Guid, decimal>();
            var lineCount = new Dictionary<Guid, int>();
            var techJobs = new Dictionary<Guid, HashSet<Guid>>();
            var techQty = new Dictionary<Guid, decimal>();
            foreach (var l in set.Lines)
            {
                // Indexing Assignments by job throws if a line's job has no entry; only
                // assignments on this line's key count.
                var events = set.Assignments[l.JobId].Where(a => a.Key.Item1 == l.LineKey).Select(a => (a.Key.Item2, a.Value.EstHours)).ToList();
                foreach (var (techId, h) in GarageProductivity.SoldByTechnician(l.Qty, l.Uom, events))
                {
                    // Hours with no assignee are dropped here, so a technician's sold hours can
                    // sum to less than the line's.
                    if (techId == GarageProductivity.NotAssigned) continue;
                    productive[techId] = productive.GetValueOrDefault(techId) + h;
                    // A line split between several technicians counts once for each of them.
                    lineCount[techId] = lineCount.GetValueOrDefault(techId) + 1;
                    techQty[techId] = techQty.GetValueOrDefault(techId) + l.Qty;
                    if (!techJobs.TryGetValue(techId, out var set2)) set2 = techJobs[techId] = new HashSet<Guid>();
                    set2.Add(l.JobId);
                }
            }

            // Clocked hours per technician include time on any line or none, so a technician with
            // only clock and no sold share still gets a row.
            var clocked = set.Segments.GroupBy(s => s.TechnicianId).ToDictionary(g => g.Key, g => Hours(g));

            foreach (var techId in productive.Keys.Concat(clocked.Keys).Distinct())
            {
                // Despite the name, this is clocked presence, not sold hours.
                var sold = clocked.GetValueOrDefault(techId);
                rows.Add(new ServiceGroup(
                    techId.ToString(),
                    set.TechnicianNames.GetValueOrDefault(techId) ?? "?", null, null,
                    Lines: lineCount.GetValueOrDefault(techId),
                    Qty: techQty.GetValueOrDefault(techId),
                    Jobs: techJobs.TryGetValue(techId, out var jj) ? jj.Count : 0,
                    SoldHours: productive.GetValueOrDefault(techId),
                    QuotedHours: 0m,
                    Clocked: sold,
                    Efficiency: GarageProductivity.Efficiency(productive.GetValueOrDefault(techId), sold),
                    Revenue: null,
                    AveragePrice: null));
            }
        }
        else
            throw new ArgumentOutOfRangeException(nameof(groupBy), groupBy, "Unknown grouping.");

        // Rows with no revenue sort by sold hours, which are on a different scale; ties break by
        // label, ignoring case.
        var sorted = rows.OrderByDescending(r => r.Revenue ?? r.SoldHours).ThenBy(r => r.Label,
            StringComparer.OrdinalIgnoreCase).ToList();

        // Every clocked segment, line-keyed or not; the service TOTAL uses the by-line sum
        // instead.
        var sold2 = Hours(set.Segments);

        // By technician the TOTAL sums the rows against all clocked hours; otherwise it is a row over every
        // line, clocked by line for services and by all presence for makes.
        var total = groupBy == ByTechnician
            ? new ServiceGroup("TOTAL", "Total", null, null,
                Lines: sorted.Sum(r => r.Lines), Qty: sorted.Sum(r => r.Qty),
                Jobs: set.Jobs.Count(j => set.Lines.Any(l => l.JobId == j.JobId)),
                SoldHours: sorted.Sum(r => r.SoldHours), QuotedHours: 0m, Clocked: sold2,
                Efficiency: GarageProductivity.Efficiency(sorted.Sum(r => r.SoldHours), sold2),
                Revenue: null,
                AveragePrice: null)
            : Row("TOTAL", "Total", null, null, set.Lines,
                groupBy == ByService ? set.Lines.Sum(l => clockedByLine.GetValueOrDefault((l.JobId, l.LineKey))) : sold2,
                byLineClock: groupBy == ByService);

        // jobCount flags jobs whose unkeyed time is missing from the service rows' clock.
        return (sorted, total, jobCount);
    }
}
