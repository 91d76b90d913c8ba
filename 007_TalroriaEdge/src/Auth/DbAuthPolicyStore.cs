using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Auth;

/// <summary>
/// Database-backed <c>security.auth-policy</c> settings.
/// <para>
/// The login throttle and the JWT expiry read it synchronously through <see cref="Snapshot"/>,
/// so neither ever awaits the database. Reads through <see cref="GetAsync"/> are cache-first over
/// a short TTL; <see cref="Invalidate"/> forces the next read to go to the database, and
/// <see cref="SaveAsync"/> refreshes the cache from the value it wrote.
/// </para>
/// </summary>
public sealed class DbAuthPolicyStore : IAuthPolicyStore
{
    /// <summary>How long a read may be served without a round trip. Short: the value is small and
    /// edits are rare, but this also bounds how long a second instance could run stale.</summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);

    /// <summary>camelCase web defaults for the stored JSON value.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly NpgsqlDataSource _db;
    private readonly ILogger<DbAuthPolicyStore> _log;

    /// <summary>
    /// Defaults plus MinValue mean the first GetAsync always queries the database. Until that query
    /// succeeds, Snapshot returns the shipped defaults.
    /// </summary>
    private AuthPolicySettingsDto _cached = AuthPolicySettingsDto.Defaults;
    private DateTimeOffset _cachedAt = DateTimeOffset.MinValue;

    public DbAuthPolicyStore(NpgsqlDataSource db, ILogger<DbAuthPolicyStore> log)
    {
        _db = db;
        _log = log;
    }

    public AuthPolicySettingsDto Snapshot => _cached;

    /// <inheritdoc />
    public void Invalidate() => _cachedAt = DateTimeOffset.MinValue;

    /// <inheritdoc />
    public async Task<AuthPolicySettingsDto> GetAsync(CancellationToken ct)
    {
        // Example: a value cached at 12:00:00 is served from memory until 12:00:59.999. The first
        // read at or after 12:01:00 goes back to the database.
        if (DateTimeOffset.UtcNow - _cachedAt < CacheFor) return _cached;
        try
        {
            await using var conn = await _db.OpenConnectionAsync(ct);
            var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                // Global (company-null), non-deleted.
                """
                SELECT value::text FROM app_setting
                WHERE company_id IS NULL AND key = @Key AND NOT is_deleted
                """,
                new { Key = "security.auth-policy" }, cancellationToken: ct));
            // A missing OR null row → shipped defaults.
            var resolved = string.IsNullOrWhiteSpace(raw)
                ? AuthPolicySettingsDto.Defaults
                : (JsonSerializer.Deserialize<AuthPolicySettingsDto>(raw, Json)
                   ?? AuthPolicySettingsDto.Defaults).Normalized();
            // Only a successful read stamps _cachedAt. After a failure the stamp stays old, so the
            // next call tries the database again instead of waiting out a TTL.
            _cached = resolved;
            _cachedAt = DateTimeOffset.UtcNow;
            return resolved;
        }
        catch (Exception ex)
        {
            // Keep serving the last good value (or the defaults) — a database hiccup must not
            // open the login throttle or stop JWTs from expiring.
            _log.LogWarning(ex, "Authentication policy read failed; using {Source}",
                _cachedAt == DateTimeOffset.MinValue ? "shipped defaults" : "the cached policy");
            // This is the same object Snapshot exposes, so the async path and the synchronous path
            // agree even while the database is down.
            return _cached;
        }
    }

    /// <inheritdoc />
    public async Task<AuthPolicySettingsDto> SaveAsync(AuthPolicySettingsDto policy,
        Guid? userId, CancellationToken ct)
    {
        // Normalizing before serializing means the stored JSON, the cached value and the returned
        // value are the same normalized policy.
        var normalized = policy.Normalized();
        var value = JsonSerializer.Serialize(normalized, Json);
        await using var conn = await _db.OpenConnectionAsync(ct);
        // The upsert also sets is_deleted to false, so saving over a soft-deleted row brings it
        // back and GetAsync can see it again.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (NULL, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value      = EXCLUDED.value,
                updated_by = EXCLUDED.updated_by,
                is_deleted = false
            """,
            new { Key = "security.auth-policy", Value = value, UserId = userId }, cancellationToken: ct));
        // The cache is updated from the VALUE WE WROTE, not from the TTL: the admin who just
        // saved must see the new policy on their very next login attempt.
        _cached = normalized;
        // The fresh stamp starts a full one-minute TTL from the save.
        _cachedAt = DateTimeOffset.UtcNow;
        return normalized;
    }
}
