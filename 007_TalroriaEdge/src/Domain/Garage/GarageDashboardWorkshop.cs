/*
 * Builds the Workshop dashboard view from one DashContext, whose connection, transaction, company,
 * branch filter and period every query reuses. LoadAsync runs ShapeAsync for the current and
 * previous period, and each KPI pairs those two values for comparison. It then reads the open jobs
 * once and derives the late, awaiting-approval, oldest and per-stage age lists from that single
 * set. The technicians board is read only when a clock is installed, and bay and
 * average-turnaround rows come from the current period. Everything is assembled into one DashView
 * with its notes.
 */
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The Workshop dashboard: board buckets, averages and built rows.
/// </summary>
public static class GarageDashboardWorkshop
{
    public const string Id = "workshop";

    /// <summary>Hours in a technician's working day.</summary>
    public const int DayCapacityHours = 8;

    /// <summary>
    /// Band labels for AgeBucket; the upper bounds are inclusive, so 1 day is "0-1", 3 is "2-3", 7
    /// is "4-7" and 8 or more is "8+".
    /// </summary>
    public const string Age0To1 = "0-1";
    public const string Age2To3 = "2-3";
    public const string Age4To7 = "4-7";
    public const string Age8Plus = "8+";
    /// <summary>
    /// This order fixes the order in which band counts appear in each stage row's text.
    /// </summary>
    public static readonly IReadOnlyList<string> AgeBuckets = [Age0To1, Age2To3, Age4To7, Age8Plus];

    /// <summary>The dwell-in-stage age band a job falls in.</summary>
    public static string AgeBucket(int days) => days <= 1 ? Age0To1
        : days <= 3 ? Age2To3
        : days <= 7 ? Age4To7
        : Age8Plus;

    /// <summary>One minus the comeback rate, as a percentage.</summary>
    public static decimal? FirstTimeRight(decimal? comebackRatePct) =>
        comebackRatePct is { } r ? Math.Max(0, 100 - r) : null;

    /// <summary>The four values a collapsed period contributes.</summary>
    private sealed record PeriodShape(
        decimal? BayPct, decimal? TechPct,
        AnalyticsTurnaroundDto Turnaround, AnalyticsApprovalDto Approval);

    /// <summary>
    /// The queries run one after another on the same connection and transaction; approval needs the
    /// delivered figure that turnaround returns, so turnaround must come first.
    /// </summary>
    private static async Task<PeriodShape> ShapeAsync(DashContext c, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var bays = await GarageAnalytics.BaysAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, from, to, c.AllBranches, c.Allowed, ct);
        var (turnaround, deliveredConsidered) = await GarageAnalytics.TurnaroundAsync(
            c.Conn, c.Tx, c.CompanyId, from, to, c.Decimals, false, c.AllBranches, c.Allowed, ct);
        var approval = await GarageAnalytics.ApprovalAsync(
            c.Conn, c.Tx, c.CompanyId, c.Scope, from, to, deliveredConsidered, c.AllBranches, c.Allowed, ct);
        var technicians = await GarageDashboardKit.TechnicianRowsAsync(c, from, to, ct);

