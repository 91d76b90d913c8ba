/*
 * Builds the service advisor's dashboard view: open jobs, estimates waiting for the customer, cars
 * ready to hand over, follow-ups due, tomorrow's bookings and a scorecard compared with the
 * previous period. LoadAsync gathers each source and shapes it into KPIs and short lists. The
 * local PeriodAsync reduces the staff performance rows for one date range to check-ins, approval
 * rate and average job value. Filtering by advisor happens in memory for jobs and scorecard rows
 * and in SQL for bookings. A null AdvisorEmployeeId keeps every advisor's data, giving
 * company-wide figures.
 */
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Service Advisor workbench: the advisor's open jobs, estimates waiting, cars ready,
/// follow-ups due and tomorrow's bookings, plus their scorecard for the selected period.
/// </summary>
public static class GarageDashboardAdvisor
{
    public const string Id = "advisor";

    public static async Task<DashView> LoadAsync(DashContext c, CancellationToken ct)
    {
        var p = c.Period;
        var notes = c.Scope.NewNotes();

        // Without an advisor link no query runs and the view carries only the notes.
        if (!c.AdvisorLinked)
        {
            return new DashView([], [], [], null, notes);
        }

        // The current and previous ranges feed each scorecard KPI as its value and comparison
        // value.
        var cur = await PeriodAsync(p.From, p.To);
        var prev = await PeriodAsync(p.PrevFrom, p.PrevTo);

        var open = (await GarageDashboardKit.OpenJobsAsync(c, ct))
            .Where(r => c.AdvisorEmployeeId is null || r.AdvisorId == c.AdvisorEmployeeId).ToList();

        // Longest-waiting estimates come first, with a null Days counted as 0, and ties are broken
        // by document number in ordinal order.
        var waiting = open.Where(r => r.TileKey == "NON_APPROVED")
            .OrderByDescending(r => r.Days ?? 0).ThenBy(r => r.DocNo, StringComparer.Ordinal).ToList();
        // The oldest finished car comes first; a job with no completion date sorts by its job
        // date.
        var ready = open.Where(r => r.StateCode is "WORK_DONE" or "INVOICED")
            .OrderBy(r => r.CompletedOn ?? r.Date).ThenBy(r => r.DocNo, StringComparer.Ordinal).ToList();

        var kpis = new List<DashKpiDto>
        {
            GarageDashboardKit.Kpi("My jobs in the garage", "count", open.Count, null, "NONE", null, "garage-in-garage"),
            GarageDashboardKit.Kpi("Estimates waiting", "count", waiting.Count, null, "DOWN", null, "garage-in-garage"),
            GarageDashboardKit.Kpi("Cars ready to hand over", "count", ready.Count, null, "NONE", null, "garage-in-garage"),
            GarageDashboardKit.Kpi("My conversion", "pct", cur.Approval, prev.Approval, "UP", null, "garage-advisor-performance"),
            GarageDashboardKit.Kpi("My check-ins", "count", cur.CheckIns, prev.CheckIns, "UP", null, "garage-advisor-performance"),
        };
        // Average job value is only added when prices may be shown and a specific advisor is
        // known, because PeriodAsync returns no average for the company-wide case.
        if (c.Prices && c.AdvisorEmployeeId is not null)
        {
            kpis.Add(GarageDashboardKit.Kpi("My average job value", "money", cur.Avg, prev.Avg, "UP", null, "garage-advisor-performance"));
        }

        // My open jobs by status.
        var stages = GarageDashboardQueries.SegmentKeys
            .Select(key => new { Key = key, Count = open.Count(r => r.TileKey == key) })
            .Where(s => s.Count > 0)
            .Select(s => GarageDashboardKit.Row("stage", s.Key, GarageDashboardQueries.TileName(s.Key), null, s.Count, "count"))
            .ToList();

        // Only the first five rows are kept, but the lists report the full counts, so a list can
        // say 12 while showing 5. A waiting time of zero or null days shows no value.
        var waitingRows = waiting.Take(5).Select(r => Row(r, r.Days is > 0 ? r.Days : null)).ToList();
        var readyRows = ready.Take(5).Select(r => Row(r, null)).ToList();

        // Follow-ups due by today.
        var rem = await GarageRemindersApi.LoadAsync(
            c.Conn, c.CompanyId, c.AllBranches, c.Allowed.ToArray(), c.Scope.Clock,
            c.Scope.Today, c.Scope.Today, false, ct);
        // The due date text is compared in ordinal order with today's text from
        // GarageReportScope.Day, keeping rows due today or earlier.
        var due = rem.Rows.Where(r => string.CompareOrdinal(r.DueDate, GarageReportScope.Day(c.Scope.Today)) <= 0).ToList();
        var dueRows = due.Take(5).Select(r => GarageDashboardKit.Row(
            "vehicle", r.VehicleId.ToString(), r.Plate ?? r.Car ?? "",
            string.Join(" · ", new[] { r.Service, r.CustomerName }.Where(x => !string.IsNullOrWhiteSpace(x))),
            r.DaysOverdue > 0 ? r.DaysOverdue : null, "days")).ToList();

        // My bookings for tomorrow.
        var (fromUtc, toUtc) = c.Scope.DayBoundsUtc(c.Scope.Today.AddDays(1));
        // Picks live NEW or CONFIRMED bookings starting inside tomorrow's local day, given as a
        // UTC range with an exclusive end. With an advisor set, unassigned bookings are kept
        // alongside that advisor's own. Name and plate fall back to the linked party and vehicle.
        const string bookSql = @"SELECT b.id AS Id, b.starts_at AS StartsAt, COALESCE(b.customer_name, p.name) AS Name, COALESCE(b.plate, v.plate_display) AS Plate
FROM garage_booking b
LEFT JOIN party p ON p.id = b.party_id
LEFT JOIN garage_vehicle v ON v.id = b.garage_vehicle_id
WHERE b.company_id = @C AND NOT b.is_deleted AND b.status IN ('NEW', 'CONFIRMED') AND b.starts_at >= @S AND b.starts_at < @E
  AND (@Advisor::uuid IS NULL OR b.advisor_id IS NULL OR b.advisor_id = @Advisor::uuid)
ORDER BY b.starts_at, b.booking_no";
        // The query runs on the dashboard's connection and transaction.
        var bookings = (await c.Conn.QueryAsync<BookingRow>(new CommandDefinition(bookSql,
            new
            {
                C = c.CompanyId,
                S = fromUtc.UtcDateTime,
                E = toUtc.UtcDateTime,
                Advisor = c.AdvisorEmployeeId,
            }, c.Tx, cancellationToken: ct))).ToList();
        // StartsAt is marked as UTC before being turned into local time. The title is the name, or
        // else the plate, or else empty.
        var bookRows = bookings.Take(5).Select(b => GarageDashboardKit.Row("bookings", b.Id.ToString(),
            !string.IsNullOrWhiteSpace(b.Name) ? b.Name! : b.Plate ?? "",
            string.Join(" · ", new[] { c.Scope.LocalTime(new DateTimeOffset(DateTime.SpecifyKind(b.StartsAt, DateTimeKind.Utc))), b.Plate }
                .Where(x => !string.IsNullOrWhiteSpace(x))), null, "text")).ToList();

        return new DashView(kpis,
            [],
            GarageDashboardKit.Lists(
            [
                GarageDashboardKit.List("My jobs by status", stages.Count, "garage-in-garage", stages),
                GarageDashboardKit.List("Estimates waiting for the customer", waiting.Count, "garage-in-garage", waitingRows),
                GarageDashboardKit.List("Cars ready to hand over", ready.Count, "garage-in-garage", readyRows),
                GarageDashboardKit.List("Follow-ups due today", due.Count, null, dueRows),
                GarageDashboardKit.List("Tomorrow’s bookings", bookings.Count, null, bookRows),
            ]), null, notes);

        // The advisor scorecard scoped to the signed-in advisor (the company number when
        // there is no advisor account to match -- an owner looking straight in).
        async Task<(int CheckIns, decimal? Approval, decimal? Avg)> PeriodAsync(DateOnly from, DateOnly to)
        {
            // Returns performance rows per advisor for the given range, branch scope and decimal
            // setting.
            var rows = await GarageStaffPerformance.AdvisorsAsync(c.Conn, c.Tx, c.CompanyId,
                c.Scope, from, to, c.Decimals, c.AllBranches, c.Allowed, ct);
            var mine = rows.Where(r => c.AdvisorEmployeeId is null || r.AdvisorId == c.AdvisorEmployeeId).ToList();
            var approved = mine.Sum(r => r.LinesApproved);
            var declined = mine.Sum(r => r.LinesDeclined);
            var checkIns = mine.Sum(r => r.CheckIns);
            // Company-wide approval is recomputed from summed lines, e.g. 30 approved and 10
            // declined give GaragePct.One(30, 40). A single advisor uses the first matching row's
            // own rate.
            var approval = c.AdvisorEmployeeId is null
                ? GaragePct.One(approved, approved + declined)
                : mine.FirstOrDefault()?.ApprovalRatePct;
            var avg = c.AdvisorEmployeeId is null ? null : mine.FirstOrDefault()?.AvgJobValue;
            return (checkIns, approval, avg);
        }
    }

    /// <summary>
    /// The title is the plate, or the document number when the plate is blank. The last argument
    /// names the job's status tile, with an empty key when TileKey is null.
    /// </summary>
    internal static DashRowDto Row(JobBoardRow r, decimal? value) => GarageDashboardKit.Row(
        "job", r.JobId.ToString(), string.IsNullOrWhiteSpace(r.Plate) ? r.DocNo : r.Plate!,
        string.Join(" · ", new[] { r.DocNo, r.PartyName }.Where(x => !string.IsNullOrWhiteSpace(x))),
        value, "days",
        GarageDashboardQueries.TileName(r.TileKey ?? ""));

    /// <summary>
    /// Dapper fills these properties from the booking query's column aliases by name.
    /// </summary>
    private sealed class BookingRow
    {
        public Guid Id { get; set; }

        public DateTime StartsAt { get; set; }

        public string? Name { get; set; }

        public string? Plate { get; set; }
    }
}
