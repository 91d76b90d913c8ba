using Dapper;
using Npgsql;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Who used the garage's own consumables, read back off the move that already exists: <c>doc.ADJ</c>
/// with <c>extra.garageKind</c> of <c>CONSUMABLE</c> or <c>WORKSHOP_USE</c>, against a job or
/// against the branch. Nothing here writes, and the figure is as recorded rather than recomputed:
/// <c>cost</c> is what was stored, negated from the ledger.
/// </summary>
public static class GarageConsumablesUsage
{
    public const string ByJob = "job";
    public const string ByTechnician = "technician";
    public const string ByItem = "item";
    public const string ByMonth = "month";

    /// <summary>
    /// Any other groupBy value falls through to the month grouping in Build.
    /// </summary>
    public static readonly string[] Groups = [ByJob, ByTechnician, ByItem, ByMonth];

    public const string SourceAll = "ALL";
    public const string SourceJobs = "JOBS";
    public const string SourceWorkshop = "WORKSHOP";

    /// <summary>Wire value for "no job, the branch's own stock". The group's <c>Label</c> carries
    /// <c>workshopLabel</c>.</summary>
    public const string NoJob = "workshop";

    /// <summary>Wire value for a move with no lead technician: no linked job, or a job with no
    /// lead. The group's <c>Label</c> carries <c>noTechnicianLabel</c>.</summary>
    public const string NoTechnician = "none";

    /// <summary>
    /// allBranches bypasses allowedBranchIds entirely; with it false and an empty list, no rows
    /// come back.
    /// </summary>
    public static async Task<IReadOnlyList<ConsumableMove>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, DateOnly from, DateOnly to,
        string source, string? itemCode, Guid? technicianId,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // Qty is out minus in and Cost negates value_delta, so a consumption of 3 units whose
        // ledger value fell by 12.00 reads as Qty 3, Cost 12.00. The ORDER BY keeps moves in date
        // and document order.
        const string sql = """
            SELECT d.id AS DocId, d.garage_job_id AS JobId, jc.doc_no AS JobNo, v.plate_display AS Plate,
                   to_char(d.doc_date, 'YYYY-MM') AS Month, s.item_id AS ItemId, i.code AS ItemCode, i.name AS ItemName, u.code AS Uom,
                   s.qty_out - s.qty_in AS Qty, -s.value_delta AS Cost
            FROM stock_ledger s
            JOIN doc d ON d.id = s.doc_id
            JOIN item i ON i.id = s.item_id
            LEFT JOIN uom u ON u.id = i.base_uom
            LEFT JOIN doc jc ON jc.id = d.garage_job_id
            LEFT JOIN garage_vehicle v ON v.id = jc.garage_vehicle_id
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_type = 'ADJ' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND d.extra->>'garageKind' IN ('CONSUMABLE', 'WORKSHOP_USE')
              AND d.doc_date BETWEEN @From AND @To
              AND (@Source = 'ALL' OR (@Source = 'JOBS' AND d.garage_job_id IS NOT NULL) OR (@Source = 'WORKSHOP' AND d.garage_job_id IS NULL))
              AND (@ItemCode::text IS NULL OR upper(i.code) = upper(@ItemCode::text))
              AND (@AllBranches OR d.branch_id = ANY(@Allowed))
            ORDER BY d.doc_date, d.doc_no, s.row_version
            """;
        // A blank or whitespace item code becomes null so the query skips the item filter;
        // otherwise the code is trimmed and compared case-insensitively.
        var cmd = new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = from,
            To = to,
            Source = source,
            ItemCode = string.IsNullOrWhiteSpace(itemCode) ? null : itemCode.Trim(),
            AllBranches = allBranches,
            Allowed = allowedBranchIds.ToArray()
        }, tx, cancellationToken: ct, flags: CommandFlags.Buffered);
        var moves = (await conn.QueryAsync<ConsumableMove>(cmd)).AsList();

        // The lead technician is read once for all the jobs involved. A move to no job, or a job
        // with no lead, keeps a null name rather than inventing one.
        var leads = await GarageWorkReader.LeadTechniciansAsync(
            conn, tx, companyId, [.. moves.Where(m => m.JobId.HasValue).Select(m => m.JobId!.Value).Distinct()], ct);
        foreach (var m in moves)
        {
            // Only a job found among the leads sets a technician; moves to no job, or to a job
            // with no lead, keep a null technician.
            if (m.JobId is { } jobId && leads.TryGetValue(jobId, out var lead))
            {
                m.TechnicianId = lead.Item1;
                m.TechnicianName = lead.Item2;
            }
        }

        // The technician filter runs after the lead lookup because the technician is not in the
        // query; a move with no lead never matches a given technician.
        return moves.Where(m => !technicianId.HasValue || m.TechnicianId == technicianId).ToList();
    }

    /// <summary>One row per distinct group key, with the number of distinct jobs, the number of
    /// distinct moves and the summed cost; the quantity only when grouping by item.
    /// <see cref="NoJob"/> and <see cref="NoTechnician"/> are the buckets for moves with no job
    /// and for moves with no lead technician.</summary>
    public static IReadOnlyList<ConsumableGroup> Build(
        IReadOnlyList<ConsumableMove> moves, string groupBy, string workshopLabel, string noTechnicianLabel)
        => moves
            .GroupBy(m => groupBy switch
            {
                ByJob => m.JobId is { } id ? (id.ToString(), m.JobNo + (string.IsNullOrWhiteSpace(m.Plate) ? "" : " · " + m.Plate), (string?)null, (string?)null)
                    : (NoJob, workshopLabel, null, null),
                ByTechnician => m.TechnicianId is { } id ? (id.ToString(), m.TechnicianName ?? "?", null, null)
                    : (NoTechnician, noTechnicianLabel, null, null),
                ByItem => (m.ItemId.ToString(), m.ItemName, m.ItemCode, m.Uom),
                _ => (m.Month, m.Month, null, null)
            })
            .Select(g => new ConsumableGroup(g.Key.Item1, g.Key.Item2, g.Key.Item3, g.Key.Item4,
                groupBy == ByItem ? g.Sum(x => x.Qty) : null,
                g.Where(x => x.JobId.HasValue).Select(x => x.JobId).Distinct().Count(),
                g.Select(x => x.DocId).Distinct().Count(),
                g.Sum(x => x.Cost)))
            .OrderBy(r => groupBy == ByMonth ? decimal.Zero : -r.Cost)
            .ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Jobs and moves are counted distinct, so a document with several ledger rows counts once
    /// while its cost is summed across all rows.
    /// </summary>
    public static ConsumableGroup Total(IReadOnlyList<ConsumableMove> moves, string label) => new(
        "TOTAL", label, null, null, null,
        moves.Where(m => m.JobId is not null).Select(m => m.JobId).Distinct().Count(),
        moves.Select(m => m.DocId).Distinct().Count(),
        moves.Sum(m => m.Cost));
}
