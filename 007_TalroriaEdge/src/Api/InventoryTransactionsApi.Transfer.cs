/*
 * Moves stock between two warehouses of the caller's company, optionally through a transit
 * warehouse, by building one draft stock entry and handing it to the posting engine. TransferAsync
 * checks the request first, then opens one connection and transaction. Inside it, the warehouses
 * are resolved, and each line is prepared, checked for batch and serial rules and priced. The
 * draft is then inserted, and it is submitted for posting only after the commit.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi
{
    public static async Task<IResult> TransferAsync(
        IEntitlements ent, InventoryTransferRequest req, RequestScope scope,
        NpgsqlDataSource db, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.InventoryTransactions);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.FromWarehouseCode))
            return ApiErrors.Validation("fromWarehouseCode is required.");
        if (string.IsNullOrWhiteSpace(req.ToWarehouseCode))
            return ApiErrors.Validation("toWarehouseCode is required.");
        // Codes are compared after NormalizeCode, so codes that normalize to the same value are
        // rejected before any database work.
        if (NormalizeCode(req.FromWarehouseCode) == NormalizeCode(req.ToWarehouseCode))
            return ApiErrors.Validation("fromWarehouseCode and toWarehouseCode must be different.");
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one line is required.");

        var cid = await scope.CompanyIdAsync(ct);
        var uid = await scope.UserIdAsync(ct);
        var bid = await scope.BranchIdAsync(ct);
        var (posting_date, dateBad) = ParseOptionalDate(req.Date, "date");
        if (dateBad is not null) return dateBad;

        // Every early return below leaves the transaction uncommitted, so disposal rolls it back
        // and nothing from a failed request is kept.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var (fromWh, fromErr) = await ResolveWarehouseAsync(conn, tx, cid, req.FromWarehouseCode!, ct);
        if (fromErr is not null) return fromErr;
        var (toWh, toErr) = await ResolveWarehouseAsync(conn, tx, cid, req.ToWarehouseCode!, ct);
        if (toErr is not null) return toErr;

        WarehouseRow? transitWh = null;
        if (req.ViaTransit)
        {
            var (tw, twErr) = await ResolveTransitWarehouseAsync(conn, tx, cid, req.TransitWarehouseCode, ct);
            if (twErr is not null) return twErr;
            // The transit warehouse must be a third warehouse. Comparing ids also catches a
            // transit code that differs in text but resolves to one of the end warehouses.
            if (tw!.Id == fromWh.Id || tw.Id == toWh.Id)
                return ApiErrors.Validation("transitWarehouseCode must differ from fromWarehouseCode and toWarehouseCode.");
            transitWh = tw;
        }
        // Each line records its first hop. For A to C via B, toWarehouse is B, finalWarehouse is C
        // and transitLeg is OUT. Without transit, toWarehouse is C and the final and leg fields
        // are null.
        var middle = transitWh ?? toWh;

        var lines = new List<PreparedLine>();
        for (var i = 0; i < req.Lines!.Count; i++)
        {
            var (pl, err) = await PrepareLineAsync(conn, tx, cid, req.Lines[i], null, i, ct);
            if (err is not null) return err;
            var batchErr = ValidateBatchSerialRequirement(
                pl!.Item, pl.Qty, pl.Factor, pl.BatchNo, pl.ExpiryDate, pl.SerialNos, i);
            if (batchErr is not null) return batchErr;
            // Every line is priced here from DefaultCostAsync, which is given the item's standard
            // cost. The result, scaled by the line's unit factor, replaces any rate on the prepared line.
            var rate = (await DefaultCostAsync(conn, tx, cid, pl.Item.Id, pl.Item.StandardCost, ct)) * pl.Factor;
            lines.Add(pl with
            {
                WarehouseId = fromWh.Id,
                Rate = rate,
                Extra = JsonSerializer.Serialize(new
                {
                    toWarehouseId = middle.Id,
                    toWarehouseCode = middle.Code,
                    finalWarehouseId = req.ViaTransit ? toWh.Id : (Guid?)null,
                    finalWarehouseCode = req.ViaTransit ? toWh.Code : null,
                    transitLeg = req.ViaTransit ? "OUT" : null,
                    remarks = NullIfBlank(req.Lines[i].Remarks),
                }, WebJson),
            });
        }

        // The header's warehouse is the source warehouse. Its transferStatus is IN_TRANSIT when a
        // transit hop is used, otherwise COMPLETED.
        var stockEntryId = await InsertDraftAsync(conn, tx, cid, bid, uid, "STN", posting_date,
            fromWh.Id, JsonSerializer.Serialize(new
            {
                fromWarehouseCode = fromWh.Code,
                toWarehouseCode = toWh.Code,
                viaTransit = req.ViaTransit,
                transitWarehouseCode = transitWh?.Code,
                transferStatus = req.ViaTransit ? "IN_TRANSIT" : "COMPLETED",
                notes = NullIfBlank(req.Notes),
            }, WebJson),
            NullIfBlank(req.Notes), lines, ct);

        // The commit comes first because SubmitAsync receives the data source rather than this
        // connection and works on the stored entry by its id.
        await tx.CommitAsync(ct);
        return await SubmitAsync(posting, db, stockEntryId, uid, ct);
    }
}
