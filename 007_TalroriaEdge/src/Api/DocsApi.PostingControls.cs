/*
 * Gates and performs document submission: posting-control checks against company settings,
 * approval checks, and once-only handling of repeated submit requests. The control check reads the
 * settings, skips everything when no control is active, then loads the doc and collects every
 * BLOCK and WARN breach before answering. Repeated submits are keyed by a normalized idempotency
 * key plus a hash of the canonical payload. PrepareDirectSubmitIdempotencyAsync locks or creates
 * the tracking row and builds or resumes a draft. The Mark* helpers record the final status in
 * separate transactions, and ForgetRefusedSubmitAsync clears the row and draft after a refusal.
 * The internal path commits the draft first and then hands it to the posting engine.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    ///   Pre-save enforcement of the Transactions → Posting Controls
    ///   settings: BLOCK-grade breaches are returned together as a submit
    ///   block; WARN-grade breaches return a submit warning (confirm →
    ///   resubmit with confirmWarnings). Service-order docs are exempt from
    ///   the books-lock check and from the duplicate LPO check.
    /// </summary>
    internal static async Task<IResult?> CheckPostingControlsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId,
        bool confirmWarnings, CancellationToken ct)
    {
        // Settings are read first so that a company with every control switched off never pays for
        // the document query below.
        var s = await AppSettingsApi.LoadPostingControlsAsync(conn, tx, companyId, ct);
        // FutureDatedPolicy counts only when it is exactly "BLOCK". DuplicateLpoPolicy counts for
        // any value other than "OFF", including a warn-only setting.
        var any = s.RequireLpoOnSalesInvoice
                  || s.RequireCustomerTrnWhenVat
                  || s.FutureDatedPolicy == "BLOCK"
                  || s.BooksLockedUpTo != null
                  || s.DuplicateLpoPolicy != "OFF";
        if (!any) return null;

        // "Future" is decided in the database by talroria_local_today for this company, not by the
        // app's clock. Blank or whitespace LPO and TRN values become empty strings, so the Length
        // == 0 tests below cover null too. The LEFT JOIN keeps docs without a party, which then
        // have an empty PartyTrn.
        var doc = await conn.QuerySingleOrDefaultAsync<(string DocType, string DocDate, bool IsFuture,
            string Lpo, Guid? PartyId, decimal VatTotal, string PartyTrn)?>(new CommandDefinition(
            @"SELECT d.doc_type                                        AS DocType,
       d.doc_date::text                                  AS DocDate,
       (d.doc_date > talroria_local_today(@CompanyId))                       AS IsFuture,
       COALESCE(NULLIF(btrim(d.lpo_no), ''), '')         AS Lpo,
       d.party_id                                        AS PartyId,
       d.vat_total                                       AS VatTotal,
       COALESCE(NULLIF(btrim(p.trn), ''), '')            AS PartyTrn
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE d.id = @DocId AND d.company_id = @CompanyId",
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A doc that is not found under this company gets no checks and no error here.
        if (doc == null) return null;

        // Breaches are collected rather than returned on the first hit, so the caller sees every
        // blocking reason in one response.
        var blocks = new List<SubmitWarningDto>();
        var warns = new List<SubmitWarningDto>();

        // The future-date control has no warn grade; any policy other than "BLOCK" skips it
        // entirely.
        if (s.FutureDatedPolicy == "BLOCK" && doc.Value.IsFuture)
            blocks.Add(new SubmitWarningDto("FUTURE_DATED", "BLOCK",
                $"The document date {doc.Value.DocDate} is in the future. Future-dated entries are not " +
                "allowed by the posting controls."));

        var locked = s.BooksLockedUpTo;
        // The lock is inclusive: a doc dated on the lock date itself is blocked. If either string
        // fails to parse as yyyy-MM-dd, the check is skipped without an error.
        if (locked != null && !ServiceOrderDocTypes.Contains(doc.Value.DocType)
            && DateOnly.TryParseExact(locked, "yyyy-MM-dd", out var lockedThru)
            && DateOnly.TryParseExact(doc.Value.DocDate, "yyyy-MM-dd", out var docDate)
            && docDate <= lockedThru)
            blocks.Add(new SubmitWarningDto("BOOKS_LOCKED", "BLOCK",
                $"The books are locked up to {locked}. A document dated {doc.Value.DocDate} cannot be posted into the locked period."));

        // Only doc type "SI" is checked. An LPO made only of spaces was already reduced to empty
        // by the query, so it fails this check.
        if (s.RequireLpoOnSalesInvoice && doc.Value.DocType == "SI" && doc.Value.Lpo.Length == 0)
            blocks.Add(new SubmitWarningDto("LPO_REQUIRED", "BLOCK",
                "A customer LPO number is required on a sales invoice."));
        // The TRN is required only when VatTotal is above zero; zero-VAT or negative-VAT invoices
        // pass without one.
        if (s.RequireCustomerTrnWhenVat && doc.Value.DocType == "SI"
            && doc.Value.VatTotal > 0 && doc.Value.PartyTrn.Length == 0)
            blocks.Add(new SubmitWarningDto("CUSTOMER_TRN_REQUIRED", "BLOCK",
                "The customer's TRN is required on a tax invoice that charges VAT."));

        // A doc needs both a non-empty LPO and a party for the duplicate check to run; without a
        // party it is skipped.
        if (s.DuplicateLpoPolicy != "OFF"
            && doc.Value.Lpo.Length > 0 && doc.Value.PartyId.HasValue
            && !ServiceOrderDocTypes.Contains(doc.Value.DocType))
        {
            // Per party; cancelled docs free the LPO for reuse.
            var dupe = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                @"SELECT count(*) FROM doc x
WHERE x.company_id = @CompanyId AND x.id <> @DocId AND NOT x.is_deleted
  AND x.status <> 'CANCELLED'
  AND x.doc_type NOT IN ('JC','AWV')
  AND x.party_id = @PartyId
  AND lower(btrim(x.lpo_no)) = lower(@Lpo)",
                new { CompanyId = companyId, DocId = docId, PartyId = doc.Value.PartyId.Value, Lpo = doc.Value.Lpo },
                tx, cancellationToken: ct));
            // The count matches the other doc's LPO trimmed and lowercased against this doc's
            // trimmed LPO lowercased, so " po-7 " and "PO-7" collide. The doc itself, deleted docs
            // and the listed doc types are excluded from the count.
            if (dupe > 0)
            {
                var dupMsg = $"Customer LPO '{doc.Value.Lpo}' is already used on another document for this customer.";
                // "BLOCK" blocks; any other non-OFF policy only warns.
                if (s.DuplicateLpoPolicy == "BLOCK")
                    blocks.Add(new SubmitWarningDto("DUPLICATE_LPO", "BLOCK", dupMsg));
                else
                    warns.Add(new SubmitWarningDto("DUPLICATE_LPO", "WARN", dupMsg));
            }
        }

        // Blocks win over warnings, and confirmWarnings cannot override a block.
        if (blocks.Count > 0) return ApiErrors.SubmitBlocked(blocks);
        // Warnings are returned only while the caller has not confirmed them. A null result means
        // the submit may proceed.
        if (!confirmWarnings && warns.Count > 0) return ApiErrors.SubmitWarning(warns);
        return null;
    }

    /// <summary>
    ///   Maker-checker evaluation for a financial-posting doc: hashes the
    ///   CURRENT content and asks the engine, mapping the outcome to the
    ///   response contract — Proceed → null; Required, Rejected and
    ///   Misconfigured → the matching approval error.
    /// </summary>
    private static async Task<IResult?> CheckApprovalAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, TalroriaUser actor,
        CancellationToken ct)
    {
        // The hash is taken from the doc as it stands inside this transaction and is handed to the
        // engine together with the acting user.
        var hash = await DocContentHash.ComputeAsync(conn, tx, companyId, docId, ct);
        var decision = await ApprovalMatrixEngine.EvaluateAsync(conn, tx, companyId, docId, actor, hash, ct);
        // The discard arm handles Misconfigured and any other outcome. Each error arm relies on
        // the engine supplying a non-null Message.
        return decision.Outcome switch
        {
            ApprovalOutcome.Proceed => null,
            ApprovalOutcome.Required => ApiErrors.ApprovalRequired(
                decision.Message!, decision.RequestId, decision.Level, decision.Approvers!),
            ApprovalOutcome.Rejected => ApiErrors.ApprovalRejected(
                decision.Message!, decision.RequestId),
            _ => ApiErrors.ApprovalMisconfigured(decision.Message!),
        };
    }

    /// <summary>
    /// Undoes a refused submit: it deletes the tracking row unless it already reached POSTED, so
    /// the same key can start again, then discards the draft. It uses its own connection, so the
    /// delete does not depend on the caller's transaction.
    /// </summary>
    private static async Task ForgetRefusedSubmitAsync(
        NpgsqlDataSource db, Guid companyId, string endpoint, string idempotencyKey, Guid docId,
        CancellationToken ct)
    {
        // An empty key means no tracking row was ever written, but the draft is still discarded.
        if (idempotencyKey.Length > 0)
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM doc_submit_idempotency WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key AND status <> 'POSTED'",
                new { CompanyId = companyId, Endpoint = endpoint, Key = idempotencyKey }, cancellationToken: ct));
        }
        await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
    }

    private static string NormalizeDocSubmitIdempotencyKey(DocSubmitRequest req)
    {
        // IdempotencyKey takes precedence. ClientRef is used only when the key is null or
        // whitespace. The result is trimmed, or empty when both are null.
        var value = string.IsNullOrWhiteSpace(req.IdempotencyKey) ? req.ClientRef : req.IdempotencyKey;
        return value?.Trim() ?? "";
    }

    /// <summary>
    /// A key is accepted at 12 to 120 characters inclusive, using only ASCII letters, digits, '-',
    /// '_', '.' and ':'. For example, "order-1:abc" has 11 characters and fails, while
    /// "order-12:abc" passes. An empty key always fails.
    /// </summary>
    private static bool ValidDocSubmitIdempotencyKey(string value) =>
        value.Length is >= 12 and <= 120 &&
        value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':');

    private static string DocSubmitPayloadHash(string docType, DocSubmitRequest req)
    {
        var payload = DocSubmitPayloadJson(docType, req);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload));
        // The result is unpadded base64url: 32 SHA-256 bytes encode to 44 base64 characters ending
        // in one '=', which trims to 43.
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    ///   The canonical doc-submit payload that DocSubmitPayloadHash hashes:
    ///   confirmWarnings/clientRef/idempotencyKey are stripped, and the
    ///   listed nullable request and line fields are omitted when null.
    /// </summary>
    internal static string DocSubmitPayloadJson(string docType, DocSubmitRequest req)
    {
        // The with-expression builds a copy, so the caller's request is untouched. Clearing these
        // three fields means a resubmit with confirmWarnings set or a different clientRef still
        // hashes the same.
        var canonicalReq = req with { ConfirmWarnings = null, ClientRef = null, IdempotencyKey = null };
        // The key names removed below must match the property names that WebJson produces, or the
        // nulls stay in the payload.
        JsonNode node = JsonSerializer.SerializeToNode(new { docType, request = canonicalReq }, WebJson)!;
        if (node["request"] is JsonObject inner)
        {
            foreach (var key in new[]
            {
                "assetId", "serviceOrderId", "jobCard", "consentNote", "expectedRowVersion", "odometerKm",
                "quickInvoice", "driverMobile", "nextServiceDate", "nextServiceKm",
                "discountBeforeTax", "discountBeforeTaxPct", "discountAfterTax", "discountAfterTaxPct", "dueDate",
                "manualRef", "freeService", "docDiscount", "updateStock", "discountTaxMode", "discountVatRate",
                "manualRefNo", "contactPerson", "contactPhone", "chargeLines", "migration", "asset", "autoVat",
                "supplierName",
            })
            {
                // Only keys that are present and null are dropped. False, zero and empty values
                // stay and still affect the hash.
                if (inner.TryGetPropertyValue(key, out var v) && v is null) inner.Remove(key);
            }
        }
        // The same null-stripping runs on each line object; array entries that are not objects are
        // left as they are.
        if (node["request"]?["lines"] is JsonArray lines)
        {
            foreach (var line in lines.OfType<JsonObject>())
                foreach (var key in new[] { "lineKey", "addedAtBilling", "reasonCode", "reasonText" })
                    if (line.TryGetPropertyValue(key, out var v) && v is null) line.Remove(key);
        }
        return node.ToJsonString(WebJson);
    }

    private static async Task UpdateDirectSubmitIdempotencyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string endpoint, string idempotencyKey,
        string status, Guid? docId, string docNo, decimal totalDebit, decimal totalCredit,
        string errorCode, string errorMessage, Guid userId, CancellationToken ct)
    {
        // A null doc id and an empty doc number leave the stored values. Totals change only when
        // the status is POSTED. Error fields are always overwritten, so empty strings clear them.
        // is_deleted is reset to false. Messages over 500 characters are cut to 500.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE doc_submit_idempotency
SET status = @Status,
    doc_id = COALESCE(@DocId, doc_id),
    doc_no = CASE WHEN @DocNo = '' THEN doc_no ELSE @DocNo END,
    total_debit = CASE WHEN @Status = 'POSTED' THEN @TotalDebit ELSE total_debit END,
    total_credit = CASE WHEN @Status = 'POSTED' THEN @TotalCredit ELSE total_credit END,
    error_code = @ErrorCode,
    error_message = @ErrorMessage,
    updated_by = @UserId,
    updated_at = now(),
    is_deleted = false
WHERE company_id = @CompanyId
  AND endpoint = @Endpoint
  AND idempotency_key = @IdempotencyKey",
            new
            {
                CompanyId = companyId,
                Endpoint = endpoint,
                IdempotencyKey = idempotencyKey,
                Status = status,
                DocId = docId,
                DocNo = docNo,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage.Length <= 500 ? errorMessage : errorMessage[..500],
                UserId = userId,
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    ///   Draft → submit in one call for internal callers, so they do not
    ///   juggle doc ids: the draft is built and committed, then posted;
    ///   posting failures surface as a structured failure result.
    /// </summary>
    internal static async Task<(DocSubmitResult? Result, IResult? Failure)> SubmitJournalForInternalAsync(
        string docType, DocSubmitRequest req, Guid companyId, Guid userId,
        NpgsqlDataSource db, IPostingEngine posting, CancellationToken ct)
    {
        // The draft is built and committed in its own transaction before posting, so a posting
        // failure leaves the committed draft in place.
        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            var built = await BuildDocDraftAsync(conn, tx, companyId, userId, docType, req, ct);
            // Returning here disposes the transaction without a commit, so the partly built draft
            // is rolled back.
            if (built.Error != null) return (null, built.Error);
            docId = built.DocId;
            await tx.CommitAsync(ct);
        }

        try
        {
            // Posting runs through the engine, outside the draft's transaction.
            var r = await posting.SubmitAsync(docId, userId, ct);
            return (new DocSubmitResult(r.DocNo, r.DocId, r.TotalDebit, r.TotalCredit), null);
        }
        catch (TalroriaPostingException ex)
        {
            // Only TalroriaPostingException is turned into a failure result; any other exception
            // reaches the caller.
            return (null, ApiErrors.FromPosting(ex));
        }
    }
}
