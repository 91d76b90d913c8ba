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
/// <summary>
/// The transfer-receive and reconciliation handlers the route map names, the adjustment core and the line
/// preparation that the adjustment, issue and transfer handlers and the
/// garage consumables/materials handlers call; moved here from the older one-file copy
/// InventoryTransactionsApi.9.cs, which stays out of the build (README).
/// </summary>
internal static partial class InventoryTransactionsApi
{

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
        // A job-card link or a garage kind also requires the Assets feature, on top of Stock.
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
            // When the scope has no user, the branch check is skipped and only the existence of
            // the job card is checked. Otherwise, users without all-branch access need a job card
            // in a branch they may use, and a job card with no branch is refused.
            if (linkedJobCard is null || (user is not null
                    && !user.EffectiveAllBranches
                    && (linkedJobCard.BranchId is not { } stateBranchId
                        || !user.CanUseBranch(stateBranchId))))
            {
                return ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company.");
            }

            // Only SUBMITTED or AMENDED job cards accept issues. Cancelled cards get a separate
            // message from drafts.
            if (linkedJobCard.Status is not ("SUBMITTED" or "AMENDED"))
            {
                var reason = linkedJobCard.Status == "CANCELLED"
                    ? $"Job card {linkedJobCard.DocNo} is cancelled, so nothing can be issued to it."
                    : $"Job card {linkedJobCard.DocNo} is not submitted yet. Submit the job first.";
                return ApiErrors.Conflict("JOB_NOT_OPEN", reason);
            }

            // A job whose workflow has reached a terminal state is refused even when the document
            // status is open.
            if (linkedJobCard.WorkflowTerminal)
            {
                return ApiErrors.Conflict(
                    "JOB_CLOSED",
                    $"Job {linkedJobCard.DocNo} is {linkedJobCard.WorkflowStateName ?? linkedJobCard.WorkflowState}, so nothing can be issued to it.");
            }

