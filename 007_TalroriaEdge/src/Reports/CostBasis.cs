using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Reports;

/// <summary>The two ways a sales or purchase report can price what was sold or bought.</summary>
/// <remarks>
/// <para>Both read the same documents: each stock line links its costing rows through <c>stock_ledger.doc_line_id</c>.</para>
/// <para><b>Frozen.</b> The cost is the figure stamped on the line at posting. It is what the books said that day and
/// nothing later moves it. This is the default.</para>
/// <para><b>Live.</b> The cost is re-replayed from the whole stock history of every item that appears in the report: a
/// moving average restarted at the next purchase whenever the stock is nil, returns credited back at the average
/// (<see cref="StockCostReplay"/> gives the algebra and the reasons). So a late or back-dated purchase changes prior
/// periods, and the gross profit on every line that goes with it. It can also come out below zero on a line that goes
/// below cost; that is reported as found.</para>
/// </remarks>
public static class CostBasis
{
    /// <summary>The value that keeps today's behaviour and is what every unconfigured report call means.</summary>
    public const string Frozen = "frozen";

    /// <summary>The live moving-average replay.</summary>
    public const string Live = "live";

    /// <summary>
    /// The <c>app_setting</c> key that holds the per-company default, as <c>{"basis": "frozen"}</c> or
    /// <c>{"basis": "live"}</c>.
    /// </summary>
    public const string SettingKey = "report.cost-basis";

    /// <summary>The label the report stamps on its stock section so nothing has to guess which basis produced it.</summary>
    public static string LabelOf(string basis) => basis == Live
        ? "Live moving-average replay"
        : "Frozen at posting";

    /// <summary>Why the two bases can differ, one sentence each, for the wire and the screens.</summary>
    public static string DescriptionOf(string basis) => basis == Live
        ? "Cost is re-worked from the whole stock history of each item in date order (moving average, restarting at the "
            + "next purchase when the stock is nil, returns back at the average, goods sold before they were bought "
            + "settled by the purchases that follow). A late or back-dated purchase changes it."
        : "Cost is the figure stamped on each line when it was posted. It never changes afterwards.";

    /// <summary>Parses a caller-supplied basis, or <c>null</c> when it is unrecognised (after trimming and lower-casing).</summary>
    /// <param name="value">The caller-supplied basis.</param>
    /// <returns>The canonical form, or <c>null</c>.</returns>
    public static string? Parse(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        Frozen => Frozen,
        Live => Live,
        _ => null
    };

