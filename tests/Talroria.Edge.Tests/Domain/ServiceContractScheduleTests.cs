/*
 * Checks the contract schedule arithmetic with fixed dates and no database: billing periods on
 * calendar quarters or anchored to the start, visit dates that ApplyCalendar then shifts off
 * non-working days, and a period's invoice date.
 */
using Talroria.Edge.Domain;
using Xunit;

namespace Talroria.Edge.Tests.Domain;

public class ServiceContractScheduleTests
{
    private static DateOnly D(int y, int m, int d) => new(y, m, d);

    [Fact]
    public void Calendar_quarters_cut_the_first_and_last_period_to_the_term()
    {
        var p = ServiceContractSchedule.Periods(D(2025, 2, 15), D(2025, 12, 20), "QUARTERLY", "CALENDAR");

        Assert.Equal(4, p.Count);
        Assert.Equal((D(2025, 2, 15), D(2025, 3, 31), D(2025, 1, 1)), (p[0].From, p[0].To, p[0].NominalFrom));
        Assert.True(p[0].Part);
        Assert.False(p[0].Clipped);
        Assert.Equal((D(2025, 10, 1), D(2025, 12, 20), D(2025, 12, 31)), (p[3].From, p[3].To, p[3].NominalTo));
        Assert.True(p[3].Clipped);
        // Oct 1 to Dec 20 is 31 + 30 + 20 = 81 days of the full quarter's 92.
        Assert.Equal(Math.Round(81m / 92m, 6), p[3].Fraction);
    }

    [Fact]
    public void Start_anchored_months_do_not_drift_after_a_short_month()
    {
        // Each period counts from the start (31 Jan + 2 months = 31 Mar), not from the clamped 28 Feb.
        var p = ServiceContractSchedule.Periods(D(2025, 1, 31), D(2025, 4, 20), "MONTHLY", "START");

        Assert.Equal(new[] { D(2025, 1, 31), D(2025, 2, 28), D(2025, 3, 31) }, p.Select(x => x.From));
        // 31 Jan + 3 months clamps to 30 Apr, so the last period nominally ends the day before, 29
        // Apr, and the term end clips it to 20 Apr.
        Assert.Equal((D(2025, 4, 20), D(2025, 4, 29)), (p[^1].To, p[^1].NominalTo));
        Assert.True(p[^1].Clipped);
    }

    [Fact]
    public void Fortnightly_visits_move_off_a_holiday_and_never_past_the_window()
    {
        // Every second week on Monday (1) and Thursday (4), counted from the week of the start.
        var dates = ServiceContractSchedule.VisitDates("WEEKLY", 2, "1,4", null, null, D(2025, 6, 2), D(2025, 6, 1), D(2025, 6, 30));
        // Thursday 3 July, in the third counted week, lies past the window end, so the list stops
        // at 30 June.
        Assert.Equal(new[] { D(2025, 6, 2), D(2025, 6, 5), D(2025, 6, 16), D(2025, 6, 19), D(2025, 6, 30) }, dates);

        var moved = ServiceContractSchedule.ApplyCalendar(dates, "WEEKLY", [1, 2, 3, 4, 5], new HashSet<DateOnly> { D(2025, 6, 5), D(2025, 6, 30) },
            "NEXT_WORKING_DAY", D(2025, 6, 30));
        // 5 June moves to Friday 6 June; 30 June would move to 1 July, past the limit date, so it
        // is dropped.
        Assert.Equal(new[] { D(2025, 6, 2), D(2025, 6, 6), D(2025, 6, 16), D(2025, 6, 19) }, moved);
    }

    [Fact]
    public void Arrears_invoice_falls_on_the_billing_day_after_the_period()
    {
        var p = ServiceContractSchedule.Periods(D(2025, 1, 1), D(2025, 12, 31), "MONTHLY", "START")[0];

        // The first period is 1–31 Jan: arrears lands on billing day 5 of the next month, or on
        // the period end without one, and advance on the period start.
        Assert.Equal(D(2025, 2, 5), ServiceContractSchedule.InvoiceDate(p, "ARREARS", 5));
        Assert.Equal(D(2025, 1, 31), ServiceContractSchedule.InvoiceDate(p, "ARREARS", null));
        Assert.Equal(D(2025, 1, 1), ServiceContractSchedule.InvoiceDate(p, "ADVANCE", null));
    }
}
