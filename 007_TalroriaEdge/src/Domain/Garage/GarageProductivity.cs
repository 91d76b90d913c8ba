using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>Productivity and labour efficiency — live derivations
/// from the same work-line/clock facts the Board uses; nothing is stored.
///
/// Productivity attributes a job's sold hours and its clock by TECHNICIAN: a line with an
/// assignee counts full to the assignee; one with several is split EQUALLY among them unless
/// estimates are set per assignee; with no assignee it is "Not assigned" (sold hours only — no
/// clock to attribute).
///
/// Efficiency compares one completed job's sold hours with the clocked hours on it.</summary>
public static class GarageProductivity
{
    /// <summary>The sentinel key of the not-assigned bucket.</summary>
    public static readonly Guid NotAssigned = Guid.Empty;

    /// <summary>Pure: split one line's sold hours among its controller assignees (None → the
    /// not-assigned bucket holds them all).</summary>
    public static Dictionary<Guid, decimal> SoldByTechnician(
        decimal qty, string? uomCode, IReadOnlyList<(Guid TechnicianId, decimal? EstHours)> assignees)
    {
        var sold = new Dictionary<Guid, decimal>();
        if (assignees.Count == 0)
        {
            // No assignee: the whole line's sold hours go to the Guid.Empty key, which holds no
            // clock.
            sold[NotAssigned] = WorkTime.SoldHours([], qty, uomCode);
            return sold;
        }

        // An overridden estimate counts for ONE of the assignees, not all of them.
        if (assignees.Any(a => a.EstHours is not null))
        {
            foreach (var a in assignees)
                sold[a.TechnicianId] = sold.GetValueOrDefault(a.TechnicianId) + (a.EstHours ?? 0m);
            return sold;
        }

        // Equal split with no estimates: 6 hours across 4 assignees gives 1.5 each; the accumulate
        // handles a technician listed twice.
        var share = WorkTime.SoldHours([], qty, uomCode) / assignees.Count;
        foreach (var a in assignees)
            sold[a.TechnicianId] = sold.GetValueOrDefault(a.TechnicianId) + share;
        return sold;
    }

    /// <summary>Efficiency: balance needs at least 0.1 clocked; sold and clocked
    /// round to 1 dp before the division.</summary>
    public static decimal? Efficiency(decimal sold, decimal clocked)
    {
        // Only clocked is rounded before the threshold test: 0.04 clocked rounds to 0.0 and gives
        // no score, while 0.05 rounds to 0.1 and is scored.
        var c = decimal.Round(clocked, 1, MidpointRounding.AwayFromZero);
        return c < 0.1m ? null : GaragePct.One(decimal.Round(sold, 1, MidpointRounding.AwayFromZero), c);
    }

    /// <summary>Labour efficiency compare: sold ON TIME is fine; over counts
    /// the over hours against the labour figure; no estimate → no over hours, no score.</summary>
    public static (string Status, decimal? OverHours) Compare(decimal sold, decimal clocked)
    {
        // Zero sold means no estimate even when hours were clocked, so over hours are never
        // reported against a zero baseline.
        if (sold == 0m) return (NoEstimate, null);
        // Clocked equal to sold counts as within; e.g. sold 2.0, clocked 2.5 gives Over with 0.5
        // over hours.
        return clocked <= sold ? (Within, null) : (Over, clocked - sold);
    }

    public const string Over = "Over the estimate";
    public const string Within = "Within the estimate";
    public const string NoEstimate = "No estimate";

    // ---- the two ledgers ----

    private sealed record CompletedJob(
        Guid JobId, string DocNo, string? Plate, DateTime CompletedAt);

