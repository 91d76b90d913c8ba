/*
 * Builds the owner's dashboard for one period by reading facts for the current and previous period
 * and turning each pair into a KPI that compares the two. It then combines open jobs, turnaround,
 * approval and, when a clock is installed, productivity figures into one health score. It also
 * counts each kind of thing that needs the owner into rows. All reads run in sequence on the
 * context's connection and transaction, and the KPIs, trend, needs list and score go back as one
 * DashView.
 */
using Dapper;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The Dashboard for the owner. One screen that tells you whether the day is
/// going well and where you must act now. Every number here comes from the same place the
/// detailed report uses, so the dashboard never disagrees with it. It reads, it does not write.
/// </summary>
public static class GarageDashboardOwner
{
    public const string Id = "owner";

    /// <summary>The kinds of row in the list of what needs the owner. Each one changes a number by doing something.</summary>
    public const string NeedApprovals = "approvals";
    public const string NeedLate = "late";
    public const string NeedDayClose = "day-close";
    public const string NeedProblems = "problems";
    public const string NeedVariance = "variance";
    public const string NeedStock = "stock";
    public const string NeedComebacks = "comebacks";

    /// <summary>
    /// Caps how many need rows are shown. The list total still counts every kind that has a row.
    /// </summary>
    public const int MaxNeeds = 5;

    public static async Task<DashView> LoadAsync(DashContext c, CancellationToken ct)
    {
        var p = c.Period;
        var notes = c.Scope.NewNotes();

        var cur = await GarageDashboardKit.FactsAsync(c, p.From, p.To, ct);
        var prev = await GarageDashboardKit.FactsAsync(c, p.PrevFrom, p.PrevTo, ct);
        // Both periods use the same basis. If either period had labour, both use after-labour
        // gross profit, so the comparison is like for like. Example: labour is 0 now and 120
        // before, so after is true for both.
        var after = cur.Labour > 0m || prev.Labour > 0m;
        var basis = after ? "AFTER_LABOUR" : "BEFORE_LABOUR";

        var outstanding = await GarageDashboardKit.ReceivablesAsOfAsync(c, p.To, ct);
        var outstandingPrev = await GarageDashboardKit.ReceivablesAsOfAsync(c, p.PrevTo, ct);

        // KPIs. Average job value names the source, never a second way of computing it.
        var kpis = new List<DashKpiDto>
        {
            GarageDashboardKit.Kpi("Revenue", "money", cur.Revenue, prev.Revenue, "UP", null, "page:analytics"),
        };
        // Gross profit shows only when c.Cost is set, and so does the margin that feeds the health
        // score.
        if (c.Cost)
        {
            kpis.Add(GarageDashboardKit.Kpi("Gross profit", "money",
                GarageDashboardKit.GrossProfit(cur, after), GarageDashboardKit.GrossProfit(prev, after), "UP", basis, "garage-job-pnl"));
        }
        kpis.Add(GarageDashboardKit.Kpi("Cars delivered", "count", cur.CarsOut, prev.CarsOut, "UP", null, "garage-business"));
        kpis.Add(GarageDashboardKit.Kpi("Average job value", "money",
            GarageAnalytics.AverageJobValue(cur.JobsNet, cur.JobsInvoiced, c.Decimals),
            GarageAnalytics.AverageJobValue(prev.JobsNet, prev.JobsInvoiced, c.Decimals), "UP", null, "page:analytics"));
        kpis.Add(GarageDashboardKit.Kpi("Collected vs invoiced", "pct",
            GarageDashboardKit.PaidShare(cur), GarageDashboardKit.PaidShare(prev), "UP", null, "garage-business"));
        kpis.Add(GarageDashboardKit.Kpi("Outstanding", "money", outstanding, outstandingPrev, "DOWN", null, "garage-pending-invoices"));

        // What needs you. Every row is a workbench row, so the reason travels with it.
        var open = await GarageDashboardKit.OpenJobsAsync(c, ct);
        // Late and awaiting-approval counts come from the tile key of each open job row.
        var late = open.Count(r => r.TileKey == "LATE");
        var waiting = open.Count(r => r.TileKey == "NON_APPROVED");

        var health = await GarageAnalytics.TurnaroundAsync(c.Conn, c.Tx, c.CompanyId, p.From, p.To, c.Decimals, c.Prices,
            c.AllBranches, c.Allowed, ct);
        var approval = await GarageAnalytics.ApprovalAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, p.From, p.To, health.Item2,
            c.AllBranches, c.Allowed, ct);
        // Stays null when no clock is installed, so the health score gets no efficiency input.
        decimal? visit = null;
        if (c.Scope.ClockInstalled)
        {
            var prod = await GarageProductivity.LoadAsync(c.Conn, c.Tx, c.CompanyId, c.Scope.Clock, p.From, p.To,
                c.AllBranches, c.Allowed, ct);
            visit = prod.TotalEfficiencyPct;
        }
        var margin = c.Cost ? GarageDashboardKit.GrossMarginPct(cur, after) : (decimal?)null;
        var paid = GarageDashboardKit.PaidShare(cur);
        var approvalRate = approval.ApprovalRatePct;
        var comeback = approval.ComebackRatePct;
        // Share of open jobs that are not late. It is null when there are no open jobs, so there
        // is no division by zero. Example: 10 open with 3 late gives GaragePct.One(7, 10).
        var onTime = open.Count == 0 ? null : GaragePct.One(open.Count - late, open.Count);

        var healthScore = GarageHealthScore.Compute(new HealthInputs(margin, paid, approvalRate, comeback, onTime, visit), c.Targets);

        var needs = new List<DashRowDto>();
        // Adds a row only for a positive count, so a kind with nothing to do leaves no row at all.
        void Need(string kind, string title, int count)
        {
            if (count > 0) needs.Add(GarageDashboardKit.Row(kind, null, title, null, count, "count"));
        }

        Need(NeedApprovals, "estimates awaiting approval", waiting);
        Need(NeedLate, "cars past their promised date", late);
        // The day-close check is a yes or no, so it counts as 1 or 0.
        Need(NeedDayClose, "day not closed yet", await GarageDashboardKit.DayNotClosedAsync(c, ct) ? 1 : 0);
        // Counts problem jobs since the first of last month. The ids are requested with a max of
        // 300.
        Need(NeedProblems, "jobs with problems", (await JobConsistency.ProblemJobIdsAsync(c.Conn, c.Tx, c.CompanyId,
            c.Scope.Clock.FirstOfLastMonth, c.AllBranches, c.Allowed, ct, max: 300)).Count);
        var days = await GarageDashboardKit.DayClosesAsync(c, p.From, p.To, ct);
        Need(NeedVariance, "days when the cash count did not match", days.Count(r => r.Variance != 0m));
        Need(NeedStock, "approved parts the shelf cannot cover", (await GarageStockReservation.ShortfallsAsync(c.Conn, c.Tx, c.CompanyId, ct)).Count);
        // Comebacks appear only when they rose against the previous period. Equal or fewer gives
        // no row.
        if (cur.Comebacks > prev.Comebacks)
        {
            Need(NeedComebacks, "comebacks, more than the period before", cur.Comebacks);
        }

        var trend = await GarageDashboardKit.RevenueTrendAsync(c, ct);

        // Rows stay in the order they were added, so when more than MaxNeeds kinds apply, the
        // later kinds are cut first. Example: 7 needs gives a total of 7 and 5 rows.
        return new DashView(kpis, [trend], GarageDashboardKit.Lists([
            GarageDashboardKit.List("What needs you", needs.Count, null, needs.Take(MaxNeeds).ToList()),
        ]), healthScore, notes);
    }
}
