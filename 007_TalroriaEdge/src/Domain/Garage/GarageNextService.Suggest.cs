namespace Talroria.Edge.Domain.Garage;

/// <summary>Snapshot-time next service suggestion.</summary>
public static class GarageNextService
{
    /// <summary>One interval row.</summary>
    /// <param name="Name">Service name.</param>
    /// <param name="Months">Months interval.</param>
    /// <param name="Km">Kilometre interval.</param>
    public sealed record Interval(string? Name, int? Months, int? Km);

    /// <summary>Suggested follow-up.</summary>
    /// <param name="Date">Suggested date.</param>
    /// <param name="Km">Suggested kilometres.</param>
    /// <param name="Services">Suggested service names.</param>
    public sealed record Suggestion(DateOnly? Date, decimal? Km, IReadOnlyList<string> Services);

    /// <summary>Computes date and km suggestions.</summary>
    /// <param name="invoiceDate">Invoice date.</param>
    /// <param name="odometer">Current odometer.</param>
    /// <param name="intervals">Interval rows.</param>
    /// <returns>Suggestion.</returns>
    public static Suggestion Suggest(DateOnly invoiceDate, decimal? odometer, IEnumerable<Interval> intervals)
    {
        // Rows with neither a positive months value nor a positive km value are dropped, so their
        // names are not suggested either.
        var rows = intervals.Where(i => i.Months is > 0 || i.Km is > 0).ToList();
        var months = rows.Where(i => i.Months is > 0).Select(i => i.Months!.Value).ToList();
        var km = rows.Where(i => i.Km is > 0).Select(i => i.Km!.Value).ToList();
        // The shortest positive month interval wins. For example, intervals of 6 and 12 months
        // from 2024-01-31 give 2024-07-31. AddMonths clamps to the month end, so 1 month from Jan
        // 31 gives Feb 28 or 29.
        var date = months.Count > 0 ? invoiceDate.AddMonths(months.Min()) : (DateOnly?)null;
        // The km suggestion needs a known, non-negative odometer. For example, an odometer of
        // 45,000 with intervals of 10,000 and 5,000 gives 50,000.
        var nextKm = km.Count > 0 && odometer is >= 0m ? odometer.Value + km.Min() : (decimal?)null;
        // Names are deduplicated case-sensitively, keep their first-seen order, and include rows
        // that only carry a km interval.
        var names = rows.Select(i => i.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).Distinct(StringComparer.Ordinal).ToList();
        return new Suggestion(date, nextKm, names);
    }
}
