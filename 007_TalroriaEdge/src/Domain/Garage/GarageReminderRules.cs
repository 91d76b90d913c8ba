namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Pure helpers for garage reminder/revisit classification. Everything resolves to
/// DateOnly. Invalid / no-reading rows must be filtered by the caller before calling
/// these functions — the functions assume well-formed inputs.
/// </summary>
public static class GarageReminderRules
{
    /// <summary>Max days overdue before a reminder is counted as Overdue rather than Due.</summary>
    public const int OverdueDays = 90;

    /// <summary>Minimum span (days) between first and last odometer readings to compute avgKmPerDay.</summary>
    public const int MinSpanDays = 14;

    /// <summary>Suppress-window: reminder created within this many days of its visit is hidden.</summary>
    public const int QuietDays = 14;

    /// <summary>Upper bound (days) on how far ahead a km-based due date is projected.</summary>
    private const int MaxKmDays = 3650;

    /// <summary>Absolute upper bound on the odometer average — anything above is a data-entry error.</summary>
    private static readonly decimal MaxKmPerDay = 1500m;

    /// <summary>One odometer reading taken on a given day.</summary>
    public sealed record Reading(DateOnly Day, decimal Km)
    {
    }

    /// <summary>
    /// Computes the per-vehicle average odometer reading (km/day) from an ordered reading list.
    /// Returns null when fewer than 2 readings, span below <see cref="MinSpanDays"/>, no km
    /// increase, or an average above <see cref="MaxKmPerDay"/>.
    /// </summary>
    public static decimal? AverageKmPerDay(IReadOnlyList<Reading> readings)
    {
        if (readings.Count < 2) return null;

        // Sorting by Km within a day makes the last entry the highest reading on the latest day,
        // whatever order the caller supplies.
        var ordered = readings
            .OrderBy(r => r.Day)
            .ThenBy(r => r.Km)
            .ToList();

        var first = ordered[0];
        var last = ordered[^1];

        // Example: readings 30 days apart with 1,200 km between them give 40 km/day; 10 days apart
        // returns null because the span is under 14.
        var spanDays = last.Day.DayNumber - first.Day.DayNumber;
        if (spanDays < MinSpanDays) return null;

        var kmDiff = last.Km - first.Km;
        // A flat or falling odometer, such as a reset or a mistyped reading, yields no average
        // instead of a zero or negative one.
        if (kmDiff <= 0m) return null;

        // spanDays is at least 14 here, so the division cannot be by zero.
        var avg = kmDiff / spanDays;
        return avg > MaxKmPerDay ? (decimal?)null : avg;
    }

    /// <summary>
    /// Returns the DueDate and DueReason for a reminder, or null if neither threshold is reachable.
    /// When both are met, the earlier date wins.
    /// </summary>
    public static (DateOnly DueDate, string DueReason)? Due(
        DateOnly visit,
        int? months,
        int? km,
        decimal? visitOdometer,
        Reading? latest,
        decimal? avgKmPerDay)
    {
        // Month threshold.
        DateOnly? monthDue = months is > 0
            ? visit.AddMonths(months.Value)
            : null;

        // Km threshold.
        DateOnly? kmDue = null;
        // Every km input must be present and the average strictly positive; without a usable
        // average no km date is projected, so a km-only rule with no readings yields no due date
        // at all.
        if (km is > 0 && visitOdometer is not null && latest is not null && avgKmPerDay is > 0m)
        {
            // Km still to go before the service falls due, counted from the latest reading.
            // Example: visit at 50,000, km 10,000, latest 57,000 leaves 3,000.
            var remaining = visitOdometer.Value + km.Value - latest.Km;
            // Already at or past the km target means due on the latest reading's own day.
            // Otherwise round days up so the date never lands before the target: 3,000 at 40
            // km/day is 75 days, and 3,000 at 45 km/day is 66.67, rounded to 67.
            var days = remaining <= 0m
                ? 0
                : (int)Math.Min(Math.Ceiling(remaining / avgKmPerDay.Value), MaxKmDays);
            // The projection starts from the latest reading's day, not from the visit or today.
            kmDue = latest.Day.AddDays(days);
        }

        // Resolution.
        if (monthDue is not null && kmDue is not null)
            return kmDue.Value < monthDue.Value
                ? (kmDue.Value, "KM")
                : (monthDue.Value, "MONTHS");

        // Only one threshold produced a date, so that threshold alone decides.
        if (monthDue is not null)
            return (monthDue.Value, "MONTHS");

        if (kmDue is not null)
            return (kmDue.Value, "KM");

        // Reached when months is not positive and the km inputs are incomplete.
        return null;
    }

    /// <summary>
    /// True when a reminder's due date lies in [from, to], or it is already past today but still
    /// within the overdue cutoff (OverdueDays). After the cutoff the reminder falls out of the
    /// list entirely and only appears on the visit detail.
    /// </summary>
    public static bool InWindow(DateOnly due, DateOnly today, DateOnly from, DateOnly to)
        => (due >= from && due <= to) || (due < today && today.DayNumber - due.DayNumber <= OverdueDays);

    /// <summary>
    /// Returns true when a reminder/revisit should be hidden.
    /// Hidden iff: snoozedUntil > today, or it was reminded for the same visit fewer than QuietDays ago.
    /// remindedForVisit must equal visit (recreate-on-new-visit).
    /// </summary>
    public static bool Hidden(
        DateOnly today,
        DateOnly? snoozedUntil,
        DateOnly? remindedOn,
        DateOnly? remindedForVisit,
        DateOnly visit)
    {
        // A lifted DateOnly? comparison is false when snoozedUntil is null, so no snooze means not
        // hidden. A snooze that ends today no longer hides the reminder.
        if (snoozedUntil > today)
            return true;

        // A reminder sent for an earlier visit never suppresses one for the current visit.
        // Example: reminded 13 days ago stays hidden, but 14 days ago shows again.
        if (remindedOn is not null && remindedForVisit is not null
            && remindedForVisit == visit
            && today.DayNumber - remindedOn.Value.DayNumber < QuietDays)
            return true;

        return false;
    }
}
