/*
 * Loads and saves the relay on/off switch as a small JSON document in the global app_setting row
 * under one key, using Dapper over an Npgsql connection opened per call. SaveAsync upserts the
 * row, and LoadAsync reads it back with its update time, treating a missing or soft-deleted row as
 * no setting.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Relay;

/// <summary>
/// Persistence for the global relay enabled switch. Lives in <c>app_setting</c> (company_id IS NULL)
/// so it survives edge restarts.
/// </summary>
public static class EdgeRelaySettingsStore
{
    public const string SettingKey = "relay.settings";

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serialised with web defaults, so the JSON property is camel-cased as "enabled".
    /// </summary>
    private sealed record StoredValue(bool Enabled);

    public sealed record Row(bool Enabled, DateTimeOffset UpdatedAt);

    public static async Task<Row?> LoadAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<(string Value, DateTimeOffset UpdatedAt)?>(
            new CommandDefinition(
                """
                SELECT value::text AS "Value", updated_at AS "UpdatedAt"
                FROM app_setting
                WHERE company_id IS NULL AND key = @Key AND NOT is_deleted
                """,
                new { Key = SettingKey },
                cancellationToken: ct));
        // Null here means no matching row, or the row is soft-deleted.
        if (row is null) return null;
        var stored = JsonSerializer.Deserialize<StoredValue>(row.Value.Value, JsonOpts);
        // A stored JSON null deserialises to null and is reported as no setting.
        return stored is null ? null : new Row(stored.Enabled, row.Value.UpdatedAt);
    }

    public static async Task SaveAsync(NpgsqlDataSource db, bool enabled, Guid userId, CancellationToken ct)
    {
        var value = JsonSerializer.Serialize(new StoredValue(enabled), JsonOpts);
        await using var conn = await db.OpenConnectionAsync(ct);
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO app_setting (company_id, key, value, updated_by)
                VALUES (NULL, @Key, @Value::jsonb, @UserId)
                ON CONFLICT (company_id, key) DO UPDATE
                SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
                """,
                new { Key = SettingKey, Value = value, UserId = userId },
                cancellationToken: ct));
    }
}
