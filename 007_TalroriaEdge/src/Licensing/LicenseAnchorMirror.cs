/*
 * Keeps a clock anchor's state in one app_setting row without a company, stored as JSON, so it
 * survives a restart. MergeIntoAsync reads that row and merges its values into the in-memory
 * anchor. SaveFromAsync writes the anchor's current snapshot and suspect data back with an upsert.
 */
using System.Text.Json;
using Npgsql;
using Dapper;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Spiegelt den <see cref="ClockAnchor"/> (Uhr-Anker) in den Datenpool (Tabelle
/// <c>app_setting</c>). Der Anker ist damit eine DB-Zeile und ueberlebt einen Neustart.
/// </summary>
public static class LicenseAnchorMirror
{
	public const string SettingKey = "license.clock_anchor";
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	public static async Task MergeIntoAsync(NpgsqlDataSource db, ClockAnchor anchor, CancellationToken ct)
	{
		await using var conn = await db.OpenConnectionAsync(ct);
		var json = await conn.QuerySingleOrDefaultAsync<string?>(
			new CommandDefinition(
				"SELECT value::text FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
				new { Key = SettingKey },
				cancellationToken: ct));

		// A missing or blank row leaves the anchor unchanged.
		if (string.IsNullOrWhiteSpace(json)) return;

		var stored = JsonSerializer.Deserialize<Stored>(json, Json);
		if (stored is null) return;

		// A negative stored count is clamped to zero, so -5 becomes TimeSpan.Zero.
		anchor.Merge(stored.MaxSeen, stored.SuspectSince,
			TimeSpan.FromSeconds(Math.Max(0, stored.SuspectAccumulatedSeconds)));
	}

	public static async Task SaveFromAsync(NpgsqlDataSource db, ClockAnchor anchor, CancellationToken ct)
	{
		var snapshot = anchor.Read();
		// An anchor with no snapshot yet writes nothing.
		if (snapshot is null) return;
		var suspect = anchor.Suspect;
		// The long cast drops fractions, so 12.9 seconds is stored as 12; with no suspect, the
		// since value is null and the count is 0.
		var json = JsonSerializer.Serialize(new Stored(
			snapshot, suspect?.Since, (long)(suspect?.Accumulated.TotalSeconds ?? 0)), Json);

		await using var conn = await db.OpenConnectionAsync(ct);
		await conn.ExecuteAsync(new CommandDefinition(
			@"INSERT INTO app_setting (company_id, key, value)
VALUES (NULL, @Key, @Value::jsonb)
ON CONFLICT (company_id, key) DO UPDATE
SET value = EXCLUDED.value, is_deleted = false",
			new { Key = SettingKey, Value = json },
			cancellationToken: ct));
	}

	/// <summary>
	/// The Web serializer defaults give the JSON keys camel-case names.
	/// </summary>
	private sealed record Stored(
		DateTimeOffset? MaxSeen,
		DateTimeOffset? SuspectSince,
		long SuspectAccumulatedSeconds);
}
