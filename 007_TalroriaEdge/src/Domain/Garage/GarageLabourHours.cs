namespace Talroria.Edge.Domain.Garage;

using Npgsql;
using Talroria.Edge.Data.Garage;

// The labour-hours report in three views. The technician and day views come from the clock: clocked hours per
// technician/job/day from the time entries, and shift presence beside them (the two never merged). The job view
// carries per-job planned/sold/clocked rows with the job's labour cost and revenue. The `Bay` filter narrows the
// clocked sources to the bay's jobs; with a bay there is no presence-based utilisation.
public static class GarageLabourHours
{
    public const string ByTechnician = "technician";
    public const string ByJob = "job";
    public const string ByDay = "day";

    public static readonly string[] Views = [ByTechnician, ByJob, ByDay];

    public const string BayWithoutPresenceNote = "UTILISATION_NEEDS_NO_BAY";

    /// <summary>Labour cost of clocked hours: <c>hours &lt;= 0</c> → zero/<c>CLOCKED</c>; an own rate → cost/<c>CLOCKED</c>; the standard rate → cost/<c>ESTIMATED</c>;
    /// neither → no cost/<c>UNKNOWN</c> — never a guess. Rounded <see cref="MidpointRounding.AwayFromZero"/>.</summary>
    public static (decimal? Cost, string Basis) CostOf(decimal hours, decimal? ownRate, decimal? standardRate, int decimals)
    {
        // Zero or negative hours cost nothing whatever the rates are, and the basis stays CLOCKED,
        // so such rows never make a total unknown.
        if (hours <= 0)
        {
            return (0, "CLOCKED");
        }

        if (ownRate is { } own)
        {
            return (Math.Round(hours * own, decimals, MidpointRounding.AwayFromZero), "CLOCKED");
        }

        if (standardRate is { } standard)
        {
            return (Math.Round(hours * standard, decimals, MidpointRounding.AwayFromZero), "ESTIMATED");
        }

        return (null, "UNKNOWN");
    }

    /// <summary>A measure against hours — null when the hours, rounded to one decimal, are below 0.1.</summary>
    public static decimal? RevenuePerHour(decimal revenue, decimal hours, int decimals) =>
        Math.Round(hours, 1, MidpointRounding.AwayFromZero) < 0.1m ? null : Math.Round(revenue / hours, decimals, MidpointRounding.AwayFromZero);

    /// <summary>The ByJob view: per job, planned and sold hours from the assignments (sold through
    /// <see cref="GarageProductivity.SoldByTechnician"/>), the clocked hours from the segments, and — for the whole
    /// shop only — the job's labour cost and revenue.</summary>
    public static IReadOnlyList<LabourHoursRow> ByJobRows(WorkSet set, Guid? technician, int decimals)
    {
        var rows = new List<LabourHoursRow>();
        foreach (var job in set.Jobs)
        {
            var lines = set.Lines.Where(l => l.JobId == job.JobId).ToList();
            var assigns = set.Assignments[job.JobId];
            var segments = set.Segments.Where(s => s.JobId == job.JobId && (technician is null || s.TechnicianId == technician)).ToList();
            decimal sold = 0m;
            foreach (var line in lines)
            {
                var assignedEvents = assigns.Where(a => a.Key.LineKey == line.LineKey).Select(a => (a.Key.TechnicianId, a.Value.EstHours)).ToList();
                var soldBy = GarageProductivity.SoldByTechnician(line.Qty, line.Uom, assignedEvents);
                // With a technician selected only that technician's share of the sold hours
                // counts; otherwise every share is summed, the unassigned one included.
                sold += technician is { } t ? soldBy.GetValueOrDefault(t) : soldBy.Values.Sum();
            }

            var hours = Hours(segments);
            // A job without a labour entry falls back to JobLabourCost.None instead of leaving the
            // row without a cost value.
            var cost = set.Labour.GetValueOrDefault(job.JobId) ?? JobLabourCost.None;
            // Revenue counts only the lines marked InBase.
            var soldLine = lines.Where(l => l.InBase).Sum(l => l.Net);
            var row = new LabourHoursRow(
                ByJob, null, technician, null, job.JobId, job.JobNo, job.Plate, job.Bay, job.CompletedOn, hours,
                Planned(assigns, technician), sold, GarageProductivity.Efficiency(sold, hours), 0m,
                null, 1,
                technician is null ? cost.Cost : null, technician is null ? cost.RowBasis : null,
                technician is null ? soldLine : null, technician is null ? RevenuePerHour(soldLine, hours, decimals) : null);
            rows.Add(row);
        }

        // Ordinal comparison keeps the JobNo order the same on every culture.
        return rows.OrderBy(r => r.CompletedOn).ThenBy(r => r.JobNo, StringComparer.Ordinal).ToList();
    }

