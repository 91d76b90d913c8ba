/*
 * Turns the authenticated principal of the current HTTP request into a TalroriaUser. The result,
 * including a null, is worked out at most once per accessor instance and then cached. GetAsync is
 * the entry point. ResolveAsync first checks for a support claim, which resolves to the support
 * principal only when the stored grant is live and its id matches the claim. Otherwise the user id
 * drives a fixed series of reads on one connection: the account row, roles, allowed permission
 * keys and optional branches, then scope, field, policy, two-factor and object access.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Npgsql;
using Talroria.Edge.Security.Model;
using Talroria.Edge.Security.Objects;
using Talroria.Edge.Support;

namespace Talroria.Edge.Security;

/// <summary>
/// Resolves the current user from the database on first access per scope. A session carrying a
/// live support grant (<see cref="Support.SupportAccess"/>) resolves to the support principal.
/// </summary>
public sealed class UserContextAccessor : IUserContextAccessor {
    private readonly IHttpContextAccessor _http;
    private readonly NpgsqlDataSource _db;
    private readonly SecuritySchema _schema;
    private readonly ILogger<UserContextAccessor> _log;
    private readonly Objects.PermissionResolver _resolver;

    /// <summary>
    /// Kept apart from _user so that a null result is cached too; without it an anonymous or failed
    /// request would repeat every query on each call.
    /// </summary>
    private bool _resolved;
    private TalroriaUser? _user;

    public UserContextAccessor(
        IHttpContextAccessor http,
        NpgsqlDataSource db,
        SecuritySchema schema,
        ILogger<UserContextAccessor> log,
        Objects.PermissionResolver resolver) {
        _resolver = resolver;
        _http = http;
        _db = db;
        _schema = schema;
        _log = log;
    }

    public async ValueTask<TalroriaUser?> GetAsync(CancellationToken ct) {
        if (_resolved) {
            return _user;
        }

        _user = await ResolveAsync(ct);
        // The flag is set only after the await returns, so an exception escaping ResolveAsync
        // leaves the accessor unresolved and the next call tries again.
        _resolved = true;
        return _user;
    }

    /// <summary>
    /// A support grant claim resolves to the support principal
    /// (<see cref="Support.SupportAccess.Principal"/>) while the stored grant is live and matches
    /// the claim. A stale, revoked or unverifiable grant resolves nothing.
    /// </summary>
    private async Task<TalroriaUser?> ResolveAsync(CancellationToken ct) {
        var principal = _http.HttpContext?.User;
        if (principal?.Identity?.IsAuthenticated != true) {
            return null;
        }

        // A non-blank support claim always ends resolution in this branch: an invalid grant yields
        // null and never falls through to the ordinary user lookup.
        var supportClaim = principal.FindFirst("talroria:support")?.Value;
        if (!string.IsNullOrWhiteSpace(supportClaim)) {
            try {
                await using var grants = await _db.OpenConnectionAsync(ct);
                var grant = await SupportAccess.ReadAsync(grants, ct);
                // This is an exact string comparison, so the claim must equal the text
                // GrantId.ToString() produces; a claim in any other spelling resolves nothing.
                if (grant is null || !grant.IsLive(DateTimeOffset.UtcNow) || grant.GrantId.ToString() != supportClaim) {
                    return null;
                }

                return SupportAccess.Principal();
            } catch (NpgsqlException ex) {
                _log.LogWarning(ex, "Could not verify a support grant; refusing the session.");
                return null;
            }
        }

        // A missing or non-Guid subject identifier makes the request anonymous before any query
        // runs.
        if (!TryGetUserId(principal, out var userId)) {
            return null;
        }

        try {
            await using var connection = await _db.OpenConnectionAsync(ct);

            var cmd = new CommandDefinition(
                """
                SELECT username::text AS Username,
                       can_see_cost     AS CanSeeCost,
                       can_edit_price   AS CanEditPrice,
                       max_discount_pct AS MaxDiscountPct,
                       credit_override  AS CreditOverride
                FROM app_user
                WHERE id = @UserId AND is_active AND NOT is_deleted
                  AND NOT is_locked   -- an administrator's lock (0018) cuts live sessions too
                """,
                new { UserId = userId },
                cancellationToken: ct);

            var row = await connection.QuerySingleOrDefaultAsync<UserRow>(cmd);

            // No row means the id is unknown, inactive, deleted or locked, and all of these
            // resolve to anonymous.
            if (row is null) {
                return null;
            }

            var roles = await connection.QueryAsync<string>(new CommandDefinition(
                """
                SELECT DISTINCT r.name
                FROM user_role ur
                JOIN role r ON r.id = ur.role_id
                WHERE ur.user_id = @UserId AND NOT ur.is_deleted AND NOT r.is_deleted
                """,
                new { UserId = userId },
                cancellationToken: ct));

            // The set is case-insensitive, so a role stored as "admin" still satisfies the "Admin"
            // check below.
            var roleSet = new HashSet<string>(roles, StringComparer.OrdinalIgnoreCase);

            // Perm keys granted through the user's roles; only an allowed row grants a permission.
            var permKeys = await connection.QueryAsync<string>(new CommandDefinition(
                """
                SELECT DISTINCT rp.perm_key
                FROM user_role ur
                JOIN role r ON r.id = ur.role_id
                JOIN role_permission rp ON rp.role_id = r.id
                WHERE ur.user_id = @UserId
                  AND NOT ur.is_deleted AND NOT r.is_deleted AND NOT rp.is_deleted
                  AND rp.allowed
                """,
                new { UserId = userId },
                cancellationToken: ct));

            // Permission keys are compared without regard to case, and duplicates granted by
            // several roles collapse into one entry.
            var keySet = new HashSet<string>(permKeys, StringComparer.OrdinalIgnoreCase);

            IReadOnlyList<Guid> branch = Array.Empty<Guid>();

            // The branch table is read only when the schema reports it; otherwise the scope
            // resolver receives an empty list.
            if (await _schema.HasUserBranchAsync(ct)) {
                var rows = await connection.QueryAsync<Guid>(new CommandDefinition(
                    """
                    SELECT branch_id
                    FROM user_branch
                    WHERE user_id = @UserId AND NOT is_deleted
                    """,
                    new { UserId = userId },
                    cancellationToken: ct));

                branch = rows.AsList();
            }

            var adminUser = roleSet.Contains("Admin");

            var scope = await Model.DataScopeResolver.ResolveAsync(connection, userId,
                adminUser, branch, ct);

            var fieldAccess = await FieldAccessSet.ResolveAsync(connection, userId, adminUser, ct);
            var access = await AccessPolicyResolver.ResolveAsync(connection, userId, ct);
            var twoFactor = await AccessPolicyResolver.TwoFactorEnabledAsync(connection, userId, ct);

            // A null Read.Branches is passed to the constructor as an empty list with true in the
            // following argument, which keeps an unset branch list apart from an empty one.
            var readBranches = scope.Read.Branches;
            var objectAccess = await _resolver.ResolveAsync(connection, userId, adminUser, row.CanSeeCost,
                row.CanEditPrice, row.CreditOverride, row.MaxDiscountPct, ct);

            return new TalroriaUser(userId, row.Username, roleSet, keySet, row.CanSeeCost, row.CanEditPrice,
                row.MaxDiscountPct, row.CreditOverride, readBranches ?? Array.Empty<Guid>(),
                readBranches is null, scope, fieldAccess, access, twoFactor, objectAccess);
        } catch (Exception ex) {
            _log.LogWarning(ex, "Could not resolve the user context for {UserId}.", userId);
            return null;
        }
    }

    private static bool TryGetUserId(ClaimsPrincipal? principal, out Guid userId) {
        userId = Guid.Empty;

        // The "sub" claim takes precedence, and the name-identifier claim is consulted only when
        // "sub" is absent.
        var value = principal?.FindFirstValue("sub") ?? principal?.FindFirstValue(ClaimTypes.NameIdentifier);
        return value is not null && Guid.TryParse(value, out userId);
    }

    /// <summary>
    /// Dapper maps the SQL column aliases to these constructor parameters by name, and the nullable
    /// MaxDiscountPct accepts a NULL column.
    /// </summary>
    private sealed record UserRow(
        string Username, bool CanSeeCost, bool CanEditPrice, decimal? MaxDiscountPct, bool CreditOverride);
}
