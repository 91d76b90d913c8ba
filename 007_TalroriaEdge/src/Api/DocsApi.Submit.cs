/*
 * Submits a document in one request: it checks the doc type, feature gates and permissions, builds
 * a draft, commits it, runs the submit policy check, then hands the draft to the posting engine.
 * When an idempotency key is given, a doc_submit_idempotency row keyed by company, endpoint and
 * key is locked or inserted in the same transaction as the draft. The row moves from IN_PROGRESS
 * to DRAFT, and after posting to POSTED or FAILED. A retry with the same key and payload hash
 * replays the stored result or resumes the existing draft instead of building a new one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

// Document API: draft and submit endpoints over the posting engine.
internal static partial class DocsApi
{
    public static async Task<IResult> SubmitAsync(
        string type, DocSubmitRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct,
        Security.IUserContextAccessor? users = null)
    {
        // A null type becomes an empty string, and casing and spacing are normalised, so " si "
        // and "si" both reach CanSaveDraft as "SI".
        var docType = type?.Trim().ToUpperInvariant() ?? "";
        if (!CanSaveDraft(docType))
            return ApiErrors.Validation($"doc type '{docType}' cannot be submitted here; supported: {DraftDocTypeList}.");
        var gated = ApiErrors.FeatureGate(ent, FeatureFor(docType)); if (gated is not null) return gated;
        var garageGated = GarageLinkGate(req, ent); if (garageGated is not null) return garageGated;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The injected user accessor, when present, takes precedence over the scope as the source
        // of the acting user.
        var actor = users is null ? await scope.UserAsync(ct) : await users.GetAsync(ct);

        // These checks run only when a user accessor is supplied, and the user must hold both
        // "create" and "submit" on the doc type.
        if (users is not null)
        {
            // Re-check the acting user's permissions before transacting.
            var manualPerm = RequireDocPermission(actor, docType, "create");
            if (manualPerm is not null) return manualPerm;
            var submitPerm = RequireDocPermission(actor, docType, "submit");
            if (submitPerm is not null) return submitPerm;
            var addOnManual = RequireGarageAddOns(actor, docType, pricesWrite: false);
            if (addOnManual is not null) return addOnManual;
        }

        var idempotencyKey = NormalizeDocSubmitIdempotencyKey(req);
        // An empty key turns idempotency off for the whole request; a non-empty key that fails
        // validation is rejected before any database work.
        if (idempotencyKey.Length > 0 && !ValidDocSubmitIdempotencyKey(idempotencyKey))
            return ApiErrors.Validation("idempotencyKey must be 12-120 url-safe characters.");
        // The endpoint is part of the idempotency lookup, so the same key used for "SI"
        // ("/api/v1/docs/si/submit") and for another type is tracked separately.
        var endpoint = $"/api/v1/docs/{docType.ToLowerInvariant()}/submit";
        // The hash is stored with a new key and compared on retries to catch a key reused for a
        // different payload.
        var payloadHash = idempotencyKey.Length > 0 ? DocSubmitPayloadHash(docType, req) : "";

        // Every early return below leaves the transaction uncommitted, so disposal rolls back the
        // draft and any idempotency row written so far.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        Guid docId;
        if (idempotencyKey.Length > 0)
        {
            var prepared = await PrepareDirectSubmitIdempotencyAsync(
                conn, tx, companyId, userId, endpoint, idempotencyKey, payloadHash, docType, req, actor, ct);
            if (prepared.Result is not null) return prepared.Result;
            if (prepared.Replay is not null) return Results.Ok(prepared.Replay);
            // Prepare returns a doc id on every path where both Result and Replay are null.
            docId = prepared.DocId!.Value;
        }
        else
        {
            var built = await BuildDocDraftAsync(conn, tx, companyId, userId, docType, req, ct, actor: actor);
            if (built.Error is not null) return built.Error;
            docId = built.DocId;
        }
        // The draft is committed first because the policy check and the posting engine use their
        // own connections and would not see uncommitted rows.
        await tx.CommitAsync(ct);

        // A ConfirmWarnings value of null is treated the same as false.
        var policy = await CheckSubmitPolicyAsync(db, companyId, docId, actor,
            req.ConfirmWarnings == true, ct, ent.Has(Feature.GL));
        if (policy is not null) return policy;

        try
        {
            var submitted = await posting.SubmitAsync(docId, userId, ct);
            // Recording POSTED with the engine's totals lets a later retry with this key return
            // the same result without posting again.
            if (idempotencyKey.Length > 0)
                await MarkDirectSubmitIdempotencyPostedAsync(
                    db, companyId, endpoint, idempotencyKey, submitted.DocId, submitted.DocNo,
                    submitted.TotalDebit, submitted.TotalCredit, userId, ct);
            // Sharing and e-invoice queues run only after the engine has posted the document.
            if (docType == "SI") await SharingApi.QueueInvoiceSubmitIfEnabledAsync(submitted.DocId, db, scope, ct);
            if (docType is "SI" or "SR") await EInvoiceApi.QueueAfterSubmitIfEnabledAsync(submitted.DocId, ent, db, scope, ct);
            var warnings = await StockWarningsAsync(db, companyId, submitted.DocId, ent, ct);
            return Results.Ok(new DocSubmitResult(submitted.DocNo, submitted.DocId, submitted.TotalDebit,
                submitted.TotalCredit, warnings));
        }
        catch (TalroriaPostingException ex)
        {
            // Only TalroriaPostingException is caught, and its code and message are saved on the
            // key before being mapped to an API error.
            if (idempotencyKey.Length > 0)
                await MarkDirectSubmitIdempotencyFailedAsync(
                    db, companyId, endpoint, idempotencyKey, ex.Code, ex.Message, userId, ct);
            return ApiErrors.FromPosting(ex);
        }
    }

    /// <summary>
    /// Returns exactly one meaningful part: an error Result, a Replay of an earlier posting, or a
    /// DocId to submit.
    /// </summary>
    private static async Task<(Guid? DocId, DocSubmitResult? Replay, IResult? Result)>
        PrepareDirectSubmitIdempotencyAsync(
            NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
            string endpoint, string idempotencyKey, string payloadHash, string docType,
            DocSubmitRequest req, Security.TalroriaUser actor, CancellationToken ct)
    {
        // FOR UPDATE holds the matching row until this transaction ends, so concurrent requests
        // with the same key run this check one at a time.
        var existing = await conn.QuerySingleOrDefaultAsync<DirectSubmitIdempotencyRow>(new CommandDefinition(
            """
            SELECT doc_id AS DocId, doc_no AS DocNo, total_debit AS TotalDebit,
                   total_credit AS TotalCredit, status AS Status, payload_hash AS PayloadHash
            FROM doc_submit_idempotency
            WHERE company_id = @CompanyId
              AND endpoint = @Endpoint
              AND idempotency_key = @IdempotencyKey
              AND NOT is_deleted
            FOR UPDATE
            """, new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey },
            transaction: tx, cancellationToken: ct));

        if (existing is not null)
        {
            // A key reused for a different payload is a conflict even if the earlier submit
            // succeeded.
            if (!string.Equals(existing.PayloadHash, payloadHash, StringComparison.Ordinal))
                return (null, null, ApiErrors.Conflict("DOC_IDEMPOTENCY_CONFLICT",
                    "idempotencyKey is already registered for a different document payload."));
            if (existing.Status == "POSTED" && existing.DocId is not null)
            {
                var docId = existing.DocId.Value;
                return (docId, new DocSubmitResult(existing.DocNo, docId,
                    existing.TotalDebit, existing.TotalCredit), null);
            }
            // A row without a doc id cannot be resumed, so the caller is told to retry later.
            if (existing.DocId is not { } existingDocId)
                return (null, null, ApiErrors.Conflict("DOC_SUBMIT_IN_PROGRESS",
                    "The same document submit is already in progress. Retry in a few seconds."));

            // This reads the document's real state, because it may have moved on since the row was
            // last updated; the LEFT JOIN with COALESCE yields totals of 0 when the document has
            // no GL entries.
            var docState = await conn.QuerySingleOrDefaultAsync<ReplayDocState>(new CommandDefinition(
                """
                SELECT d.doc_no AS DocNo, d.status AS Status,
                       COALESCE(SUM(g.debit), 0) AS TotalDebit,
                       COALESCE(SUM(g.credit), 0) AS TotalCredit
                FROM doc d
                LEFT JOIN gl_entry g ON g.doc_id = d.id AND NOT g.is_deleted
                WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
                GROUP BY d.doc_no, d.status
                """, new { DocId = existingDocId, CompanyId = companyId }, transaction: tx,
                cancellationToken: ct));
            if (docState is null) return (null, null, ApiErrors.NotFound($"Document {existingDocId} not found."));
            // The document is already posted but the row was not marked, so the row is brought up
            // to POSTED and the totals from the GL entries are replayed.
            if (docState.Status is "SUBMITTED" or "AMENDED")
            {
                await UpdateDirectSubmitIdempotencyAsync(conn, tx, companyId, endpoint, idempotencyKey,
                    "POSTED", existingDocId, docState.DocNo, docState.TotalDebit, docState.TotalCredit,
                    "", "", userId, ct);
                return (existingDocId, new DocSubmitResult(docState.DocNo, existingDocId,
                    docState.TotalDebit, docState.TotalCredit), null);
            }
            // States other than DRAFT, SUBMITTED and AMENDED cannot be submitted by a retry.
            if (docState.Status != "DRAFT")
                return (null, null, ApiErrors.Conflict("DOC_STATE",
                    $"Document {docState.DocNo} is {docState.Status}; retry cannot submit it."));
            // A document still in DRAFT is reused as it is, and the request payload is not applied
            // to it again.
            return (existingDocId, null, null);
        }

        // A first use of the key records IN_PROGRESS before the draft is built, so the row and the
        // draft commit or roll back together.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO doc_submit_idempotency
              (company_id, endpoint, idempotency_key, payload_hash, status, updated_by)
            VALUES (@CompanyId, @Endpoint, @IdempotencyKey, @PayloadHash, 'IN_PROGRESS', @UserId)
            """, new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey,
                PayloadHash = payloadHash, UserId = userId }, transaction: tx, cancellationToken: ct));
        var built = await BuildDocDraftAsync(conn, tx, companyId, userId, docType, req, ct, actor: actor);
        if (built.Error is not null)
            return (null, null, built.Error);
        // The row moves to DRAFT with the new doc id and zero totals until posting fills them in.
        await UpdateDirectSubmitIdempotencyAsync(conn, tx, companyId, endpoint, idempotencyKey,
            "DRAFT", built.DocId, "", 0m, 0m, "", "", userId, ct);
        return (built.DocId, null, null);
    }

    /// <summary>
    /// Opens its own connection and transaction because the draft transaction was committed before
    /// posting.
    /// </summary>
    private static async Task MarkDirectSubmitIdempotencyPostedAsync(
        NpgsqlDataSource db, Guid companyId, string endpoint, string idempotencyKey,
        Guid docId, string docNo, decimal totalDebit, decimal totalCredit, Guid userId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await UpdateDirectSubmitIdempotencyAsync(conn, tx, companyId, endpoint, idempotencyKey,
            "POSTED", docId, docNo, totalDebit, totalCredit, "", "", userId, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Runs as a separate short transaction after the posting engine throws, storing the error code
    /// and message with a null doc id.
    /// </summary>
    private static async Task MarkDirectSubmitIdempotencyFailedAsync(
        NpgsqlDataSource db, Guid companyId, string endpoint, string idempotencyKey,
        string errorCode, string errorMessage, Guid userId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await UpdateDirectSubmitIdempotencyAsync(conn, tx, companyId, endpoint, idempotencyKey,
            "FAILED", null, "", 0m, 0m, errorCode, errorMessage, userId, ct);
        await tx.CommitAsync(ct);
    }
}
