/*
 * Records what a device reports about one offline write. The request is validated field by field
 * first, and a reused idempotency key with a different payload hash is refused. The receipt is
 * then inserted, or updated in place only while the stored row is still QUEUED. The answer is
 * always the row as read back after the write, so a device repeating a final receipt gets the
 * first stored version.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class SyncApi
{
    /// <summary>
    /// POST sync/outbox-receipts: a device reports what became of one write it queued offline, keyed by its
    /// idempotency key. A new key is recorded; a known key that is still QUEUED takes the new status and
    /// retry figures; a POSTED or REJECTED receipt is final and stays as it is. The same key with another
    /// payload hash is refused.
    /// </summary>
    public static async Task<IResult> SaveReceiptAsync(SyncOutboxReceiptRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // The Sync feature gate is checked before the body, so a company without the feature is
        // refused even for an empty request.
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;
        if (req == null) return ApiErrors.Validation("body is required.");
        var deviceKey = Normalize(req.DeviceKey);
        if (!ValidDeviceKey(deviceKey)) return ApiErrors.Validation("deviceKey must be 8-80 url-safe characters.");
        var idempotencyKey = Normalize(req.IdempotencyKey);
        if (!ValidIdempotencyKey(idempotencyKey))
            return ApiErrors.Validation("idempotencyKey must be 12-120 url-safe characters.");
        // Uppercasing lets "posted" or "Queued" pass the status list check.
        var status = Normalize(req.Status).ToUpperInvariant();
        if (!ReceiptStatuses.Contains(status)) return ApiErrors.Validation("status must be QUEUED, POSTED or REJECTED.");
        var endpoint = Trim(req.Endpoint, 200);
        if (endpoint.Length == 0) return ApiErrors.Validation("endpoint is required.");
        // A payload hash is optional. An empty one skips both the format check and the reuse check
        // below.
        var payloadHash = Normalize(req.PayloadHash);
        if (payloadHash.Length > 0 && !ValidPayloadHash(payloadHash))
            return ApiErrors.Validation("payloadHash must be 12-160 url-safe characters.");
        Guid? resultEntityId = null;
        if (!string.IsNullOrWhiteSpace(req.ResultEntityId))
        {
            if (!Guid.TryParse(req.ResultEntityId, out var parsed)) return ApiErrors.Validation("resultEntityId must be a GUID.");
            resultEntityId = parsed;
        }
        // Zero attempts is accepted; only a negative count is refused.
        if (req.AttemptCount < 0) return ApiErrors.Validation("attemptCount cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The reuse conflict needs both hashes non-empty and different. If either is empty the
        // write goes ahead, and the stored hash is kept or filled by the CASE in the update.
        var existing = await LoadOutboxReceiptAsync(conn, companyId, idempotencyKey, ct);
        if (existing is not null && payloadHash.Length > 0 && existing.PayloadHash.Length > 0
            && !string.Equals(existing.PayloadHash, payloadHash, StringComparison.Ordinal))
            return ApiErrors.Conflict("IDEMPOTENCY_KEY_REUSED",
                "This idempotency key was already used for a different payload.");

        // completed_at stays NULL for QUEUED and is set to now() otherwise. On a conflict,
        // attempt_count keeps the larger value: stored 3 and reported 2 stays 3. An empty stored
        // hash takes the new one, and is_deleted is reset. The WHERE on QUEUED skips the update
        // silently for a POSTED or REJECTED row, without an error.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO sync_outbox_receipt
    (company_id, device_key, idempotency_key, endpoint, status, result_entity, result_entity_id, payload_hash,
     completed_at, attempt_count, last_attempt_at, next_retry_at, last_error, updated_by, received_at)
VALUES
    (@CompanyId, @DeviceKey, @IdempotencyKey, @Endpoint, @Status, @ResultEntity, @ResultEntityId, @PayloadHash,
     CASE WHEN @Status = 'QUEUED' THEN NULL ELSE now() END, @AttemptCount, @LastAttemptAt, @NextRetryAt, @LastError, @UserId, now())
ON CONFLICT (company_id, idempotency_key) DO UPDATE
SET status = EXCLUDED.status,
    result_entity = EXCLUDED.result_entity,
    result_entity_id = EXCLUDED.result_entity_id,
    payload_hash = CASE WHEN sync_outbox_receipt.payload_hash = '' THEN EXCLUDED.payload_hash ELSE sync_outbox_receipt.payload_hash END,
    completed_at = EXCLUDED.completed_at,
    attempt_count = GREATEST(sync_outbox_receipt.attempt_count, EXCLUDED.attempt_count),
    last_attempt_at = EXCLUDED.last_attempt_at,
    next_retry_at = EXCLUDED.next_retry_at,
    last_error = EXCLUDED.last_error,
    updated_by = EXCLUDED.updated_by,
    updated_at = now(),
    received_at = now(),
    is_deleted = false
WHERE sync_outbox_receipt.status = 'QUEUED'",
            new
            {
                CompanyId = companyId,
                DeviceKey = deviceKey,
                IdempotencyKey = idempotencyKey,
                Endpoint = endpoint,
                Status = status,
                ResultEntity = Trim(req.ResultEntity, 80),
                ResultEntityId = resultEntityId,
                PayloadHash = payloadHash,
                req.AttemptCount,
                LastAttemptAt = req.LastAttemptAt?.ToUniversalTime(),
                NextRetryAt = req.NextRetryAt?.ToUniversalTime(),
                LastError = Trim(req.LastError, 2000),
                UserId = userId,
            }, cancellationToken: ct));
        // The row is re-read, so the reply shows what is stored rather than what was sent.
        return Results.Ok(await LoadOutboxReceiptAsync(conn, companyId, idempotencyKey, ct));
    }
}
