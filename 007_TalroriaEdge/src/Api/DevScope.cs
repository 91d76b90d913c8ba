using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// Resolves the dev company + user for dev-scoped query endpoints. SINGLE-COMPANY ASSUMPTION:
/// returns the default company ('ABC') and the first active user, both created by the 0009 seed,
/// so never point two companies at the same install.
/// </summary>
internal static class DevScope
{
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private static Guid? _companyId;
    private static volatile bool _companyReady;
    private static Guid? _userId;
    private static volatile bool _userReady;

    internal static async ValueTask<Guid> CompanyIdAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        if (_companyReady) return _companyId.GetValueOrDefault();
        await Lock.WaitAsync(ct);
        try
        {
            if (_companyId is { } cached) return cached;
            // The default company is 'ABC', created by the 0009 seed.
            await using var conn = await db.OpenConnectionAsync(ct);
            var found = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition("""SELECT id FROM company WHERE code = 'ABC' AND NOT is_deleted""", cancellationToken: ct));
            _companyId = found ?? throw new InvalidOperationException(
                "Default company 'ABC' not found — apply migrations 0001-0009 (0009-seed-core.sql seeds it).");
            _companyReady = true;
            return _companyId.Value;
        }
        finally { Lock.Release(); }
    }

    internal static async ValueTask<Guid> UserIdAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        if (_userReady) return _userId.GetValueOrDefault();
        await Lock.WaitAsync(ct);
        try
        {
            if (_userId is { } cached) return cached;
            // No specific-user filter — just the first active user.
            await using var conn = await db.OpenConnectionAsync(ct);
            var found = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition("""SELECT id FROM app_user WHERE is_active AND NOT is_deleted ORDER BY username LIMIT 1""", cancellationToken: ct));
            _userId = found ?? throw new InvalidOperationException(
                "No active app_user found — apply migrations 0001-0009 (0009-seed-core.sql seeds one).");
            _userReady = true;
            return _userId.Value;
        }
        finally { Lock.Release(); }
    }
}
