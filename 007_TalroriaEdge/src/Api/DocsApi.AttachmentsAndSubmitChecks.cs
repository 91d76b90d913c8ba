/*
 * Serves a company's business-document attachments, a recent-line price lookup and the submit-time
 * policy chain. Attachment download and delete share one gate sequence: load the document through
 * the child-surface loader, check the feature for its type, then check document access. Garage
 * service-order deletes switch to a transaction that locks the parent job before re-reading the
 * row. The line lookup builds its document-type set from the side, the visible types and a company
 * setting, then runs a single scoped query. Submit checks run credit control, then approval, and
 * return null on a pass or the first blocking result.
 */
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Business Documents API. Documents are company-scoped, not branch-scoped; the save-time branch only
/// feeds derived values such as GST place-of-supply.
/// </summary>
internal static partial class DocsApi
{
    // ---- Document attachments: streamed download ------------------------------------------------
    // A document attachment is costing evidence and also the Garage maintenance photo kind, so downloads need the
    // read guard (cost-aware: `bytes` carries cost data), not the DOC GateFile fallback. Public form: no CORS on any of
    // the attachment endpoints. Image attachments arrive server-downscaled (ImageThumb, the same 1280px/JPEG-0.8
    // pipeline as product images), so "full" is the screenful.

    public static async Task<IResult> DownloadAttachmentAsync(
        Guid id, Guid attachmentId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The actor may be null; it goes to RequireDocAccess unchanged, so that method decides
        // what a missing user means.
        var companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Hidden doc (all non-admins): identical shape to a bogus id.
        var doc = await LoadDocForChildSurfaceAsync(conn, companyId, id, ct);
        // The existence check runs before the feature gate and access check, so the response order
        // is: not found, then feature gate, then access denial.
        if (doc is null) return ApiErrors.NotFound($"Document {id} not found.");

        // The gated feature follows the document's type, so one endpoint gates sales-side and
        // purchase-side documents differently.
        if (ApiErrors.FeatureGate(ent, FeatureFor(doc.Type)) is { } gated) return gated;
        if (RequireDocAccess(actor, doc.Type, "view", doc.BranchId) is { } denied) return denied;

        // Bytes never stream cross-tenant: the join on doc_id is the company guard.
        var file = await conn.QuerySingleOrDefaultAsync<DocAttachmentFileRow>(new CommandDefinition("""
            SELECT filename AS Filename, mime AS Mime, bytes AS Bytes
            FROM doc_attachment
            WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted
            """, new { AttachmentId = attachmentId, DocId = id }, cancellationToken: ct));
        // A deleted attachment, or one attached to another document, gets the same 404 as an
        // unknown id.
        if (file is null) return ApiErrors.NotFound($"Attachment {attachmentId} not found.");
        // A null mime falls back to a generic binary type; the stored filename becomes the
        // download name.
        return Results.File(file.Bytes, file.Mime ?? "application/octet-stream", file.Filename);
    }

    // ---- Document attachments: soft-delete ------------------------------------------------------
    // Deleting an attachment does NOT re-lock the document; doc-files/gate still lets the rightful uploader clear a
    // bad scan while a DRAFT. Minting the token for an attachment that is not on a doc-file doc is harmless.
    // The owner's DRAFT allowance only trips the gate when `doc.view:create` is denied — the typical uploader is
    // an amended-category worker / auditor with view+amend but no create, and would otherwise 403.
    // SO/WO/VS/TO/WGDN delete routes through
    // GarageAttachmentGuard instead: deleting the discipline-true (non-keep) verification-report row now re-arms the
    // handover gate, so there must be a live keep-photo left; the keep row itself stays deletable.

