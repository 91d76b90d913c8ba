/*
 * Validates a stock-transfer draft request and turns its lines into prepared inventory lines
 * charged to the source warehouse. The source and destination codes are checked and resolved
 * first, then an optional transit warehouse. Each line is then prepared in order, using the
 * caller's connection and transaction. Each line's Extra JSON names the warehouse this leg
 * delivers to, and a header Extra JSON records the route and stage. Any failure returns only an
 * IResult error, with every other tuple field null.
 */
using System.Text.Json;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    private static async Task<(PreparedInventoryLine[]? Lines, Guid? WarehouseId, string? Extra, IResult? Error)> PrepareInventoryStockTransferDraftLinesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        TalroriaUser actor,
        DocSubmitRequest req,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.FromWarehouseCode))
            return (null, null, null, ApiErrors.Validation("fromWarehouseCode is required."));
        if (string.IsNullOrWhiteSpace(req.ToWarehouseCode))
            return (null, null, null, ApiErrors.Validation("toWarehouseCode is required."));
        // Codes are compared after NormalizeCodeOrNull, so two spellings that it maps to the same
        // code are rejected before any database lookup.
        if (NormalizeCodeOrNull(req.FromWarehouseCode) == NormalizeCodeOrNull(req.ToWarehouseCode))
            return (null, null, null, ApiErrors.Validation("fromWarehouseCode and toWarehouseCode must be different."));

        var (from, fromError) = await ResolveInventoryWarehouseForDraftAsync(conn, tx, companyId, req.FromWarehouseCode, null, actor, ct);
        if (fromError is not null)
            return (null, null, null, fromError);
        var (to, toError) = await ResolveInventoryWarehouseForDraftAsync(conn, tx, companyId, req.ToWarehouseCode, null, actor, ct);
        if (toError is not null)
            return (null, null, null, toError);

        var viaTransit = req.ViaTransit == true;
        WarehouseCodeRow? transit = null;
        // outAt is the warehouse this leg delivers to. It is the destination for a direct move, or
        // the transit warehouse when viaTransit is set; in that case the destination is kept as
        // finalWarehouse in each line's JSON.
        var outAt = to;
        if (viaTransit)
        {
            var (transitResolved, transitError) = await ResolveInventoryWarehouseForDraftAsync(conn, tx, companyId, req.TransitWarehouseCode!, "TRANSIT", actor, ct);
            if (transitError is not null)
                return (null, null, null, transitError);
            transit = transitResolved;
            if (transit.Id == from.Id || transit.Id == to.Id)
                return (null, null, null, ApiErrors.Validation("transitWarehouseCode must differ from fromWarehouseCode and toWarehouseCode."));
            outAt = transit;
        }

        var prepared = new List<PreparedInventoryLine>();
        // The first line that fails preparation aborts the whole call, and no partial array is
        // returned. An empty Lines list gives an empty array, not an error.
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var (line, prepError) = await PrepareInventoryLineAsync(conn, tx, req.Lines[i], i, companyId, ct);
            if (prepError is not null)
                return (null, null, null, prepError);
            var itemCost = await DefaultInventoryCostAsync(conn, tx, companyId, line.Item.Id, line.Item.StandardCost, ct);
            var itemCostInInr = itemCost * line.Factor;
            // A request rate above zero wins. A null, zero or negative rate falls back to item
            // cost times Factor; for example, cost 12.5 with Factor 2 gives 25.0000 after Round4.
            var rateInInr = req.Lines[i].Rate is > 0m ? req.Lines[i].Rate!.Value : MoneyMath.Round4(itemCostInInr);
            var outLine = line with
            {
                LineNo = i + 1,
                WarehouseId = from.Id,
                Rate = rateInInr,
                Extra = JsonSerializer.Serialize(new
                {
                    toWarehouseId = outAt.Id.ToString(),
                    toWarehouseCode = outAt.Code,
                    finalWarehouseId = viaTransit ? to.Id.ToString() : null,
                    finalWarehouseCode = viaTransit ? to.Code : null,
                    transitLeg = viaTransit ? "OUT" : null,
                    narration = NullIfBlank(req.Lines[i].Remarks ?? req.Lines[i].Narration),
                }, WebJson),
            };
            prepared.Add(outLine);
        }

        // stage is IN_TRANSIT when the move is routed via a transit warehouse and COMPLETED
        // otherwise.
        var extra = JsonSerializer.Serialize(new
        {
            fromWarehouseCode = from.Code,
            toWarehouseCode = to.Code,
            viaTransit = viaTransit,
            transitWarehouseCode = transit?.Code,
            stage = viaTransit ? "IN_TRANSIT" : "COMPLETED",
            narration = NullIfBlank(req.Notes ?? req.Remarks),
        }, WebJson);
        return (prepared.ToArray(), from.Id, extra, null);
    }
}
