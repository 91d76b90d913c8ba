namespace Talroria.Edge.Domain;

/// <summary>
/// The date rules of a service contract, free of any IO: the visit dates a service line's pattern gives,
/// the working calendar applied to them, the billing periods of the term, how a line is billed, and the
/// money sums the contract screens share. Written from the callers in Api/ServiceContractsApi*.
/// </summary>
public static class ServiceContractSchedule
{
    /// <summary>Visit patterns of a service line.</summary>
    public static readonly IReadOnlySet<string> FreqKinds = new HashSet<string>(StringComparer.Ordinal)
        { "DAILY", "WEEKLY", "MONTHLY", "CUSTOM_DATES", "ON_CALL" };

    /// <summary>A line's own billing: a fixed monthly fee, per completed visit, or included (not charged).</summary>
    public static readonly IReadOnlySet<string> LineBases = new HashSet<string>(StringComparer.Ordinal)
        { "FIXED", "PER_VISIT", "INCLUDED" };

    /// <summary>Where billing periods start: from the contract's start date, or on calendar months.</summary>
    public static readonly IReadOnlySet<string> PeriodAnchors = new HashSet<string>(StringComparer.Ordinal)
        { "START", "CALENDAR" };

    /// <summary>One billing period. <see cref="NominalFrom"/>/<see cref="NominalTo"/> are the full period;
    /// <see cref="From"/>/<see cref="To"/> are that period cut to the contract term.</summary>
    public sealed record BillPeriod(int Index, DateOnly From, DateOnly To, DateOnly NominalFrom, DateOnly NominalTo)
    {
        /// <summary>Cut short at its end by the contract's end date.</summary>
        public bool Clipped => To < NominalTo;

        /// <summary>Shorter than a full period at either end.</summary>
        public bool Part => Clipped || From > NominalFrom;

        /// <summary>The share of the full period the term covers (1 for a full period).</summary>
        public decimal Fraction =>
            Part ? Math.Round((decimal)(To.DayNumber - From.DayNumber + 1) / (NominalTo.DayNumber - NominalFrom.DayNumber + 1), 6) : 1m;
    }

    /// <summary>Months in one billing period of the frequency (an unknown one counts as monthly).</summary>
    public static int MonthsOf(string frequency) => frequency switch
    {
        "QUARTERLY" => 3,
        "HALF_YEARLY" => 6,
        "YEARLY" => 12,
        _ => 1,
    };

    /// <summary>The billing periods from <paramref name="start"/> to <paramref name="end"/>. START: periods run from the start
    /// date; CALENDAR: they follow calendar months (a quarter starts in Jan/Apr/Jul/Oct, a half in Jan/Jul, a year in Jan),
    /// so the first period may begin before the start. The last period is clipped at the end date.</summary>
    public static List<BillPeriod> Periods(DateOnly start, DateOnly end, string frequency, string? anchor)
    {
        var result = new List<BillPeriod>();
        if (end < start) return result;
        var months = MonthsOf(frequency);
        DateOnly origin = start;
        if (anchor == "CALENDAR")
        {
            var firstMonth = (start.Month - 1) / months * months + 1;
            origin = new DateOnly(start.Year, firstMonth, 1);
        }
        for (var k = 0; ; k++)
        {
            // Each period is counted from the origin, so a start on the 31st does not drift to the 28th.
            var nominalFrom = origin.AddMonths(k * months);
            if (nominalFrom > end) break;
            var nominalTo = origin.AddMonths((k + 1) * months).AddDays(-1);
            if (nominalTo < start) continue;
            var from = nominalFrom < start ? start : nominalFrom;
            var to = nominalTo > end ? end : nominalTo;
            result.Add(new BillPeriod(result.Count, from, to, nominalFrom, nominalTo));
        }
        return result;
    }

