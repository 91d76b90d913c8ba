using System.Globalization;

namespace Talroria.Edge.Domain;

/// <summary>
/// Depreciation engine — the single source of truth for schedule maths, shared by
/// the depreciation run, the job preview and the schedule report.
///
/// METHODS (case-sensitive codes):
/// • SL → straight-line to residual. Cumulative target = (Cost − Residual − OpeningAccumDep) × days/lifeDays,
///   charge = target − prev. The commissioning month pays the PART-MONTH
///   (days to month end), then whole months; once days reach life days the
///   FULL base is reached. A mid-month start ends one month after life.
/// • RB → a flat annual % (RbRatePct) applied monthly to Cost − accumulated; the
///   first month of a mid-month start is scaled by its part-month.
///
/// All methods clamp to the remaining room (Cost − Residual − accumulated) and
/// round each step to the given decimals. Pure — no DB, no state.
/// </summary>
public static class Depreciation
{
    /// <summary>
    /// These codes are matched case-sensitively (ordinal); any Method other than "RB" is treated as
    /// straight-line by Charge and Project.
    /// </summary>
    public const string StraightLine = "SL";
    public const string ReducingBalance = "RB";

    /// <summary>
    /// An asset's schedule terms. Immutable and cheap to copy per row/month, so the
    /// schedule replays pure (no per-asset mutable state to thread).
    /// </summary>
    public sealed record Terms(
        decimal Cost,
        decimal OpeningAccumDep,
        decimal Residual,
        int LifeMonths,
        string Method,             // RB | SL
        decimal RbRatePct,         // RB only — the flat annual rate %
        DateOnly DepStart);        // idx 1 = the month CONTAINING this date

    /// <summary>A month's identity as a canonical <c>YYYY-MM</c> period label.</summary>
    public static string PeriodOf(DateOnly d) =>
        string.Create(CultureInfo.InvariantCulture, $"{d.Year:D4}-{d.Month:D2}");

    public static string PeriodOf(DateTime d) => PeriodOf(DateOnly.FromDateTime(d));

    /// <summary>
    /// STRICT parse of a canonical <c>YYYY-MM</c> period — exact shape and
    /// digit ranges (year 1900..2999, month 1..12).
    /// </summary>
    public static bool TryParsePeriod(string? period, out int year, out int month)
    {
        // Both outs are zeroed first so a failed parse never leaves partial values behind.
        month = year = 0;
        // The length and dash checks reject shapes like "2025-1" or "2025/01" before any digits
        // are parsed.
        if (period == null || period.Length != 7 || period[4] != '-') return false;
        // NumberStyles.None refuses signs, spaces and separators, so "+025-01" or " 2025-01" fail.
        return int.TryParse(period.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out year)
            && int.TryParse(period.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out month)
            && year is >= 1900 and <= 2999
            && month is >= 1 and <= 12;
    }

    /// <summary>
    /// LAST day of <paramref name="period"/> (YYYY-MM).
    /// Throws ArgumentException if <paramref name="period"/> is not a canonical
    /// YYYY-MM period. Use <see cref="PeriodOf(DateOnly)"/> to MAKE such labels.
    /// </summary>
    public static DateOnly MonthEnd(string period)
    {
        if (!TryParsePeriod(period, out var y, out var m))
            throw new ArgumentException($"'{period}' is not a YYYY-MM period.", nameof(period));
        return new DateOnly(y, m, DateTime.DaysInMonth(y, m));
    }

    /// <summary>The period <paramref name="monthsAfter"/> months after <paramref name="from"/> (YYYY-MM), format preserved (zero-padded).</summary>
    public static string AddMonths(string from, int monthsAfter)
    {
        if (!TryParsePeriod(from, out var y, out var m))
            throw new ArgumentException($"'{from}' is not a YYYY-MM period.", nameof(from));
        // Going through a real date lets month overflow roll the year, e.g. "2025-11" plus 3 gives
        // "2026-02". A negative count moves backwards.
        var d = new DateOnly(y, m, 1).AddMonths(monthsAfter);
        return PeriodOf(d);
    }

