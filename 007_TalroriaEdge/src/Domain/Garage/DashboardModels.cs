using System;
using System.Collections.Generic;
using System.Globalization;

namespace Talroria.Edge.Domain.Garage;

/// <summary>Selected period with the same-length comparison window immediately before it.</summary>
public sealed record DashboardPeriod(string Key, DateOnly From, DateOnly To, DateOnly PrevFrom, DateOnly PrevTo)
{
    /// <summary>
    /// Inclusive count: From equal to To gives 1.
    /// </summary>
    public int Days => To.DayNumber - From.DayNumber + 1;
}

/// <summary>Change vs the previous period. Absolute and Pct are null when there is no previous figure.</summary>
public sealed record DashboardDelta(decimal? Absolute, decimal? Pct);

public sealed record DashboardBucket(DateOnly From, DateOnly To, string Label);

public static class GarageDashboardPeriods
{
    public const string Today = "today", Week = "7d", Month = "month", Quarter = "quarter", Year = "year", Custom = "range";
    public static readonly IReadOnlyList<string> Keys = [Today, Week, Month, Quarter, Year, Custom];
    public const int MaxCustomDays = 731;

    /// <summary>Calendar-aligned periods; the partial current period is compared with the same elapsed span of
    /// the prior one. A custom period is the range itself, compared with the same-length range right before it.
    /// Returns (period, null) or (null, errorCode) with a PERIOD_* code.</summary>
    public static (DashboardPeriod? Period, string? Error) Resolve(string key, DateOnly today, DateOnly? from = null, DateOnly? to = null)
    {
        // A blank key falls back to Month; other keys are matched case-insensitively after
        // trimming.
        var k = string.IsNullOrWhiteSpace(key) ? Month : key.Trim().ToLowerInvariant();
        switch (k)
        {
            case Today:   return (new(k, today, today, today.AddDays(-1), today.AddDays(-1)), null);
            // Seven days including today, compared with the seven before: 13 to 7 days back.
            case Week:    return (new(k, today.AddDays(-6), today, today.AddDays(-13), today.AddDays(-7)), null);
            case Month:   return (Aligned(k, new DateOnly(today.Year, today.Month, 1), today, 1), null);
            // Calendar quarter (Q1 = Jan–Mar).
            case Quarter: return (Aligned(k, new DateOnly(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), today, 3), null);
            case Year:    return (Aligned(k, new DateOnly(today.Year, 1, 1), today, 12), null);
            case Custom:
                if (from is not { } f || to is not { } t) return (null, "PERIOD_CUSTOM_NEEDS_DAYS");
                if (t < f) return (null, "PERIOD_INVERTED");
                // For example, 1 to 10 March gives 10, and the prior window is 20 to 29 February
                // in a leap year.
                var len = t.DayNumber - f.DayNumber + 1;
                // Length is inclusive, so 731 allows two years including one leap day.
                if (len > MaxCustomDays) return (null, "PERIOD_TOO_LONG");
                // The prior window has the same length and ends the day before f.
                return (new(k, f, t, f.AddDays(-len), f.AddDays(-1)), null);
            default:
                return (null, "PERIOD_INVALID");
        }
    }

    private static DashboardPeriod Aligned(string key, DateOnly start, DateOnly today, int months)
    {
        var span = today.DayNumber - start.DayNumber + 1;
        // AddMonths keeps day 1 because start is always the first of a month, so prevFrom is the
        // first day of the prior month, quarter or year.
        var prevFrom = start.AddMonths(-months);
        var prevStart = start.AddDays(-1);
        // Clamped for month-length differences: on 31 March the natural end is 28/29 Feb + 30
        // days, far past 28 Feb, so it is capped at the day before start.
        var naturalEnd = prevFrom.AddDays(span - 1);
        // The prior window covers the same elapsed span, but never runs past the day before the current period starts.
        return new(key, start, today, prevFrom, naturalEnd > prevStart ? prevStart : naturalEnd);
    }

    /// <summary>Absolute and percentage change; both null when there is no previous figure.</summary>
    public static DashboardDelta Delta(decimal current, decimal? previous)
        => previous is not { } p ? new(null, null) : new(current - p, GaragePct.One(current - p, Math.Abs(p)));

    /// <summary>Periods shorter than seven days chart the last seven days ending on the period's end, so the
    /// trend never collapses into a single day.</summary>
    public static (DateOnly From, DateOnly To) TrendRange(DashboardPeriod p)
        => p.Days switch { >= 7 => (p.From, p.To), _ => (p.To.AddDays(-6), p.To) };

    /// <summary>Trend buckets: day-by-day for ≤31 days, seven-day blocks from the start for ≤120, calendar
    /// months beyond.</summary>
    public static IReadOnlyList<DashboardBucket> Buckets(DateOnly from, DateOnly to)
    {
        var list = new List<DashboardBucket>();
        var days = to.DayNumber - from.DayNumber + 1;
        // An inverted range yields no buckets instead of throwing.
        if (days <= 0) return list;
        if (days <= 31)
        {
            for (var d = from; d <= to; d = d.AddDays(1)) list.Add(new(d, d, Iso(d)));
            return list;
        }
        if (days <= 120)
        {
            // Blocks start on from, not on a weekday; the last block is cut at to, so 45 days
            // gives six full weeks plus a three-day block.
            for (var d = from; d <= to; d = d.AddDays(7)) { var e = d.AddDays(6); list.Add(new(d, e > to ? to : e, Iso(d))); }
            return list;
        }
        var m = from;
        while (m <= to)
        {
            // Only the first bucket may start mid-month; after it m is always the 1st, so each
            // later bucket is a whole month except the last, cut at to.
            var last = new DateOnly(m.Year, m.Month, DateTime.DaysInMonth(m.Year, m.Month));
            var end = last > to ? to : last;
            list.Add(new(m, end, m.ToString("yyyy-MM", CultureInfo.InvariantCulture)));
            m = end.AddDays(1);
        }
        return list;
    }

    /// <summary>
    /// Linear scan returning the first bucket containing day, or -1 when it is outside every
    /// bucket.
    /// </summary>
    public static int IndexOf(IReadOnlyList<DashboardBucket> buckets, DateOnly day)
    {
        for (var i = 0; i < buckets.Count; i++)
            if (day >= buckets[i].From && day <= buckets[i].To) return i;
        return -1;
    }

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>Operation tile: count + total money (Amount null for queues with no money, e.g. awaiting invoice)
/// + today's count for the day badge.</summary>
public sealed record DashboardTile(string Key, int Count, decimal? Amount, int TodayCount);

/// <summary>Margin figures for one invoiced job.</summary>
public sealed record DashboardPnl(Guid JobId, string DocNo, string PartyName, bool IsInsurance, string InvoicedOn, JobMargin Pnl);

public sealed record DashboardReleased(int Jobs, decimal Total);