    /// <summary>Weekday numbers (0 = Sunday .. 6 = Saturday) from a comma list; anything else is dropped.</summary>
    public static int[] ParseWeekdays(string? text) =>
        (text ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out var n) ? n : -1)
            .Where(n => n is >= 0 and <= 6).Distinct().OrderBy(n => n).ToArray();

    /// <summary>How a line bills: its own basis, else the contract's (VISITS = per visit, otherwise a fixed fee).</summary>
    public static string LineBasis(string? lineBasis, string? contractBasis) =>
        string.IsNullOrWhiteSpace(lineBasis) ? (contractBasis == "VISITS" ? "PER_VISIT" : "FIXED") : lineBasis;

    /// <summary>The same rule as <see cref="LineBasis"/> as an SQL expression over the two columns named.</summary>
    public static string LineBasisSql(string lineColumn, string contractColumn) =>
        $"COALESCE({lineColumn}, CASE WHEN {contractColumn} = 'VISITS' THEN 'PER_VISIT' ELSE 'FIXED' END)";

    /// <summary>A fee raised (or cut) by a percentage, to 2 decimals.</summary>
    public static decimal Uplift(decimal amount, decimal pct) =>
        Math.Round(amount * (100m + pct) / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>A total spread evenly over the months, to 2 decimals.</summary>
    public static decimal MonthlyFromTotal(decimal total, int months) =>
        months <= 0 ? total : Math.Round(total / months, 2, MidpointRounding.AwayFromZero);

    /// <summary>The sum of the lines, each rounded to 2 decimals.</summary>
    public static decimal LinesTotal(IEnumerable<(decimal Qty, decimal Rate)> lines) =>
        lines.Sum(l => Math.Round(l.Qty * l.Rate, 2, MidpointRounding.AwayFromZero));

    /// <summary>The visit dates a line's pattern gives inside [from, to]. The pattern counts from the contract start:
    /// every n days, every n weeks on the weekdays (the start's weekday when none), every n months on the month day
    /// (0 = the last day; the start's day when none, clamped to the month), or the custom dates. ON_CALL gives none.</summary>
    public static List<DateOnly> VisitDates(string kind, int interval, string? weekdays, int? monthDay,
        IEnumerable<DateOnly>? customDates, DateOnly contractStart, DateOnly from, DateOnly to)
    {
        var n = Math.Max(1, interval);
        var result = new List<DateOnly>();
        if (to < from) return result;
        switch (kind)
        {
            case "DAILY":
                for (var d = from; d <= to; d = d.AddDays(1))
                    if ((d.DayNumber - contractStart.DayNumber) % n == 0 && d >= contractStart) result.Add(d);
                break;
            case "WEEKLY":
            {
                var days = ParseWeekdays(weekdays);
                if (days.Length == 0) days = new[] { (int)contractStart.DayOfWeek };
                var week0 = contractStart.AddDays(-(int)contractStart.DayOfWeek);
                for (var d = from; d <= to; d = d.AddDays(1))
                {
                    var week = (d.AddDays(-(int)d.DayOfWeek).DayNumber - week0.DayNumber) / 7;
                    if (d >= contractStart && week % n == 0 && days.Contains((int)d.DayOfWeek)) result.Add(d);
                }
                break;
            }
            case "MONTHLY":
            {
                var day = monthDay ?? contractStart.Day;
                var first = new DateOnly(contractStart.Year, contractStart.Month, 1);
                for (var m = first; m <= to; m = m.AddMonths(n))
                {
                    var last = DateTime.DaysInMonth(m.Year, m.Month);
                    var d = new DateOnly(m.Year, m.Month, day <= 0 || day > last ? last : day);
                    if (d >= from && d <= to && d >= contractStart) result.Add(d);
                }
                break;
            }
            case "CUSTOM_DATES":
                result.AddRange((customDates ?? []).Where(d => d >= from && d <= to));
                break;
        }
        return result.Distinct().OrderBy(d => d).ToList();
    }

    /// <summary>The working calendar over pattern dates: a date on a holiday or outside the working week is kept
    /// (IGNORE), dropped (SKIP) or moved to the next working day no later than <paramref name="to"/>
    /// (NEXT_WORKING_DAY). Custom dates were picked by hand and stay as they are.</summary>
    public static List<DateOnly> ApplyCalendar(List<DateOnly> dates, string kind, int[] workDays,
        ISet<DateOnly> holidays, string? holidayRule, DateOnly to)
    {
        if (kind == "CUSTOM_DATES" || holidayRule is not ("SKIP" or "NEXT_WORKING_DAY")) return dates;
        bool Open(DateOnly d) => !holidays.Contains(d) && (workDays.Length == 0 || workDays.Contains((int)d.DayOfWeek));
        var result = new List<DateOnly>();
        foreach (var d in dates)
        {
            if (Open(d)) { result.Add(d); continue; }
            if (holidayRule == "SKIP") continue;
            var next = d.AddDays(1);
            while (next <= to && !Open(next)) next = next.AddDays(1);
            if (next <= to) result.Add(next);
        }
        return result.Distinct().OrderBy(d => d).ToList();
    }

    /// <summary>The invoice date of a period: its first day when billed in advance; in arrears its last day, or, with a
    /// billing day, the first such day of a month after the period ends.</summary>
    public static DateOnly InvoiceDate(BillPeriod p, string timing, int? billingDay)
    {
        if (timing == "ADVANCE") return p.From;
        if (billingDay is not { } day) return p.To;
        var next = p.To.AddDays(1);
        var candidate = new DateOnly(next.Year, next.Month, Math.Min(day, DateTime.DaysInMonth(next.Year, next.Month)));
        return candidate >= next ? candidate : candidate.AddMonths(1);
    }
}
