using System.Data;
using Dapper;
using Talroria.Edge.Data.Garage;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>The workshop's facts for one window, loaded once and fed to the pure domain
/// aggregators.</summary>
public static class GarageWorkSetReader
{
    /// <summary>Job-card headers for one window, oldest completion first. Only submitted or
    /// amended cards count. One round trip: metadata, the completing transition, the vehicle.</summary>
    public static async Task<IReadOnlyList<WorkJob>> CompletedJobsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, GarageClock clock,
        DateOnly from, DateOnly to, string? make, Guid? partyId, string? bay,
        bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // A completion belongs to its workshop day's bounds: from the start of the first day
        // to the end of the last.
        var (start, _) = clock.DayBoundsUtc(from);
        var (_, end) = clock.DayBoundsUtc(to);

        const string sql =
            """
            SELECT j.id      AS JobId, j.doc_no AS DocNo, v.plate_display AS Plate, v.make AS Make, v.model AS Model,
                   j.party_id AS PartyId, p.name AS PartyName, NULLIF(btrim(j.extra->>'bay'), '') AS Bay,
                   h.completed_at AS CompletedAt
            FROM doc j
            JOIN LATERAL (SELECT max(wh.acted_at) AS completed_at FROM doc_workflow_history wh
                          WHERE wh.doc_id = j.id AND wh.to_state = 'WORK_DONE') h ON h.completed_at IS NOT NULL
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
            LEFT JOIN party p ON p.id = j.party_id
            WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
              AND h.completed_at >= @Start AND h.completed_at < @End
              AND (@AllBranches OR j.branch_id = ANY(@Allowed))
              AND (@Make::text IS NULL OR upper(v.make) = upper(@Make))
              AND (@PartyId::uuid IS NULL OR j.party_id = @PartyId::uuid)
              AND (@Bay::text IS NULL OR upper(btrim(j.extra->>'bay')) = upper(@Bay))
            ORDER BY h.completed_at, j.doc_no
            """;
        // The SQL takes the half-open range [Start, End), so a completion exactly at the end of
        // the last day falls into the next window. A card counts once, under its latest move to
        // WORK_DONE, so reopening and finishing it again shifts it to the later day.
        var rows = await conn.QueryAsync<JobRow>(new CommandDefinition(sql, new
        {
            CompanyId = companyId, Start = start.UtcDateTime, End = end.UtcDateTime,
            AllBranches = allBranches, Allowed = allowed.ToArray(), Make = make, PartyId = partyId, Bay = bay
        }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // The stored completion is UTC; the workshop day is what gets displayed.
        return rows.Select(r => new WorkJob(r.JobId, GarageWorkReader.BaseNo(r.DocNo), r.Plate, r.Make, r.Model,
                                            r.PartyId, r.PartyName, r.Bay, clock.LocalDate(new DateTimeOffset(DateTime.SpecifyKind(r.CompletedAt, DateTimeKind.Utc))))).ToList();
    }

    public static async Task<WorkSet> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, GarageReportScope scope,
        DateOnly from, DateOnly to, string? make, Guid? partyId, string? bay, Guid? technicianId,
        bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // Copied to a List so the technician slice can replace it with a filtered list.
        var jobs = (await CompletedJobsAsync(conn, tx, companyId, scope.Clock, from, to, make, partyId,
                                             bay, allBranches, allowed, ct)).ToList();
        var clockOn = scope.ClockInstalled;

        var ids = jobs.Select(j => j.JobId).ToArray();
        // The live work events of each job, only when the clock is installed.
        var events = clockOn && ids.Length > 0
            ? (await GarageWorkReader.JobEventsAsync(conn, tx, companyId, ids, ct)).GroupBy(e => e.JobId)
                .ToDictionary(g => g.Key, g => WorkTime.Live(g))
            : new Dictionary<Guid, List<WorkEvent>>();
        // Built for every job before the technician slice below prunes `jobs`.
        var assignments = ids.ToDictionary(id => id, id => (IReadOnlyDictionary<(Guid LineKey, Guid TechnicianId), WorkEvent>)WorkTime.CurrentAssignments(events.GetValueOrDefault(id) ?? []));
        // Clock segments replayed up to the report's as-of instant, kept to this window's jobs.
        var segments = clockOn && ids.Length > 0
            ? WorkTime.ReplayAll(await GarageWorkReader.ClockEventsForJobsAsync(conn, tx, companyId, ids, ct), scope.AsOf).Values
                      .SelectMany(c => c.Segments).Where(s => ids.Contains(s.JobId)).ToList()
            : [];

        // The technician slice: every job the technician clocked on or is assigned to counts whole.
        if (technicianId is { } tech)
        {
            // A job is kept when the technician has a clock segment on it or holds a current
            // assignment on any of its lines. Either one is enough, and the job then counts with
            // all its lines and other technicians.
            var mine = segments.Where(s => s.TechnicianId == tech).Select(s => s.JobId)
                               .Concat(assignments.Where(a => a.Value.Keys.Any(k => k.TechnicianId == tech)).Select(a => a.Key))
                               .ToHashSet();
            jobs = jobs.Where(j => mine.Contains(j.JobId)).ToList();
            // ids is narrowed so that approvals and labour cost load only for the kept jobs.
            // assignments keeps every job of the window, and later lookups by a kept job still
            // find an entry.
            ids = jobs.Select(j => j.JobId).ToArray();
            // Segments of the kept jobs stay, including those of other technicians, because the
            // job counts whole.
            segments = segments.Where(s => mine.Contains(s.JobId)).ToList();
        }
        var states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, ids, ct);
        // Every billable state with an item is expected to carry an ItemId here. A billable line
        // with no item is left out of this lookup and handled by the labour filter below.
        var itemIds = states.Values.SelectMany(v => v).Where(s => s.Billable && s.Line.ItemId.HasValue).Select(s => s.Line.ItemId!.Value).Distinct().ToArray();
        var items = itemIds.Length == 0 ? new Dictionary<Guid, ItemRow>()
            : (await conn.QueryAsync<ItemRow>(new CommandDefinition(
                $"""
                 SELECT i.id AS Id, i.item_type AS ItemType, COALESCE({JobDocumentsReader.IsSubworkItemSql("i", "g")}, false) AS IsSubwork,
                        CASE WHEN jsonb_typeof(i.extra->'garage'->'stdHours') = 'number' THEN (i.extra->'garage'->>'stdHours')::numeric END AS StandardHours
                 FROM item i LEFT JOIN item_group g ON g.id = i.group_id
                 WHERE i.company_id = @CompanyId AND i.id = ANY(@Ids)
                 """, new { CompanyId = companyId, Ids = itemIds }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
              .ToDictionary(r => r.Id);

        var currency = scope.Currency?.Trim();
        var lines = new List<WorkLineFact>();
        foreach (var j in jobs)
        {
            // One billable state per line key: the first one.
            var current = (states.GetValueOrDefault(j.JobId) ?? Array.Empty<ServiceLineState>())
                .Where(x => x.Billable).GroupBy(x => x.Line.LineKey).Select(g => g.First());
            foreach (var s in current)
            {
                var item = s.Line.ItemId is { } iid ? items.GetValueOrDefault(iid) : null;
                // Lines with no item row fall back to the line's own item type and then to
                // SERVICE, and count as not subwork. Only lines whose category is LABOUR go any
                // further.
                if (JobCostView.CategoryOf(item?.ItemType ?? s.Line.ItemType ?? "SERVICE", item?.IsSubwork ?? false)
                    != "LABOUR")
                    continue;
                // The line's sold hours, split across the technicians assigned to it.
                var assigned = assignments[j.JobId].Where(a => a.Key.LineKey == s.Line.LineKey)
                                                             .Select(a => (a.Key.TechnicianId, a.Value.EstHours)).ToList();
                // The sold figure is the sum of the per-technician split. It may differ from
                // stated, which comes from quantity and the item's standard hours.
                var soldByTech = GarageProductivity.SoldByTechnician(s.Line.Qty, s.Line.UomCode, assigned);
                var sold = soldByTech.Values.Sum();
                // The line's stated hours, from its quantity and the item's standard hours.
                var stated = JobLabourCost.LineHours(new LabourLine(s.Line.LineKey, s.Line.Qty, s.Line.UomCode,
                    item?.StandardHours, []));
                // Only a line in the company's currency (or with none) is comparable.
                var comparable = string.IsNullOrWhiteSpace(s.Line.Currency) || string.Equals(s.Line.Currency.Trim(), currency, StringComparison.OrdinalIgnoreCase);
                // The amount is net of VAT, for example a line total of 120 with 20 VAT gives 100.
                // comparable is set when the line has no currency or the same one as the scope
                // after trimming, ignoring case. The scope currency may be null, and then only
                // lines without a currency compare.
                lines.Add(new WorkLineFact(j.JobId, s.Line.LineKey, GarageWorkReader.BaseNo(s.Line.DocNo), s.Line.ItemId,
                    s.Line.ItemCode, s.Line.ItemName ?? s.Line.DisplayDescription, s.Line.DisplayDescription,
                    s.Line.Qty, s.Line.UomCode, sold, stated, s.Line.LineTotal - s.Line.VatAmt, comparable));
            }
        }

        // All technicians; skipped when the clock never ran.
        var techs = clockOn ? await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct) : [];
        // Labour cost per job, as of the report's instant.
        var labour = await GarageLabourCostReader.LoadAsync(conn, tx, companyId, ids,
                scope.AsOf, ct, clockOn);
        // Read once per load; the company setting applies to every job in the set.
        var standard = (await GarageWorkshopSettings.ReadAsync(conn, tx, companyId,
                ct)).StandardLabourCost;

        // Name and cost rate maps are both keyed by technician id. A repeated id would make
        // ToDictionary throw. With the clock off, both maps are empty.
        return new WorkSet(jobs, lines, segments, assignments,
            techs.ToDictionary(t => t.Id, t => t.Name),
            techs.ToDictionary(t => t.Id, t => t.CostRate),
            standard, labour, clockOn);
    }

    /// <summary>
    /// Dapper fills these by column alias, so property names must match the AS names in the query.
    /// </summary>
    private sealed class JobRow
    {
        public Guid JobId { get; set; }
        public string DocNo { get; set; } = "";
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? Bay { get; set; }
        /// <summary>
        /// Read back without a reliable kind, so the mapping above marks it UTC before turning it
        /// into the workshop day.
        /// </summary>
        public DateTime CompletedAt { get; set; }
    }

    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public string ItemType { get; set; } = "";
        public bool IsSubwork { get; set; }
        /// <summary>
        /// Null when stdHours in extra is missing or not a JSON number.
        /// </summary>
        public decimal? StandardHours { get; set; }
    }
}
