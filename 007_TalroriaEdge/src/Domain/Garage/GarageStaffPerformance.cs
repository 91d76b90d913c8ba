using Dapper;
using Npgsql;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Staff performance — the two people KPIs.
///
/// A TECHNICIAN is measured on the hours she produces: hours sold and clocked from the
/// productivity figures, jobs finished, lines done, hours per job, comebacks on jobs she
/// worked, and from presence the hours she was on site, worked and absent.
///
/// An ADVISOR is measured on revenue — taken from GarageJobBoard.LoadAsync, so the labour /
/// approved / value / invoiced columns are the job board's own figures. A job with no
/// advisor is grouped under <c>NoAdvisor</c>.
///
/// The shared work-accounting rules live in <see cref="WorkTime"/>; this file keeps
/// only the staff-specific queries, scoping and shaping.
/// </summary>
public static class GarageStaffPerformance
{
    /// <summary>Default comebacks window.</summary>
    public const int DefaultComebackDays = 30;

    /// <summary>Group label for a job with nobody assigned.</summary>
    public const string NoAdvisor = "No advisor";

    public static async Task<IReadOnlyList<TechnicianPerformance>> TechniciansAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, GarageClock clock, DateOnly from, DateOnly to,
        int comebackDays, bool allBranches,
        IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // Hours sold + worked + efficiency, from the same source the productivity
        // page uses.
        var p = await GarageProductivity.LoadAsync(conn, tx, companyId, clock, from, to, allBranches, allowed, ct);

        // Efficiency lines: jobs finished and hours clocked per technician.
        var lines = await GarageProductivity.EfficiencyAsync(conn, tx, companyId, clock, from, to,
            onlyJob: null, onlyTechnician: null, allBranches: allBranches, allowed: allowed, ct);

        // Jobs finished: credited to everyone who worked the job's lines.
        var finished = lines.Where(r => r.TechnicianId.HasValue)
            .GroupBy(r => r.TechnicianId!.Value)
            .ToDictionary(g => g.Key, g => (Jobs: g.Select(x => x.JobId).Distinct().Count(),
                Hours: g.Sum(x => x.ClockedHours)));

        // Lines done: every job whose lines were done inside the window is replayed,
        // then each done line is credited to everyone assigned to it.
        var start = clock.DayBoundsUtc(from).Start; var end = clock.DayBoundsUtc(to).End;
        var doneJobs = await GarageWorkReader.JobsWithDoneLinesAsync(conn, tx, companyId, start, end, ct);
        var jobsScope = await ScopeAsync(conn, tx, companyId, doneJobs, allBranches, allowed, ct);

        var linesDone = new Dictionary<Guid, int>();
        if (jobsScope.Length > 0)
        {
            // The ScopeAsync result is checked for an empty list first, so the event reader never
            // gets an empty job list. Jobs outside the branch scope, deleted, or not submitted or
            // amended are already removed here.
            var events = WorkTime.Live(await GarageWorkReader.JobEventsAsync(conn, tx, companyId, jobsScope, ct));
            var done = WorkTime.DoneLines(events);
            var asg = WorkTime.CurrentAssignments(events);
            // The latest event on a line decides whether it falls inside the window.
            var when = events.Where(e => e.LineKey != null).GroupBy(e => e.LineKey!.Value)
                .ToDictionary(g => g.Key, g => g.Max(e => e.OccurredAt));

            foreach (var (line, at) in when)
            {
                // A line counts only if it is done now and its latest event falls in [start, end).
                // A line done before the window but touched again inside it therefore counts in
                // this window.
                if (!done.GetValueOrDefault(line) || at < start || at >= end) continue;
                // Distinct keeps a technician from being credited twice for one line when she
                // holds more than one assignment key on it.
                foreach (var tech in asg.Keys.Where(k => k.LineKey == line).Select(k => k.TechnicianId).Distinct())
                    linesDone[tech] = linesDone.GetValueOrDefault(tech) + 1;
            }
        }

