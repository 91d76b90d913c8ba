/*
 * Implements the draft, submit, amend and cancel-with-reason endpoints for stored documents, each
 * returning an IResult. Every endpoint runs the same chain of early-return gates: document type
 * support, feature entitlement, request link gate, permission, branch access and row version. The
 * first gate that returns a non-null result becomes the response. Draft create, draft save and
 * amend run inside one Npgsql transaction, so any early return disposes it uncommitted and
 * BuildDocDraftAsync's writes are rolled back. Submit reads and checks on short-lived connections
 * before handing the document to IPostingEngine.SubmitAsync, and cancel delegates to
 * GarageDocCancelGuard before the generic CancelAsync.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Validates the type and the caller, builds a new draft inside a transaction, commits it, and
    /// then answers 201 with the new id, its document number and any soft save warnings.
    /// </summary>
    public static async Task<IResult> CreateDraftAsync(string type, DocSubmitRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // A null type becomes an empty string, so CanSaveDraft decides the error instead of a
        // NullReferenceException, and input such as " si " is normalised to "SI" before every
        // later check.
        var docType = type?.Trim().ToUpperInvariant() ?? "";
        if (!CanSaveDraft(docType)) return ApiErrors.Validation($"doc type '{docType}' cannot be saved as a draft here; supported: {DraftDocTypeList}.");
        var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(docType));
        if (featureGate is not null) return featureGate;
        // Checked before any connection is opened, so a request refused by the link gate costs no
        // database work.
        var gated = GarageLinkGate(req, ent);
        if (gated is not null) return gated;
        var actor = await users.GetAsync(ct);
        var collectOnly = false;
        // When plain create permission is missing, the request continues only if
        // GarageCollect.MayStandIn allows it, and then collectOnly forces the job-money check
        // after the build.
        var denied = RequireDocPermission(actor, docType, "create");
        if (denied is not null)
        {
            // The Collect stand-in may still save the draft; the job-money check below decides.
            if (!GarageCollect.MayStandIn(actor, docType, "create")) return denied;
            collectOnly = true;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        IReadOnlyList<SubmitWarningDto>? saveWarnings = null;
        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // The whole save path runs in one transaction; a failure anywhere rolls it back.
            await using var tx = await conn.BeginTransactionAsync(ct);
            // BuildDocDraftAsync writes the draft through conn and tx and reports a refusal
            // through Deny rather than throwing, so returning here disposes the transaction
            // uncommitted.
            var built = await BuildDocDraftAsync(conn, tx, companyId, userId, docType, req, ct, actor: actor);
            if (built.Error is not null) return built.Error;
            // Collect-only: the job-money check on the candidate record; a failed check
            // discards the build and returns the refused envelope.
            if (collectOnly)
            {
                // Runs against the record just built inside tx, so it sees the candidate amounts;
                // a refusal returns before CommitAsync and the new draft disappears with the
                // rollback.
                var draftRefusal = await GarageCollect.WhyNotJobMoneyAsync(conn, tx, companyId, built.DocId, ct);
                if (draftRefusal is not null) return GarageCollect.Refused(draftRefusal);
            }
            docId = built.DocId;
            // A first save is a draft save too — same guard as a re-save; soft warnings ride on
            // the success response, never block.
            var (saveGuardErr, newWarnings) = await DocWorkflowPolicy.CheckDraftSaveAsync(conn, tx, companyId, docId, ct);
            if (saveGuardErr is not null) return saveGuardErr;
            if (newWarnings.Count > 0) saveWarnings = newWarnings;
            // Commit happens only after the draft-save guard passes; the warnings collected above
            // are returned but never stored as a blocking state.
            await tx.CommitAsync(ct);
        }
        // 201 Created with the new draft's Location.
        var location = $"/api/v1/docs/{docId}";
        // The document number is read on a new pooled connection after the commit, because another
        // connection cannot see the uncommitted row.
        var docNo = await DraftDocNoAsync(db, docId, ct);
        return Results.Created(location, new DocDraftResult(docId, docNo, saveWarnings));
    }

    /// <summary>
    /// Re-saves an existing draft under a row lock. The gates are checked in the same order as
    /// create, plus add-on, branch and row-version checks, and the draft is rebuilt in place via
    /// existingDocId before the same guard and commit.
    /// </summary>
    public static async Task<IResult> SaveDraftAsync(Guid id, DocSubmitRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        IReadOnlyList<SubmitWarningDto>? saveWarnings = null;
        var actor = await users.GetAsync(ct);
        string docNo;
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);   // same wrapper as create
        {
            // FOR UPDATE locks the row until commit or rollback, so two concurrent saves of one
            // draft run one after the other, and the row-version comparison below sees the
            // committed state; deleted documents are treated as not found.
            var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, string DocNo, Guid? BranchId, long RowVersion)?>(new CommandDefinition(
                @"SELECT doc_type AS Type, status AS Status, doc_no AS DocNo, branch_id AS BranchId, row_version AS RowVersion FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
                new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            if (row is null) return ApiErrors.NotFound($"Document {id} not found.");
            // The number is captured from the locked row so the OK response can carry it without a
            // second query.
            docNo = row.Value.DocNo;
            if (!CanSaveDraft(row.Value.Type)) return ApiErrors.Validation($"draft update for {row.Value.Type} is not supported on this endpoint.");
            var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(row.Value.Type));
            if (featureGate is not null) return featureGate;
            var gatewayGate = GarageLinkGate(req, ent);
            if (gatewayGate is not null) return gatewayGate;
            // Status is compared exactly with "DRAFT"; submitted, amended or cancelled documents
            // must go through the amend or cancel endpoints.
            if (row.Value.Status != "DRAFT") return ApiErrors.Validation($"doc is {row.Value.Status}; only a DRAFT can be saved.");
            // The Collect stand-in may save fixes on the draft; the money gate stays at the end.
            var collectOnly = false;
            var denied = RequireDocPermission(actor, row.Value.Type, "create");
            if (denied is not null)
            {
                if (!GarageCollect.MayStandIn(actor, row.Value.Type, "create")) return denied;
                collectOnly = true;
            }
            var gateDenied = RequireGarageAddOns(actor, row.Value.Type, pricesWrite: false);
            if (gateDenied is not null) return gateDenied;
            var branchDenied = RequireBranchAccess(actor, row.Value.BranchId);
            if (branchDenied is not null) return branchDenied;
            // The optimistic check runs only when the client sends a version; for example, a
            // client that loaded version 7 while the row is now 8 gets ROW_VERSION_CONFLICT, and a
            // request without a version overwrites unconditionally.
            if (req.ExpectedRowVersion is not null && req.ExpectedRowVersion.Value != row.Value.RowVersion)
                return ApiErrors.Conflict("ROW_VERSION_CONFLICT", $"{row.Value.DocNo} was changed by someone else. Reload it and try again.");
            // allowPostedUpdate is false here and true in AmendAsync; the builder receives the existing
            // id so it updates this document instead of inserting a new one.
            var built = await BuildDocDraftAsync(conn, tx, companyId, userId, row.Value.Type, req, ct, existingDocId: id, allowPostedUpdate: false, actor: actor);
            if (built.Error is not null) return built.Error;
            // Collect-only: the job-money check on the saved fixes; a failed check discards the
            // build and returns the refused envelope.
            if (collectOnly)
            {
                var refusal = await GarageCollect.WhyNotJobMoneyAsync(conn, tx, companyId, id, ct);
                if (refusal is not null) return GarageCollect.Refused(refusal);
            }
            // Draft-save guard + soft warnings.
            var (saveGuardErr, newWarnings) = await DocWorkflowPolicy.CheckDraftSaveAsync(conn, tx, companyId, id, ct);
            if (saveGuardErr is not null) return saveGuardErr;
            if (newWarnings.Count > 0) saveWarnings = newWarnings;
            // Commit is the last step, so the job-money check and the draft-save guard both see
            // the rebuilt content before anything becomes durable.
            await tx.CommitAsync(ct);
        }
        return Results.Ok(new DocDraftResult(id, docNo, saveWarnings));
    }

    // ---------------- submit / cancel / amend ----------------

    public static async Task<IResult> SubmitDraftAsync(Guid id, bool? confirmWarnings, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        // Submit checks state on plain connections without a transaction, then posts through
        // IPostingEngine.SubmitAsync and runs follow-up hooks whose order matters, because each
        // one receives the id returned by posting.
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        string docType;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // Read without FOR UPDATE or a transaction; the status seen here is used only for
            // gating, and the posting engine does the actual state change later.
            var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId)?>(new CommandDefinition(
                "SELECT doc_type AS Type, status AS Status, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            if (row is null) return Results.NotFound();
            docType = row.Value.Type;
            var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(row.Value.Type));
            if (featureGate is not null) return featureGate;
            if (row.Value.Status != "DRAFT") return ApiErrors.Validation($"doc is {row.Value.Status}; only a DRAFT can be submitted.");
            var denied = RequireDocPermission(actor, docType, "submit");
            // The Collect stand-in submits the candidate only through the job-money check.
            if (denied is not null)
            {
                if (!GarageCollect.MayStandIn(actor, docType, "submit")) return denied;
                // No transaction exists at this point, so the job-money check runs with a null
                // transaction on the read connection.
                var collectRefusal = await GarageCollect.WhyNotJobMoneyAsync(conn, null, companyId, id, ct);
                if (collectRefusal is not null) return GarageCollect.Refused(collectRefusal);
            }
            var gateDenied = RequireGarageAddOns(actor, docType, pricesWrite: false);
            if (gateDenied is not null) return gateDenied;
            var branchDenied = RequireBranchAccess(actor, row.Value.BranchId);
            if (branchDenied is not null) return branchDenied;
            // MasterActiveGuard inspects the stored document, and a non-null result stops the
            // submit before any posting.
            var masterActive = await MasterActiveGuard.CheckStoredDocAsync(conn, null, companyId, id, ct);
            if (masterActive is not null) return masterActive;
        }
        var userId = await scope.UserIdAsync(ct);
        await using (var guardConn = await db.OpenConnectionAsync(ct))
        {
            // This inactive-record check runs on its own connection after the first one is
            // disposed, and it also works from the stored document rather than request data.
            var inactive = await GarageInactiveRefusal.CheckStoredAsync(guardConn, null, companyId, id, ct);
            if (inactive is not null) return inactive;
        }
        // Submit policy check — soft warnings require explicit confirmation.
        var policyErr = await CheckSubmitPolicyAsync(db, companyId, id, actor, confirmWarnings ?? false, ct,
            ent.Has(Feature.GarageJobCard));
        if (policyErr is not null) return policyErr;

        // Re-pick the job-card stages for a Sales Invoice when the job card feature is on.
        if (docType == "SI" && ent.Has(Feature.GarageJobCard))
            await GarageJobConvert.RepickStagesAsync(db, companyId, id, ct);

        try
        {
            // Only TalroriaPostingException is mapped to an API error by the catch below; any
            // other exception from posting or the follow-ups propagates to the host.
            var result = await posting.SubmitAsync(id, userId, ct);
            // Post-submit workflow follow-ups.
            await DocWorkflowPolicy.AfterSubmitAsync(db, companyId, result.DocId, userId, ct);
            await SalesActivityLinker.AfterSubmitAsync(db, companyId, result.DocId, userId, ct);
            if (docType == "SI")
                await SharingApi.QueueInvoiceSubmitIfEnabledAsync(result.DocId, db, scope, ct);
            if (docType is "SI" or "SR")
                await EInvoiceApi.QueueAfterSubmitIfEnabledAsync(result.DocId, ent, db, scope, ct);
            // Stock warnings are computed after posting, so they reflect the stock state the
            // posted document produced.
            return Results.Ok(new DocSubmitResult(result.DocNo, result.DocId, result.TotalDebit, result.TotalCredit,
                await StockWarningsAsync(db, companyId, result.DocId, ent, ct)));
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }

    /// <summary>
    /// Amends a submitted or amended document. It takes the job-card amend lock, then a
    /// serializable transaction with a row lock, rejects system and blocked cases, rebuilds the
    /// content, and checks the leaving date, credit and approval. It re-posts and commits in the
    /// same transaction.
    /// </summary>
    public static async Task<IResult> AmendAsync(Guid id, DocSubmitRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        try
        {
            // Job-card amend lock, then a serializable transaction.
            await using var conn = await db.OpenConnectionAsync(ct);
            // The lock is taken before the transaction begins; when it is contended the method
            // returns at once, and the await using disposes the scope on every exit path.
            var (lockScope, contended) = await GarageJobLock.AmendLockAsync(conn, companyId, id, ct);
            await using var garageJobLockScope = lockScope;
            if (contended)
                return ApiErrors.Conflict("CONCURRENT_UPDATE", "The job card is being updated by someone else. Try again in a moment.");
            // Declared after the lock scope, so the transaction is disposed first and the job-card
            // lock is released only after commit or rollback.
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            {
                // doc_date is cast to text so it can be compared as a string after the rebuild,
                // and extra->>'source' is null when no source key exists, so ordinary documents
                // pass the system-journal checks.
                var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId, long RowVersion, string DocDate, string? Source)?>(new CommandDefinition(
                    "SELECT doc_type AS Type, status AS Status, branch_id AS BranchId, row_version AS RowVersion, doc_date::text AS DocDate, extra->>'source' AS Source FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
                    new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
                if (row is null) return ApiErrors.NotFound($"Document {id} not found.");
                // System-generated journals (cheques, import VAT, amortization, card and field-sales
                // settlements, commissions) must not be amended here.
                if (row.Value.Source is "PDC_BOUNCE" or "IMPORT_VAT" or "PDC_CLEAR" or "AMORTIZATION"
                    or "VAN_SETTLEMENT" or "CARD_SETTLEMENT" or "CARD_FEE_ACCRUAL" or "COMMISSION_ACCRUAL" or "COMMISSION_PAYOUT")
                    return ApiErrors.Conflict("SYSTEM_JOURNAL", "This journal was created by another record (cheque, customs declaration, amortization or field-sales settlement) and cannot be amended here. Cancel it from that record instead.");
                if (row.Value.Source is "PCA" or "PCA_SETTLE" or "PCC")
                    return ApiErrors.Conflict("SYSTEM_JOURNAL", "This journal was created by the Petty Cash Staff Advance / Settlement / Cash Count screen and cannot be amended here. Cancel it and record it again, so the advance balance and count history stay correct.");
                // The source checks come before the type check, so a system journal gets the
                // specific message naming its origin instead of a generic unsupported-type error.
                if (!CanSaveDraft(row.Value.Type)) return ApiErrors.Validation($"amend for {row.Value.Type} is not supported on this endpoint.");
                // Both SUBMITTED and AMENDED are accepted, so a document can be amended
                // repeatedly; drafts must use the draft save endpoint.
                if (row.Value.Status is not ("SUBMITTED" or "AMENDED")) return ApiErrors.Validation($"doc is {row.Value.Status}; only submitted/amended documents can be amended.");
                var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(row.Value.Type));
                if (featureGate is not null) return featureGate;
                var gatewayGate = GarageLinkGate(req, ent);
                if (gatewayGate is not null) return gatewayGate;
                var denied = RequireDocPermission(actor, row.Value.Type, "amend");
                if (denied is not null) return denied;
                var gateDenied = RequireGarageAddOns(actor, row.Value.Type, pricesWrite: false);
                if (gateDenied is not null) return gateDenied;
                var branchDenied = RequireBranchAccess(actor, row.Value.BranchId);
                if (branchDenied is not null) return branchDenied;
                // The same optional optimistic check as draft save, run while the row is already
                // locked.
                if (req.ExpectedRowVersion is not null && req.ExpectedRowVersion.Value != row.Value.RowVersion)
                    return ApiErrors.Conflict("ROW_VERSION_CONFLICT", "This document was changed by someone else. Reload it and try again.");
                // Settlement gate before any mutation.
                var settlementReject = await CardSettlementsApi.CheckDocNotSettledAsync(conn, tx, companyId, id, ct);
                if (settlementReject is not null) return settlementReject;
                // Amend rewrites the doc + re-posts — refuse once the journal is bank-reconciled.
                var reconReject = await AccountingTransactionsApi.RejectIfBankReconciledAsync(conn, tx, companyId, id, "amend", ct);
                if (reconReject is not null) return reconReject;
                // Only the latest quotation revision is editable.
                if (row.Value.Type == "SQ")
                {
                    var superseded = await QuotationRevisions.RejectIfSupersededAsync(conn, tx, companyId, id, "amended", ct);
                    if (superseded is not null) return superseded;
                }
                // An amend may not alter what a live child document already consumed.
                var liveChildrenBlock = await GuardLiveChildrenAsync(conn, id, companyId, tx, ct);
                if (liveChildrenBlock is not null) return liveChildrenBlock;
                // An item doc may not have its source repointed by an amend.
                if (ItemDocTypes.Contains(row.Value.Type))
                {
                    var repoint = await RejectSourceRepointAsync(conn, tx, companyId, id, req, ct);
                    if (repoint is not null) return repoint;
                }
                // Job cards / work variations: refuse removing lines that were already issued.
                if (row.Value.Type is "JC" or "AWV")
                {
                    var redirReject = await GarageEstimateGuards.RejectIssuedLineRemovalAsync(conn, tx, companyId, id, row.Value.Type, req, ct);
                    if (redirReject is not null) return redirReject;
                }
                // After this rebuild the doc row holds the amended values, which is why the date
                // below is read again from the database instead of taken from the request.
                var built = await BuildDocDraftAsync(conn, tx, companyId, userId, row.Value.Type, req, ct, existingDocId: id, allowPostedUpdate: true, actor: actor);
                if (built.Error is not null) return built.Error;
                // When the date changed, the leaving date must also be postable and outside any
                // books lock; checked before any posting mutation.
                {
                    // Compares the stored date before and after the rebuild; for ledger-posting
                    // types a changed date means the old one, parsed as yyyy-MM-dd, must also pass
                    // the posting-date rule and the books lock, and an unparsable old date skips
                    // this check.
                    var newDate = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                        "SELECT doc_date::text FROM doc WHERE id = @Id", new { Id = id }, transaction: tx, cancellationToken: ct));
                    if (PostsToLedger(row.Value.Type) && !string.Equals(newDate, row.Value.DocDate, StringComparison.Ordinal)
                        && DateOnly.TryParseExact(row.Value.DocDate, "yyyy-MM-dd", out var leavingDate))
                    {
                        // Any exception thrown here reaches the catch below, and the disposed
                        // transaction rolls back the rebuild.
                        await posting.EnsurePostingDateAllowedAsync(conn, tx, id, leavingDate, ct);
                        var leavePeriodLock = await CheckBooksLockAsync(conn, tx, companyId, leavingDate, ct);
                        if (leavePeriodLock is not null) return leavePeriodLock;
                    }
                }
                // Credit-limit soft warning re-checked against the amended totals.
                var creditErr = await CheckCreditControlAsync(conn, tx, companyId, id, actor, req.ConfirmWarnings ?? false, ct,
                    ent.Has(Feature.GarageJobCard));
                if (creditErr is not null) return creditErr;
                // The hash is taken after the rebuild, so the approval engine evaluates the
                // amended content rather than the posted one.
                var contentHash = await DocContentHash.ComputeAsync(conn, tx, companyId, id, ct);
                var amendDecision = await ApprovalMatrixEngine.EvaluateAsync(conn, tx, companyId, id, actor, contentHash, ct);
                // Any outcome not listed here falls through to posting.
                switch (amendDecision.Outcome)
                {
                    case ApprovalOutcome.Required:
                        // The Required case commits the transaction before answering, so the
                        // rebuilt content and anything EvaluateAsync wrote in tx are kept, while
                        // the ledger is not re-posted; the Rejected and Misconfigured cases return
                        // without commit and roll everything back.
                        await tx.CommitAsync(ct);
                        return ApiErrors.ApprovalRequired(amendDecision.Message, amendDecision.RequestId, amendDecision.Level, amendDecision.Approvers);
                    case ApprovalOutcome.Rejected:
                        return ApiErrors.ApprovalRejected(amendDecision.Message, amendDecision.RequestId);
                    case ApprovalOutcome.Misconfigured:
                        return ApiErrors.ApprovalMisconfigured(amendDecision.Message);
                }
                // Re-posting uses the same connection and transaction, so the rewritten document
                // and its new postings become durable together at the commit below.
                var result = await posting.AmendAsync(conn, tx, id, userId, ct);
                await tx.CommitAsync(ct);
                // The amend response carries no stock warnings, unlike submit.
                return Results.Ok(new DocSubmitResult(result.DocNo, result.DocId, result.TotalDebit, result.TotalCredit, null));
            }
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }

    public static async Task<IResult> CancelWithReasonAsync(Guid id, DocCancelRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        // A null request or reason passes this check; 300 characters are accepted and 301 are
        // refused before any other work.
        if (req?.Reason is { Length: > 300 }) return ApiErrors.Validation("reason is too long (300 characters at most).");
        // A non-null result from GarageDocCancelGuard ends the request, and only a null result
        // falls through to the generic CancelAsync.
        var garage = await GarageDocCancelGuard.RunAsync(id, req, ent, db, scope, users, posting, ct);
        if (garage is not null) return garage;
        return await CancelAsync(id, ent, db, scope, users, posting, ct);
    }
}
