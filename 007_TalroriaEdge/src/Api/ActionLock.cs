using System.Security.Cryptography;
using System.Text;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// An app-level write lock for one business entity. The check and the mutation of an action
/// have to share a lock or a concurrent save slips in between. A session lock rides on one
/// connection that is held for the whole action and dropped when it is released; the scope and
/// the id are hashed into the lock's 64-bit key.
/// </summary>
internal sealed class ActionLock : IAsyncDisposable
{
    /// <summary>
    /// The connection carries the session-level lock, so it has to stay open until DisposeAsync.
    /// </summary>
    readonly NpgsqlConnection _conn;
    readonly long _key;

    ActionLock(NpgsqlConnection conn, long key)
    {
        _conn = conn;
        _key = key;
    }

    /// <summary>
    /// Returns null when another session holds the key, and the connection goes back to the pool in
    /// that case. On success the caller owns the returned lock and must dispose it to release both
    /// the lock and the connection.
    /// </summary>
    public static async Task<ActionLock?> TryAcquireAsync(NpgsqlDataSource db, string scope, Guid id, CancellationToken ct)
    {
        var conn = await db.OpenConnectionAsync(ct);
        try
        {
            var key = KeyFor(scope, id);
            var got = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT pg_try_advisory_lock(@Key)", new { Key = key }, cancellationToken: ct));
            // This is a session-level lock, so it survives transaction commits and rollbacks on
            // this connection.
            if (got) return new ActionLock(conn, key);
        }
        catch
        {
            // A lock taken here and not released would stay with the pooled connection and
            // outlive the request.
            try { await conn.ExecuteAsync("SELECT pg_advisory_unlock_all()"); } catch { }
            // The caller still sees the original error, including a cancellation.
            await conn.DisposeAsync();
            throw;
        }
        await conn.DisposeAsync();
        return null;
    }

    /// <summary>
    /// The first 8 bytes of a SHA-256 hash, read in machine byte order, form the key. The same
    /// scope and id always give the same key, and different pairs can collide only by chance.
    /// </summary>
    internal static long KeyFor(string scope, Guid id) =>
        BitConverter.ToInt64(
            SHA256.HashData(Encoding.UTF8.GetBytes($"talroria-action:{scope}:{id:N}")), 0);

    public async ValueTask DisposeAsync()
    {
        // CancellationToken.None is passed here so that a cancelled request cannot leave the lock
        // held.
        try { await _conn.ExecuteAsync("SELECT pg_advisory_unlock(@Key)", new { Key = _key }); }
        catch { /* the connection is unhealthy, the session ends with it */ }
        await _conn.DisposeAsync();
    }
}
