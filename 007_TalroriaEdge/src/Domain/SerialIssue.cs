/*
 * Keeps the serial_unit register in step with sales, deliveries, returns, transfers and
 * adjustments, on the caller's connection and transaction. ApplyAsync always calls ReleaseAsync
 * first, so posting the same document again starts from the state before its earlier run. After
 * that it validates each line's serials against locked register rows. Then it writes the new
 * status, warehouse and current_doc_id per line. LastHolderSql and LineWarehouseSql are SQL
 * fragments spliced into the release updates; they correlate on the alias su and read the
 * @CompanyId and @DocId parameters of the enclosing statement.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

// Document side of the serial register. A line whose item is serial-tracked names its units in the
// doc_line serialNos array, and those units move with the document. A sale or delivery takes IN_STOCK units
// to SOLD. A sales return brings sold units back IN_STOCK. A purchase return takes units to RETURNED_SUPPLIER.
// The outgoing side of an adjustment takes units to SCRAPPED. A transfer moves units to the destination
// warehouse. Applying a document first releases whatever it did before, then applies afresh.
internal static class SerialIssue
{
    /// <summary>
    /// One document line as the serial logic sees it. When serials are given, BaseQty must be a
    /// whole number equal to their count. WarehouseId falls back to the header warehouse, Direction
    /// is read only for ADJ, and ToWarehouseId only for STN.
    /// </summary>
    internal sealed record Line(
        int LineNo, Guid? ItemId, decimal BaseQty, Guid? WarehouseId, bool MovesStock, bool TrackSerial,
        IReadOnlyList<string> SerialNos, string? Direction = null, Guid? ToWarehouseId = null);

    /// <summary>
    /// ApplyAsync returns without touching the register for any other type; ReleaseAsync has no
    /// branch for them either.
    /// </summary>
    internal static bool Applies(string docType) => docType is "SI" or "DN" or "SR" or "PR" or "STN" or "ADJ";

    // Undo what this document did to the serial register (an edit or a cancel). Only units whose current
    // holder is this document move; a unit repointed by a later document is left alone.
    internal static async Task ReleaseAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string docType, Guid userId,
        CancellationToken ct)
    {
        // Shared by every release statement; the property names match the @CompanyId, @DocId and
        // @UserId placeholders, which the spliced LastHolderSql and LineWarehouseSql fragments
        // also use.
        var args = new { CompanyId = companyId, DocId = docId, UserId = userId };

        // The order of the two updates matters. The soft-delete runs first, and the second update
        // filters NOT is_deleted, so provisional units never come back as IN_STOCK stock that was
        // never received.
        if (docType is "SI" or "DN")
        {
            // Provisional units this sale created are soft-deleted; the units it sold go back to IN_STOCK,
            // in the warehouse the sale took them from.
            await conn.ExecuteAsync(new CommandDefinition(@"UPDATE serial_unit
SET is_deleted = true, provisional_sale = false, updated_by = @UserId
WHERE company_id = @CompanyId AND current_doc_id = @DocId AND status = 'SOLD' AND provisional_sale AND NOT is_deleted",
                args, tx, cancellationToken: ct));
            // When LastHolderSql finds no other document, the subquery yields NULL and the unit
            // ends with no holder. The warehouse comes from sold_from_warehouse_id, which the sale
            // branch of ApplyAsync recorded.
            await conn.ExecuteAsync(new CommandDefinition(
                $@"UPDATE serial_unit su
SET status = 'IN_STOCK',
    warehouse_id = COALESCE(su.sold_from_warehouse_id, su.warehouse_id),
    sold_party_id = NULL, sold_from_warehouse_id = NULL,
    warranty_start = NULL, warranty_end = NULL,
    current_doc_id = ({LastHolderSql}),
    updated_by = @UserId
WHERE su.company_id = @CompanyId AND su.current_doc_id = @DocId AND su.status = 'SOLD' AND NOT su.is_deleted",
                args, tx, cancellationToken: ct));
        }
        else if (docType == "SR")
        {
            // The units this return took back go out again as SOLD, to the party and warehouse of the
            // latest sale that named them.
            const string latestSaleSql = @"SELECT {COL} FROM doc_line l JOIN doc d ON d.id = l.doc_id
WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI', 'DN') AND d.status IN ('SUBMITTED', 'AMENDED')
  AND NOT d.is_deleted AND NOT l.is_deleted AND d.id <> @DocId
  AND upper(su.serial_no) IN (SELECT upper(x) FROM unnest(l.serial_nos) AS x)
  AND COALESCE((SELECT SUM(s.qty_in - s.qty_out) FROM stock_ledger s
                WHERE s.doc_id = d.id AND s.item_id = su.item_id AND NOT s.is_deleted), 0) < 0
ORDER BY d.doc_date DESC, COALESCE(d.posted_at, d.updated_at) DESC LIMIT 1";
            // latestSaleSql is a template whose {COL} is replaced three times, so party, warehouse
            // and document id come from the same sale. That sale must have net outgoing stock for
            // the item (qty_in minus qty_out below zero). If no sale qualifies, sold_party_id
            // becomes NULL, sold_from_warehouse_id falls back to the unit's current warehouse, and
            // current_doc_id stays on this return. All SET expressions read the old row, so
            // su.warehouse_id is captured before it is set to NULL.
            await conn.ExecuteAsync(new CommandDefinition(
                $@"UPDATE serial_unit su
SET status = 'SOLD',
    sold_party_id = ({latestSaleSql.Replace("{COL}", "d.party_id")}),
    sold_from_warehouse_id = COALESCE(({latestSaleSql.Replace("{COL}", "COALESCE(l.warehouse_id, d.warehouse_id)")}), su.warehouse_id),
    warehouse_id = NULL,
    current_doc_id = COALESCE(({latestSaleSql.Replace("{COL}", "d.id")}), su.current_doc_id),
    updated_by = @UserId
WHERE su.company_id = @CompanyId AND su.current_doc_id = @DocId AND su.status = 'IN_STOCK' AND NOT su.is_deleted",
                args, tx, cancellationToken: ct));
        }
        else if (docType is "PR" or "ADJ")
        {
            // ApplyAsync stored the issuing warehouse in sold_from_warehouse_id, so that is tried
            // first. Next comes the warehouse of this document's line that named the serial, then
            // the current value. Only RETURNED_SUPPLIER and SCRAPPED units still held by this
            // document move.
            await conn.ExecuteAsync(new CommandDefinition(
                $@"UPDATE serial_unit su
SET status = 'IN_STOCK',
    warehouse_id = COALESCE(su.sold_from_warehouse_id, {LineWarehouseSql}, su.warehouse_id),
    sold_from_warehouse_id = NULL,
    current_doc_id = ({LastHolderSql}),
    updated_by = @UserId
WHERE su.company_id = @CompanyId AND su.current_doc_id = @DocId
  AND su.status IN ('RETURNED_SUPPLIER', 'SCRAPPED') AND NOT su.is_deleted",
                args, tx, cancellationToken: ct));
        }
        else if (docType == "STN")
        {
            // A transfer saved its source warehouse in sold_from_warehouse_id, so this puts the
            // unit back there and leaves its status alone. A unit sold after the transfer has
            // another current_doc_id and is not matched.
            await conn.ExecuteAsync(new CommandDefinition(
                $@"UPDATE serial_unit su
SET warehouse_id = COALESCE(su.sold_from_warehouse_id, {LineWarehouseSql}, su.warehouse_id),
    sold_from_warehouse_id = NULL,
    current_doc_id = ({LastHolderSql}),
    updated_by = @UserId
WHERE su.company_id = @CompanyId AND su.current_doc_id = @DocId AND su.status = 'IN_STOCK' AND NOT su.is_deleted",
                args, tx, cancellationToken: ct));
        }
    }

    // Release whatever this document did, then validate and apply its serial lines: check the units the
    // lines name, move them to their new status and warehouse, and mark the document as their current holder.
    // allowUnregistered decides, per item, whether a serial the register does not know may be recorded as a
    // provisional sold unit; without it, or on a return, an unknown serial is rejected.
    internal static async Task ApplyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string docType,
        Guid? partyId, DateTime docDate, Guid? headerWarehouseId, IReadOnlyList<Line> lines, Guid userId,
        CancellationToken ct, Func<Guid, Task<bool>>? allowUnregistered = null, bool serialsOptional = false)
    {
        // Returning here leaves the register untouched, including any earlier marks of this
        // document.
        if (!Applies(docType)) { return; }
        // Release must come first. Re-saving a sale that names the same serial would otherwise
        // find the unit SOLD by this very document and fail with SERIAL_NOT_IN_STOCK.
        await ReleaseAsync(conn, tx, companyId, docId, docType, userId, ct);

        // One set spans all lines and ignores case, so "ab1" on one line and "AB1" on another
        // raise SERIAL_DUPLICATE.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            // Such lines get no serial checks at all, even when serials are listed.
            if (!line.MovesStock || line.ItemId == null) { continue; }
            // Only the outgoing side of an adjustment carries serials.
            if (docType == "ADJ" && !string.Equals(line.Direction, "OUT", StringComparison.OrdinalIgnoreCase)) { continue; }

            // A null list counts as empty, and blank entries are dropped, so ["", " X "] becomes
            // ["X"].
            var serials = (line.SerialNos ?? [])
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            var warehouseId = line.WarehouseId ?? headerWarehouseId;

            if (serials.Length == 0)
            {
                // Serials are required only when units of the item could be named: sold units for a
                // return, in-stock units in the line's warehouse otherwise.
                if (line.TrackSerial && !serialsOptional)
                {
                    // In the in-stock check, a unit with no warehouse, or a line with no
                    // warehouse, counts as a match. When nothing matches, the line passes without
                    // serials.
                    var serialRequired = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                        docType == "SR"
                            ? "SELECT EXISTS (SELECT 1 FROM serial_unit WHERE company_id = @CompanyId AND item_id = @ItemId AND status = 'SOLD' AND NOT is_deleted)"
                            : @"SELECT EXISTS (SELECT 1 FROM serial_unit
               WHERE company_id = @CompanyId AND item_id = @ItemId AND status = 'IN_STOCK' AND NOT is_deleted
                 AND (@WarehouseId IS NULL OR warehouse_id IS NULL OR warehouse_id = @WarehouseId))",
                        new { CompanyId = companyId, ItemId = line.ItemId.Value, WarehouseId = warehouseId },
                        tx, cancellationToken: ct));
                    if (serialRequired)
                    {
                        throw new TalroriaPostingException("SERIAL_REQUIRED",
                            $"Line {line.LineNo}: serial-tracked item requires serialNos "
                            + $"({(docType == "SR" ? "the returned units" : "the units being issued")}).");
                    }
                }
                // A line without serials moves no units.
                continue;
            }
            // This check runs whenever serials are given, whether or not TrackSerial is set.
            // BaseQty 2.5 fails, BaseQty 3 with two serials fails, and BaseQty 2 with two serials
            // passes.
            if (line.BaseQty != decimal.Truncate(line.BaseQty) || serials.Length != line.BaseQty)
            {
                throw new TalroriaPostingException("SERIAL_COUNT",
                    $"Line {line.LineNo}: serialNos count must equal base quantity {line.BaseQty}.");
            }
            foreach (var serial in serials)
            {
                if (!seen.Add(serial))
                {
                    throw new TalroriaPostingException("SERIAL_DUPLICATE", $"Line {line.LineNo}: duplicate serial '{serial}' in this document.");
                }
            }

            // Rows are matched upper-case on both sides and locked FOR UPDATE, so no concurrent
            // transaction can change them between these checks and the updates below. The query
            // does not filter by item; that is checked per serial further down. The dictionary is
            // keyed by upper-cased serial.
            var units = (await conn.QueryAsync<UnitRow>(new CommandDefinition(
                @"SELECT su.id AS Id, su.serial_no AS SerialNo, su.item_id AS ItemId, i.code AS ItemCode, su.status AS Status,
       su.provisional_sale AS ProvisionalSale, su.warehouse_id AS WarehouseId, w.code AS WarehouseCode
FROM serial_unit su
JOIN item i ON i.id = su.item_id
LEFT JOIN warehouse w ON w.id = su.warehouse_id
WHERE su.company_id = @CompanyId AND NOT su.is_deleted AND upper(su.serial_no) = ANY(@Serials)
FOR UPDATE OF su",
                new { CompanyId = companyId, Serials = serials.Select(s => s.ToUpperInvariant()).ToArray() },
                tx, cancellationToken: ct)))
                .ToDictionary(u => u.SerialNo.ToUpperInvariant(), StringComparer.Ordinal);

            var provisionalIds = new List<Guid>();
            foreach (var serial in serials)
            {
                if (!units.TryGetValue(serial.ToUpperInvariant(), out var unit))
                {
                    // An unknown serial is rejected on any document other than a sale or delivery,
                    // or when no allowUnregistered callback is given. Otherwise the callback decides
                    // per item.
                    var rejected = docType is not ("SI" or "DN") || allowUnregistered == null || !await allowUnregistered(line.ItemId.Value);
                    if (rejected)
                    {
                        throw new TalroriaPostingException("SERIAL_UNKNOWN",
                            $"Line {line.LineNo}: serial '{serial}' is not in the serial register.");
                    }
                    // A serial the register has never seen lands as a provisional SOLD unit, or revives a
                    // deleted row with the same serial.
                    var start = DateOnly.FromDateTime(docDate);
                    // The insert selects from the item row, and the warranty end is the document
                    // date plus warranty_months when that is positive, NULL otherwise. With 12
                    // months, warranty_end is one year after warranty_start. ON CONFLICT updates
                    // only a soft-deleted row; a live row with that serial makes the WHERE fail,
                    // so no id comes back.
                    var createdId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                        @"INSERT INTO serial_unit
  (company_id, item_id, serial_no, status, warehouse_id, current_doc_id, sold_party_id, sold_from_warehouse_id,
   provisional_sale, warranty_start, warranty_end, updated_by)
SELECT @CompanyId, @ItemId, @Serial, 'SOLD', NULL, @DocId, @PartyId, @WarehouseId, true, @Start::date,
       CASE WHEN i.warranty_months IS NOT NULL AND i.warranty_months > 0
            THEN (@Start::date + make_interval(months => i.warranty_months::int))::date END,
       @UserId
FROM item i WHERE i.id = @ItemId
ON CONFLICT (company_id, serial_no) DO UPDATE
  SET item_id = EXCLUDED.item_id, status = 'SOLD', warehouse_id = NULL, current_doc_id = EXCLUDED.current_doc_id,
      sold_party_id = EXCLUDED.sold_party_id, sold_from_warehouse_id = EXCLUDED.sold_from_warehouse_id,
      provisional_sale = true, warranty_start = EXCLUDED.warranty_start, warranty_end = EXCLUDED.warranty_end,
      is_deleted = false, updated_by = EXCLUDED.updated_by
  WHERE serial_unit.is_deleted
RETURNING id",
                        new
                        {
                            CompanyId = companyId, ItemId = line.ItemId.Value, Serial = serial,
                            DocId = docId, PartyId = partyId, WarehouseId = warehouseId,
                            Start = start, UserId = userId
                        },
                        tx, cancellationToken: ct));
                    // An empty id means the statement returned no row, so the serial could be
                    // neither inserted nor revived.
                    if (createdId == Guid.Empty)
                    {
                        throw new TalroriaPostingException("SERIAL_NOT_IN_STOCK",
                            $"Line {line.LineNo}: serial '{serial}' is already held in the serial register.");
                    }
                    provisionalIds.Add(createdId);
                    // The provisional row is already in its final state, so it stays out of the
                    // ids updated below.
                    continue;
                }
                // Needed because the lookup matched serials across all items of the company.
                if (unit.ItemId != line.ItemId.Value)
                {
                    throw new TalroriaPostingException("SERIAL_ITEM_MISMATCH",
                        $"Line {line.LineNo}: serial '{serial}' belongs to item {unit.ItemCode}, not this line's item.");
                }
                // A return may only name SOLD units; every other type may only name IN_STOCK
                // units.
                if (docType == "SR")
                {
                    if (unit.Status != "SOLD")
                    {
                        throw new TalroriaPostingException("SERIAL_NOT_SOLD",
                            $"Line {line.LineNo}: serial '{serial}' is {unit.Status}; only a sold unit can be returned.");
                    }
                }
                else
                {
                    if (unit.Status != "IN_STOCK")
                    {
                        throw new TalroriaPostingException("SERIAL_NOT_IN_STOCK",
                            $"Line {line.LineNo}: serial '{serial}' is {unit.Status}, not in stock.");
                    }
                    // The warehouse check applies only when both sides are known. A unit without a
                    // warehouse, or a line without one, passes.
                    if (warehouseId != null && unit.WarehouseId != null && unit.WarehouseId != warehouseId)
                    {
                        throw new TalroriaPostingException("SERIAL_WAREHOUSE",
                            $"Line {line.LineNo}: serial '{serial}' is in warehouse {unit.WarehouseCode}, not the warehouse this line issues from.");
                    }
                }
            }

            // Only units found in the register are listed here; provisional units created above
            // are already written.
            var ids = serials.Where(s => units.ContainsKey(s.ToUpperInvariant()))
                .Select(s => units[s.ToUpperInvariant()].Id).ToArray();
            if (docType == "SR")
            {
                // The unit lands in the line's warehouse, or else the one it was sold from.
                // Clearing sold_party_id and sold_from_warehouse_id is why the return release
                // rebuilds them from latestSaleSql.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE serial_unit
SET status = 'IN_STOCK', warehouse_id = COALESCE(@WarehouseId, sold_from_warehouse_id),
    sold_party_id = NULL, sold_from_warehouse_id = NULL, current_doc_id = @DocId, updated_by = @UserId
WHERE company_id = @CompanyId AND id = ANY(@Ids)",
                    new { CompanyId = companyId, Ids = ids, WarehouseId = warehouseId, DocId = docId, UserId = userId },
                    tx, cancellationToken: ct));
            }
            else if (docType is "PR" or "ADJ")
            {
                // The source warehouse is kept in sold_from_warehouse_id so ReleaseAsync can
                // restore it. PR gives RETURNED_SUPPLIER and ADJ gives SCRAPPED.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE serial_unit
SET status = @Status, sold_from_warehouse_id = warehouse_id, warehouse_id = NULL, current_doc_id = @DocId, updated_by = @UserId
WHERE company_id = @CompanyId AND id = ANY(@Ids) AND status = 'IN_STOCK'",
                    new
                    {
                        CompanyId = companyId, Ids = ids, DocId = docId, UserId = userId,
                        Status = docType == "PR" ? "RETURNED_SUPPLIER" : "SCRAPPED"
                    },
                    tx, cancellationToken: ct));
            }
            else if (docType == "STN")
            {
                // Raised after the line's units were validated but before they move; lines handled
                // earlier have already been written.
                if (line.ToWarehouseId == null)
                {
                    throw new TalroriaPostingException("BAD_LINE_EXTRA", $"Line {line.LineNo}: a transfer line needs its destination warehouse.");
                }
                // sold_from_warehouse_id doubles as the transfer's source warehouse for
                // ReleaseAsync; the status stays IN_STOCK.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE serial_unit
SET sold_from_warehouse_id = warehouse_id, warehouse_id = @ToWarehouse, current_doc_id = @DocId, updated_by = @UserId
WHERE company_id = @CompanyId AND id = ANY(@Ids) AND status = 'IN_STOCK'",
                    new
                    {
                        CompanyId = companyId, Ids = ids, ToWarehouse = line.ToWarehouseId.Value,
                        DocId = docId, UserId = userId
                    },
                    tx, cancellationToken: ct));
            }
            else
            {
                // This branch covers SI and DN. It records the issuing warehouse for release, sets
                // the party, and starts the warranty on the document date with the same month rule
                // as the provisional insert.
                var start = DateOnly.FromDateTime(docDate);
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE serial_unit su
SET status = 'SOLD', sold_from_warehouse_id = su.warehouse_id, warehouse_id = NULL,
    sold_party_id = @PartyId, current_doc_id = @DocId,
    warranty_start = @Start::date,
    warranty_end = CASE WHEN i.warranty_months IS NOT NULL AND i.warranty_months > 0
                        THEN (@Start::date + make_interval(months => i.warranty_months::int))::date END,
    updated_by = @UserId
FROM item i
WHERE i.id = su.item_id AND su.company_id = @CompanyId AND su.id = ANY(@Ids) AND su.status = 'IN_STOCK'",
                    new { CompanyId = companyId, Ids = ids, PartyId = partyId, DocId = docId, Start = start, UserId = userId },
                    tx, cancellationToken: ct));
            }
        }
    }

    // The latest other submitted document that brought the unit in (or transferred it), used as the
    // unit's holder once this document's mark is released.
    internal const string LastHolderSql = @"SELECT h.id FROM doc h JOIN doc_line hl ON hl.doc_id = h.id
WHERE h.company_id = @CompanyId AND h.id <> @DocId AND h.doc_type IN ('GRN', 'PI', 'ADJ', 'OST', 'SR', 'STN')
  AND h.status IN ('SUBMITTED', 'AMENDED') AND NOT h.is_deleted AND NOT hl.is_deleted
  AND upper(su.serial_no) IN (SELECT upper(x) FROM unnest(hl.serial_nos) AS x)
  AND (h.doc_type = 'STN' OR COALESCE((SELECT SUM(s.qty_in - s.qty_out) FROM stock_ledger s
                                       WHERE s.doc_id = h.id AND s.item_id = su.item_id AND NOT s.is_deleted), 0) > 0)
ORDER BY h.doc_date DESC, COALESCE(h.posted_at, h.updated_at) DESC LIMIT 1";

    /// <summary>
    /// A correlated subquery on su. It returns the warehouse of this document's line that names the
    /// serial, preferring the line's warehouse over the header's. LIMIT 1 picks one line if several
    /// name it. Only the PR, ADJ and STN releases use it.
    /// </summary>
    private const string LineWarehouseSql = @"(SELECT COALESCE(ol.warehouse_id, od.warehouse_id) FROM doc_line ol JOIN doc od ON od.id = ol.doc_id
 WHERE od.id = @DocId AND NOT ol.is_deleted AND upper(su.serial_no) IN (SELECT upper(x) FROM unnest(ol.serial_nos) AS x) LIMIT 1)";

    /// <summary>
    /// Dapper fills this row by the column aliases of the lookup query in ApplyAsync.
    /// </summary>
    private sealed class UnitRow
    {
        public Guid Id { get; set; }
        public string SerialNo { get; set; } = "";
        public Guid ItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string Status { get; set; } = "";
        public bool ProvisionalSale { get; set; }
        /// <summary>
        /// NULL once ApplyAsync has moved the unit out (SOLD, RETURNED_SUPPLIER, SCRAPPED); the
        /// warehouse check then lets it through.
        /// </summary>
        public Guid? WarehouseId { get; set; }
        /// <summary>
        /// Comes from a LEFT JOIN, so it is NULL whenever WarehouseId is.
        /// </summary>
        public string? WarehouseCode { get; set; }
    }
}
