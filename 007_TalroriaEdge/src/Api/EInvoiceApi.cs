/*
 * Exposes the company-scoped UAE e-invoice queue over HTTP: listing queue rows with status counts,
 * queueing a submitted sales document as an outbound e-invoice, reading back its archived XML,
 * dispatching queued rows to a provider connector and importing supplier XML. Queueing runs in one
 * serializable transaction that checks the document, fixes its invoice UUID, builds and hashes the
 * XML, and reuses or inserts a single outbound queue row with an XML archive. Dispatch then reads
 * only TRANSMIT rows that have an archived XML, claims each one in its own short transaction,
 * calls the connector outside any transaction and records the outcome with a linear retry delay.
 * Every database statement filters on the company id from RequestScope.
 */
using System.Buffers.Text;
using System.Data.Common;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi
{
    public const string UaeEndpointScheme = "0235";
    public const string SendBanner = "Sending needs an accredited provider - connect when available.";
    public const string DeadlineNote = "Reported dates (not yet confirmed from the Ministry's own text): a business under AED 50 million a year chooses an accredited provider by 31 March 2027 and starts on 1 July 2027. Sales to private persons are left out until further notice.";
    private const string PrivateCustomerProblem = "The customer has no tax registration number (TRN). A private person can be left out; a company or fleet needs one.";

    /// <summary>
    /// Registers five routes relative to the given builder, then adds the readiness routes through
    /// MapTalroriaEInvoiceReadiness.
    /// </summary>
    public static void MapTalroriaEInvoices(this IEndpointRouteBuilder api)
    {
        api.MapGet("e-invoices", ListAsync);
        api.MapPost("e-invoices/dispatch", DispatchAsync);
        api.MapPost("e-invoices/inbound", ImportInboundAsync);
        api.MapPost("docs/{id:guid}/e-invoice/queue", QueueAsync);
        api.MapGet("e-invoices/{id:guid}/xml", XmlAsync);
        MapTalroriaEInvoiceReadiness(api);
    }

    /// <summary>
    /// The limit defaults to 100 and is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500; an
    /// empty status means no status filter.
    /// </summary>
    public static async Task<IResult> ListAsync(string? status,
        int? limit,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.EInvoice) is { } forbidden) return forbidden;
        var companyId = await scope.CompanyIdAsync(ct);
        // A null or blank status becomes the empty string and turns the filter off, while " queued
        // " becomes "QUEUED"; any other non-empty value is rejected before the database is opened.
        var normalizedStatus = (status ?? "").Trim().ToUpperInvariant();
        if (normalizedStatus.Length > 0 && normalizedStatus is not ("PARKED" or "QUEUED" or "FAILED" or "SENDING" or "SENT" or "ACCEPTED" or "REJECTED" or "CANCELLED"))
            return ApiErrors.Validation("status must be PARKED, QUEUED, SENDING, SENT, ACCEPTED, REJECTED, FAILED or CANCELLED.");
        var take = Math.Clamp(limit ?? 100, 1, 500);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The join checks company_id on both tables, so a queue row is listed only with a document
        // of the same company; newest updates come first and id breaks ties so the order is
        // stable.
        var rows = (await conn.QueryAsync<EInvoiceQueueRowDto>(new CommandDefinition(@"
SELECT q.id AS Id, q.doc_id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType,
       d.doc_date::text AS DocDate, q.invoice_uuid AS InvoiceUuid,
       q.asp_code AS AspCode, q.mode AS Mode, q.status AS Status,
       q.direction AS Direction, q.payload_hash AS PayloadHash,
       q.attempts AS Attempts, q.error_text AS ErrorText,
       q.updated_at::text AS UpdatedAt
FROM einvoice_queue q
JOIN doc d ON d.id = q.doc_id AND d.company_id = q.company_id
WHERE q.company_id = @CompanyId AND NOT q.is_deleted
  AND (@Status = '' OR q.status = @Status)
ORDER BY q.updated_at DESC, q.id
LIMIT @Take",
            new { CompanyId = companyId, Status = normalizedStatus, Take = take }, cancellationToken: ct))).AsList();

        // The counts come from a separate query without the status filter or the limit, so they
        // cover the company's whole non-deleted queue; SENDING, SENT and CANCELLED rows are not
        // counted.
        var counts = await conn.QuerySingleAsync<(int Parked, int Queued, int Accepted, int Rejected, int Failed)>(new CommandDefinition(@"
SELECT COUNT(*) FILTER (WHERE status = 'PARKED')::int AS Parked,
       COUNT(*) FILTER (WHERE status = 'QUEUED')::int AS Queued,
       COUNT(*) FILTER (WHERE status = 'ACCEPTED')::int AS Accepted,
       COUNT(*) FILTER (WHERE status = 'REJECTED')::int AS Rejected,
       COUNT(*) FILTER (WHERE status = 'FAILED')::int AS Failed
FROM einvoice_queue
WHERE company_id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(new EInvoiceQueueListDto(counts.Parked, counts.Queued, counts.Accepted, counts.Rejected, counts.Failed, rows));
    }

    /// <summary>
    /// Manual endpoint: it refuses with a validation error when the company has e-invoicing turned
    /// off or ValidateSettings returns a message, and only then does it queue the document.
    /// </summary>
    public static async Task<IResult> QueueAsync(Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.EInvoice) is { } forbidden) return forbidden;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled)
            return ApiErrors.Validation("UAE e-invoicing is disabled in Settings > UAE E-Invoicing.");
        if (ValidateSettings(settings) is { } setupError)
            return ApiErrors.Validation(setupError);

        try
        {
            var result = await QueueOutboundAsync(id, db, companyId, userId, settings, ct);
            return Results.Ok(result);
        }
        catch (EInvoiceQueueException ex)
        {
            // EInvoiceQueueException carries a NotFound flag, so a missing document maps to a
            // not-found result and every other rule failure maps to a validation error.
            return ex.NotFound ? ApiErrors.NotFound(ex.Message) : ApiErrors.Validation(ex.Message);
        }
    }

    /// <summary>
    /// Hook for use after a document is submitted: it returns null when the feature is not entitled
    /// or e-invoicing is off, but throws EInvoiceQueueException for a setup error or a document
    /// rule failure, so callers must be ready for that exception.
    /// </summary>
    public static async Task<EInvoiceQueueResultDto?> QueueAfterSubmitIfEnabledAsync(Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (!ent.Has(Feature.EInvoice)) return null;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return null;
        if (ValidateSettings(settings) is { } setupError)
            throw new EInvoiceQueueException(setupError, notFound: false);

        return await QueueOutboundAsync(id, db, companyId, userId, settings, ct);
    }

    /// <summary>
    /// Core queueing step that both entry points share. All checks, the UUID write, the queue
    /// insert and the archive write share one transaction, so a failure at any step rolls back the
    /// UUID assignment as well.
    /// </summary>
    private static async Task<EInvoiceQueueResultDto> QueueOutboundAsync(Guid id,
        NpgsqlDataSource db,
        Guid companyId,
        Guid userId,
        EInvoiceSettingsDto settings,
        CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // Under Serializable, PostgreSQL can abort one of two overlapping transactions with a
        // serialization failure; that surfaces as a database exception, not as
        // EInvoiceQueueException.
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var doc = await LoadDocForQueueAsync(conn, tx, companyId, id, ct, lockRow: true);
        if (doc is null)
            throw new EInvoiceQueueException($"Document {id} not found.", notFound: true);
        if (!SupportedDocTypes.Contains(doc.Header.DocType))
            throw new EInvoiceQueueException($"UAE e-invoicing queue currently supports SI and SR, not {doc.Header.DocType}.", notFound: false);
        // Checks run in a fixed order (existence, document type, SUBMITTED status, at least one
        // line, then ValidateDocumentForPintAe), and only the first failure is reported.
        if (doc.Header.Status != "SUBMITTED")
            throw new EInvoiceQueueException($"{doc.Header.DocNo} is {doc.Header.Status}; only submitted SI/SR documents can be queued.", notFound: false);
        if (doc.Lines.Count == 0)
            throw new EInvoiceQueueException($"{doc.Header.DocNo} has no invoice lines to transmit.", notFound: false);
        if (ValidateDocumentForPintAe(doc) is { } validationError)
            throw new EInvoiceQueueException(validationError, notFound: false);

        // An existing invoice UUID is kept, so queueing the same document again yields the same
        // UUID and therefore the same idempotency key.
        var invoiceUuid = doc.Header.InvoiceUuid ?? Guid.NewGuid();
        if (doc.Header.InvoiceUuid is null)
        {
            await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE doc SET invoice_uuid = @InvoiceUuid, updated_by = @UserId
WHERE id = @DocId AND company_id = @CompanyId",
                new { DocId = id, CompanyId = companyId, UserId = userId, InvoiceUuid = invoiceUuid }, tx, cancellationToken: ct));
        }

        // PARK rows become PARKED and are never selected by DispatchAsync, which reads only mode
        // TRANSMIT; TRANSMIT rows start as QUEUED.
        var mode = ShouldPark(settings) ? "PARK" : "TRANSMIT";
        var status = mode == "PARK" ? "PARKED" : "QUEUED";
        var aspCode = settings.Asp.Code;
        // The header copy carries the resolved UUID, because the loaded document still has a null
        // InvoiceUuid when the UUID was just created.
        var xml = BuildXml(settings, doc with { Header = doc.Header with { InvoiceUuid = invoiceUuid } });
        var hash = Sha256(xml);
        // The "N" format writes each Guid as 32 hex digits without hyphens, so the key is
        // "einvoice:" followed by three such blocks joined by colons, fixed per company, document
        // and UUID.
        var idempotencyKey = $"einvoice:{companyId:N}:{id:N}:{invoiceUuid:N}";

        // At most one non-deleted outbound row per document is expected here; QuerySingleOrDefault
        // throws if more than one matches.
        var existing = await conn.QuerySingleOrDefaultAsync<QueueStored?>(new CommandDefinition(@"
SELECT id AS Id, status AS Status, mode AS Mode, asp_code AS AspCode,
       idempotency_key AS IdempotencyKey, payload_hash AS PayloadHash,
       invoice_uuid AS InvoiceUuid
FROM einvoice_queue
WHERE company_id = @CompanyId AND doc_id = @DocId AND direction = 'OUTBOUND' AND NOT is_deleted",
            new { CompanyId = companyId, DocId = id }, tx, cancellationToken: ct));

        QueueStored stored;
        // An existing row is reused as it stands, so its status, mode, ASP code and key are
        // returned even if settings have changed since it was first queued.
        if (existing is not null)
        {
            stored = existing;
        }
        else
        {
            var queueId = Guid.NewGuid();
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO einvoice_queue
    (id, company_id, doc_id, direction, invoice_uuid, asp_code, mode, status,
     idempotency_key, payload_hash, validation, updated_by)
VALUES
    (@Id, @CompanyId, @DocId, 'OUTBOUND', @InvoiceUuid, @AspCode, @Mode, @Status,
     @IdempotencyKey, @PayloadHash, @Validation::jsonb, @UserId)",
                new
                {
                    Id = queueId,
                    CompanyId = companyId,
                    DocId = id,
                    UserId = userId,
                    InvoiceUuid = invoiceUuid,
                    AspCode = aspCode,
                    Mode = mode,
                    Status = status,
                    IdempotencyKey = idempotencyKey,
                    PayloadHash = hash,
                    Validation = JsonSerializer.Serialize(new
                    {
                        status = "PASS",
                        rule = "PINT_AE_DRAFT",
                        mode
                    }, JsonOpts)
                }, tx, cancellationToken: ct));
            stored = new QueueStored(queueId, status, mode, aspCode, idempotencyKey, hash, invoiceUuid);
        }
        // This is called for both new and reused rows, passing the freshly built XML and hash
        // together with the stored queue id.
        var archive = await EnsureXmlArchiveAsync(conn, tx, companyId, id, userId, stored.Id, xml, hash, ct);

        await tx.CommitAsync(ct);
        // Status, mode and key come from the stored row while the XML text is the freshly built
        // one; the stored payload hash is used unless it is null, in which case the new hash is
        // returned.
        return new EInvoiceQueueResultDto(stored.Id, id, doc.Header.DocNo, doc.Header.DocType, stored.InvoiceUuid,
            stored.Status, stored.Mode, stored.AspCode, stored.IdempotencyKey, stored.PayloadHash ?? hash,
            archive.Id, archive.ContentHash, xml);
    }

    /// <summary>
    /// The id is a queue row id, not a document id; when a row has several XML archives the latest
    /// archived_at wins, and a row with none gives not-found.
    /// </summary>
    public static async Task<IResult> XmlAsync(Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.EInvoice) is { } forbidden) return forbidden;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var xml = await conn.QuerySingleOrDefaultAsync<EInvoiceXmlDto?>(new CommandDefinition(@"
SELECT q.id AS QueueId, a.id AS ArchiveId, a.content_type AS ContentType,
       a.content AS Content, a.content_hash AS ContentHash
FROM einvoice_queue q
JOIN einvoice_archive a ON a.queue_id = q.id AND a.company_id = q.company_id
WHERE q.id = @Id AND q.company_id = @CompanyId
  AND a.artifact_type = 'XML' AND NOT q.is_deleted AND NOT a.is_deleted
ORDER BY a.archived_at DESC, a.id
LIMIT 1",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        return xml is null ? ApiErrors.NotFound($"E-invoice queue {id} XML was not found.") : Results.Ok(xml);
    }

    /// <summary>
    /// Dispatch refuses outright when e-invoicing is off, settings fail validation or park mode is
    /// active, so no queued row is touched in those cases.
    /// </summary>
    public static async Task<IResult> DispatchAsync(EInvoiceDispatchRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.EInvoice) is { } forbidden) return forbidden;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The batch size defaults to 25 and is clamped to 1..100.
        var take = Math.Clamp(req?.Limit ?? 25, 1, 100);

        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled)
            return ApiErrors.Validation("UAE e-invoicing is disabled in Settings > UAE E-Invoicing.");
        if (ValidateSettings(settings) is { } setupError)
            return ApiErrors.Validation(setupError);
        if (ShouldPark(settings))
            return ApiErrors.Validation("Park mode is active; turn it off and confirm the go-live date before ASP dispatch.");

        var connector = CreateConnector(settings);
        // The LATERAL subquery picks the latest XML archive per queue row; because it is an inner
        // join, a row without an XML archive is never dispatched. FAILED rows wait until
        // next_attempt_at has passed, and the oldest updates go first.
        var queued = (await conn.QueryAsync<DispatchQueueRow>(new CommandDefinition(@"
SELECT q.id AS QueueId, q.doc_id AS DocId, d.doc_no AS DocNo,
       q.invoice_uuid AS InvoiceUuid, q.asp_code AS AspCode,
       q.idempotency_key AS IdempotencyKey, q.attempts AS Attempts,
       a.content AS Xml, a.content_hash AS XmlHash
FROM einvoice_queue q
JOIN doc d ON d.id = q.doc_id AND d.company_id = q.company_id
JOIN LATERAL (
    SELECT content, content_hash
    FROM einvoice_archive
    WHERE company_id = q.company_id AND queue_id = q.id
      AND artifact_type = 'XML' AND NOT is_deleted
    ORDER BY archived_at DESC, id
    LIMIT 1
) a ON true
WHERE q.company_id = @CompanyId
  AND q.direction = 'OUTBOUND'
  AND q.mode = 'TRANSMIT'
  AND q.status IN ('QUEUED','FAILED')
  AND (q.next_attempt_at IS NULL OR q.next_attempt_at <= now())
  AND NOT q.is_deleted
ORDER BY q.updated_at, q.id
LIMIT @Take",
            new { CompanyId = companyId, Take = take }, cancellationToken: ct))).AsList();

        var rows = new List<EInvoiceDispatchRowDto>();
        foreach (var row in queued)
        {
            // The claiming UPDATE repeats the status and backoff conditions, so a row another
            // dispatch has already claimed since the batch read matches nothing and returns no
            // attempts.
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            var locked = await conn.QuerySingleOrDefaultAsync<DispatchLockRow?>(new CommandDefinition(@"
UPDATE einvoice_queue
SET status = 'SENDING',
    attempts = attempts + 1,
    error_text = NULL,
    next_attempt_at = NULL,
    updated_by = @UserId
WHERE id = @QueueId AND company_id = @CompanyId
  AND status IN ('QUEUED','FAILED')
  AND (next_attempt_at IS NULL OR next_attempt_at <= now())
  AND NOT is_deleted
RETURNING attempts AS Attempts",
                new { CompanyId = companyId, row.QueueId, UserId = userId }, tx, cancellationToken: ct));
            // A row that is no longer claimable is skipped without counting toward the response.
            if (locked is null)
            {
                await tx.RollbackAsync(ct);
                continue;
            }

            var request = new AspSubmitRequest(row.QueueId, row.DocId, row.DocNo, row.InvoiceUuid,
                row.AspCode, row.IdempotencyKey, row.XmlHash, row.Xml);
            // The request is archived and committed before the connector is called, so a record of
            // what was sent exists even if the call never returns.
            await EnsureArtifactArchiveAsync(conn, tx, companyId, row.DocId, userId, row.QueueId,
                "ASP_REQUEST", "application/json", JsonSerializer.Serialize(request, JsonOpts), providerMessageId: null, ct: ct);
            // After this commit the row is visible as SENDING, and the provider call runs outside
            // any transaction.
            await tx.CommitAsync(ct);

            try
            {
                AspSubmitResult submit;
                try
                {
                    // Connector exceptions become a FAILED result, except when the request token
                    // has been cancelled; then the exception reaches the outer catch, which resets
                    // the row.
                    submit = await connector.SubmitAsync(request, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    submit = AspSubmitResult.AsFailed("ASP dispatch failed: " + ex.Message);
                }

                await using var finalTx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
                var responseJson = JsonSerializer.Serialize(submit, JsonOpts);
                // An accepted submission is archived as MLR; a rejected or failed one as
                // ASP_RESPONSE.
                await EnsureArtifactArchiveAsync(conn, finalTx, companyId, row.DocId, userId, row.QueueId,
                    submit.Accepted ? "MLR" : "ASP_RESPONSE",
                    "application/json",
                    responseJson,
                    submit.ProviderMessageId,
                    ct: ct);

                // Accepted takes precedence over Rejected, and a result that is neither is
                // recorded as FAILED.
                var status = submit.Accepted ? "ACCEPTED" : submit.Rejected ? "REJECTED" : "FAILED";
                // The retry delay grows linearly with attempts: a third failed attempt sets
                // next_attempt_at to now plus 15 minutes. submitted_at is set only once, and the
                // status = 'SENDING' guard keeps this update from overwriting a row that has
                // already left that state.
                await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE einvoice_queue
SET status = @Status,
    error_text = @ErrorText,
    submitted_at = COALESCE(submitted_at, now()),
    accepted_at = CASE WHEN @Status = 'ACCEPTED' THEN now() ELSE accepted_at END,
    rejected_at = CASE WHEN @Status = 'REJECTED' THEN now() ELSE rejected_at END,
    next_attempt_at = CASE WHEN @Status = 'FAILED' THEN now() + (@Attempts * interval '5 minutes') ELSE NULL END,
    updated_by = @UserId
WHERE id = @QueueId AND company_id = @CompanyId AND status = 'SENDING'",
                    new
                    {
                        CompanyId = companyId,
                        row.QueueId,
                        Status = status,
                        ErrorText = submit.ErrorText,
                        locked.Attempts,
                        UserId = userId
                    }, finalTx, cancellationToken: ct));
                await finalTx.CommitAsync(ct);
                rows.Add(new EInvoiceDispatchRowDto(row.QueueId, row.DocId, row.DocNo, status,
                    submit.ProviderMessageId ?? "", submit.ErrorText, locked.Attempts));
            }
            catch
            {
                // A claimed row whose result was not recorded goes back to FAILED so a later
                // dispatch picks it up again with the same idempotency key.
                await using var resetConn = await db.OpenConnectionAsync(CancellationToken.None);
                // A new connection and CancellationToken.None are used so that the reset still
                // runs when the request was cancelled or the loop's connection has failed; it
                // applies the same attempts times 5 minutes delay.
                await resetConn.ExecuteAsync(new CommandDefinition(@"
UPDATE einvoice_queue
SET status = 'FAILED',
    next_attempt_at = now() + (@Attempts * interval '5 minutes'),
    updated_by = @UserId
WHERE id = @QueueId AND company_id = @CompanyId AND status = 'SENDING'",
                    new { CompanyId = companyId, row.QueueId, locked.Attempts, UserId = userId },
                    cancellationToken: CancellationToken.None));
                // Rethrowing stops the batch: rows already finished stay committed, and later rows
                // in the batch are left for a future dispatch.
                throw;
            }
        }

        // The totals count only rows this call claimed and finished, so rows skipped during
        // claiming do not appear.
        return Results.Ok(new EInvoiceDispatchResultDto(rows.Count, rows.Count(r => r.Status == "ACCEPTED"),
            rows.Count(r => r.Status == "REJECTED"), rows.Count(r => r.Status == "FAILED"), rows));
    }

    /// <summary>
    /// Imports a supplier's e-invoice XML (the route e-invoices/inbound) as a draft purchase invoice with an
    /// INBOUND queue row and an archive copy, through ReceiveSupplierInvoice (EInvoiceApi.Inbound.cs).
    /// </summary>
    public static Task<IResult> ImportInboundAsync(EInvoiceInboundImportRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct) => ReceiveSupplierInvoice(db, scope, ent, req, ct);
}
