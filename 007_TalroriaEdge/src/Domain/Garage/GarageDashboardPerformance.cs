/*
 * Builds the management performance card by taking two snapshots through SnapAsync, one for the
 * current period and one for the equal-length period before it. Each snapshot gathers facts,
 * receivables, turnaround, approval, repeat, efficiency, utilisation, on-time and parts figures.
 * LoadAsync turns each current/previous pair into a scorecard KPI with a delta and a traffic
 * light, then builds the technician, advisor and bay leagues. It also counts what is going wrong
 * now and passes everything to GarageAssessment.Evaluate for findings. The context's Cost and
 * Prices flags decide whether margin and advisor job values appear; Light, CollectionDays and
 * HoursToDays are the shared numeric rules.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The Performance dashboard is the management view: a scorecard against targets beside the equal-length period
/// before, the staff league, the bay board and the assessment findings.
///
/// <para>Gross margin is only shown when the caller may see cost. Prices are hidden from the advisor league when
/// the caller may not see them.</para>
/// </summary>
public static class GarageDashboardPerformance
{
    /// <summary>
    /// Light values returned beside each KPI; None marks a metric with no value in the window, not
    /// a miss against target.
    /// </summary>
    public const string Green = "GREEN";
    public const string Amber = "AMBER";
    public const string Red = "RED";
    public const string None = "NONE";

    /// <summary>The dead band either side of the target: within 15% of it on the wrong side is Amber, beyond is Red.</summary>
    public static readonly decimal AmberBand = 0.15m;

    /// <summary>Traffic light for a metric with a target. The number is ALWAYS returned beside the light.</summary>
    public static string Light(decimal? value, decimal target, bool higherIsBetter)
    {
        // A missing value gets no colour rather than a Red, so an empty window is not scored as
        // failing.
        if (value is null) return None;
        var v = value.Value;
        // The band is relative to the target: with target 80 and higher better, 80 is Green, 70
        // (at least 68) is Amber and 67 is Red.
        if (higherIsBetter)
        {
            if (v >= target) return Green;
            return v >= target * (1 - AmberBand) ? Amber : Red;
        }
        // With lower better and target 5, 5.5 (at most 5.75) is Amber and 6 is Red; with a target
        // of 0, any positive value is Red because the band collapses to zero.
        if (v <= target) return Green;
        return v <= target * (1 + AmberBand) ? Amber : Red;
    }

    /// <summary>What the area is owed, against what it billed. Blank when nothing was billed.</summary>
    public static decimal? CollectionDays(decimal outstanding, decimal invoiced, int days)
    {
        // Returns null instead of dividing by zero when nothing was invoiced or the window has no
        // days.
        if (invoiced <= 0 || days <= 0) return null;
        // Negative outstanding counts as 0; for example, 5000 owed on 20000 invoiced over 30 days
        // gives 7.5, rounded to one decimal with midpoints away from zero.
        return Math.Round(Math.Max(outstanding, 0m) / invoiced * days, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>The repository keeps hours; the wire speaks days. One rule for the whole node.</summary>
    public static decimal? HoursToDays(decimal? hours) =>
        hours is { } h ? Math.Round(h / 24m, 1, MidpointRounding.AwayFromZero) : null;

    // ── One period ──────────────────────────────────────────────────────────

    /// <summary>Every number the management view runs on, for one window, current or equal-length before it.</summary>
    private sealed record Snap(PeriodFacts Facts, decimal Outstanding, AnalyticsApprovalDto Approval,
        AnalyticsTurnaroundDto Turnaround, AnalyticsRepeatDto Repeat, decimal? Utilisation,
        decimal? Efficiency, int OnTimeWithPromise, int OnTime, decimal PartsCost, int PartsJobs);

    /// <summary>
    /// The awaits run one after another on the context's shared connection and transaction, and the
    /// result is a single immutable Snap for the window.
    /// </summary>
    private static async Task<Snap> SnapAsync(DashContext c, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var facts = await GarageDashboardKit.FactsAsync(c, from, to, ct);
        var outstanding = await GarageDashboardKit.ReceivablesAsOfAsync(c, to, ct);
        // Turnaround must run before approval because it yields exclDays, which ApprovalAsync
        // takes as an input.
        var (turnaround, exclDays) = await GarageAnalytics.TurnaroundAsync(c.Conn, c.Tx, c.CompanyId, from, to,
            c.Decimals, c.Prices, c.AllBranches, c.Allowed, ct);
        var approval = await GarageAnalytics.ApprovalAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, from, to, exclDays,
            c.AllBranches, c.Allowed, ct);
        var repeat = await GarageAnalytics.RepeatAsync(c.Conn, c.Tx, c.CompanyId, from, to, c.AllBranches, c.Allowed, ct);

        decimal? efficiency = null;
        // Without a clock, efficiency stays null, so its scorecard light becomes None.
        if (c.Scope.ClockInstalled)
        {
            var lb = await GarageProductivity.LoadAsync(c.Conn, c.Tx, c.CompanyId, c.Scope.Clock, from, to,
                c.AllBranches, c.Allowed, ct);
            efficiency = lb.TotalEfficiencyPct;
        }
        var techRows = await GarageDashboardKit.TechnicianRowsAsync(c, from, to, ct);
        // Utilisation comes from the per-technician rows, not from the productivity load above.
        var utilisation = GarageDashboardKit.UtilisationPct(techRows);

        var (withPromise, onTime) = await GarageDashboardKit.OnTimeAsync(c, from, to, ct);

        // Parts usage is restricted to the "PART" type over the same window and branch scope.
        var parts = await GarageUsage.TotalAsync(c.Conn, c.Tx, c.CompanyId, new UsageFilter(from, to, "total",
            null, "PART", null, null, null, c.AllBranches, c.Allowed, 1, null), ct);

        // When there is no parts total, cost and job count fall back to zero rather than null.
        return new Snap(facts, outstanding, approval, turnaround, repeat, utilisation, efficiency,
            withPromise, onTime, parts?.Cost ?? 0m, parts?.Jobs ?? 0);
    }

    // ── The card ────────────────────────────────────────────────────────────

    public static async Task<GaragePerformanceDto> LoadAsync(DashContext c, CancellationToken ct)
    {
        var p = c.Period;
        var notes = c.Scope.NewNotes();
        // The note is added before any loading, so it appears even if every figure is empty.
        if (!c.Scope.ClockInstalled) notes.Add("PRODUCTIVITY_NOT_AVAILABLE");

        var t = c.Targets;
        var cur = await SnapAsync(c, p.From, p.To, ct);
        // The previous window is loaded as its own full snapshot with the same rules, so every
        // delta compares like with like.
        var prev = await SnapAsync(c, p.PrevFrom, p.PrevTo, ct);

        // The flag is true when either period has labour, and it is passed to GrossMarginPct for
        // both periods so both margins use the same formula.
        bool after = cur.Facts.Labour > 0 || prev.Facts.Labour > 0;

        // ── The scorecard ──────────────────────────────────────────────────
        var days = p.Days;
        var kpis = new List<ScorecardKpiDto>();
        // K appends in call order, which fixes the scorecard order: eight KPIs, or nine when cost
        // is visible. The delta is computed only when the current value exists; otherwise both
        // delta parts are null.
        void K(string key, string unit, decimal? value, decimal? previous, decimal target, bool higher, string en, string ar)
        {
            var d = value is { } v ? GarageDashboardPeriods.Delta(v, previous) : new DashboardDelta(null, null);
            kpis.Add(new ScorecardKpiDto(key, unit, value, target, previous, d.Absolute, d.Pct,
                higher ? "UP" : "DOWN", Light(value, target, higher), en, ar));
        }

        K("Approval rate", "pct", cur.Approval.ApprovalRatePct, prev.Approval.ApprovalRatePct,
            t.ApprovalRatePct, true,
            "Estimate lines the customer approved, as a share of the lines answered, for estimates issued in the period.",
            "بنود العروض التي وافق عليها العميل كنسبة من البنود التي تم الرد عليها، للعروض الصادرة في الفترة.");
        K("Comeback rate", "pct", cur.Approval.ComebackRatePct, prev.Approval.ComebackRatePct,
            t.ComebackRatePct, false,
            "Jobs flagged as a comeback (the same car back for work it already had) as a share of the jobs checked in during the period.",
            "الأعمال المعلّمة كإرجاع (السيارة نفسها عادت لعمل سبق إنجازه) كنسبة من الأعمال المستقبلة في الفترة.");
        K("Technician utilisation", "pct", cur.Utilisation, prev.Utilisation, t.UtilisationPct, true,
            "Hours worked on jobs as a share of the hours between each technician's first clock-in and last clock-out of the day.",
            "ساعات العمل على الأعمال كنسبة من الساعات بين أول تسجيل دخول وآخر تسجيل خروج لكل فني في اليوم.");
        K("Labour efficiency", "pct", cur.Efficiency, prev.Efficiency, t.EfficiencyPct, true,
            "Hours sold on jobs completed in the period as a share of the hours technicians clocked.",
            "الساعات المباعة في الأعمال المكتملة في الفترة كنسبة من الساعات التي سجلها الفنيون.");
        // Gross margin is left out of the list entirely, not sent blank, when the caller may not
        // see cost.
        if (c.Cost)
        {
            K("Gross margin", "pct", GarageDashboardKit.GrossMarginPct(cur.Facts, after),
                GarageDashboardKit.GrossMarginPct(prev.Facts, after), t.GrossMarginPct, true,
                "Revenue less cost (and less the labour estimate when there is one) as a share of revenue, from the books of the job centres and the counter sales.",
                "الإيرادات مطروحًا منها التكلفة (وتقدير العمالة إن وجد) كنسبة من الإيرادات، من دفاتر مراكز الأعمال ومبيعات الكاونتر.");
        }
        // The previous window's day count is inclusive of both ends, so 1 to 30 June gives 30; the
        // current window uses p.Days.
        K("Collection days", "days",
            CollectionDays(cur.Outstanding, cur.Facts.Invoiced, days),
            CollectionDays(prev.Outstanding, prev.Facts.Invoiced, (int)(p.PrevTo.DayNumber - p.PrevFrom.DayNumber) + 1),
            t.CollectionDays, false,
            "What customers owe at the end of the period divided by what was invoiced in it, times the days of the period.",
            "ما يدين به العملاء في نهاية الفترة مقسومًا على ما فُوتر فيها، مضروبًا في أيام الفترة.");
        K("Repeat rate", "pct", cur.Repeat.RepeatRatePct, prev.Repeat.RepeatRatePct, t.RepeatRatePct, true,
            "Customers who came in the period and had been before, as a share of the customers who came.",
            "العملاء الذين زاروا في الفترة وسبق أن زاروا، كنسبة من العملاء الذين زاروا.");
        // On-time is the share of delivered cars that had a promised time, via Pct below.
        K("On-time delivery", "pct", Pct(cur.OnTime, cur.OnTimeWithPromise), Pct(prev.OnTime, prev.OnTimeWithPromise),
            t.OnTimePct, true,
            "Cars delivered on or before the day promised at check-in, as a share of the cars delivered that had a promised time.",
            "السيارات المسلّمة في اليوم الموعود أو قبله كنسبة من السيارات المسلّمة التي كان لها موعد.");
        // Turnaround is stored as median hours and converted to days here so the value matches the
        // days unit and target.
        K("Turnaround", "days",
            HoursToDays(cur.Turnaround.MedianHoursToDeliver), HoursToDays(prev.Turnaround.MedianHoursToDeliver),
            t.TurnaroundDays, false,
            "The middle time, in days, from check-in to delivery, for jobs checked in during the period that were delivered.",
            "الزمن الأوسط بالأيام من الاستقبال إلى التسليم للأعمال المستقبلة في الفترة والتي سُلّمت.");

        // ── The staff league ───────────────────────────────────────────────
        IReadOnlyList<TechnicianPerformance> techRows = c.Scope.ClockInstalled
            ? await GarageStaffPerformance.TechniciansAsync(c.Conn, c.Tx, c.CompanyId, c.Scope.Clock, p.From, p.To,
                30, c.AllBranches, c.Allowed, ct)
            : Array.Empty<TechnicianPerformance>();
        // Technicians without an efficiency figure sort after the rest.
        var technicians = techRows
            .Where(r => r.ClockedHours > 0 || r.SoldHours > 0 || r.JobsFinished > 0 || r.Comebacks > 0)
            .OrderByDescending(r => r.EfficiencyPct ?? -1m).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => new LeagueTechnicianDto(r.TechnicianId, r.Name, r.ClockedHours, r.SoldHours,
                r.EfficiencyPct, r.JobsFinished, r.Comebacks)).ToList();

        // Advisors with no check-ins are dropped. A null approval rate sorts last through -1, and
        // ties are ordered by name ignoring case.
        var advRows = await GarageStaffPerformance.AdvisorsAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, p.From, p.To,
            c.Decimals, c.AllBranches, c.Allowed, ct);
        // The average job value is nulled when prices are hidden, while the other advisor figures
        // stay.
        var advisors = advRows.Where(a => a.CheckIns > 0)
            .OrderByDescending(a => a.ApprovalRatePct ?? -1m).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .Select(a => new LeagueAdvisorDto(a.AdvisorId, a.Name, a.EstimatesIssued, a.ApprovalRatePct,
                c.Prices ? a.AvgJobValue : null, a.CheckIns)).ToList();

        var baysRows = await GarageAnalytics.BaysAsync(c.Conn, c.Tx, c.CompanyId, c.Scope, p.From, p.To,
            c.AllBranches, c.Allowed, ct);
        // Bays are passed through in the order the analytics call returns them, with no sorting or
        // filtering.
        var bays = baysRows.Select(b => new LeagueBayDto(b.Bay, b.OccupiedHours, b.OpenHours, b.UtilisationPct, b.Jobs))
            .ToList();

        // ── Things going wrong now ─────────────────────────────────────────
        var open = await GarageDashboardKit.OpenJobsAsync(c, ct);
        // Counts only jobs on the NON_APPROVED tile that have waited more than two days, so three
        // days or more.
        int waitingLong = open.Where(r => r.TileKey == "NON_APPROVED" && r.Days > 2).Count();
        var invoices = await GarageDashboardKit.OpenInvoicesAsync(c, ct);
        // Counts distinct parties with an invoice over 45 days, not the invoices themselves.
        int over45 = invoices.Where(i => i.Days > 45).Select(i => i.PartyId).Distinct().Count();
        // Maps each technician to the number of efficiency rows judged "Over the estimate",
        // skipping rows with no technician; without a clock the map is empty.
        var over = c.Scope.ClockInstalled
            ? (await GarageProductivity.EfficiencyAsync(c.Conn, c.Tx, c.CompanyId, c.Scope.Clock, p.From, p.To,
                null, null, c.AllBranches, c.Allowed, ct))
                .Where(r => r.TechnicianId is not null && r.Result == "Over the estimate")
                .GroupBy(r => r.TechnicianId!.Value).ToDictionary(g => g.Key, g => g.Count())
            : new Dictionary<Guid, int>();
        // Uses the unfiltered technician rows, so without a clock this is null; ties on comebacks
        // are broken by name.
        var worst = techRows.OrderByDescending(r => r.Comebacks).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        // Margins are passed as null when cost is hidden, and a worst technician's name is given
        // only when they have at least one comeback.
        var input = new AssessmentInput(
            t,
            c.Cost ? GarageDashboardKit.GrossMarginPct(cur.Facts, after) : null,
            c.Cost ? GarageDashboardKit.GrossMarginPct(prev.Facts, after) : null,
            cur.PartsCost, prev.PartsCost, cur.PartsJobs, cur.Facts.Revenue, prev.Facts.Revenue,
            cur.Approval.ApprovalRatePct, prev.Approval.ApprovalRatePct,
            waitingLong,
            CollectionDays(cur.Outstanding, cur.Facts.Invoiced, days), over45,
            cur.Approval.ComebackRatePct, cur.Approval.Comebacks, worst?.Comebacks ?? 0,
            worst is { Comebacks: > 0 } ? worst.Name : null,
            cur.Utilisation, Pct(cur.OnTime, cur.OnTimeWithPromise), cur.OnTimeWithPromise,
            cur.Repeat.RepeatRatePct, cur.Repeat.Customers, HoursToDays(cur.Turnaround.MedianHoursToDeliver),
            techRows.Select(r => new AssessmentTechnician(r.Name, r.EfficiencyPct, r.ClockedHours,
                over.GetValueOrDefault(r.TechnicianId))).ToList(),
            c.Prices, c.Cost);

        // The findings are built only from the assembled input; nothing else read here reaches the
        // assessment.
        var findings = GarageAssessment.Evaluate(input);

        // The Prices and Cost flags are passed negated, beside the period, currency, notes and
        // targets.
        return new GaragePerformanceDto(
            GarageDashboardKit.PeriodDto(p), c.Scope.Currency, !c.Prices, !c.Cost, c.Scope.AsAtIso, notes,
            t, kpis, technicians, advisors, bays, findings);
    }

    /// <summary>
    /// Shares one percentage rule with the rest of the garage code by delegating to GaragePct.One.
    /// </summary>
    internal static decimal? Pct(int part, int whole) => GaragePct.One(part, whole);
}
