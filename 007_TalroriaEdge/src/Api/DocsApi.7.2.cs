using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>Saves the request body onto an existing DRAFT document.</summary>
    public static async Task<IResult> SaveDraftAsync(
        Guid id, DocSubmitRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);

        string docNo;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Lock the doc row and read its gate fields in one shot.
            var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, string DocNo, Guid? BranchId, long RowVersion)?>(
                new CommandDefinition(
                    "SELECT doc_type AS Type, status AS Status, doc_no AS DocNo, branch_id AS BranchId, row_version AS RowVersion FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
                    new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
            if (row is null)
                return ApiErrors.NotFound($"Document {id} not found.");
            var docType = row.Value.Type;
            docNo = row.Value.DocNo;

            if (!CanSaveDraft(docType))
                return ApiErrors.Validation($"draft update for {docType} is not supported on this endpoint.");

            var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(docType));
            if (featureGate is not null) return featureGate;
            // The garage link gate looks only at the request body and entitlements, so it can run
            // before the permission checks without touching the database.
            var gateGuard = GarageLinkGate(req, ent);
            if (gateGuard is not null) return gateGuard;
            if (row.Value.Status != "DRAFT")
                return ApiErrors.Validation($"doc is {row.Value.Status}; only a DRAFT can be saved.");

            // Without the create permission a garage user may still stand in, limited to job money.
            var collectOnly = false;
            var permGuard = RequireDocPermission(actor, docType, "create");
            if (permGuard is not null)
            {
                if (!GarageCollect.MayStandIn(actor, docType, "create"))
                    return permGuard;
                collectOnly = true;
            }
            var garageGuard = RequireGarageAddOns(actor, docType, true, false);
            if (garageGuard is not null) return garageGuard;
            var branchGuard = RequireBranchAccess(actor, row.Value.BranchId);
            if (branchGuard is not null) return branchGuard;

            // The version check applies only when the client sends ExpectedRowVersion; a request
            // without it overwrites whatever is stored.
            if (req.ExpectedRowVersion is { } saveRv && saveRv != row.Value.RowVersion)
                return ApiErrors.Conflict(
                    "ROW_VERSION_CONFLICT",
                    $"{docNo} was changed by someone else. Reload it and try again.");

            var (_, draftErr) = await BuildDocDraftAsync(
                conn, tx, companyId, userId, docType, req, ct, id, false, actor);
            if (draftErr is not null) return draftErr;

            // The job-money check runs after the body is saved so that it judges the edited lines,
            // not the stored ones; refusing here rolls the save back.
            if (collectOnly)
            {
                var collectWhy = await GarageCollect.WhyNotJobMoneyAsync(conn, tx, companyId, id, ct);
                if (collectWhy is not null)
                    return GarageCollect.Refused(collectWhy);
            }

            await tx.CommitAsync(ct);
        }

        return TypedResults.Ok(new DocDraftResult(id, docNo));
    }

    /// <summary>Submits a DRAFT document through IPostingEngine.SubmitAsync after the permission,
    /// branch and submit policy checks.</summary>
    public static async Task<IResult> SubmitDraftAsync(
        Guid id, bool? confirmWarnings, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        IPostingEngine posting, CancellationToken ct)

    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);

        // Find doc type first for permission check
        string docType;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // This read takes no lock and has no transaction, so the status and branch seen here
            // can change before posting.SubmitAsync runs; the engine is left to recheck the state.
            var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId)>(
                new CommandDefinition("SELECT doc_type AS Type, status AS Status, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            // The query reads into a non-nullable tuple, so a missing row comes back as default
            // with a null Type; that null is the not-found signal. Unlike the other endpoints,
            // this query does not filter out deleted rows.
            if (row.Type is null)
                return TypedResults.NotFound();

            docType = row.Type;

            var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(row.Type));
            if (featureGate is not null) return featureGate;
            if (row.Status != "DRAFT")
                return ApiErrors.Validation($"doc is {row.Status}; only a DRAFT can be submitted.");

            // Without the submit permission a garage user may still stand in, limited to job money.
            var permGuard = RequireDocPermission(actor, docType, "submit");
            if (permGuard is not null)
            {
                if (!GarageCollect.MayStandIn(actor, docType, "submit"))
                    return permGuard;
                var collectWhy = await GarageCollect.WhyNotJobMoneyAsync(conn, null, companyId, id, ct);
                if (collectWhy is not null)
                    return GarageCollect.Refused(collectWhy);
            }
            var garageGuard = RequireGarageAddOns(actor, docType, true, true);
            if (garageGuard is not null) return garageGuard;
            var branchGuard = RequireBranchAccess(actor, row.BranchId);
            if (branchGuard is not null) return branchGuard;
        }

        // The user id is read only after every check has passed, just before posting.
        var userId = await scope.UserIdAsync(ct);
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            var inactiveGuard = await GarageInactiveRefusal.CheckStoredAsync(conn, null, companyId, id, ct);
            if (inactiveGuard is not null) return inactiveGuard;
        }

        // A null confirmWarnings counts as false, so warnings block the submit unless the caller
        // confirms them explicitly.
        var policyError = await CheckSubmitPolicyAsync(db, companyId, id, actor,
            confirmWarnings.GetValueOrDefault(), ct, ent.Has(Feature.AdvancedControls));
        if (policyError is not null) return policyError;

        try
        {
            var result = await posting.SubmitAsync(id, userId, ct);
            // The sharing and e-invoice queues run after posting, outside any transaction; if one
            // of them throws anything other than TalroriaPostingException, the document stays
            // posted and the caller gets an error.
            if (docType == "SI")
            {
                await SharingApi.QueueInvoiceSubmitIfEnabledAsync(result.DocId, db, scope, ct);
            }

            if (docType is "SI" or "SR")
            {
                await EInvoiceApi.QueueAfterSubmitIfEnabledAsync(result.DocId, ent, db, scope, ct);
            }

            // Stock warnings are gathered after posting and only go back in the response; they
            // never block the submit.
            var stockWarnings = await StockWarningsAsync(db, companyId, result.DocId, ent, ct);

            return TypedResults.Ok(new DocSubmitResult(
                result.DocNo, result.DocId, result.TotalDebit, result.TotalCredit, stockWarnings));
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }

    /// <summary>Amends a submitted or amended document: the body is saved onto a new draft chained to
    /// the posted one, credit control and the approval matrix are checked, and the amendment is posted
    /// in the same transaction.</summary>
    public static async Task<IResult> AmendAsync(
        Guid id, DocSubmitRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        IPostingEngine posting, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);

        // Take the garage job lock before opening the transaction.
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            // The job lock is taken on its own connection before the transaction, and the same
            // connection then carries the transaction. When jobLockShed is true the lock was not
            // obtained, so the request answers with a conflict instead of waiting.
            var (garageJobLockScope, jobLockShed) = await GarageJobLock.AmendLockAsync(conn, companyId, id, ct);
            await using (garageJobLockScope)
            {
                if (jobLockShed)
                {
                    return ApiErrors.Conflict(
                        "CONCURRENT_UPDATE",
                        "The job card is being updated by someone else. Try again in a moment.");
                }
                // Serializable isolation, together with FOR UPDATE on the doc row, keeps the
                // amendment, credit check, approval evaluation and posting consistent against
                // concurrent writers.
                await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
                // Lock the doc row and read its gate fields in one shot.
                var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId, long RowVersion)?>(
                    new CommandDefinition(
                        "SELECT doc_type AS Type, status AS Status, branch_id AS BranchId, row_version AS RowVersion FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
                        new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
                if (row is null)
                    return ApiErrors.NotFound($"Document {id} not found.");
                var docType = row.Value.Type;

                if (!CanSaveDraft(docType))
                    return ApiErrors.Validation($"amend for {docType} is not supported on this endpoint.");
                if (row.Value.Status is not ("SUBMITTED" or "AMENDED"))
                    return ApiErrors.Validation($"doc is {row.Value.Status}; only submitted/amended documents can be amended.");

                var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(docType));
                if (featureGate is not null) return featureGate;
                var gateGuard = GarageLinkGate(req, ent);
                if (gateGuard is not null) return gateGuard;
                var permGuard = RequireDocPermission(actor, docType, "amend");
                if (permGuard is not null) return permGuard;
                var garageGuard = RequireGarageAddOns(actor, docType, true, true);
                if (garageGuard is not null) return garageGuard;
                var branchGuard = RequireBranchAccess(actor, row.Value.BranchId);
                if (branchGuard is not null) return branchGuard;

                if (req.ExpectedRowVersion is { } amendRv && amendRv != row.Value.RowVersion)
                    return ApiErrors.Conflict(
                        "ROW_VERSION_CONFLICT",
                        "This document was changed by someone else. Reload it and try again.");
                // Live child documents block the amendment; for item documents, repointing the
                // source links is refused as well.
                var childCheck = await RejectLiveChildrenAsync(conn, tx, companyId, id, ct);
                if (childCheck is not null) return childCheck;
                if (ItemDocTypes.Contains(docType))
                {
                    var sourceBlocked = await RejectSourceRepointAsync(conn, tx, companyId, id, req, ct);
                    if (sourceBlocked is not null) return sourceBlocked;
                }
                // On job cards (JC and AWV), lines that are already issued cannot be removed by an
                // amendment.
                if (docType is "JC" or "AWV")
                {
                    var issuedBlocked = await GarageEstimateGuards.RejectIssuedLineRemovalAsync(
                        conn, tx, companyId, id, docType, req, ct);
                    if (issuedBlocked is not null) return issuedBlocked;
                }

                // The body is saved onto the amendment draft first so the amendment carries the edits.
                var (_, draftErr) = await BuildDocDraftAsync(
                    conn, tx, companyId, userId, docType, req, ct,
                    amendingFromId: id, isAmend: true, actor: actor);
                if (draftErr is not null) return draftErr;

                // Credit control runs on the saved amendment values, in the same transaction.
                var ccGate = await CheckCreditControlAsync(conn, tx, companyId, id, actor,
                    req.ConfirmWarnings == true, ct,
                    ent.Has(Feature.AdvancedControls));
                if (ccGate is not null) return ccGate;

                // Approval matrix, evaluated on the saved amendment content before posting.
                var amendHash = await DocContentHash.ComputeAsync(conn, tx, companyId, id, ct);
                var amendDecision = await ApprovalMatrixEngine.EvaluateAsync(
                    conn, tx, companyId, id, actor, amendHash, ct);
                switch (amendDecision.Outcome)
                {
                    // Only the Required outcome commits, which keeps the saved amendment draft and
                    // the approval request that was raised; nothing is posted. Rejected and
                    // Misconfigured return without committing, so the draft save is rolled back.
                    case ApprovalOutcome.Required:
                        await tx.CommitAsync(ct);
                        return ApiErrors.ApprovalRequired(amendDecision.Message, amendDecision.RequestId,
                            amendDecision.Level, amendDecision.Approvers);
                    case ApprovalOutcome.Rejected:
                        return ApiErrors.ApprovalRejected(amendDecision.Message, amendDecision.RequestId);
                    case ApprovalOutcome.Misconfigured:
                        return ApiErrors.ApprovalMisconfigured(amendDecision.Message);
                    default:
                        break;
                }

                // The amendment is posted on the same connection and transaction, so the draft,
                // the approval state and the postings commit together or not at all.
                var result = await posting.AmendAsync(conn, tx, id, userId, ct);
                await tx.CommitAsync(ct);
                return TypedResults.Ok(new DocSubmitResult(result.DocNo, result.DocId, result.TotalDebit, result.TotalCredit, null));
            }
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }

    /// <summary>Cancels a document with an optional reason; the garage guard runs first.</summary>
    public static async Task<IResult> CancelWithReasonAsync(
        Guid id, DocCancelRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        // The length check runs before any database access; a null request or a null reason is
        // allowed through.
        if (req?.Reason is { Length: > 300 })
            return ApiErrors.Validation("reason is too long (300 characters at most).");
        // The garage guard may answer the request itself; otherwise the plain cancel runs.
        return await Talroria.Edge.Api.Garage.GarageDocCancelGuard.RunAsync(id, req, ent, db, scope, users, posting, ct)
            ?? await CancelAsync(id, ent, db, scope, users, posting, ct);
    }

    public static async Task<IResult> CancelAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        string docType;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId)?>(
                new CommandDefinition("SELECT doc_type AS Type, status AS Status, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            if (row is null)
                return ApiErrors.NotFound($"Document {id} not found.");
            docType = row.Value.Type;

            if (row.Value.Status is not ("SUBMITTED" or "AMENDED"))
                return ApiErrors.Validation($"doc is {row.Value.Status}; only submitted/amended documents can be cancelled.");
            var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(docType));
            if (featureGate is not null) return featureGate;
            var permGuard = RequireDocPermission(actor, docType, "cancel");
            if (permGuard is not null) return permGuard;
            var branchGuard = RequireBranchAccess(actor, row.Value.BranchId);
            if (branchGuard is not null) return branchGuard;
            // For receipt and payment vouchers (RV and PV), post-dated cheque rows that are locked
            // block the cancel before posting is touched.
            if (docType is "RV" or "PV")
            {
                var pdcBlocked = await RejectLockedPdcRowsAsync(conn, null, companyId, id, ct);
                if (pdcBlocked is not null) return pdcBlocked;
            }
        }
        try
        {
            await posting.CancelAsync(id, userId, ct);
            // PDC rows are cancelled after the posting cancel, outside its transaction; if the
            // posting cancel throws, they stay as they are.
            if (docType is "RV" or "PV")
                await CancelRegisteredPdcRowsAsync(db, companyId, id, userId, ct);
            return TypedResults.Ok(new { cancelled = true });
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }

    /// <summary>Creates a target document from a posted source document.</summary>
    public static async Task<IResult> ConvertAsync(
        Guid id, DocConvertRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, CancellationToken ct)
    {
        // The target type is trimmed and upper-cased, so " si " matches "SI"; the map lookup below
        // then compares ordinally.
        var to = req.To?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(to))
            return ApiErrors.Validation("to is required.");
        // The feature gate for the target type runs before any database access, so an unlicensed
        // target is refused even when the id does not exist.
        var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(to));
        if (featureGate is not null) return featureGate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var src = await conn.QuerySingleOrDefaultAsync<SourceRow>(new CommandDefinition(
            "SELECT doc_type AS DocType, status AS Status, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (src is null)
            return ApiErrors.NotFound($"Document {id} not found.");
        // Job cards are turned away before the map lookup, so they never reach ConvertCoreAsync.
        if (src.DocType is "JC" or "AWV")
            return GarageErrors.Validation(
                "GARAGE_USE_JOB_CONVERT",
                "A job card is invoiced with Create invoice on the job's billing screen, so that only approved work is billed.");
        if (!ConvertMap.TryGetValue(src.DocType, out var allowed) || !allowed.Contains(to, StringComparer.Ordinal))
            return ApiErrors.Validation($"cannot convert {src.DocType} to '{to}' (supported: SQ→SO, SO→DN/SI/PFI, DN→SI, PFI→SI, SI→SR, PO→GRN/PI, GRN→PI).");
        if (src.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"document is {src.Status}; only posted documents can be converted.");

        // Conversion needs view access on the source, including its branch, plus create permission
        // on the target type; the target's branch is not checked here.
        var viewGuard = RequireDocAccess(actor, src.DocType, "view", src.BranchId);
        if (viewGuard is not null) return viewGuard;

        var createGuard = RequireDocPermission(actor, to, "create");
        if (createGuard is not null) return createGuard;

        // A source linked to a garage job converts to SI/PFI only while that job is billable.
        if (to is "SI" or "PFI")
        {
            var linkedJobId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT garage_job_id FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
            if (linkedJobId is Guid sourceJobId)
            {
                var sourceJob = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, sourceJobId, false, ct);
                if (sourceJob is not null)
                {
                    var refusal = GarageJobConvert.NotBillable(sourceJob);
                    if (refusal is not null) return refusal.ToResult();
                }
            }
        }

        var inactiveGuard = await GarageInactiveRefusal.CheckStoredAsync(conn, tx, companyId, id, ct);
        if (inactiveGuard is not null) return inactiveGuard;

        var (newId, _, err) = await ConvertCoreAsync(conn, tx, companyId, userId, id, src.DocType, to, overrideProfileId: null, ct, null);
        if (err is not null) return err;
        // Insurer deduction normalisation runs only for SI targets and inside the same
        // transaction, so the new invoice commits already normalised.
        if (to == "SI")
            await GarageInsuranceClaims.NormalizeInsurerDeductionAsync(conn, tx, companyId, newId, ct);
        await tx.CommitAsync(ct);
        return TypedResults.Created($"/api/v1/docs/{newId}", new DocConvertResult(newId));
    }
}
