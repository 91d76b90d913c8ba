/*
 * Computes the figures behind payroll and leave: head amounts, overtime, unpaid leave deductions,
 * leave days per period, yearly entitlements and advance recovery. Each function takes plain
 * values and returns a result, mostly rounded with MoneyMath.Round2. The caller combines these
 * results, and ApplyDeductions is the last step, turning gross pay into net pay.
 */
using System.Globalization;

namespace Talroria.Edge.Domain;

/// <summary>
/// The arithmetic behind a payroll run, as static functions with no IO, so the rules (proration,
/// overtime, advance recovery, unpaid leave) can be tested without a database and a run's numbers
/// can be traced line by line.
/// </summary>
public static class PayrollMath
{
    /// <summary>
    /// A head amount's value for one run: FIXED is the monthly amount as entered, PERCENT_BASIC is the
    /// percentage of the prorated basic. Rounded the way every money figure is.
    /// </summary>
    public static decimal HeadAmount(string calc, decimal value, decimal basic)
        => MoneyMath.Round2(string.Equals(calc, "PERCENT_BASIC", StringComparison.Ordinal) ? basic * value / 100m : value);

    /// <summary>Overtime pay for a month: hours times the per-hour rate from the setting.</summary>
    public static decimal HoursAmount(decimal hours, decimal rate)
        => MoneyMath.Round2(hours * rate);

    /// <summary>The day basis from the setting, guarded to a sane range (30 when absent or
    /// nonsense, which also keeps proration finite on a corrupted setting).</summary>
    public static decimal DayBasis(decimal? setting)
        => setting is { } d && d is >= 1 and <= 31 ? d : DefaultDayBasis;

    /// <summary>
    /// Used when the day-basis setting is null or outside 1 to 31.
    /// </summary>
    public static readonly decimal DefaultDayBasis = 30m;

    /// <summary>The deduction for unpaid leave days: the monthly wage for that many days of the day
    /// basis, capped at the full month. Zero when there are no unpaid days or no wage.</summary>
    public static decimal UnpaidLeaveDeduction(decimal monthlyWage, decimal unpaidDays, decimal dayBasis)
    {
        if (monthlyWage <= 0 || unpaidDays <= 0) return 0;
        // The day basis passes through DayBasis again, so a bad value falls back to 30: a wage of
        // 3000 with 3 unpaid days gives 300.
        var deduction = MoneyMath.Round2(monthlyWage * unpaidDays / DayBasis(dayBasis));
        // The cap keeps the deduction at or below the wage: 40 unpaid days on a 30-day basis would
        // give 4000, which is cut to 3000.
        return Math.Min(deduction, MoneyMath.Round2(monthlyWage));
    }

    /// <summary>
    /// How many days of a leave request fall inside the period: the requested days are counted
    /// inclusively within the run's bounds, so a request that straddles month-end counts in each
    /// month only the days that fall in it.
    /// </summary>
    public static int DaysInPeriod(DateOnly from, DateOnly to, DateOnly periodStart, DateOnly periodEnd)
    {
        var start = from > periodStart ? from : periodStart;
        var end = to < periodEnd ? to : periodEnd;
        // A request from the 29th of one month to the 3rd of the next counts 3 days in the later
        // month; a request entirely outside the period gives 0.
        return end < start ? 0 : end.DayNumber - start.DayNumber + 1;
    }

    /// <summary>A "yyyy-MM" period key as its first and last calendar day, or null when malformed.</summary>
    public static (DateOnly Start, DateOnly End)? PeriodBounds(string period)
    {
        if (!DateOnly.TryParseExact(period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var start)) return null;
        // Going to the next month's first day and back one day finds the month's last day,
        // including the 29th of February in a leap year.
        return (start, start.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Both ends count, so a one-day request where from equals to gives 1; a reversed range gives
    /// 0.
    /// </summary>
    public static int RequestDays(DateOnly from, DateOnly to)
        => to < from ? 0 : to.DayNumber - from.DayNumber + 1;

    /// <summary>
    /// An employee's entitlement in one calendar year: zero when the type has no quota or the employee
    /// is not yet eligible within the year, the full quota when there is no joining date or the type
    /// does not prorate, otherwise one twelfth per month after the later of year start and joining
    /// date (the starting month counts too when it begins on the 1st).
    /// </summary>
    public static decimal Entitlement(decimal? daysPerYear, bool proRata, int eligibleAfterMonths, DateOnly? joinedOn, int year)
    {
        if (daysPerYear is null or <= 0) return 0m;
        var yearStart = new DateOnly(year, 1, 1);
        var yearEnd = new DateOnly(year, 12, 31);
        // With no joining date the full quota applies, before any eligibility or proration check.
        if (joinedOn is not { } joined) return daysPerYear.Value;
        if (joined > yearEnd) return 0m;   // joining next year: nothing this year
        // The waiting period must end within the year: with a 6-month wait, someone joining in
        // August gets nothing that year.
        if (eligibleAfterMonths > 0 && joined.AddMonths(eligibleAfterMonths) > yearEnd) return 0m;
        if (!proRata) return daysPerYear.Value;
        var from = joined > yearStart ? joined : yearStart;
        // Whole months from the starting month to December, plus the starting month if it begins
        // on the 1st. Joining on 15 April gives 8 months, so 24 days becomes 16; joining on 1
        // April gives 9 months, so 24 becomes 18.
        var months = ((yearEnd.Year - from.Year) * 12 + yearEnd.Month - from.Month) + (from.Day == 1 ? 1 : 0);
        months = Math.Clamp(months, 0, 12);
        return MoneyMath.Round2(daysPerYear.Value * months / 12m);
    }

    /// <summary>
    /// One month's recovery on an advance: the agreed monthly recovery or an equal split over the
    /// agreed months, whichever is given, capped at the balance.
    /// </summary>
    public static decimal MonthlyRecovery(decimal balance, decimal monthlyRecovery, int installments, decimal amount)
    {
        if (balance <= 0) return 0;
        // A fixed monthly amount takes precedence over instalments; with neither set, the whole
        // balance is recovered at once. For example, 1000 over 3 instalments plans 333.33.
        var planned = monthlyRecovery > 0 ? monthlyRecovery
            : installments > 0 ? MoneyMath.Round2(amount / installments) : balance;
        // The last instalment shrinks to whatever balance is left: a planned 333.33 against a
        // balance of 50 recovers 50.
        return Math.Min(balance, MoneyMath.Round2(planned));
    }

    /// <summary>
    /// Net pay from gross and the deductions: other deductions first, then the recovery, neither able
    /// to take the net below zero. Returns (other applied, recovery applied, net).
    /// </summary>
    public static (decimal Other, decimal Recovery, decimal Net) ApplyDeductions(decimal gross, decimal other, decimal loanDue)
    {
        // Negative gross and negative deductions are treated as zero, so net pay is never
        // negative.
        gross = MoneyMath.Round2(Math.Max(gross, 0));
        var otherApplied = Math.Min(MoneyMath.Round2(Math.Max(other, 0)), gross);
        // The recovery gets only what other deductions leave: gross 1000, other 800 and loan due
        // 300 give 800, 200 and a net of 0.
        var recoveryApplied = Math.Min(MoneyMath.Round2(Math.Max(loanDue, 0)), gross - otherApplied);
        return (otherApplied, recoveryApplied, MoneyMath.Round2(gross - otherApplied - recoveryApplied));
    }
}
