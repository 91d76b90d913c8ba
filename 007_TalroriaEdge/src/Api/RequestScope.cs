/*
 * Resolves the current request's company, user and branch ids, and keeps each one in this instance
 * once it is found. For authenticated callers, token claims are tried first and the database
 * second. The company falls back to the user's first active company by code. The branch falls back
 * to the company's branch with MAIN sorted first, limited to the user's allowed branches.
 * Unauthenticated callers get their company and user ids from DevScope. Branch ids pass through
 * EnsureAllowedBranchAsync, which throws a 403 when the loaded user cannot use the branch.
 */
using System.Security.Claims;
using Talroria.Edge.Security;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

public sealed class RequestScope
{
    private readonly IHttpContextAccessor _http;
    private readonly NpgsqlDataSource _db;
    private readonly IUserContextAccessor? _users;
    /// <summary>
    /// Once a value is set here, later calls return it without rereading claims or querying the
    /// database.
    /// </summary>
    private Guid? _companyId;
    private Guid? _userId;
    private Guid? _branchId;

    public RequestScope(IHttpContextAccessor http, NpgsqlDataSource db, IUserContextAccessor? users = null)
    {
        _http = http;
        _db = db;
        _users = users;
    }

    public async ValueTask<Guid> CompanyIdAsync(CancellationToken ct)
    {
        if (_companyId is { } cached)
        {
            return cached;
        }

        var principal = _http.HttpContext?.User;
        if (principal?.Identity?.IsAuthenticated == true)
        {
            // A company claim is used as it is, with no database check.
            if (TryGetGuidClaim(principal, "company", out var claimCompanyId))
            {
                _companyId = claimCompanyId;
                return claimCompanyId;
            }

            // The company lookup needs the user id, so a token without one throws from here before
            // any query runs.
            var userId = await UserIdAsync(ct);
            await using var conn = await _db.OpenConnectionAsync(ct);
            // ORDER BY c.code picks the same company every time when the user has roles in
            // several; for example, companies coded B and A yield A.
            var companyId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT ur.company_id
                FROM user_role ur
                JOIN company c ON c.id = ur.company_id
                WHERE ur.user_id = @UserId AND NOT ur.is_deleted
                  AND c.is_active AND NOT c.is_deleted
                ORDER BY c.code
                LIMIT 1
                """,
                new { UserId = userId },
                cancellationToken: ct));

            if (companyId is not { } companyResult)
            {
                throw new UnauthorizedAccessException("Authenticated user is not assigned to an active company.");
            }

            _companyId = companyResult;
            return companyResult;
        }

        var devCompanyId = await DevScope.CompanyIdAsync(_db, ct);
        _companyId = devCompanyId;
        return devCompanyId;
    }

    public async ValueTask<Guid> UserIdAsync(CancellationToken ct)
    {
        if (_userId is { } cached)
        {
            return cached;
        }

        var principal = _http.HttpContext?.User;
        // The sub claim is tried before NameIdentifier; the second try only runs when the first
        // fails to give a parseable Guid.
        if (principal?.Identity?.IsAuthenticated == true &&
            (TryGetGuidClaim(principal, "sub", out var tokenUserId) ||
             TryGetGuidClaim(principal, ClaimTypes.NameIdentifier, out tokenUserId)))
        {
            _userId = tokenUserId;
            return tokenUserId;
        }
        // An authenticated token with no usable user id is an error and does not fall back to
        // DevScope.
        if (principal?.Identity?.IsAuthenticated == true)
        {
            throw new UnauthorizedAccessException("Authenticated token is missing a user id.");
        }

        var userId = await DevScope.UserIdAsync(_db, ct);
        _userId = userId;
        return userId;
    }

    public async ValueTask<Guid?> BranchIdAsync(CancellationToken ct)
    {
        if (_branchId is not null)
        {
            return _branchId;
        }

        var principal = _http.HttpContext?.User;
        if (principal?.Identity?.IsAuthenticated == true &&
            TryGetGuidClaim(principal, "branch", out var branchId))
        {
            _branchId = await EnsureAllowedBranchAsync(branchId, ct);
            return _branchId;
        }

        // The user is loaded only for authenticated requests that have an accessor. Otherwise
        // allowedBranchIds stays empty, and the query below reads that as all branches.
        var user = principal?.Identity?.IsAuthenticated == true && _users is not null
            ? await _users.GetAsync(ct)
            : null;
        var allowedBranchIds = user is not null && !user.AllBranches
            ? user.AllowedBranchIds.ToArray()
            : Array.Empty<Guid>();
        // A restricted user with no allowed branches gets no branch, rather than an unrestricted
        // lookup.
        if (user is not null && !user.AllBranches && allowedBranchIds.Length == 0)
        {
            _branchId = null;
            return null;
        }

        var companyId = await CompanyIdAsync(ct);
        await using var conn = await _db.OpenConnectionAsync(ct);
        // Branches sort with code MAIN (in any case) first, then by code; for example, ALPHA, main
        // and ZED picks main.
        var scopedBranchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id
            FROM branch
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
              AND (@AllBranches OR id = ANY(@AllowedBranchIds))
            ORDER BY (upper(code) = 'MAIN') DESC, code
            LIMIT 1
            """,
            new { CompanyId = companyId, AllBranches = allowedBranchIds.Length == 0, AllowedBranchIds = allowedBranchIds },
            cancellationToken: ct));
        _branchId = scopedBranchId is { } result
            ? await EnsureAllowedBranchAsync(result, ct)
            : null;
        return _branchId;
    }

    /// <summary>
    /// Returns null when no user accessor was supplied.
    /// </summary>
    public ValueTask<TalroriaUser?> UserAsync(CancellationToken ct) =>
        _users?.GetAsync(ct) ?? ValueTask.FromResult<TalroriaUser?>(null);

    /// <summary>Whether the signed-in user holds the permission key (no user: false).</summary>
    public async ValueTask<bool> PermissionAsync(string key, CancellationToken ct) =>
        (await UserAsync(ct))?.Has(key) ?? false;

    public void SetResponseHeader(string name, string value)
    {
        // Does nothing outside an HTTP request.
        if (_http.HttpContext is { } ctx) ctx.Response.Headers[name] = value;
    }

    /// <summary>The branch when the caller may use it; otherwise 403 PERMISSION_DENIED.</summary>
    public ValueTask<Guid> RequireBranchAsync(Guid branchId, CancellationToken ct) => EnsureAllowedBranchAsync(branchId, ct);

    private async ValueTask<Guid> EnsureAllowedBranchAsync(Guid branchId, CancellationToken ct)
    {
        var principal = _http.HttpContext?.User;
        // Unauthenticated requests, and scopes without a user accessor, get the branch back
        // without any check.
        if (principal?.Identity?.IsAuthenticated != true || _users is null)
        {
            return branchId;
        }

        var user = await _users.GetAsync(ct);
        // A null user is also let through.
        if (user is null || user.CanUseBranch(branchId))
        {
            return branchId;
        }

        throw new TalroriaApiException(StatusCodes.Status403Forbidden, "PERMISSION_DENIED", "This user is not assigned to the selected branch.");
    }

    private static bool TryGetGuidClaim(ClaimsPrincipal principal, string type, out Guid value)
    {
        // The value is Guid.Empty when the claim is missing; a malformed value also returns false.
        value = Guid.Empty;
        var raw = principal.FindFirstValue(type);
        return raw is not null && Guid.TryParse(raw, out value);
    }
}
