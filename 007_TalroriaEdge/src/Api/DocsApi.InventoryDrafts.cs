/*
 * Validates stock transfer and single-warehouse stock documents and turns them into
 * PreparedInventoryLine arrays, plus an optional party for adjustments. Warehouse codes are
 * resolved first. The request is then rewritten through NormalizeInventoryWarehouseAliases with
 * the resolved warehouse label before any lines are read. Transfers check that line indexes form a
 * complete set and hand the rows to BuildStockPreparedLinesForDraftAsync. Adjustments validate
 * optional reference codes, build lines by document kind, and resolve a buyer, supplier or party
 * last. Every lookup shares the caller's connection and transaction, and the first error returned
 * stops the build.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using static Talroria.Edge.Api.AccountingApi;
using static Talroria.Edge.Api.DocsApi;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Transfers never return a party, so the PartyId and PartyName results are always null on this
    /// path.
    /// </summary>
    private static async Task<(PreparedInventoryLine[]? Lines, Guid? PartyId, string? PartyName, IResult? Error)> BuildTransferLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DocSubmitRequest req,
        TalroriaUser actor,
        CancellationToken ct)
    {
        // The source warehouse falls back to PrimaryWarehouseCode when FromWarehouseCode is blank.
        var fromCode = NormalizeCodeOrNull(req.FromWarehouseCode) ?? NormalizeCodeOrNull(req.PrimaryWarehouseCode);
        var toCode = NormalizeCodeOrNull(req.ToWarehouseCode);
        if (fromCode is null) return (null, null, null, ApiErrors.Validation("fromWarehouseCode is required for STOCK_TRANSFER."));
        if (toCode is null) return (null, null, null, ApiErrors.Validation("toWarehouseCode is required for STOCK_TRANSFER."));
        // Normalised codes are compared without regard to case before any lookup, so "wh1" and
        // "WH1" are rejected as the same warehouse.
        if (fromCode.Equals(toCode, StringComparison.OrdinalIgnoreCase))
            return (null, null, null, ApiErrors.Validation("fromWarehouseCode and toWarehouseCode cannot be the same."));
        // Fields that belong to adjustments and stock entries are refused outright, so a transfer
        // cannot carry them.
        if (!string.IsNullOrWhiteSpace(req.WarehouseAdjusterCode) || !string.IsNullOrWhiteSpace(req.AdjustmentTypeCode)
            || !string.IsNullOrWhiteSpace(req.AdjustmentReason) || !string.IsNullOrWhiteSpace(req.AccountCode)
            || !string.IsNullOrWhiteSpace(req.MaterialIssueTypeCode) || !string.IsNullOrWhiteSpace(req.AllocationMethod)
            || !string.IsNullOrWhiteSpace(req.FinalStockAllocationCode) || !string.IsNullOrWhiteSpace(req.RequisitionCode)
            || !string.IsNullOrWhiteSpace(req.CostCenterCode))
            return (null, null, null, ApiErrors.Validation("warehouseAdjusterCode, adjustmentTypeCode, adjustmentReason, accountCode, materialIssueTypeCode, allocationMethod, finalStockAllocationCode, requisitionCode and costCenterCode are not valid on STOCK_TRANSFER."));

        var from = await ResolveWarehouseForDocAsync(conn, tx, companyId, fromCode, "fromWarehouseCode", ct);
        if (from.Error is not null) return (null, null, null, from.Error);
        var to = await ResolveWarehouseForDocAsync(conn, tx, companyId, toCode, "toWarehouseCode", ct);
        if (to.Error is not null) return (null, null, null, to.Error);
        // The request is replaced by a normalised copy keyed on the source warehouse label, and
        // the lines below are read from that copy.
        req = NormalizeInventoryWarehouseAliases(req, from.Label!);

        if (req.Lines is null || req.Lines.Count == 0)
            return (null, null, null, ApiErrors.Validation("lines is required for STOCK_TRANSFER."));
        // Indexes must fall in [0, count) and appear once. With three lines indexed 0, 2, 2, the
        // second 2 is reported as a duplicate.
        var seenIndex = new HashSet<int>();
        var rows = new List<(Guid ItemId, decimal Qty, decimal Unit)>();
        foreach (var l in req.Lines)
        {
            if (l.Index < 0 || l.Index >= req.Lines.Count)
                return (null, null, null, ApiErrors.Validation($"lines[].index {l.Index} out of range [0,{req.Lines.Count})."));
            if (!seenIndex.Add(l.Index))
                return (null, null, null, ApiErrors.Validation($"lines[].index {l.Index} appears more than once."));
            // ItemId is consulted only when ItemCode is null, so a supplied code always takes
            // precedence.
            var (itemId, _, itemErr) = await ResolveSellableItemForDocAsync(conn, tx, companyId, l.ItemCode, l.ItemCode is null ? l.ItemId : null, $"lines[{l.Index}]", ct);
            if (itemErr is not null) return (null, null, null, itemErr);
            // Quantity and cost are checked after the item lookup, so an unknown item is reported
            // before a bad quantity. A unit cost of zero is allowed.
            if (l.Qty <= 0) return (null, null, null, ApiErrors.Validation($"lines[{l.Index}].qty must be > 0."));
            if (l.UnitCost < 0) return (null, null, null, ApiErrors.Validation($"lines[{l.Index}].unitCost cannot be negative."));
            // Rows stay in request order, not index order, and are passed with the request lines
            // in that same order.
            rows.Add((itemId, l.Qty, l.UnitCost));
        }
        for (var i = 0; i < req.Lines.Count; i++)
            if (!seenIndex.Contains(i))
                return (null, null, null, ApiErrors.Validation($"lines[] has no entry with index {i} (must cover 0..{req.Lines.Count - 1})."));

        return (await BuildStockPreparedLinesForDraftAsync(conn, tx, companyId, actor, from.WarehouseId!.Value, to.WarehouseId!.Value, rows.ToArray(), req.Lines.ToArray(), ct), null, null, null);
    }

    private static async Task<(PreparedInventoryLine[]? Lines, Guid? PartyId, string? PartyName, IResult? Error)> BuildAdjustmentLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DocSubmitRequest req,
        TalroriaUser actor,
        CancellationToken ct)
    {
        // Stock entry drafts read PrimaryWarehouseCode and report errors under that name; other
        // kinds use WarehouseCode.
        var isStockEntry = IsStockEntryDraft(req);
        var primaryWarehouseField = isStockEntry ? "primaryWarehouseCode" : "warehouseCode";
        var warehouseCode = isStockEntry ? NormalizeCodeOrNull(req.PrimaryWarehouseCode) : NormalizeCodeOrNull(req.WarehouseCode);
        if (warehouseCode is null) return (null, null, null, ApiErrors.Validation($"{primaryWarehouseField} is required for {req.Kind}."));
        // Source and destination warehouse fields are rejected, because these documents act on a
        // single warehouse.
        if (!string.IsNullOrWhiteSpace(req.FromWarehouseCode) || !string.IsNullOrWhiteSpace(req.ToWarehouseCode))
            return (null, null, null, ApiErrors.Validation($"fromWarehouseCode and toWarehouseCode are not valid on {req.Kind}."));

        var warehouse = await ResolveWarehouseForDocAsync(conn, tx, companyId, warehouseCode, primaryWarehouseField, ct);
        if (warehouse.Error is not null) return (null, null, null, warehouse.Error);
        req = NormalizeInventoryWarehouseAliases(req, warehouse.Label!);

        var warehouseAdjusterCode = NormalizeCodeOrNull(req.WarehouseAdjusterCode);
        var adjustmentTypeCode = NormalizeCodeOrNull(req.AdjustmentTypeCode);
        var adjustmentReason = NullIfBlank(req.AdjustmentReason);
        var accountCode = NormalizeCodeOrNull(req.AccountCode);
        // The adjuster and the adjustment type are only checked for existence, and their lookup
        // results are not kept.
        if (warehouseAdjusterCode is not null)
        {
            var warehouseAdjuster = await ResolveWarehouseAdjusterForDocAsync(conn, tx, companyId, warehouseAdjusterCode, ct);
            if (warehouseAdjuster.Error is not null) return (null, null, null, warehouseAdjuster.Error);
        }
        if (adjustmentTypeCode is not null)
        {
            var adjustmentType = await ResolveAdjustmentTypeForDocAsync(conn, tx, companyId, adjustmentTypeCode, ct);
            if (adjustmentType.Error is not null) return (null, null, null, adjustmentType.Error);
        }
        if (accountCode is not null)
        {
            var account = await ResolvePostingAccountForDocAsync(conn, tx, companyId, accountCode, "accountCode", ct);
            if (account.Error is not null) return (null, null, null, account.Error);
            // The resolved account code replaces the normalised input.
            accountCode = account.Code;
        }
        var materialIssueTypeCode = NormalizeCodeOrNull(req.MaterialIssueTypeCode);
        var allocationMethod = NormalizeAllocationMethodOrNull(req.AllocationMethod);
        var finalStockAllocationCode = NormalizeCodeOrNull(req.FinalStockAllocationCode);
        if (materialIssueTypeCode is not null)
        {
            var materialIssueType = await ResolveMaterialIssueTypeForDocAsync(conn, tx, companyId, materialIssueTypeCode, ct);
            if (materialIssueType.Error is not null) return (null, null, null, materialIssueType.Error);
        }
        // A non-blank value that fails to normalise is rejected, while a blank value is treated as
        // absent.
        if (!string.IsNullOrWhiteSpace(req.AllocationMethod) && allocationMethod is null)
            return (null, null, null, ApiErrors.Validation("allocationMethod must be Manual or FIFO."));
        if (!string.IsNullOrWhiteSpace(req.FinalStockAllocationCode) && finalStockAllocationCode is null)
            return (null, null, null, ApiErrors.Validation("finalStockAllocationCode is invalid."));
        var requisitionCode = NormalizeCodeOrNull(req.RequisitionCode);
        // The requisition is checked only for stock entry drafts, and a missing one returns
        // Conflict rather than a validation error.
        if (isStockEntry && requisitionCode is not null)
        {
            var (hasRequisition, requisitionError) = await ExistsRequisitionForDocAsync(conn, tx, companyId, requisitionCode, ct);
            if (requisitionError is not null) return (null, null, null, requisitionError);
            if (!hasRequisition) return (null, null, null, ApiErrors.Conflict($"requisitionCode={requisitionCode} not found."));
        }

        var lines = new List<PreparedInventoryLine>();
        decimal delta;
        switch (req.Kind)
        {
            // STOCK_IN and STOCK_ISSUE prepare every request line, using its position in the list
            // as its index.
            case DocumentKind.STOCK_IN:
                if (req.Lines is null || req.Lines.Count == 0)
                    return (null, null, null, ApiErrors.Validation("lines is required for STOCK_IN."));
                for (var i = 0; i < req.Lines.Count; i++)
                {
                    var (line, err) = await PrepareAdjustmentLineAsync(req.Kind, i, req.Lines[i], warehouse.WarehouseId!.Value, companyId, conn, tx, ct);
                    if (err is not null) return (null, null, null, err);
                    lines.Add(line!);
                }
                break;
            case DocumentKind.STOCK_ISSUE:
                if (req.Lines is null || req.Lines.Count == 0)
                    return (null, null, null, ApiErrors.Validation("lines is required for STOCK_ISSUE."));
                for (var i = 0; i < req.Lines.Count; i++)
                {
                    var (line, err) = await PrepareAdjustmentLineAsync(req.Kind, i, req.Lines[i], warehouse.WarehouseId!.Value, companyId, conn, tx, ct);
                    if (err is not null) return (null, null, null, err);
                    lines.Add(line!);
                }
                break;
            // A delivery challan builds a single line from request-level fields with index 0, and
            // does not read req.Lines here.
            case DocumentKind.DELIVERY_CHALLAN:
                var (deliveryLine, deliveryError) = await PrepareDeliveryChallanLineAsync(req, 0, warehouse.WarehouseId!.Value, companyId, conn, tx, ct);
                if (deliveryError is not null) return (null, null, null, deliveryError);
                lines.Add(deliveryLine!);
                break;
            // The item comes from header fields, and a positive quantity and rate are required.
            // Qty 5 and rate 2 give a quantity of 5 with values -5 and -10. These are the same
            // numbers as ITEM_CONSUMPTION; only the direction hint differs.
            case DocumentKind.STOCK_RECEIPT:
                var (stockReceiptItemId, _, stockReceiptItemError) = await ResolveSellableItemForDocAsync(conn, tx, companyId, req.ItemCode, req.ItemCode is null ? req.ItemId : null, "itemCode", ct);
                if (stockReceiptItemError is not null) return (null, null, null, stockReceiptItemError);
                if (req.Qty <= 0) return (null, null, null, ApiErrors.Validation("qty must be > 0."));
                if (req.Rate <= 0) return (null, null, null, ApiErrors.Validation("rate must be > 0."));
                lines.Add(new PreparedInventoryLine(stockReceiptItemId, Math.Abs(req.Qty), req.Rate, 0, -Math.Abs(req.Qty), -Math.Abs(req.Qty) * req.Rate, ItemDirectionHint.STOCK_RECEIPT));
                break;
            case DocumentKind.ITEM_CONSUMPTION:
                var (consumptionItemId, _, consumptionItemError) = await ResolveSellableItemForDocAsync(conn, tx, companyId, req.ItemCode, req.ItemCode is null ? req.ItemId : null, "itemCode", ct);
                if (consumptionItemError is not null) return (null, null, null, consumptionItemError);
                if (req.Qty <= 0) return (null, null, null, ApiErrors.Validation("qty must be > 0."));
                if (req.Rate <= 0) return (null, null, null, ApiErrors.Validation("rate must be > 0."));
                delta = -Math.Abs(req.Qty);
                lines.Add(new PreparedInventoryLine(consumptionItemId, Math.Abs(req.Qty), req.Rate, 0, delta, delta * req.Rate, ItemDirectionHint.ITEM_CONSUMPTION));
                break;
            // These kinds are recognised but always rejected with a validation error on this path.
            case DocumentKind.INVENTORY_ABNORMALITY:
            case DocumentKind.DAMAGE_REPORT:
            case DocumentKind.COST_ADJUSTMENT:
                return (null, null, null, ApiErrors.Validation($"kind={req.Kind} is accepted for provenance but not valve-posted in this wave."));
            default:
                return (null, null, null, ApiErrors.Validation($"kind={req.Kind} not supported by BuildAdjustmentLinesForDraftAsync."));
        }

        Guid? partyId = null;
        string? partyName = null;
        // A party is resolved only after the lines are built, so line errors are reported first.
        // Buyer takes precedence over supplier, then party code, and the expected role is
        // Customer, Supplier or none for a plain party code.
        if (req.BuyerCode is not null || req.SupplierCode is not null || req.PartyCode is not null)
        {
            // Supplying both a buyer and a supplier is rejected, while PartyCode may accompany
            // either one and is then ignored.
            if (req.BuyerCode is not null && req.SupplierCode is not null)
                return (null, null, null, ApiErrors.Validation("Provide one of buyerCode or supplierCode, not both."));
            var code = req.BuyerCode ?? req.SupplierCode ?? req.PartyCode;
            var expected = req.BuyerCode is not null ? "Customer" : req.SupplierCode is not null ? "Supplier" : null;
            var (_, existingPartyId, _, existingPartyName, partyErr) =
                await ResolvePartyForDocAsync(conn, tx, companyId, code, null, expected, req.Kind, ct);
            if (partyErr is not null) return (null, null, null, partyErr);
            partyId = existingPartyId;
            partyName = existingPartyName;
        }
        return (lines.ToArray(), partyId, partyName, null);
    }
}
