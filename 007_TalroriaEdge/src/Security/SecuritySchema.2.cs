using Dapper;
using Npgsql;

namespace Talroria.Edge.Security;

/// <summary>
/// Knows whether the security tables (<c>perm_catalog</c>, <c>user_branch</c>) have been migrated in.
/// Each table is probed once per process and the result, present or absent, is cached; an absent table
/// is logged as a warning. A probe that fails is not cached, so the table is probed again on the next call.
/// </summary>
public sealed class SecuritySchema
{
    private readonly NpgsqlDataSource _db;
    private readonly Microsoft.Extensions.Logging.ILogger<SecuritySchema> _log;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool? _permCatalog;
    private bool? _userBranch;

    public SecuritySchema(NpgsqlDataSource db, Microsoft.Extensions.Logging.ILogger<SecuritySchema> log)
    {
        _db = db;
        _log = log;
    }

    public async ValueTask<bool> HasPermCatalogAsync(CancellationToken ct)
    {
        if (_permCatalog is { } known) return known;
        // double-checked: a burst of concurrent first requests must not each probe (and each log)
        await _lock.WaitAsync(ct);
        try
        {
            if (_permCatalog is { } again) return again;
            if (await ProbeAsync("perm_catalog", ct) is not { } present) return true;
            if (!present)
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "perm_catalog is missing (migration 0018 not applied) — permission checks are DISABLED for this process and every authenticated request is allowed. Apply the migrations to enforce blueprint §14 authorization.");
            _permCatalog = present;
            return present;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async ValueTask<bool> HasUserBranchAsync(CancellationToken ct)
    {
        if (_userBranch is { } known) return known;
        await _lock.WaitAsync(ct);
        try
        {
            if (_userBranch is { } again) return again;
            if (await ProbeAsync("user_branch", ct) is not { } present) return true;
            if (!present)
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "user_branch is missing (migration 0018 not applied) — every user is treated as unrestricted across all branches (which is also what zero rows means).");
            _userBranch = present;
            return present;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<bool?> ProbeAsync(string table, CancellationToken ct)
    {
        // A probe failure is treated as "present" for this call only, so enforcement stays on; the failure
        // is not cached so the next call probes again.
        try
        {
            return await ExistsAsync(table, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, ex, "Could not probe for table {Table}; treating it as present.", table);
            return null;
        }
    }

    private async Task<bool> ExistsAsync(string table, CancellationToken ct)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT to_regclass(@Table) IS NOT NULL",
            new { Table = "public." + table },
            cancellationToken: ct));
    }
}
