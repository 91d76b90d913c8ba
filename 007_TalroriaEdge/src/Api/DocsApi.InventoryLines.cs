/*
 * Validates a stock adjustment draft and turns each request line into a priced, warehouse-tagged
 * line with a JSON detail blob, plus a header JSON. The first failed check returns its IResult
 * with every other tuple member null, so callers must test Error before using Lines. For each line
 * the checks run in order: direction, item, posting account, then reason, and only then is the
 * cost looked up.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Resolve the inventory warehouse for an inventory draft and produce the
    /// per-line inventory data. The warehouse is resolved by
    /// <paramref name="req"/>'s warehouse code; each line is validated and
    /// priced at the item's default inventory cost, or at the line rate for
    /// revaluations.
    /// </summary>
    private static async Task<(
        PreparedInventoryLine[]? Lines,
        Guid? WarehouseId,
        string? Extra,
        IResult? Error)> PrepareInventoryLinesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DocSubmitRequest req,
        TalroriaUser actor,
        CancellationToken ct)
    {
        // A missing warehouse code fails before any database call is made.
        if (string.IsNullOrWhiteSpace(req.WarehouseCode))
            return (null, null, null, ApiErrors.Validation("warehouseCode is required."));

        var wh = await ResolveInventoryWarehouseForDraftAsync(
            conn, tx, companyId, req.WarehouseCode!, requiredType: null,
            actor, ct);
        if (wh.Error is not null) return (null, null, null, wh.Error);

        var prepared = new List<PreparedInventoryLine>();
        // With no lines the loop is skipped and an empty array is returned along with the header.
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var line = req.Lines[i];
            // A null result means the direction was not recognised; the later checks treat IN,
            // REVALUE_UP and REVALUE_DOWN differently.
            var direction = NormalizeInventoryDirection(line.Direction);
            if (direction is null)
                return (null, null, null, ApiErrors.Validation($"lines[{i}].direction must be IN or OUT."));

            var pl = await PrepareInventoryLineAsync(conn, tx, line, i, companyId, ct);
            if (pl.Error is not null) return (null, null, null, pl.Error);

            // The line's account code wins, and the request-level account code is used only when
            // the line has none.
            var lineAccountCode = NormalizeCodeOrNull(line.AccountCode ?? req.AccountCode);
            var postingError = await ValidateInventoryPostingAccountAsync(
                conn, tx, companyId, lineAccountCode, i, ct);
            if (postingError is not null) return (null, null, null, postingError);

            var item = pl.Line!;
            var reasonError = StockReasons.Validate(
                line.ReasonCode, line.ReasonText, direction, $"lines[{i}]");
            if (reasonError is not null)
                return (null, null, null, ApiErrors.Validation(reasonError));
            var stdCost = await DefaultInventoryCostAsync(
                conn, tx, companyId, item.Item.Id, item.Item.StandardCost, ct);
            // Cost times the item's factor, rounded to four places; for example, cost 2.5 and
            // factor 3 give 7.5000.
            var baseTotal = stdCost * item.Factor;
            var lineTotal = Talroria.Edge.Domain.MoneyMath.Round4(baseTotal);
            var revalue = direction is "REVALUE_UP" or "REVALUE_DOWN";
            // A revaluation uses its own rate only when that rate is positive; in every other case
            // the computed line total becomes the rate.
            var rateForBase = revalue && line.Rate is > 0 ? line.Rate.Value : lineTotal;
            prepared.Add(item with { LineNo = i + 1, WarehouseId = wh.Row!.Id, Rate = rateForBase });
            // The element just added is rebuilt to attach Extra; rateLocked is true only for IN
            // lines, and systemRate is null for revaluations.
            prepared[^1] = prepared[^1] with
            {
                Extra = JsonSerializer.Serialize(new
                {
                    direction,
                    accountCode = lineAccountCode,
                    reason = NullIfBlank(req.Reason),
                    reasonCode = StockReasons.Normalize(line.ReasonCode),
                    reasonText = NullIfBlank(line.ReasonText),
                    remarks = NullIfBlank(line.Remarks ?? line.Narration),
                    rateLocked = direction == "IN" ? true : (bool?)null,
                    systemRate = revalue ? (decimal?)null : lineTotal
                }, WebJson)
            };
        }

        var header = JsonSerializer.Serialize(new
        {
            warehouseCode = wh.Row!.Code,
            reason = NullIfBlank(req.Reason),
            notes = NullIfBlank(req.Notes ?? req.Remarks)
        }, WebJson);
        return (prepared.ToArray(), wh.Row.Id, header, null);
    }
}
