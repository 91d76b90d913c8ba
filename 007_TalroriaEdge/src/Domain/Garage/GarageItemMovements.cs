using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Item movements and the two movement reports, read from the stock ledger. A period's
/// movements are the signed qty_in/qty_out rows with the ledger's running balance and
/// cost beside them. A reversing entry is shown with its sign and attributed to the job
/// it belongs to, so a cancelled issue cannot inflate either report.
/// </summary>
public static class GarageItemMovements
{
    /// <summary>The doc types whose stock rows count as part use.</summary>
    public static readonly IReadOnlyList<string> UseTypes = ["SI", "DN", "POS", "ADJ", "SR"];

    public const string Fast = "FAST";
    public const string Moving = "MOVING";
    public const string Slow = "SLOW";
    public const string Dead = "DEAD";

    /// <summary>The default classification window in days.</summary>
    public const int DefaultDeadDays = 90;

    /// <summary>
    /// The job a stock movement is attributed to: the job on the document itself, on an
    /// issue note the first job card it was raised from, otherwise the job of the job
    /// centre named on the line, and NULL when none applies. Shared by the reports so
    /// they attribute movements alike.
    /// </summary>
    private const string JobOfMovement = """
        COALESCE(d.garage_job_id,
                 CASE WHEN d.doc_type = 'SI' THEN (SELECT bl.source_doc_id FROM doc_source_link bl
                                                   JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted
                                                   WHERE bl.doc_id = d.id AND NOT bl.is_deleted ORDER BY bl.source_doc_id LIMIT 1) END,
                 (SELECT c.garage_job_id FROM job_center c
                  WHERE c.company_id = d.company_id AND c.code = l.extra->>'jobCenterCode' AND c.garage_job_id IS NOT NULL
                  ORDER BY c.is_deleted, c.updated_at DESC LIMIT 1))
        """;

