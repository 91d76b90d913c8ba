/*
 * Reads the garage workshop's work-event log from PostgreSQL through Dapper and turns it into read
 * models: per-job hub facts, the job workshop screen, the day's technician board, hours, presence
 * and timesheets. Most paths follow the same route. They load events while skipping deleted rows
 * and, in SQL, voided ones. They replay clock events through WorkTime.ReplayAll into one clock per
 * technician, with sessions and segments. They then join the result with line states from
 * ServiceApprovalReader, technician names, job numbers and line labels. Every query runs on the
 * caller's connection and transaction, and nothing here writes. Branch visibility is applied after
 * loading, through InScope.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// The job hub reaches this class through the IJobHubWorkshop instance method LoadAsync. The
/// workshop endpoints use the static members, passing in their own connection, transaction, company
/// and branch scope.
/// </summary>
public sealed class GarageWorkReader : IJobHubWorkshop
{
    /// <summary>
    /// A SQL boolean fragment. to_regclass yields NULL when no relation named garage_work_event is
    /// visible, so the expression stays false until that table exists. Callers can embed it in
    /// their own SELECT.
    /// </summary>
    public const string ClockInstalledSql = "(to_regclass('garage_work_event') IS NOT NULL)";

    /// <summary>
    /// Matches only a trailing "/A" followed by one or more digits. A number such as "X/A" with no
    /// digits, or with the suffix in the middle, is left unchanged.
    /// </summary>
    private static readonly Regex AmendSuffix = new("/A\\d+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The aliases match EventRow's property names so that Dapper maps each column by name. Any new
    /// EventRow property needs a matching alias here and in the inline SELECT lists further down.
    /// </summary>
    private const string EventColumns = """
        e.id AS Id, e.kind AS Kind, e.garage_job_id AS JobId, e.garage_technician_id AS TechnicianId, e.garage_line_key AS LineKey,
        e.occurred_at AS OccurredAt, e.recorded_at AS RecordedAt, e.is_manual AS IsManual, e.voids_id AS VoidsId,
        e.est_hours AS EstHours, e.ref_doc_id AS RefDocId, e.note AS Note, e.recorded_by AS RecordedBy
        """;
    // an event voided by a live VOID event no longer counts
    private const string NotVoided =
        "e.kind <> 'VOID' AND NOT EXISTS (SELECT 1 FROM garage_work_event v WHERE v.voids_id = e.id AND v.kind = 'VOID' AND NOT v.is_deleted)";
    /// <summary>
    /// These are the four event kinds that make up a technician's clock, as opposed to assignment
    /// and line-outcome events.
    /// </summary>
    private const string ClockKinds = "('CLOCK_IN','BREAK','RESUME','CLOCK_OUT')";

    // open lines per technician: the latest ASSIGN/UNASSIGN is an ASSIGN, the job is
    // SUBMITTED/AMENDED, its workflow state isn't terminal, and no completion event closes the line
    private const string OpenLinesSql = """
        WITH ev AS (
          SELECT e.id, e.kind, e.garage_job_id, e.garage_line_key, e.garage_technician_id, e.occurred_at, e.recorded_at
          FROM garage_work_event e
          WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.kind IN ('ASSIGN','UNASSIGN','LINE_DONE','LINE_REOPEN','LINE_NOT_NEEDED','LINE_CARRIED')
            AND NOT EXISTS (SELECT 1 FROM garage_work_event v WHERE v.voids_id = e.id AND v.kind = 'VOID' AND NOT v.is_deleted)),
        asg AS (
          SELECT DISTINCT ON (garage_job_id, garage_line_key, garage_technician_id) garage_job_id, garage_line_key, garage_technician_id, kind
          FROM ev WHERE kind IN ('ASSIGN','UNASSIGN')
          ORDER BY garage_job_id, garage_line_key, garage_technician_id, occurred_at DESC, recorded_at DESC, id DESC),
        dn AS (
          SELECT DISTINCT ON (garage_job_id, garage_line_key) garage_job_id, garage_line_key, kind
          FROM ev WHERE kind IN ('LINE_DONE','LINE_REOPEN','LINE_NOT_NEEDED','LINE_CARRIED')
          ORDER BY garage_job_id, garage_line_key, occurred_at DESC, recorded_at DESC, id DESC)
        SELECT a.garage_technician_id, count(*)::int
        FROM asg a
        JOIN doc j ON j.id = a.garage_job_id AND j.company_id = @CompanyId AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')
        LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
        LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
        LEFT JOIN dn ON dn.garage_job_id = a.garage_job_id AND dn.garage_line_key = a.garage_line_key
        WHERE a.kind = 'ASSIGN' AND NOT COALESCE(ws.is_terminal, false) AND COALESCE(dn.kind, '') NOT IN ('LINE_DONE','LINE_NOT_NEEDED','LINE_CARRIED')
        GROUP BY a.garage_technician_id
        """;

    /// <summary>
    /// A Dapper target for one garage_work_event row. It keeps Note and RecordedBy, which WorkEvent
    /// does not carry, so that the job log can show them.
    /// </summary>
    private sealed class EventRow
    {
        public Guid Id { get; set; }
        public string Kind { get; set; } = "";
        public Guid JobId { get; set; }
        public Guid? TechnicianId { get; set; }
        public Guid? LineKey { get; set; }
        public DateTime OccurredAt { get; set; }
        public DateTime RecordedAt { get; set; }
        public bool IsManual { get; set; }
        public Guid? VoidsId { get; set; }
        public decimal? EstHours { get; set; }
        public Guid? RefDocId { get; set; }
        public string Note { get; set; } = "";
        public Guid RecordedBy { get; set; }

        /// <summary>
        /// Both timestamps pass through Utc, so every WorkEvent carries a zero offset, whatever
        /// DateTimeKind the driver returned.
        /// </summary>
        public WorkEvent ToEvent() => new(Id, Kind, JobId, TechnicianId, LineKey,
            Utc(OccurredAt), Utc(RecordedAt), IsManual, VoidsId, EstHours, RefDocId);
    }

    /// <summary>
    /// A Dapper target for TechniciansAsync. The column aliases in that query must match these
    /// property names.
    /// </summary>
    internal sealed class TechnicianRow
    {
        public Guid Id { get; set; }
        public Guid EmployeeId { get; set; }
        public string EmployeeCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? Designation { get; set; }
        public string? Skill { get; set; }
        public decimal? CostRate { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// This is computed in SQL as employee active and not deleted. It is separate from
        /// IsActive, which is the technician record's own flag.
        /// </summary>
        public bool EmployeeActive { get; set; }
        public Guid? AppUserId { get; set; }
        public long RowVersion { get; set; }
        public string? Mobile { get; set; }
        public string? Photo { get; set; }

        /// <summary>
        /// A technician appears on the board only when both the technician record and its employee
        /// are active. Deactivating either one removes them.
        /// </summary>
        public bool OnBoard => IsActive && EmployeeActive;

        /// <summary>
        /// When the caller may not see rates, CostRate goes out as null, while every other field is
        /// copied as-is. EmployeeActive is not part of the DTO.
        /// </summary>
        public TechnicianDto ToDto(bool canSeeRate) => new(Id, EmployeeId, EmployeeCode, Name, NameAr,
            Designation, Skill, canSeeRate ? CostRate : null, IsActive, AppUserId, RowVersion, Mobile, Photo);
    }

    // "JC-2-26-27/A1" -> "JC-2-26-27": amendments fold under their original's number
    internal static string BaseNo(string docNo) => AmendSuffix.Replace(docNo ?? "", "");
    /// <summary>
    /// The value is converted to UTC before round-trip ("o") formatting, so every string ends in a
    /// +00:00 offset and sorts consistently.
    /// </summary>
    internal static string Iso(DateTimeOffset at) => at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// SpecifyKind only relabels the value as UTC without shifting its clock time, and the
    /// resulting DateTimeOffset has a zero offset.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    // per-job workshop facts for the job hub: assigned and done billable lines, worked and sold
    // hours, running clocks, parts taken, and the technicians routed to the job
    public async Task<IReadOnlyDictionary<Guid, JobHubWorkshopFacts>> LoadAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        IReadOnlyCollection<Guid> jobIds,
        CancellationToken ct)
    {
        // The dictionary is filled in the loop below, one entry per distinct job id.
        var result = new Dictionary<Guid, JobHubWorkshopFacts>();
        // Duplicate ids are removed so that each job is queried and built once.
        var ids = jobIds.Distinct().ToArray();
        // With no jobs, the method returns before running any query.
        if (ids.Length == 0)
        {
            return result;
        }

        // This holds the line approval states for all jobs at once. Jobs with no lines fall back
        // to an empty list below.
        var states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, ids, ct);
        // Events are loaded once for all jobs, grouped by job, and each group is reduced by
        // WorkTime.Live. A job with no events has no key here.
        var events = (await JobEventsAsync(conn, tx, companyId, ids, ct))
            .GroupBy(e => e.JobId).ToDictionary(g => g.Key, g => WorkTime.Live(g));
        // A single instant is used for every job in this call, so running clocks are measured to
        // the same moment.
        var now = DateTimeOffset.UtcNow;
        // These are clocks for every technician who clocked on any of these jobs, keyed by
        // technician. Their segments are filtered per job inside the loop.
        var clocks = WorkTime.ReplayAll(await ClockEventsForJobsAsync(conn, tx, companyId, ids, ct), now);
        // These are issued and billed parts per job, used below to count lines whose parts are
        // fully taken.
        var billed = await JobPartsIssue.LoadAsync(conn, tx, companyId, ids, ct);

        foreach (var jobId in ids)
        {
            var live = events.GetValueOrDefault(jobId) ?? [];
            var lines = states.GetValueOrDefault(jobId) ?? [];
            // Only the first state per LineKey is kept, so a line that appears twice in the states
            // is counted once in every billable figure.
            var billable = lines.Where(s => s.Billable).GroupBy(s => s.Line.LineKey).Select(g => g.First()).ToList();

            var assigned = WorkTime.CurrentAssignments(live);
            var done = WorkTime.DoneLines(live);
            var taken = WorkTime.PartsTaken(live);
            // Lines declined or withdrawn are left out of the parts-taken count. Every other
            // decision counts.
            var liveKeys = lines
                .Where(s => s.Decision is not "DECLINED" and not "WITHDRAWN")
                .Select(s => s.Line.LineKey).ToHashSet();
            // Only the worked segments booked against this job are kept, even though the clocks
            // also hold the same technicians' work on other jobs.
            var segments = clocks.Values.SelectMany(c => c.Segments)
                .Where(s => s.JobId == jobId).ToList();
            var hours = WorkTime.RoundedParts(segments);
            // Sold hours are rounded per billable line and then summed. For example, two lines
            // whose sold hours round to 1.5 and 2 give 3.5.
            var soldHours = billable.Sum(s => WorkTime.Round(WorkTime.SoldHours(
                assigned.Where(a => a.Key.LineKey == s.Line.LineKey).Select(a => a.Value.EstHours),
                s.Line.Qty, s.Line.UomCode)));
            // The positional arguments are: billable lines with at least one current assignee,
            // billable lines done, worked hours, sold hours, technicians currently running a clock
            // on this job, lines with parts taken, billable line count, and the distinct
            // technicians assigned to billable lines.
            result[jobId] = new JobHubWorkshopFacts(
                billable.Count(s => assigned.Keys.Any(a => a.LineKey == s.Line.LineKey)),
                billable.Count(s => done.GetValueOrDefault(s.Line.LineKey)),
                hours.Values.Sum(), soldHours,
                clocks.Values.Count(c => c.Running && c.JobId == jobId),
                taken.Where(p => p.Value && liveKeys.Contains(p.Key)).Select(p => p.Key)
                    .Union((billed.GetValueOrDefault(jobId)?.ByLine.Values ?? Enumerable.Empty<BilledPartLine>())
                        .Where(b => b.Full && liveKeys.Contains(b.LineKey)).Select(b => b.LineKey))
                    .Count(),
                billable.Count,
                assigned.Keys.Where(a => billable.Any(b => b.Line.LineKey == a.LineKey))
                    .Select(a => a.TechnicianId).Distinct().ToList());
        }
        return result;
    }

    // current assignees per line as "A, B"
    public async Task<IReadOnlyDictionary<Guid, string>> AssigneesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid jobId,
        CancellationToken ct)
    {
        // Events for the one job are passed through WorkTime.Live before the current assignments
        // are worked out.
        var events = WorkTime.Live(await JobEventsAsync(conn, tx, companyId, [jobId], ct));
        var assigned = WorkTime.CurrentAssignments(events);
        // When nothing is assigned, the method returns before loading technicians.
        if (assigned.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        // Technicians are loaded with no active filter, so a deactivated technician still shows by
        // name. An id with no technician row shows as "?".
        var technicians = (await TechniciansAsync(conn, tx, companyId, null, ct)).ToDictionary(t => t.Id);
        // Keys are grouped by line, and names are sorted case-insensitively and then joined. For
        // example, "bo" and "Ann" on one line give "Ann, bo".
        return assigned.Keys.GroupBy(k => k.LineKey).ToDictionary(
            g => g.Key,
            g => string.Join(", ", g.Select(k => technicians.TryGetValue(k.TechnicianId, out var t) ? t.Name : "?")
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)));
    }

    // every event on the given jobs, in occurrence order
    internal static async Task<List<WorkEvent>> JobEventsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid[] jobIds,
        CancellationToken ct)
    {
        // Deleted rows are excluded in SQL. VOID events and the events they void both come back,
        // and filtering them is left to the caller.
        var rows = await JobEventRowsAsync(conn, tx, companyId, jobIds, ct);
        return rows.Select(r => r.ToEvent()).ToList();
    }

    /// <summary>
    /// This returns raw rows rather than WorkEvents, because JobAsync needs Note and RecordedBy for
    /// its log.
    /// </summary>
    private static async Task<List<EventRow>> JobEventRowsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid[] jobIds,
        CancellationToken ct)
    {
        // The order uses recorded_at and then id to break ties between events with the same
        // occurred_at, so the order is deterministic.
        return (await conn.QueryAsync<EventRow>(new CommandDefinition(
            "SELECT " + EventColumns + """
             FROM garage_work_event e
            WHERE e.company_id = @CompanyId AND e.garage_job_id = ANY(@JobIds) AND NOT e.is_deleted
            ORDER BY e.occurred_at, e.recorded_at, e.id
            """,
            new { CompanyId = companyId, JobIds = jobIds },
            tx, cancellationToken: ct))).AsList();
    }

    // every clock event of these technicians (all of them when null) from the anchor on, with
    // each technician's last CLOCK_IN before the anchor folded in
    internal static async Task<List<WorkEvent>> ClockEventsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid[]? technicianIds,
        DateTimeOffset anchor,
        CancellationToken ct)
    {
        // For each technician, from_at is the occurred_at of their latest live CLOCK_IN strictly
        // before the anchor, or the anchor itself when there is none. For example, with the anchor
        // at a day's start and a CLOCK_IN at 22:00 the evening before, loading begins at 22:00. A
        // session that crosses the anchor is therefore replayed from its start.
        var rows = await conn.QueryAsync<EventRow>(new CommandDefinition("""
            WITH t AS (
              SELECT gt.id AS technician_id FROM garage_technician gt
              WHERE gt.company_id = @CompanyId AND (@AllTechnicians OR gt.id = ANY(@TechnicianIds))
            ), a AS (
              SELECT t.technician_id, COALESCE(last_in.occurred_at, @Anchor) AS from_at
              FROM t
              LEFT JOIN LATERAL (
                SELECT i.occurred_at FROM garage_work_event i
                WHERE i.garage_technician_id = t.technician_id AND i.occurred_at < @Anchor AND i.kind = 'CLOCK_IN'
                  AND i.company_id = @CompanyId AND NOT i.is_deleted
                  AND NOT EXISTS (SELECT 1 FROM garage_work_event v2 WHERE v2.voids_id = i.id AND v2.kind = 'VOID' AND NOT v2.is_deleted)
                ORDER BY i.occurred_at DESC
                LIMIT 1) last_in ON TRUE
            )
            SELECT e.id AS Id, e.kind AS Kind, e.garage_job_id AS JobId, e.garage_technician_id AS TechnicianId, e.garage_line_key AS LineKey,
            e.occurred_at AS OccurredAt, e.recorded_at AS RecordedAt, e.is_manual AS IsManual, e.voids_id AS VoidsId,
            e.est_hours AS EstHours, e.ref_doc_id AS RefDocId, e.note AS Note, e.recorded_by AS RecordedBy
            FROM a
            JOIN garage_work_event e ON e.garage_technician_id = a.technician_id AND e.occurred_at >= a.from_at
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.kind IN ('CLOCK_IN','BREAK','RESUME','CLOCK_OUT') AND e.kind <> 'VOID' AND NOT EXISTS (SELECT 1 FROM garage_work_event v WHERE v.voids_id = e.id AND v.kind = 'VOID' AND NOT v.is_deleted)
            ORDER BY e.occurred_at, e.recorded_at, e.id
            """,
            new
            {
                CompanyId = companyId,
                AllTechnicians = technicianIds is null,
                TechnicianIds = technicianIds ?? Array.Empty<Guid>(),
                Anchor = anchor.ToUniversalTime(),
            },
            tx, cancellationToken: ct));
        return rows.Select(r => r.ToEvent()).ToList();
    }

    // every clock event of each technician who clocked on the given jobs, from their first
    // clock event on those jobs onwards
    internal static async Task<List<WorkEvent>> ClockEventsForJobsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid[] jobIds,
        CancellationToken ct)
    {
        // The CTE t finds each technician's earliest non-deleted clock event on these jobs. The
        // main query then loads all of that technician's live clock events from that moment on,
        // across every job, so the replay sees their full clock sequence.
        var rows = await conn.QueryAsync<EventRow>(new CommandDefinition("""
            WITH t AS (
              SELECT garage_technician_id AS technician_id, min(occurred_at) AS first_at FROM garage_work_event
              WHERE company_id = @CompanyId AND garage_job_id = ANY(@JobIds) AND kind IN ('CLOCK_IN','BREAK','RESUME','CLOCK_OUT') AND NOT is_deleted
              GROUP BY garage_technician_id)
            SELECT e.id AS Id, e.kind AS Kind, e.garage_job_id AS JobId, e.garage_technician_id AS TechnicianId, e.garage_line_key AS LineKey,
            e.occurred_at AS OccurredAt, e.recorded_at AS RecordedAt, e.is_manual AS IsManual, e.voids_id AS VoidsId,
            e.est_hours AS EstHours, e.ref_doc_id AS RefDocId, e.note AS Note, e.recorded_by AS RecordedBy FROM garage_work_event e
            JOIN t ON t.technician_id = e.garage_technician_id AND e.occurred_at >= t.first_at
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.kind IN ('CLOCK_IN','BREAK','RESUME','CLOCK_OUT') AND e.kind <> 'VOID' AND NOT EXISTS (SELECT 1 FROM garage_work_event v WHERE v.voids_id = e.id AND v.kind = 'VOID' AND NOT v.is_deleted)
            ORDER BY e.occurred_at, e.recorded_at, e.id
            """,
            new { CompanyId = companyId, JobIds = jobIds },
            tx, cancellationToken: ct));
        return rows.Select(r => r.ToEvent()).ToList();
    }

    // the job's approved, direct and pending lines, flagged where their item is a stock item
    internal static async Task<List<WorkLine>> WorkLinesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid jobId,
        CancellationToken ct)
    {
        // ServiceApprovalReader supplies each line's decision and billable flag for this one job.
        var states = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct);
        // Only lines with an item can be stock lines, and each item is queried once.
        var itemIds = states.Where(s => s.Line.ItemId is not null).Select(s => s.Line.ItemId!.Value).Distinct().ToArray();
        // When no line has an item, the item query is skipped.
        var stockIds = itemIds.Length == 0
            ? new HashSet<Guid>()
            : (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT id FROM item WHERE id = ANY(@Ids) AND item_type = 'STOCK'",
                new { Ids = itemIds },
                tx, cancellationToken: ct))).ToHashSet();
        // Only APPROVED, DIRECT and PENDING lines are returned. Their DocNo is folded to its base
        // number, and IsStock is true only when the line has an item whose item_type is STOCK.
        return states.Where(s => s.Decision is "APPROVED" or "DIRECT" or "PENDING").Select(s => new WorkLine(
            s.Line.LineKey, s.Line.DocId, s.Line.DocType, BaseNo(s.Line.DocNo), s.Line.LineNo,
            s.Line.ItemId, s.Line.ItemCode, s.Line.DisplayDescription, s.Line.Qty, s.Line.UomCode,
            s.Decision, s.Billable,
            s.Line.ItemId is { } itemId && stockIds.Contains(itemId))).ToList();
    }

    /// <summary>
    /// Filters combine. A null active returns technicians of both states, and true or false matches
    /// only the technician's is_active, not the employee's. A non-null id narrows the result to
    /// that one technician.
    /// </summary>
    internal static async Task<List<TechnicianRow>> TechniciansAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        bool? active,
        CancellationToken ct,
        Guid? id = null)
    {
        // The ::boolean and ::uuid casts give Postgres a type for parameters that may be null. The
        // inner join drops any technician without an employee row. Results are ordered by employee
        // name and then code.
        return (await conn.QueryAsync<TechnicianRow>(new CommandDefinition("""
            SELECT t.id AS Id, t.employee_id AS EmployeeId, e.code AS EmployeeCode, e.name AS Name, e.name_ar AS NameAr,
                   dg.title AS Designation, t.skill AS Skill, t.cost_rate AS CostRate, t.is_active AS IsActive,
                   (e.is_active AND NOT e.is_deleted) AS EmployeeActive, e.app_user_id AS AppUserId, t.row_version AS RowVersion,
                   t.mobile AS Mobile, t.photo AS Photo
            FROM garage_technician t
            JOIN employee e ON e.id = t.employee_id
            LEFT JOIN designation dg ON dg.id = e.designation_id
            WHERE t.company_id = @CompanyId AND NOT t.is_deleted
              AND (@Active::boolean IS NULL OR t.is_active = @Active::boolean)
              AND (@Id::uuid IS NULL OR t.id = @Id::uuid)
            ORDER BY e.name, e.code
            """,
            new { CompanyId = companyId, Active = active, Id = id },
            tx, cancellationToken: ct))).AsList();
    }

    // active, non-deleted employees only
    internal static async Task<List<GarageStaffDto>> StaffAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // Only active, non-deleted employees are selected, so IsActive is always true in the
        // returned DTOs.
        var rows = await conn.QueryAsync<(Guid Id, string Code, string Name, Guid? AppUserId, bool IsActive)>(
            new CommandDefinition("""
                SELECT id, code, name, app_user_id, is_active FROM employee
                WHERE company_id = @CompanyId AND NOT is_deleted AND is_active
                ORDER BY name, code
                """,
                new { CompanyId = companyId }, tx, cancellationToken: ct));
        return rows.Select(e => new GarageStaffDto(e.Id, e.Code, e.Name, e.AppUserId, e.IsActive)).ToList();
    }

    // line labels per (job, line): JC lines by their description, AWV lines prefixed with their base number
    internal static async Task<Dictionary<(Guid JobId, Guid LineKey), string>> LineLabelsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        IEnumerable<Guid> jobIds,
        CancellationToken ct)
    {
        // Duplicate job ids are removed before the query, and an empty set returns before any
        // query runs.
        var ids = jobIds.Distinct().ToArray();
        var labels = new Dictionary<(Guid, Guid), string>();
        if (ids.Length == 0)
        {
            return labels;
        }

        // The job key is garage_job_id or, when that is null, the doc's own id. The line key is
        // garage_line_key or the line id. The description is the trimmed line text, then the item
        // name when that text is blank, then "".
        var rows = await conn.QueryAsync<(Guid JobId, Guid LineKey, string DocType, string DocNo, string Description)>(
            new CommandDefinition("""
                SELECT COALESCE(d.garage_job_id, d.id), COALESCE(l.garage_line_key, l.id), d.doc_type, d.doc_no,
                       COALESCE(NULLIF(btrim(l.description), ''), i.name, '')
                FROM doc d
                JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
                LEFT JOIN item i ON i.id = l.item_id
                WHERE d.company_id = @CompanyId AND NOT d.is_deleted
                  AND ((d.doc_type = 'JC' AND d.id = ANY(@JobIds)) OR (d.doc_type = 'AWV' AND d.garage_job_id = ANY(@JobIds)))
                ORDER BY (d.doc_type = 'JC') DESC, d.doc_date, d.doc_no, l.line_no
                """,
                new { CompanyId = companyId, JobIds = ids }, tx, cancellationToken: ct));
        // The rows arrive with JC lines first, then in date, number and line order. TryAdd keeps
        // the first label per key, so a JC description beats an AWV label for the same key, and an
        // earlier AWV beats a later one.
        foreach (var row in rows)
        {
            // AWV labels carry the AWV's base number, a separator and the description. JC labels
            // are the description alone.
            labels.TryAdd((row.JobId, row.LineKey), row.DocType == "AWV" ? $"{BaseNo(row.DocNo)} · {row.Description}" : row.Description);
        }

        return labels;
    }

    /// <summary>
    /// This maps each job id to its base doc number and branch. Ids with no matching doc row are
    /// absent, and callers drop them through TryGetValue.
    /// </summary>
    private static async Task<Dictionary<Guid, (string DocNo, Guid? BranchId)>> JobsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        IEnumerable<Guid> jobIds,
        CancellationToken ct)
    {
        // Duplicates are removed, and an empty input returns an empty map without a query.
        var ids = jobIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return new Dictionary<Guid, (string, Guid?)>();
        }

        var rows = await conn.QueryAsync<(Guid Id, string DocNo, Guid? BranchId)>(
            new CommandDefinition(
                "SELECT id, doc_no, branch_id FROM doc WHERE company_id = @CompanyId AND id = ANY(@Ids)",
                new { CompanyId = companyId, Ids = ids }, tx, cancellationToken: ct));

        // amendments render under their base number
        return rows.ToDictionary(r => r.Id, r => (BaseNo(r.DocNo), r.BranchId));
    }

    /// <summary>
    /// When allBranches is set, every job passes. Otherwise the job's branch must be in the allowed
    /// set, so a job with a null branch passes only under allBranches.
    /// </summary>
    private static bool InScope(Guid? branchId, bool allBranches, IReadOnlyCollection<Guid> allowed) =>
        allBranches || (branchId is { } id && allowed.Contains(id));

    // the job's workshop view: its lines with assignees, state, hours and stock figures,
    // today's technician board and the latest 500 log rows
    internal static async Task<JobWorkshopDto?> JobAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid jobId,
        string jobNo,
        bool closed,
        GarageClock clock,
        bool canSeePrices,
        bool allBranches,
        IReadOnlyCollection<Guid> allowed,
        CancellationToken ct)
    {
        // The settings are read only for the workshop Mode that goes back in the DTO.
        var settings = await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct);

        var lines = await WorkLinesAsync(conn, tx, companyId, jobId, ct);
        // The raw rows are kept for the log section. The events are mapped from them once and
        // reused.
        var rows = await JobEventRowsAsync(conn, tx, companyId, [jobId], ct);
        var events = rows.Select(r => r.ToEvent()).ToList();
        var live = WorkTime.Live(events);
        // These are the ids targeted by VOID rows among the job's events. They flag voided entries
        // in the log, and every VOID row is expected to carry VoidsId.
        var voided = events.Where(e => e.Kind == "VOID").Select(e => e.VoidsId!.Value).ToHashSet();
        // Replaying at clock.AsOf rather than the system time keeps running hours in line with the
        // board and the returned AsOf stamp.
        var clocks = WorkTime.ReplayAll(await ClockEventsForJobsAsync(conn, tx, companyId, [jobId], ct), clock.AsOf);
        // The worked hours are keyed by (technician, line key). The lookup at the assignee step
        // and the per-line sum both rely on that key.
        var hours = WorkTime.RoundedParts(clocks.Values.SelectMany(c => c.Segments)
            .Where(s => s.JobId == jobId).ToList());
        var assigned = WorkTime.CurrentAssignments(live);
        var done = WorkTime.DoneLines(live);
        var outcomes = WorkTime.LineOutcomes(live);
        var taken = WorkTime.PartsTaken(live);
        // When the job has no billed parts, JobBilledParts.None stands in, so Of() can be called
        // on every line.
        var billed = await JobPartsIssue.LoadAsync(conn, tx, companyId, [jobId], ct);
        var partsBilled = billed.GetValueOrDefault(jobId) ?? JobBilledParts.None;
        // All technicians are loaded, active or not, so that past assignees and log entries still
        // resolve to names.
        var technicians = (await TechniciansAsync(conn, tx, companyId, null, ct)).ToDictionary(t => t.Id);
        var labels = await LineLabelsAsync(conn, tx, companyId, [jobId], ct);

        // stock lines show available (on hand less holds), held, and whether this job needs more than is available
        var stockLines = lines.Where(l => l.IsStock).ToArray();
        // Only stock lines need reservation figures. When there are none, all three reservation
        // queries below are skipped.
        var stockIds = stockLines.Select(l => l.ItemId!.Value).Distinct().ToArray();
        // Holds are the reserved quantities per item, and they are subtracted from on-hand stock
        // to give what is available.
        var holds = stockIds.Length == 0 ? new Dictionary<Guid, decimal>()
            : GarageStockReservation.ByItem(await GarageStockReservation.LoadAsync(conn, tx, companyId, jobId, ct));
        var onHand = stockIds.Length == 0 ? new Dictionary<Guid, decimal>()
            : await GarageStockReservation.OnHandByItemAsync(conn, tx, companyId, stockIds, ct);
        // This is what this job needs per item. It is compared with the available quantity to
        // raise the shortage flag.
        var thisJob = stockIds.Length == 0 ? new Dictionary<Guid, decimal>()
            : GarageStockReservation.ByItem(await GarageStockReservation.NeededByJobAsync(
                conn, tx, companyId, jobId, jobNo, ct));

        var lineDtos = new List<WorkLineDto>();
        foreach (var line in lines)
        {
            // These are the current assignment events for this line, one per assigned technician,
            // each carrying that assignee's EstHours.
            var lineAssigned = assigned.Where(a => a.Key.LineKey == line.LineKey).Select(a => a.Value).ToList();
            // This is true when any live CLOCK_IN ever hit the line, not only a clock that is
            // running now. A line once clocked stays IN_PROGRESS until it is done.
            var clockedOn = live.Any(e => e.Kind == "CLOCK_IN" && e.LineKey == line.LineKey);
            // Done takes precedence over clocked-on, which takes precedence over pending.
            var state = done.GetValueOrDefault(line.LineKey) ? "DONE"
                : clockedOn ? "IN_PROGRESS"
                : "PENDING";
            var assignees = lineAssigned.Select(e =>
                {
                    // The technician may be missing from the lookup, so the name falls back to "?"
                    // and the skill to null.
                    var technician = technicians.GetValueOrDefault(e.TechnicianId!.Value);
                    var running = clocks.GetValueOrDefault(e.TechnicianId.Value);
                    // An assignee counts as working here only when their replayed clock's current
                    // job and line are exactly this job and line.
                    var here = running is not null && running.JobId == jobId && running.LineKey == line.LineKey;
                    // The two flags are exclusive: the first is set while the clock state is IN,
                    // the second while it is BREAK.
                    return new WorkAssigneeDto(
                        e.TechnicianId.Value,
                        technician?.Name ?? "?",
                        technician?.Skill,
                        e.EstHours,
                        hours.GetValueOrDefault((e.TechnicianId.Value, (Guid?)line.LineKey)),
                        here && running!.State == "IN",
                        here && running!.State == "BREAK");
                })
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // The quantity is formatted with at most four decimals and no trailing zeros, so
            // 2.5000 becomes "2.5" and 3 becomes "3". The stock-only figures are null on non-stock
            // lines. Shortage means this job's need exceeds on hand less holds. The outcome
            // appears only on done lines, defaulting to "DONE". The issued quantity and invoice
            // numbers appear only where billed parts exist.
            lineDtos.Add(new WorkLineDto(
                line.LineKey, line.DocId, line.DocType, line.DocNo, line.LineNo, line.ItemCode, line.Description,
                line.Qty.ToString("0.####", CultureInfo.InvariantCulture), line.UomCode, line.Decision, line.Billable,
                state, assignees,
                WorkTime.Round(WorkTime.SoldHours(lineAssigned.Select(a => a.EstHours), line.Qty, line.UomCode)),
                hours.Where(h => h.Key.LineKey == line.LineKey).Select(h => h.Value).Sum(),
                line.IsStock
                    ? taken.GetValueOrDefault(line.LineKey) || (partsBilled.Of(line.LineKey)?.Full ?? false)
                    : null,
                line.IsStock && line.ItemId is { } heldItem ? GarageStockReservation.Text(GarageStockReservation.Available(onHand.GetValueOrDefault(heldItem), holds.GetValueOrDefault(heldItem))) : null,
                line.IsStock && line.ItemId is { } holdItem ? GarageStockReservation.Text(holds.GetValueOrDefault(holdItem)) : null,
                line.IsStock && line.ItemId is { } shortItem ? thisJob.GetValueOrDefault(shortItem) > GarageStockReservation.Available(onHand.GetValueOrDefault(shortItem), holds.GetValueOrDefault(shortItem)) : null,
                done.GetValueOrDefault(line.LineKey) ? outcomes.GetValueOrDefault(line.LineKey, "DONE") : null,
                line.IsStock && partsBilled.Of(line.LineKey) is { } issued ? GarageStockReservation.Text(issued.IssuedQty) : null,
                line.IsStock ? partsBilled.Of(line.LineKey)?.InvoiceNos : null));
        }

        // ref doc numbers for every event that cites one
        var refIds = rows.Select(r => r.RefDocId).Where(id => id is not null).Distinct().Select(id => id!.Value).ToArray();
        // who recorded each event
        var userIds = rows.Select(r => r.RecordedBy).Distinct().ToArray();
        // The display name is full_name, or username when full_name is blank. The lookup is
        // skipped when there are no ids.
        var users = userIds.Length == 0
            ? new Dictionary<Guid, string>()
            : (await conn.QueryAsync<(Guid Id, string Name)>(new CommandDefinition(
                    "SELECT id, COALESCE(NULLIF(btrim(full_name), ''), username) FROM app_user WHERE id = ANY(@Ids)",
                    new { Ids = userIds }, tx, cancellationToken: ct))).ToDictionary(u => u.Id, u => u.Name);
        // This resolves the cited doc ids to their doc numbers. Ids not found leave the number
        // null in the log.
        var refNos = refIds.Length == 0
            ? new Dictionary<Guid, string>()
            : (await conn.QueryAsync<(Guid Id, string DocNo)>(new CommandDefinition(
                "SELECT id, doc_no FROM doc WHERE id = ANY(@Ids)",
                new { Ids = refIds }, tx, cancellationToken: ct))).ToDictionary(r => r.Id, r => r.DocNo);
        // The log is ordered newest first by WorkTime.Compare and capped at 500 rows. It keeps
        // VOID rows and marks the rows they void. Line labels come from LineLabelsAsync for this
        // job only.
        var events_ = rows.OrderByDescending(r => r.ToEvent(), Comparer<WorkEvent>.Create(WorkTime.Compare))
            .Take(500)
            .Select(r => new WorkLogRowDto(
                r.Id, r.Kind, Iso(Utc(r.OccurredAt)), r.TechnicianId,
                r.TechnicianId is { } tk && technicians.TryGetValue(tk, out var tl) ? tl.Name : null,
                r.LineKey, r.LineKey is { } lk ? labels.GetValueOrDefault((jobId, lk)) : null, r.RefDocId,
                r.RefDocId is { } rk ? refNos.GetValueOrDefault(rk) : null,
                r.Note, r.IsManual, voided.Contains(r.Id), users.GetValueOrDefault(r.RecordedBy)))
            .ToList();

        // The board is the whole workshop's board for clock.Today, filtered by the caller's
        // branches. It is not limited to this job.
        var board = await BoardAsync(conn, tx, companyId, clock, clock.Today, allBranches, allowed, ct);
        // Totals come from the built line DTOs, so sold hours are the sum of per-line rounded
        // values. Worked hours cover every segment on the job, billable or not. The price flag is
        // sent inverted, as "hide".
        var billable = lineDtos.Where(l => l.Billable).ToList();
        return new JobWorkshopDto(jobId, jobNo, settings.Mode, closed,
            billable.Count,
            billable.Count(l => l.State == "DONE"),
            billable.Sum(l => l.SoldHours),
            hours.Values.Sum(), lineDtos, board.Technicians, events_, !canSeePrices, Iso(clock.AsOf));
    }

    internal static Task<bool> IsActiveTechnicianAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid employeeId,
        CancellationToken ct)
    {
        // Only the technician record's own active and deleted flags are checked here. The
        // employee's state is not part of the test.
        return conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_technician t WHERE t.company_id = @CompanyId AND t.employee_id = @EmployeeId AND t.is_active AND NOT t.is_deleted)",
            new { CompanyId = companyId, EmployeeId = employeeId },
            tx, cancellationToken: ct));
    }

    // per job, the technician of its first live ASSIGN or CLOCK_IN
    public static async Task<IReadOnlyDictionary<Guid, (Guid TechnicianId, string Name)>> LeadTechniciansAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        IReadOnlyCollection<Guid> jobIds,
        CancellationToken ct)
    {
        // With no jobs, the method returns early without a query.
        if (jobIds.Count == 0)
        {
            return new Dictionary<Guid, (Guid, string)>();
        }

        // DISTINCT ON keeps the earliest live ASSIGN or CLOCK_IN per job, ordered by occurred_at,
        // recorded_at and id. A later UNASSIGN does not change the lead. Jobs without such an
        // event have no entry.
        var rows = await conn.QueryAsync<(Guid JobId, Guid TechnicianId, string Name)>(new CommandDefinition("""
            SELECT DISTINCT ON (w.garage_job_id) w.garage_job_id, t.id, e.name
            FROM garage_work_event w
            JOIN garage_technician t ON t.id = w.garage_technician_id
            JOIN employee e ON e.id = t.employee_id
            WHERE w.company_id = @CompanyId AND w.garage_job_id = ANY(@JobIds) AND NOT w.is_deleted AND w.kind IN ('ASSIGN', 'CLOCK_IN')
              AND NOT EXISTS (SELECT 1 FROM garage_work_event x WHERE x.voids_id = w.id AND x.kind = 'VOID' AND NOT x.is_deleted)
            ORDER BY w.garage_job_id, w.occurred_at, w.recorded_at, w.id
            """,
            new { CompanyId = companyId, JobIds = jobIds.ToArray() },
            tx, cancellationToken: ct));
        return rows.ToDictionary(r => r.JobId, r => (r.TechnicianId, r.Name));
    }

    // jobs the technician is currently assigned to, plus the job of their still-open clock
    public static async Task<Guid[]> MineJobIdsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid technicianId,
        CancellationToken ct)
    {
        // The first branch takes, for each of this technician's (job, line) pairs, the latest
        // ASSIGN or UNASSIGN, and keeps jobs where it is ASSIGN. The second takes the single
        // latest clock event and keeps its job unless that event is CLOCK_OUT. UNION removes
        // duplicates. For example, an assignment on J1 plus a running CLOCK_IN on J2 gives J1 and
        // J2, in no set order.
        var ids = await conn.QueryAsync<Guid>(new CommandDefinition("""
            WITH live AS (
              SELECT e.garage_job_id, e.garage_line_key, e.kind, e.occurred_at, e.recorded_at, e.id
              FROM garage_work_event e
              WHERE e.company_id = @CompanyId AND e.garage_technician_id = @TechnicianId AND NOT e.is_deleted AND e.kind <> 'VOID'
                AND e.kind IN ('ASSIGN','UNASSIGN','CLOCK_IN','BREAK','RESUME','CLOCK_OUT')
                AND NOT EXISTS (SELECT 1 FROM garage_work_event v WHERE v.voids_id = e.id AND v.kind = 'VOID' AND NOT v.is_deleted)
            )
            SELECT a.garage_job_id FROM (
              SELECT DISTINCT ON (garage_job_id, garage_line_key) garage_job_id, kind FROM live WHERE kind IN ('ASSIGN','UNASSIGN')
              ORDER BY garage_job_id, garage_line_key, occurred_at DESC, recorded_at DESC, id DESC) a
            WHERE a.kind = 'ASSIGN'
            UNION
            SELECT c.garage_job_id FROM (
              SELECT garage_job_id, kind FROM live WHERE kind IN ('CLOCK_IN','BREAK','RESUME','CLOCK_OUT')
              ORDER BY occurred_at DESC, recorded_at DESC, id DESC LIMIT 1) c
            WHERE c.kind <> 'CLOCK_OUT'
            """,
            new { CompanyId = companyId, TechnicianId = technicianId },
            tx, cancellationToken: ct));
        return ids.ToArray();
    }

    // the day's board: every technician on the board with their clock state, the job/line they
    // are running on (where the job is in the caller's branches), hours and open lines
    public static async Task<WorkBoardDto> BoardAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        GarageClock clock,
        DateOnly date,
        bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds,
        CancellationToken ct)
    {
        // Only technicians with both active flags set appear, ordered by name as TechniciansAsync
        // returns them.
        var technicians = (await TechniciansAsync(conn, tx, companyId, true, ct)).Where(t => t.OnBoard).ToList();
        // These are the UTC bounds of the requested local day. dayStart anchors the event load,
        // and both bounds test whether the last clock-out fell today.
        var (dayStart, dayEnd) = clock.DayBoundsUtc(date);

        var ids = technicians.Select(t => t.Id).ToArray();
        // With no technicians on the board, the event query is skipped and the replay works on an
        // empty list.
        var events = ids.Length == 0
            ? new List<WorkEvent>()
            : await ClockEventsAsync(conn, tx, companyId, ids, dayStart, ct);
        var clocks = WorkTime.ReplayAll(events, clock.AsOf);

        // OpenLinesSql counts open lines for every technician in the company. The map is looked up
        // per board technician, and a technician with none gets 0.
        var open = ids.Length == 0
            ? new Dictionary<Guid, int>()
            : (await conn.QueryAsync<(Guid TechnicianId, int Lines)>(
                    new CommandDefinition(OpenLinesSql, new { CompanyId = companyId }, tx, cancellationToken: ct)))
              .ToDictionary(x => x.TechnicianId, x => x.Lines);

        // Only jobs that a replayed clock points at are looked up, for their numbers, branches and
        // line labels.
        var jobs = await JobsAsync(conn, tx, companyId, clocks.Values.Where(c => c.JobId is not null).Select(c => c.JobId!.Value), ct);
        var labels = await LineLabelsAsync(conn, tx, companyId, jobs.Keys, ct);

        var result = new List<WorkClockDto>();
        foreach (var t in technicians)
        {
            var c = clocks.GetValueOrDefault(t.Id);
            // These are the hours worked on the requested date, taken from the segments. A
            // technician with no clock has 0.
            var dayHours = c is null ? 0m : WorkTime.HoursOnDate(c.Segments, clock, date);
            string state;
            string? since = null;
            string? lastActive = null;
            // The state is chosen in order: IN since the session start, BREAK since the break
            // start, IDLE when the last clock-out falls inside today's bounds, and otherwise OUT.
            if (c is not null && c.State == "IN")
            {
                state = "IN";
                since = c.SessionStart is { } sessionStart ? Iso(sessionStart) : null;
            }
            else if (c is not null && c.State == "BREAK")
            {
                state = "BREAK";
                since = c.BreakStart is { } breakStart ? Iso(breakStart) : null;
            }
            else if (c?.LastOut is { } out_ && out_ >= dayStart && out_ < dayEnd)
            {
                state = "IDLE";
                lastActive = Iso(out_);
            }
            else
            {
                state = "OUT";
            }

            Guid? jobId = null;
            string? jobNo = null;
            Guid? lineKey = null;
            string? lineLabel = null;
            // The job and line are shown only while the clock is running, the job resolves to a
            // doc, and that doc's branch is in the caller's scope. Otherwise all four fields stay
            // null.
            if (c is { Running: true, JobId: { } cJob } && jobs.TryGetValue(cJob, out var j) && InScope(j.BranchId, allBranches, allowedBranchIds))
            {
                jobId = cJob;
                jobNo = j.DocNo;
                lineKey = c.LineKey;
                lineLabel = c.LineKey is { } cLine ? labels.GetValueOrDefault((cJob, cLine)) : null;
            }

            // Running hours and the stale flag apply only to a running clock. A stopped clock
            // shows 0 and false.
            result.Add(new WorkClockDto(t.Id, t.Name, t.Skill, state, jobId, jobNo, lineKey, lineLabel,
                since,
                c is { Running: true } ? WorkTime.Round(WorkTime.RunningHours(c)) : 0m,
                WorkTime.Round(dayHours), lastActive,
                c is { Running: true } && WorkTime.IsStale(c, clock.AsOf),
                open.GetValueOrDefault(t.Id)));
        }

        return new WorkBoardDto(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), result, Iso(clock.AsOf));
    }

    // worked hours per date, technician, job and line in [from, to], split at day bounds,
    // for jobs in the caller's branches
    public static async Task<IReadOnlyList<WorkHoursRow>> HoursAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        GarageClock clock,
        DateOnly from,
        DateOnly to,
        Guid? technicianId,
        bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds,
        CancellationToken ct)
    {
        // Events are loaded from the start of the first day, with earlier sessions folded in by
        // ClockEventsAsync. The end of the range is not applied in SQL, so later days are dropped
        // after splitting.
        var (start, _) = clock.DayBoundsUtc(from);
        // A single technician id narrows the query. A null id loads every technician.
        var events = await ClockEventsAsync(conn, tx, companyId, technicianId is { } id ? new[] { id } : null, start, ct);
        var clocks = WorkTime.ReplayAll(events, clock.AsOf);

        // The dictionary is keyed by date, technician, job and line. Each value adds up hours and
        // records whether any contributing segment was manual.
        var parts = new Dictionary<(DateOnly Date, Guid TechnicianId, Guid JobId, Guid? LineKey), (decimal Hours, bool Manual)>();
        foreach (var segment in clocks.Values.SelectMany(c => c.Segments))
        {
            // Each segment is split into per-local-date pieces, so work that crosses midnight is
            // credited to both days.
            foreach (var (date, hours) in WorkTime.SplitByDate(segment, clock))
            {
                if (date < from || date > to)
                {
                    continue;
                }

                var key = (date, segment.TechnicianId, segment.JobId, segment.LineKey);
                var sum = parts.GetValueOrDefault(key);
                // For example, pieces of 1.5 and 0.75 hours on the same key give 2.25, and the key
                // is marked manual if either segment was manual.
                parts[key] = (sum.Hours + hours, sum.Manual || segment.IsManual);
            }
        }

        // When nothing falls in range, the method returns before looking up jobs and names.
        if (parts.Count == 0)
        {
            return Array.Empty<WorkHoursRow>();
        }

        // Rows whose job has no doc row or lies outside the caller's branches are dropped. Names
        // fall back to "?".
        var jobs = await JobsAsync(conn, tx, companyId, parts.Keys.Select(k => k.JobId), ct);
        var names = (await TechniciansAsync(conn, tx, companyId, null, ct)).ToDictionary(x => x.Id, x => x.Name);
        // The rows are sorted by date, then technician name ignoring case, then job number
        // ordinally, then line key.
        return parts
            .Where(p => jobs.TryGetValue(p.Key.JobId, out var job) && InScope(job.BranchId, allBranches, allowedBranchIds))
            .Select(p => new WorkHoursRow(p.Key.Date, p.Key.TechnicianId, names.GetValueOrDefault(p.Key.TechnicianId) ?? "?",
                p.Key.JobId, jobs[p.Key.JobId].DocNo, p.Key.LineKey, p.Value.Hours, p.Value.Manual))
            .OrderBy(r => r.Date)
            .ThenBy(r => r.TechnicianName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.JobNo, StringComparer.Ordinal)
            .ThenBy(r => r.LineKey)
            .ToList();
    }

    // per date and technician: the span from first clock-in to last clock-out, and the hours
    // worked on jobs in the caller's branches
    public static async Task<IReadOnlyList<WorkPresenceRow>> PresenceAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        GarageClock clock,
        DateOnly from,
        DateOnly to,
        bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds,
        CancellationToken ct)
    {
        // All technicians are loaded from the start of the first day. Sessions still open are
        // measured up to clock.AsOf.
        var (start, _) = clock.DayBoundsUtc(from);
        var clocks = WorkTime.ReplayAll(await ClockEventsAsync(conn, tx, companyId, null, start, ct), clock.AsOf);
        // Jobs are resolved for every session's job, so that sessions and segments on out-of-scope
        // or unknown jobs can be skipped.
        var jobs = await JobsAsync(conn, tx, companyId, clocks.Values.SelectMany(c => c.Sessions.Select(x => x.JobId)), ct);

        // A job id with no doc row counts as out of scope.
        bool jobInScope(Guid jobId) =>
            jobs.TryGetValue(jobId, out var job) && InScope(job.BranchId, allBranches, allowedBranchIds);

        // spans holds the earliest start and latest end of in-scope sessions per day and
        // technician. worked holds the segment hours for the same key.
        var spans = new Dictionary<(DateOnly Date, Guid TechnicianId), (DateTimeOffset First, DateTimeOffset Last)>();
        var worked = new Dictionary<(DateOnly Date, Guid TechnicianId), decimal>();
        foreach (var c in clocks.Values)
        {
            foreach (var session in c.Sessions.Where(x => jobInScope(x.JobId)))
            {
                // An open session ends at clock.AsOf, and a session whose end is not after its
                // start is skipped.
                var end = session.End ?? clock.AsOf;
                if (end <= session.Start)
                {
                    continue;
                }

                // The loop walks each local date the session touches and clips the session to that
                // day's UTC bounds. For example, a session from 22:00 to 02:00 gives 22:00 to
                // 24:00 on the first day and 00:00 to 02:00 on the second.
                for (var day = clock.LocalDate(session.Start); day <= clock.LocalDate(end); day = day.AddDays(1))
                {
                    if (day < from || day > to)
                    {
                        continue;
                    }

                    var (dayStart, dayEnd) = clock.DayBoundsUtc(day);
                    var first = session.Start > dayStart ? session.Start : dayStart;
                    var last = end < dayEnd ? end : dayEnd;
                    // A session ending exactly at midnight still reaches the next date in the
                    // loop, but its clipped range is empty, so it adds nothing there.
                    if (last <= first)
                    {
                        continue;
                    }

                    var key = (day, c.TechnicianId);
                    // The span widens to the earliest start and latest end, so gaps between
                    // sessions on the same day count as presence.
                    spans[key] = spans.TryGetValue(key, out var span)
                        ? (span.First < first ? span.First : first, span.Last > last ? span.Last : last)
                        : (first, last);
                }
            }

            // Worked hours come from the segments rather than the sessions, split by local date
            // and limited to the range.
            foreach (var segment in c.Segments.Where(x => jobInScope(x.JobId)))
            {
                foreach (var (date, hours) in WorkTime.SplitByDate(segment, clock))
                {
                    if (date >= from && date <= to)
                    {
                        worked[(date, c.TechnicianId)] = worked.GetValueOrDefault((date, c.TechnicianId)) + hours;
                    }
                }
            }
        }

        // A row is produced only for keys that have a span. Presence is the first-to-last span,
        // next to the worked hours, ordered by date and then technician id.
        return spans
            .Select(kv => new WorkPresenceRow(kv.Key.Date, kv.Key.TechnicianId,
                WorkTime.Hours(kv.Value.First, kv.Value.Last), worked.GetValueOrDefault(kv.Key)))
            .OrderBy(r => r.Date)
            .ThenBy(r => r.TechnicianId)
            .ToList();
    }

    // jobs with a live LINE_DONE event in [start, end)
    internal static async Task<Guid[]> JobsWithDoneLinesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken ct)
    {
        // Any live LINE_DONE in the half-open range qualifies, even if a later LINE_REOPEN has
        // reopened the line. Both bounds are converted to UTC.
        var ids = await conn.QueryAsync<Guid>(new CommandDefinition("""
            SELECT DISTINCT e.garage_job_id FROM garage_work_event e
            WHERE e.company_id = @CompanyId AND e.kind = 'LINE_DONE' AND NOT e.is_deleted AND e.kind <> 'VOID' AND NOT EXISTS (SELECT 1 FROM garage_work_event v WHERE v.voids_id = e.id AND v.kind = 'VOID' AND NOT v.is_deleted)
              AND e.occurred_at >= @Start AND e.occurred_at < @End
            """,
            new { CompanyId = companyId, Start = start.ToUniversalTime(), End = end.ToUniversalTime() },
            tx, cancellationToken: ct));
        return ids.ToArray();
    }

    internal static async Task<WorkTimesheetDto> TimesheetAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        GarageClock clock,
        DateOnly from,
        DateOnly to,
        Guid? technicianId,
        bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds,
        CancellationToken ct)
    {
        // The rows are already filtered by branch scope and sorted by HoursAsync, and the
        // timesheet keeps that order.
        var rows = await HoursAsync(conn, tx, companyId, clock, from, to, technicianId, allBranches, allowedBranchIds, ct);
        // Labels are looked up for every job on the sheet. Rows without a line key get no label.
        var labels = await LineLabelsAsync(conn, tx, companyId, rows.Select(r => r.JobId), ct);
        // Each row's hours are rounded on their own, with dates written as yyyy-MM-dd.
        var sheetRows = rows.Select(r => new WorkTimesheetRowDto(
                r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.TechnicianId, r.TechnicianName, r.JobId, r.JobNo, r.LineKey,
                r.LineKey is { } lineKey ? labels.GetValueOrDefault((r.JobId, lineKey)) : null,
                WorkTime.Round(r.Hours), r.HasManual))
            .ToList();
        // The total adds up the rounded row hours, so it matches the visible rows rather than a
        // rounding of the raw total.
        return new WorkTimesheetDto(
            from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            sheetRows, sheetRows.Sum(x => x.Hours));
    }
}
