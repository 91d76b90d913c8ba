using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Licensing;

/// <summary>
/// A stable per-PC identity for licence assignment. The first call generates a fresh
/// fingerprint and persists it in the control DB (app_setting, company NULL — not
/// tenant data); every later call returns the same one.
/// </summary>
public static class DeviceFingerprintStore
{
    public const string SettingKey = "license.device_fingerprint";
    static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>Returns the stored fingerprint, creating and persisting one if absent.</summary>
    public static async Task<string> LoadOrCreateAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        string? raw = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            """
            SELECT value::text AS "Value"
            FROM app_setting
            WHERE company_id IS NULL AND key = @Key AND NOT is_deleted
            """, new { Key = SettingKey }, cancellationToken: ct));
        // A stored value with an empty or missing fingerprint falls through and is replaced.
        if (raw is not null)
        {
            var stored = JsonSerializer.Deserialize<StoredValue>(raw, JsonOpts);
            if (stored?.Fingerprint is { Length: > 0 } fp) return fp;
        }

        // The "N" format gives 32 hex digits with no dashes.
        string fingerprint = $"pc-{Guid.NewGuid():N}";
        string value = JsonSerializer.Serialize(new StoredValue(fingerprint), JsonOpts);
        // The upsert also revives a soft-deleted row and overwrites an unusable value under the
        // same key.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value)
            VALUES (NULL, @Key, @Value::jsonb)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false
            """, new { Key = SettingKey, Value = value }, cancellationToken: ct));
        return fingerprint;
    }

    private sealed record StoredValue(string Fingerprint);
}
