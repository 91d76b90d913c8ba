/*
 * Serves the Sync HTTP endpoints for a company's devices. Devices register, then pull pages of
 * changes from change_log; each change carries a JSON snapshot of the current row. Devices
 * acknowledge how far they have read, and clients can list outbox receipts, view a status summary,
 * and list or resolve sync conflicts. Each of the seven handlers defined below first applies the
 * Sync feature gate, then scopes every query to the company from RequestScope. ChangesAsync
 * snapshots rows through TrySnapshotAsync, IsSafeSyncedTableAsync and QuoteIdent, and it shares
 * AckDeviceAsync with AckAsync. The table-check cache is static and shared by all requests.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class SyncApi
{
    /// <summary>
    /// One change_log entry. RowId is read as text so ids that are not GUIDs can be skipped in
    /// ChangesAsync instead of failing the mapping.
    /// </summary>
    private sealed record LogRow(long ChangeId, string TableName, string RowId, string Op, DateTime At);
    /// <summary>
    /// The current row_version of a synced row, plus the whole row serialized by to_jsonb and read
    /// as text.
    /// </summary>
    private sealed record RowSnapshot(long RowVersion, string Json);

    /// <summary>
    /// ChangesAsync clamps the page size to 1..MaxLimit, so a limit of 0 becomes 1 and 5000 becomes
    /// 1000.
    /// </summary>
    private const int DefaultLimit = 250;
    private const int MaxLimit = 1000;
    /// <summary>
    /// Case-insensitive, so "queued" and "QUEUED" both match.
    /// </summary>
    private static readonly HashSet<string> ReceiptStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "QUEUED",
        "POSTED",
        "REJECTED",
    };
    /// <summary>
    /// Caches, per exact table name, whether the table passed the column check in
    /// IsSafeSyncedTableAsync. Negative answers are cached too. Entries are never removed, so the
    /// answer stays fixed for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> TableSafety = new(StringComparer.Ordinal);

    /// <summary>
    /// Two routes share the path sync/outbox-receipts and are told apart by HTTP verb. The
    /// {id:guid} constraint keeps non-GUID ids from reaching ResolveConflictAsync.
    /// </summary>
    public static void MapTalroriaSync(this IEndpointRouteBuilder api)
    {
        api.MapGet("sync/changes", ChangesAsync);
        api.MapPost("sync/devices", RegisterDeviceAsync);
        api.MapPost("sync/ack", AckAsync);
        api.MapGet("sync/outbox-receipts", ReceiptsAsync);
        api.MapGet("sync/outbox-summary", OutboxSummaryAsync);
        api.MapGet("sync/conflicts", ConflictsAsync);
        api.MapPost("sync/conflicts/{id:guid}/resolve", ResolveConflictAsync);
        api.MapPost("sync/outbox-receipts", SaveReceiptAsync);
    }

    /// <summary>
    /// Upserts a device by (company, key). Registering again refreshes the name and platform,
    /// revives a soft-deleted row and keeps last_pull_version, so the device can resume from its
    /// stored cursor.
    /// </summary>
    public static async Task<IResult> RegisterDeviceAsync(SyncRegisterDeviceRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;
        if (req == null) return ApiErrors.Validation("body is required.");
        // The key is trimmed before validation, so " device-01 " is stored as "device-01".
        var deviceKey = Normalize(req.DeviceKey);
        if (!ValidDeviceKey(deviceKey)) return ApiErrors.Validation("deviceKey must be 8-80 url-safe characters.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The conflict target makes repeated registration idempotent. Display name and platform
        // are trimmed and cut to 80 and 40 characters by Trim. RETURNING hands back the stored
        // cursor along with the row.
        var saved = await conn.QuerySingleAsync<SyncDeviceDto>(new CommandDefinition(
            @"INSERT INTO sync_device (company_id, device_key, display_name, platform, last_seen_at, updated_by)
VALUES (@CompanyId, @DeviceKey, @DisplayName, @Platform, now(), @UserId)
ON CONFLICT (company_id, device_key) DO UPDATE
SET display_name = EXCLUDED.display_name,
    platform = EXCLUDED.platform,
    last_seen_at = now(),
    updated_by = EXCLUDED.updated_by,
    is_deleted = false
RETURNING device_key AS DeviceKey, display_name AS DisplayName, platform AS Platform,
          last_pull_version AS LastPullVersion, last_seen_at AS LastSeenAt",
            new
            {
                CompanyId = companyId,
                DeviceKey = deviceKey,
                DisplayName = Trim(req.DisplayName, 80),
                Platform = Trim(req.Platform, 40),
                UserId = userId,
            }, cancellationToken: ct));
        // The audit entity id is null because devices are identified here by their string key, not
        // a GUID.
        await audit.WriteAsync("sync.device.register", "sync_device", null, saved, ct);
        return Results.Ok(saved);
    }

    /// <summary>
    /// Cursor-paged pull. It returns changes with change_log id greater than since, in id order,
    /// together with the next cursor and a hasMore flag.
    /// </summary>
    public static async Task<IResult> ChangesAsync(long? since, int? limit, string? deviceKey, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // A missing or negative since starts from the beginning (0).
        var cursor = Math.Max(0, since ?? 0);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Asks for one row more than take so hasMore can be known without a separate count query.
        var logs = (await conn.QueryAsync<LogRow>(new CommandDefinition(
            @"SELECT id AS ChangeId, table_name AS TableName, row_id::text AS RowId, op AS Op, at AS At
FROM change_log
WHERE id > @Since
  AND table_name NOT IN (
    -- local-only tables: sync/licensing bookkeeping + per-node logs never propagate.
    -- Kept in lock-step with 0050-sync-capture-fix.sql (which withholds capture from
    -- exactly these), so a row that is captured is a row that is meant to sync.
    'audit_log', 'license_cache', 'sync_conflict',
    'sync_device', 'sync_outbox_receipt', 'project_readiness_item',
    'device', 'seat_lease', 'error_log', 'backup_run',
    -- Talroria Garage import staging (TASK-1010a, 9009): per-node working rows with customer data, stamp-only.
    'garage_import_row')
ORDER BY id
LIMIT @TakePlusOne",
            new { Since = cursor, TakePlusOne = take + 1 },
            cancellationToken: ct))).ToList();
        // Example: take = 250 and 251 rows come back, so hasMore is true and the 251st row is
        // dropped. It is read again on the next page.
        var hasMore = logs.Count > take;
        if (hasMore) logs.RemoveAt(logs.Count - 1);

        var changes = new List<SyncChangeDto>(logs.Count);
        foreach (var log in logs)
        {
            // Non-GUID row ids are skipped, but they still count toward the cursor, because
            // nextCursor is taken from logs rather than from changes.
            if (!Guid.TryParse(log.RowId, out var rowId)) continue;
            var (include, rowVersion, data) = await TrySnapshotAsync(conn, companyId, log.TableName, rowId, ct);
            // A change is left out when its table fails the column check or its row is not found
            // for this company. The cursor still moves past it.
            if (!include) continue;
            changes.Add(new SyncChangeDto(log.ChangeId, log.TableName, log.RowId, log.Op, log.At, rowVersion, data));
        }

        // Example: since = 40 and logs 41..45 are all filtered out. changes is empty, but
        // nextCursor is 45, so the client does not fetch them again. An empty page keeps the
        // incoming cursor.
        var nextCursor = logs.Count > 0 ? logs[^1].ChangeId : cursor;

        // Passing deviceKey records the pull as an acknowledgement, with a null user. An invalid
        // key is ignored silently inside AckDeviceAsync.
        if (!string.IsNullOrWhiteSpace(deviceKey))
            await AckDeviceAsync(conn, companyId, Normalize(deviceKey), nextCursor, null, ct);

        return Results.Ok(new SyncPullResponse(nextCursor, hasMore, changes.ToArray()));
    }

    /// <summary>
    /// Explicit acknowledgement. Because of the GREATEST in AckDeviceAsync, a lower cursor never
    /// moves a device backwards. The response echoes the requested cursor, which may be lower than
    /// the one stored.
    /// </summary>
    public static async Task<IResult> AckAsync(SyncAckRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;
        if (req == null) return ApiErrors.Validation("body is required.");
        var deviceKey = Normalize(req.DeviceKey);
        if (!ValidDeviceKey(deviceKey)) return ApiErrors.Validation("deviceKey must be 8-80 url-safe characters.");
        if (req.Cursor < 0) return ApiErrors.Validation("cursor cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await AckDeviceAsync(conn, companyId, deviceKey, req.Cursor, userId, ct);
        return Results.Ok(new { ok = true, cursor = req.Cursor });
    }

    /// <summary>
    /// A missing or blank deviceKey normalizes to "", which the SQL treats as "all devices".
    /// Returns at most the 500 most recently updated receipts.
    /// </summary>
    public static async Task<IResult> ReceiptsAsync(string? deviceKey, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<SyncOutboxReceiptDto>(new CommandDefinition(
            @"SELECT device_key AS DeviceKey, idempotency_key AS IdempotencyKey,
       endpoint AS Endpoint, status AS Status,
       result_entity AS ResultEntity, COALESCE(result_entity_id::text, '') AS ResultEntityId,
       payload_hash AS PayloadHash,
       completed_at AS CompletedAt, attempt_count AS AttemptCount,
       last_attempt_at AS LastAttemptAt, next_retry_at AS NextRetryAt,
       last_error AS LastError
FROM sync_outbox_receipt
WHERE company_id = @CompanyId AND NOT is_deleted
  AND (@DeviceKey = '' OR device_key = @DeviceKey)
ORDER BY updated_at DESC
LIMIT 500",
            new { CompanyId = companyId, DeviceKey = Normalize(deviceKey) },
            cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Each of the three CTEs aggregates to exactly one row, so the cross join yields one summary
    /// row. Due counts queued receipts whose next_retry_at, or updated_at when that is null, has
    /// passed. Active devices are those seen in the last 15 minutes. OldestDeviceCursor is the
    /// lowest last_pull_version, which is how far the slowest device has read.
    /// </summary>
    public static async Task<IResult> OutboxSummaryAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var summary = await conn.QuerySingleAsync<SyncOutboxSummaryDto>(new CommandDefinition(
            @"WITH receipt_summary AS (
  SELECT COUNT(*) FILTER (WHERE status = 'QUEUED') AS Queued,
         COUNT(*) FILTER (WHERE status = 'QUEUED' AND COALESCE(next_retry_at, updated_at) <= now()) AS Due,
         COUNT(*) FILTER (WHERE status = 'POSTED') AS Posted,
         COUNT(*) FILTER (WHERE status = 'REJECTED') AS Rejected,
         MIN(updated_at) FILTER (WHERE status = 'QUEUED') AS OldestQueuedAt,
         MIN(next_retry_at) FILTER (WHERE status = 'QUEUED' AND next_retry_at IS NOT NULL) AS NextRetryAt
  FROM sync_outbox_receipt
  WHERE company_id = @CompanyId AND NOT is_deleted
),
device_summary AS (
  SELECT COUNT(*) AS DeviceCount,
         COUNT(*) FILTER (WHERE last_seen_at >= now() - interval '15 minutes') AS ActiveDevices,
         MIN(last_pull_version) AS OldestDeviceCursor,
         MAX(last_seen_at) AS LastDeviceSeenAt
  FROM sync_device
  WHERE company_id = @CompanyId AND NOT is_deleted
),
conflict_summary AS (
  SELECT COUNT(*) AS OpenConflicts
  FROM sync_conflict
  WHERE NOT resolved AND NOT is_deleted
    AND (winner->>'company_id' = @CompanyIdText OR loser->>'company_id' = @CompanyIdText)
)
SELECT r.Queued, r.Due, r.Posted, r.Rejected, c.OpenConflicts, r.OldestQueuedAt, r.NextRetryAt,
       d.DeviceCount, d.ActiveDevices, d.OldestDeviceCursor, d.LastDeviceSeenAt
FROM receipt_summary r CROSS JOIN device_summary d CROSS JOIN conflict_summary c",
            new { CompanyId = companyId, CompanyIdText = companyId.ToString() }, cancellationToken: ct));
        return Results.Ok(summary);
    }

    /// <summary>
    /// includeResolved defaults to false, and the limit to 100, clamped to 1..500. Conflicts belong
    /// to the company when the company_id inside either winner or loser JSON matches as text.
    /// Ordering by resolved puts unresolved (false) rows first.
    /// </summary>
    public static async Task<IResult> ConflictsAsync(bool? includeResolved, int? limit, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var take = Math.Clamp(limit ?? 100, 1, 500);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<SyncConflictDto>(new CommandDefinition(
            @"SELECT id AS Id, table_name AS TableName, row_id::text AS RowId,
       winner::text AS Winner, loser::text AS Loser,
       resolved AS Resolved, updated_at AS UpdatedAt, resolved_at AS ResolvedAt
FROM sync_conflict
WHERE NOT is_deleted
  AND (@IncludeResolved OR NOT resolved)
  AND (winner->>'company_id' = @CompanyIdText OR loser->>'company_id' = @CompanyIdText)
ORDER BY resolved, updated_at DESC
LIMIT @Take",
            new
            {
                IncludeResolved = includeResolved == true,
                CompanyIdText = companyId.ToString(),
                Take = take,
            }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// A single UPDATE both authorizes and resolves. A conflict that is soft-deleted, missing or
    /// belongs to another company updates nothing and yields 404. Resolving again keeps the first
    /// resolved_at through COALESCE but records the new resolver.
    /// </summary>
    public static async Task<IResult> ResolveConflictAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Sync);
        if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<SyncConflictDto>(new CommandDefinition(
            @"UPDATE sync_conflict
SET resolved = true,
    resolved_by = @UserId,
    resolved_at = COALESCE(resolved_at, now()),
    updated_by = @UserId,
    is_deleted = false
WHERE id = @Id
  AND NOT is_deleted
  AND (winner->>'company_id' = @CompanyIdText OR loser->>'company_id' = @CompanyIdText)
RETURNING id AS Id, table_name AS TableName, row_id::text AS RowId,
          winner::text AS Winner, loser::text AS Loser,
          resolved AS Resolved, updated_at AS UpdatedAt, resolved_at AS ResolvedAt",
            new
            {
                Id = id,
                UserId = userId,
                CompanyIdText = companyId.ToString(),
            }, cancellationToken: ct));
        if (row == null) return ApiErrors.NotFound("sync conflict not found.");
        await audit.WriteAsync("sync.conflict.resolve", "sync_conflict", row.Id, row, ct);
        return Results.Ok(row);
    }

    /// <summary>
    /// Fetches the live receipt for a company and idempotency key, or null if there is none.
    /// QuerySingleOrDefault throws if more than one row matches.
    /// </summary>
    private static async Task<SyncOutboxReceiptDto?> LoadOutboxReceiptAsync(NpgsqlConnection conn, Guid companyId, string idempotencyKey, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<SyncOutboxReceiptDto>(new CommandDefinition(
            @"SELECT device_key AS DeviceKey, idempotency_key AS IdempotencyKey,
       endpoint AS Endpoint, status AS Status,
       result_entity AS ResultEntity, COALESCE(result_entity_id::text, '') AS ResultEntityId,
       payload_hash AS PayloadHash,
       completed_at AS CompletedAt, attempt_count AS AttemptCount,
       last_attempt_at AS LastAttemptAt, next_retry_at AS NextRetryAt,
       last_error AS LastError
FROM sync_outbox_receipt
WHERE company_id = @CompanyId
  AND idempotency_key = @IdempotencyKey
  AND NOT is_deleted",
            new { CompanyId = companyId, IdempotencyKey = idempotencyKey },
            cancellationToken: ct));

    /// <summary>
    /// Returns Include = false when the change should be dropped. Otherwise it returns the row
    /// version and the row as JSON; Data is null if the JSON could not be parsed.
    /// </summary>
    private static async Task<(bool Include, long? RowVersion, JsonElement? Data)> TrySnapshotAsync(
        NpgsqlConnection conn, Guid companyId, string tableName, Guid rowId, CancellationToken ct)
    {
        // The table name comes from change_log and is interpolated into SQL. It is used only after
        // it is confirmed as a public table with id, row_version and company_id columns.
        if (!await IsSafeSyncedTableAsync(conn, tableName, ct))
            return (false, null, null);

        var quoted = QuoteIdent(tableName);
        // Rows with a null company_id match every company, so they are sent to all tenants.
        var sql = $@"SELECT row_version AS RowVersion, to_jsonb(t)::text AS Json
FROM {quoted} t
WHERE id = @RowId
  AND (company_id = @CompanyId OR company_id IS NULL)
LIMIT 1";
        var row = await conn.QuerySingleOrDefaultAsync<RowSnapshot>(new CommandDefinition(
            sql, new { CompanyId = companyId, RowId = rowId }, cancellationToken: ct));
        if (row == null) return (false, null, null);

        try
        {
            // Clone is required because the JsonDocument is disposed when this block exits, and
            // the element would otherwise point at freed memory.
            using var doc = JsonDocument.Parse(row.Json);
            return (true, row.RowVersion, doc.RootElement.Clone());
        }
        catch (JsonException)
        {
            // Unparseable JSON still yields a change, with a null payload, so the client learns
            // the row version.
            return (true, row.RowVersion, null);
        }
    }

    /// <summary>
    /// The first call for a name queries the catalog, and later calls use TableSafety. Two
    /// concurrent first calls may both query, but they store the same answer.
    /// </summary>
    private static async Task<bool> IsSafeSyncedTableAsync(NpgsqlConnection conn, string tableName, CancellationToken ct)
    {
        if (TableSafety.TryGetValue(tableName, out var cached))
            return cached;

        // Self-joins information_schema.columns three times. The result is true only if the one
        // public table has all of id, row_version and company_id.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            @"SELECT EXISTS (
  SELECT 1
  FROM information_schema.columns c_id
  JOIN information_schema.columns c_rv ON c_rv.table_schema = c_id.table_schema
                                    AND c_rv.table_name = c_id.table_name
                                    AND c_rv.column_name = 'row_version'
  JOIN information_schema.columns c_co ON c_co.table_schema = c_id.table_schema
                                    AND c_co.table_name = c_id.table_name
                                    AND c_co.column_name = 'company_id'
  WHERE c_id.table_schema = 'public'
    AND c_id.table_name = @TableName
    AND c_id.column_name = 'id')",
            new { TableName = tableName },
            cancellationToken: ct));
        TableSafety[tableName] = exists;
        return exists;
    }

    /// <summary>
    /// Creates the device row if needed and raises last_pull_version. It never lowers it: a stored
    /// 90 acked with 70 stays 90. The call also revives a soft-deleted device.
    /// </summary>
    private static async Task AckDeviceAsync(NpgsqlConnection conn, Guid companyId, string deviceKey, long cursor, Guid? userId, CancellationToken ct)
    {
        if (!ValidDeviceKey(deviceKey)) return;
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO sync_device (company_id, device_key, last_pull_version, last_seen_at, updated_by)
VALUES (@CompanyId, @DeviceKey, @Cursor, now(), @UserId)
ON CONFLICT (company_id, device_key) DO UPDATE
SET last_pull_version = GREATEST(sync_device.last_pull_version, EXCLUDED.last_pull_version),
    last_seen_at = now(),
    updated_by = EXCLUDED.updated_by,
    is_deleted = false",
            new { CompanyId = companyId, DeviceKey = deviceKey, Cursor = cursor, UserId = userId }, cancellationToken: ct));
    }

    /// <summary>
    /// Double-quotes an identifier and doubles any embedded quote, so my"tab becomes "my""tab".
    /// </summary>
    private static string QuoteIdent(string ident) => '"' + ident.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';

    /// <summary>
    /// Accepts 8 to 80 characters drawn only from ASCII letters, digits, '-', '.' and '_'.
    /// </summary>
    private static bool ValidDeviceKey(string value) =>
        value.Length is >= 8 and <= 80 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Same alphabet as device keys, 12 to 120 characters.
    /// </summary>
    private static bool ValidIdempotencyKey(string value) =>
        value.Length is >= 12 and <= 120 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Same alphabet, 12 to 160 characters.
    /// </summary>
    private static bool ValidPayloadHash(string value) =>
        value.Length is >= 12 and <= 160 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Null becomes "", so callers never handle null after this.
    /// </summary>
    private static string Normalize(string? value) => (value ?? "").Trim();

    /// <summary>
    /// Normalizes first, then cuts to max characters: "  abcdef " with max 3 gives "abc".
    /// </summary>
    private static string Trim(string? value, int max)
    {
        var normalized = Normalize(value);
        return normalized.Length > max ? normalized[..max] : normalized;
    }
}