    /// <summary>
    /// Text that parses as a Guid is matched only as an id, and the code branch is turned off, so
    /// such a text never matches by code. Otherwise the code is matched ignoring case, and ordering
    /// by id picks one row when codes collide.
    /// </summary>
    public static Task<Guid?> ItemIdAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string idOrCode, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM item WHERE company_id = @CompanyId AND NOT is_deleted
              AND (id = @Id::uuid OR (@Id::uuid IS NULL AND upper(code) = upper(@Code)))
            ORDER BY id LIMIT 1
            """, new { CompanyId = companyId, Id = Guid.TryParse(idOrCode, out var id) ? id : (Guid?)null, Code = idOrCode }, tx, cancellationToken: ct));

    /// <summary>
    /// The stock rows dated within [from..to], optionally of one item and narrowed by a
    /// search over item, document, job and plate, in ledger order and capped at limit.
    /// </summary>
    public static async Task<List<ItemMovement>> MovementsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly from, DateOnly to,
        Guid? itemId, string? q, bool allBranches, IReadOnlyCollection<Guid> allowed, int limit, CancellationToken ct)
    {
        // The search filter is applied after the CTE because job number and plate exist only once
        // the attributed job is joined. The order by doc_date, posted_at and id keeps running
        // balances in ledger sequence, and id breaks ties so LIMIT cuts in the same place each
        // time. Rows without a branch are shown even when branches are restricted.
        var rows = await conn.QueryAsync<MovementRow>(new CommandDefinition($"""
            WITH m AS (
              SELECT s.id, d.doc_date, s.posted_at, s.item_id, i.code AS item_code, i.name AS item_name, w.code AS warehouse,
                     d.id AS doc_id, d.doc_type, d.doc_no, p.name AS party_name, s.qty_in, s.qty_out, s.balance_qty, s.rate, s.value_delta,
                     s.is_reversal, {JobOfMovement} AS job_id
              FROM stock_ledger s
              JOIN doc d ON d.id = s.doc_id
              JOIN item i ON i.id = s.item_id
              LEFT JOIN warehouse w ON w.id = s.warehouse_id
              LEFT JOIN doc_line l ON l.id = s.doc_line_id
              LEFT JOIN party p ON p.id = d.party_id
              WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date >= @FromDay::date AND d.doc_date <= @ToDay::date
                AND (@ItemId::uuid IS NULL OR s.item_id = @ItemId::uuid)
                AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Allowed))
            )
            SELECT m.id AS LedgerId, m.doc_date AS DocDate, m.posted_at AS PostedAt, m.item_id AS ItemId, m.item_code AS ItemCode, m.item_name AS ItemName,
                   m.warehouse AS Warehouse, m.doc_id AS DocId, m.doc_type AS DocType, m.doc_no AS DocNo, m.party_name AS PartyName,
                   m.qty_in AS QtyIn, m.qty_out AS QtyOut, m.balance_qty AS QtyBalance, m.rate AS CostRate, m.value_delta AS CostValue,
                   m.is_reversal AS IsReversal, m.job_id AS JobId, j.doc_no AS JobNo, v.plate_display AS Plate
            FROM m
            LEFT JOIN doc j ON j.id = m.job_id
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
            WHERE (@Q::text IS NULL OR upper(m.item_code) LIKE @QLike ESCAPE '\' OR upper(m.item_name) LIKE @QLike ESCAPE '\'
                   OR upper(m.doc_no) LIKE @QLike ESCAPE '\' OR upper(COALESCE(v.plate_display, '')) LIKE @QLike ESCAPE '\'
                   OR upper(COALESCE(j.doc_no, '')) LIKE @QLike ESCAPE '\')
            ORDER BY m.doc_date, m.posted_at, m.id
            LIMIT @Limit
            """, new
        {
            CompanyId = companyId, FromDay = Day(from), ToDay = Day(to), ItemId = itemId, AllBranches = allBranches, Allowed = allowed.ToArray(),
            Q = q, QLike = q == null ? null : "%" + Api.Garage.GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%", Limit = limit,
        }, tx, cancellationToken: ct));

        // Document and job numbers are reduced with BaseNo before they are shown.
        return rows.Select(r => new ItemMovement(r.LedgerId, DateOnly.FromDateTime(r.DocDate), Utc(r.PostedAt), r.ItemId, r.ItemCode, r.ItemName, r.Warehouse,
            r.DocId, r.DocType, GarageWorkReader.BaseNo(r.DocNo), r.PartyName, r.QtyIn, r.QtyOut, r.QtyBalance, r.CostRate, r.CostValue, r.IsReversal,
            r.JobId, r.JobNo is null ? null : GarageWorkReader.BaseNo(r.JobNo), r.Plate)).ToList();
    }

    /// <summary>
    /// Rank a classification period's use: by descending use, the top 20% of used items
    /// (rounded up) are FAST and the rest MOVING; an item without use in the period is
    /// SLOW while its last use is within deadDays of the period end and DEAD otherwise.
    /// Pure over the period rows: (item, code, name, brand, used, jobs, lastUsedOn,
    /// lastMovedOn, onHand, valueOnHand). Returns the items that were used or hold stock:
    /// used items by rank first, then the rest with DEAD last, each by code.
    /// </summary>
    public static List<ItemMover> Classify(IReadOnlyList<(Guid ItemId, string ItemCode, string ItemName, string? Brand, decimal Used, int Jobs, DateOnly? LastUsedOn, DateOnly? LastMovedOn, decimal OnHand, decimal ValueOnHand)> items, DateOnly periodEnd, int deadDays)
    {
        // Only positive net use is ranked. Items tied on use are split by ordinal code, so the
        // FAST cut-off is stable from run to run.
        var ranked = items.Where(i => i.Used > 0).OrderByDescending(i => i.Used).ThenBy(i => i.ItemCode, StringComparer.Ordinal).ToList();
        // Ceiling of 20% means any non-empty ranking has at least one FAST item. For example, 7
        // used items give ceil(1.4) = 2 FAST and 5 MOVING, and 10 give exactly 2.
        var fastCount = ranked.Count == 0 ? 0 : (int)Math.Ceiling(ranked.Count * 0.2m); // ranked.Count >= 1 is guarded by the outer ternary.
        var rank = ranked.Select((i, n) => (i.ItemId, n + 1)).ToDictionary(x => x.ItemId, x => x.Item2);
        // For example, periodEnd 2024-03-31 with deadDays 90 gives 2024-01-01. A last use on that
        // day still counts as SLOW.
        var deadSince = periodEnd.AddDays(-deadDays);
        return items.Select(i =>
        {
            var itemRank = rank.GetValueOrDefault(i.ItemId);
            // Only used items have a rank above 0, because an unused item gets 0 from
            // GetValueOrDefault. An unused item is SLOW when its last use is on or after periodEnd
            // minus deadDays, and DEAD when it is older or there is none. Because last use is
            // drawn from all dates up to the period end, an item unused in the period can still be
            // SLOW.
            var moverClass = itemRank > 0 ? (itemRank <= fastCount ? Fast : Moving) : i.LastUsedOn is { } lastUse && lastUse >= deadSince ? Slow : Dead;
            return new ItemMover(i.ItemId, i.ItemCode, i.ItemName, i.Brand, i.Used, i.Jobs, i.LastUsedOn, i.LastMovedOn, i.OnHand, i.ValueOnHand, moverClass, itemRank);
        })
        .Where(m => m.Rank > 0 || m.QtyOnHand > 0)
        .OrderBy(m => m.Rank > 0 ? 0 : 1).ThenBy(m => m.Rank).ThenBy(m => m.MoverClass == Dead)
        .ThenBy(m => m.ItemCode, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The movers report over [from..to]: every part's use in the period and its date of
    /// last use, stock in hand with the date of its newest movement, and the class from
    /// <see cref="Classify"/>.
    /// </summary>
    public static async Task<List<ItemMover>> MoversAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly from, DateOnly to, int deadDays,
        bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // The use CTE has no lower date bound. This lets last_use find a last use from before the
        // period, which SLOW/DEAD needs. The period's totals re-apply FromDay. Use is qty_out
        // minus qty_in, so a reversing row subtracts from the use it cancels. The hand CTE ignores
        // the date range and branch filter: on hand is the newest row per item and warehouse now,
        // summed over warehouses.
        var rows = await conn.QueryAsync<MoverRow>(new CommandDefinition($"""
            WITH use AS (
              SELECT s.item_id, d.doc_date AS day, s.qty_out - s.qty_in AS qty, {JobOfMovement} AS job_id
              FROM stock_ledger s JOIN doc d ON d.id = s.doc_id LEFT JOIN doc_line l ON l.id = s.doc_line_id
              WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_type = ANY(@UseTypes) AND d.doc_date <= @ToDay::date
                AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Allowed))
            ), period AS (
              SELECT item_id, SUM(qty) AS used, count(DISTINCT job_id)::int AS jobs FROM use WHERE day >= @FromDay::date GROUP BY item_id
            ), last_use AS (
              SELECT item_id, max(day) AS last_used_on FROM use WHERE qty > 0 GROUP BY item_id
            ), hand AS (
              -- on hand NOW: the newest ledger row of each store (the ledger's own running balance)
              SELECT x.item_id, SUM(x.balance_qty) AS on_hand, SUM(x.balance_value) AS value_on_hand, max(x.doc_date) AS last_moved_on
              FROM (SELECT DISTINCT ON (s.item_id, s.warehouse_id) s.item_id, s.balance_qty, s.balance_value, md.doc_date
                    FROM stock_ledger s JOIN doc md ON md.id = s.doc_id
                    WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                    ORDER BY s.item_id, s.warehouse_id, s.posted_at DESC, s.row_version DESC) x
              GROUP BY x.item_id
            )
            SELECT i.id AS ItemId, i.code AS Code, i.name AS Name, b.name AS Brand, COALESCE(p.used, 0) AS Used, COALESCE(p.jobs, 0) AS Jobs,
                   lu.last_used_on AS LastUsedOn, h.last_moved_on AS LastMovedOn, COALESCE(h.on_hand, 0) AS OnHand,
                   COALESCE(h.value_on_hand, 0) AS ValueOnHand
            FROM item i
            LEFT JOIN item_brand b ON b.id = i.brand_id
            LEFT JOIN period p ON p.item_id = i.id
            LEFT JOIN last_use lu ON lu.item_id = i.id
            LEFT JOIN hand h ON h.item_id = i.id
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND (COALESCE(p.used, 0) > 0 OR COALESCE(h.on_hand, 0) > 0)
            """, new { CompanyId = companyId, FromDay = Day(from), ToDay = Day(to), UseTypes = UseTypes.ToArray(), AllBranches = allBranches, Allowed = allowed.ToArray() }, tx, cancellationToken: ct));

        // The date columns arrive as DateTime and only the date part is kept. A null means the
        // item has no use or no ledger row.
        var items = rows.Select(r => (r.ItemId, r.Code, r.Name, r.Brand, r.Used, r.Jobs, r.LastUsedOn is null ? (DateOnly?)null : DateOnly.FromDateTime(r.LastUsedOn.Value),
            r.LastMovedOn is null ? (DateOnly?)null : DateOnly.FromDateTime(r.LastMovedOn.Value), r.OnHand, r.ValueOnHand)).ToList();
        // The period end is what deadDays counts back from, not today.
        return Classify(items, to, deadDays);
    }

    /// <summary>
    /// The by-vehicle report: part use in [from..to] charged to job cards, per vehicle make
    /// and model (optionally one make), ranked by <see cref="Rank"/>. Each part is flagged
    /// when its own vehicle tags already name the make or make|model.
    /// </summary>
    public static async Task<List<PartByVehicle>> ByVehicleAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly from, DateOnly to,
        string? make, int top, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // Use is netted within [from..to] and counted only when its attributed job is a JC with a
        // vehicle that has a non-blank make. A blank model becomes NULL, so it groups with a
        // missing model. HAVING drops parts whose reversals cancel all their use. The tags JSON
        // text is part of the grouping only so it can be selected alongside.
        var rows = await conn.QueryAsync<VehicleRow>(new CommandDefinition($"""
            WITH use AS (
              SELECT s.item_id, s.qty_out - s.qty_in AS qty, {JobOfMovement} AS job_id
              FROM stock_ledger s JOIN doc d ON d.id = s.doc_id LEFT JOIN doc_line l ON l.id = s.doc_line_id
              WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_type = ANY(@UseTypes)
                AND d.doc_date >= @FromDay::date AND d.doc_date <= @ToDay::date
                AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Allowed))
            )
            SELECT btrim(v.make) AS Make, NULLIF(btrim(v.model), '') AS Model, i.id AS ItemId, i.code AS Code, i.name AS Name,
                   SUM(u.qty) AS Used, count(DISTINCT u.job_id)::int AS Jobs,
                   (i.extra->'garage'->'vehicles')::text AS TagsJson
            FROM use u
            JOIN doc j ON j.id = u.job_id AND j.doc_type = 'JC'
            JOIN garage_vehicle v ON v.id = j.garage_vehicle_id AND NULLIF(btrim(v.make), '') IS NOT NULL
            JOIN item i ON i.id = u.item_id
            WHERE (@Make::text IS NULL OR upper(btrim(v.make)) = upper(@Make::text))
            GROUP BY btrim(v.make), NULLIF(btrim(v.model), ''), i.id, i.code, i.name, (i.extra->'garage'->'vehicles')::text
            HAVING SUM(u.qty) > 0
            """, new { CompanyId = companyId, FromDay = Day(from), ToDay = Day(to), UseTypes = UseTypes.ToArray(), Make = make, AllBranches = allBranches, Allowed = allowed.ToArray() }, tx, cancellationToken: ct));

        return Rank(rows.Select(r => (r.Make, r.Model, r.ItemId, r.Code, r.Name, r.Used, r.Jobs, Tags(r.TagsJson))).ToList(), top);
    }

    /// <summary>Pure: per make and model, parts by descending use then code up to the cap.</summary>
    public static List<PartByVehicle> Rank(IReadOnlyList<(string Make, string? Model, Guid ItemId, string Code, string Name, decimal Used, int Jobs, IReadOnlyList<string> Tags)> rows, int top)
    {
        // Make and model are grouped case-insensitively, but each output row keeps the spelling
        // from its own SQL row. So "Ford" and "FORD" fall in one group of up to top parts. Rank
        // numbers restart at 1 in every group. A part is flagged when a tag equals the make, or
        // "make|model" when a model is present, ignoring case.
        return rows.GroupBy(r => (r.Make.ToUpperInvariant(), r.Model?.ToUpperInvariant())).OrderBy(g => g.Key.Item1, StringComparer.Ordinal).ThenBy(g => g.Key.Item2 ?? "", StringComparer.Ordinal)
            .SelectMany(g => g.OrderByDescending(r => r.Used).ThenBy(r => r.Code, StringComparer.Ordinal).Take(top).Select((r, n) => new PartByVehicle(r.Make, r.Model, r.ItemId, r.Code, r.Name, r.Used, r.Jobs, n + 1, r.Tags.Any(t => string.Equals(t, r.Make, StringComparison.OrdinalIgnoreCase) || (r.Model != null && string.Equals(t, r.Make + "|" + r.Model, StringComparison.OrdinalIgnoreCase))))))
            .ToList();
    }

    /// <summary>
    /// A null, blank or JSON-null value gives no tags, so the part is never flagged.
    /// </summary>
    private static IReadOnlyList<string> Tags(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch (JsonException) { return Array.Empty<string>(); } // corrupt tags read as untagged.
    }

    /// <summary>
    /// Ledger timestamps come back with an unspecified kind. Marking them UTC gives an offset of
    /// zero instead of the server's local offset.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Dates are sent as midnight DateTime values and cast to date in SQL, so both ends of
    /// [from..to] include the whole day.
    /// </summary>
    private static DateTime Day(DateOnly day) => day.ToDateTime(TimeOnly.MinValue);

    private sealed class MovementRow
    {
        public Guid LedgerId { get; set; }
        public DateTime DocDate { get; set; }
        public DateTime PostedAt { get; set; }
        public Guid ItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string? Warehouse { get; set; }
        public Guid DocId { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string? PartyName { get; set; }
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public decimal QtyBalance { get; set; }
        public decimal CostRate { get; set; }
        public decimal CostValue { get; set; }
        public bool IsReversal { get; set; }
        public Guid? JobId { get; set; }
        public string? JobNo { get; set; }
        public string? Plate { get; set; }
    }

    private sealed class MoverRow
    {
        public Guid ItemId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Brand { get; set; }
        public decimal Used { get; set; }
        public int Jobs { get; set; }
        public DateTime? LastUsedOn { get; set; }
        public DateTime? LastMovedOn { get; set; }
        public decimal OnHand { get; set; }
        public decimal ValueOnHand { get; set; }
    }

    private sealed class VehicleRow
    {
        public string Make { get; set; } = "";
        public string? Model { get; set; }
        public Guid ItemId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Used { get; set; }
        public int Jobs { get; set; }
        public string? TagsJson { get; set; }
    }
}