            var (assignedJobCenter, assignedJobCenterError) = await DocsApi
                .ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
            if (assignedJobCenterError is not null) return assignedJobCenterError;
            // The centre from the request is checked against the job card's linked centre, and the
            // returned code is the one stored on the document.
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
            var (assignedJobCenter, assignedJobCenterError) = await DocsApi
                .ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
            if (assignedJobCenterError is not null) return assignedJobCenterError;
            jobCenterCode = assignedJobCenter;
        }

        var lines = new List<PreparedLine>();

        for (var i = 0; i < req.Lines.Count; i++)
        {
            // Each adjustment line must state IN or OUT in any case; PrepareLineAsync is given the
            // normalized value.
            var direction = NormalizeDirection(req.Lines[i].Direction);
            if (direction is null)
            {
                return ApiErrors.Validation($"lines[{i}].direction must be IN or OUT.");
            }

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
            // A line's account overrides the header account; when both are blank, no account is
            // stored or validated.
            var accountCode = NormalizeCodeOrNull(req.Lines[i].AccountCode ?? req.AccountCode);
            var accountError = await ValidatePostingAccountAsync(conn, tx, companyId, accountCode, i, ct);
            if (accountError is not null) return accountError;
            var identityError = ValidateBatchSerialRequirement(
                line!.Item, line.Qty, line.Factor, line.BatchNo, line.ExpiryDate, line.SerialNos, i);
            if (identityError is not null) return identityError;
            if (line.Rate <= 0)
            {
                var defaultCost = await DefaultCostAsync(conn, tx, companyId, line.Item.Id, line.Item.StandardCost, ct);
                // The default cost is per base unit, and the line rate is per chosen UOM. With a
                // mavg of 2.5 per piece and a UOM factor of 6, the rate becomes 15. A zero rate in
                // the request always triggers this lookup.
                line = line with { Rate = defaultCost * line.Factor };
            }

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
        return await SubmitAsync(posting, db, docId, userId, ct);
    }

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
        // Qty must be positive. Direction, not sign, decides whether stock goes in or out.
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
        // Only STOCK items move through the ledger here.
        if (item!.ItemType != "STOCK")
        {
            return (null, ApiErrors.Validation(
                $"itemCode '{item.Code}' is {item.ItemType}; inventory transactions require STOCK items."));
        }

        var (uom, uomError) = await ResolveUomAsync(conn, tx, item, req.UomCode, ct);
        if (uomError is not null) return (null, uomError);
        (string? expiryDate, IResult? expiryError) = ParseOptionalDate(req.ExpiryDate, $"lines[{index}].expiryDate");
        if (expiryError is not null) return (null, expiryError);
        // Serials are trimmed and blanks dropped before counting, so an empty list is stored as
        // NULL instead of an empty array.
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

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE locks the source transfer row only until the commit below. The RECEIVED mark
        // is written after posting, on a separate connection.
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
        if (source is null) return ApiErrors.NotFound("transfer was not found.");
        if (source.Status != "SUBMITTED") return ApiErrors.Validation("only submitted transfers can be received.");
        if (!source.ViaTransit) return ApiErrors.Validation("transfer was not posted via transit.");
        // RECEIVED is checked first so that a repeat receive gets its own message instead of the
        // generic "not in transit".
        if (source.TransferStatus == "RECEIVED") return ApiErrors.Validation("transfer is already received.");
        if (source.TransferStatus != "IN_TRANSIT") return ApiErrors.Validation("transfer is not in transit.");
        if (string.IsNullOrWhiteSpace(source.TransitWarehouseCode) || string.IsNullOrWhiteSpace(source.FinalWarehouseCode))
        {
            return ApiErrors.Validation("transfer is missing transit/final warehouse metadata.");
        }

        // The receive leg runs from the transit warehouse to the final warehouse. Both come from
        // codes stored in the source transfer's extra, not from this request.
        var (fromWarehouse, fromError) = await ResolveWarehouseAsync(
            conn, tx, companyId, source.TransitWarehouseCode, ct);
        if (fromError is not null) return fromError;
        var (toWarehouse, toError) = await ResolveWarehouseAsync(
            conn, tx, companyId, source.FinalWarehouseCode, ct);
        if (toError is not null) return toError;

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

        // Quantities, UOM, factor and rate are copied from the OUT leg, so stock leaves transit at
        // the same rate it entered.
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

        await tx.CommitAsync(ct);
        // Posting errors are caught here directly, rather than through SubmitAsync, because the
        // source transfer must be marked only after the post succeeds.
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
            if (counted.CountedQty < 0)
            {
                return ApiErrors.Validation($"lines[{i}].countedQty cannot be negative.");
            }

            var (warehouse, warehouseError) = await ResolveWarehouseAsync(
                conn, tx, companyId, counted.WarehouseCode, ct);
            if (warehouseError is not null) return warehouseError;
            // The header warehouse is taken from the first counted line, even though later lines
            // may name other warehouses. Each line still carries its own WarehouseId.
            firstWarehouseId ??= warehouse!.Id;
            firstWarehouseCode ??= warehouse!.Code;

            var line = new InventoryTxLineRequest(
                counted.ItemCode,
                counted.CountedQty,
                counted.UomCode,
                counted.Rate,
                counted.Remarks,
                counted.BatchNo,
                counted.ExpiryDate,
                counted.SerialNos);
            var (preparedLine, lineError) = await PrepareLineAsync(conn, tx, companyId, line, null, i, ct);
            if (lineError is not null) return lineError;
            var countedBaseQty = preparedLine!.Qty * preparedLine.Factor;
            var currentBaseQty = await CurrentWarehouseQtyAsync(
                conn, tx, companyId, preparedLine.Item.Id, warehouse!.Id, ct);
            // Positive means the shelf holds more than the ledger (IN); negative means less (OUT).
            // The balance is read per item and warehouse, with no split by batch or serial.
            var diffBaseQty = countedBaseQty - currentBaseQty;
            // Items whose count matches the ledger produce no line. If every line matches, the
            // request fails below instead of creating an empty document.
            if (diffBaseQty == 0) continue;

            var direction = diffBaseQty > 0 ? "IN" : "OUT";
            // The base-unit difference is converted back into the line's UOM. Counting 3 boxes at
            // factor 12 gives 36 base units; against a balance of 40, the difference is -4, so the
            // line is OUT with qty 4 / 12 = 0.3333… boxes. The quantity can therefore be
            // fractional even when the count was whole.
            var qty = Math.Abs(diffBaseQty) / preparedLine.Factor;
            // The fallback default cost is per base unit, so it is multiplied by the factor to
            // price one unit of the counted UOM. With a cost of 2.5 per piece and a box factor of
            // 12, the rate is 30 per box.
            var rate = preparedLine.Rate > 0
                ? preparedLine.Rate
                : await DefaultCostAsync(conn, tx, companyId, preparedLine.Item.Id, preparedLine.Item.StandardCost, ct)
                    * preparedLine.Factor;
            var accountCode = NormalizeCodeOrNull(counted.AccountCode ?? req.AccountCode);
            var accountError = await ValidatePostingAccountAsync(conn, tx, companyId, accountCode, i, ct);
            if (accountError is not null) return accountError;
            // The serial check runs on the difference qty rather than the counted qty, so the
            // serials sent must match the number of units being adjusted.
            var identityError = ValidateBatchSerialRequirement(
                preparedLine.Item, qty, preparedLine.Factor, preparedLine.BatchNo,
                preparedLine.ExpiryDate, preparedLine.SerialNos, i);
            if (identityError is not null) return identityError;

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

        if (lines.Count == 0)
        {
            return ApiErrors.Validation("no stock differences to post.");
        }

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
        return await SubmitAsync(posting, db, docId, userId, ct);
    }
}