    /// <summary>Reads the company's stored default, or <see cref="Frozen"/> when none is configured.</summary>
    /// <remarks>An unrecognised stored value also resolves to <see cref="Frozen"/>: a typo in a default must degrade to
    /// today's behaviour rather than to an error on every report.</remarks>
    public static async Task<string> CompanyDefaultAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // value is cast to text so the stored JSON arrives as a string for ParseSetting. No row or
        // a deleted row gives null.
        var v = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, commandType: System.Data.CommandType.Text, cancellationToken: ct));
        // Both a null and an unparseable value fall through to Frozen.
        return ParseSetting(v);
    }

    /// <summary>Reads <c>{"basis": "..."}</c> out of a stored setting value.</summary>
    /// <param name="json">The raw JSON text, or <c>null</c>.</param>
    /// <returns>The basis, falling back to <see cref="Frozen"/> when it is absent or unrecognised.</returns>
    public static string ParseSetting(string? json)
    {
        // A missing setting and a blank value both mean the default.
        if (string.IsNullOrWhiteSpace(json)) return Frozen;
        try
        {
            // Malformed JSON throws JsonException, which is caught below and also resolves to
            // Frozen.
            using var d = JsonDocument.Parse(json);
            // only a genuine string setting counts: a numeric, boolean or object "basis" is a config error and must
            // resolve to the frozen default rather than be trimmed or lower-cased into something it isn't
            return d.RootElement.ValueKind == JsonValueKind.Object
                && d.RootElement.TryGetProperty("basis", out var b)
                && b.ValueKind == JsonValueKind.String
                && Parse(b.GetString()) is { } s ? s : Frozen;
        }
        catch (JsonException) { return Frozen; }
    }

    /// <summary>An explicit caller value wins; otherwise the company default; otherwise <see cref="Frozen"/>.</summary>
    public static async Task<string> ResolveAsync(NpgsqlConnection conn, Guid companyId, string? requested, CancellationToken ct)
        => Parse(requested) ?? await CompanyDefaultAsync(conn, companyId, ct);

    /// <summary>
    /// Replays the cost of each line against the item's whole stock history.
    /// </summary>
    /// <remarks>
    /// <para>The ledger is read in <b>full</b>, not bounded to the report's dates: a moving average is an accumulation
    /// from the item's first movement, so a period-only replay would price the opening stock at zero and is simply
    /// wrong. CTU documents are excluded the same way they are from the stock report, for the same reason.</para>
    /// <para>Non-STOCK items are never joined to. Items with no standard cost start at zero,
    /// which is reported, not repaired.</para>
    /// </remarks>
    public static async Task<IReadOnlyDictionary<Guid, StockCostReplay.LineCost>> LoadLineCostsAsync(
        NpgsqlConnection conn, Guid companyId, IReadOnlyCollection<Guid> itemIds, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        // With no items there is nothing to replay, so both queries are skipped. Every line then
        // keeps its frozen cost.
        if (itemIds.Count == 0) return new Dictionary<Guid, StockCostReplay.LineCost>();

        // There is no date bound here; the replay needs each item's history from its first
        // movement. The LEFT JOIN keeps rows without a doc line, and their RefLineId is null.
        const string Sql = @"
SELECT s.id AS Id, s.doc_id AS DocId, s.doc_line_id AS DocLineId, s.item_id AS ItemId, s.warehouse_id AS WarehouseId,
       d.doc_date::timestamp AS DocDate, s.row_version AS RowVersion, s.is_reversal AS IsReversal, d.doc_type AS DocType,
       s.qty_in AS QtyIn, s.qty_out AS QtyOut, s.rate AS Rate, s.value_delta AS ValueDelta, dl.ref_line_id AS RefLineId
FROM stock_ledger s
JOIN doc d ON d.id = s.doc_id
LEFT JOIN doc_line dl ON dl.id = s.doc_line_id
JOIN item i ON i.id = s.item_id AND i.item_type = 'STOCK'
WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted AND d.doc_type <> 'CTU'
  AND s.item_id = ANY(@Items)";
        // Items is sent as a uuid array for ANY(); an id that matches no STOCK item yields no
        // rows.
        var rows = await conn.QueryAsync<LedgerDb>(new CommandDefinition(Sql, new { CompanyId = companyId, Items = itemIds.ToArray() }, tx, commandType: System.Data.CommandType.Text, cancellationToken: ct));
        // DocDate is read as a timestamp and truncated to its date. Only the day matters to the
        // replay's ordering inputs.
        var ledger = rows.Select(r => new StockCostReplay.LedgerRow(
                r.Id, r.DocId, r.DocLineId, r.ItemId, r.WarehouseId, DateOnly.FromDateTime(r.DocDate), r.RowVersion, r.IsReversal, r.DocType, r.QtyIn, r.QtyOut, r.Rate, r.ValueDelta, r.RefLineId))
            .ToList();

        // A null standard_cost becomes 0. Ids with no item row are simply absent from the
        // dictionary.
        const string StdSql = "SELECT id, COALESCE(standard_cost, 0) FROM item WHERE id = ANY(@Items)";
        var std = await conn.QueryAsync<(Guid Id, decimal Cost)>(new CommandDefinition(StdSql, new { Items = itemIds.ToArray() }, tx, commandType: System.Data.CommandType.Text, cancellationToken: ct));
        var standard = std.ToDictionary(x => x.Id, x => x.Cost);

        // The replay runs per item over the full ledger, then prices each line. The result is
        // keyed by the ids the spool matches against doc_line_id.
        return StockCostReplay.LineCosts(ledger, StockCostReplay.ReplayItems(ledger, standard));
    }

    /// <summary>
    /// Builds the per-request fact spool under the live basis: the same report rows, with <c>cost_amount</c>,
    /// <c>gross_profit</c>, <c>below_cost_flag</c> and <c>unsettled_share</c> re-derived from the whole-history replay.
    /// Returns the name of the temp table the consumers must read.
    /// </summary>
    /// <remarks>
    /// <para><b>Why a whole-history replay is the whole point.</b> The live cost of a line is the moving average of its
    /// item's stock immediately before it, and that figure depends on every purchase before it. Calling
    /// <c>CostBasis.LoadLineCostsAsync</c> with the period's item ids replays each item from its first recorded
    /// movement; a period-bounded replay would instead start every item at zero and understate every cost.</para>
    /// <para><b>Why a transaction.</b> The table is created, filled and updated inside one explicit transaction, which
    /// commits before the indexes are built and any query reads it.</para>
    /// </remarks>
    public static async Task<string> BuildLiveFactsAsync(NpgsqlConnection conn, Guid companyId,
        DateOnly from, DateOnly to, Guid? branchId, CancellationToken ct)
    {
        // Dates go in as ISO strings and are cast with ::date in each statement. A null Branch
        // means all branches.
        var args = new { CompanyId = companyId, From = from.ToString("yyyy-MM-dd"), To = to.ToString("yyyy-MM-dd"), Branch = branchId };
        // Format "N" gives 32 lowercase hex digits with no hyphens. That is exactly the shape
        // DropAsync accepts, and it is unique per call.
        var name = "zfact_" + Guid.NewGuid().ToString("N");

        // one connection, one transaction, from creation to commit: the table is created and updated in place
        var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        try
        {
            // stock items on the period's lines
            var items = (await conn.QueryAsync<Guid>(new CommandDefinition(@"
SELECT DISTINCT f.item_id FROM fact_sales_line f JOIN item i ON i.id = f.item_id AND i.item_type = 'STOCK'
WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND f.item_id IS NOT NULL AND f.doc_date BETWEEN @From::date AND @To::date
  AND (@Branch::uuid IS NULL OR f.branch_id = @Branch::uuid)", args, tx, cancellationToken: ct))).ToList();

            // The ledger read runs inside the same RepeatableRead transaction, so the replay sees
            // the same snapshot as the item list and the spool rows.
            var lineCosts = await LoadLineCostsAsync(conn, companyId, items, ct, tx);

            // the period's lines that refer to another line, so that a line without its own costing row (a return)
            // can take the cost of the line it refers to
            var lineIds = (await conn.QueryAsync<(Guid LineId, Guid RefLineId)>(new CommandDefinition(@"
SELECT DISTINCT f.doc_line_id, l.ref_line_id
FROM fact_sales_line f JOIN doc_line l ON l.id = f.doc_line_id
WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND f.doc_line_id IS NOT NULL AND l.ref_line_id IS NOT NULL
  AND f.doc_date BETWEEN @From::date AND @To::date AND (@Branch::uuid IS NULL OR f.branch_id = @Branch::uuid)", args, tx, cancellationToken: ct))).ToList();

            // every costed line, then every referring line with no cost of its own at the cost of the line it refers to
            var ids = new List<Guid>(); var costs = new List<decimal>(); var unsettled = new List<decimal>();
            // The three lists are unnested side by side in the UPDATE, so they must stay aligned
            // index by index: ids[i] takes costs[i] and unsettled[i].
            foreach (var (id, cost) in lineCosts) { ids.Add(id); costs.Add(cost.UnitCost); unsettled.Add(cost.UnsettledShare); }
            // A line that already has its own costing row keeps it; only lines missing from
            // lineCosts borrow the unit cost and unsettled share of the line they refer to. If the
            // referred line has no replayed cost either, the line is left out and keeps its
            // frozen, stamped cost in the spool.
            foreach (var (lid, refId) in lineIds)
                if (!lineCosts.ContainsKey(lid) && lineCosts.TryGetValue(refId, out var c)) { ids.Add(lid); costs.Add(c.UnitCost); unsettled.Add(c.UnsettledShare); }

            // The spool copies the period's rows with their frozen costs and adds unsettled_share
            // as 0. Lines the UPDATE does not touch keep those values.
            await conn.ExecuteAsync(new CommandDefinition("CREATE TEMP TABLE " + name + @" AS
SELECT f.*, 0::numeric AS unsettled_share
FROM fact_sales_line f
WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND f.doc_date BETWEEN @From::date AND @To::date
  AND (@Branch::uuid IS NULL OR f.branch_id = @Branch::uuid)", args, tx, cancellationToken: ct));

            // With no replayed costs, the spool stays exactly as created: frozen costs and an
            // unsettled_share of 0. Otherwise cost is ROUND(unit_cost * qty, 2). For example, a
            // qty of 3 at 4.005 gives 12.015, which rounds to 12.02; a net of 12.00 then gives a
            // gross profit of -0.02 and sets the flag. On a return the comparison is inverted.
            if (ids.Count > 0)
                await conn.ExecuteAsync(new CommandDefinition("UPDATE " + name + @" f
SET cost_amount = ROUND(r.unit_cost * f.qty, 2),
    gross_profit = f.net_amount - ROUND(r.unit_cost * f.qty, 2),
    below_cost_flag = CASE WHEN f.is_return THEN f.net_amount > ROUND(r.unit_cost * f.qty, 2)
                           ELSE f.net_amount < ROUND(r.unit_cost * f.qty, 2) END,
    unsettled_share = r.unsettled
FROM unnest(@Ids::uuid[], @Costs::numeric[], @Unsettled::numeric[]) AS r(line_id, unit_cost, unsettled)
WHERE f.doc_line_id = r.line_id",
                    new { Ids = ids.ToArray(), Costs = costs.ToArray(), Unsettled = unsettled.ToArray() }, tx, cancellationToken: ct));

            // Commit comes before the indexes and ANALYZE, which run outside the transaction on
            // the same connection.
            await tx.CommitAsync(ct);
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back, so a failure anywhere above
            // leaves no spool table behind.
            await tx.DisposeAsync();
        }
        // indexes and optimizer statistics for the consumers; the temporary table lasts as long as the session
        await conn.ExecuteAsync("CREATE INDEX ON pg_temp." + name + " (item_id, doc_date)", null, commandType: System.Data.CommandType.Text);
        // Matches the UPDATE's join and the consumers' per-line lookups.
        await conn.ExecuteAsync("CREATE INDEX ON pg_temp." + name + " (doc_line_id)", null, commandType: System.Data.CommandType.Text);
        // Autovacuum does not analyze temporary tables, so without this the planner has no
        // statistics for the consumers' queries.
        await conn.ExecuteAsync("ANALYZE pg_temp." + name, null, commandType: System.Data.CommandType.Text);
        return name;
    }

    /// <summary>Drops a spool built by <see cref="BuildLiveFactsAsync"/> at the end of the request.</summary>
    public static async Task DropAsync(NpgsqlConnection conn, string tempName)
    {
        // only a name of the form BuildLiveFactsAsync produces is ever put into the statement
        if (!Regex.IsMatch(tempName ?? "", "^zfact_[0-9a-f]{32}$")) return;
        // IF EXISTS because the table may already be gone; any failure here is ignored since the table disappears
        // with the session anyway
        try { await conn.ExecuteAsync("DROP TABLE IF EXISTS pg_temp." + tempName, null, commandType: System.Data.CommandType.Text); }
        catch (Exception) { }
    }

    /// <summary>Every STOCK item on a doc-header search's matching lines (for the replay scope).</summary>
    public static async Task<IReadOnlyCollection<Guid>> ItemsForFilterAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, string where, object args, CancellationToken ct)
    {
        // Aliases l, d, p and i are what the caller's where clause can refer to. Only STOCK items
        // are collected, matching the replay scope.
        var sql = "SELECT DISTINCT l.item_id FROM doc_line l JOIN doc d ON d.id = l.doc_id LEFT JOIN party p ON p.id = d.party_id "
            + "JOIN item i ON i.id = l.item_id AND i.item_type = 'STOCK' WHERE l.item_id IS NOT NULL AND " + where;
        var ids = await conn.QueryAsync<Guid>(new CommandDefinition(sql, args, tx, commandType: System.Data.CommandType.Text, cancellationToken: ct));
        return ids.ToList();
    }

    /// <summary>The raw database shape of <see cref="LoadLineCostsAsync"/>'s read, before it is turned into a <see cref="StockCostReplay.LedgerRow"/>.</summary>
    private sealed class LedgerDb
    {
        public Guid Id { get; set; }
        public Guid DocId { get; set; }
        /// <summary>
        /// Null when a ledger row is not tied to a document line.
        /// </summary>
        public Guid? DocLineId { get; set; }
        public Guid ItemId { get; set; }
        public Guid WarehouseId { get; set; }
        /// <summary>
        /// DateTime because the query casts doc_date to timestamp. Dapper maps it by the column
        /// alias.
        /// </summary>
        public DateTime DocDate { get; set; }
        public long RowVersion { get; set; }
        public bool IsReversal { get; set; }
        public string DocType { get; set; } = "";
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public decimal Rate { get; set; }
        public decimal ValueDelta { get; set; }
        public Guid? RefLineId { get; set; }
    }
}
