/*
 * Rebuilds each job card's bay occupancy history as stints and reports per-bay utilisation from
 * them. LoadAsync reads logged bay moves from the audit log, then reads the facts of the jobs
 * those moves touch or that now stand in a bay, and passes both to Stays, which turns the gaps
 * between moves into stints. Within keeps the stints that overlap a local-date range by
 * GarageClock day bounds. Utilisation clips stints to each day's opening window and sums them per
 * bay for day or week spans. Stays, Within and Utilisation use only their arguments; the async
 * methods only read.
 */
using System.Data;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

public static class GarageBayHistory
{
    /// <summary>
    /// End reasons stored on a stint: Moved when the next mark enters another bay, Cleared when it
    /// enters no bay, Released or Cancelled when the job's leaving ends the stint first.
    /// </summary>
    public const string Moved = "MOVED", Cleared = "CLEARED", Released = "RELEASED", Cancelled = "CANCELLED";
    /// <summary>
    /// Accepted values of Utilisation's group; any value other than GroupWeek yields one span per
    /// day.
    /// </summary>
    public const string GroupDay = "day", GroupWeek = "week";

    /// <summary>Derives stints from job facts and MOVE events; pure.</summary>
    /// <remarks>
    /// The derived-state rule: the gaps between a job's moves are its stints. A job with no MOVE at all
    /// reconstructs from the live bay column, receivedAt → left-or-cancelled — exactly the span it claimed —
    /// and carries <see cref="BayStay.Recorded"/> false.
    /// </remarks>
    public static List<BayStay> Stays(IReadOnlyList<BayJobFacts> jobs, IReadOnlyList<BayMove> moves, DateTimeOffset now)
    {
        // Each job's moves are sorted by time, so consecutive moves bound its stints; moves of
        // jobs missing from jobs are never read.
        Dictionary<Guid, List<BayMove>> byJob = moves.GroupBy(m => m.JobId).ToDictionary(g => g.Key, g => g.OrderBy(m => m.At).ToList());
        List<BayStay> stays = [];
        foreach (BayJobFacts job in jobs)
        {
            // leftAt is the earlier of leaving and cancelling; a tie counts as Released. Example:
            // left 10:00 and cancelled 09:00 gives leftAt 09:00 and Cancelled.
            DateTimeOffset? leftAt = Earliest(job.LeftAt, job.CancelledAt);
            string? endReason = job.LeftAt is { } left && (job.CancelledAt is not { } cancelled || left <= cancelled)
                ? Released : Cancelled;
            List<BayMove> history = byJob.GetValueOrDefault(job.JobId) ?? [];

            // (bay, enteredAt, by, logged): the bay entered (null when cleared), when, who did it, and
            // whether the move was logged (false for a stint reconstructed from the job's facts).
            List<(string? Bay, DateTimeOffset At, string? By, bool Logged)> marks = [];
            // With no logged move the only stint is CurrentBay from ReceivedAt; a job with neither
            // a bay nor a move yields no stint.
            if (history.Count == 0)
            {
                if (job.CurrentBay is not null)
                {
                    marks.Add((job.CurrentBay, job.ReceivedAt, null, false));
                }
            }
            else
            {
                // A From on the first move means the job already sat in that bay, so a stint from
                // ReceivedAt is added; a null From means it stood in no bay until that move.
                string? firstFrom = history[0].From;
                if (firstFrom is not null)
                {
                    marks.Add((firstFrom, job.ReceivedAt, null, false)); // it began somewhere, then was moved
                }
                // Each logged move becomes a mark into its To bay; a null To is a clear.
                marks.AddRange(history.Select(m => ((string?)m.To, m.At, m.By, true)));
            }

            for (int i = 0; i < marks.Count; i++)
            {
                (string? bay, DateTimeOffset at, string? by, bool logged) = marks[i];
                if (bay is null)
                {
                    continue; // cleared: the gap stays a gap
                }

                DateTimeOffset? until = null;
                string? ended = null;
                // The next mark's time ends this stint; the last mark stays open unless the job
                // left.
                if (i + 1 < marks.Count)
                {
                    until = marks[i + 1].At;
                    ended = marks[i + 1].Bay is null ? Cleared : Moved;
                }

                // Leaving before the next mark cuts the stint short. A mark logged after leaving
                // ends at leftAt, before its start, so the clamp below makes it zero length.
                if (leftAt is DateTimeOffset end && (until is null || end < until))
                {
                    until = end;
                    ended = endReason; // leftAt already folds in a cancellation: cancelled is the earliest end
                }

                if (until is DateTimeOffset u && u < at)
                {
                    until = at; // defensive: never end before it began
                }

                // An open stint is measured up to now, or has zero length when it starts after
                // now. Example: entered 08:00, no later mark, not left, now 11:30 gives
                // Hours(08:00, 11:30), a null Out and the open flag true.
                DateTimeOffset effectiveUntil = until ?? (now > at ? now : at);
                decimal hours = WorkTime.Hours(at, effectiveUntil);
                stays.Add(new BayStay(bay, job.JobId, job.DocNo, job.Plate, job.VehicleText, job.PartyName,
                    at, until, ended, until is null, logged, by, WorkTime.Round(hours)));
            }
        }

        // DocNo with ordinal comparison breaks ties between stints entered at the same instant.
        return stays.OrderBy(s => s.In).ThenBy(s => s.DocNo, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A null-aware minimum: both null gives null.
    /// </summary>
    private static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b) => (a, b) switch
    {
        (null, _) => b,
        (_, null) => a,
        _ => a < b ? a : b,
    };

    /// <summary>The stints that overlap <c>[from, to]</c>, by the clock's day bounds.</summary>
    public static List<BayStay> Within(IEnumerable<BayStay> stays, GarageClock clock, DateOnly from, DateOnly to)
    {
        (DateTimeOffset start, DateTimeOffset _) = clock.DayBoundsUtc(from);
        (DateTimeOffset _, DateTimeOffset end) = clock.DayBoundsUtc(to);
        // Half-open overlap: a stint must start before the end of the last day and end after the
        // start of the first; an open stint counts as never ending, and one ending exactly at the
        // start is left out.
        return stays.Where(s => s.In < end && (s.Out ?? DateTimeOffset.MaxValue) > start).ToList();
    }

    /// <summary>Per-bay utilisation over <c>[from, to]</c>, by <paramref name="group"/> (<see cref="GroupDay"/> or <see cref="GroupWeek"/>).</summary>
    public static List<BayUtilisation> Utilisation(IReadOnlyList<BayStay> stays, IReadOnlyList<string> bays,
        GarageClock clock, DateOnly from, DateOnly to, string group, int dayStartHour, int dayHours, DateTimeOffset now)
    {
        List<(DateOnly From, DateOnly To)> spans = [];
        if (group == GroupWeek)
        {
            // Steps back to the Monday of from's week: Sunday (0) steps back 6 days, Wednesday (3)
            // steps back 2.
            DateOnly monday = from.AddDays(-(((int)from.DayOfWeek + 6) % 7));
            for (DateOnly d = monday; d <= to; d = d.AddDays(7))
            {
                // Spans are clipped to [from, to], so the first and last weeks can be partial;
                // from a Wednesday to the next Tuesday gives Wednesday–Sunday and Monday–Tuesday.
                spans.Add((d < from ? from : d, d.AddDays(6) > to ? to : d.AddDays(6)));
            }
        }
        else
        {
            for (DateOnly d = from; d <= to; d = d.AddDays(1))
            {
                spans.Add((d, d));
            }
        }

        List<BayUtilisation> rows = [];
        foreach (string bay in bays)
        {
            // Bay names match exactly and case-sensitively; a listed bay with no stints still gets
            // rows with zero occupancy, and bays not listed are not reported.
            List<BayStay> own = stays.Where(s => string.Equals(s.Bay, bay, StringComparison.Ordinal)).ToList();
            foreach ((DateOnly spanFrom, DateOnly spanTo) in spans)
            {
                decimal occupied = 0, available = 0;
                HashSet<Guid> jobs = [];
                for (DateOnly d = spanFrom; d <= spanTo; d = d.AddDays(1))
                {
                    // The opening window starts dayStartHour hours after the local midnight
                    // instant and lasts dayHours; available adds dayHours per day whatever the
                    // day's real length.
                    DateTimeOffset day = clock.DayBoundsUtc(d).Start;
                    DateTimeOffset opens = day.AddHours(dayStartHour), closes = opens.AddHours(dayHours);
                    available += dayHours;
                    foreach (BayStay stay in own)
                    {
                        // An open stint counts up to now.
                        DateTimeOffset stayOut = stay.Out ?? now;
                        DateTimeOffset begin = stay.In > opens ? stay.In : opens;
                        DateTimeOffset end = stayOut < closes ? stayOut : closes;
                        // Only the overlap with the window counts; the HashSet counts a job once
                        // per span even when it spans several days.
                        if (end > begin)
                        {
                            occupied += WorkTime.Hours(begin, end);
                            jobs.Add(stay.JobId);
                        }
                    }
                }

                // Only the occupied hours are rounded for output; the percentage is taken from the
                // unrounded sum.
                rows.Add(new BayUtilisation(bay, spanFrom, spanTo, WorkTime.Round(occupied), available, GaragePct.One(occupied, available), jobs.Count));
            }
        }

        return rows;
    }

    /// <summary>Bay moves from the audit log, oldest first, optionally for one job.</summary>
    public static async Task<List<BayMove>> MovesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid? jobId, CancellationToken ct)
    {
        // Bay names are trimmed and blanks become null, so a blank to reads as a clear; By falls
        // back to the username; ordering by id after at keeps moves at the same instant in a fixed
        // order, and a null JobId reads every job.
        const string Sql = @"SELECT a.entity_id AS JobId, NULLIF(btrim(a.data->>'from'), '') AS FromBay, NULLIF(btrim(a.data->>'to'), '') AS ToBay,
       a.at AS At, COALESCE(NULLIF(u.full_name, ''), u.username) AS By
FROM audit_log a LEFT JOIN app_user u ON u.id = a.user_id
WHERE a.company_id = @CompanyId AND a.event = 'garage.bay' AND a.entity = 'doc' AND NOT a.is_deleted
  AND (@JobId::uuid IS NULL OR a.entity_id = @JobId::uuid)
ORDER BY a.at, a.id";

        IEnumerable<MoveRow> rows = await conn.QueryAsync<MoveRow>(new CommandDefinition(Sql, new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        // The read timestamps are tagged as UTC before wrapping, so each BayMove carries a zero
        // offset.
        return rows.Select(r => new BayMove(r.JobId, r.FromBay, r.ToBay, new DateTimeOffset(DateTime.SpecifyKind(r.At, DateTimeKind.Utc)), r.By)).ToList();
    }

    /// <summary>
    /// The job facts the history derivation needs: when the job arrived, where it stands, when it left
    /// (released or delivered, whichever came first) and when it was cancelled. Jobs with neither a bay
    /// nor a logged move are left out.
    /// </summary>
    public static async Task<List<BayJobFacts>> JobsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IReadOnlyCollection<Guid> movedJobIds, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // ReceivedAt uses extra.receivedAt when it starts like an ISO date-time, else doc_date;
        // LeftAt is the earlier of the first unrevoked release and the first delivery; CancelledAt
        // is set only for CANCELLED jobs, falling back to updated_at.
        const string Sql = @"SELECT j.id AS JobId, j.doc_no AS DocNo, j.branch_id AS BranchId, v.plate_display AS Plate,
       NULLIF(btrim(concat_ws(' ', v.make, v.model, v.model_year::text)), '') AS VehicleText, p.name AS PartyName,
       CASE WHEN j.extra->>'receivedAt' ~ '^\d{4}-\d{2}-\d{2}T' THEN (j.extra->>'receivedAt')::timestamptz
            ELSE j.doc_date::timestamptz END AS ReceivedAt,
       NULLIF(btrim(j.extra->>'bay'), '') AS CurrentBay,
       LEAST(rel.released_at, h.delivered_at) AS LeftAt,
       CASE WHEN j.status = 'CANCELLED' THEN COALESCE(h.cancelled_at, j.updated_at) END AS CancelledAt
FROM doc j
LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
LEFT JOIN party p ON p.id = j.party_id
LEFT JOIN LATERAL (SELECT min(r.released_at) AS released_at FROM garage_release r
                   WHERE r.garage_job_id = j.id AND r.company_id = j.company_id AND r.kind = 'RELEASE'
                     AND NOT EXISTS (SELECT 1 FROM garage_release x WHERE x.revokes_id = r.id)) rel ON TRUE
LEFT JOIN LATERAL (SELECT min(wh.acted_at) FILTER (WHERE wh.to_state = 'DELIVERED') AS delivered_at,
                          min(wh.acted_at) FILTER (WHERE wh.to_state = 'CANCELLED') AS cancelled_at
                   FROM doc_workflow_history wh WHERE wh.doc_id = j.id) h ON TRUE
WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted
  AND (NULLIF(btrim(j.extra->>'bay'), '') IS NOT NULL OR j.id = ANY(@Moved))
  AND (@AllBranches OR j.branch_id = ANY(@Allowed))";

        IEnumerable<JobRow> rows = await conn.QueryAsync<JobRow>(new CommandDefinition(Sql,
            new { CompanyId = companyId, Moved = movedJobIds.ToArray(), AllBranches = allBranches, Allowed = allowedBranchIds.ToArray() },
            tx, cancellationToken: ct));
        // Timestamps are tagged as UTC as in MovesAsync, keeping null leave and cancel times null.
        return rows.Select(r => new BayJobFacts(r.JobId, Talroria.Edge.Data.Garage.GarageWorkReader.BaseNo(r.DocNo), r.BranchId, r.Plate, r.VehicleText, r.PartyName,
            Utc(r.ReceivedAt), r.CurrentBay, r.LeftAt is { } a ? Utc(a) : null, r.CancelledAt is { } c ? Utc(c) : null)).ToList();
    }

    private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Bay history in one call: the logged moves, then the facts of the jobs they touch or that stand in a
    /// bay, derived into stints — optionally for one job.
    /// </summary>
    public static async Task<List<BayStay>> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        GarageClock clock, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct, Guid? jobId = null)
    {
        // Moves are read first because their job ids widen the job query beyond jobs standing in a
        // bay.
        List<BayMove> moves = await MovesAsync(conn, tx, companyId, jobId, ct);
        List<BayJobFacts> jobs = await JobsAsync(conn, tx, companyId, moves.Select(m => m.JobId).Distinct().ToArray(),
            allBranches, allowedBranchIds, ct);
        // JobsAsync also returns every job currently in a bay, so a one-job request is narrowed
        // here.
        if (jobId is Guid only)
        {
            jobs = jobs.Where(j => j.JobId == only).ToList();
        }

        // clock.AsOf is the now for open stints, so their hours match counts read off the same
        // clock.
        return Stays(jobs, moves, clock.AsOf);
    }

    /// <summary>
    /// Row shape Dapper fills from MovesAsync's column aliases; JobRow below does the same for
    /// JobsAsync.
    /// </summary>
    private sealed class MoveRow
    {
        public Guid JobId { get; set; }
        public string? FromBay { get; set; }
        public string? ToBay { get; set; }
        public DateTime At { get; set; }
        public string? By { get; set; }
    }

    private sealed class JobRow
    {
        public Guid JobId { get; set; }
        public string DocNo { get; set; } = "";
        public Guid? BranchId { get; set; }
        public string? Plate { get; set; }
        public string? VehicleText { get; set; }
        public string? PartyName { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string? CurrentBay { get; set; }
        public DateTime? LeftAt { get; set; }
        public DateTime? CancelledAt { get; set; }
    }
}
