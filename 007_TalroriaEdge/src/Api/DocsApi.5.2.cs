using System.Text.Json;
using System.Threading;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    public static async Task<IResult> DeleteAttachmentAsync(Guid id, Guid attachmentId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The document must belong to the caller's company before any feature or access check
        // runs.
        var doc = await LoadDocForChildSurfaceAsync(conn, companyId, id, ct);
        if (doc is null) return ApiErrors.NotFound($"Document {id} not found.");
        var gate = ApiErrors.FeatureGate(ent, FeatureFor(doc.Type));
        if (gate is not null) return gate;
        // Deleting one's own attachment on a garage draft needs create rights only.
        bool own = doc.Status == "DRAFT" && doc.IsGarageDoc
            && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM doc_attachment WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted AND uploaded_by = @UserId)",
                new { AttachmentId = attachmentId, DocId = id, UserId = userId }, cancellationToken: ct));
        var denied = RequireDocAccess(actor, doc.Type, own ? "create" : "amend", doc.BranchId);
        if (denied is not null) return denied;

        // SO/JC/SI/AWV: delete through the owning doc, under its per-job lock.
        if (ServiceOrderDocTypes.Contains(doc.Type))
            return await DeleteGarageAttachmentAsync(conn, companyId, userId, id, attachmentId, ct);

        // A soft delete; zero rows means the attachment is absent, already deleted or on another
        // doc, all reported as NotFound.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc_attachment
            SET is_deleted = true, updated_at = now(), updated_by = @UserId
            WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted
            """,
            new { AttachmentId = attachmentId, DocId = id, UserId = userId },
            cancellationToken: ct));

        return n == 0 ? ApiErrors.NotFound($"Attachment {attachmentId} not found.") : TypedResults.Ok(new { ok = true });
    }

    static async Task<IResult> DeleteGarageAttachmentAsync(NpgsqlConnection conn, Guid companyId,
        Guid userId, Guid docId, Guid attachmentId, CancellationToken ct)
    {
        // The transaction is disposed in finally, so an early return before commit rolls back and
        // releases the job lock.
        var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // Serialise with Save/UNAMEND — the EXISTS check and the
            // soft-delete run under the single per-job lock.
            var jobId = await GarageJobLock.JobOfAsync(conn, tx, companyId, docId, ct);
            if (jobId is { } job)
                await GarageJobLock.LockAsync(conn, tx, job, ct);
            // The existence check is repeated here, under the lock, so a concurrent delete or save
            // between the outer check and this one is seen.
            var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM doc_attachment WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted)",
                new { AttachmentId = attachmentId, DocId = docId },
                transaction: tx, cancellationToken: ct));
            if (!exists) return ApiErrors.NotFound($"Attachment {attachmentId} not found.");

            // Invariant-protected deletion: one shared guard decides.
            var protectedBy = await GarageAttachmentGuard.ProtectedReasonAsync(conn, tx, attachmentId, ct);
            if (protectedBy is not null)
                return ApiErrors.Conflict(protectedBy, GarageAttachmentGuard.MessageOf(protectedBy));

            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_attachment
                SET is_deleted = true, updated_at = now(), updated_by = @UserId
                WHERE id = @AttachmentId AND doc_id = @DocId AND NOT is_deleted
                """,
                new { AttachmentId = attachmentId, DocId = docId, UserId = userId },
                transaction: tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return TypedResults.Ok(new { ok = true });
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    // The line-entry hover card's recent-transactions list: the newest posted
    // (SUBMITTED/AMENDED) document lines for one item, optionally for one
    // party. Feature-gated per side, narrowed by the caller's doc-type matrix,
    // then by the document.entry lineHistoryDocTypes setting (missing, null,
    // invalid or empty => no narrowing), and limited to the caller's allowed
    // branches. Cost is redacted per caller.
    public static async Task<IResult> LineHistoryAsync(
        string? itemCode,
        string? partyCode,
        string? side,
        int? limit,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var item = NormalizeCodeOrNull(itemCode);
        if (item == null)
            return ApiErrors.Validation("itemCode is required.");
        var party = NormalizeCodeOrNull(partyCode);
        // A missing or unknown side searches both sides and skips both feature gates.
        var mode = (side ?? "").Trim().ToUpperInvariant();
        var types = mode switch
        {
            "PURCHASE" => PurchaseSideTypes.ToArray(),
            "SALES" => SalesSideTypes.ToArray(),
            _ => SalesSideTypes.Concat(PurchaseSideTypes).ToArray(),
        };
        if (mode == "PURCHASE")
        {
            var purchaseGate = ApiErrors.FeatureGate(ent, Feature.EnPurchase);
            if (purchaseGate is not null) return purchaseGate;
        }
        else if (mode == "SALES")
        {
            var salesGate = ApiErrors.FeatureGate(ent, Feature.EnSales);
            if (salesGate is not null) return salesGate;
        }

        // Defaults to 10 rows and is held between 1 and OrderRefMaxLength; 0 or a negative limit
        // gives 1.
        int take = Math.Clamp(limit ?? 10, 1, OrderRefMaxLength);

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        // Doc-type matrix: zero allowed types => no history.
        types = VisibleDocTypes(user, types);
        // A restricted user with no visible types gets an empty list without touching the
        // database.
        if (DocTypeRestricted(user) && types.Length == 0)
            return TypedResults.Ok(new List<LineHistoryRow>());
        var allowedBranchIds = AllowedBranchIds(user);
        // Unrestricted users ignore the branch list in the query.
        bool allBranches = !BranchRestricted(user);

        // Only a present, non-empty array restricts the types; a missing/null
        // row, a scalar, invalid JSON or an empty array keep the full list.
        var conn = await db.OpenConnectionAsync(ct);
        try
        {
            var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT (value->'lineHistoryDocTypes')::text
                FROM app_setting
                WHERE company_id = @CompanyId AND key = 'document.entry' AND NOT is_deleted
                """,
                new { CompanyId = companyId }, cancellationToken: ct));
            // The setting is read as JSON text; SQL null, a missing key or the literal null all
            // leave the types unchanged.
            if (!string.IsNullOrWhiteSpace(raw) && raw != "null")
            {
                try
                {
                    // A JSON scalar or object throws JsonException here and keeps the full list;
                    // matching against the set is case-sensitive.
                    var configured = JsonSerializer.Deserialize<HashSet<string>>(raw);
                    if (configured is { Count: > 0 })
                        types = types.Where(configured.Contains).ToArray();
                }
                catch (JsonException)
                {
                    // corrupt value => full type list
                }
            }

            var rows = await conn.QueryAsync<LineHistoryRow>(new CommandDefinition(
                """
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
                  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
                  AND (@PartyCode IS NULL OR UPPER(p.code) = @PartyCode)
                ORDER BY d.doc_date DESC, d.row_version DESC, l.line_no DESC
                LIMIT @Limit
                """,
                new
                {
                    CompanyId = companyId,
                    ItemCode = item,
                    PartyCode = party,
                    Types = types,
                    AllBranches = allBranches,
                    AllowedBranchIds = allowedBranchIds,
                    CanSeeCost = user?.CanSeeCost ?? false,
                    Limit = take,
                },
                cancellationToken: ct));
            return TypedResults.Ok(rows.AsList());
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    // Garage stock-availability warnings for a document; null when the garage
    // feature is off or nothing is short.
    internal static async Task<IReadOnlyList<string>?> StockWarningsAsync(
        NpgsqlDataSource db, Guid companyId, Guid docId, IEntitlements ent, CancellationToken ct)
    {
        // Returns null rather than an empty list so callers treat both "off" and "nothing short"
        // alike.
        if (!ent.Has(Feature.EnGarage))
            return null;
        var warnings = await GarageStockGuard.WarningsAsync(db, companyId, docId, eventIsSale: true, ct);
        return warnings.Count == 0 ? null : warnings;
    }

    // ---- Submit policy -------------------------------------------------------
    // Credit control (posting controls, garage tax and sanity checks, credit
    // and stock warnings) first, then the approval matrix.
    static async Task<IResult?> CheckSubmitPolicyAsync(NpgsqlDataSource db, Guid companyId, Guid docId,
        TalroriaUser? actor, bool confirmWarnings, CancellationToken ct, bool garage = false)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        return await CheckSubmitPolicyAsync(conn, null, companyId, docId, actor, confirmWarnings, ct, garage);
    }

    // Callers that already hold a connection and transaction stay on them.
    static async Task<IResult?> CheckSubmitPolicyAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, TalroriaUser? actor, bool confirmWarnings, CancellationToken ct,
        bool garage = false)
    {
        // Credit control runs first; approval is evaluated only when nothing blocked or awaited
        // confirmation.
        if (await CheckCreditControlAsync(conn, tx, companyId, docId, actor, confirmWarnings, ct, garage)
            is { } creditBlocked)
        {
            return creditBlocked;
        }

        return await CheckApprovalAsync(conn, tx, companyId, docId, actor, ct);
    }

    static async Task<IResult?> CheckCreditControlAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, TalroriaUser? actor, bool confirmWarnings, CancellationToken ct,
        bool garage = false)
    {
        if (await CheckPostingControlsAsync(conn, tx, companyId, docId, confirmWarnings, ct)
            is { } postingBlocked)
        {
            return postingBlocked;
        }

        // Garage posting blocks when the company's tax setup is incomplete.
        if (garage
            && await GarageCompanyTaxApi.BlockAsync(conn, tx, companyId, docId, ct) is { } trnBlock)
        {
            return ApiErrors.SubmitBlocked([trnBlock]);
        }

        // A company that is not VAT-registered cannot charge output VAT: on the
        // garage path its sales lines move to the out-of-scope tax code (VAT
        // taken off the line total) and the doc's VAT leaves its grand total.
        if (garage && tx is not null
            && await NotVatRegisteredAsync(conn, tx, companyId, ct)
            && await OutOfScopeTaxAsync(conn, tx, ct) is { } oosTax)
        {
            // Rows already on the out-of-scope code with zero VAT are skipped, so a repeat submit
            // changes nothing; e.g. line_total 105 with vat_amt 5 becomes 100 with vat_amt 0.
            var changed = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_line l
                SET tax_code_id = @Oos, line_total = l.line_total - l.vat_amt, vat_amt = 0
                FROM doc d
                WHERE l.doc_id = d.id AND d.id = @DocId AND d.company_id = @CompanyId AND d.doc_type IN ('SI','SR','CN')
                  AND NOT l.is_deleted AND (l.vat_amt <> 0 OR l.tax_code_id IS DISTINCT FROM @Oos)
                """,
                new { Oos = oosTax.Item1, DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
            // The header VAT is cleared only when some line changed, and only while vat_total is
            // non-zero, so grand_total is reduced once: 525 with vat_total 25 becomes 500.
            if (changed > 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE doc d
                    SET grand_total = d.grand_total - d.vat_total, vat_total = 0
                    WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.vat_total <> 0
                    """,
                    new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
            }
        }

        // Garage document sanity: an inconsistent line or doc stops the submit.
        if (garage
            && await GarageDocSanity.BlockAsync(conn, tx, companyId, docId, ct) is { } sanityBlock)
        {
            return ApiErrors.SubmitBlocked([sanityBlock]);
        }

        var credit = await AppSettingsApi.LoadCreditControlAsync(conn, tx, companyId, ct);
        // Credit and stock warnings are pooled; any BLOCK wins over all WARNs, and WARNs are
        // returned only until the caller confirms.
        var warnings = (await SubmitPolicyGuard.EvaluateAsync(conn, tx, companyId, docId, actor, credit, ct))
            .Concat(await StockShortageGuard.EvaluateAsync(conn, tx, companyId, docId, actor, ct, garage))
            .ToList();
        if (warnings.Count == 0)
            return null;
        var blocks = warnings.Where(w => w.Severity == "BLOCK").ToList();
        if (blocks.Count > 0)
            return ApiErrors.SubmitBlocked(blocks);
        if (!confirmWarnings)
        {
            var warns = warnings.Where(w => w.Severity == "WARN").ToList();
            if (warns.Count > 0)
                return ApiErrors.SubmitWarning(warns);
        }

        return null;
    }

    // Document posting controls: future-dated entries, the books lock, the
    // sales-invoice LPO and customer TRN rules BLOCK; a duplicate customer LPO
    // blocks or warns per setting. Warnings ride the same ack.
    internal static async Task<IResult?> CheckPostingControlsAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid docId, bool confirmWarnings, CancellationToken ct)
    {
        var settings = await AppSettingsApi.LoadPostingControlsAsync(conn, tx, companyId, ct);
        // When no control is on, the doc row is never read and nothing blocks.
        bool active = settings.RequireLpoOnSalesInvoice || settings.RequireCustomerTrnWhenVat
            || settings.FutureDatedPolicy == "BLOCK" || settings.BooksLockedUpTo is not null
            || settings.DuplicateLpoPolicy != "OFF";
        if (!active)
            return null;

        // The date comparison uses talroria_local_today() in SQL, so "future" is judged by the
        // database's notion of today, not the server clock; lpo and TRN are trimmed and coalesced
        // to '' so Length == 0 means blank.
        var found = await conn.QuerySingleOrDefaultAsync<(string Type, string DocDate, bool IsFuture,
                string Lpo, Guid? PartyId, decimal VatTotal, string PartyTrn)?>(new CommandDefinition(
            """
            SELECT d.doc_type                                        AS DocType,
                   d.doc_date::text                                  AS DocDate,
                   (d.doc_date > talroria_local_today())                       AS IsFuture,
                   COALESCE(NULLIF(btrim(d.lpo_no), ''), '')         AS Lpo,
                   d.party_id                                        AS PartyId,
                   d.vat_total                                       AS VatTotal,
                   COALESCE(NULLIF(btrim(p.trn), ''), '')            AS PartyTrn
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.id = @DocId AND d.company_id = @CompanyId
            """,
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A doc not found for this company yields no posting-control result; later checks still
        // run.
        if (found is not { } doc)
            return null;

        var blocks = new List<SubmitWarningDto>();
        var warns = new List<SubmitWarningDto>();

        if (settings.FutureDatedPolicy == "BLOCK" && doc.IsFuture)
        {
            blocks.Add(new SubmitWarningDto("FUTURE_DATED", "BLOCK",
                $"The document date {doc.DocDate} is in the future. Future-dated entries are not allowed by the posting controls."));
        }

        // The service-order family is exempt from the books lock; a malformed
        // date never blocks.
        if (settings.BooksLockedUpTo is { } locked
            && !ServiceOrderDocTypes.Contains(doc.Type)
            && DateOnly.TryParseExact(locked, "yyyy-MM-dd", out var lockedParsed)
            && DateOnly.TryParseExact(doc.DocDate, "yyyy-MM-dd", out var docParsed)
            && docParsed <= lockedParsed)
        {
            blocks.Add(new SubmitWarningDto("BOOKS_LOCKED", "BLOCK",
                $"The books are locked up to {locked}. A document dated {doc.DocDate} cannot be posted into the locked period."));
        }

        if (settings.RequireLpoOnSalesInvoice && doc.Type == "SI" && doc.Lpo.Length == 0)
        {
            blocks.Add(new SubmitWarningDto("LPO_REQUIRED", "BLOCK",
                "A customer LPO number is required on a sales invoice."));
        }

        if (settings.RequireCustomerTrnWhenVat && doc.Type == "SI" && doc.VatTotal > 0
            && doc.PartyTrn.Length == 0)
        {
            blocks.Add(new SubmitWarningDto("CUSTOMER_TRN_REQUIRED", "BLOCK",
                "The customer's TRN is required on a tax invoice that charges VAT."));
        }

        // Needs a non-blank LPO and a party; a doc without either is never checked for duplicates.
        if (settings.DuplicateLpoPolicy != "OFF" && doc.Lpo.Length > 0 && doc.PartyId is { } partyId)
        {
            // Service-order-family docs (SO/JC/SI/AWV) are exempt — the same
            // customer can legitimately reference the same LPO across them.
            bool serviceFamily = ServiceOrderDocTypes.Contains(doc.Type);
            if (!serviceFamily)
            {
                // Counts every other live, non-cancelled doc for the same party with the same LPO,
                // compared case-insensitively and trimmed on the stored side; JC and AWV rows are
                // never counted as duplicates.
                var dupCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    @"SELECT count(*) FROM doc x
WHERE x.company_id = @CompanyId AND x.id <> @DocId AND NOT x.is_deleted
  AND x.status <> 'CANCELLED'
  AND x.doc_type NOT IN ('JC','AWV')
  AND x.party_id = @PartyId
  AND lower(btrim(x.lpo_no)) = lower(@Lpo)",
                    new { CompanyId = companyId, DocId = docId, PartyId = partyId, Lpo = doc.Lpo }, tx,
                    cancellationToken: ct));
                if (dupCount > 0)
                {
                    var msg = $"Customer LPO '{doc.Lpo}' is already used on another document for this customer.";
                    // Any policy other than OFF or BLOCK turns a duplicate into a warning.
                    if (settings.DuplicateLpoPolicy == "BLOCK")
                        blocks.Add(new SubmitWarningDto("DUPLICATE_LPO", "BLOCK", msg));
                    else
                        warns.Add(new SubmitWarningDto("DUPLICATE_LPO", "WARN", msg));
                }
            }
        }

        if (blocks.Count > 0)
            return ApiErrors.SubmitBlocked(blocks);
        // Blocks are returned before warnings, and confirmWarnings never overrides a block.
        if (!confirmWarnings && warns.Count > 0)
            return ApiErrors.SubmitWarning(warns);
        return null;
    }

    // Approval matrix gate: Proceed passes; Required, Rejected and any other
    // outcome map to their approval errors.
    static async Task<IResult?> CheckApprovalAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, TalroriaUser? actor, CancellationToken ct)
    {
        // The approval is tied to a hash of the doc's content as it stands now, so edits after
        // approval can be detected.
        var contentHash = await DocContentHash.ComputeAsync(conn, tx, companyId, docId, ct);
        var decision = await ApprovalMatrixEngine.EvaluateAsync(conn, tx, companyId, docId, actor, contentHash, ct);
        // Any outcome other than Proceed, Required or Rejected is treated as a misconfigured
        // matrix and stops the submit.
        return decision.Outcome switch
        {
            ApprovalOutcome.Proceed => null,
            ApprovalOutcome.Required => ApiErrors.ApprovalRequired(
                decision.Message, decision.RequestId, decision.Level, decision.Approvers),
            ApprovalOutcome.Rejected => ApiErrors.ApprovalRejected(decision.Message, decision.RequestId),
            _ => ApiErrors.ApprovalMisconfigured(decision.Message),
        };
    }
}
