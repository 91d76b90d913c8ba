/*
 * Serves the inventory endpoints, each of which first checks the Inventory feature gate and
 * resolves the caller's company. The list and stock reads aggregate doc_line and stock_ledger rows
 * in SQL. The adjustment preview walks the request lines against live warehouse quantities without
 * writing anything. Drafts are inserted as a doc header plus numbered doc_line rows, then handed
 * to the posting engine. A draft the engine refuses is deleted, or soft-deleted when foreign keys
 * block the delete.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi
{

    public static async Task<IResult> ListAsync(string? type,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        // A null docType means no filter, and every STN, ADJ and OST document is listed.
        var docType = NormalizeDocType(type);
        if (docType is not null and not ("STN" or "ADJ" or "OST"))
            return ApiErrors.Validation("type must be STN, ADJ or OST.");

        // In the WHERE clause, the ADJ branch excludes any row the opening predicate matches, so
        // an opening posting lists under OST and never under ADJ.
        var isOpening = OpeningStock.IsOpeningSql("d");
        await using var conn = await db.OpenConnectionAsync(ct);
        // Value takes only inbound ledger value for transfers, so the two legs don't cancel:
        // moving stock worth 50 gives value_delta -50 and +50, a signed sum of 0 but an in_value
        // of 50. Adjustments use the absolute signed total instead, and any type falls back to
        // grand_total when it has no ledger rows. Qty is in base units (qty × factor), and
        // COALESCE(toWarehouseCode, warehouseCode) covers adjustment headers, which store only
        // warehouseCode.
        var rows = await conn.QueryAsync<InventoryTxListRowDto>(new CommandDefinition($"""
WITH line_totals AS (
    SELECT doc_id, SUM(qty * factor) AS qty
    FROM doc_line
    WHERE NOT is_deleted
    GROUP BY doc_id
),
stock_totals AS (
    SELECT doc_id,
           SUM(CASE WHEN qty_in > 0 THEN value_delta ELSE 0 END) AS in_value,
           SUM(value_delta) AS signed_value
    FROM stock_ledger
    WHERE company_id = @CompanyId AND NOT is_deleted
    GROUP BY doc_id
)
SELECT d.id AS Id,
       d.doc_no AS DocNo,
       {OpeningStock.DisplayTypeSql("d")} AS Type,
       to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       d.status AS Status,
       d.extra->>'source' AS Source,
       d.extra->>'transferStatus' AS TransferStatus,
       d.extra->>'fromWarehouseCode' AS FromWarehouseCode,
       COALESCE(d.extra->>'toWarehouseCode', d.extra->>'warehouseCode') AS ToWarehouseCode,
       COALESCE(l.qty, 0) AS Qty,
       CASE
         WHEN d.doc_type IN ('ADJ', 'OST') THEN ABS(COALESCE(s.signed_value, d.grand_total, 0))
         ELSE COALESCE(s.in_value, d.grand_total, 0)
       END AS Value
FROM doc d
LEFT JOIN line_totals l ON l.doc_id = d.id
LEFT JOIN stock_totals s ON s.doc_id = d.id
WHERE d.company_id = @CompanyId
  AND d.doc_type IN ('STN', 'ADJ', 'OST')
  AND (@DocType IS NULL
       OR (@DocType = 'OST' AND {isOpening})
       OR (@DocType = 'ADJ' AND d.doc_type = 'ADJ' AND NOT {isOpening})
       OR (@DocType = 'STN' AND d.doc_type = 'STN'))
  AND NOT d.is_deleted
ORDER BY d.doc_date DESC, d.updated_at DESC
LIMIT 100
""", new { CompanyId = companyId, DocType = docType }, cancellationToken: ct));
        // At most 100 rows come back, newest doc_date first, with ties broken by the latest
        // update.
        return Results.Ok(rows.AsList());
    }

    public static async Task<IResult> StockAsync(IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Balances are summed per item and warehouse, but the moving average is the item's latest
        // ledger row across all warehouses, so every warehouse row of one item shows the same
        // Mavg. A pair is dropped only when both quantity and value are zero, so a zero quantity
        // with leftover value still appears.
        var rows = await conn.QueryAsync<InventoryStockRowDto>(new CommandDefinition("""
WITH qty AS (
    SELECT item_id, warehouse_id,
           SUM(qty_in - qty_out) AS balance_qty,
           SUM(value_delta) AS balance_value
    FROM stock_ledger
    WHERE company_id = @CompanyId AND NOT is_deleted
    GROUP BY item_id, warehouse_id
),
mavg AS (
    SELECT DISTINCT ON (item_id) item_id, mavg_after
    FROM stock_ledger
    WHERE company_id = @CompanyId AND NOT is_deleted
    ORDER BY item_id, posted_at DESC, row_version DESC
)
SELECT i.code AS ItemCode,
       i.name AS ItemName,
       w.code AS WarehouseCode,
       q.balance_qty AS BalanceQty,
       q.balance_value AS BalanceValue,
       COALESCE(m.mavg_after, 0) AS Mavg
FROM qty q
JOIN item i ON i.id = q.item_id
JOIN warehouse w ON w.id = q.warehouse_id
LEFT JOIN mavg m ON m.item_id = q.item_id
WHERE (q.balance_qty <> 0 OR q.balance_value <> 0)
ORDER BY i.code, w.code
""", new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Returns the static reason list without a feature gate or database access, and it runs
    /// synchronously despite its name.
    /// </summary>
    public static IResult StockReasonsAsync() =>
        Results.Ok(StockReasons.All
            .Select(r => new StockReasonDto(r.Code, r.Label, r.AppliesTo))
            .ToList());

    // A read-only preview of an adjustment, per line: the current system
    // quantity in the chosen warehouse, the quantity after the move, and
    // the inventory value the line will create or remove. Nothing is
    // posted.
    public static async Task<IResult> AdjustmentPreviewAsync(
        StockAdjustPreviewRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.WarehouseCode))
            return ApiErrors.Validation("warehouseCode is required.");
        // An empty request succeeds with zero gain and loss, but only after the warehouse code has
        // been checked; the warehouse itself is not looked up in that case.
        if (req.Lines is null || req.Lines.Count == 0)
            return Results.Ok(new StockAdjustPreviewDto([], 0m, 0m));
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The transaction is never committed, so disposing it rolls back and the preview leaves
        // nothing behind.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var wh = await ResolveWarehouseAsync(conn, tx, companyId, req.WarehouseCode, ct);
        if (wh.Error is not null) return wh.Error;

        // A line may repeat an item. Stock as it stands now, per item, as it
        // will stand after the lines already walked.
        var rows = new List<StockAdjustPreviewRow>();
        // This map holds each item's base-unit quantity after the lines walked so far. For
        // example, with 5 on hand, OUT 3 then OUT 4 gives system 5 → 2, then 2 → -2, and the
        // second line gets the below-zero warning.
        var running = new Dictionary<Guid, decimal>();
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var line = req.Lines[i];
            var direction = NormalizeDirection(line.Direction);
            // The first bad direction ends the whole preview, and no rows are returned.
            if (direction is null)
                return ApiErrors.Validation($"lines[{i}].direction must be IN or OUT.");
            var prepared = await PrepareLineAsync(conn, tx, companyId,
                new InventoryTxLineRequest(line.ItemCode, line.Qty, line.UomCode, null, null, null, null, null), direction, i, ct);
            if (prepared.Error is not null) return prepared.Error;
            var p = prepared.Line!;

            decimal system;
            // The database is read only on an item's first appearance; later lines build on the
            // running figure.
            if (!running.TryGetValue(p.Item.Id, out system))
                system = await CurrentWarehouseQtyAsync(conn, tx, companyId, p.Item.Id, wh.Row!.Id, ct);
            // Quantities are converted to base units with the line's factor, while the row still
            // reports line.Qty as entered.
            var qty = p.Qty * p.Factor;
            var after = direction == "IN" ? system + qty : system - qty;
            running[p.Item.Id] = after;

            var cost = await DefaultCostAsync(conn, tx, companyId, p.Item.Id, p.Item.StandardCost, ct);
            // The amount is rounded first and then signed: 4 units at 2.555 gives 10.22, and
            // -10.22 for OUT.
            var value = Talroria.Edge.Domain.MoneyMath.Round2(qty * cost)
                * (direction == "IN" ? 1m : -1m);
            string? warning = null;
            // The below-zero warning wins over the zero-cost warning, and the zero-cost warning is
            // raised only for IN lines.
            if (after < 0m)
                warning = "This would take the warehouse below zero stock.";
            else if (cost <= 0m && direction == "IN")
                warning = "The item has no cost yet, so the increase is valued at zero.";

            rows.Add(new StockAdjustPreviewRow(p.Item.Code, p.Item.Name, direction, line.Qty,
                p.Factor, system, after, cost, value, warning));
        }
        // The gain sums the positive effects, and the loss is reported as the positive size of the
        // negative effects.
        var gain = rows.Where(r => r.ValueEffect > 0m).Sum(r => r.ValueEffect);
        var loss = -rows.Where(r => r.ValueEffect < 0m).Sum(r => r.ValueEffect);
        return Results.Ok(new StockAdjustPreviewDto(rows, gain, loss));
    }

    public static Task<IResult> AdjustmentAsync(InventoryAdjustmentRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
        => AdjustmentCoreAsync(req, ent, db, scope, posting, ct);

    /// <summary>
    /// Differs from the regular adjustment only in asking AdjustmentCoreAsync for opening-stock
    /// rates and passing nulls for the two optional arguments.
    /// </summary>
    internal static Task<IResult> OpeningStockAdjustmentAsync(
        InventoryAdjustmentRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct)
        => AdjustmentCoreAsync(req, ent, db, scope, posting, ct, null, null,
            openingStockRates: true);

    // The adjustment header: the warehouse, the reason and the notes, plus
    // the job-centre code, the idempotency key and the garage kind when
    // they are given.
    private static string AdjustmentHeaderExtra(string warehouseCode, string? reason, string? notes,
        string? jobCenterCode, string? idempotencyKey, string? garageKind = null)
    {
        // A null reason or notes is still written as a JSON null property, because the Web
        // defaults don't drop nulls.
        var json = JsonNode.Parse(JsonSerializer.Serialize(
            new { warehouseCode, reason, notes }, WebJson))!.AsObject();
        // These keys are added only when given, so otherwise they are absent rather than null.
        if (jobCenterCode is not null) json["jobCenterCode"] = jobCenterCode;
        if (idempotencyKey is not null) json["idempotencyKey"] = idempotencyKey;
        if (garageKind is not null) json["garageKind"] = garageKind;
        return json.ToJsonString();
    }

    // garageJobId/garageVehicleId stamp the garage columns of the document
    // header; callers that do not pass them leave those columns NULL.
    private static async Task<Guid> InsertDraftAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, Guid? branchId, Guid userId,
        string docType, string? docDate, Guid? warehouseId, string extra,
        string? notes, IReadOnlyList<PreparedLine> lines, CancellationToken ct,
        Guid? garageJobId = null, Guid? garageVehicleId = null)
    {
        // The subtotal rounds the sum of unrounded line amounts, while each line total is rounded
        // on its own, so the two can differ by cents.
        var subtotal = MoneyMath.Round2(lines.Sum(l => l.Qty * l.Rate));
        // The company's base currency heads the document; a company whose
        // base currency is not set, or is not a three-letter code, writes
        // in AED.
        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // For example, " usd " becomes "USD", while a blank value or a code such as "US" falls
        // back to AED.
        var currency = string.IsNullOrWhiteSpace(baseCurrency)
            ? "AED" : baseCurrency!.Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED";
        // The header carries no tax: fx_rate is 1, VAT is 0, and taxable and grand_total both
        // equal the subtotal. The doc_no is a unique DRAFT- placeholder, and a null date takes the
        // company's local today.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, warehouse_id,
   currency, fx_rate, subtotal, taxable, vat_total, grand_total, notes, extra, updated_by,
   garage_job_id, garage_vehicle_id)
VALUES
  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @WarehouseId,
   @Currency, 1, @Subtotal, @Subtotal, 0, @Subtotal, @Notes, @Extra::jsonb, @UserId,
   @GarageJobId::uuid, @GarageVehicleId::uuid)
RETURNING id
""", new
        {
            CompanyId = companyId,
            BranchId = branchId,
            DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate,
            WarehouseId = warehouseId,
            Currency = currency,
            Subtotal = subtotal,
            Notes = notes,
            Extra = extra,
            UserId = userId,
            GarageJobId = garageJobId,
            GarageVehicleId = garageVehicleId
        }, tx, cancellationToken: ct));

        // Line numbers start at 1 and follow the order of the lines list.
        var lineNo = 0;
        foreach (var line in lines)
        {
            var lineTotal = MoneyMath.Round2(line.Qty * line.Rate);
            await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO doc_line
  (doc_id, line_no, item_id, qty, uom_id, factor, rate, disc_pct, disc_amt,
   tax_code_id, vat_amt, line_total, warehouse_id, batch_no, expiry_date, serial_nos,
   extra, updated_by)
VALUES
  (@DocId, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Rate, 0, 0,
   NULL, 0, @LineTotal, @WarehouseId, @BatchNo, @ExpiryDate::date, @SerialNos,
   @Extra::jsonb, @UserId)
""", new
            {
                DocId = docId,
                LineNo = ++lineNo,
                ItemId = line.Item.Id,
                Qty = line.Qty,
                UomId = line.UomId,
                Factor = line.Factor,
                Rate = line.Rate,
                LineTotal = lineTotal,
                WarehouseId = line.WarehouseId,
                BatchNo = line.BatchNo,
                ExpiryDate = line.ExpiryDate,
                SerialNos = line.SerialNos,
                Extra = line.Extra,
                UserId = userId
            }, tx, cancellationToken: ct));
        }
        return docId;
    }

    private static async Task<IResult> SubmitAsync(IPostingEngine posting, NpgsqlDataSource db,
        Guid docId, Guid userId, CancellationToken ct)
    {
        // Only a posting-engine refusal discards the draft; any other exception propagates and
        // leaves the draft in place.
        try
        {
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new InventoryTxResult(result.DocId, result.DocNo, result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException ex)
        {
            await DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(ex);
        }
    }

    // A draft the posting engine refused never posted; it is removed
    // together with its source links in one transaction.
    internal static async Task DiscardRefusedDraftAsync(NpgsqlDataSource db,
        Guid docId, CancellationToken ct)
    {
        // Opens its own connection, so the caller's transaction plays no part in the removal.
        await using var conn = await db.OpenConnectionAsync(ct);
        await DiscardRefusedDraftAsync(conn, docId, ct);
    }

    internal static async Task DiscardRefusedDraftAsync(NpgsqlConnection conn,
        Guid docId, CancellationToken ct)
    {
        try
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Links are deleted only while the doc is still a DRAFT, so a document posted in the
            // meantime keeps its links.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM doc_source_link WHERE doc_id = @Id AND EXISTS (SELECT 1 FROM doc d WHERE d.id = @Id AND d.status = 'DRAFT')",
                new { Id = docId }, tx, cancellationToken: ct));
            // The status guard makes this a no-op for posted or already-removed documents.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM doc WHERE id = @Id AND status = 'DRAFT'",
                new { Id = docId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return;
        }
        // When the delete hits a foreign key violation, soft-delete the doc
        // and its lines instead.
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.ForeignKeyViolation)
        {
            // Leaving the try block disposed its uncommitted transaction, which rolls back any
            // link deletes and lets this new transaction begin on the same connection. Other
            // Postgres errors are not caught here and propagate.
            await using var tx = await conn.BeginTransactionAsync(ct);
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET is_deleted = true WHERE id = @Id AND status = 'DRAFT' AND NOT is_deleted",
                new { Id = docId }, tx, cancellationToken: ct));
            // Lines are soft-deleted only when the header was still a live draft, so a posted
            // document's lines are never touched.
            if (affected > 0)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc_line SET is_deleted = true WHERE doc_id = @Id AND NOT is_deleted",
                    new { Id = docId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return;
        }
    }
}
