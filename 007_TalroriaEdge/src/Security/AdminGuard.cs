using System;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using System.Threading;
using System.Threading.Tasks;
using Talroria.Contracts;

namespace Talroria.Edge.Security;

/// <summary>
/// The one rule behind every user administration change: there must always be
/// at least one active Admin left in the company.
/// <para>A user counts as an admin only if not deleted, active, not locked, and
/// still holding the Admin role in this company.</para>
/// </summary>
internal static class AdminGuard
{
    /// <summary>
    /// Error code clients receive in the ApiError of a refusal.
    /// </summary>
    public const string Code = "LAST_ADMIN";
    // One fixed key for every company: serialises all last-admin checks on this database.
    private const long AdvisoryLockKey = 6504703455448351821L;

    /// <summary>
    /// GROUP BY collapses a user holding several Admin role rows in this company into one id, so
    /// each admin is counted once.
    /// </summary>
    private const string LiveAdminsSql = @"SELECT u.id
FROM app_user u
JOIN user_role ur ON ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted AND r.name = 'Admin'
WHERE NOT u.is_deleted AND u.is_active AND NOT u.is_locked
GROUP BY u.id";

    public static async Task<IResult?> CheckAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid userId,
        bool staysActive, bool staysAdmin, bool staysUnlocked,
        string what, CancellationToken ct)
    {
        // A change that keeps the user an active, unlocked Admin cannot remove an administrator.
        if (staysActive && staysAdmin && staysUnlocked) return null;

        // The transaction-scoped lock stops two concurrent demotions of different admins from each
        // seeing the other as the remaining one; it is released at commit or rollback.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(@Key)",
            new { Key = AdvisoryLockKey }, tx, cancellationToken: ct));

        // The target and the count of the other live admins are read in one statement.
        var row = await conn.QuerySingleAsync<(bool TargetIsLiveAdmin, int Others)>(new CommandDefinition(@"SELECT EXISTS (SELECT 1 FROM (" + LiveAdminsSql + @") a WHERE a.id = @UserId) AS TargetIsLiveAdmin,
       (SELECT COUNT(*)::int FROM (" + LiveAdminsSql + @") a WHERE a.id <> @UserId) AS Others",
            new { CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));

        // Refuses only when the target is currently a live admin and no other live admin exists; a
        // target that is not a live admin is never blocked.
        return !row.TargetIsLiveAdmin || row.Others > 0 ? null : Refusal(what);
    }

    /// <summary>
    /// The what text is inserted after "You cannot", so callers pass a verb phrase.
    /// </summary>
    internal static IResult Refusal(string what) => Results.Json(
        new ApiError(Code, $"You cannot {what}: it is the last active administrator. Make another user an Admin first, then change this one."),
        statusCode: StatusCodes.Status422UnprocessableEntity);

}
