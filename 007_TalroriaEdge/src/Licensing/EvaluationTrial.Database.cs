/*
 * Stores the evaluation marker as a JSON value in the app_setting row that has no company, reading
 * it back into a Marker and upserting it.
 */
using Dapper;
using Npgsql;
using System.Text.Json;

namespace Talroria.Edge.Licensing;

public sealed partial class EvaluationTrial
{
    /// <summary>
    /// Shape of the stored JSON value; the Web serializer defaults write its properties
    /// camel-cased.
    /// </summary>
    private sealed record Stored(DateTimeOffset? Start, bool Licensed);

    private static async Task<Marker?> ReadDatabaseAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var json = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = SettingKey }, cancellationToken: ct));
        // A missing row or a blank value counts as no database marker, so callers have nothing to
        // merge.
        if (string.IsNullOrWhiteSpace(json)) return null;
        var row = JsonSerializer.Deserialize<Stored>(json, Json);
        return row is null ? null : new Marker(row.Start, row.Licensed);
    }

    private static async Task WriteDatabaseAsync(NpgsqlDataSource db, Marker m, CancellationToken ct)
    {
        var value = JsonSerializer.Serialize(new Stored(m.Start, m.Licensed), Json);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The update also clears is_deleted, so a soft-deleted row comes back and the read above
        // can see it again.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value)
            VALUES (NULL, @Key, @Value::jsonb)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false
            """, new { Key = SettingKey, Value = value }, cancellationToken: ct));
    }
}
