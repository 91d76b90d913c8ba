/*
 * Serves the stock HTTP endpoints: listing transfer (STN) and adjustment (ADJ) documents,
 * reporting per-warehouse balances, and creating transfers, transit receipts, adjustments and
 * count reconciliations. Each write endpoint checks the Stock feature gate and validates the
 * request. It then looks up what the request references inside one transaction, writes a DRAFT doc
 * with its doc_line rows through InsertDraftAsync, commits, and only then hands the document id to
 * the posting engine. Lines travel as PreparedLine records: Qty and Rate are in the requested
 * unit, and Factor converts to base units. A transit transfer takes two documents: an OUT leg
 * marked IN_TRANSIT, and a later receive leg that flips the OUT leg to RECEIVED.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

internal static class InventoryTransactionsApi
{
    /// <summary>
    /// Web defaults give camelCase property names in every extra JSON blob written here. Null
    /// members are still written, so an optional value that is absent appears as JSON null unless a
    /// method leaves its key out.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns at most 100 STN and ADJ documents for the caller's company, newest doc_date first
    /// with updated_at breaking ties, optionally narrowed to one type. Qty and Value are aggregated
    /// per document in CTEs before the join, so each document yields exactly one row.
    /// </summary>
    public static async Task<IResult> ListAsync(
        string? type,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        IResult? gate = ApiErrors.FeatureGate(ent, Feature.Stock);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // The filter is trimmed and upper-cased, so "stn" matches STN. A blank filter becomes
        // null, which the SQL reads as no filter.
        var docType = NormalizeDocType(type);
        if (docType is not null && docType is not ("STN" or "ADJ"))
        {
            return ApiErrors.Validation("type must be STN or ADJ.");
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        // Qty sums qty * factor, so it is in base units. For ADJ, Value is the absolute net of the
        // ledger deltas: +100 and -40 give 60. For STN only rows with positive qty_in are summed.
        // Without ledger rows, Value falls back to grand_total and then 0. ToWarehouseCode falls
        // back to warehouseCode because ADJ headers store that key instead.
        const string sql = """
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
       d.doc_type AS Type,
       to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       d.status AS Status,
       d.extra->>'source' AS Source,
       d.extra->>'transferStatus' AS TransferStatus,
       d.extra->>'fromWarehouseCode' AS FromWarehouseCode,
       COALESCE(d.extra->>'toWarehouseCode', d.extra->>'warehouseCode') AS ToWarehouseCode,
       COALESCE(l.qty, 0) AS Qty,
       CASE
         WHEN d.doc_type = 'ADJ' THEN ABS(COALESCE(s.signed_value, d.grand_total, 0))
         ELSE COALESCE(s.in_value, d.grand_total, 0)
       END AS Value
FROM doc d
LEFT JOIN line_totals l ON l.doc_id = d.id
LEFT JOIN stock_totals s ON s.doc_id = d.id
WHERE d.company_id = @CompanyId
  AND d.doc_type IN ('STN', 'ADJ')
  AND (@DocType IS NULL OR d.doc_type = @DocType)
  AND NOT d.is_deleted
ORDER BY d.doc_date DESC, d.updated_at DESC
LIMIT 100
""";
        var rows = await conn.QueryAsync<InventoryTxListRowDto>(new CommandDefinition(sql, new { CompanyId = companyId, DocType = docType }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Reports a balance for every item and warehouse pair whose ledger quantity or value is
    /// nonzero, with the quantity in base units and the summed value.
    /// </summary>
    public static async Task<IResult> StockAsync(
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        IResult? gate = ApiErrors.FeatureGate(ent, Feature.Stock);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The mavg CTE keeps the newest ledger row per item across all warehouses, ordered by
        // posted_at and then row_version descending. As a result, every warehouse row of one item
        // shows the same Mavg, and an item with no ledger row shows 0.
        const string sql = """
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
""";
        var rows = await conn.QueryAsync<InventoryStockRowDto>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Creates and posts a stock transfer from one warehouse to another. Without ViaTransit the
    /// lines target the destination and the header is marked COMPLETED. With ViaTransit the lines
    /// target a transit warehouse and the header is marked IN_TRANSIT until ReceiveTransferAsync
    /// posts the second leg.
    /// </summary>
    public static async Task<IResult> TransferAsync(
        InventoryTransferRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        IResult? gate = ApiErrors.FeatureGate(ent, Feature.Stock);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req!.FromWarehouseCode))
        {
            return ApiErrors.Validation("fromWarehouseCode is required.");
        }
        if (string.IsNullOrWhiteSpace(req.ToWarehouseCode))
        {
            return ApiErrors.Validation("toWarehouseCode is required.");
        }
        // Codes are compared after trimming and upper-casing, so " a1" and "A1" name the same
        // warehouse and are rejected.
        if (NormalizeCode(req.FromWarehouseCode) == NormalizeCode(req.ToWarehouseCode))
        {
            return ApiErrors.Validation("fromWarehouseCode and toWarehouseCode must be different.");
        }
        if (req.Lines is null || req.Lines.Count == 0)
        {
            return ApiErrors.Validation("at least one line is required.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        (string? docDate, IResult? dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        await using var conn = await db.OpenConnectionAsync(ct);
        // Every early return below disposes this transaction uncommitted, which rolls it back, so
        // a validation failure leaves no partial draft.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var (fromWarehouse, fromError) = await ResolveWarehouseAsync(conn, tx, companyId, req.FromWarehouseCode, ct);
        if (fromError is not null) return fromError;
        var (toWarehouse, toError) = await ResolveWarehouseAsync(conn, tx, companyId, req.ToWarehouseCode, ct);
        if (toError is not null) return toError;

        // legWarehouse is where the outgoing lines deliver: the destination for a direct transfer,
        // or the transit warehouse otherwise.
        var legWarehouse = toWarehouse!;
        WarehouseRow? transitWarehouse = null;
        if (req.ViaTransit)
        {
            var (resolvedTransit, transitError) = await ResolveTransitWarehouseAsync(
                conn, tx, companyId, req.TransitWarehouseCode, ct);
            if (transitError is not null) return transitError;
            // A transit warehouse equal to either end would make one leg move stock within a
            // single warehouse, so that case is refused.
            if (resolvedTransit!.Id == fromWarehouse!.Id || resolvedTransit.Id == toWarehouse!.Id)
            {
                return ApiErrors.Validation("transitWarehouseCode must differ from fromWarehouseCode and toWarehouseCode.");
            }
            transitWarehouse = resolvedTransit;
            legWarehouse = resolvedTransit;
        }

        var lines = new List<PreparedLine>();
        for (var i = 0; i < req.Lines.Count; i++)
        {
            // No direction is passed because the Extra built by PrepareLineAsync is replaced
            // below.
            var (line, lineError) = await PrepareLineAsync(conn, tx, companyId, req.Lines[i], null, i, ct);
            if (lineError is not null) return lineError;
            var itemError = ValidateBatchSerialRequirement(
                line!.Item, line.Qty, line.Factor, line.BatchNo, line.ExpiryDate, line.SerialNos, i);
            if (itemError is not null) return itemError;
            // Any rate from the request is replaced by the default cost per base unit times the
            // unit factor. For example, a cost of 2.5 per piece and a box of 12 give 30 per box.
            var rate = await DefaultCostAsync(conn, tx, companyId, line.Item.Id, line.Item.StandardCost, ct) * line.Factor;
            // Every line takes stock out of the from-warehouse. The final-warehouse fields and
            // transitLeg "OUT" are filled only for transit transfers and stay null on direct ones.
            lines.Add(line with
            {
                WarehouseId = fromWarehouse!.Id,
                Rate = rate,
                Extra = JsonSerializer.Serialize(new
                {
                    toWarehouseId = legWarehouse.Id,
                    toWarehouseCode = legWarehouse.Code,
                    finalWarehouseId = req.ViaTransit ? toWarehouse!.Id : default(Guid?),
                    finalWarehouseCode = req.ViaTransit ? toWarehouse!.Code : null,
                    transitLeg = req.ViaTransit ? "OUT" : null,
                    remarks = NullIfBlank(req.Lines[i].Remarks)
                }, WebJson)
            });
        }

        // The header's toWarehouseCode is the final destination even when routed through transit.
        // ReceiveTransferAsync reads it back as FinalWarehouseCode and reads transitWarehouseCode
        // as the receive leg's source.
        var docId = await InsertDraftAsync(
            conn, tx, companyId, branchId, userId,
            "STN",
            docDate,
            fromWarehouse!.Id,
            JsonSerializer.Serialize(new
            {
                fromWarehouseCode = fromWarehouse.Code,
                toWarehouseCode = toWarehouse!.Code,
                viaTransit = req.ViaTransit,
                transitWarehouseCode = transitWarehouse?.Code,
                transferStatus = req.ViaTransit ? "IN_TRANSIT" : "COMPLETED",
                notes = NullIfBlank(req.Notes)
            }, WebJson),
            NullIfBlank(req.Notes),
            lines,
            ct);

        // The draft is committed before posting, so a posting failure does not roll back the
        // inserted draft.
        await tx.CommitAsync(ct);
        return await SubmitAsync(posting, docId, userId, ct);
    }

    /// <summary>
    /// Posts the inbound leg of a transit transfer. It copies the OUT leg's lines into a new STN
    /// document that moves stock from the transit warehouse to the final warehouse, posts that
    /// document, and then marks the source transfer RECEIVED with a reference to the new document.
    /// </summary>
    public static async Task<IResult> ReceiveTransferAsync(
        Guid id,
        InventoryTransferReceiveRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        IResult? gate = ApiErrors.FeatureGate(ent, Feature.Stock);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        (string? docDate, IResult? dateError) = ParseOptionalDate(req!.Date, "date");
        if (dateError is not null) return dateError;

        // Held until this method returns, so receives of the same transfer run one at a time
        // through posting and marking.
        await using var lockConn = await db.OpenConnectionAsync(ct);
        await using var lockTx = await lockConn.BeginTransactionAsync(ct);
        // hashtext turns the per-transfer key into the integer that pg_advisory_xact_lock needs. A
        // second request for the same id waits here until the first one returns, then finds
        // TransferStatus RECEIVED and is rejected.
        await lockConn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@Key))",
            new { Key = "stn-receive:" + id.ToString() },
            lockTx,
            cancellationToken: ct));

        // Work runs on a second connection, so the commit after the draft insert ends only tx and
        // leaves the advisory lock in lockTx in place.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE locks the source transfer row only until the commit below. The RECEIVED mark
        // is written after posting, on a separate connection, while the lock above is still held.
        var source = await conn.QuerySingleOrDefaultAsync<TransferReceiveRow>(new CommandDefinition("""
SELECT id AS Id,
       doc_no AS DocNo,
       status AS Status,
       COALESCE((extra->>'viaTransit')::boolean, false) AS ViaTransit,
       extra->>'transferStatus' AS TransferStatus,
       extra->>'transitWarehouseCode' AS TransitWarehouseCode,
       extra->>'toWarehouseCode' AS FinalWarehouseCode
FROM doc
WHERE company_id = @CompanyId AND id = @Id AND doc_type = 'STN' AND NOT is_deleted
FOR UPDATE
""",
            new { CompanyId = companyId, Id = id }, tx, cancellationToken: ct));
        // The checks run in this order: missing, not SUBMITTED, not sent via transit, already
        // RECEIVED, and then any status other than IN_TRANSIT. A receive leg is written with
        // viaTransit false, so it can never itself be received.
        if (source is null) return ApiErrors.NotFound("transfer was not found.");
        if (source.Status != "SUBMITTED") return ApiErrors.Validation("only submitted transfers can be received.");
        if (!source.ViaTransit) return ApiErrors.Validation("transfer was not posted via transit.");
        if (source.TransferStatus == "RECEIVED") return ApiErrors.Validation("transfer is already received.");
        if (source.TransferStatus != "IN_TRANSIT") return ApiErrors.Validation("transfer is not in transit.");
        if (string.IsNullOrWhiteSpace(source.TransitWarehouseCode) || string.IsNullOrWhiteSpace(source.FinalWarehouseCode))
        {
            return ApiErrors.Validation("transfer is missing transit/final warehouse metadata.");
        }

        // The transit warehouse becomes the source and the final warehouse the destination. Both
        // must still be active, or the receive fails validation.
        var (fromWarehouse, fromError) = await ResolveWarehouseAsync(
            conn, tx, companyId, source.TransitWarehouseCode, ct);
        if (fromError is not null) return fromError;
        var (toWarehouse, toError) = await ResolveWarehouseAsync(
            conn, tx, companyId, source.FinalWarehouseCode, ct);
        if (toError is not null) return toError;

        // OUT lines are read in line_no order, with their quantity, unit, factor and rate as
        // posted, so the receipt is valued at the rate the goods left at.
        var sourceLines = await conn.QueryAsync<TransferReceiveLineRow>(new CommandDefinition("""
SELECT i.id AS ItemId,
       i.code AS ItemCode,
       i.name AS ItemName,
       i.item_type AS ItemType,
       i.base_uom AS BaseUomId,
       bu.code AS BaseUomCode,
       COALESCE(i.standard_cost, 0) AS StandardCost,
       l.qty AS Qty,
       l.uom_id AS UomId,
       l.factor AS Factor,
       l.rate AS Rate,
       l.extra->>'remarks' AS Remarks,
       l.batch_no AS BatchNo,
       l.expiry_date::text AS ExpiryDate,
       l.serial_nos AS SerialNos
FROM doc_line l
JOIN item i ON i.id = l.item_id
JOIN uom bu ON bu.id = i.base_uom
WHERE l.doc_id = @DocId AND NOT l.is_deleted
ORDER BY l.line_no
""",
            new { DocId = source.Id }, tx, cancellationToken: ct));
        var lines = sourceLines.AsList();
        if (lines.Count == 0) return ApiErrors.Validation("transfer has no lines to receive.");

        // Each OUT line becomes an IN line with the same quantity, unit, factor and rate. Remarks
        // fall back to the request notes when the line had none.
        var preparedLines = lines.Select(l =>
            new PreparedLine(
                new ItemRow(
                    l.ItemId,
                    l.ItemCode,
                    l.ItemName,
                    l.ItemType,
                    l.BaseUomId,
                    l.BaseUomCode,
                    l.StandardCost),
                Qty: l.Qty,
                UomId: l.UomId,
                Factor: l.Factor,
                Rate: l.Rate,
                WarehouseId: fromWarehouse!.Id,
                Extra: JsonSerializer.Serialize(new
                {
                    toWarehouseId = toWarehouse!.Id,
                    toWarehouseCode = toWarehouse.Code,
                    sourceDocId = source.Id,
                    sourceDocNo = source.DocNo,
                    transitLeg = "IN",
                    remarks = NullIfBlank(l.Remarks ?? req.Notes)
                }, WebJson),
                // Batch/expiry/serial identity is fixed by the OUT leg and must
                // carry unchanged across transit.
                BatchNo: l.BatchNo,
                ExpiryDate: l.ExpiryDate,
                SerialNos: l.SerialNos)).ToList();

        // The receive document is marked RECEIVE_LEG with viaTransit false and points back to the
        // source through sourceDocId and sourceDocNo.
        var receiveDocId = await InsertDraftAsync(
            conn, tx, companyId, branchId, userId,
            "STN",
            docDate,
            fromWarehouse!.Id,
            JsonSerializer.Serialize(new
            {
                fromWarehouseCode = fromWarehouse.Code,
                toWarehouseCode = toWarehouse!.Code,
                viaTransit = false,
                transferStatus = "RECEIVE_LEG",
                sourceDocId = source.Id,
                sourceDocNo = source.DocNo,
                notes = NullIfBlank(req.Notes)
            }, WebJson),
            NullIfBlank(req.Notes),
            preparedLines,
            ct);

        // If posting throws, the method returns before the source is marked, so the source stays
        // IN_TRANSIT and a later request passes the status checks again.
        await tx.CommitAsync(ct);
        SubmitResult posted;
        try
        {
            posted = await posting.SubmitAsync(receiveDocId, userId, ct);
        }
        catch (TalroriaPostingException e)
        {
            return ApiErrors.FromPosting(e);
        }
        // Mark the OUT leg received before responding.
        await MarkTransferReceivedAsync(db, companyId, id, posted.DocId, posted.DocNo, userId, ct);
        return Results.Ok(new InventoryTxResult(posted.DocId, posted.DocNo, posted.TotalDebit, posted.TotalCredit));
    }

    /// <summary>
    /// Endpoint form of AdjustmentCoreAsync with no idempotency key and no garage kind, so its
    /// header extra carries neither key.
    /// </summary>
    public static Task<IResult> AdjustmentAsync(
        InventoryAdjustmentRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct) =>
        AdjustmentCoreAsync(req, ent, db, scope, posting, ct);

    /// <summary>
    /// Creates and posts an ADJ document in one warehouse, where every line states its own IN or
    /// OUT direction. When a job card is linked, the method also requires the Assets feature,
    /// checks that the job is open and that the caller may use its branch, and stores the job and
    /// vehicle ids on the document.
    /// </summary>
    internal static async Task<IResult> AdjustmentCoreAsync(
        InventoryAdjustmentRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct,
        string? idempotencyKey = null,
        string? garageKind = null)
    {
        IResult? gate = ApiErrors.FeatureGate(ent, Feature.Stock);
        if (gate is not null) return gate;
        // The Assets gate applies as soon as a garage kind is given, even when no job card is
        // linked.
        if (req!.ServiceOrderId is not null || garageKind is not null)
        {
            IResult? garageGate = ApiErrors.FeatureGate(ent, Feature.Assets);
            if (garageGate is not null) return garageGate;
        }
        if (string.IsNullOrWhiteSpace(req.WarehouseCode))
        {
            return ApiErrors.Validation("warehouseCode is required.");
        }
        if (req.Lines is null || req.Lines.Count == 0)
        {
            return ApiErrors.Validation("at least one line is required.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        (string? docDate, IResult? dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        var (warehouse, warehouseError) = await ResolveWarehouseAsync(conn, tx, companyId, req.WarehouseCode, ct);
        if (warehouseError is not null) return warehouseError;

        Guid? serviceOrderId = null;
        Guid? garageVehicleId = null;
        string? jobCenterCode = null;
        if (req.ServiceOrderId is { } jobCardId)
        {
            var linkedJobCard = await ServiceOrders.LoadJobStateAsync(
                conn, tx, companyId, jobCardId, ct);
            var user = await scope.UserAsync(ct);
            // The card must exist. When a user is known and is not allowed all branches, the card
            // must also have a branch that this user can use, so a card without a branch is
            // refused for such users. With no user, only existence is checked. Every failure here
            // gives the same message.
            if (linkedJobCard is null || (user is not null
                    && !user.EffectiveAllBranches
                    && (linkedJobCard.BranchId is not { } stateBranchId
                        || !user.CanUseBranch(stateBranchId))))
            {
                return ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company.");
            }

            // Only SUBMITTED or AMENDED cards accept issues. A cancelled card gets its own
            // message, and every other status is told to submit first, all under conflict code
            // JOB_NOT_OPEN.
            if (linkedJobCard.Status is not ("SUBMITTED" or "AMENDED"))
            {
                var reason = linkedJobCard.Status == "CANCELLED"
                    ? $"Job card {linkedJobCard.DocNo} is cancelled, so nothing can be issued to it."
                    : $"Job card {linkedJobCard.DocNo} is not submitted yet. Submit the job first.";
                return ApiErrors.Conflict("JOB_NOT_OPEN", reason);
            }

            // A card that is submitted can still sit in a terminal workflow state. The message
            // prefers the state's display name and falls back to its raw value.
            if (linkedJobCard.WorkflowTerminal)
            {
                return ApiErrors.Conflict(
                    "JOB_CLOSED",
                    $"Job {linkedJobCard.DocNo} is {linkedJobCard.WorkflowStateName ?? linkedJobCard.WorkflowState}, so nothing can be issued to it.");
            }

            // The requested job centre is resolved first and then passed, with the job card, to
            // ResolveLinkedJobCentreAsync. That call's result is what gets stored.
            var (assignedJobCenter, assignedJobCenterError) = await DocsApi
                .ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
            if (assignedJobCenterError is not null) return assignedJobCenterError;
            var (linkedJobCenter, jobCenterError) = await DocsApi.ResolveLinkedJobCentreAsync(
                conn, tx, companyId, jobCardId, assignedJobCenter,
                "materials issue", ct);
            if (jobCenterError is not null) return jobCenterError;

            jobCenterCode = linkedJobCenter;
            serviceOrderId = linkedJobCard.Id;
            garageVehicleId = linkedJobCard.AssetId;
        }
        else
        {
            // Without a job card only the requested job centre is resolved, and the job and
            // vehicle ids stay null.
            var (assignedJobCenter, assignedJobCenterError) = await DocsApi
                .ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
            if (assignedJobCenterError is not null) return assignedJobCenterError;
            jobCenterCode = assignedJobCenter;
        }

        var lines = new List<PreparedLine>();

        for (var i = 0; i < req.Lines.Count; i++)
        {
            // There is no header-level direction. Each line must say IN or OUT, in any letter case
            // after trimming.
            var direction = NormalizeDirection(req.Lines[i].Direction);
            if (direction is null)
            {
                return ApiErrors.Validation($"lines[{i}].direction must be IN or OUT.");
            }

            // The line is copied into the shape PrepareLineAsync takes, without direction and
            // account code, which this method handles itself.
            var lineRequest = new InventoryTxLineRequest(
                req.Lines[i].ItemCode,
                req.Lines[i].Qty,
                req.Lines[i].UomCode,
                req.Lines[i].Rate,
                req.Lines[i].Remarks,
                req.Lines[i].BatchNo,
                req.Lines[i].ExpiryDate,
                req.Lines[i].SerialNos);
            var (line, lineError) = await PrepareLineAsync(conn, tx, companyId, lineRequest, direction, i, ct);
            if (lineError is not null) return lineError;
            // A line account code wins over the header's, and both are upper-cased. Null means no
            // account was given, which ValidatePostingAccountAsync accepts without a lookup.
            var accountCode = NormalizeCodeOrNull(req.Lines[i].AccountCode) ?? NormalizeCodeOrNull(req.AccountCode);
            var accountError = await ValidatePostingAccountAsync(conn, tx, companyId, accountCode, i, ct);
            if (accountError is not null) return accountError;
            var identityError = ValidateBatchSerialRequirement(
                line!.Item, line.Qty, line.Factor, line.BatchNo, line.ExpiryDate, line.SerialNos, i);
            if (identityError is not null) return identityError;
            // A positive request rate is kept as the price per requested unit. Zero, or a missing
            // rate that PrepareLineAsync turned into 0, falls back to the default cost per base
            // unit times the factor.
            if (line.Rate <= 0)
            {
                var defaultCost = await DefaultCostAsync(conn, tx, companyId, line.Item.Id, line.Item.StandardCost, ct);
                line = line with { Rate = defaultCost * line.Factor };
            }

            // Direction and account code are stored per line in extra, and the header reason is
            // repeated on every line.
            lines.Add(line with
            {
                WarehouseId = warehouse!.Id,
                Extra = JsonSerializer.Serialize(new
                {
                    direction,
                    accountCode,
                    reason = NullIfBlank(req.Reason),
                    remarks = NullIfBlank(req.Lines[i].Remarks)
                }, WebJson)
            });
        }

        // The notes column falls back to the reason when no notes are given.
        var docId = await InsertDraftAsync(
            conn, tx, companyId, branchId, userId,
            "ADJ",
            docDate,
            warehouse!.Id,
            AdjustmentHeaderExtra(warehouse.Code, NullIfBlank(req.Reason), NullIfBlank(req.Notes), jobCenterCode, idempotencyKey, garageKind),
            NullIfBlank(req.Notes ?? req.Reason),
            lines,
            ct,
            serviceOrderId,
            garageVehicleId);

        await tx.CommitAsync(ct);
        return await SubmitAsync(posting, docId, userId, ct);
    }

    // jobCenterCode, idempotencyKey and garageKind are folded into the ADJ
    // doc's `extra` when present.
    private static string AdjustmentHeaderExtra(string warehouseCode, string? reason, string? notes, string? jobCenterCode, string? idempotencyKey, string? garageKind = null)
    {
        // The fixed keys are serialized first, so warehouseCode, reason and notes appear even when
        // null. Going through a JsonNode then lets the optional keys be added only when present.
        // For example, a null reason is written as "reason": null, while a null jobCenterCode
        // leaves that key out.
        var obj = JsonNode.Parse(JsonSerializer.Serialize(new { warehouseCode, reason, notes }, WebJson))!.AsObject();
        if (jobCenterCode is not null)
        {
            obj["jobCenterCode"] = jobCenterCode;
        }
        if (idempotencyKey is not null)
        {
            obj["idempotencyKey"] = idempotencyKey;
        }
        if (garageKind is not null)
        {
            obj["garageKind"] = garageKind;
        }
        return obj.ToJsonString();
    }

    /// <summary>
    /// Turns a stock count into an ADJ document. Each counted line is compared with the item's
    /// current ledger balance in that warehouse, and only the difference is written: IN for a
    /// surplus, OUT for a shortfall. Lines may name different warehouses, and the header records
    /// the first one.
    /// </summary>
    public static async Task<IResult> ReconciliationAsync(
        InventoryReconciliationRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        IResult? gate = ApiErrors.FeatureGate(ent, Feature.Stock);
        if (gate is not null) return gate;
        if (req!.Lines is null || req.Lines.Count == 0)
        {
            return ApiErrors.Validation("at least one counted line is required.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        (string? docDate, IResult? dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        var lines = new List<PreparedLine>();
        string? firstWarehouseCode = null;
        Guid? firstWarehouseId = null;

        for (var i = 0; i < req.Lines.Count; i++)
        {
            var counted = req.Lines[i];
            if (string.IsNullOrWhiteSpace(counted.WarehouseCode))
            {
                return ApiErrors.Validation($"lines[{i}].warehouseCode is required.");
            }
            // A count of zero is allowed and means nothing is on hand; negative counts are
            // refused.
            if (counted.CountedQty < 0)
            {
                return ApiErrors.Validation($"lines[{i}].countedQty cannot be negative.");
            }

            var (warehouse, warehouseError) = await ResolveWarehouseAsync(
                conn, tx, companyId, counted.WarehouseCode, ct);
            if (warehouseError is not null) return warehouseError;
            // ??= sets these only from the first line, so later lines in other warehouses do not
            // change the header warehouse.
            firstWarehouseId ??= warehouse!.Id;
            firstWarehouseCode ??= warehouse!.Code;

            var line = new InventoryTxLineRequest(
                counted.ItemCode,
                counted.CountedQty == 0 ? 1m : counted.CountedQty,
                counted.UomCode,
                counted.Rate,
                counted.Remarks,
                counted.BatchNo,
                counted.ExpiryDate,
                counted.SerialNos);
            var (preparedLine, lineError) = await PrepareLineAsync(conn, tx, companyId, line, null, i, ct);
            if (lineError is not null) return lineError;
            // Counting 2 boxes with factor 12 gives 24 base units. With 30 on hand the difference
            // is -6, which becomes an OUT line of 6 / 12 = 0.5 boxes. A count of 0 against 5 on
            // hand gives OUT 5 base units, divided by the factor.
            var countedBaseQty = counted.CountedQty * preparedLine!.Factor;
            var currentBaseQty = await CurrentWarehouseQtyAsync(
                conn, tx, companyId, preparedLine.Item.Id, warehouse!.Id, ct);
            var diffBaseQty = countedBaseQty - currentBaseQty;
            // A line whose count matches the ledger adds nothing to the document.
            if (diffBaseQty == 0) continue;

            var direction = diffBaseQty > 0 ? "IN" : "OUT";
            var qty = Math.Abs(diffBaseQty) / preparedLine.Factor;
            // A positive rate from the request is kept per counted unit; otherwise the default
            // cost per base unit is scaled by the factor.
            var rate = preparedLine.Rate > 0
                ? preparedLine.Rate
                : await DefaultCostAsync(conn, tx, companyId, preparedLine.Item.Id, preparedLine.Item.StandardCost, ct)
                    * preparedLine.Factor;
            // Here the header code is used only when the line's code is null. A blank line code
            // normalizes to null without falling back to the header.
            var accountCode = NormalizeCodeOrNull(counted.AccountCode ?? req.AccountCode);
            var accountError = await ValidatePostingAccountAsync(conn, tx, companyId, accountCode, i, ct);
            if (accountError is not null) return accountError;
            // The tracking check uses the base-unit difference with factor 1, so a serial item
            // needs exactly that many serials, for example 3 serials for 3 missing units.
            var identityError = ValidateBatchSerialRequirement(
                preparedLine.Item, Math.Abs(diffBaseQty), 1m, preparedLine.BatchNo,
                preparedLine.ExpiryDate, preparedLine.SerialNos, i);
            if (identityError is not null) return identityError;

            // countedQty and currentBaseQty are stored on the line so it shows both values that
            // were compared.
            lines.Add(preparedLine with
            {
                Qty = qty,
                WarehouseId = warehouse.Id,
                Rate = rate,
                Extra = JsonSerializer.Serialize(new
                {
                    direction,
                    accountCode,
                    countedQty = counted.CountedQty,
                    currentBaseQty,
                    reason = NullIfBlank(req.Reason ?? "Stock reconciliation"),
                    remarks = NullIfBlank(counted.Remarks)
                }, WebJson)
            });
        }

        // If every counted line matched the ledger, the request is rejected rather than posting an
        // empty document.
        if (lines.Count == 0)
        {
            return ApiErrors.Validation("no stock differences to post.");
        }

        // The header is tagged mode RECON, and warehouse_id is the first counted line's warehouse,
        // even when later lines name others.
        var docId = await InsertDraftAsync(
            conn, tx, companyId, branchId, userId,
            "ADJ",
            docDate,
            firstWarehouseId,
            JsonSerializer.Serialize(new
            {
                mode = "RECON",
                warehouseCode = firstWarehouseCode,
                reason = NullIfBlank(req.Reason ?? "Stock reconciliation"),
                notes = NullIfBlank(req.Notes)
            }, WebJson),
            NullIfBlank(req.Notes ?? req.Reason ?? "Stock reconciliation"),
            lines,
            ct);

        await tx.CommitAsync(ct);
        return await SubmitAsync(posting, docId, userId, ct);
    }

    /// <summary>
    /// Writes one DRAFT doc row and its doc_line rows inside the caller's transaction and returns
    /// the new doc id. It neither commits nor posts. Totals carry no tax: taxable and grand_total
    /// equal the subtotal, VAT is 0 and the exchange rate is 1.
    /// </summary>
    private static async Task<Guid> InsertDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid? branchId,
        Guid userId,
        string docType,
        string? docDate,
        Guid? warehouseId,
        string extra,
        string? notes,
        IReadOnlyList<PreparedLine> lines,
        CancellationToken ct,
        Guid? garageJobId = null,
        Guid? garageVehicleId = null)
    {
        // The subtotal rounds the summed Qty * Rate once, while each line_total below is rounded
        // separately, so the two need not agree to the cent.
        var subtotal = MoneyMath.Round2(lines.Sum(l => l.Qty * l.Rate));
        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // A company with no base currency, or one that is not three characters after trimming,
        // gets AED.
        var currency = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
        if (currency.Length != 3)
        {
            currency = "AED";
        }
        // Each draft gets a unique placeholder number made from a fresh GUID. A null DocDate is
        // replaced by talroria_local_today() in the database.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, warehouse_id,
   currency, fx_rate, subtotal, taxable, vat_total, grand_total, notes, extra, updated_by,
   garage_job_id, garage_vehicle_id)
VALUES
  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @WarehouseId,
   @Currency, 1, @Subtotal, @Subtotal, 0, @Subtotal, @Notes, @Extra::jsonb, @UserId,
   @GarageJobId::uuid, @GarageVehicleId::uuid)
RETURNING id
""", new
        {
            CompanyId = companyId,
            BranchId = branchId,
            DocType = docType,
            DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"),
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

        // Line numbers start at 1 and follow the list order; ReceiveTransferAsync reads transfer
        // lines back in this order.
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

    /// <summary>
    /// Posts a committed draft and returns its number and debit and credit totals. A
    /// TalroriaPostingException becomes an API error response; other exceptions propagate.
    /// </summary>
    private static async Task<IResult> SubmitAsync(IPostingEngine posting, Guid docId, Guid userId, CancellationToken ct)
    {
        try
        {
            var posted = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new InventoryTxResult(posted.DocId, posted.DocNo, posted.TotalDebit, posted.TotalCredit));
        }
        catch (TalroriaPostingException e)
        {
            return ApiErrors.FromPosting(e);
        }
    }

    /// <summary>
    /// Merges transferStatus RECEIVED, the receive document's id as text and its number into the
    /// source STN's extra with jsonb ||, which overwrites existing keys and keeps the rest. The
    /// update runs on its own connection without an explicit transaction, so it commits on its own.
    /// It does not check how many rows changed.
    /// </summary>
    private static async Task MarkTransferReceivedAsync(
        NpgsqlDataSource db,
        Guid companyId,
        Guid sourceDocId,
        Guid receivedDocId,
        string receivedDocNo,
        Guid userId,
        CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc
SET extra = extra || jsonb_build_object(
        'transferStatus', 'RECEIVED',
        'receivedDocId', @ReceivedDocId,
        'receivedDocNo', @ReceivedDocNo
    ),
    updated_by = @UserId
WHERE company_id = @CompanyId AND id = @SourceDocId AND doc_type = 'STN'
""", new { CompanyId = companyId, SourceDocId = sourceDocId, ReceivedDocId = receivedDocId.ToString(), ReceivedDocNo = receivedDocNo, UserId = userId }, cancellationToken: ct));
    }

    /// <summary>
    /// Validates one request line and resolves its item and unit into a PreparedLine, returning
    /// either the line or an error. Checks run from cheap to costly: item code present, qty above
    /// zero, rate not negative, then item lookup, STOCK type, unit and expiry date. WarehouseId
    /// stays null, and the callers here set it and replace Extra.
    /// </summary>
    private static async Task<(PreparedLine? Line, IResult? Error)> PrepareLineAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        InventoryTxLineRequest req,
        string? defaultDirection,
        int index,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.ItemCode))
        {
            return (null, ApiErrors.Validation($"lines[{index}].itemCode is required."));
        }
        if (req.Qty <= 0)
        {
            return (null, ApiErrors.Validation($"lines[{index}].qty must be greater than zero."));
        }
        if (req.Rate < 0)
        {
            return (null, ApiErrors.Validation($"lines[{index}].rate cannot be negative."));
        }

        var (item, itemError) = await ResolveItemAsync(conn, tx, companyId, req.ItemCode, ct);
        if (itemError is not null) return (null, itemError);
        // Only STOCK items are accepted. The message names the item's actual type.
        if (item!.ItemType != "STOCK")
        {
            return (null, ApiErrors.Validation(
                $"itemCode '{item.Code}' is {item.ItemType}; inventory transactions require STOCK items."));
        }

        var (uom, uomError) = await ResolveUomAsync(conn, tx, item, req.UomCode, ct);
        if (uomError is not null) return (null, uomError);
        (string? expiryDate, IResult? expiryError) = ParseOptionalDate(req.ExpiryDate, $"lines[{index}].expiryDate");
        if (expiryError is not null) return (null, expiryError);
        // Serial numbers are trimmed and blanks dropped. If none remain, the line stores null
        // rather than an empty array.
        var serialNos = NormalizeSerialNos(req.SerialNos);
        return (new PreparedLine(
            Item: item,
            Qty: req.Qty,
            UomId: uom!.UomId,
            Factor: uom.Factor,
            Rate: req.Rate.GetValueOrDefault(),
            WarehouseId: null,
            Extra: JsonSerializer.Serialize(new { direction = defaultDirection }, WebJson),
            BatchNo: NullIfBlank(req.BatchNo),
            ExpiryDate: expiryDate,
            SerialNos: serialNos.Count == 0 ? null : serialNos.ToArray()), null);
    }

    // Batch/expiry always required on a tracking item; serial nos required
    // and count-matched on a serial item.
    private static IResult? ValidateBatchSerialRequirement(
        ItemRow item, decimal qty, decimal factor, string? batchNo, string? expiryDate,
        string[]? serialNos, int index)
    {
        if (item.TrackBatch && string.IsNullOrWhiteSpace(batchNo))
        {
            return ApiErrors.Validation(
                $"lines[{index}].batchNo is required for batch-tracked item '{item.Code}'.");
        }
        if (item.TrackExpiry && string.IsNullOrWhiteSpace(expiryDate))
        {
            return ApiErrors.Validation(
                $"lines[{index}].expiryDate is required for item '{item.Code}' (expiry-tracked).");
        }
        var serials = serialNos ?? Array.Empty<string>();
        if (item.TrackSerial)
        {
            if (serials.Length == 0)
            {
                return ApiErrors.Validation(
                    $"lines[{index}].serialNos is required for serial-tracked item '{item.Code}'.");
            }
            // Serials are counted against base units: 2 boxes of 6 need 12 serials, and 1.5 pieces
            // fails because the base quantity must be whole.
            var baseQty = qty * factor;
            if (baseQty != decimal.Truncate(baseQty) || serials.Length != baseQty)
            {
                return ApiErrors.Validation(
                    $"lines[{index}].serialNos count must equal the quantity ({baseQty.ToString(CultureInfo.InvariantCulture)}).");
            }
            // Duplicates are found ignoring letter case, so "SN1" and "sn1" collide.
            var dup = serials.GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (dup is not null)
            {
                return ApiErrors.Validation(
                    $"lines[{index}].serialNos contains duplicate serial '{dup.Key}'.");
            }
        }
        else if (serials.Length > 0)
        {
            // Serial numbers on an item that is not serial-tracked are refused rather than
            // ignored.
            return ApiErrors.Validation(
                $"lines[{index}].serialNos can be used only with serial-tracked items.");
        }
        return null;
    }

    private static List<string> NormalizeSerialNos(IEnumerable<string>? values) =>
        (values ?? Enumerable.Empty<string>()).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Looks up an active, non-deleted warehouse of the company by its trimmed, upper-cased code.
    /// The error message echoes the code as given, only trimmed.
    /// </summary>
    private static async Task<(WarehouseRow? Warehouse, IResult? Error)> ResolveWarehouseAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string code,
        CancellationToken ct)
    {
        const string sql = """
SELECT id AS Id, code AS Code
FROM warehouse
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""";
        var warehouse = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            sql, new { CompanyId = companyId, Code = NormalizeCode(code) }, tx, cancellationToken: ct));
        return warehouse is null
            ? (null, ApiErrors.Validation("warehouseCode '" + code.Trim() + "' was not found or is inactive."))
            : (warehouse, null);
    }

    /// <summary>
    /// A blank code picks the first active TRANSIT warehouse in code order. A given code must
    /// belong to a warehouse of type TRANSIT, not just any active one.
    /// </summary>
    private static async Task<(WarehouseRow? Warehouse, IResult? Error)> ResolveTransitWarehouseAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            const string fallbackSql = """
SELECT id AS Id, code AS Code
FROM warehouse
WHERE company_id = @CompanyId AND type = 'TRANSIT'
  AND is_active AND NOT is_deleted
ORDER BY code
LIMIT 1
""";
            var fallback = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
                fallbackSql, new { CompanyId = companyId }, tx, cancellationToken: ct));
            return fallback is null
                ? (null, ApiErrors.Validation("transitWarehouseCode is required because no active TRANSIT warehouse exists."))
                : (fallback, null);
        }

        const string sql = """
SELECT id AS Id, code AS Code
FROM warehouse
WHERE company_id = @CompanyId AND code = @Code AND type = 'TRANSIT'
  AND is_active AND NOT is_deleted
""";
        var warehouse = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            sql, new { CompanyId = companyId, Code = NormalizeCode(code) }, tx, cancellationToken: ct));
        return warehouse is null
            ? (null, ApiErrors.Validation("transitWarehouseCode '" + code.Trim() + "' was not found as an active TRANSIT warehouse."))
            : (warehouse, null);
    }

    /// <summary>
    /// Item codes are matched after trimming only, without changing letter case, unlike warehouse
    /// codes. A null standard cost reads as 0. The tracking flags are loaded only by this lookup.
    /// </summary>
    private static async Task<(ItemRow? Item, IResult? Error)> ResolveItemAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string code,
        CancellationToken ct)
    {
        const string sql = """
SELECT i.id AS Id,
       i.code AS Code,
       i.name AS Name,
       i.item_type AS ItemType,
       i.base_uom AS BaseUomId,
       u.code AS BaseUomCode,
       COALESCE(i.standard_cost, 0) AS StandardCost,
       i.track_batch AS TrackBatch,
       i.track_expiry AS TrackExpiry,
       i.track_serial AS TrackSerial
FROM item i
JOIN uom u ON u.id = i.base_uom
WHERE i.company_id = @CompanyId AND i.code = @Code AND i.is_active AND NOT i.is_deleted
""";
        var item = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(
            sql, new { CompanyId = companyId, Code = code.Trim() }, tx, cancellationToken: ct));
        return item is null
            ? (null, ApiErrors.Validation("itemCode '" + code.Trim() + "' was not found or is inactive."))
            : (item, null);
    }

    /// <summary>
    /// A blank unit, or one equal to the item's base unit ignoring case, returns the base unit with
    /// factor 1 without a query. Any other unit is looked up by its exact trimmed code. It takes
    /// factor 1 if it is the base unit, otherwise the item's conversion from item_uom. A factor
    /// that is not positive is refused.
    /// </summary>
    private static async Task<(UomRow? Uom, IResult? Error)> ResolveUomAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        ItemRow item,
        string? uomCode,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(uomCode) || string.Equals(item.BaseUomCode, uomCode.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return (new UomRow(item.BaseUomId, 1), null);
        }

        const string sql = """
SELECT u.id AS UomId,
       CASE WHEN u.id = @BaseUomId THEN 1 ELSE iu.factor END AS Factor
FROM uom u
LEFT JOIN item_uom iu ON iu.uom_id = u.id AND iu.item_id = @ItemId AND NOT iu.is_deleted
WHERE u.code = @Code AND u.is_active AND NOT u.is_deleted
""";
        var uom = await conn.QuerySingleOrDefaultAsync<UomRow>(new CommandDefinition(
            sql, new { ItemId = item.Id, BaseUomId = item.BaseUomId, Code = uomCode.Trim() }, tx, cancellationToken: ct));
        if (uom is null)
        {
            return (null, ApiErrors.Validation("uomCode '" + uomCode.Trim() + "' was not found or is inactive."));
        }
        if (uom.Factor <= 0)
        {
            return (null, ApiErrors.Validation($"uomCode '{uomCode.Trim()}' is not configured for item '{item.Code}'."));
        }
        return (uom, null);
    }

    /// <summary>
    /// Returns a cost per base unit from the item's newest ledger row in the company, whatever the
    /// warehouse. A positive moving average wins; otherwise the standard cost is used. For example,
    /// with no rows and a standard cost of 12.5 the result is 12.5. The result is rounded to four
    /// decimals.
    /// </summary>
    private static async Task<decimal> DefaultCostAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid itemId,
        decimal standardCost,
        CancellationToken ct)
    {
        const string sql = """
SELECT mavg_after
FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
ORDER BY posted_at DESC, row_version DESC
LIMIT 1
""";
        var mavg = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            sql, new { CompanyId = companyId, ItemId = itemId }, tx, cancellationToken: ct));
        return MoneyMath.Round4(mavg is > 0 ? mavg.Value : standardCost);
    }

    /// <summary>
    /// Returns the item's balance in one warehouse in base units, or 0 when no ledger rows exist.
    /// </summary>
    private static Task<decimal> CurrentWarehouseQtyAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid itemId,
        Guid warehouseId,
        CancellationToken ct)
    {
        const string sql = """
SELECT COALESCE(SUM(qty_in - qty_out), 0)
FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @WarehouseId AND NOT is_deleted
""";
        return conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            sql, new { CompanyId = companyId, ItemId = itemId, WarehouseId = warehouseId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// A null code passes without a query. Otherwise the code must name an active, non-group,
    /// non-deleted account, and the error carries the line index even when the code came from the
    /// header.
    /// </summary>
    private static async Task<IResult?> ValidatePostingAccountAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? accountCode,
        int index,
        CancellationToken ct)
    {
        if (accountCode is null) return null;
        const string sql = """
SELECT EXISTS (
    SELECT 1
    FROM account
    WHERE company_id = @CompanyId AND code = @Code
      AND is_active AND NOT is_group AND NOT is_deleted
)
""";
        var ok = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            sql, new { CompanyId = companyId, Code = accountCode }, tx, cancellationToken: ct));
        return ok ? null : ApiErrors.Validation($"lines[{index}].accountCode '{accountCode}' is not an active posting account.");
    }

    /// <summary>
    /// Accepts only yyyy-MM-dd, so a month without a leading zero is refused. A valid value is
    /// returned reformatted in the same pattern, and a blank one gives neither date nor error.
    /// </summary>
    private static (string? Date, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return (null, ApiErrors.Validation(field + " must be a valid YYYY-MM-DD date."));
        }
        return (date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
    }

    private static string? NormalizeDocType(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Anything other than IN or OUT after trimming and upper-casing, including null, yields null.
    /// </summary>
    private static string? NormalizeDirection(string? value)
    {
        var direction = value?.Trim().ToUpperInvariant();
        return direction is "IN" or "OUT" ? direction : null;
    }

    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();

    private static string? NormalizeCodeOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : NormalizeCode(value);

    /// <summary>
    /// Besides mapping blank to null, this trims the values it keeps.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private sealed record WarehouseRow(Guid Id, string Code);
    /// <summary>
    /// Settable properties let Dapper fill this class from the receive-line query, where ExpiryDate
    /// arrives as text through ::text.
    /// </summary>
    private sealed class TransferReceiveLineRow
    {
        public Guid ItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string ItemType { get; set; } = "";
        public Guid BaseUomId { get; set; }
        public string BaseUomCode { get; set; } = "";
        public decimal StandardCost { get; set; }
        public decimal Qty { get; set; }
        public Guid UomId { get; set; }
        public decimal Factor { get; set; }
        public decimal Rate { get; set; }
        public string? Remarks { get; set; }
        public string? BatchNo { get; set; }
        public string? ExpiryDate { get; set; }
        public string[]? SerialNos { get; set; }
    }
    private sealed record TransferReceiveRow(
        Guid Id,
        string DocNo,
        string Status,
        bool ViaTransit,
        string? TransferStatus,
        string? TransitWarehouseCode,
        string? FinalWarehouseCode);
    /// <summary>
    /// The tracking flags default to false; only ResolveItemAsync loads them from the item table.
    /// </summary>
    private sealed record ItemRow(
        Guid Id,
        string Code,
        string Name,
        string ItemType,
        Guid BaseUomId,
        string BaseUomCode,
        decimal StandardCost,
        bool TrackBatch = false,
        bool TrackExpiry = false,
        bool TrackSerial = false);
    private sealed record UomRow(Guid UomId, decimal Factor);
    /// <summary>
    /// Qty and Rate are in the line's chosen unit, and Factor gives base units per unit.
    /// WarehouseId stays null until a caller sets it, and Extra is JSON text that InsertDraftAsync
    /// casts to jsonb.
    /// </summary>
    private sealed record PreparedLine(
        ItemRow Item,
        decimal Qty,
        Guid UomId,
        decimal Factor,
        decimal Rate,
        Guid? WarehouseId,
        string Extra,
        string? BatchNo = null,
        string? ExpiryDate = null,
        string[]? SerialNos = null);
}
