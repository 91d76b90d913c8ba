/*
 * Reconciles counted stock for one request inside one database transaction, turning counts that
 * differ from on-hand quantities into a single adjustment draft. Each line resolves its warehouse,
 * is prepared into base units, and is compared with the current warehouse quantity. Non-zero
 * differences are checked for reason, account and batch or serial rules, then kept with an IN or
 * OUT direction and a default rate. The draft is committed and only then submitted for posting.
 */
using System.Text.Json;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi
{
    public static async Task<IResult> ReconcileAsync(Talroria.Contracts.IEntitlements ent, RequestScope scope, Talroria.Contracts.InventoryReconciliationRequest req, NpgsqlDataSource db, IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.StockLedger) is { } blocked) return blocked;
        if (req.Lines is null || req.Lines.Count == 0) return ApiErrors.Validation("at least one counted line is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        // The date is optional, and a malformed value returns its validation result before any
        // connection is opened.
        var (postingDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        // Every early return below disposes the transaction without committing, so nothing from a
        // rejected request is kept.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var lines = new List<PreparedLine>();
        string? warehouseCode = null;
        Guid? warehouseId = null;
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var line = req.Lines[i];
            if (string.IsNullOrWhiteSpace(line.WarehouseCode)) return ApiErrors.Validation($"lines[{i}].warehouseCode is required.");
            if (line.CountedQty < 0m) return ApiErrors.Validation($"lines[{i}].countedQty cannot be negative.");

            var (warehouse, whError) = await ResolveWarehouseAsync(conn, tx, companyId, line.WarehouseCode, ct);
            if (whError is not null) return whError;
            // The document header takes the first line's warehouse, while each kept line still
            // records its own warehouse.
            warehouseId ??= warehouse!.Id;
            warehouseCode ??= warehouse!.Code;

            var requestLine = new InventoryTxLineRequest(line.ItemCode, line.CountedQty == 0m ? 1m : line.CountedQty, line.UomCode, line.Rate, line.Remarks, line.BatchNo, line.ExpiryDate, line.SerialNos);
            var (prepared, prepError) = await PrepareLineAsync(conn, tx, companyId, requestLine, null, i, ct);
            if (prepError is not null) return prepError;

            // Converts the count into base units with the item factor, e.g. 3 boxes at factor 12
            // give 36.
            var systemQty = line.CountedQty * prepared!.Factor;
            var currentQty = await CurrentWarehouseQtyAsync(conn, tx, companyId, prepared.Item.Id, warehouse!.Id, ct);
            // Continuing the example, with 40 on hand the difference is -4, an OUT movement.
            var diff = systemQty - currentQty;
            // Lines that already match on hand are skipped without reason, account or batch
            // checks.
            if (diff == 0m) continue;

            var movement = diff > 0 ? "IN" : "OUT";
            // The quantity goes back to line units, so 4 base units at factor 12 become about
            // 0.333 boxes.
            var diffUnit = Math.Abs(diff) / prepared.Factor;
            var rateBase = await DefaultCostAsync(conn, tx, companyId, prepared.Item.Id, prepared.Item.StandardCost, ct);
            // The base-unit cost times the factor gives a rate per line unit.
            var defaultRate = rateBase * prepared.Factor;
            // A line's reason code takes precedence over the request-level one.
            var reason = StockReasons.Validate(line.ReasonCode ?? req.ReasonCode, line.ReasonText, movement, $"lines[{i}]");
            if (reason is not null) return ApiErrors.Validation(reason);
            var accountCode = NormalizeCodeOrNull(line.AccountCode) ?? NormalizeCodeOrNull(req.AccountCode);
            if (await ValidatePostingAccountAsync(conn, tx, companyId, accountCode, i, ct) is { } accountError) return accountError;
            if (ValidateBatchSerialRequirement(prepared.Item, Math.Abs(diff), 1m, prepared.BatchNo, prepared.ExpiryDate, prepared.SerialNos, i) is { } sourceError) return sourceError;

            lines.Add(prepared with
            {
                Qty = diffUnit,
                WarehouseId = warehouse.Id,
                Rate = defaultRate,
                Extra = JsonSerializer.Serialize(new
                {
                    direction = movement,
                    accountCode,
                    countedQty = line.CountedQty,
                    currentQty,
                    reason = NullIfBlank(req.Reason ?? "Stock reconciliation"),
                    reasonCode = StockReasons.Normalize(line.ReasonCode ?? req.ReasonCode),
                    reasonText = NullIfBlank(line.ReasonText),
                    remarks = NullIfBlank(line.Remarks),
                    rateLocked = movement == "IN" ? true : (bool?)null,
                    systemRate = MoneyMath.Round4(defaultRate),
                }, WebJson),
            });
        }

        // Rejects a request in which every counted line matched the on-hand quantity.
        if (lines.Count == 0) return ApiErrors.Validation("no stock differences to post.");

        var docId = await InsertDraftAsync(conn, tx, companyId, branchId, userId, "ADJ", postingDate, warehouseId, JsonSerializer.Serialize(new
        {
            source = "RECON",
            warehouseCode,
            reason = NullIfBlank(req.Reason ?? "Stock reconciliation"),
            notes = NullIfBlank(req.Notes),
        }, WebJson), NullIfBlank(req.Notes ?? req.Reason ?? "Stock reconciliation"), lines, ct);

        // The draft is committed before SubmitAsync runs, and that call gets the data source
        // rather than this transaction.
        await tx.CommitAsync(ct);
        return await SubmitAsync(posting, db, docId, userId, ct);
    }
}