    /// <summary>Every job that reached WORK_DONE in the period, by the effective completion
    /// time (the latest WORK_DONE history row).</summary>
    private static async Task<List<CompletedJob>> CompletedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, GarageClock clock,
        DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed,
        Guid? onlyJob, CancellationToken ct)
    {
        // Start of the first local day through the end of the last, so the period is inclusive of
        // both dates; the query compares with >= start and < end.
        var (start, _) = clock.DayBoundsUtc(from);
        var (_, end) = clock.DayBoundsUtc(to);

        // A job sent back and marked WORK_DONE again counts on its latest completion only, because
        // the lateral join takes max(acted_at); a job never marked WORK_DONE is dropped by the IS
        // NOT NULL join.
        var rows = await conn.QueryAsync<CompletedJob>(new CommandDefinition("""
            SELECT j.id AS JobId, j.doc_no AS DocNo, v.plate_display AS Plate, h.completed_at AS CompletedAt
            FROM doc j
            JOIN LATERAL (SELECT max(wh.acted_at) AS completed_at FROM doc_workflow_history wh
                          WHERE wh.doc_id = j.id AND wh.to_state = 'WORK_DONE') h ON h.completed_at IS NOT NULL
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
            WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')
              AND h.completed_at >= @Start AND h.completed_at < @End
              AND (@AllBranches OR j.branch_id = ANY(@Allowed))
              AND (@OnlyJob::uuid IS NULL OR j.id = @OnlyJob::uuid)
            ORDER BY h.completed_at, j.doc_no
            """, new
        {
            CompanyId = companyId, Start = start.UtcDateTime, End = end.UtcDateTime,
            AllBranches = allBranches, Allowed = allowed.ToArray(), OnlyJob = onlyJob,
        }, transaction: tx, cancellationToken: ct));

        return rows.AsList();
    }

    /// <summary>The completed job's BILLABLE work lines with each line's assignees.</summary>
    private static async Task<Dictionary<Guid, List<(WorkLine Line, List<(Guid Tech, decimal? EstHours)> Assignees)>>>
        LinesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
            IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        var result = new Dictionary<Guid, List<(WorkLine, List<(Guid, decimal?)>)>>();
        if (jobIds.Count == 0) return result;

        var events = await GarageWorkReader.JobEventsAsync(conn, tx, companyId, [.. jobIds], ct);
        var assigned = WorkTime.CurrentAssignments(WorkTime.Live(events));

        foreach (var jobId in jobIds)
        {
            var lines = await GarageWorkReader.WorkLinesAsync(conn, tx, companyId, jobId, ct);
            // Only billable lines count as sold; assignees are matched on the line key of the
            // current live assignments.
            result[jobId] = lines.Where(l => l.Billable)
                .Select(l => (l, assigned
                    .Where(a => a.Key.Item1 == l.LineKey)
                    .Select(a => (a.Key.Item2, a.Value.EstHours)).ToList()))
                .ToList();
        }

        return result;
    }

    /// <summary>Productivity: did each technician do more or less in a period.</summary>
    public static async Task<ProductivityResult> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, GarageClock clock,
        DateOnly from, DateOnly to, bool allBranches, IReadOnlyCollection<Guid> allowed,
        CancellationToken ct)
    {
        var technicians = (await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct)).ToList();

        var board = await GarageWorkReader.BoardAsync(
            conn, tx, companyId, clock, clock.Today, allBranches, allowed, ct);
        var presence = board.Technicians.ToDictionary(t => t.TechnicianId, t => t.State);

        var clockRows = await GarageWorkReader.HoursAsync(
            conn, tx, companyId, clock, from, to, null, allBranches, allowed, ct);
        // Jobs counts distinct jobs clocked on in the period, whether or not they were completed.
        var clocked = clockRows.GroupBy(h => h.TechnicianId).ToDictionary(
            g => g.Key, g => (Hours: g.Sum(h => h.Hours), Jobs: g.Select(x => x.JobId).Distinct().Count()));

        var completed = await CompletedAsync(
            conn, tx, companyId, clock, from, to, allBranches, allowed, null, ct);
        var lines = await LinesAsync(conn, tx, companyId, [.. completed.Select(c => c.JobId)], ct);

        var sold = new Dictionary<Guid, decimal>();
        // Sold hours come only from jobs completed in the period, while clocked hours cover any
        // clocking in it, so the two can refer to different jobs.
        foreach (var (line, assignees) in lines.Values.SelectMany(x => x))
            foreach (var (tech, hours) in SoldByTechnician(line.Qty, line.UomCode, assignees))
                sold[tech] = sold.GetValueOrDefault(tech) + hours;

        var list = technicians
            .Where(t => t.OnBoard || clocked.ContainsKey(t.Id) || sold.ContainsKey(t.Id))
            .Select(t =>
            {
                var s = sold.GetValueOrDefault(t.Id);
                var c = clocked.TryGetValue(t.Id, out var v) ? v : (0m, 0);
                return new ProductivityLine(
                    t.Id, t.Name, t.Skill, presence.GetValueOrDefault(t.Id) ?? "OUT",
                    WorkTime.Round(s), WorkTime.Round(c.Item1), Efficiency(s, c.Item1), c.Item2);
            })
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Summed only over known technicians, so the not-assigned bucket is left out of the sold
        // total that efficiency is measured against.
        var soldTotal = technicians.Sum(t => sold.GetValueOrDefault(t.Id));
        // Clocked total takes every clock row in the period, including technicians missing from
        // the list.
        var clockedTotal = clocked.Values.Sum(v => v.Hours);

        return new ProductivityResult(
            list,
            WorkTime.Round(sold.GetValueOrDefault(NotAssigned)),
            WorkTime.Round(soldTotal),
            WorkTime.Round(clockedTotal),
            Efficiency(soldTotal, clockedTotal),
            list.Sum(r => r.Jobs));
    }

    /// <summary>Labour efficiency: per completed job, then per technician. A job
    /// WITHOUT an estimate appears too, with the score "No estimate".</summary>
    public static async Task<IReadOnlyList<LabourEfficiencyLine>> EfficiencyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, GarageClock clock,
        DateOnly from, DateOnly to, Guid? onlyJob, Guid? onlyTechnician, bool allBranches,
        IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        var completed = await CompletedAsync(
            conn, tx, companyId, clock, from, to, allBranches, allowed, onlyJob, ct);
        // Nothing completed means no rows, and the line and clock lookups are skipped.
        if (completed.Count == 0) return Array.Empty<LabourEfficiencyLine>();

        var jobIds = completed.Select(c => c.JobId).ToArray();
        var lines = await LinesAsync(conn, tx, companyId, jobIds, ct);

        // Clocked: replay the completed jobs' clock events and keep the segments clocked on
        // those jobs.
        var events = await GarageWorkReader.ClockEventsForJobsAsync(conn, tx, companyId, jobIds, ct);
        // Replayed up to the clock's as-of time, so a clock still running on a completed job
        // counts up to now.
        var clocks = WorkTime.ReplayAll(events, clock.AsOf);
        var segments = clocks.Values.SelectMany(c => c.Segments)
            .Where(s => jobIds.Contains(s.JobId)).ToList();

        var technicians = await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct);
        var names = technicians.ToDictionary(t => t.Id, t => t.Name);

        var rows = new List<LabourEfficiencyLine>();
        foreach (var job in completed)
        {
            // The completion time read from the database is treated as UTC and shown on the
            // garage's local date.
            var day = clock.LocalDate(new DateTimeOffset(
                DateTime.SpecifyKind(job.CompletedAt, DateTimeKind.Utc)));
            var jobLines = lines.GetValueOrDefault(job.JobId)
                ?? new List<(WorkLine, List<(Guid, decimal?)>)>();

            // The job's sold hours by technician: summed once for the whole job, and used
            // again per technician on the same lines.
            var soldByTech = new Dictionary<Guid, decimal>();
            foreach (var (line, assignees) in jobLines)
                foreach (var (tech, hours) in SoldByTechnician(line.Qty, line.UomCode, assignees))
                    soldByTech[tech] = soldByTech.GetValueOrDefault(tech) + hours;

            var jobSegments = segments.Where(s => s.JobId == job.JobId).ToList();

            var jobSold = soldByTech.Values.Sum();
            var jobClocked = jobSegments.Sum(WorkTime.Hours);
            var docNo = GarageWorkReader.BaseNo(job.DocNo);
            // A technician filter hides the job total row and keeps only that technician's row.
            if (onlyTechnician is null)
            {
                // Status is decided on rounded figures, so differences that vanish at display
                // precision do not show as over.
                var (status, over) = Compare(WorkTime.Round(jobSold), WorkTime.Round(jobClocked));
                rows.Add(new LabourEfficiencyLine(
                    job.JobId, docNo, job.Plate, day, null, null,
                    WorkTime.Round(jobSold), WorkTime.Round(jobClocked), status, over));
            }

            // Technicians for the job: those with sold hours other than the not-assigned bucket,
            // plus anyone who clocked on it without being assigned, so unplanned work shows with
            // zero sold and status "No estimate".
            var tids = soldByTech.Keys.Where(k => k != NotAssigned)
                .Concat(jobSegments.Select(s => s.TechnicianId)).Distinct()
                .Where(t => onlyTechnician is null || t == onlyTechnician)
                .OrderBy(t => names.GetValueOrDefault(t) ?? "", StringComparer.OrdinalIgnoreCase);
            foreach (var tech in tids)
            {
                var techSold = WorkTime.Round(soldByTech.GetValueOrDefault(tech));
                var techClocked = WorkTime.Round(
                    jobSegments.Where(s => s.TechnicianId == tech).Sum(WorkTime.Hours));
                var (status, over) = Compare(techSold, techClocked);
                rows.Add(new LabourEfficiencyLine(
                    job.JobId, docNo, job.Plate, day, tech, names.GetValueOrDefault(tech) ?? "?",
                    techSold, techClocked, status, over));
            }
        }

        return rows;
    }
}
