using System.Data.Common;
using Dapper;

namespace Talroria.Edge.Security;

/// <summary>
/// One-time capability probe over the shared database for the <c>perm_catalog</c> and <c>user_branch</c> tables.
///
/// <para>
/// On a database that hasn't picked up migration 0018 yet the probe reports the table as absent and logs a
/// warning once: permission checks are then disabled (every authenticated request is allowed) and every user is
/// treated as unrestricted across all branches.
/// </para>
/// </summary>
public sealed class SecuritySchema
{
    private readonly Npgsql.NpgsqlDataSource _db;
    private readonly ILogger<SecuritySchema> _log;
    private bool? _permCatalog;
    private bool? _userBranch;

    private readonly SemaphoreSlim _lock = new(1, 1);

    public SecuritySchema(Npgsql.NpgsqlDataSource db, ILogger<SecuritySchema> log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>True once migration 0018 has created <c>perm_catalog</c>. Until then
    /// permission checks are deliberately disabled (allow-all); the gap is logged once.</summary>
    public async ValueTask<bool> HasPermCatalogAsync(CancellationToken ct)
    {
        if (_permCatalog is { } c)
            return c;
        await _lock.WaitAsync(ct);
        try
        {
            if (_permCatalog is { } ch)
                return ch;
            var present = await ExistsAsync("perm_catalog", ct);
            if (!present)
                _log.LogWarning("perm_catalog is missing (migration 0018 not applied) — permission checks are DISABLED for this process and every authenticated request is allowed. Apply the migrations to enforce blueprint §14 authorization.");
            _permCatalog = present;
            return present;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>True once migration 0018 has created <c>user_branch</c>. Until then every user is treated as
    /// unrestricted across all branches — which is also exactly the truthful reading of "no <c>user_branch</c>
    /// rows exist at all yet".</summary>
    public async ValueTask<bool> HasUserBranchAsync(CancellationToken ct)
    {
        if (_userBranch is { } c)
            return c;
        await _lock.WaitAsync(ct);
        try
        {
            if (_userBranch is { } ch)
                return ch;
            var present = await ExistsAsync("user_branch", ct);
            if (!present)
                _log.LogWarning("user_branch is missing (migration 0018 not applied) — every user is treated as unrestricted across all branches (which is also what zero rows means).");
            _userBranch = present;
            return present;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<bool> ExistsAsync(string table, CancellationToken ct)
    {
        try
        {
            await using var conn = await _db.OpenConnectionAsync(ct);
            return await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT to_regclass(@Table) IS NOT NULL", new { Table = "public." + table }, cancellationToken: ct));
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Could not probe for table {Table}; the probe will be retried on the next check.", table);
            throw;
        }
    }
}
