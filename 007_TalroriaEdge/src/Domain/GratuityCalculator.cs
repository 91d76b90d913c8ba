namespace Talroria.Edge.Domain;

/// <summary>
/// End-of-service gratuity: 21 days' basic per year for the first five years,
/// 30 days' per year after that, basic only, never more than two years' basic, never negative.
/// Pure domain logic — no IO, no clock — so it is unit-testable in isolation.
/// </summary>
public static class GratuityCalculator
{
    /// <summary>Calendar-year service to <paramref name="asOf"/>, as a decimal (3.7 = 3y 8m 12d).</summary>
    public static decimal ServiceYears(DateOnly joinedOn, DateOnly asOf)
    {
        if (asOf <= joinedOn)
            return 0m;

        // whole years first — AddYears clamps Feb 29 to Feb 28 on non-leap years,
        // which is the conventional treatment.
        var whole = asOf.Year - joinedOn.Year;
        var anchor = joinedOn.AddYears(whole);
        // If this year's anniversary has not yet been reached, the last whole year is one fewer.
        if (anchor > asOf)
        {
            whole--;
            anchor = joinedOn.AddYears(whole);
        }

        var nextAnchor = joinedOn.AddYears(whole + 1);
        // The length of the current service year comes from its own anniversaries, so the fraction
        // stays in [0, 1).
        var yearDays = nextAnchor.DayNumber - anchor.DayNumber;   // 365 or 366
        var partialDays = asOf.DayNumber - anchor.DayNumber;

        return whole + (decimal)partialDays / yearDays;
    }

    /// <summary>Accrued gratuity; less than one year of service accrues nothing.</summary>
    public static decimal Accrue(decimal basicMonthly, DateOnly joinedOn, DateOnly asOf)
    {
        var years = ServiceYears(joinedOn, asOf);
        // Exactly one year of service already accrues the full 21 days.
        if (years < 1m || basicMonthly <= 0m)
            return 0m;

        // Monthly basic is spread over a 365-day year. For example, 3650 a month gives 120 a day.
        var dailyBasic = basicMonthly * 12m / 365m;
        var first5 = Math.Min(years, 5m);
        var beyond5 = Math.Max(years - 5m, 0m);

        var accrued = first5 * 21m * dailyBasic + beyond5 * 30m * dailyBasic;
        // The cap is 24 months' basic. At 120 a day, five years accrue 12600, well under a cap of
        // 87600.
        return Math.Round(Math.Min(accrued, basicMonthly * 24m), 2);
    }
}
