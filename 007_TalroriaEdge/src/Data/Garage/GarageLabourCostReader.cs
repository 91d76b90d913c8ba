using Dapper;
using Npgsql;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Data.Garage;

/// <summary>Per-job labour for the cost view and the read models that embed it
/// (job totals, the job list and reminders) as a best estimate — the same
/// <see cref="WorkTime.CurrentAssignments"/> and technician rate as
/// <see cref="GarageWorkActions.FinalizeLabourCostsAsync"/> post once the job
/// is closed. Parts are 0 here: their locked catalogue cost is
/// only read at finalization. No rows are created or changed.
///
/// <para><see cref="JobLabourCost"/> owns the derivation: hours/rate/default
/// fallback, the two labour sources (lines first, clocks as the fallback) and
/// the per-job mixing rule. This reader only supplies the inputs — billable
/// labour lines (one per line key), technician rates and a clock replay up to
/// <paramref name="now"/> — so the editor, the job totals and the job close
/// can never diverge. <paramref name="clockInstalled"/> gates
/// every read that hits the clock tables; without them a job has no
/// assignments, clock time or technician rates.</para>
/// </summary>
internal static class GarageLabourCostReader
{
    /// <summary>Job id → derived <see cref="JobLabourResult"/>. Every distinct
    /// requested job gets an entry.</summary>
    public static async Task<IReadOnlyDictionary<Guid, JobLabourResult>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IReadOnlyCollection<Guid> jobIds, DateTimeOffset now, CancellationToken ct,
        bool clockInstalled = true)
    {
        // Duplicate job ids collapse here, and an empty request returns an empty map without
        // querying.
        var ids = jobIds.Distinct().ToArray();
        var result = new Dictionary<Guid, JobLabourResult>();
        if (ids.Length == 0) return result;

        // Rounding precision comes from the company's base currency; a missing currency row falls
        // back to 2 decimals.
        var decimals = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(cur.decimals, 2)::int FROM company c LEFT JOIN currency cur ON cur.code = c.base_currency WHERE c.id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));

        var states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, ids, ct);
        // Item ids are collected across all jobs so item types, subwork flags and standard hours
        // load in one query. Lines without an item skip the lookup.
        var lineItems = states.Values.SelectMany(s => s).Where(s => s.Line.ItemId.HasValue).Select(s => s.Line.ItemId!.Value).Distinct().ToArray();
        var items = lineItems.Length == 0
            ? new Dictionary<Guid, ItemRow>()
            : (await conn.QueryAsync<ItemRow>(new CommandDefinition(
                $"""
                SELECT i.id AS Id, i.item_type AS ItemType, COALESCE({JobDocumentsReader.IsSubworkItemSql("i", "g")}, false) AS IsSubwork,
                       CASE WHEN jsonb_typeof(i.extra->'garage'->'stdHours') = 'number'
                            THEN (i.extra->'garage'->>'stdHours')::numeric END AS StandardHours
                FROM item i LEFT JOIN item_group g ON g.id = i.group_id
                WHERE i.company_id = @CompanyId AND i.id = ANY(@Ids)
                """, new { CompanyId = companyId, Ids = lineItems }, tx, cancellationToken: ct)))
            .ToDictionary(r => r.Id);

        ItemRow? ItemOf(ServiceLineState s) =>
            s.Line.ItemId is { } itemId ? items.GetValueOrDefault(itemId) : null;

        // Live work events per job feed the best-estimate assignment snapshot.
        var events = clockInstalled
            ? (await GarageWorkReader.JobEventsAsync(conn, tx, companyId, ids, ct))
                .GroupBy(e => e.JobId).ToDictionary(g => g.Key, g => WorkTime.Live(g))
            : new Dictionary<Guid, List<WorkEvent>>();

        // The replay is cut at now, so an open clock segment counts its time up to now. Calling
        // again later gives a larger figure.
        var clocks = clockInstalled
            ? WorkTime.ReplayAll(await GarageWorkReader.ClockEventsForJobsAsync(conn, tx, companyId, ids, ct), now)
            : new Dictionary<Guid, TechnicianClock>();

        // All technicians of the company are loaded, not only those on these jobs. A technician
        // missing here has no rate, so the derivation's fallback decides that line's cost.
        var rates = clockInstalled
            ? (await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct)).ToDictionary(t => t.Id, t => t.CostRate)
            : new Dictionary<Guid, decimal?>();
        var cfg = await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct);

        foreach (var jobId in ids)
        {
            // A job with no live work events has no assignments. Its lines still count, with no
            // assignees.
            var assigned = WorkTime.CurrentAssignments(events.GetValueOrDefault(jobId) ?? []);
            // Only billable lines count, and only the first state per line key is kept, so a line
            // that appears more than once is priced once.
            var lines = (states.GetValueOrDefault(jobId) ?? [])
                .Where(s => s.Billable)
                .GroupBy(s => s.Line.LineKey)
                .Select(g => g.First())
                .Where(s =>
                {
                    var item = ItemOf(s);
                    // A line with no item row falls back to its own item type, then to SERVICE.
                    // Without an item row it is never treated as subwork, so it stays labour only
                    // if the type alone says so.
                    return JobCostView.CategoryOf(item?.ItemType ?? s.Line.ItemType ?? "SERVICE",
                                                  item?.IsSubwork ?? false) == "LABOUR";
                })
                .Select(s => new LabourLine(
                    s.Line.LineKey, s.Line.Qty, s.Line.UomCode,
                    ItemOf(s)?.StandardHours,
                    assigned.Where(a => a.Key.LineKey == s.Line.LineKey)
                            .OrderBy(a => a.Key.TechnicianId)
                            .Select(a => new LabourAssignee(a.Key.TechnicianId, a.Value.EstHours))
                            .ToList()))
                .ToList();

            // The clocked technician time for this job, per technician and
            // line; active segments are cut at now by the replay.
            var parts = clocks.Values.SelectMany(c => c.Segments).Where(s => s.JobId == jobId)
                .GroupBy(s => (s.TechnicianId, s.LineKey))
                .Select(g => new LabourClockPart(g.Key.TechnicianId, g.Key.LineKey,
                    g.Sum(WorkTime.Hours)))
                .ToList();

            // Jobs with no labour lines and no clocked time get the shared empty result instead of
            // an estimate, so every requested job still has an entry.
            result[jobId] = lines.Count == 0 && parts.Count == 0
                ? JobLabourCost.None
                : JobLabourCost.Estimate(new JobLabourInput(lines, parts, rates, cfg.StandardLabourCost), decimals);
        }
        return result;
    }

    /// <summary>
    /// Standard hours stay null unless the stored value is a JSON number, so text or missing values
    /// never reach the derivation.
    /// </summary>
    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public string ItemType { get; set; } = "";
        public bool IsSubwork { get; set; }
        public decimal? StandardHours { get; set; }
    }
}