        // Bay utilisation is taken from hours summed over all bays rather than from an average of
        // per-bay percentages, so a bay with more open hours weighs more.
        return new PeriodShape(
            GaragePct.One(bays.Sum(b => b.OccupiedHours), bays.Sum(b => b.OpenHours)),
            GarageDashboardKit.UtilisationPct(technicians),
            turnaround,
            approval);
    }

    public static async Task<DashView> LoadAsync(DashContext c, CancellationToken ct)
    {
        var p = c.Period;
        var notes = c.Scope.NewNotes();
        // The same ClockInstalled flag also decides below whether the live technicians board is
        // read at all.
        if (!c.Scope.ClockInstalled) notes.Add("PRODUCTIVITY_NOT_AVAILABLE");

        var cur = await ShapeAsync(c, p.From, p.To, ct);
        // The previous period feeds only the comparison value of each KPI; the lists below use the
        // current period or live state.
        var prev = await ShapeAsync(c, p.PrevFrom, p.PrevTo, ct);

        // Every job that has entered and not reached delivery: the cars in the garage.
        var open = await GarageDashboardKit.OpenJobsAsync(c, ct);

        // Late cars are the open jobs with any overdue value, most overdue first; ties go to
        // ordinal DocNo order so the list is stable between loads.
        var late = open.Where(r => r.OverdueDays is not null)
            .OrderByDescending(r => r.OverdueDays).ThenBy(r => r.DocNo, StringComparer.Ordinal).ToList();
        // Jobs with no day count sort as 0 days, so they fall behind any job that has a count.
        var waiting = open.Where(r => r.TileKey == "NON_APPROVED")
            .OrderByDescending(r => r.Days ?? 0).ThenBy(r => r.DocNo, StringComparer.Ordinal).ToList();

        var kpi = GarageDashboardKit.Kpi;
        var kpis = new List<DashKpiDto>
        {
            kpi("Cars in the garage", "count", open.Count, null, "NONE", null, "garage-in-garage"),
            kpi("Late cars", "count", late.Count, null, "DOWN", null, "garage-in-garage"),
            kpi("Bay utilisation", "pct", cur.BayPct, prev.BayPct, "UP", null, "garage-bay-utilisation"),
            kpi("Technician utilisation", "pct", cur.TechPct, prev.TechPct, "UP", null, "garage-labour-hours"),
            kpi("Check-in to work completed", "hours",
                cur.Turnaround.MedianHoursToComplete, prev.Turnaround.MedianHoursToComplete, "DOWN", null, "page:analytics"),
            kpi("Check-in to delivered", "hours",
                cur.Turnaround.MedianHoursToDeliver, prev.Turnaround.MedianHoursToDeliver, "DOWN", null, "page:analytics"),
            kpi("Comeback rate", "pct", cur.Approval.ComebackRatePct, prev.Approval.ComebackRatePct, "DOWN", null, "garage-comebacks"),
            kpi("First time right", "pct", FirstTimeRight(cur.Approval.ComebackRatePct), FirstTimeRight(prev.Approval.ComebackRatePct), "UP", null, "garage-comebacks"),
        };

        // Age boards: how long each segment's jobs have sat where they are.
        var stages = GarageDashboardQueries.SegmentKeys
            .Select(key => (key, rows: open.Where(r => r.TileKey == key).ToList()))
            .Where(s => s.rows.Count > 0)
            .Select(s =>
            {
                // A job with no day count lands in "0-1", and bands with no jobs are dropped; jobs
                // at 0, 2 and 9 days give "0-1: 1 · 2-3: 1 · 8+: 1".
                var buckets = AgeBuckets.Select(b => (b, n: s.rows.Count(r => AgeBucket(r.Days ?? 0) == b)))
                    .Where(x => x.n > 0)
                    .Select(x => $"{x.b}: {x.n}");
                // The row value is the stage's whole job count; stages with no open jobs were
                // filtered out above.
                return GarageDashboardKit.Row("stage", s.key, GarageDashboardQueries.TileName(s.key),
                    string.Join(" · ", buckets), s.rows.Count, "count", null);
            }).ToList();

        // Days > 0 drops both zero and missing day counts, since a null compared with 0 is false.
        var oldest = GarageJobBoard.OldestFirst(open)
            .Where(r => r.Days > 0).Take(5).Select(r => JobRow(r, r.Days)).ToList();
        // Only five rows are shown, while the list header below still carries the full late count.
        var lateRows = late.Take(5).Select(r => JobRow(r, r.OverdueDays)).ToList();
        // A waiting job's value is left empty unless it has a positive day count.
        var waitingRows = waiting.Take(5).Select(r => JobRow(r, r.Days > 0 ? r.Days : null)).ToList();

        // Live today board for the technicians, read with today's own clocks.
        var techRows = new List<DashRowDto>();
        if (c.Scope.ClockInstalled)
        {
            var board = await GarageWorkReader.BoardAsync(c.Conn, c.Tx, c.CompanyId,
                c.Scope.Clock, c.Scope.Today, c.AllBranches, c.Allowed, ct);
            // Technicians who are clocked in, on break, have hours today or have open lines are
            // kept; working comes first, then on break, then the rest, each group sorted by name
            // ignoring case.
            techRows = board.Technicians
                .Where(t => t.State is "IN" or "BREAK" || t.TodayHours > 0 || t.OpenLines > 0)
                .OrderBy(t => t.State == "IN" ? 0 : t.State == "BREAK" ? 1 : 2)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .Select(t => GarageDashboardKit.Row("technician", t.TechnicianId.ToString(), t.Name,
                    $"/ {DayCapacityHours} h", t.TodayHours > 0 ? t.TodayHours : null, "hours",
                    StateWord.GetValueOrDefault(t.State, t.State)))
                .ToList();
        }

        // The bays are read again for the current period here; only bays with a positive
        // utilisation become rows.
        var bayRows = (await GarageAnalytics.BaysAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, p.From, p.To,
                c.AllBranches, c.Allowed, ct))
            .Where(b => b.UtilisationPct > 0)
            .Select(b => GarageDashboardKit.Row("bay", b.Bay, b.Bay,
                $"{b.OccupiedHours} / {b.OpenHours} h", b.UtilisationPct, "pct", null))
            .ToList();

        var avgRows = new List<DashRowDto>();
        // A missing average fails the > 0 test just as zero does, so no row appears for it.
        if (cur.Turnaround.AvgHoursToComplete is > 0)
            avgRows.Add(GarageDashboardKit.Row("text", null, "Average, check-in to work completed", null, cur.Turnaround.AvgHoursToComplete, "hours", null));
        if (cur.Turnaround.AvgHoursToDeliver is > 0)
            avgRows.Add(GarageDashboardKit.Row("text", null, "Average, check-in to delivered", null, cur.Turnaround.AvgHoursToDeliver, "hours", null));

        // The late and waiting lists report full totals as their counts but hold at most five rows
        // each.
        return new DashView(kpis, [], GarageDashboardKit.Lists(
        [
            GarageDashboardKit.List("Work in progress by stage", stages.Count, "garage-in-garage", stages),
            GarageDashboardKit.List("Oldest jobs", oldest.Count, "garage-in-garage", oldest),
            GarageDashboardKit.List("Late cars", late.Count, "garage-in-garage", lateRows),
            GarageDashboardKit.List("Estimates awaiting approval", waiting.Count, null, waitingRows),
            GarageDashboardKit.List("Technicians now", techRows.Count, "garage-technician-productivity", techRows),
            GarageDashboardKit.List("Bays", bayRows.Count, "garage-bay-utilisation", bayRows),
            GarageDashboardKit.List("Turnaround", avgRows.Count, "page:analytics", avgRows),
        ]), null, notes);
    }

    /// <summary>
    /// States outside this map are shown as their raw code through the GetValueOrDefault fallback.
    /// </summary>
    private static readonly Dictionary<string, string> StateWord = new(StringComparer.Ordinal)
    {
        ["IN"] = "Working",
        ["BREAK"] = "On break",
        ["IDLE"] = "Idle",
        ["OUT"] = "Out",
    };

    /// <summary>
    /// The title is the plate, or DocNo when the plate is blank. The subtitle joins DocNo and party
    /// name and skips blank parts. Without a tag the job's tile name is used, and a null tile key
    /// is passed as an empty string.
    /// </summary>
    internal static DashRowDto JobRow(JobBoardRow r, decimal? value, string? tag = null) => GarageDashboardKit.Row(
        "job",
        r.JobId.ToString(),
        string.IsNullOrWhiteSpace(r.Plate) ? r.DocNo : r.Plate,
        string.Join(" · ", new[] { r.DocNo, r.PartyName }.Where(x => !string.IsNullOrWhiteSpace(x))),
        value,
        "days",
        tag ?? GarageDashboardQueries.TileName(r.TileKey ?? ""));
}
