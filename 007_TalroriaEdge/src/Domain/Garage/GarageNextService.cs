/*
 * Suggests the next service from a vehicle's intervals: the earliest due date, the lowest due
 * mileage and the names of the services involved.
 */
namespace Talroria.Edge.Domain.Garage;

public static class GarageNextService
{
    public sealed record Interval(string Name, int? Months, int? Km);

    public sealed record Suggestion(DateOnly? Date, decimal? Km, IReadOnlyList<string> Services);

    public static Suggestion Suggest(DateOnly invoiceDate, decimal? odometer, IEnumerable<Interval> intervals)
    {
        // Lifted comparisons with null are false, so an interval with neither positive months nor
        // positive km is dropped.
        var usable = intervals.Where(i => i.Months > 0 || i.Km > 0).ToList();
        var months = usable.Where(i => i.Months > 0).Select(i => i.Months!.Value).ToList();
        var kms = usable.Where(i => i.Km > 0).Select(i => i.Km!.Value).ToList();
        DateOnly? date = months.Count > 0 ? invoiceDate.AddMonths(months.Min()) : null;
        // Example: odometer 52000 with km intervals 10000 and 15000 gives 62000; a missing or
        // negative odometer gives null.
        decimal? km = kms.Count > 0 && odometer is { } o && o >= 0 ? o + kms.Min() : null;
        var services = usable.Select(i => i.Name).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.Ordinal).ToList();
        return new Suggestion(date, km, services);
    }
}
