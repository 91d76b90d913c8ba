/*
 * Serves two inventory endpoints for serial / IMEI units: a bulk load of the units already on hand
 * for one stock item in one warehouse, and a trace of a single serial. LoadOpeningAsync validates
 * the request and finds the item and warehouse by case-insensitive code within the caller's
 * company. It then sorts each serial into held, cleared-before or new, and checks the stock ledger
 * before it upserts the units in one transaction. TraceAsync reads the unit's current state and a
 * dated list of the documents that name it, without a transaction. Both compare serials in upper
 * case, in step with upper() in the SQL.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>Serial / IMEI units: bulk opening-stock load and the per-unit movement trace.</summary>
internal static class SerialIssueApi
{
    /// <summary>
    /// The limit applies to the list after trimming and de-duplication, so 2000 distinct serials
    /// plus any repeats still pass.
    /// </summary>
    private const int MaxSerialsPerLoad = 2000;

    /// <summary>
    /// Bulk-register the units already in hand when serial tracking is switched on for a stock item
    /// (qty onto the books comes from opening balances or a receipt — this only covers the unit list).
    /// Idempotent: units already held are skipped, units that cleared the register earlier are picked back up.
    /// </summary>
    public static async Task<IResult> LoadOpeningAsync(
        SerialOpeningRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null result means the Inventory feature is not entitled; it is returned before any
        // input check or database work.
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.ItemCode)) return ApiErrors.Validation("itemCode is required.");
        if (string.IsNullOrWhiteSpace(req.WarehouseCode)) return ApiErrors.Validation("warehouseCode is required.");

        // A null list counts as empty, blank or null entries are dropped, and case-insensitive
        // Distinct keeps the first spelling; for example [" AB1", "ab1", "", null] becomes
        // ["AB1"].
        var serials = (req.SerialNos ?? [])
            .Select(s => s?.Trim() ?? "").Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (serials.Count == 0) return ApiErrors.Validation("serialNos must list at least one serial / IMEI.");
        if (serials.Count > MaxSerialsPerLoad)
            return ApiErrors.Validation($"load at most {MaxSerialsPerLoad} serials at a time.");
        // The length check runs on trimmed values, so surrounding spaces do not count toward the
        // 64.
        if (serials.Any(s => s.Length > 64)) return ApiErrors.Validation("a serial / IMEI cannot be longer than 64 characters.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Every read and write below runs in this transaction, so the stock check and the upserts
        // see the same data. Each early return disposes the transaction without a commit, which
        // rolls it back.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The nullable tuple makes a missing row come back as null rather than a default tuple,
        // which the next check depends on.
        var item = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string ItemType, bool TrackSerial)?>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, item_type AS ItemType, COALESCE(track_serial, false) AS TrackSerial
            FROM item WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = req.ItemCode.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
        if (item is null) return ApiErrors.Validation($"itemCode '{req.ItemCode.Trim()}' was not found.");
        // This compares item_type exactly against StockType, so a lower-case type fails here even
        // though IsStock would accept it.
        if (item.Value.ItemType != StockItems.StockType)
            return ApiErrors.Validation($"item {item.Value.Code} is not a stock item.");
        if (!item.Value.TrackSerial)
            return ApiErrors.Validation($"item {item.Value.Code} is not serial-tracked: switch on Track serial on the item first.");

        // Only an active, non-deleted warehouse is accepted.
        var wh = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code FROM warehouse
            WHERE company_id = @CompanyId AND upper(code) = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = req.WarehouseCode.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
        if (wh is null) return ApiErrors.Validation($"warehouseCode '{req.WarehouseCode.Trim()}' was not found or is inactive.");

        var upper = serials.Select(s => s.ToUpperInvariant()).ToArray();
        // The lookup covers the whole company, not just this item, and includes soft-deleted rows.
        // A serial held under another item therefore counts as held and is skipped.
        var rows = (await conn.QueryAsync<(string SerialNo, bool IsDeleted)>(new CommandDefinition(
            """
            SELECT serial_no AS SerialNo, is_deleted AS IsDeleted FROM serial_unit
            WHERE company_id = @CompanyId AND upper(serial_no) = ANY(@Serials)
            """,
            new { CompanyId = companyId, Serials = upper }, tx, cancellationToken: ct)))
            .ToList();
        // existing maps each upper-case serial to true only when all of its rows are soft-deleted.
        // storedAs keeps the stored spelling of a deleted row so the upsert hits the exact
        // (company_id, serial_no) key. For example, a deleted "ab1" with a request for "AB1"
        // yields toRevive "ab1".
        var existing = rows.GroupBy(r => r.SerialNo.ToUpperInvariant(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.All(r => r.IsDeleted), StringComparer.Ordinal);
        var storedAs = rows.Where(r => r.IsDeleted).GroupBy(r => r.SerialNo.ToUpperInvariant(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().SerialNo, StringComparer.Ordinal);

        // already held = skipped; cleared before = restored into this load
        var skipped = serials.Where(s => existing.TryGetValue(s.ToUpperInvariant(), out var del) && !del).ToList();
        var toRevive = serials.Where(s => existing.TryGetValue(s.ToUpperInvariant(), out var del) && del)
            .Select(s => storedAs[s.ToUpperInvariant()]).ToList();
        // Serials with no row at all, live or deleted, are inserted fresh.
        var toInsert = serials.Where(s => !existing.ContainsKey(s.ToUpperInvariant())).ToList();

        // a serial is a unit of the stock, not a second copy: never register more units than the books hold
        var onHand = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
            WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @WarehouseId AND NOT is_deleted
            """,
            new { CompanyId = companyId, ItemId = item.Value.Id, WarehouseId = wh.Value.Id }, tx, cancellationToken: ct));
        // Only live IN_STOCK units in this warehouse count, so units that are sold or moved
        // elsewhere do not use up the quantity.
        var alreadyActive = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            SELECT count(*) FROM serial_unit
            WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @WarehouseId AND status = 'IN_STOCK' AND NOT is_deleted
            """,
            new { CompanyId = companyId, ItemId = item.Value.Id, WarehouseId = wh.Value.Id }, tx, cancellationToken: ct));
        var adding = toRevive.Count + toInsert.Count;
        // Skipped serials are not counted in adding. For example, onHand 5 with 3 already active
        // and 3 to add gives 6 > 5, so the whole load is refused.
        if (alreadyActive + adding > onHand)
            return ApiErrors.Conflict("SERIAL_EXCEEDS_STOCK",
                $"Warehouse {wh.Value.Code} holds {onHand:0.####} of {item.Value.Code} and {alreadyActive} serial(s) are already registered; " +
                $"adding {adding} more would register more units than the books hold. Post the stock first (opening balances or a receipt).");

        // Revived serials are written before new ones, one statement per serial. The conflict
        // branch updates only a soft-deleted row and clears its rack, document, sale and warranty
        // fields. A conflicting live row is left unchanged.
        foreach (var sn in toRevive.Concat(toInsert))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO serial_unit (company_id, item_id, serial_no, status, warehouse_id, updated_by)
                VALUES (@CompanyId, @ItemId, @SerialNo, 'IN_STOCK', @WarehouseId, @UserId)
                ON CONFLICT (company_id, serial_no) DO UPDATE
                  SET item_id = EXCLUDED.item_id, status = 'IN_STOCK', warehouse_id = EXCLUDED.warehouse_id, rack_id = NULL,
                      current_doc_id = NULL, sold_party_id = NULL, sold_from_warehouse_id = NULL,
                      warranty_start = NULL, warranty_end = NULL, is_deleted = false, updated_by = EXCLUDED.updated_by
                  WHERE serial_unit.is_deleted
                """,
                new { CompanyId = companyId, ItemId = item.Value.Id, SerialNo = sn, WarehouseId = wh.Value.Id, UserId = userId },
                tx, cancellationToken: ct));
        }
        // The commit happens only after every upsert succeeds, so a failure part-way leaves none
        // of the units registered.
        await tx.CommitAsync(ct);
        // The counts come from the classification above, not from the number of rows each
        // statement affected.
        return Results.Ok(new SerialOpeningResult(toInsert.Count, toRevive.Count, skipped.Count, skipped));
    }

    /// <summary>Trace one serial / IMEI: where the unit is now and every document it touched.</summary>
    public static async Task<IResult> TraceAsync(string serialNo, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(serialNo)) return ApiErrors.Validation("serialNo is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        // The key is trimmed and upper-cased to match the upper(serial_no) comparisons in both
        // queries.
        var key = serialNo.Trim().ToUpperInvariant();
        await using var conn = await db.OpenConnectionAsync(ct);

        // The result is null when no live unit matches. The sold-to party comes from
        // sold_party_id, or else from the current document's party when the status is SOLD.
        // WarrantyDaysLeft goes negative once the warranty has ended and is null without an end
        // date. A deleted current document shows as null fields.
        var unit = await conn.QuerySingleOrDefaultAsync<SerialUnitDto>(new CommandDefinition(
            """
            SELECT su.id AS Id, su.serial_no AS SerialNo, su.status AS Status,
                   i.id AS ItemId, i.code AS ItemCode, i.name AS ItemName,
                   w.code AS WarehouseCode, w.name AS WarehouseName, r.code AS RackCode,
                   su.warranty_start::text AS WarrantyStart, su.warranty_end::text AS WarrantyEnd,
                   (su.warranty_end IS NOT NULL AND su.warranty_end < CURRENT_DATE) AS WarrantyExpired,
                   CASE WHEN su.warranty_end IS NULL THEN NULL ELSE (su.warranty_end - CURRENT_DATE)::int END AS WarrantyDaysLeft,
                   d.doc_no AS CurrentDocNo, d.doc_type AS CurrentDocType, d.doc_date::text AS CurrentDocDate,
                   su.updated_at AS UpdatedAt, sp.code AS SoldToCode, sp.name AS SoldToName
            FROM serial_unit su
            JOIN item i ON i.id = su.item_id AND i.company_id = su.company_id
            LEFT JOIN warehouse w ON w.id = su.warehouse_id
            LEFT JOIN rack r ON r.id = su.rack_id
            LEFT JOIN doc d ON d.id = su.current_doc_id AND NOT d.is_deleted
            LEFT JOIN party sp ON sp.id = COALESCE(su.sold_party_id, CASE WHEN su.status = 'SOLD' THEN d.party_id END)
            WHERE su.company_id = @CompanyId AND NOT su.is_deleted AND upper(su.serial_no) = @Key
            """,
            new { CompanyId = companyId, Key = key }, cancellationToken: ct));

        // Two sources are combined. The first is document lines whose serial_nos array holds the
        // key in any case, listed once per line. The second is IMR and WRJ documents whose extra
        // JSON names it as serialNo, oldSerialNo or newSerialNo. STN lines show "from > to" when
        // the target warehouse resolves, and a line without a warehouse falls back to the
        // document's. Rows are sorted by date, then updated_at, and only the first 200 are
        // returned.
        var events = await conn.QueryAsync<SerialTraceEventDto>(new CommandDefinition(
            """
            SELECT t.DocType, t.DocNo, t.Date, t.Status, t.PartyCode, t.PartyName, t.WarehouseCode
            FROM (
              SELECT d.doc_type AS DocType, d.doc_no AS DocNo, d.doc_date::text AS Date, d.status AS Status,
                     p.code AS PartyCode, p.name AS PartyName,
                     CASE WHEN d.doc_type = 'STN' AND tw.code IS NOT NULL THEN concat(w.code, ' > ', tw.code) ELSE w.code END AS WarehouseCode,
                     d.doc_date AS sort_date, d.updated_at AS sort_ts
              FROM doc_line l
              JOIN doc d ON d.id = l.doc_id
              LEFT JOIN party p ON p.id = d.party_id
              LEFT JOIN warehouse w ON w.id = COALESCE(l.warehouse_id, d.warehouse_id)
              LEFT JOIN warehouse tw ON d.doc_type = 'STN' AND tw.id::text = l.extra->>'toWarehouseId'
              WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND NOT l.is_deleted
                AND @Key IN (SELECT upper(x) FROM unnest(l.serial_nos) AS x)
              UNION ALL
              SELECT d.doc_type, d.doc_no, d.doc_date::text, d.status, p.code, p.name, NULL, d.doc_date, d.updated_at
              FROM doc d
              LEFT JOIN party p ON p.id = d.party_id
              WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type IN ('IMR', 'WRJ')
                AND @Key IN (upper(d.extra->>'serialNo'), upper(d.extra->>'oldSerialNo'), upper(d.extra->>'newSerialNo'))
            ) t
            ORDER BY t.sort_date, t.sort_ts
            LIMIT 200
            """,
            new { CompanyId = companyId, Key = key }, cancellationToken: ct));

        // Events are fetched even when no live unit was found, so unit can be null while the list
        // still has entries.
        return Results.Ok(new SerialTraceDto(unit, events.AsList()));
    }
}
