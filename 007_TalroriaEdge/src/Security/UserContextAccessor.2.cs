using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Npgsql;
using Talroria.Edge.Support;

namespace Talroria.Edge.Security;

/// <summary>
/// Resolves the <see cref="TalroriaUser"/> for the current <c>HttpContext</c> lazily and
/// caches the resolved value for the life of the scope.
/// </summary>
public sealed class UserContextAccessor : IUserContextAccessor
{
    private readonly IHttpContextAccessor _http;
    private readonly NpgsqlDataSource _db;
    private readonly SecuritySchema _schema;
    private readonly ILogger<UserContextAccessor> _log;

    // Lazy + cache within the scope; sequential consumers benefit from a single resolution.
    private bool _resolved;
    private TalroriaUser? _user;

    public UserContextAccessor(IHttpContextAccessor http, NpgsqlDataSource db,
        SecuritySchema schema, ILogger<UserContextAccessor> log)
    {
        _http = http;
        _db = db;
        _schema = schema;
        _log = log;
    }

    /// <summary>
    /// A null result is cached as well, so an unauthenticated or failed resolution is not retried
    /// within the same scope.
    /// </summary>
    public async ValueTask<TalroriaUser?> GetAsync(CancellationToken ct)
    {
        if (_resolved)
        {
            return _user;
        }

        _user = await ResolveAsync(ct).ConfigureAwait(false);
        _resolved = true;
        return _user;
    }

    private async Task<TalroriaUser?> ResolveAsync(CancellationToken ct)
    {
        var principal = _http.HttpContext?.User;
        if (principal is null || principal.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        // Support impersonation: a grant travels in the token as a support claim.
        // Redeem and RE-CHECK it against the database on every resolution; a
        // revoked or expired grant ends the impersonation within the next request.
        var grantId = principal.FindFirst("talroria:support")?.Value;
        // When a support claim is present, the normal user lookup below is never reached. The
        // session is either the support principal or no user at all.
        if (!string.IsNullOrWhiteSpace(grantId))
        {
            try
            {
                await using var supportConn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
                var grant = await SupportAccess.ReadAsync(supportConn, ct).ConfigureAwait(false);
                // Three things must all hold: the single stored grant exists, it is live at this
                // moment, and its id matches the claim. The match compares against
                // Guid.ToString(), the lowercase hyphenated form, so a claim written in another
                // format never matches.
                return grant is not null && grant.IsLive(DateTimeOffset.UtcNow)
                       && grant.GrantId.ToString() == grantId
                    ? SupportAccess.Principal()
                    : null;
            }
            catch (NpgsqlException EX)
            {
                // If the grant cannot be checked, the session gets no user rather than falling
                // through to the ordinary user lookup.
                _log.LogWarning(EX, "Could not verify a support grant; refusing the session.");
                return null;
            }
        }

        // The "sub" claim wins over NameIdentifier. A missing value or one that is not a Guid
        // resolves to no user.
        if (!TryGetUserId(principal, out var userId))
        {
            return null;
        }

        try
        {
            // Owns its own short-lived connection and disposes it at the end of this call.
            await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);

            // The username is cast to text so it maps onto the UserRow string.
            const string userSql = """
                SELECT username::text AS Username,
                       can_see_cost     AS CanSeeCost,
                       can_edit_price   AS CanEditPrice,
                       max_discount_pct AS MaxDiscountPct,
                       credit_override  AS CreditOverride
                FROM app_user
                WHERE id = @UserId AND is_active AND NOT is_deleted
                """;
            // Inactive or soft-deleted accounts return no row, and so no user.
            var userRow = await conn.QuerySingleOrDefaultAsync<UserRow?>(
                new CommandDefinition(userSql, new { UserId = userId }, cancellationToken: ct));

            if (userRow is null)
            {
                return null;
            }

            const string roleSql = """
                SELECT DISTINCT r.name
                FROM user_role ur
                JOIN role r ON r.id = ur.role_id
                WHERE ur.user_id = @UserId AND NOT ur.is_deleted AND NOT r.is_deleted
                """;
            // Role and permission names compare case-insensitively, so checks against these sets
            // ignore casing.
            var roleNames = new HashSet<string>(
                await conn.QueryAsync<string>(new CommandDefinition(roleSql, new { UserId = userId }, cancellationToken: ct)),
                StringComparer.OrdinalIgnoreCase);

            // Permission keys granted by the user's roles, loaded once with the role list.
            const string permSql = """
                SELECT DISTINCT rp.perm_key
                FROM user_role ur
                JOIN role r ON r.id = ur.role_id
                JOIN role_permission rp ON rp.role_id = r.id
                WHERE ur.user_id = @UserId
                  AND NOT ur.is_deleted AND NOT r.is_deleted AND NOT rp.is_deleted
                  AND rp.allowed
                """;
            var permissionKeys = new HashSet<string>(
                await conn.QueryAsync<string>(new CommandDefinition(permSql, new { UserId = userId }, cancellationToken: ct)),
                StringComparer.OrdinalIgnoreCase);

            // An empty list sets AllBranches below. That covers both a schema without user_branch
            // and a user with no live branch rows.
            IReadOnlyList<Guid> branchIds = Array.Empty<Guid>();
            // Older schemas may not have user_branch yet; check before querying it
            // so resolution does not fail on an otherwise valid user.
            if (await _schema.HasUserBranchAsync(ct).ConfigureAwait(false))
            {
                const string branchSql = """
                    SELECT branch_id
                    FROM user_branch
                    WHERE user_id = @UserId AND NOT is_deleted
                    """;
                var branches = await conn.QueryAsync<Guid>(
                    new CommandDefinition(branchSql, new { UserId = userId }, cancellationToken: ct));
                branchIds = branches.AsList();
            }

            return new TalroriaUser(
                UserId: userId,
                Username: userRow.Username,
                RoleNames: roleNames,
                PermissionKeys: permissionKeys,
                CanSeeCost: userRow.CanSeeCost,
                CanEditPrice: userRow.CanEditPrice,
                MaxDiscountPct: userRow.MaxDiscountPct,
                CreditOverride: userRow.CreditOverride,
                BranchIds: branchIds,
                AllBranches: branchIds.Count == 0);
        }
        catch (Exception ex)
        {
            // Any other failure, including a query error, is logged and resolves to no user
            // instead of failing the request.
            _log.LogWarning(ex, "Could not resolve the user context for {UserId}.", userId);
            return null;
        }
    }

    private static bool TryGetUserId(ClaimsPrincipal principal, out Guid userId)
    {
        userId = Guid.Empty;
        var raw = principal.FindFirstValue("sub") ?? principal.FindFirstValue(ClaimTypes.NameIdentifier);
        return raw is not null && Guid.TryParse(raw, out userId);
    }

    private sealed record UserRow(
        string Username,
        bool CanSeeCost,
        bool CanEditPrice,
        decimal? MaxDiscountPct,
        bool CreditOverride);
}
