/*
 * Builds a fleet customer's statement from invoices: blank labels are cleaned, invoices are
 * grouped by LPO and then by car plate, and each level gets the same count, amount, VAT, total,
 * received and outstanding sums. Open invoices are also spread over the ageing buckets.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record FleetLpo(string? Lpo, FleetTotals Totals, IReadOnlyList<FleetCar> Cars);

public static class GarageFleetStatement
{
    public static FleetTotals Totals(IEnumerable<FleetInvoice> invoices)
    {
        // Six Sum passes follow, so a sequence that is not already a collection is materialised
        // once; a negative outstanding, such as −20, counts as 0 owed.
        var list = invoices as IReadOnlyCollection<FleetInvoice> ?? invoices.ToList();
        return new FleetTotals(
            list.Count,
            list.Sum(i => i.Amount),
            list.Sum(i => i.Vat),
            list.Sum(i => i.Total),
            list.Sum(i => GarageReportMath.Received(i.Total, i.Outstanding)),
            list.Sum(i => Math.Max(i.Outstanding, 0m)));
    }

    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public static IReadOnlyList<FleetLpo> Group(IEnumerable<FleetInvoice> invoices)
    {
        // Blank or whitespace-only LPO and plate values become null and the rest are trimmed, so "
        // ab1 " and "AB1" end up in one group.
        var items = invoices.Select(i => i with { Lpo = Clean(i.Lpo), Plate = Clean(i.Plate) }).ToList();
        // Keys are upper-cased so casing never splits a group, while the label shown is the first
        // invoice's own spelling. The group with no LPO (key "") sorts after all named ones. Cars
        // inside follow the same rule, and their invoices are ordered by date, then by number.
        return items.GroupBy(i => i.Lpo?.ToUpperInvariant() ?? "", StringComparer.Ordinal)
            .OrderBy(g => g.Key == "" ? 1 : 0)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new FleetLpo(
                g.First().Lpo,
                Totals(g),
                g.GroupBy(i => i.Plate?.ToUpperInvariant() ?? "", StringComparer.Ordinal)
                 .OrderBy(c => c.Key == "" ? 1 : 0)
                 .ThenBy(c => c.Key, StringComparer.Ordinal)
                 .Select(c => new FleetCar(c.First().Plate, Totals(c), c.OrderBy(i => i.Date).ThenBy(i => i.No, StringComparer.Ordinal).ToList()))
                 .ToList()))
            .ToList();
    }

    // The reused ageing buckets over the open invoices, days_overdue = today − issue date
    public static IReadOnlyList<AgeBucketTotal> Ageing(IEnumerable<(DateOnly issue, decimal outstanding)> open, DateOnly today) =>
        GarageReportMath.ByBucket(
            open.Where(o => o.outstanding > 0m)
                .Select(o => (Days: GarageReportMath.DaysBetween(o.issue, today), o.outstanding)),
            GarageReportMath.InsurerBuckets,
            GarageReportMath.InvoiceBucket);
}
