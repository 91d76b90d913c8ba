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
}
