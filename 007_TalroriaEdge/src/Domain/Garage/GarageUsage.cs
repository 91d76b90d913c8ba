/*
 * Builds and runs the garage usage report as one SQL statement. ScopeSql decides which documents
 * count and merges their sales lines and stock-ledger movements into one row set, Dim picks the
 * grouping key and label, and LoadAsync aggregates quantities, cost and sales per key under a row
 * limit that also reports truncation. TotalAsync reruns the same filter as a single total row.
 * LoadPartsAsync narrows to parts, adds unused stocked parts and enriches each item with on-hand,
 * reserved, last-sale, supplier and mover data from the loaders in the other part of this class,
 * all on the caller's connection and transaction.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Garage usage — what the shop consumes: parts, services and other lines, by item / group / month /
/// make / model / customer / supplier, for the reporting cabinet. Read from the sales lines and the
/// stock ledger of the reported garage documents.
/// </summary>
public static partial class GarageUsage
{
    /// <summary>
    /// Grouping keys accepted by Dim; any other value makes it throw.
    /// </summary>
    public const string ByItem = "item";
    public const string ByGroup = "group";
    public const string ByMonth = "month";
    public const string ByMake = "make";
    public const string ByModel = "model";
    public const string ByCustomer = "customer";
    public const string BySupplier = "supplier";
    public const string ByItemMonth = "itemmonth";
    public const string ByTotal = "total";

    /// <summary>
    /// These strings match what KindSql yields, so they can be compared with a row's Kind or passed
    /// as the Kind filter.
    /// </summary>
    public const string Part = "PART";
    public const string Service = "SERVICE";
    public const string Other = "OTHER";

    /// <summary>
    /// The "PART / SERVICE / OTHER" call. Stock item → PART, always. A non-service item, or a service
    /// flagged as sub-work (<c>{SUB}</c>), → OTHER; any other service → SERVICE.
    /// </summary>
    private const string KindSql = "CASE WHEN i.item_type = 'STOCK' THEN 'PART' WHEN i.item_type <> 'SERVICE' OR COALESCE({SUB}, false) THEN 'OTHER' ELSE 'SERVICE' END";

    /// <summary>A row's share of the total sales; null where there are no sales.</summary>
    public static decimal? ShareOfSales(decimal rowSales, decimal totalSales) =>
        totalSales > 0 ? GaragePct.One(rowSales, totalSales) : null;

    /// <summary>
    /// The source-document universe of a usage report: reported garage SIs and SRs, adjustments booked
    /// to a job, and SRs of reported invoices — with their sales lines and stock movements.
    /// </summary>
    internal static string ScopeSql(string dateClause) => $"""
        sd AS (
          SELECT d.id, d.doc_type, d.doc_date,
                 COALESCE(d.garage_job_id, {GarageSql.SiJobLink("d")}) AS job_id,
                 COALESCE(jb.garage_vehicle_id, d.garage_vehicle_id) AS vehicle_id,
                 COALESCE(d.party_id, jb.party_id) AS party_id
          FROM doc d
          LEFT JOIN doc jb ON jb.id = COALESCE(d.garage_job_id, {GarageSql.SiJobLink("d")})
          WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status <> 'DRAFT'
            {dateClause}
            AND ((d.doc_type IN ('SI', 'SR') AND {GarageSql.ReportedSiLink("d")})
                 OR (d.doc_type = 'ADJ' AND d.garage_job_id IS NOT NULL)
                 OR (d.doc_type = 'SR' AND EXISTS (SELECT 1 FROM doc ri WHERE ri.id = d.ref_doc_id AND {GarageSql.ReportedSiLink("ri")})))
            AND (@AllBranches OR d.branch_id = ANY(@Allowed))),
        sdx AS (
          SELECT sd.*, v.make, v.model, p.name AS party_name
          FROM sd LEFT JOIN garage_vehicle v ON v.id = sd.vehicle_id LEFT JOIN party p ON p.id = sd.party_id
          WHERE (@Make::text IS NULL OR upper(v.make) = upper(@Make))
            AND (@PartyId::uuid IS NULL OR sd.party_id = @PartyId::uuid)
            AND (NOT @JobFilter OR sd.job_id = ANY(@JobIds))),
        m AS (
          SELECT x.id AS doc_id, x.doc_type, x.job_id, x.doc_date, x.make, x.model, x.party_id, x.party_name, f.item_id,
                 f.qty AS sold_qty, f.net_amount AS sales, 0::numeric AS stock_qty, 0::numeric AS cost
          FROM sdx x JOIN fact_sales_line f ON f.doc_id = x.id AND NOT f.is_deleted
          UNION ALL
          SELECT x.id, x.doc_type, x.job_id, x.doc_date, x.make, x.model, x.party_id, x.party_name, s.item_id,
                 0, 0, s.qty_out - s.qty_in, -s.value_delta
          FROM sdx x JOIN stock_ledger s ON s.doc_id = x.id AND NOT s.is_deleted)
        """;

    /// <summary>
    /// Runs one aggregate query over the ScopeSql rows for the filter's date range and returns at
    /// most MaxRows rows plus a flag saying more existed. The item-group, kind and item-code
    /// filters test each merged row after the item join, so they narrow the totals rather than the
    /// set of documents.
    /// </summary>
    public static async Task<(IReadOnlyList<UsageRow> Rows, bool Truncated)> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, UsageFilter f,
        CancellationToken ct)
    {
        // Value is the grouping key and Label the display text; only the key goes into GROUP BY,
        // and the label takes one spelling per key.
        var (valueExpr, labelExpr) = Dim(f.GroupBy);
        // Per-item groupings add i.id to GROUP BY, which lets the item columns be selected; every
        // other grouping returns them as NULL.
        var byItem = f.GroupBy is ByItem or ByItemMonth;
        // KindExpr builds the kind CASE against the aliases i and g, which the FROM below
        // provides.
        var kind = KindExpr;
        // Qty takes the net stock moved for stock items and the invoiced quantity for the rest, so
        // a part that is both billed and issued is not counted twice. QtyIssued sums only
        // adjustment movements and Cost only stock items, since a sales row carries zero stock and
        // zero cost. count(DISTINCT job_id) skips null jobs. The total grouping has no GROUP BY,
        // so it always yields one row even when nothing matches, with COALESCE turning empty sums
        // into zero. Months sort chronologically by key, item-months by the month part and then
        // sales, and other groupings by sales and then label.
        var sql = $"""
            WITH {ScopeSql("AND d.doc_date BETWEEN @From::date AND @To::date")}
            SELECT {valueExpr} AS Key, {(f.GroupBy == ByTotal ? labelExpr : $"max({labelExpr})")} AS Label,
                   {(byItem ? "i.id" : "NULL::uuid")} AS ItemId, {(byItem ? "max(i.code)" : "NULL::text")} AS ItemCode, {(byItem ? "max(i.name)" : "NULL::text")} AS ItemName,
                   {(byItem ? $"max({kind})" : "NULL::text")} AS Kind, {(byItem ? "max(g.name)" : "NULL::text")} AS GroupName,
                   {(byItem ? "max(u.code)" : "NULL::text")} AS Uom,
                   COALESCE(SUM(CASE WHEN i.item_type = 'STOCK' THEN m.stock_qty ELSE m.sold_qty END), 0) AS Qty,
                   COALESCE(SUM(m.sold_qty), 0) AS QtyInvoiced,
                   COALESCE(SUM(m.stock_qty) FILTER (WHERE m.doc_type = 'ADJ'), 0) AS QtyIssued,
                   count(DISTINCT m.job_id)::int AS Jobs,
                   COALESCE(SUM(m.cost) FILTER (WHERE i.item_type = 'STOCK'), 0) AS Cost,
                   COALESCE(SUM(m.sales), 0) AS Sales,
                   COALESCE(SUM(m.sales) FILTER (WHERE i.item_type = 'STOCK'), 0) AS PartSales,
                   COALESCE(bool_or(i.item_type = 'STOCK'), false) AS HasParts,
                   {(f.GroupBy == BySupplier ? "max(sup.name)" : "NULL::text")} AS Supplier
            FROM m
            JOIN item i ON i.id = m.item_id
            LEFT JOIN item_group g ON g.id = i.group_id
            LEFT JOIN uom u ON u.id = i.base_uom
            {(f.GroupBy == BySupplier ? """
                                       LEFT JOIN LATERAL (SELECT p.id, p.name FROM doc_line pl JOIN doc pd ON pd.id = pl.doc_id AND pd.doc_type = 'PI' AND pd.status IN ('SUBMITTED','AMENDED') AND NOT pd.is_deleted
                                                          JOIN party p ON p.id = pd.party_id
                                                          WHERE pl.item_id = i.id AND NOT pl.is_deleted ORDER BY pd.doc_date DESC, pd.row_version DESC LIMIT 1) sup ON TRUE
                                       """ : "")}
            WHERE (@ItemGroup::text IS NULL OR upper(g.code) = upper(@ItemGroup))
              AND (@Kind::text IS NULL OR {kind} = @Kind)
              AND (@ItemCode::text IS NULL OR upper(i.code) = upper(@ItemCode))
            {(f.GroupBy == ByTotal ? "" : $"GROUP BY {valueExpr}{(byItem ? ", i.id" : "")}")}
            {(f.GroupBy == ByTotal ? "" : $"ORDER BY {(f.GroupBy == ByMonth ? "1" : f.GroupBy == ByItemMonth ? "left(" + valueExpr + ", 7), Sales DESC, 2" : "Sales DESC, 2")}")}
            LIMIT @Limit
            """;
        // Limit is one more than MaxRows: with MaxRows 100, a 101st row proves the list was cut.
        // An empty but non-null JobIds sets JobFilter with nothing to match, so the report comes
        // back empty.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = f.From.ToDateTime(TimeOnly.MinValue),
            To = f.To.ToDateTime(TimeOnly.MinValue),
            f.ItemGroup, f.Kind, f.ItemCode, PartyId = f.PartyId, f.Make,
            JobFilter = f.JobIds is not null,
            JobIds = (f.JobIds ?? Array.Empty<Guid>()).ToArray(), f.AllBranches, Allowed = f.Allowed.ToArray(),
            Limit = f.MaxRows + 1,
        }, tx, cancellationToken: ct))).AsList();
        // Trims the extra row, so the caller sees exactly MaxRows rows when truncated.
        var truncated = rows.Count > f.MaxRows;
        if (truncated) rows.RemoveRange(f.MaxRows, rows.Count - f.MaxRows);
        return (rows.Select(r => new UsageRow(r.Key, r.Label, r.ItemId, r.ItemCode, r.ItemName, r.Kind, r.GroupName,
            r.Uom, r.Qty, r.QtyInvoiced, r.QtyIssued, r.Jobs, r.Cost, r.Sales, r.PartSales, r.HasParts,
            null, r.Supplier)).ToList(), truncated);
    }

    /// <summary>Grand totals — the same filter, no grouping, so the caption and the total row reconcile.</summary>
    public static async Task<UsageRow?> TotalAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        UsageFilter f, CancellationToken ct)
    {
        // Only the grouping changes, so every filter matches the grouped call. With MaxRows 0 the
        // single total row is trimmed as overflow and null comes back.
        var (rows, _) = await LoadAsync(conn, tx, companyId, f with { GroupBy = ByTotal }, ct);
        return rows.FirstOrDefault();
    }

    /// <summary>The jobs a technician clocked on in the period, plus the jobs assigned to them; none without a clock.</summary>
    public static async Task<IReadOnlyCollection<Guid>> TechnicianJobIdsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, GarageReportScope scope, DateOnly from, DateOnly to, Guid technicianId, bool allBranches,
        IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // The empty list still counts as a job filter in LoadAsync, so without a clock a
        // technician's report has no rows.
        if (!scope.ClockInstalled) return Array.Empty<Guid>();
        var hours = await GarageWorkReader.HoursAsync(conn, tx, companyId, scope.Clock, from, to, technicianId, allBranches, allowed, ct);
        var mine = await GarageWorkReader.MineJobIdsAsync(conn, tx, companyId, technicianId, ct);
        // Jobs with clocked hours and jobs assigned to the technician are merged and deduplicated.
        return hours.Select(h => h.JobId).Concat(mine).Distinct().ToArray();
    }

    /// <summary>A customer by id or code.</summary>
    public static async Task<Guid?> PartyIdAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        string idOrCode, CancellationToken ct)
        => await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM party WHERE company_id = @CompanyId AND NOT is_deleted
              AND (id::text = lower(@Text) OR upper(code) = upper(@Text)) LIMIT 1
            """, new { CompanyId = companyId, Text = idOrCode.Trim() }, tx, cancellationToken: ct));

    /// <summary>
    /// Trimmed and case-insensitive, in line with the upper(g.code) comparison LoadAsync applies
    /// for the item-group filter.
    /// </summary>
    public static async Task<bool> ItemGroupExistsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        string code, CancellationToken ct)
        => await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM item_group WHERE company_id = @CompanyId AND NOT is_deleted AND upper(code) = upper(@Code))",
            new { CompanyId = companyId, Code = code.Trim() }, tx, cancellationToken: ct));

    /// <summary>
    /// Each grouping's key is the value rows collapse on, and the label is what is shown. Make and
    /// model keys are upper-cased, so mixed-case spellings of one make share a row and max picks
    /// one spelling for the label. A missing group, make, customer or supplier folds into an empty
    /// key, giving one row. Composite keys join with '|': model keys read MAKE|MODEL and item-month
    /// keys YYYY-MM|item id, whose first seven characters LoadAsync sorts on.
    /// </summary>
    private static (string Value, string Label) Dim(string group) => group switch
    {
        ByItem => ("i.id::text", "i.name"),
        ByGroup => ("COALESCE(g.id::text, '')", "COALESCE(g.name, '')"),
        ByMonth => ("to_char(m.doc_date, 'YYYY-MM')", "to_char(m.doc_date, 'YYYY-MM')"),
        ByMake => ("COALESCE(upper(m.make), '')", "COALESCE(m.make, '')"),
        ByModel => ("COALESCE(upper(m.make), '') || '|' || COALESCE(upper(m.model), '')",
            "btrim(COALESCE(m.make, '') || ' ' || COALESCE(m.model, ''))"),
        ByCustomer => ("COALESCE(m.party_id::text, '')", "COALESCE(m.party_name, '')"),
        BySupplier => ("COALESCE(sup.id::text, '')", "COALESCE(sup.name, '')"),
        ByItemMonth => ("to_char(m.doc_date, 'YYYY-MM') || '|' || i.id::text",
            "to_char(m.doc_date, 'YYYY-MM') || ' · ' || i.name"),
        ByTotal => ("'TOTAL'", "'Total'"),
        _ => throw new ArgumentOutOfRangeException(nameof(group), group, "Unknown grouping.")
    };

    /// <summary>
    /// Rebuilt on each read by putting the sub-work predicate from JobDocumentsReader, written
    /// against the aliases i and g, in place of the {SUB} placeholder.
    /// </summary>
    private static string KindExpr => KindSql.Replace("{SUB}", JobDocumentsReader.IsSubworkItemSql("i", "g"));

    /// <summary>
    /// Groupings offered per report view; each entry must be a key Dim handles. Only
    /// ServiceSalesGroups offers the item-month grouping.
    /// </summary>
    public static readonly string[] ConsumedGroups = [ByItem, ByGroup, ByMonth, ByMake, ByCustomer];
    public static readonly string[] PartGroups = [ByItem, ByGroup, ByMake, ByModel, BySupplier, ByCustomer];
    public static readonly string[] ServiceSalesGroups = [ByItem, ByGroup, ByMonth, ByItemMonth, ByMake, ByModel, ByCustomer];
    public static readonly string[] PartSalesGroups = [ByItem, ByGroup, ByMonth, ByMake, ByModel, BySupplier, ByCustomer];
    public static readonly string[] CarSalesGroups = [ByMake, ByModel, ByMonth, ByCustomer];

    /// <summary>
    /// One part line of the report: its usage, the item's stock on hand, reserved and available
    /// quantities, the last sale date, the days of cover and the mover class.
    /// </summary>
    public sealed record PartRow(UsageRow Usage, decimal? OnHand, decimal? Reserved, decimal? Available, string? LastSoldOn,
        decimal? DaysOfCover, string? MoverClass);

    /// <summary>days-of-cover = OnHand ÷ daily use over the window; null without use.</summary>
    public static decimal? DaysOfCover(decimal onHand, decimal qtyUsed, int days) =>
        qtyUsed > 0 && days > 0 ? Math.Round(Math.Max(onHand, 0) / (qtyUsed / days), 1, MidpointRounding.AwayFromZero) : null;

    /// <summary>Average price per unit; null without quantity.</summary>
    public static decimal? AveragePrice(decimal sales, decimal qty, int decimals) =>
        qty > 0 ? Math.Round(sales / qty, decimals, MidpointRounding.AwayFromZero) : null;

    /// <summary>Part usage plus, for the unfiltered per-item list, any stocked part that was not used.</summary>
    /// <param name="deadDays">The mover window in days.</param>
    public static async Task<(IReadOnlyList<PartRow> Rows, bool Truncated)> LoadPartsAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, UsageFilter f, int deadDays, string? moverClass, CancellationToken ct)
    {
        // Forces the kind filter to parts, whatever the caller passed, so every usage row is a
        // part aggregate.
        var (usage, truncated) = await LoadAsync(conn, tx, companyId, f with { Kind = Part }, ct);
        // The window counts both ends and never drops below one day: the first to the tenth of a
        // month gives 10, and the same From and To gives 1.
        var days = Math.Max(f.To.DayNumber - f.From.DayNumber + 1, 1);
        var byItem = f.GroupBy == ByItem;
        // Mover, on-hand, reservation, last-sale and supplier data are fetched only for the plain
        // per-item grouping; other groupings get empty dictionaries, so item-month rows read zero
        // on hand and have no mover class.
        var movers = byItem
            ? (await GarageItemMovements.MoversAsync(conn, tx, companyId, f.From, f.To, deadDays, f.AllBranches, f.Allowed, ct))
                .ToDictionary(m => m.ItemId)
            : new Dictionary<Guid, ItemMover>();
        var rows = usage.ToList();
        // Unused stocked parts are added only when no customer, make or job filter applies, since
        // an item with no sales could never meet those filters.
        if (byItem && f.PartyId is null && f.Make is null && f.JobIds is null)
        {
            var have = usage.Where(r => r.ItemId is { }).Select(r => r.ItemId!.Value).ToHashSet();
            // Candidates are items the movers list shows with positive stock on hand and no usage
            // row.
            var missing = movers.Values.Where(m => !have.Contains(m.ItemId) && m.QtyOnHand > 0).Select(m => m.ItemId).ToArray();
            if (missing.Length > 0)
            {
                // The lookup also requires each candidate to be a stock item of this company.
                var info = (await conn.QueryAsync<ItemInfoRow>(new CommandDefinition("""
                    SELECT i.id AS Id, i.code AS Code, i.name AS Name, g.code AS GroupCode, g.name AS GroupName, u.code AS Uom, i.item_type AS ItemType
                    FROM item i LEFT JOIN item_group g ON g.id = i.group_id LEFT JOIN uom u ON u.id = i.base_uom
                    WHERE i.company_id = @CompanyId AND i.id = ANY(@Ids) AND i.item_type = 'STOCK'
                    """, new { CompanyId = companyId, Ids = missing }, tx, cancellationToken: ct))).ToList();
                // The group filter is applied here in memory, case-insensitively like the SQL
                // filter. These zero-usage rows are appended after the sorted, limited list, so
                // the result can hold more than MaxRows rows.
                foreach (var item in info.Where(i => f.ItemGroup is null || string.Equals(i.GroupCode, f.ItemGroup, StringComparison.OrdinalIgnoreCase)))
                    rows.Add(new UsageRow(item.Id.ToString(), item.Name, item.Id, item.Code, item.Name, Part, item.GroupName, item.Uom,
                        0, 0, 0, 0, 0, 0, 0, false, null, null));
            }
        }
        // Ids of usage rows and appended rows, deduplicated, drive the on-hand and supplier
        // lookups.
        var ids = rows.Where(r => r.ItemId is { }).Select(r => r.ItemId!.Value).Distinct().ToArray();
        var onHand = byItem ? await OnHandAsync(conn, tx, companyId, ids, ct) : new Dictionary<Guid, decimal>();
        // Reservations are loaded for the whole company and summed per item.
        var reserved = byItem ? GarageStockReservation.ByItem(await GarageStockReservation.LoadAsync(conn, tx, companyId, null, ct))
            : new Dictionary<Guid, decimal>();
        // The last sale looks back from the window's end with no lower bound, so a part idle
        // during the window can still show when it last went out.
        var last = byItem ? await LastSoldAsync(conn, tx, companyId, f.To, f.AllBranches, f.Allowed, ct) : new Dictionary<Guid, DateOnly>();
        // One supplier per item — the most recent purchase invoice that named one, for the company.
        var supplier = byItem ? await LastSuppliersAsync(conn, tx, companyId, ids, ct) : new Dictionary<Guid, string>();
        var result = new List<PartRow>();
        foreach (var r in rows)
        {
            // Rows without an item carry no stock detail and skip the mover filter.
            if (r.ItemId is not { } sid)
            {
                result.Add(new PartRow(r, null, null, null, null, null, null));
                continue;
            }
            // An item missing from a dictionary reads as zero on hand and zero reserved.
            var oh = onHand.GetValueOrDefault(sid);
            var rs = reserved.GetValueOrDefault(sid);
            var mc = movers.GetValueOrDefault(sid)?.MoverClass;
            // When a mover class is requested, rows whose item has another class, or none in the
            // movers list, are dropped.
            if (moverClass is not null && mc != moverClass) continue;
            // Days of cover divides on-hand by the row's average daily quantity over the window:
            // 30 on hand with 60 used in 30 days gives 15.0.
            result.Add(new PartRow(r with { Supplier = supplier.GetValueOrDefault(sid), Qty = r.Qty }, oh, rs,
                GarageStockReservation.Available(oh, rs),
                last.TryGetValue(sid, out var d) ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
                DaysOfCover(oh, r.Qty, days), mc));
        }
        // Truncated reflects only the usage query; appended and dropped rows do not change it.
        return (result, truncated);
    }

    /// <summary>
    /// Dapper target for LoadAsync; the property names match the SELECT aliases.
    /// </summary>
    private sealed class Row
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public Guid? ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? Kind { get; set; }
        public string? GroupName { get; set; }
        public string? Uom { get; set; }
        public decimal Qty { get; set; }
        public decimal QtyInvoiced { get; set; }
        public decimal QtyIssued { get; set; }
        public int Jobs { get; set; }
        public decimal Cost { get; set; }
        public decimal Sales { get; set; }
        public decimal PartSales { get; set; }
        public bool HasParts { get; set; }
        public string? Supplier { get; set; }
    }
}