        // Comebacks: credit the technician(s) who worked the EARLIER job.
        var comebacks = await ComebacksAsync(conn, tx, companyId, clock, from, to, comebackDays, allBranches, allowed, ct);
        var comebackBy = new Dictionary<Guid, int>();
        if (comebacks.Count > 0)
        {
            var earlier = comebacks.Select(c => c.EarlierJobId).Distinct().ToArray();
            var clocks = WorkTime.ReplayAll(await GarageWorkReader.ClockEventsForJobsAsync(conn, tx, companyId, earlier, ct), clock.AsOf);
            var asg = WorkTime.CurrentAssignments(WorkTime.Live(await GarageWorkReader.JobEventsAsync(conn, tx, companyId, earlier, ct)))
                .GroupBy(a => a.Value.JobId)
                .ToDictionary(g => g.Key, g => g.Select(a => a.Key.TechnicianId).ToHashSet());
            foreach (var pair in comebacks)
            {
                // A technician counts as having worked the earlier job if she clocked time on it
                // or is still assigned to it. Distinct credits each person once per comeback pair.
                var workers = clocks.Values.SelectMany(c => c.Segments).Where(s => s.JobId == pair.EarlierJobId).Select(s => s.TechnicianId)
                    .Concat(asg.GetValueOrDefault(pair.EarlierJobId) ?? new HashSet<Guid>())
                    .Distinct();
                foreach (var w in workers)
                    comebackBy[w] = comebackBy.GetValueOrDefault(w) + 1;
            }
        }

        var present = (await GarageWorkReader.PresenceAsync(conn, tx, companyId, clock, from, to,
                allBranches, allowed, ct))
            .GroupBy(x => x.TechnicianId)
            .ToDictionary(g => g.Key, g => (Span: g.Sum(x => x.SpanHours), Worked: g.Sum(x => x.WorkedHours)));

        var technicians = (await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct))
            .ToDictionary(t => t.Id);

        // A technician appears if any one source mentions her. Ids missing from the technician
        // list are dropped, because technicians[id] below would throw for them.
        var ids = p.Technicians.Select(t => t.TechnicianId)
            .Concat(linesDone.Keys).Concat(comebackBy.Keys).Concat(present.Keys).Concat(finished.Keys)
            .Distinct().Where(technicians.ContainsKey).ToArray();

        var byProductivity = p.Technicians.ToDictionary(t => t.TechnicianId);

        return ids.Select(id =>
            {
                var t = technicians[id];
                var pr = byProductivity.GetValueOrDefault(id);
                var fin = finished.GetValueOrDefault(id);
                var pr2 = present.GetValueOrDefault(id);
                var span = pr2.Span;
                var worked = pr2.Worked;
                // Absent time is floored at zero. If worked exceeds the on-site span, say span 7
                // and worked 7.5, absent shows 0 and not -0.5.
                var absent = Math.Max(span - worked, decimal.Zero);

                return new TechnicianPerformance(id, t.Name, t.Skill,
                    pr?.SoldHours ?? 0m, pr?.ClockedHours ?? 0m, pr?.EfficiencyPct, pr?.Jobs ?? 0,
                    fin.Jobs,
                    linesDone.GetValueOrDefault(id),
                    fin.Jobs > 0 ? WorkTime.Round(fin.Hours / fin.Jobs) : null,
                    comebackBy.GetValueOrDefault(id),
                    WorkTime.Round(span),
                    WorkTime.Round(worked),
                    WorkTime.Round(absent),
                    GaragePct.One(worked, span));
            })
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Keep only the ids that are real jobs of this company inside the caller's
    /// branch scope. NOT is_deleted: a soft-deleted job is left out.
    /// </summary>
    private static async Task<Guid[]> ScopeAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid[] jobIds, bool allBranches, IReadOnlyCollection<Guid> allowed,
        CancellationToken ct)
    {
        // An empty input returns at once, with no round trip to the database.
        if (jobIds.Length == 0) return jobIds;

        return (await conn.QueryAsync<Guid>(new CommandDefinition(
            @"SELECT id FROM doc WHERE company_id = @CompanyId AND id = ANY(@Ids) AND doc_type = 'JC' AND NOT is_deleted
  AND status IN ('SUBMITTED','AMENDED') AND (@AllBranches OR branch_id = ANY(@Allowed))",
            new { CompanyId = companyId, Ids = jobIds, AllBranches = allBranches, Allowed = allowed.ToArray() },
            tx, cancellationToken: ct))).ToArray();
    }

    /// <summary>
    /// Comeback jobs over the window: a job received inside it whose most recent
    /// earlier job on the same vehicle reached WORK_DONE within
    /// <paramref name="comebackDays"/> before it and shares a work item with it.
    /// </summary>
    public static async Task<IReadOnlyList<ComebackPair>> ComebacksAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, GarageClock clock, DateOnly from, DateOnly to,
        int comebackDays, bool allBranches,
        IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        var start = clock.DayBoundsUtc(from).Start;
        var end = clock.DayBoundsUtc(to).End;

        // received_at uses extra.receivedAt only when it starts with an ISO date-time. Otherwise
        // it falls back to doc_date, so a bad value cannot fail the cast.
        const string sql = @"WITH jobs AS (
  SELECT j.id, j.doc_no, j.garage_vehicle_id,
         CASE WHEN j.extra->>'receivedAt' ~ '^\d{4}-\d{2}-\d{2}T' THEN (j.extra->>'receivedAt')::timestamptz
              ELSE j.doc_date::timestamptz END AS received_at
  FROM doc j
  WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')
    AND j.garage_vehicle_id IS NOT NULL AND (@AllBranches OR j.branch_id = ANY(@Allowed))
), items AS (
  SELECT COALESCE(d.garage_job_id, d.id) AS job_id, l.item_id
  FROM doc d JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted AND l.item_id IS NOT NULL
  WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type IN ('JC','AWV') AND d.status <> 'CANCELLED'
)
SELECT j2.id AS JobId, j2.doc_no AS DocNo, j1.id AS EarlierJobId, j1.doc_no AS EarlierDocNo, j1.completed_at AS EarlierCompletedAt
FROM jobs j2
JOIN LATERAL (
  SELECT e.id, e.doc_no, w.completed_at FROM jobs e
  JOIN LATERAL (SELECT max(wh.acted_at) AS completed_at FROM doc_workflow_history wh
                WHERE wh.doc_id = e.id AND wh.to_state = 'WORK_DONE') w ON w.completed_at IS NOT NULL
  WHERE e.garage_vehicle_id = j2.garage_vehicle_id AND e.id <> j2.id
    AND w.completed_at < j2.received_at AND w.completed_at >= j2.received_at - make_interval(days => @Days)
    AND EXISTS (SELECT 1 FROM items a JOIN items b ON b.item_id = a.item_id WHERE a.job_id = e.id AND b.job_id = j2.id)
  ORDER BY w.completed_at DESC LIMIT 1) j1 ON TRUE