    /// <summary>
    /// The 1-based depreciation-month index of <paramref name="period"/> relative to
    /// the asset's term start (idx 1 = Dep.Start's month).
    /// </summary>
    public static int MonthIndex(DateOnly depStart, string period)
    {
        if (!TryParsePeriod(period, out var y, out var m))
            throw new ArgumentException($"'{period}' is not a YYYY-MM period.", nameof(period));
        // For example, a start of 2025-11-20 and period "2026-02" give 12 + (2 − 11) + 1 = 4.
        // Periods before the start month give 0 or less, which Charge treats as no charge.
        return ((y - depStart.Year) * 12 + (m - depStart.Month)) + 1;
    }

    /// <summary>First part-month: (days to month end inclusive, days in the commissioning month). Equal when the start is the 1st.</summary>
    public static (int Days, int MonthDays) FirstMonthDays(DateOnly depStart)
    {
        int monthDays = DateTime.DaysInMonth(depStart.Year, depStart.Month);
        // For example, a start on 15 Jan gives (17, 31), and a start on 31 May gives (1, 31).
        return (monthDays - depStart.Day + 1, monthDays);
    }

    /// <summary>Last straight-line month index: life months for a 1st-of-month start; a mid-month start pays the trailing partial and ends a month late.</summary>
    public static int LastStraightLineIndex(Terms t)
    {
        var (_, monthDays) = FirstMonthDays(t.DepStart);
        // A mid-month start spreads the life over one extra month. For example, 15 Jan with 12
        // months ends at index 13.
        return t.LifeMonths + (FirstMonthDays(t.DepStart).Days != monthDays ? 1 : 0);
    }

    /// <summary>
    /// SL cumulative target AFTER month <paramref name="monthIndex"/> = base × (firstDays + (monthIndex−1)·monthDays)/(LifeMonths·monthDays).
    /// Rounded to <paramref name="decimals"/> so the charge replays exactly; from the life run
    /// the target is the FULL base; index &lt; 1 → 0.
    /// </summary>
    private static decimal StraightLineTarget(Terms t, int monthIndex, int decimals)
    {
        if (monthIndex < 1) return 0m;
        var baseAmt = DepreciableBase(t);
        var (firstDays, monthDays) = FirstMonthDays(t.DepStart);
        // Every whole month after the first counts as the start month's day count, so a month's
        // length never varies the charge.
        var days = firstDays + (decimal)(monthIndex - 1) * monthDays;
        var lifeDays = (decimal)t.LifeMonths * monthDays;
        // For example, a start on 15 Jan with 12 months has lifeDays 372. Index 13 gives 17 + 372
        // = 389 days, which is at least 372, so the full rounded base is returned and rounding
        // residue is absorbed in the last month.
        if (days >= lifeDays) return MoneyMath.Round(baseAmt, decimals);   // life reached → full, no fraction games
        // Each cumulative target is rounded, and the charge is the difference of two targets, so
        // the charges always add up to exactly the rounded base.
        return MoneyMath.Round(baseAmt * days / lifeDays, decimals);
    }

    /// <summary>Remaining room: Cost − Residual − accumulated, floored at 0.</summary>
    public static decimal Room(Terms t, decimal accumulated) =>
        Math.Max(0m, t.Cost - t.Residual - accumulated);

    /// <summary>Opening-aware depreciable base = Cost − Residual − OpeningAccumDep (floored at 0). 0 opening → identical to Cost − Residual.</summary>
    public static decimal DepreciableBase(Terms t) =>
        Math.Max(0m, t.Cost - t.Residual - t.OpeningAccumDep);