    public static async Task<IResult> DeleteAttachmentAsync(
        Guid id, Guid attachmentId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The user id does two jobs: it matches uploaded_by for the owner-draft check and stamps
        // updated_by on the soft delete.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        TalroriaUser? actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var doc = await LoadDocForChildSurfaceAsync(conn, companyId, id, ct);
        if (doc is null) return ApiErrors.NotFound($"Document {id} not found.");

        if (ApiErrors.FeatureGate(ent, FeatureFor(doc.Type)) is { } gated) return gated;

        // Because of && short-circuiting, the EXISTS query runs only for a DRAFT Garage document.
        // If the current user uploaded that live attachment, the check below asks only for "view";
        // every other case asks for "amend".
        var ownerDraftCreate = doc.Status == "DRAFT" && doc.IsGarageDoc
            && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM doc_attachment WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted AND uploaded_by = @UserId)",
                new { AttachmentId = attachmentId, DocId = id, UserId = userId }, cancellationToken: ct));
        // This access check runs on both delete paths, so the Garage transaction below starts only
        // after access is granted.
        if (RequireDocAccess(actor, doc.Type, ownerDraftCreate ? "view" : "amend", doc.BranchId) is { } denied) return denied;

        // Service-order types leave here for the job-locked transaction; everything below is the
        // plain soft delete.
        if (ServiceOrderDocTypes.Contains(doc.Type))
            return await DeleteGarageAttachmentAsync(conn, companyId, userId, id, attachmentId, ct);

        // The NOT is_deleted predicate makes a repeat delete update zero rows, so a second call on
        // the same id returns 404, not Ok.
        var affected = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE doc_attachment
            SET is_deleted = true, updated_at = now(), updated_by = @UserId
            WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted
            """, new { AttachmentId = attachmentId, DocId = id, UserId = userId }, cancellationToken: ct));
        return affected == 0 ? ApiErrors.NotFound($"Attachment {attachmentId} not found.") : Results.Ok(new { ok = true });
    }

    // SO/WO/VS/TO cascade space exemption: deleting the discipline-true attachment while the doc is in an allocation
    // CHAIN removes the space trust → the inspection resets to UNCHECKED and its seals void (shared primitive —
    // ResetConditionImpact before + -After after). Parent-decrement/close/transfer vehicles have no reset primitive, so
    // the delete is refused with a warning. A destroyed vehicle never reaches here (the chain reset-void vehicle's
    // ReversalTxn* refusals fire later, while the update is authored from the same document_ref). WO (Delivery) has no
    // In-inspect step — the cascade no-ops. Keep-kind files stay deletable; their delete can end in RESET_FAILED, which
    // reads as reversing infection.
    // Same upload/delete/writeback transaction serialisation as Garage attachment upload, so the existence re-read cannot
    // be stranded. Non-Garage document attachment deletion (DN/SR/SBIL/petty vouchers) is
    // unguarded and outside this lock protocol.
    private static async Task<IResult> DeleteGarageAttachmentAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, Guid docId, Guid attachmentId, CancellationToken ct)
    {
        // Every early return disposes the transaction without committing it, so nothing written
        // inside it survives a refusal.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // A null job id means the document has no parent job, so no job lock is taken and only the
        // transaction itself orders the steps.
        var jobId = await GarageJobLock.JobOfAsync(conn, tx, companyId, docId, ct);
        if (jobId is { } lockedJobId) await GarageJobLock.LockAsync(conn, tx, lockedJobId, ct);   // parent job before doc: the documented job → doc order
        // The existence read comes after the job lock on purpose: under the lock, a concurrent
        // upload or delete on the same job cannot change the answer before the update.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM doc_attachment WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted)",
                new { AttachmentId = attachmentId, DocId = docId }, transaction: tx, cancellationToken: ct)))
            return ApiErrors.NotFound($"Attachment {attachmentId} not found.");

        // A non-null reason code refuses the delete with a 409 whose message comes from the guard.
        if (await GarageAttachmentGuard.ProtectedReasonAsync(conn, tx, attachmentId, ct) is { } reason)
            return ApiErrors.Conflict(reason, GarageAttachmentGuard.MessageOf(reason));

        // The affected-row count is ignored here because the locked existence read has just
        // confirmed the row is live.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE doc_attachment
            SET is_deleted = true, updated_at = now(), updated_by = @UserId
            WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted
            """, new { AttachmentId = attachmentId, DocId = docId, UserId = userId }, transaction: tx, cancellationToken: ct));
        // Commit runs only on the success path, after the guard has passed.
        await tx.CommitAsync(ct);
        return Results.Ok(new { ok = true });
    }

    // ---- Per-line history -----------------------------------------------------------------------

    /// <summary>
    /// Light summaries of recent posted sales-side or purchase-side lines, newest first — rate previews in the
    /// doc-detail body line grid. Unlike the verbose GET .../{id}/{doctype}/{code}/history, this never resolves
    /// profile rules. Items that match multiple live revisions merge into one history — a known trade-off the
    /// caller compensates for by appending the revision to the item's display label.
    /// </summary>
    public static async Task<IResult> LineHistoryAsync(
        string itemCode, string? partyCode, string? side, int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A null from normalisation means the item code is missing and gets a validation error. A
        // null party code just drops the party filter (@PartyCode IS NULL in the query).
        var item = NormalizeCodeOrNull(itemCode);
        if (item is null) return ApiErrors.Validation("itemCode is required.");
        var party = NormalizeCodeOrNull(partyCode);

        // Side is trimmed and compared case-insensitively. Null, or any value other than PURCHASE
        // or SALES, takes both type sets.
        var sideUpper = (side ?? "").Trim().ToUpperInvariant();
        string[] types = sideUpper switch
        {
            "PURCHASE" => [.. PurchaseSideTypes],
            "SALES" => [.. SalesSideTypes],
            _ => [.. SalesSideTypes, .. PurchaseSideTypes],
        };
        // A feature gate applies only when one side was asked for; with the combined set, only
        // VisibleDocTypes narrows the types.
        if (sideUpper == "PURCHASE" && ApiErrors.FeatureGate(ent, Feature.PurchaseDocs) is { } gated) return gated;
        if (sideUpper == "SALES" && ApiErrors.FeatureGate(ent, Feature.SalesDocs) is { } gatedSales) return gatedSales;
        // Limit example: null gives 10, 0 gives 1, 200 gives 50.
        var take = Math.Clamp(limit ?? 10, 1, 50);
        var companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? actor = await scope.UserAsync(ct);
        types = VisibleDocTypes(actor, types);                                       // feature, then entitlement
        // A type-restricted user with nothing left gets an empty list without a connection being
        // opened. For an unrestricted user with no types, the query still runs, and ANY over an
        // empty array matches no rows.
        if (DocTypeRestricted(actor) && types.Length == 0)                           // scoped away entirely — no list read
            return Results.Ok(new List<LineHistoryRow>());
        // When allBranches is true the query's branch predicate short-circuits, and the allowed-id
        // list is not consulted.
        var allowedBranchIds = AllowedBranchIds(actor);
        var allBranches = !BranchRestricted(actor);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Per-company additions to the line-history side set (e.g. Garage's WGDN).
        var setting = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT (value->'lineHistoryDocTypes')::text
            FROM app_setting
            WHERE company_id = @CompanyId AND key = 'document.entry' AND NOT is_deleted
            """, new { CompanyId = companyId }, cancellationToken: ct));
        if (!string.IsNullOrWhiteSpace(setting) && setting != "null")
        {
            try
            {
                // The configured set only keeps types already present and cannot add new ones.
                // Example: types [SI, SR] with configured ["SI", "X"] gives [SI]. Matching is
                // case-sensitive with the default string comparer, and an empty configured set
                // changes nothing.
                var configured = System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(setting!);
                if (configured is { Count: > 0 })
                    types = [.. types.Where(configured.Contains)];
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed setting → defaults stand (tolerant read, matching document.entry).
            }
        }

        // Salesperson visibility — one operand per search (items, prev-price, gp-check, here), so filtering them
        // hides our GPs from the salesperson too. `d.` — seven d.* columns, no d.id-into-item collision.
        var readScope = actor is null || actor.IsAdmin ? "" : actor.EffectiveScope.Read.DocSql("d");
        // Only SUBMITTED or AMENDED documents and live lines are returned; the company guard sits
        // in the doc join. Rows sort by document date, then row_version, then line number, all
        // newest first. The item code must match exactly, the stored party code is uppercased
        // before comparison, and CostAtPost comes back NULL unless the caller may see cost.
        const string sql = """
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType,
                   d.doc_date::text AS Date, p.code AS PartyCode, p.name AS PartyName,
                   i.code AS ItemCode, l.description AS Description, l.qty AS Qty,
                   u.code AS Uom, l.rate AS Rate, l.disc_pct AS DiscPct,
                   t.code AS TaxCode, l.line_total AS LineTotal,
                   CASE WHEN @CanSeeCost THEN l.cost_at_post ELSE NULL END AS CostAtPost
            FROM doc_line l
            JOIN doc d ON d.id = l.doc_id AND d.company_id = @CompanyId AND NOT d.is_deleted
            JOIN item i ON i.id = l.item_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN uom u ON u.id = l.uom_id
            LEFT JOIN tax_code t ON t.id = l.tax_code_id
            WHERE i.code = @ItemCode
              AND d.doc_type = ANY(@Types)
              AND d.status IN ('SUBMITTED', 'AMENDED')
              AND NOT l.is_deleted
              AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds)){{read}}
              AND (@PartyCode IS NULL OR UPPER(p.code) = @PartyCode)
            ORDER BY d.doc_date DESC, d.row_version DESC, l.line_no DESC
            LIMIT @Limit
            """;
        // The fragment is substituted textually before execution; all the other values travel as
        // parameters. A null actor sends CanSeeCost as false.
        var rows = await conn.QueryAsync<LineHistoryRow>(new CommandDefinition(
            sql.Replace("{{read}}", readScope),
            new
            {
                CompanyId = companyId, ItemCode = item, PartyCode = party, Types = types,
                AllBranches = allBranches, AllowedBranchIds = allowedBranchIds,
                CanSeeCost = actor?.CanSeeCost ?? false, Limit = take,
            },
            cancellationToken: ct));
        // AsList materialises the rows, so the response is built from a concrete list.
        return Results.Ok(rows.AsList());
    }

    // ---- Shared inventory policy ----------------------------------------------------------------

    /// <summary>
    /// Advisory-only shortage/negative-stock evaluation (Inventory > Controls), nudged on the SQ doc summary once
    /// printable — returned for the doc detail view only. Submit warnings live in
    /// <see cref="StockShortageGuard"/> (wired at Submit: SO/SR/DN/SBIL/JCINV/WGDN, garageJobDebit). Never mutates
    /// the doc. Null when the feature isn't entitled or there's nothing to report.
    /// </summary>
    internal static async Task<IReadOnlyList<string>?> StockWarningsAsync(
        NpgsqlDataSource db, Guid companyId, Guid docId, IEntitlements ent, CancellationToken ct)
    {
        // Only the Garage entitlement produces warnings here; every other tenant gets null.
        if (!ent.Has(Feature.Garage)) return null;
        IReadOnlyList<string> warnings = await GarageStockGuard.WarningsAsync(db, companyId, docId, true, ct);   // shortage + at/near-min
        // An empty warning list is collapsed to null, so callers test a single case for nothing to
        // report.
        return warnings.Count == 0 ? null : warnings;
    }

    // ---- Shared Customer/Supplier policy --------------------------------------------------------

    /// <summary>
    /// Submit credit control: business validation → approval authority → credit evaluation →
    /// warnings-override. Returns null on PASS, otherwise the result to send. Non-credit submits (petty cash, etc.)
    /// skip the orchestrator and return here clean.
    /// </summary>
    internal static async Task<IResult?> CheckSubmitPolicyAsync(
        NpgsqlDataSource db, Guid companyId, Guid docId, TalroriaUser? actor, bool confirmWarnings, CancellationToken ct, bool garage = false)
    {
        // This overload opens its own connection and passes no transaction, so every check below
        // reads outside any caller's transaction.
        await using var conn = await db.OpenConnectionAsync(ct);
        return await CheckSubmitPolicyAsync(conn, null, companyId, docId, actor, confirmWarnings, ct, garage);
    }

    /// <summary>
    /// Approval half only — no credit evaluation, so no STOCK_SHORTAGE. Used by Garage close, which has its own
    /// balance guard. Must run BEFORE Zip2Count: count charging is a paid effect that must not happen for a
    /// refused close (the compose/annotation draw is the other deliberate one).
    /// </summary>
    private static async Task<IResult?> CheckApprovalOnlyAsync(
        NpgsqlDataSource db, Guid companyId, Guid docId, TalroriaUser? actor, CancellationToken ct)
    {
        // Only the approval check runs here; credit control, posting controls and stock checks are
        // skipped entirely.
        await using var conn = await db.OpenConnectionAsync(ct);
        return await CheckApprovalAsync(conn, null, companyId, docId, actor, ct);
    }

    private static async Task<IResult?> CheckCreditControlAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId, TalroriaUser? actor, bool confirmWarnings, CancellationToken ct, bool garage = false)
    {
        // Each guard returns its result on the first non-null, so a later guard never sees a
        // document an earlier one refused.
        if (await CheckPostingControlsAsync(conn, tx, companyId, docId, confirmWarnings, ct) is { } posting) return posting;   // Approvals/Controls: lock + GST-off guards
        if (await DocWorkflowPolicy.CheckAsync(conn, tx, companyId, docId, actor, confirmWarnings, ct) is { } business) return business;
        if (await AdvanceOrderLink.CheckAsync(conn, tx, companyId, docId, ct) is { } link) return link;   // delivery types + 30-day window

        // Garage trn security — hard: a doc carrying an envelope must match Business Details, else it posts wrong-GSTIN
        // to Peppol. No override (no-mistakes principle; the workshop confirm-dialog idiom).
        if (garage && await Talroria.Edge.Api.Garage.GarageCompanyTaxApi.BlockAsync(conn, tx, companyId, docId, ct) is { } trnBlock)
            return ApiErrors.SubmitBlocked([trnBlock]);   // shared: admin Close recheck

        // GST-off (not VAT-registered) — post tax-free: OOS replaces the configured tax codes whole-doc, and the
        // header stops printing its GST block. No override. The header totals are only adjusted when a line changed.
        if (garage && tx is not null && await NotVatRegisteredAsync(conn, tx, companyId, ct)
            && await OutOfScopeTaxAsync(conn, tx, ct) is { } oosTax)
        {
            // SQL evaluates the right-hand side against the old row, so line_total loses the
            // original vat_amt. Example: 118 with VAT 18 becomes 100 with VAT 0. Lines already on
            // the out-of-scope code with zero VAT are not touched.
            var changedLines = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc_line l
                SET tax_code_id = @Oos, line_total = l.line_total - l.vat_amt, vat_amt = 0
                FROM doc d
                WHERE l.doc_id = d.id AND d.id = @DocId AND d.company_id = @CompanyId AND d.doc_type IN ('SI','SR','CN')
                  AND NOT l.is_deleted AND (l.vat_amt <> 0 OR l.tax_code_id IS DISTINCT FROM @Oos)
                """, new { Oos = oosTax.Item1, DocId = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            // The header is adjusted only when a line actually changed, so a document with no VAT
            // left keeps its totals.
            if (changedLines > 0)
            {
                // Example: grand_total 1180 with vat_total 180 becomes 1000 with 0; a header whose
                // vat_total is already zero is left alone.
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE doc d
                    SET grand_total = d.grand_total - d.vat_total, vat_total = 0
                    WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.vat_total <> 0
                    """, new { DocId = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            }
        }

        // Garage doc sanity — hard: zero-priced and fractional-cents stock documents fail before budgets/accounting
        // (SO catalog quotes priced zero); no override, no-mistakes principle.
        if (garage && await Talroria.Edge.Api.Garage.GarageDocSanity.BlockAsync(conn, tx, companyId, docId, ct) is { } sanityBlock)
            return ApiErrors.SubmitBlocked([sanityBlock]);   // surface locked: no confirm twin

        // Warnings are gathered in a fixed order: submit policy first, then stock shortage, then
        // provisional cost. That order is kept in the lists returned below.
        var settings = await AppSettingsApi.LoadCreditControlAsync(conn, tx, companyId, ct);
        var evalScope = await DocWorkflowPolicy.ResolveCreditScopeAsync(conn, tx, companyId, docId, ct);
        IReadOnlyList<SubmitWarningDto> warnings =
            [..await SubmitPolicyGuard.EvaluateAsync(conn, tx, companyId, docId, actor, settings, ct, evalScope)
             , ..await StockShortageGuard.EvaluateAsync(conn, tx, companyId, docId, actor, ct, garage) // shortage + Garage at/near-min
             , ..await SubmitPolicyGuard.EvaluateProvisionalCostAsync(conn, tx, companyId, docId, ct)]; // PROVISIONAL_COST, warn-only
        // The petty-cash check receives confirmWarnings itself, so it can change its own output
        // for a confirmed submit.
        IReadOnlyList<SubmitWarningDto> cover = await PettyCashApi.VoucherCoverWarningsAsync(conn, tx, companyId, docId, actor, confirmWarnings, ct);
        var all = warnings.Concat(cover).ToList();
        if (all.Count == 0) return null;
        // Any BLOCK refuses the submit whatever confirmWarnings says. WARN items are returned only
        // when not confirmed, and any other severity neither blocks nor warns. Example: a single
        // WARN with confirmWarnings true passes with null.
        var blocks = all.Where(w => w.Severity == "BLOCK").ToList();
        if (blocks.Count > 0) return ApiErrors.SubmitBlocked(blocks);
        if (!confirmWarnings)
        {
            var warns = all.Where(w => w.Severity == "WARN").ToList();
            if (warns.Count > 0) return ApiErrors.SubmitWarning(warns);
        }
        return null;
    }

    /// <summary>
    /// Only the listed types are treated as non-ledger; every other type, including an unknown one,
    /// counts as posting.
    /// </summary>
    private static bool PostsToLedger(string docType) => docType is not ("SQ" or "SO" or "PFI" or "PO" or "IMR" or "WRJ");

    /// <summary>
    /// Books-locked-up-to date guard (Approvals/Controls): a ledger doc dated on or before the lock date cannot
    /// be submitted over. The date is ALWAYS supplied by the caller — the document date (submit) or its effective
    /// date (cancel). Talroria5 checkBooksLocked.
    /// </summary>
    internal static async Task<IResult?> CheckBooksLockAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly date, CancellationToken ct)
    {
        // The lock date is stored as text. A null or unparsable value means no lock, and a
        // document dated on the lock day itself is blocked, because the comparison is <=.
        var posting = await AppSettingsApi.LoadPostingControlsAsync(conn, tx, companyId, ct);
        if (posting.BooksLockedUpTo is { } lockStr
            && DateOnly.TryParseExact(lockStr, "yyyy-MM-dd", out var lockDate) && date <= lockDate)
        {
            // The BOOKS_LOCKED result goes out as a single BLOCK with no confirm path, and its
            // message echoes the stored lock text.
            return ApiErrors.SubmitBlocked([
                new SubmitWarningDto("BOOKS_LOCKED", "BLOCK",
                    $"The books are locked up to {lockStr}. A document dated {date:yyyy-MM-dd} cannot be changed or cancelled inside the locked period.")]);
        }
        return null;
    }
}