WHERE j2.received_at >= @Start AND j2.received_at < @End
ORDER BY j2.received_at, j2.doc_no";

        var rows = await conn.QueryAsync<ComebackRow>(new CommandDefinition(sql, new
        {
            CompanyId = companyId, AllBranches = allBranches, Allowed = allowed.ToArray(),
            Days = comebackDays, Start = start.UtcDateTime, End = end.UtcDateTime
        }, tx, cancellationToken: ct));

        // The completion time read from the database is marked as UTC before it is wrapped as a
        // DateTimeOffset.
        return rows.Select(r => new ComebackPair(r.JobId, GarageWorkReader.BaseNo(r.DocNo),
            r.EarlierJobId, GarageWorkReader.BaseNo(r.EarlierDocNo),
            new DateTimeOffset(DateTime.SpecifyKind(r.EarlierCompletedAt, DateTimeKind.Utc)))).ToList();
    }

    private sealed class ComebackRow
    {
        public Guid JobId { get; set; }
        public string DocNo { get; set; } = "";
        public Guid EarlierJobId { get; set; }
        public string EarlierDocNo { get; set; } = "";
        public DateTime EarlierCompletedAt { get; set; }
    }

    /// <summary>Foreign-currency jobs across a set of advisors.</summary>
    public static int ForeignJobs(IEnumerable<AdvisorPerformance> rows) => rows.Sum(r => r.ForeignJobs);

    /// <summary>
    /// Decimals for a currency code, falling back to 2 when the currency is
    /// unregistered.
    /// </summary>
    public static async Task<int> CurrencyDecimalsAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, string code, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals::int FROM currency WHERE code = @Code",
            new { Code = code }, tx, cancellationToken: ct)) ?? 2;

    public static async Task<IReadOnlyList<AdvisorPerformance>> AdvisorsAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, GarageReportScope scope, DateOnly from, DateOnly to,
        int currencyDecimals,
        bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // The job board's own totals, page size lifted, cancelled jobs left out.
        var board = await GarageJobBoard.LoadAsync(conn, tx, companyId, new JobBoardFilter(From: from, To: to, MaxRows: 5000),
            allBranches, allowed, scope, ct);

        // The filter already asks the board to leave out cancelled jobs. This line drops any
        // CANCELLED rows that still come back.
        var jobs = board.Rows.Where(r => r.StateCode != "CANCELLED").ToList();
        var ids = jobs.Select(r => r.JobId).ToArray();

        // One batch for the whole page, not a query per job.
        var states = ids.Length == 0
            ? new Dictionary<Guid, IReadOnlyList<ServiceLineState>>()
            : (await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, ids, ct))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

        // How often the job was put to the customer. Distinct: an
        // estimate sent on two channels is one sending.
        var revs = await conn.QueryAsync<(Guid? AdvisorId, int Revisions, int Sent)>(new CommandDefinition(
            @"SELECT j.salesman_id, count(*)::int,
       count(*) FILTER (WHERE EXISTS (SELECT 1 FROM share_log s
                                      WHERE s.company_id = r.company_id AND s.entity_type = 'GARAGE_ESTIMATE_REVISION'
                                        AND s.entity_id = r.id AND s.status = 'SENT' AND NOT s.is_deleted))::int
FROM garage_estimate_revision r JOIN doc j ON j.id = r.garage_job_id
WHERE r.company_id = @CompanyId AND NOT r.is_deleted AND r.basis = 'ISSUED'
  AND r.garage_job_id = ANY(@Ids)
GROUP BY j.salesman_id",
            new { CompanyId = companyId, Ids = ids }, tx, cancellationToken: ct));
        // The SQL groups by salesman_id, so each advisor, and the null advisor, appears at most
        // once. ToDictionary therefore sees no duplicate keys. An advisor with no issued revisions
        // gets the default tuple, which reads as 0 revisions and 0 sent.
        var revisionsBy = revs.ToDictionary(r => r.AdvisorId ?? Guid.Empty);

        var result = new List<AdvisorPerformance>();

        // Jobs with no advisor are grouped under Guid.Empty. That matches the key used for
        // revisionsBy, so their estimate counts land in the same group. The empty key is turned
        // back into a null AdvisorId in the result.
        foreach (var g in jobs.GroupBy(r => r.AdvisorId ?? Guid.Empty))
        {
            var head = g.ToList();
            // Foreign-currency jobs are left out of every money and approval figure, so sums stay
            // in one currency. They still count in head.Count and in Invoiced. The last field,
            // head.Count - priced.Count, is how many were dropped.
            var priced = head.Where(r => !r.IsForeignCurrency).ToList();
            var states2 = priced.SelectMany(r => states.GetValueOrDefault(r.JobId) ?? [])
                .ToList();
            var approved = states2.Count(s => s.Decision == "APPROVED");
            var declined = states2.Count(s => s.Decision == "DECLINED");
            var extra = priced.Sum(r =>
            {
                var h = JobHubTotals.Core(states.GetValueOrDefault(r.JobId) ?? [], null);
                return h.ExtraApproved + h.DirectAdds;
            });
            // Only jobs that have a value count toward the average. With values 300 and 500 and
            // one job without a value, the average is 800 / 2 = 400, not 800 / 3. With no valued
            // jobs the average is null rather than a division by zero.
            var valued = priced.Where(r => r.JobValue.HasValue).ToList();
            var value = valued.Sum(r => r.JobValue.Value);
            var rev = revisionsBy.GetValueOrDefault(g.Key);

            result.Add(new AdvisorPerformance(
                g.Key == Guid.Empty ? null : g.Key,
                head[0].AdvisorName ?? NoAdvisor,
                head.Count,
                rev.Revisions,
                rev.Sent,
                approved,
                declined,
                GaragePct.One(approved, approved + declined),
                priced.Sum(r => r.Estimated ?? 0m),
                priced.Sum(r => r.Approved ?? 0m),
                value,
                valued.Count > 0
                    ? MoneyMath.Round(value / valued.Count, currencyDecimals)
                    : null,
                head.Sum(r => r.Invoiced),
                extra,
                head.Count - priced.Count));
        }

        // Advisors with a name come first, sorted by name ignoring case. The NoAdvisor group
        // always sorts last.
        return result.OrderBy(r => r.AdvisorId == null).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
