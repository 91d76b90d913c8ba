/*
 * Validates a stock adjustment or opening-stock request, resolves the warehouse and an optional
 * job card, prepares and costs every line, saves a draft document and then posts it. Feature gates
 * and cheap request checks run before any database work. All lookups and the draft insert share
 * one connection and transaction, and any early return disposes the transaction uncommitted, so
 * nothing is written. The draft is committed before SubmitAsync, which receives the data source
 * rather than this transaction.
 */
using System.Data.Common;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Npgsql;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi
{
    /// <summary>
    /// Returns the first error found, or the result of posting the new draft; openingStockRates
    /// switches the document type to OST and lets IN lines keep their own rates.
    /// </summary>
    public static async Task<IResult> CreateInventoryTransactionAsync(
        InventoryAdjustmentRequest req, RequestScope scope, NpgsqlDataSource db,
        IEntitlements ent, IPostingEngine posting,
        bool openingStockRates = false, string? idempotencyKey = null, string? garageKind = null, CancellationToken ct = default)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AllowInventory) is { } gate) return gate;
        // The garage module gate applies when a job card id or a garageKind is supplied, even if
        // the other is absent.
        if ((req.ServiceOrderId.HasValue || garageKind != null)
            && ApiErrors.FeatureGate(ent, Feature.AllowGarageModule) is { } garageGate) return garageGate;
        if (string.IsNullOrWhiteSpace(req.WarehouseCode)) return ApiErrors.Validation("warehouseCode is required.");
        if (req.Lines == null || req.Lines.Count == 0) return ApiErrors.Validation("at least one line is required.");

        var cid = await scope.CompanyIdAsync(ct);
        var uid = await scope.UserIdAsync(ct);
        var bid = await scope.BranchIdAsync(ct);

        // The parsed header date is passed on to the draft; a bad date ends the request before a
        // connection is opened.
        var (header, dateErr) = ParseOptionalDate(req.Date, "date");
        if (dateErr != null) return dateErr;

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var (wh, whErr) = await ResolveWarehouseAsync(conn, tx, cid, req.WarehouseCode, ct);
        if (whErr != null) return whErr;

        // ERP-style garage stock: issues/returns tie to a Job Card.
        Guid? assetId = null;
        Guid? serviceOrderId = null;
        string? jcCenterCode = null;
        if (req.ServiceOrderId is { } soId)
        {
            var job = await ServiceOrders.LoadJobStateAsync(conn, tx, cid, soId, ct);
            var user = await scope.UserAsync(ct);
            // A user limited to certain branches may reference only a job card whose branch they
            // can use, and one with no branch always fails for them, with the same message as a
            // missing job.
            var scoped = user is { EffectiveAllBranches: false };
            if (job == null || (scoped && !(job.BranchId is { } sjb && user!.CanUseBranch(sjb))))
                return ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company.");
            // Only SUBMITTED or AMENDED jobs accept stock; a cancelled job gets a fixed message,
            // and any other status uses the text from ApproveFirstAsync, or a submit-first message
            // when that returns null.
            if (job.Status is not ("SUBMITTED" or "AMENDED"))
            {
                var why = job.Status == "CANCELLED"
                    ? $"Job card {job.DocNo} is cancelled, so nothing can be issued to it."
                    : await GarageEstimateFirstApi.ApproveFirstAsync(conn, tx, job.Id, ct)
                      ?? $"Job card {job.DocNo} is not submitted yet. Submit the job first.";
                return ApiErrors.Conflict("JOB_NOT_OPEN", why);
            }
            // A closed/delivered terminal stage accepts nothing more.
            if (job.WorkflowTerminal)
                return ApiErrors.Conflict("JOB_CLOSED", $"Job {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}, so nothing can be issued to it.");

            // The requested centre code is first resolved, then checked against the job card; the
            // linked value, not the raw code, is what the draft stores.
            var (jcCode, jcCodeErr) = await DocsApi.ResolveJobCenterCodeAsync(conn, tx, cid, req.JobCenterCode, ct);
            if (jcCodeErr != null) return jcCodeErr;
            var (jcLink, jcLinkErr) = await DocsApi.ResolveLinkedJobCentreAsync(
                conn, tx, cid, soId, jcCode, "materials issue", ct);
            if (jcLinkErr != null) return jcLinkErr;

            jcCenterCode = jcLink;
            serviceOrderId = job.Id;
            assetId = job.AssetId;
        }
        else
        {
            // Without a job card the centre code is only resolved, with no link check.
            var (jcCode, jcCodeErr) = await DocsApi.ResolveJobCenterCodeAsync(
                conn, tx, cid, req.JobCenterCode, ct);
            if (jcCodeErr != null) return jcCodeErr;
            jcCenterCode = jcCode;
        }

        var prepared = new List<PreparedLine>();
        for (var i = 0; i < req.Lines.Count; i++)
        {
            // Direction is checked before the line is prepared, so a bad direction reports that
            // line's index and nothing further.
            var dir = NormalizeDirection(req.Lines[i].Direction);
            if (dir == null) return ApiErrors.Validation($"lines[{i}].direction must be IN or OUT.");

            var (prep, prepErr) = await PrepareLineAsync(conn, tx, cid, new InventoryTxLineRequest(
                ItemCode: req.Lines[i].ItemCode, Qty: req.Lines[i].Qty, UomCode: req.Lines[i].UomCode,
                Rate: req.Lines[i].Rate, Remarks: req.Lines[i].Remarks,
                BatchNo: req.Lines[i].BatchNo, ExpiryDate: req.Lines[i].ExpiryDate, SerialNos: req.Lines[i].SerialNos),
                dir, i, ct);
            if (prepErr != null) return prepErr;

            // Per-line GL account overrides the header (Dynamics pattern); header is the default
            // for lines that didn't pick one.
            var accRaw = NormalizeCodeOrNull(req.Lines[i].AccountCode) ?? req.AccountCode;
            var accCode = NormalizeCodeOrNull(accRaw);
            // A null account code is passed through as well, so ValidatePostingAccountAsync
            // decides whether an empty account is allowed.
            if (await ValidatePostingAccountAsync(conn, tx, cid, accCode, i, ct) is { } accErr) return accErr;

            var l = prep!;
            // The check receives the quantity together with the unit factor, as well as the batch,
            // expiry and serial numbers.
            if (ValidateBatchSerialRequirement(l.Item, l.Qty, l.Factor, l.BatchNo, l.ExpiryDate, l.SerialNos, i) is { } bsErr2)
                return bsErr2;

            // Garage-billable lines may leave the reason code blank.
            var garageBillable = serviceOrderId.HasValue || garageKind != null;
            // The reason is skipped only when the line is garage-billable and its code is blank; a
            // non-blank code is still validated.
            var reason = garageBillable && string.IsNullOrWhiteSpace(req.Lines[i].ReasonCode) ? null
                : StockReasons.Validate(req.Lines[i].ReasonCode, req.Lines[i].ReasonText, dir, $"lines[{i}]");
            if (reason != null) return ApiErrors.Validation(reason);

            // An opening-stock IN line with a positive rate keeps the user's rate; every other
            // line is costed at the item's current default cost, scaled by the unit factor.
            var rate = openingStockRates && dir == "IN" && req.Lines[i].Rate is not (null or <= 0) ? req.Lines[i].Rate!.Value
                : await DefaultCostAsync(conn, tx, cid, l.Item.Id, l.Item.StandardCost, ct) * l.Factor;
            prepared.Add(l with { WarehouseId = wh.Id, Rate = rate, Extra = System.Text.Json.JsonSerializer.Serialize(new {
                direction = dir,
                accountCode = accCode, reason = NullIfBlank(req.Reason),
                reasonCode = StockReasons.Normalize(req.Lines[i].ReasonCode),
                reasonText = NullIfBlank(req.Lines[i].ReasonText),
                remarks = NullIfBlank(req.Lines[i].Remarks),
                rateLocked = dir == "IN" && (!openingStockRates || req.Lines[i].Rate is not > 0) ? true : (bool?)null,
                systemRate = Talroria.Edge.Domain.MoneyMath.Round4(rate) }, WebJson) });
        }

        // Opening stock refuses an item listed twice in the batch and a warehouse that already
        // has an active opening-stock document.
        if (openingStockRates)
        {
            if (prepared.Count > 0)
            {
                // Item code and batch number are passed in pairs, and the first duplicate the
                // helper reports names the item in the error.
                var dupItem = OpeningStock.FirstDuplicateItem(prepared.Select(l => (l.Item.Code, l.BatchNo)));
                if (dupItem != null) return ApiErrors.Validation(OpeningStock.DuplicateItemMessage(dupItem));
            }
            if (await OpeningStock.FindActiveAsync(conn, tx, cid, wh.Id, excludeDocId: null, ct: ct) is { } active)
            {
                var (code, error) = active.Refusal;
                // The refusal code and message come from the existing active document.
                return ApiErrors.Conflict(code, error);
            }
        }

        var id = await InsertDraftAsync(conn, tx, cid, bid, uid, openingStockRates ? "OST" : "ADJ", header, wh.Id, AdjustmentHeaderExtra(wh.Code, NullIfBlank(req.Reason), NullIfBlank(req.Notes), jcCenterCode, idempotencyKey, garageKind),
            NullIfBlank(req.Notes ?? req.Reason), prepared, ct, serviceOrderId, assetId);
        await tx.CommitAsync(ct);
        // Posting runs after the commit, so if it fails the draft stays saved.
        return await SubmitAsync(posting, db, id, uid, ct);
    }
}