    private static decimal Planned(IReadOnlyDictionary<(Guid LineKey, Guid TechnicianId), WorkEvent> assignments, Guid? technician) =>
        assignments.Where(a => technician is null || a.Key.TechnicianId == technician).Sum(a => a.Value.EstHours.GetValueOrDefault());

    private static decimal Hours(IEnumerable<WorkSegment> segments) => segments.Sum(WorkTime.Hours);

    /// <summary>The ByTechnician and ByDay views — clocked hours from the time entries and presence from the shift
    /// days; a person present with zero hours still gets a row unless a bay filter applies. Bay filter: clocked rows
    /// only, no utilisation. The technician view carries planned/sold hours and the labour cost.</summary>
    public static async Task<IReadOnlyList<LabourHoursRow>> ByClockAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        GarageReportScope scope, DateOnly from, DateOnly to, string view, Guid? technician, IReadOnlySet<Guid>? bayJobs, WorkSet set,
        bool allBranches, IReadOnlyCollection<Guid> allowed, int decimals, CancellationToken ct)
    {
        var rows = new List<LabourHoursRow>();
        // Without the clock installed there are no time entries, so both clock views come back
        // empty instead of showing zero hours.
        if (!scope.ClockInstalled)
        {
            return rows;
        }

        // The bay filter applies to clocked hours only; presence below is filtered by technician
        // but never by bay.
        var hours = (await GarageWorkReader.HoursAsync(conn, tx, companyId, scope.Clock, from, to, technician, allBranches, allowed, ct))
            .Where(h => bayJobs is null || bayJobs.Contains(h.JobId))
            .Select(h => new HourFact(h.Date, h.TechnicianId, h.JobId, h.Hours)).ToList();
        var presence = (await GarageWorkReader.PresenceAsync(conn, tx, companyId, scope.Clock, from, to, allBranches, allowed, ct))
            .Where(p => technician is null || p.TechnicianId == technician).ToList();
        var names = set.TechnicianNames;
        string? name(Guid id) => names.GetValueOrDefault(id);

        if (view == ByDay)
        {
            // Days come from both clocked hours and presence, so a person present with no time
            // entries still gets a row; Distinct keeps one row per date and technician.
            var dayPairs = hours.Select(h => (h.Date, h.Technician)).Concat(presence.Select(p => (p.Date, p.TechnicianId))).Distinct();
            foreach (var (date, tech) in dayPairs.OrderBy(k => k.Date).ThenBy(k => name(k.Item2) ?? "", StringComparer.OrdinalIgnoreCase))
            {
                var clocked = hours.Where(h => h.Date == date && h.Technician == tech).Sum(h => h.Hours);
                var span = presence.Where(p => p.Date == date && p.TechnicianId == tech).Sum(p => p.SpanHours);
                // Under a bay filter a day with presence but no bay hours is skipped, because
                // presence is not narrowed to the bay and would otherwise give a row with nothing
                // clocked on its jobs.
                if (bayJobs is not null && clocked == 0)
                {
                    continue;
                }

                rows.Add(new LabourHoursRow(ByDay, date, tech, name(tech), null, null, null, null, null,
                    clocked, 0m, 0m, null, span,
                    bayJobs is null ? GaragePct.One(clocked, span) : null, hours.Where(h => h.Date == date && h.Technician == tech).Select(h => h.Job).Distinct().Count(),
                    null, null, null, null));
            }

            return rows;
        }

        var soldBy = new Dictionary<Guid, decimal>();
        foreach (var line in set.Lines)
        {
            var assignedEvents = set.Assignments[line.JobId].Where(a => a.Key.LineKey == line.LineKey).Select(a => (a.Key.TechnicianId, a.Value.EstHours)).ToList();
            foreach (var (assignedTo, value) in GarageProductivity.SoldByTechnician(line.Qty, line.Uom, assignedEvents))
            {
                // Unassigned sold hours are left out, and so are other technicians when one is
                // selected; lines of jobs outside the bay are dropped here because set.Lines is
                // not narrowed by the bay.
                if (assignedTo == GarageProductivity.NotAssigned || technician is { } t && assignedTo != t || bayJobs is not null && !bayJobs.Contains(line.JobId))
                {
                    continue;
                }

                soldBy[assignedTo] = soldBy.GetValueOrDefault(assignedTo) + value;
            }
        }

        var plannedBy = new Dictionary<Guid, decimal>();
        // Planned hours follow the bay through the job list, so they stay within the same jobs as
        // the clocked hours.
        foreach (var job in set.Jobs.Where(j => bayJobs is null || bayJobs.Contains(j.JobId)))
        {
            foreach (var a in set.Assignments[job.JobId])
            {
                if (technician is not null && a.Key.TechnicianId != technician)
                {
                    continue;
                }

                plannedBy[a.Key.TechnicianId] = plannedBy.GetValueOrDefault(a.Key.TechnicianId) + a.Value.EstHours.GetValueOrDefault();
            }
        }

        foreach (var tech in hours.Select(h => h.Technician).Concat(soldBy.Keys).Concat(presence.Select(p => p.TechnicianId)).Distinct().OrderBy(t => name(t) ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var clocked = hours.Where(h => h.Technician == tech).Sum(h => h.Hours);
            var span = presence.Where(p => p.TechnicianId == tech).Sum(p => p.SpanHours);
            // A technician with nothing clocked and nothing sold is kept only for presence, and
            // only without a bay filter, since with a bay presence cannot be tied to the bay's
            // jobs; with a bay such a person is dropped.
            if (clocked == 0 && soldBy.GetValueOrDefault(tech) == 0 && (bayJobs is not null || span == 0))
            {
                continue;
            }

            var (cost, basis) = CostOf(clocked, set.TechnicianRates.GetValueOrDefault(tech), set.StandardRate, decimals);
            rows.Add(new LabourHoursRow(ByTechnician, null, tech, name(tech), null, null, null, null, null,
                clocked, plannedBy.GetValueOrDefault(tech), soldBy.GetValueOrDefault(tech),
                GarageProductivity.Efficiency(soldBy.GetValueOrDefault(tech), clocked), span,
                bayJobs is null ? GaragePct.One(clocked, span) : null, hours.Where(h => h.Technician == tech).Select(h => h.Job).Distinct().Count(),
                cost, basis, null, null));
        }

        return rows;
    }

    /// <summary>The `Bay` filter's job set: every submitted job on the bay; null when no bay filter applies; an empty
    /// set when the bay has no jobs.</summary>
    public static async Task<IReadOnlySet<Guid>?> BayJobsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string? bay, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // A blank or whitespace bay means no filter and returns null; a bay with no matching jobs
        // returns an empty set, which filters every clocked row out.
        if (string.IsNullOrWhiteSpace(bay))
        {
            return null;
        }

        const string sql = """
            SELECT j.id FROM doc j
            WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
              AND upper(btrim(j.extra->>'bay')) = upper(@Bay) AND (@AllBranches OR j.branch_id = ANY(@Allowed))
            """;
        var ids = await Dapper.SqlMapper.QueryAsync<Guid>(conn, new Dapper.CommandDefinition(sql,
            new { CompanyId = companyId, Bay = bay.Trim(), AllBranches = allBranches, Allowed = allowed.ToArray() }, tx, cancellationToken: ct));
        return ids.ToHashSet();
    }

    /// <summary>Display rounding only, never at storage: the hour columns.</summary>
    public static LabourHoursRow Display(LabourHoursRow r) => r with
    {
        Clocked = WorkTime.Round(r.Clocked), Planned = WorkTime.Round(r.Planned), Sold = WorkTime.Round(r.Sold), Present = WorkTime.Round(r.Present),
    };

    /// <summary>The totals line — recomputed from the displayed rows: summed hours, shop utilisation from hours
    /// (none on the job view), cost only where every row knew it (none on the day view), revenue on the job view.</summary>
    public static LabourHoursRow Total(IReadOnlyList<LabourHoursRow> rows, string view, int decimals)
    {
        var clocked = rows.Sum(r => r.Clocked);
        var sold = rows.Sum(r => r.Sold);
        var present = rows.Sum(r => r.Present);
        // Cost is totalled only when every row has one; a single UNKNOWN row makes the whole total
        // null rather than an understated sum, and an empty list gives zero.
        decimal? cost = rows.All(r => r.Cost is not null) ? rows.Sum(r => r.Cost.GetValueOrDefault()) : null;
        // Revenue exists only on job rows, where a missing value counts as zero.
        decimal? revenue = view == ByJob ? rows.Sum(r => r.Revenue.GetValueOrDefault()) : null;
        // A row with presence but no utilisation comes from a bay-filtered clock view.
        var withoutUtilisation = rows.Any(r => r.Present > 0 && r.Utilisation is null);
        return new(view, null, null, null, null, null, null, null, null, clocked, rows.Sum(r => r.Planned), sold,
            GarageProductivity.Efficiency(sold, clocked), present, view == ByJob || withoutUtilisation ? null : GaragePct.One(clocked, present),
            0, view == ByDay ? null : cost, null, revenue, view == ByJob && revenue is { } rev ? RevenuePerHour(rev, clocked, decimals) : null);
    }

    private sealed record HourFact(DateOnly Date, Guid Technician, Guid Job, decimal Hours);
}
