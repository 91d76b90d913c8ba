using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace Talroria.Edge.Security.Model;

/// <summary>Reads the access-policy rows that bear on one user and merges them into the effective
/// policy that rides on the principal for the request's life. A database without the
/// policy table has no policy — the empty one answers and every pre-existing door stays open.</summary>
public static class AccessPolicyResolver
{
    public const string SelectRows = """
        SELECT id AS Id, subject_kind AS SubjectKind, subject_id AS SubjectId, require_two_factor AS RequireTwoFactor,
               allowed_networks AS AllowedNetworks, allowed_clients AS AllowedClients, allowed_terminals AS AllowedTerminals,
               session_minutes AS SessionMinutes, max_sessions AS MaxSessions, note AS Note, is_active AS IsActive
        FROM access_policy
        """;

    /// <summary>The effective policy of a user from the connection's company: the user's own rows
    /// and every active role they hold, merged restrictively.</summary>
    public static async Task<EffectiveAccessPolicy> ResolveAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        try
        {
            var rows = (await conn.QueryAsync<AccessPolicyRow>(new CommandDefinition(
                SelectRows + """

                WHERE NOT is_deleted AND is_active
                  AND ((subject_kind = 'USER' AND subject_id = @UserId)
                    OR (subject_kind = 'ROLE' AND subject_id IN
                        (SELECT ur.role_id FROM user_role ur WHERE ur.user_id = @UserId AND NOT ur.is_deleted)))
                """, new { UserId = userId }, cancellationToken: ct))).AsList();
            return EffectiveAccessPolicy.Merge(
                rows.Where(r => r.SubjectKind == "USER").ToList(),
                rows.Where(r => r.SubjectKind == "ROLE").ToList());
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            return EffectiveAccessPolicy.None;
        }
    }

    public static async Task<bool> TwoFactorEnabledAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        try
        {
            return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT COALESCE((SELECT enabled FROM user_two_factor WHERE user_id = @U AND NOT is_deleted), false)",
                new { U = userId }, cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            return false;
        }
    }
}
