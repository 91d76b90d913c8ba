/*
 * Builds two read-only JSON views of a company's opening balances, both answered from PostgreSQL
 * queries on one connection per request. ReconciliationAsync ties the account, bill and stock
 * openings of one fiscal year to the opening documents through claim keys in
 * doc_submit_idempotency that start with the year, then judges balance from the net figure.
 * ItemOpeningGetAsync lists, for each warehouse the caller may see, an item's ledger balance, its
 * non-opening movements and its lines in the live opening stock voucher. It reads vouchers with
 * LiveOpeningDocsAsync, then their lines with OpeningLinesAsync, and YearOfClaim turns a voucher's
 * claim key back into its year.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

// Opening balancing. Every opening parks its other side on the opening-balance
// account, so that account netting to zero means the openings entered balance.
internal static partial class OpeningBalancesApi
{
    /// <summary>
    /// The opening balances of one fiscal year in one view: the account, bill and
    /// stock openings, the documents that posted them, the totals, and whether the
    /// opening-balance account nets to zero.
    /// </summary>
    public static async Task<IResult> ReconciliationAsync(string? fiscalYear, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.CRM) is { } g) return g;
        // A non-null result from CompanyWideOnlyAsync is returned as-is, so the year is validated
        // only after the feature and scope checks pass.
        if (await CompanyWideOnlyAsync(scope, ct) is { } bad) return bad;
        var year = NormalizeYear(fiscalYear);
        // NormalizeYear yields null for any year it rejects, and that is answered with a
        // validation error before any query runs.
        if (year is null) return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");
        var companyId = await scope.CompanyIdAsync(ct);

        // One connection serves every query below in sequence and is disposed when the method
        // returns.
        await using var conn = await db.OpenConnectionAsync(ct);
        var bills = (await LiveBillsAsync(conn, companyId, year, ct))
            .Select(BillDto).ToList();
        // Net the money legs per account: debits positive, credits negative.
        var (accounts, debitTotal, creditTotal, net, balAccount, enteredOnOpening) =
            await NetByAccountAsync(conn, companyId, year, ct);

        // Only stock claims whose key is the year followed by '|' count. With year "Y1", key
        // "Y1|MAIN" matches, but "Y10|X" does not, because only its first three characters are
        // compared with "Y1|". Rows are summed per warehouse and item, keeping the highest rate
        // and the lowest document number, and items whose quantity nets to zero are dropped.
        var stock = (await conn.QueryAsync<(string WarehouseCode, string ItemCode, string ItemName,
                decimal Qty, decimal Rate, decimal Value, string? Unused, string DocNo)>(new CommandDefinition(@"
SELECT w.code, i.code, i.name, SUM(s.qty_in - s.qty_out), MAX(s.rate), SUM(s.value_delta), NULL::text, MIN(d.doc_no)
FROM doc_submit_idempotency k
JOIN doc d ON d.id = k.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
JOIN stock_ledger s ON s.doc_id = d.id AND NOT s.is_deleted
JOIN item i ON i.id = s.item_id JOIN warehouse w ON w.id = s.warehouse_id
WHERE k.company_id = @CompanyId AND k.endpoint = @Stock AND NOT k.is_deleted AND k.status = 'POSTED'
  AND left(k.idempotency_key, length(@Year) + 1) = @Year || '|'
GROUP BY w.code, i.code, i.name
HAVING SUM(s.qty_in - s.qty_out) <> 0
ORDER BY w.code, i.code",
                new { CompanyId = companyId, Year = year, Stock = StockEndpoint }, cancellationToken: ct)))
            .Select(r => new { warehouseCode = r.WarehouseCode, itemCode = r.ItemCode, itemName = r.ItemName,
                qty = r.Qty, rate = r.Rate, value = r.Value,
                docNo = r.DocNo })
            .ToList();

        // The opening documents of the year, in document-number order.
        var docKinds = (await conn.QueryAsync<(string EP, string Key, string DocNo, string Status,
                string DocDate)>(new CommandDefinition(@"
SELECT k.endpoint, k.idempotency_key, d.doc_no, d.status, d.doc_date::text
FROM doc_submit_idempotency k JOIN doc d ON d.id = k.doc_id AND NOT d.is_deleted
WHERE k.company_id = @CompanyId AND NOT k.is_deleted AND k.status = 'POSTED'
  AND k.endpoint IN (@Fin, @Bill, @Stock)
  AND (k.idempotency_key = @Year OR left(k.idempotency_key, length(@Year) + 1) = @Year || '|')
ORDER BY d.doc_no",
                new { CompanyId = companyId, Year = year, Fin = FinancialEndpoint,
                    Bill = BillEndpoint, Stock = StockEndpoint }, cancellationToken: ct)))
            .Select(r => new { kind = r.EP == BillEndpoint ? "Bill" : r.EP == StockEndpoint ? "Stock" : "Accounts",
                key = r.Key, docNo = r.DocNo, status = r.Status, date = r.DocDate })
            .ToList();
        // The literal currency code is used when the company row is missing or its base_currency
        // is null.
        var baseCcy = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId },
            cancellationToken: ct)) ?? "AED";
        // Balance depends only on net rounding to zero at two decimals: 0.004 counts as BALANCED,
        // while 0.005 or -0.005 stays OPEN. The debit and credit totals do not enter into it.
        bool balanced = Math.Abs(net) < 0.005m;
        // difference is debitTotal minus creditTotal and is reported separately from companyNet,
        // so the two figures can disagree.
        return Results.Ok(new { fiscalYear = year, currency = baseCcy, accounts, parties = bills, stock, docs = docKinds,
            totals = new { debit = debitTotal, credit = creditTotal, difference = debitTotal - creditTotal },
            balancing = new { accountCode = balAccount, enteredOnOpeningAccount = enteredOnOpening,
                companyNet = net, status = balanced ? "BALANCED" : "OPEN",
                message = balanced
                    ? "The opening-balance account nets to zero: the opening trial balance is complete."
                    : $"The opening-balance account still holds {net.ToString("N2", CultureInfo.InvariantCulture)}: the openings entered do not yet balance (capital / a ledger is missing or a figure is wrong)." } });
    }

    /// <summary>
    /// Reads every submitted or amended, non-deleted voucher that OpeningStock.IsOpeningSql
    /// accepts, with its warehouse and the newest posted, non-deleted stock-endpoint claim key for
    /// that voucher. ClaimKey is null when no such claim exists, and ItemOpeningGetAsync treats
    /// that as locked.
    /// </summary>
    private static async Task<List<ItemOpeningDocRow>> LiveOpeningDocsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Column aliases match the ItemOpeningDocRow parameter names so that Dapper can map each
        // row by name.
        var sql = "SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date::text AS DocDate, d.status AS Status, d.doc_type AS DocType,\r\n       w.id AS WarehouseId, w.code AS WarehouseCode,\r\n       (SELECT k.idempotency_key FROM doc_submit_idempotency k\r\n         WHERE k.company_id = d.company_id AND k.endpoint = @Endpoint AND k.doc_id = d.id AND k.status = 'POSTED' AND NOT k.is_deleted\r\n         ORDER BY k.updated_at DESC LIMIT 1) AS ClaimKey\r\nFROM doc d JOIN warehouse w ON w.id = d.warehouse_id\r\nWHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND " + OpeningStock.IsOpeningSql("d");
        var cmdDef = new CommandDefinition(sql, new { CompanyId = companyId, Endpoint = StockEndpoint }, cancellationToken: ct);
        var rows = await conn.QueryAsync<ItemOpeningDocRow>(cmdDef);
        return rows.AsList<ItemOpeningDocRow>();
    }

    /// <summary>
    /// Returns the non-deleted lines of the given vouchers in voucher then line order. A null
    /// onlyItem returns the lines of every item, while a value keeps only that item's lines.
    /// </summary>
    private static Task<IEnumerable<ItemOpeningLineRow>> OpeningLinesAsync(NpgsqlConnection conn, Guid[] docIds, Guid? onlyItem, CancellationToken ct)
    {
        var sql = "SELECT dl.doc_id AS DocId, i.code AS ItemCode, dl.qty AS Qty, u.code AS UomCode, dl.factor AS Factor, dl.rate AS Rate,\r\n       dl.batch_no AS BatchNo, dl.expiry_date::text AS ExpiryDate, dl.serial_nos AS SerialNos\r\nFROM doc_line dl\r\nJOIN item i ON i.id = dl.item_id\r\nLEFT JOIN uom u ON u.id = dl.uom_id\r\nWHERE dl.doc_id = ANY(@Docs) AND NOT dl.is_deleted AND (@Item::uuid IS NULL OR dl.item_id = @Item)\r\nORDER BY dl.doc_id, dl.line_no";
        var cmdDef = new CommandDefinition(sql, new { Docs = docIds, Item = onlyItem }, cancellationToken: ct);
        return conn.QueryAsync<ItemOpeningLineRow>(cmdDef);
    }

    /// <summary>
    /// Gives the text before the first '|', or the whole key when it has none: "Y1|MAIN" gives "Y1"
    /// and "Y1" gives "Y1". A null or empty key gives an empty string.
    /// </summary>
    private static string YearOfClaim(string? key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        var i = key.IndexOf('|');
        return i >= 0 ? key.Substring(0, i) : key;
    }

    /// <summary>
    /// Per warehouse, an item's live stock, its later movements and its lines in the
    /// live opening stock voucher, with whether those lines can be edited here.
    /// </summary>
    public static async Task<IResult> ItemOpeningGetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct, Security.IUserContextAccessor? users = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } g) return g;
        // Without an accessor the actor is null, and it is passed as null to the warehouse scope
        // and branch filter below.
        var actor = users is null ? null : await users.GetAsync(ct);
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The item must belong to the current company and not be deleted. Its inner join to uom
        // means an item without a matching base unit is also reported as not found.
        var item = await conn.QuerySingleOrDefaultAsync<(string ItemCode, string ItemName, string BaseUomCode,
                string ItemType, bool TrackBatch, bool TrackExpiry, bool TrackSerial)?>(new CommandDefinition(@"
SELECT i.code, i.name, bu.code, i.item_type, i.track_batch, i.track_expiry, i.track_serial
FROM item i JOIN uom bu ON bu.id = i.base_uom
WHERE i.id = @Id AND i.company_id = @CompanyId AND NOT i.is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (item is null) return ApiErrors.NotFound("That item no longer exists.");

        // Only active, non-deleted warehouses pass, and WarehouseScopeSql may narrow them further
        // using the AllowedBranchIds parameter.
        var warehouses = (await conn.QueryAsync<(Guid Id, string Code, string Name)>(new CommandDefinition(
            "SELECT w.id, w.code, w.name FROM warehouse w WHERE w.company_id = @CompanyId AND NOT w.is_deleted AND w.is_active" +
            ItemTabsApi.WarehouseScopeSql(actor, "w") + " ORDER BY w.code",
            new { CompanyId = companyId, AllowedBranchIds = DocsApi.AllowedBranchIdsOf(actor) },
            cancellationToken: ct))).AsList();

        // Voucher and lines are read in separate queries (two open readers on the
        // same connection are not a thing).
        var docs = await LiveOpeningDocsAsync(conn, companyId, ct);
        // With no vouchers the line query is skipped entirely. Otherwise only this item's lines
        // are read.
        var lines = docs.Count == 0 ? new List<ItemOpeningLineRow>() : (await OpeningLinesAsync(conn,
            [.. docs.Select(d => d.DocId)], id, ct)).AsList();

        // Balances cover every non-deleted ledger row of the item, openings included, keyed by
        // warehouse.
        var balances = (await conn.QueryAsync<(Guid WarehouseId, decimal Qty, decimal Value)>(
            new CommandDefinition(@"
SELECT warehouse_id, COALESCE(SUM(qty_in - qty_out), 0), COALESCE(SUM(value_delta), 0)
FROM stock_ledger WHERE company_id = @CompanyId AND item_id = @Id AND NOT is_deleted
GROUP BY warehouse_id",
                new { CompanyId = companyId, Id = id }, cancellationToken: ct)))
            .ToDictionary(r => r.WarehouseId);
        // Movements from any document other than an opening stock voucher;
        // reversals are not counted.
        var moved = (await conn.QueryAsync<(Guid WarehouseId, long MovementCount)>(
                new CommandDefinition(@"
SELECT s.warehouse_id, COUNT(*)
FROM stock_ledger s JOIN doc d ON d.id = s.doc_id
WHERE s.company_id = @CompanyId AND s.item_id = @Id AND NOT s.is_deleted AND NOT s.is_reversal
  AND NOT (d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))
GROUP BY s.warehouse_id",
                    new { CompanyId = companyId, Id = id }, cancellationToken: ct)))
            .ToDictionary(r => r.WarehouseId, r => r.MovementCount);

        // Each visible warehouse yields one entry, even when it has no voucher, ledger rows or
        // movements.
        var rows = warehouses.Select(w =>
        {
            // Only the first voucher read for the warehouse is shown, and any further one is
            // ignored.
            var doc = docs.FirstOrDefault(d => d.WarehouseId == w.Id);
            var ls = doc is null ? [] : lines.Where(l => l.DocId == doc.DocId).ToList();
            // A warehouse missing from either dictionary keeps the default values, so it reports
            // zero quantity, zero value and zero movements.
            balances.TryGetValue(w.Id, out var b);
            moved.TryGetValue(w.Id, out var m);
            string? note = null;
            // A voucher with no posted stock-endpoint claim locks the warehouse. An OST voucher is
            // edited in its own screen, and any other type must be cancelled first. canEdit
            // depends only on this note, so a warehouse with later movements is still editable,
            // and one with no voucher is always editable.
            if (doc is not null && doc.ClaimKey is null)
                note = doc.DocType == "OST"
                    ? $"{w.Name} already has Opening Stock voucher {doc.DocNo} made in the Opening Stock screen. Change this item's line in that voucher."
                    : $"{w.Name} has opening stock {doc.DocNo} posted as an old stock adjustment. Cancel it first, then enter the opening stock here.";
            // fiscalYear is null only when there is no voucher. A voucher with a null claim key
            // gives an empty string through YearOfClaim.
            return new
            {
                warehouseCode = w.Code, warehouseName = w.Name,
                onHand = b.Qty, stockValue = b.Value, movements = m,
                docId = doc?.DocId, docNo = doc?.DocNo, docDate = doc?.DocDate,
                // The year is the claim key's first band.
                fiscalYear = doc is null ? null : YearOfClaim(doc.ClaimKey),
                canEdit = note is null,
                lockReason = note,
                rows = ls.Select(l => new
                {
                    qty = l.Qty, uomCode = l.UomCode ?? item.Value.BaseUomCode,
                    factor = l.Factor, baseQty = l.Qty * l.Factor, rate = l.Rate,
                    batchNo = l.BatchNo ?? "", expiryDate = l.ExpiryDate ?? "", serialNos = l.SerialNos ?? [],
                    value = Math.Round(l.Qty * l.Rate, 2, MidpointRounding.AwayFromZero)
                }).ToList()
            };
        }).ToList();

        // The unit falls back to the item's base unit when a line has none. baseQty is qty ×
        // factor, so 3 at factor 12 gives 36. value rounds qty × rate, not baseQty × rate, half
        // away from zero: 3 × 1.255 = 3.765 gives 3.77. asOf is the server's local date.
        return Results.Ok(new
        {
            itemCode = item.Value.ItemCode, itemName = item.Value.ItemName,
            baseUom = item.Value.BaseUomCode, itemType = item.Value.ItemType,
            trackBatch = item.Value.TrackBatch, trackExpiry = item.Value.TrackExpiry,
            trackSerial = item.Value.TrackSerial,
            asOf = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            warehouses = rows
        });
    }
}