    /// <summary>
    /// The charge for depreciation month <paramref name="monthIndex"/> given
    /// <paramref name="accumulated"/> so far. 0 when
    /// <paramref name="monthIndex"/> &lt; 1 or the asset is fully depreciated.
    /// Canonical, shared by the depreciation run (per-row), the job preview and the
    /// schedule report — so they agree figure-for-figure.
    /// </summary>
    public static decimal Charge(Terms t, int monthIndex, decimal accumulated, int decimals)
    {
        if (monthIndex < 1) return 0m;
        // Room uses the full Cost − Residual, including any opening accumulation, so a charge can
        // never push accumulated past Cost − Residual.
        var room = Room(t, accumulated);
        if (room == 0m) return 0m;

        decimal charge;
        if (string.Equals(t.Method, ReducingBalance, StringComparison.Ordinal))
        {
            // WDV = Cost − accumulated; the annual rate is applied monthly. The
            // FIRST period gets its part-month scale FD/DIM where FD =
            // DaysInMonth − day + 1 inclusive and DIM = days in the start month
            // (01-04-25 → 30/30; 31-05-25 → 1/31; 15-01-25 → 17/31). Later
            // periods stay full.
            decimal balance = t.Cost - accumulated;
            var (firstDays, monthDays) = FirstMonthDays(t.DepStart);
            // The annual percent is divided by 12 months × 100, so 12% on a balance of 10,000
            // gives 100 for a full month.
            decimal raw = balance * t.RbRatePct / 1200m;
            charge = MoneyMath.Round(
                monthIndex == 1 && firstDays != monthDays
                    ? raw * firstDays / monthDays
                    : raw,
                decimals);
        }
        else
        {
            // Past the last index straight-line pays nothing even if room remains, because the
            // cumulative target is already the full base.
            if (monthIndex > LastStraightLineIndex(t)) return 0m;
            charge = StraightLineTarget(t, monthIndex, decimals)
                   - StraightLineTarget(t, monthIndex - 1, decimals);
        }
        // Any negative difference is floored to 0 and the charge is capped at room, so accumulated
        // never exceeds Cost − Residual.
        return Math.Min(Math.Max(charge, 0m), room);
    }

    /// <summary>
    /// Expected accumulated depreciation after depreciation month
    /// <paramref name="throughIndex"/>. Shares <see cref="Charge"/>, so it's
    /// self-consistent by construction.
    /// </summary>
    public static decimal ExpectedAccumulated(Terms t, int throughIndex, int decimals)
    {
        // Each month is replayed in order from the opening balance. Charge depends on accumulated,
        // so the months cannot be summed independently.
        decimal accumulated = t.OpeningAccumDep;   // 0 when no opening → byte-identical
        for (int i = 1; i <= throughIndex; i++)
            accumulated += Charge(t, i, accumulated, decimals);
        return accumulated;
    }

    /// <summary>One projected schedule month: period, index, charge, accumulated and WDV at month end.</summary>
    public sealed record Row(string Period, int Index, decimal Charge, decimal AccumEnd, decimal WdvEnd);

    /// <summary>
    /// The schedule rows for an asset — budget (from start) or tail: index from
    /// <paramref name="startIndex"/>, accumulated seeded from
    /// <paramref name="accumulatedBefore"/> (default OpeningAccumDep for a full
    /// projection). <paramref name="maxRows"/> is a runaway-guard bound ONLY (a
    /// percentage rate that never reaches the residual must not hang), NOT the
    /// schedule length — straight-line ends naturally.
    /// </summary>
    public static IReadOnlyList<Row> Project(Terms t, int decimals,
        int startIndex = 1, decimal? accumulatedBefore = null, int maxRows = 600)
    {
        var rows = new List<Row>();
        // When a tail projection starts mid-schedule, the caller supplies accumulatedBefore so
        // that the charges carry on from the real accumulation.
        decimal accumulated = accumulatedBefore ?? t.OpeningAccumDep;   // 0 when no opening
        // Each row's period is counted from the start month, so index i maps to the period i − 1
        // months after it.
        string anchorPeriod = PeriodOf(t.DepStart);
        bool fixedLife = !string.Equals(t.Method, ReducingBalance, StringComparison.Ordinal);
        // Indexes below 1 are lifted to 1. maxRows stops reducing-balance, which only nears the
        // residual step by step, from looping without end.
        for (int i = Math.Max(1, startIndex); rows.Count < maxRows; i++)
        {
            if (fixedLife && i > LastStraightLineIndex(t)) break;       // bounded methods: life complete
            var amt = Charge(t, i, accumulated, decimals);
            if (amt == 0m)
            {
                // A zero from reducing-balance means rounding has reached 0 or room is exhausted,
                // so the projection stops. Straight-line keeps going until its last index.
                if (!fixedLife || Room(t, accumulated) <= 0m) break;     // RB settled / nothing left
                continue;                                                // SL: zero-charge month skipped
            }
            accumulated += amt;
            // WDV is shown as Cost − accumulated, where accumulated includes any opening
            // accumulation.
            rows.Add(new Row(AddMonths(anchorPeriod, i - 1), i, amt, accumulated, t.Cost - accumulated));
        }
        return rows;
    }

    public static bool IsFullyDepreciated(Terms t, decimal accumulated) =>
        Room(t, accumulated) == 0m;
}
