/*
 * Receives a transit transfer in two phases. First, one transaction locks the source STN row,
 * checks that it is still in transit, and copies its lines into a new draft STN that runs from the
 * transit warehouse to the final warehouse. That transaction commits, which also ends the row
 * lock. The posting engine then posts the draft by its id alone. Only after a successful post is
 * the source transfer stamped with the posted document's id and number; if posting throws, the
 * draft is discarded.
 */
using System;
using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi
{
    /// <summary>
    /// id is the source transfer's document id, and only STN documents of the caller's company are
    /// considered.
    /// </summary>
    public static async Task<IResult> HandleReceivePostedAsync(
        InventoryTransferReceiveRequest req,
        IEntitlements ent,
        RequestScope scope,
        NpgsqlDataSource db,
        IPostingEngine posting,
        Guid id,
        CancellationToken ct)
    {
        // The entitlement check returns before any scope lookup or database work happens.
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory); if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The branch may be null and is passed unchanged to the draft.
        Guid? branchId = await scope.BranchIdAsync(ct);
        // A bad date returns here, before any connection is opened.
        var (receiveDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        // Held until this method returns, so receives of the same transfer run one at a time
        // through posting and stamping.
        await using var lockConn = await db.OpenConnectionAsync(ct);
        await using var lockTx = await lockConn.BeginTransactionAsync(ct);
        await lockConn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@Key))",
            new { Key = "stn-receive:" + id.ToString() },
            lockTx,
            cancellationToken: ct));

        await using var conn = await db.OpenConnectionAsync(ct);
        // This transaction covers the FOR UPDATE lock, the line read and the draft insert, and
        // every early return before the commit leaves it uncommitted.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // 1) Load the source transfer + validate it's receivable
        var source = await conn.QuerySingleOrDefaultAsync<TransferReceiveRow>(new CommandDefinition(
            """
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
            new { CompanyId = companyId, Id = id },
            tx,
            cancellationToken: ct));
        if (source is null) return ApiErrors.NotFound("transfer was not found.");
        // The checks run in a fixed order, so each failure gets its own message; for example, a
        // submitted, via-transit row with no transferStatus key fails at the IN_TRANSIT check.
        if (source.Status != "SUBMITTED") return ApiErrors.Validation("only submitted transfers can be received.");
        if (!source.ViaTransit) return ApiErrors.Validation("transfer was not posted via transit.");
        if (source.TransferStatus == "RECEIVED") return ApiErrors.Validation("transfer is already received.");
        if (source.TransferStatus != "IN_TRANSIT") return ApiErrors.Validation("transfer is not in transit.");
        if (string.IsNullOrWhiteSpace(source.TransitWarehouseCode) || string.IsNullOrWhiteSpace(source.FinalWarehouseCode))
            return ApiErrors.Validation("transfer is missing transit/final warehouse metadata.");

        // The ! operators rely on the blank check above; the transit warehouse becomes the source
        // side of the new leg and the final warehouse the destination.
        var (from, fromError) = await ResolveWarehouseAsync(conn, tx, companyId, source.TransitWarehouseCode!, ct);
        if (fromError is not null) return fromError;

        var (to, toError) = await ResolveWarehouseAsync(conn, tx, companyId, source.FinalWarehouseCode!, ct);
        if (toError is not null) return toError;

        // 2) Load the source transfer lines
        var sourceLines = await conn.QueryAsync<TransferReceiveLineRow>(new CommandDefinition(
            """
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
            new { DocId = source.Id },
            tx,
            cancellationToken: ct));

        // An empty result stops the receive, so a draft with no lines is never created.
        var list = sourceLines.AsList();
        if (list.Count == 0) return ApiErrors.Validation("transfer has no lines to receive.");

        // A zero line rate falls back to the item's standard cost, which the query turns into 0
        // when null: rate 0 with a cost of 12.5 gives 12.5, while rate 8 stays 8. An empty serial
        // array becomes null.
        var preparedLines = list.Select(s => new PreparedLine(
            new ItemRow(s.ItemId, s.ItemCode, s.ItemName, s.ItemType, s.BaseUomId, s.BaseUomCode, s.StandardCost),
            s.Qty,
            s.UomId,
            s.Factor,
            s.Rate == 0 ? s.StandardCost : s.Rate,
            null,
            // The posting engine moves each receive-leg line into the warehouse its extra names.
            JsonSerializer.Serialize(new { toWarehouseId = to.Id, toWarehouseCode = to.Code, remarks = s.Remarks }, WebJson),
            s.BatchNo,
            s.ExpiryDate,
            s.SerialNos is { Length: > 0 } serials ? serials.ToArray() : null
        )).ToList();

        // The draft's extra JSON marks it as a RECEIVE_LEG with viaTransit false and links back
        // through sourceTransferId and sourceTransferNo; the notes go both into the JSON and into
        // their own argument.
        var draftDocId = await InsertDraftAsync(
            conn, tx, companyId,
            branchId,
            userId,
            "STN",
            receiveDate,
            from.Id,
            JsonSerializer.Serialize(new
            {
                fromWarehouseCode = from.Code,
                toWarehouseCode = to.Code,
                viaTransit = false,
                transferStatus = "RECEIVE_LEG",
                sourceTransferId = source.Id,
                sourceTransferNo = source.DocNo,
                notes = NullIfBlank(req.Notes),
            }, WebJson),
            NullIfBlank(req.Notes),
            preparedLines,
            ct);

        // The commit makes the draft visible to the posting engine, which is given only its id,
        // and releases the lock on the source row.
        await tx.CommitAsync(ct);

        SubmitResult submit;
        try
        {
            // 3) Post the receive leg.
            submit = await posting.SubmitAsync(draftDocId, userId, ct);
        }
        catch (TalroriaPostingException ex)
        {
            // The draft receive leg is never connected to the source transfer unless posting succeeds.
            await DiscardRefusedDraftAsync(db, draftDocId, ct);
            // The exception is mapped to an API error only after the draft has been discarded.
            return ApiErrors.FromPosting(ex);
        }

        // This runs on the data source outside the committed transaction, and it is reached only
        // when SubmitAsync returned.
        await MarkTransferReceivedAsync(
            db,
            companyId,
            id,
            submit.DocId,
            submit.DocNo,
            userId,
            ct);

        // The response carries the posted receive leg's id, number and totals, not the source
        // transfer's.
        return Results.Ok(new InventoryTxResult(submit.DocId, submit.DocNo, submit.TotalDebit, submit.TotalCredit));
    }

    /// <summary>
    /// Dapper fills this positional record from the query's column aliases. ViaTransit is never
    /// null because the query coalesces it to false.
    /// </summary>
    private sealed record TransferReceiveRow(
        Guid Id,
        string DocNo,
        string Status,
        bool ViaTransit,
        string? TransferStatus,
        string? TransitWarehouseCode,
        string? FinalWarehouseCode);
}
