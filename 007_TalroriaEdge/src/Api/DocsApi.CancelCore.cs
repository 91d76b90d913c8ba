/*
 * Cancels one document for the current company and user by running a chain of refusals, then
 * reversing its postings and tidying linked records. The first connection does the read-only
 * checks: ownership by other screens, status, feature, permission, branch, closed books and bank
 * reconciliation. Receipt and payment vouchers then lock their cheque rows, and further guards run
 * before the posting engine reverses the document. The follow-up steps run only after that
 * reversal, and the cheque locks are released on every exit path.
 */
using System.Collections.Concurrent;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Any guard that returns a result stops the cancel before anything is reversed, so the order
    /// of the guards matters only for which refusal the caller sees first.
    /// </summary>
    private static async Task<IResult> CancelAsync(
        RequestScope scope, IUserContextAccessor users, NpgsqlDataSource db, IEntitlements ent, IPostingEngine posting,
        Guid id, CancellationToken ct)
    {
        // Every query below filters by this company id, so a document id that belongs to another
        // company reads the same as a missing one.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await users.GetAsync(ct);

        // These are declared outside the first connection block because the later steps need them
        // after that connection has been disposed.
        string docType;
        string? source;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // Read the doc's type first so the feature gate / permission check can be scoped to the right key.
            var doc = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId, string DocDate, string? Source)?>(
                "SELECT doc_type AS Type, status AS Status, branch_id AS BranchId, doc_date::text AS DocDate, extra->>'source' AS Source " +
                "FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct);
            // A row that is missing, soft-deleted or from another company all return NotFound
            // here.
            if (doc is null)
                return ApiErrors.NotFound($"Document {id} not found.");

            docType = doc.Value.Type;
            source = doc.Value.Source;

            // A commission statement posts the accrual journal — it has no Docs cancel path (reversing it
            // would orphan the statement). The Commission screen owns the reversal: void/reverse from
            // there, not from Docs.
            if (doc.Value.Source is "COMMISSION_ACCRUAL" or "COMMISSION_PAYOUT")
                return ApiErrors.Conflict("SYSTEM_JOURNAL",
                    "This journal was created by a commission statement or payout. Void the statement (or reverse the payout) from Commission instead; cancelling it here would leave the statement marked as posted.");

            // A card settlement (or its auto fee-accrual journal) has no Docs cancel path — the Card
            // Settlements screen owns the reversal, and cancelling it here would orphan the settlement.
            if (doc.Value.Source is "CARD_SETTLEMENT" or "CARD_FEE_ACCRUAL")
                return ApiErrors.Conflict("SYSTEM_JOURNAL",
                    "This journal was created by a card settlement or the card fee accrual. Reverse it from Card Settlements instead; cancelling it here would leave the settlement marked as posted.");

            // This check reuses the open connection (tx is passed as null), and any non-null
            // refusal from it is returned unchanged.
            var settledRefusal = await CardSettlementsApi.CheckDocNotSettledAsync(conn, tx: null, companyId, id, ct);
            if (settledRefusal is not null)
                return settledRefusal;
            if (doc.Value.Source is "PDC_BOUNCE" or "PDC_CLEAR")
                return ApiErrors.Conflict("SYSTEM_JOURNAL",
                    "This journal records a cheque action. Undo it from PDC Management; cancelling it here would leave the cheque marked as cleared or bounced.");

            // Only submitted or amended documents can be cancelled.
            if (doc.Value.Status is not ("SUBMITTED" or "AMENDED"))
                return ApiErrors.Validation($"doc is {doc.Value.Status}; only submitted/amended documents can be cancelled.");

            // The feature gate, permission and branch checks all depend on the type and branch
            // read above, which is why the row is loaded before any of them.
            var feature = ApiErrors.FeatureGate(ent, FeatureFor(doc.Value.Type));
            if (feature is not null)
                return feature;

            var denied = RequireDocPermission(user, doc.Value.Type, "cancel");
            if (denied is not null)
                return denied;

            var branchDenied = RequireBranchAccess(user, doc.Value.BranchId);
            if (branchDenied is not null)
                return branchDenied;

            // POS receipts are cancelled from the terminal (manager approval) or refunded with a POS return.
            if (doc.Value.Type == "POS")
                return ApiErrors.Conflict("USE_POS_CANCEL", "A POS receipt is cancelled from the POS terminal (manager approval) or refunded with a POS return.");

            // Books lock applies to the document date: a back-dated cancel must not write a journal
            // into a closed day.
            if (PostsToLedger(doc.Value.Type) &&
                DateOnly.TryParseExact(doc.Value.DocDate, "yyyy-MM-dd", out var asOf) &&
                await CheckBooksLockAsync(conn, tx: null, companyId, asOf, ct) is { } lockResult)
                return lockResult;

            // Cancelling drops this document's bank_transaction_match rows, so a reconciled cheque would be
            // un-ticked with no audit trail; un-tick via Bank Reconciliation → Unreconcile instead.
            if (await AccountingTransactionsApi.RejectIfBankReconciledAsync(conn, tx: null, companyId, id, "cancel", ct) is { } recoResult)
                return recoResult;
        }

        // Locks are collected here so the finally block can release each one, including after an
        // early return partway through acquiring them or after a posting exception.
        var pdcLocks = new List<ActionLock>();
        try
        {
            // Only receipt and payment vouchers go through the cheque locking; every other type
            // skips straight to the shared guards.
            if (docType is "RV" or "PV")
            {
                await using var conn = await db.OpenConnectionAsync(ct);

                // A receipt/payment voucher may carry PDC rows (linked via pdc.doc_id); see
                // RejectLockedPdcRowsAsync for which of them block the cancel.
                var pdcRows = (await conn.QueryAsync<Guid>(
                    "SELECT id FROM pdc WHERE doc_id = @Id AND company_id = @CompanyId AND NOT is_deleted ORDER BY id",
                    new { Id = id, CompanyId = companyId }, cancellationToken: ct)).AsList();

                // Serialize with in-flight PDC status transitions so a concurrent clear/bounce can't commit
                // right after the check, leaving the row cleared/deposited/bounced while the journal is reversed.
                foreach (var pdcIdForLock in pdcRows)
                {
                    // Rows are locked one at a time in id order. A null result means another
                    // action holds that cheque, and the locks already taken are released by the
                    // finally block.
                    var pdcLock = await ActionLock.TryAcquireAsync(db, "pdc", pdcIdForLock, ct);
                    if (pdcLock is null)
                        return ApiErrors.Conflict("PDC_STATUS",
                            "Another action on this voucher's cheque is in progress; try again in a moment.");
                    pdcLocks.Add(pdcLock);
                }
                // This check runs only after all the locks are held, so a cheque's status cannot
                // change between this check and the reversal.
                if (await RejectLockedPdcRowsAsync(conn, tx: null, companyId, id, ct) is { } pdcResult)
                    return pdcResult;
            }

            var pettyCashGuard = await PettyCashApi.CheckCancelAsync(db, companyId, id, source, ct);
            if (pettyCashGuard is not null)
                return pettyCashGuard;

            var advanceGuard = await AdvanceOrderLink.CheckCancelAsync(db, companyId, id, docType, ct);
            if (advanceGuard is not null)
                return advanceGuard;

            // A Supplier Advance's tax document, or a tax document behind one, must be cancelled before
            // the advance itself — otherwise the tax's own journal outlives the advance it nets against.
            var taxGuard = await AdvanceTaxDocs.CheckCancelAsync(db, companyId, id, docType, ct);
            if (taxGuard is not null)
                return taxGuard;

            // The source documents of a delivery note or GRN are read before the cancel and kept
            // for the reopen step. Every other type passes an empty list to that step.
            var sourceDocs = docType is "DN" or "GRN"
                ? await DocWorkflowPolicy.SourceDocsOfAsync(db, id, ct)
                : new List<Guid>();

            // The reversal runs only after every guard has passed. A TalroriaPostingException
            // thrown here is turned into an error response below.
            await posting.CancelAsync(id, userId, ct);

            // This follow-up and the ones after it run only once the cancel has returned, so a
            // failure in any of them leaves the cancel itself in place.
            await AdvanceTaxDocs.AfterAdvanceCancelAsync(db, companyId, id, docType, userId, ct);

            // Reopen the source backorder(s) the cancelled DN/GRN closed — after the cancel transaction
            // itself commits (the cancel must stay recorded even when the reopen then rejects).
            await DocWorkflowPolicy.ReopenBackorderAfterCancelAsync(db, sourceDocs, userId, ct);

            // Registered cheque rows of a voucher are cancelled while the cheque locks are still
            // held, because the finally block runs after this.
            if (docType is "RV" or "PV")
                await CancelRegisteredPdcRowsAsync(db, companyId, id, userId, ct);

            await PettyCashApi.AfterCancelAsync(db, companyId, id, source, userId, ct);

            return Results.Ok(new { ok = true });
        }
        catch (TalroriaPostingException ex)
        {
            // Only posting exceptions are translated here. Any other exception propagates,
            // although the finally block still releases the locks.
            return ApiErrors.FromPosting(ex);
        }
        finally
        {
            // Each lock taken is released exactly once, whether the method returned a result,
            // refused or threw.
            foreach (var pdcLock in pdcLocks)
                await pdcLock.DisposeAsync();
        }
    }
}
