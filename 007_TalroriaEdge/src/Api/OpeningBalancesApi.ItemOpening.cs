/*
 * Replaces one item's opening stock across warehouses. It validates the request rows, then loads
 * every live opening document and its lines. For each warehouse that has request rows or already
 * holds the item, it builds a full replacement line set: the other items' existing lines plus the
 * new rows. Warehouses whose lines are unchanged are skipped. A first pass plans each change and
 * gathers warnings; previews stop there. Otherwise a second pass cancels or replaces each document
 * and then writes one audit record.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using static Talroria.Edge.Domain.OpeningStock;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class OpeningBalancesApi
{
    // Change one item's opening stock rows (item screen). Mixed warehouses are
    // allowed: one transaction per warehouse, each replacing that warehouse's
    // existing opening document if there is one. A warehouse whose rows are all
    // removed has its opening document cancelled.
    public static async Task<IResult> ItemOpeningPutAsync(Guid id, ItemOpeningRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting,
        IUserContextAccessor users, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;
        var user = await users.GetAsync(ct);
        // The caller needs either the document-level submit right or the general accounting submit
        // right; a missing user gets the same 403.
        if (user is null || (!user.CanDoc("OST", "submit") && !user.Has("accounting.submit")))
            return Results.Json(new ApiError("PERMISSION_DENIED",
            "Changing opening stock needs the Opening Stock voucher permission (submit)."), statusCode: 403);
        if (await CompanyWideOnlyAsync(scope, ct) is { } cw) return cw;

        var companyId = await scope.CompanyIdAsync(ct);
        // A null row list means the request clears the item from every warehouse that currently
        // holds it.
        var rowsIn = req.Rows ?? [];
        for (var i = 0; i < rowsIn.Count; i++)
        {
            var row = rowsIn[i];
            // Validation stops at the first bad row and reports it 1-based, so the third row is
            // reported as row 3.
            if (string.IsNullOrWhiteSpace(row.WarehouseCode)) return ApiErrors.Validation($"row {i+1}: choose a warehouse.");
            if (row.Qty <= 0) return ApiErrors.Validation($"row {i+1}: quantity must be greater than zero (remove the row to clear the opening stock).");
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        var itemCode = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT code FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (itemCode is null) return ApiErrors.NotFound("That item no longer exists.");

        // Opening documents for all warehouses are loaded, and their lines are fetched in one
        // query, so the per-warehouse work below filters in memory.
        var docs = await LiveOpeningDocsAsync(conn, companyId, ct);
        var allLines = docs.Count == 0 ? new List<ItemOpeningLineRow>()
            : [.. await OpeningLinesAsync(conn, docs.Select(d => d.DocId).ToArray(), null, ct)];

        // Request codes are trimmed and upper-cased, but document codes are only upper-cased. For
        // example, rows " a " and "A", plus a document in "B" already holding the item, give ["A",
        // "B"] in ordinal order.
        var warehouses = rowsIn.Select(r => r.WarehouseCode.Trim().ToUpperInvariant())
            .Distinct()
            .Concat(docs.Where(d => allLines.Any(l => l.DocId == d.DocId
                    && string.Equals(l.ItemCode, itemCode, StringComparison.OrdinalIgnoreCase)))
                .Select(d => d.WarehouseCode.ToUpperInvariant()))
            .Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToList();

        // The fiscal year comes from the request. If that gives nothing, it comes from the first
        // document whose claim yields a non-empty year, and otherwise it is "DEFAULT".
        var fiscalYear = NormalizeYear(req.FiscalYear)
            ?? docs.Select(d => YearOfClaim(d.ClaimKey)).FirstOrDefault(y => y != "") ?? "DEFAULT";

        // NonItem ends up holding the whole replacement set for the warehouse, not only the other
        // items' lines.
        var changes = new List<(string Wh, ItemOpeningDocRow? Doc, string? ReplaceUnder, List<OpeningStockLineRequest> NonItem, bool Changes)>();
        foreach (var wh in warehouses)
        {
            var doc = docs.FirstOrDefault(d => string.Equals(d.WarehouseCode, wh, StringComparison.OrdinalIgnoreCase));
            var newLines = rowsIn.Where(r => string.Equals(r.WarehouseCode.Trim(), wh, StringComparison.OrdinalIgnoreCase))
                .Select(r => new OpeningStockLineRequest(itemCode, wh, r.Qty, r.UomCode, r.Rate, null,
                    string.IsNullOrWhiteSpace(r.BatchNo) ? null : r.BatchNo.Trim(),
                    string.IsNullOrWhiteSpace(r.ExpiryDate) ? null : r.ExpiryDate.Trim(),
                    r.SerialNos is { Count: > 0 } ? r.SerialNos : null)).ToList();
            // Every other item already on this warehouse's live opening.
            var nonItem = doc is null ? new List<OpeningStockLineRequest>()
                : allLines.Where(l => l.DocId == doc.DocId && !string.Equals(l.ItemCode, itemCode, StringComparison.OrdinalIgnoreCase))
                    .Select(l => new OpeningStockLineRequest(l.ItemCode, wh, l.Qty, l.UomCode, l.Rate,
                        null, string.IsNullOrWhiteSpace(l.BatchNo)
                            ? null : l.BatchNo,
                        string.IsNullOrWhiteSpace(l.ExpiryDate)
                            ? null : l.ExpiryDate,
                        l.SerialNos is { Length: > 0 } ? [.. l.SerialNos] : null)).ToList();
            var current = doc is null ? new List<ItemOpeningLineRow>()
                : allLines.Where(l => l.DocId == doc.DocId && string.Equals(l.ItemCode, itemCode, StringComparison.OrdinalIgnoreCase)).ToList();

            // A new row without a UOM matches whatever UOM the current line has, and a missing
            // rate counts as zero. Serial numbers must match in the same order.
            var same = current.Count == newLines.Count && newLines.All(n => current.Any(c =>
                c.Qty == n.Qty && c.Rate == (n.Rate ?? 0)
                && string.Equals(c.UomCode ?? "", n.UomCode ?? c.UomCode ?? "", StringComparison.OrdinalIgnoreCase)
                && (c.BatchNo ?? "") == (n.BatchNo ?? "") && (c.ExpiryDate ?? "") == (n.ExpiryDate ?? "")
                && string.Join(",", c.SerialNos ?? []) == string.Join(",", n.SerialNos ?? [])));
            // A document without a claim key may stay only if nothing changes. Any real change is
            // refused with a 409, before anything is planned or written for any warehouse.
            if (doc is not null && doc.ClaimKey is null && !same)
            {
                var refusal = new Talroria.Edge.Domain.OpeningStock.ActiveOpening(doc.DocId, doc.DocNo,
                    doc.WarehouseCode, doc.DocType != "OST").Refusal;
                return ApiErrors.Conflict(refusal.Code, refusal.Message);
            }
            // An existing document's claim year wins over the request year, so a replacement stays
            // under the year its document was claimed for.
            changes.Add((wh, doc, doc is not null && YearOfClaim(doc.ClaimKey) is { Length: > 0 } y ? y : fiscalYear,
                [.. nonItem.Concat(newLines)], !same));
        }

        // Only warehouses with a real difference go on, and their count is what "changed" reports.
        var changesToPost = changes.Where(p => p.Changes).ToList();
        var warnings = new List<string>();
        var planned = new List<object>();
        foreach (var (wh, doc, under, nonItem, _) in changesToPost)
        {
            // An empty set means this warehouse will be left with no lines. Such a warehouse must
            // already have a document, since a warehouse coming only from the request has at least
            // one new line.
            if (nonItem.Count == 0)
            {
                warnings.AddRange(doc is null ? [] : await StockConsumedWarningsAsync(conn, companyId, doc.DocId, ct));
                planned.Add(new { warehouseCode = wh, action = "CANCEL", docNo = doc?.DocNo });
                continue;
            }
            // Planning and posting use the same request except the fifth argument, which is true
            // here and null in the posting pass.
            var plan = await ReplaceStockCoreAsync(new OpeningStockRequest(nonItem, under, req.AsOf, null, true, true),
                ent, db, scope, posting, users, ct, checkSubmit: false);
            // Any result that is not a plan, such as an error, is returned as it stands, and the
            // remaining warehouses are not previewed.
            if (plan is not IValueHttpResult { Value: OpeningPlanResult r }) return plan;
            foreach (var change in r.Changes)
            {
                warnings.AddRange(change.Warnings ?? []);
                warnings.AddRange(change.Blockers);
            }
            planned.Add(new { warehouseCode = wh, action = doc is null ? "POST" : "REPLACE", docNo = doc?.DocNo });
        }
        // Different warehouses can produce the same warning text, so duplicates are removed before
        // returning.
        warnings = [.. warnings.Distinct()];
        // A preview returns before anything is cancelled, posted or audited.
        if (req.Preview is true) return Results.Ok(new { preview = true, changed = changesToPost.Count, planned, warnings });

        var results = new List<object>();
        // Each warehouse is handled on its own. If a later one fails, this method does not undo
        // the warehouses already cancelled or posted.
        foreach (var (wh, doc, under, nonItem, _) in changesToPost)
        {
            if (nonItem.Count == 0)
            {
                // The null-forgiving operator relies on the rule noted at the planning pass: an
                // empty set always comes with an existing document.
                var cancel = await DocsApi.CancelAsync(doc!.DocId, ent, db, scope, users, posting, ct);
                if (cancel is IValueHttpResult { Value: ApiError cancelError })
                    return ApiErrors.Conflict(cancelError.Code, doc.DocNo + " could not be cancelled: " + cancelError.Message);
                results.Add(new { warehouseCode = wh, status = "CANCELLED", docNo = doc!.DocNo });
                continue;
            }
            var result = await ReplaceStockCoreAsync(
                new OpeningStockRequest(nonItem, under, req.AsOf, null, null, true), ent, db, scope, posting, users, ct, checkSubmit: false);
            if (result is IValueHttpResult { Value: ApiError }) return result;
            // A posting result adds one entry per item it reports, and a success that carries no
            // value adds nothing.
            if (result is IValueHttpResult { Value: OpeningPlanResult r2 }) results.AddRange(r2.Items?.Select(i => (object)new { warehouseCode = wh, status = i.Status, docNo = i.DocNo }) ?? [] );
            else if (result is not IValueHttpResult) return result;
        }

        // The audit row is written only after every warehouse has succeeded, on a separate
        // connection. It lists all changed warehouses, including cancelled ones.
        await using (var audit = await db.OpenConnectionAsync(ct))
            await audit.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
VALUES (@CompanyId, @UserId, 'item.opening_stock.changed', 'item', @Id, @Data::jsonb)",
                new { CompanyId = companyId, UserId = await scope.UserIdAsync(ct), Id = id,
                    Data = JsonSerializer.Serialize(new { item = itemCode, warehouses = changesToPost.Select(c => c.Wh), results }) }, cancellationToken: ct));

        return Results.Ok(new { preview = false, changed = changesToPost.Count, results, warnings });
    }

    public partial record OpeningLineRequest(string AccountCode, decimal Debit = 0, decimal Credit = 0,
        string? Narration = null, Guid? PartyId = null, string? PartyCode = null, string? Ref = null,
        string? BillDate = null, string? DueDate = null, string? Currency = null, decimal? FxRate = null, string? CostCenterCode = null);
}
