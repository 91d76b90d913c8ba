/*
 * Exposes the HTTP endpoints for sign-in restrictions, the document date window, and two-factor
 * administration. Restrictions are kept per role or per user and cover required two-factor,
 * allowed networks, apps and terminals, session length and session count. Saving one validates and
 * normalises the lists, checks that the subject exists and that a non-Admin is not editing an
 * Admin, and refuses lists that would lock out the editor. It then upserts or soft-deletes the
 * access_policy row, rereads it, and logs before and after snapshots to PermissionChangeLog. Each
 * handler opens its own connection from the data source and runs its statements one after another.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Api;

/// <summary>
/// Where-you-may-sign-in rules, per role and per user, plus the two-factor switch.
/// </summary>
internal static class AccessPolicyApi
{
    /// <summary>
    /// Registers every handler on the given builder and returns that builder so the call can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaAccessPolicy(this IEndpointRouteBuilder api)
    {
        api.MapGet("/security/access-policy", GetAsync);
        api.MapPut("/security/access-policy", SaveAsync);
        api.MapGet("/security/access-policy/effective", EffectiveAsync);
        api.MapGet("/security/two-factor", TwoFactorUsersAsync);
        api.MapPost("/security/two-factor/{userId:guid}/reset", ResetTwoFactorAsync);
        api.MapGet("/security/backdating", GetBackdatingAsync);
        api.MapPut("/security/backdating", SaveBackdatingAsync);
        return api;
    }

    /// <summary>
    /// Turns the stored arrays into lists so the response DTO carries plain lists, whatever the row
    /// held.
    /// </summary>
    private static AccessPolicyDto ToDto(AccessPolicyRow r)
        => new(r.SubjectKind, r.SubjectId, r.RequireTwoFactor, r.AllowedNetworks.ToList(),
               r.AllowedClients.ToList(), r.AllowedTerminals.ToList(),
               r.SessionMinutes, r.MaxSessions, r.Note);

    /// <summary>
    /// The shape returned when no live row exists: no two-factor, empty lists and no limits.
    /// Callers get the same structure whether or not a policy was ever saved.
    /// </summary>
    private static AccessPolicyDto Empty(string kind, Guid id)
        => new(kind, id, false, new List<string>(), new List<string>(), new List<string>(), null, null, null);

    /// <summary>
    /// Soft-deleted rows are skipped, but is_active is not filtered, so an inactive row still
    /// loads. Returns null when no live row matches; Dapper's QuerySingleOrDefault throws if more
    /// than one does.
    /// </summary>
    private static async Task<AccessPolicyRow?> LoadAsync(NpgsqlConnection conn, Guid companyId, string kind, Guid id,
        CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<AccessPolicyRow>(new CommandDefinition("""
            SELECT id AS Id, subject_kind AS SubjectKind, subject_id AS SubjectId, require_two_factor AS RequireTwoFactor,
                   allowed_networks AS AllowedNetworks, allowed_clients AS AllowedClients, allowed_terminals AS AllowedTerminals,
                   session_minutes AS SessionMinutes, max_sessions AS MaxSessions, note AS Note, is_active AS IsActive
            FROM access_policy
            WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted
            """, new { C = companyId, K = kind, S = id }, cancellationToken: ct));

    // ---------------------------------------------------------------- date limits on documents

    /// <summary>
    /// How far a document's date may be moved back or ahead.
    /// </summary>
    public static async Task<IResult> GetBackdatingAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The stored JSON text, or null when the setting has no live row, goes straight to
        // BackdatingFilter.Parse, which decides what an unset policy means.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted
            """, new { C = companyId, K = "security.backdating" }, cancellationToken: ct));
        return Results.Ok(BackdatingFilter.Parse(json));
    }

    public static async Task<IResult> SaveBackdatingAsync(BackdatingPolicyDto req, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, HttpContext http, CancellationToken ct)
    {
        // Inclusive range: 0 and 3650 are accepted, 3651 or -1 are rejected.
        if (req.MaxDaysBack < 0 || req.MaxDaysBack > 3650)
            return ApiErrors.Validation("Days back must be between 0 and 3650.");
        // The pattern match is false for null, so a missing MaxDaysAhead passes and is stored as
        // null.
        if (req.MaxDaysAhead is < 0 or > 3650)
            return ApiErrors.Validation("Days ahead must be between 0 and 3650.");

        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Read first only so the change log can show the previous value; it stays null when the
        // setting never existed.
        var before = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted
            """, new { C = companyId, K = "security.backdating" }, cancellationToken: ct));
        // An anonymous object fixes the stored key names (enabled, maxDaysBack, maxDaysAhead)
        // regardless of serializer options on the DTO.
        var json = JsonSerializer.Serialize(new { enabled = req.Enabled, maxDaysBack = req.MaxDaysBack, maxDaysAhead = req.MaxDaysAhead });

        // The upsert also clears is_deleted, so a previously deleted setting comes back instead of
        // clashing on the (company_id, key) conflict.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by) VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            """, new { C = companyId, K = "security.backdating", V = json, U = actor?.UserId }, cancellationToken: ct));

        // For example, Enabled with 3 back and 1 ahead logs "vouchers may be dated 3 day(s) back
        // and 1 day(s) ahead"; with no ahead value the second clause is dropped.
        await PermissionChangeLog.WriteAsync(conn, companyId, actor?.UserId, actor?.Username,
            "BACKDATING", "COMPANY", companyId, "Backdating",
            req.Enabled
                ? $"vouchers may be dated {req.MaxDaysBack} day(s) back" + (req.MaxDaysAhead is { } ahead ? $" and {ahead} day(s) ahead" : "")
                : "backdating limit off",
            before is null ? null : JsonNode.Parse(before), JsonNode.Parse(json), http.Connection.RemoteIpAddress?.ToString());

        // Parses the JSON just written instead of rereading the row, so the reply matches what
        // GetBackdatingAsync would return for it.
        return Results.Ok(BackdatingFilter.Parse(json));
    }

    public static async Task<IResult> GetAsync(string subjectKind, Guid subjectId, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Case-insensitive: "role" becomes "ROLE". A null kind becomes an empty string and is
        // rejected.
        var kind = (subjectKind ?? "").ToUpperInvariant();
        if (kind is not ("ROLE" or "USER"))
            return ApiErrors.Validation("subjectKind must be ROLE or USER.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await LoadAsync(conn, companyId, kind, subjectId, ct);
        return Results.Ok(row is null ? Empty(kind, subjectId) : ToDto(row));
    }

    /// <summary>
    /// The only app codes a policy may name; requested values are upper-cased before they are
    /// compared with this list.
    /// </summary>
    private static readonly string[] Clients = ["DESKTOP", "WEB", "MOBILE", "POS"];

    public static async Task<IResult> SaveAsync(AccessPolicyDto req, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, HttpContext http, CancellationToken ct)
    {
        var kind = (req.SubjectKind ?? "").ToUpperInvariant();
        if (kind is not ("ROLE" or "USER"))
            return ApiErrors.Validation("subjectKind must be ROLE or USER.");

        var nets = (req.AllowedNetworks ?? new()).Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
        // Only the first invalid entry is reported, even when several are invalid.
        var bad = nets.FirstOrDefault(n => !EffectiveAccessPolicy.IsValidNetwork(n));
        if (bad is not null) return ApiErrors.Validation(
            $"'{bad}' is not a valid address. Use one address (192.168.1.20) or a range (192.168.1.0/24).");

        // Upper-casing before Distinct merges "web" and "WEB" into one entry.
        var clients = (req.AllowedClients ?? new()).Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).Distinct().ToList();
        if (clients.Any(c => !Clients.Contains(c)))
            return ApiErrors.Validation("Apps must be from " + string.Join(", ", Clients) + ".");

        // Terminal names are only trimmed and de-duplicated; their content is not checked.
        var terminals = (req.AllowedTerminals ?? new()).Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList();

        // Bounds.
        if (req.SessionMinutes is < 5 or > 10080) return ApiErrors.Validation("A session must last between 5 minutes and 7 days.");
        // Null SessionMinutes or MaxSessions fails neither pattern, so null means no limit. 10080
        // minutes is 7 × 24 × 60, the seven days named in the message.
        if (req.MaxSessions is < 1 or > 50) return ApiErrors.Validation("Sessions at a time must be between 1 and 50.");

        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // One lookup answers both questions: whether the subject exists and whether the Admin rule
        // below applies.
        var (subjectName, subjectIsAdmin) = await SubjectAsync(conn, kind, req.SubjectId, ct);
        // Yields "role not found." or "user not found."
        if (subjectName is null) return ApiErrors.NotFound(kind.ToLowerInvariant() + " not found.");

        // A plain administrator may tighten the policy of anyone, but only an Admin may relax
        // one on an Admin. Otherwise an administrator could quietly hand themselves an
        // Admin's off-network access.
        if (subjectIsAdmin && actor is not null && !actor.IsAdmin)
            return Results.Json(new ApiError("PRIVILEGE_ESCALATION",
                "Only an Admin can change the sign-in policy of an Admin.", null, null), statusCode: 403);

        // The list may not lock out the administrator who is editing it: refusing to sign
        // themselves in would be much worse than the rule they asked for.
        var mine = actor is not null
                   && (kind == "USER" ? req.SubjectId == actor.UserId : await ActorHasRoleAsync(conn, actor.UserId, req.SubjectId, ct));
        // Runs only when the editor is the subject, or holds the role being edited, and the list
        // restricts networks. An unknown remote address cannot match, so the save is refused.
        if (mine && nets.Count > 0)
        {
            var ip = http.Connection.RemoteIpAddress;
            if (ip is null || !nets.Any(n => EffectiveAccessPolicy.NetworkMatches(n, ip)))
                return ApiErrors.Validation("This list does not include the address you are using now ("
                    + (ip?.ToString() ?? "unknown") + "), so saving it would lock you out. Add your own address first.");
        }
        if (mine && clients.Count > 0)
        {
            // The app is read from the caller's "client" claim and compared case-insensitively.
            // Without that claim this lockout check is skipped.
            var app = http.User.FindFirst("client")?.Value;
            if (app is not null && !clients.Contains(app, StringComparer.OrdinalIgnoreCase))
                return ApiErrors.Validation("This list does not include the app you are using now, so saving it would lock you out.");
        }

        // Snapshot taken before the write so the log can show what changed.
        var before = await LoadAsync(conn, companyId, kind, req.SubjectId, ct);

        // Note is not part of this test, so a policy that holds only a note is still treated as
        // empty and removed.
        var empty = !req.RequireTwoFactor && nets.Count == 0 && clients.Count == 0
                    && terminals.Count == 0 && req.SessionMinutes is null && req.MaxSessions is null;

        if (empty)
        {
            // Nothing to enforce: drop the row rather than keep one that does nothing.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE access_policy SET is_deleted = true, updated_by = @U
                WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted
                """, new { C = companyId, K = kind, S = req.SubjectId, U = actor?.UserId }, cancellationToken: ct));
        }
        else
        {
            // Conflicts on (company_id, subject_kind, subject_id) update the existing row and set
            // is_active true and is_deleted false, reviving a row that was removed earlier.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO access_policy (company_id, subject_kind, subject_id, require_two_factor, allowed_networks, allowed_clients,
                                           allowed_terminals, session_minutes, max_sessions, note, is_active, updated_by)
                VALUES (@C, @K, @S, @Tf, @Nets, @Clients, @Terms, @Mins, @Max, @Note, true, @U)
                ON CONFLICT (company_id, subject_kind, subject_id) DO UPDATE
                SET require_two_factor = EXCLUDED.require_two_factor, allowed_networks = EXCLUDED.allowed_networks,
                    allowed_clients = EXCLUDED.allowed_clients, allowed_terminals = EXCLUDED.allowed_terminals,
                    session_minutes = EXCLUDED.session_minutes, max_sessions = EXCLUDED.max_sessions, note = EXCLUDED.note,
                    is_active = true, is_deleted = false, updated_by = EXCLUDED.updated_by
                """, new
            {
                C = companyId,
                K = kind,
                S = req.SubjectId,
                Tf = req.RequireTwoFactor,
                Nets = nets.ToArray(),
                Clients = clients.ToArray(),
                Terms = terminals.ToArray(),
                Mins = req.SessionMinutes,
                Max = req.MaxSessions,
                req.Note,
                U = actor?.UserId
            }, cancellationToken: ct));
        }

        // Reread so both the log and the reply reflect what the database now holds; after is null
        // when the row was just soft-deleted.
        var after = await LoadAsync(conn, companyId, kind, req.SubjectId, ct);
        // For example: "role 'Cashier': sign-in policy - two-factor required; apps WEB, POS".
        var what = after is null ? $"{kind.ToLowerInvariant()} '{subjectName}': sign-in policy removed"
                   : $"{kind.ToLowerInvariant()} '{subjectName}': sign-in policy - " + string.Join("; ", Describe(after));
        await PermissionChangeLog.WriteAsync(conn, companyId, actor?.UserId, actor?.Username,
            "ACCESS_POLICY", kind, req.SubjectId, subjectName, what,
            before is null ? null : JsonSerializer.SerializeToNode(ToDto(before)),
            after is null ? null : JsonSerializer.SerializeToNode(ToDto(after)),
            http.Connection.RemoteIpAddress?.ToString());

        return Results.Ok(after is null ? Empty(kind, req.SubjectId) : ToDto(after));
    }

    /// <summary>
    /// Yields a phrase only for each part that is set, always in this order, for the change-log
    /// message.
    /// </summary>
    private static IEnumerable<string> Describe(AccessPolicyRow r)
    {
        if (r.RequireTwoFactor) yield return "two-factor required";
        if (r.AllowedNetworks.Length > 0) yield return "networks " + string.Join(", ", r.AllowedNetworks);
        if (r.AllowedClients.Length > 0) yield return "apps " + string.Join(", ", r.AllowedClients);
        if (r.AllowedTerminals.Length > 0) yield return "POS terminals " + string.Join(", ", r.AllowedTerminals);
        if (r.SessionMinutes is { } mins) yield return $"session {mins} min";
        if (r.MaxSessions is { } max) yield return $"{max} session(s) at a time";
    }

    // (display name, is that subject an Admin)
    private static async Task<(string? Name, bool IsAdmin)> SubjectAsync(NpgsqlConnection conn, string kind, Guid id, CancellationToken ct)
    {
        // A role counts as Admin purely by its name, compared case-insensitively, so "admin" also
        // qualifies.
        if (kind == "ROLE")
        {
            var name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT name FROM role WHERE id = @Id AND NOT is_deleted", new { Id = id }, cancellationToken: ct));
            return (name, string.Equals(name, "Admin", StringComparison.OrdinalIgnoreCase));
        }
        // A user counts as Admin when they hold any live assignment to a live role whose
        // lower-cased name is 'admin'.
        var row = await conn.QuerySingleOrDefaultAsync<(string Username, bool IsAdmin)?>(new CommandDefinition("""
            SELECT u.username::text, EXISTS (SELECT 1 FROM user_role ur JOIN role r ON r.id = ur.role_id
                                 WHERE ur.user_id = u.id AND NOT ur.is_deleted AND NOT r.is_deleted AND lower(r.name) = 'admin')
            FROM app_user u WHERE u.id = @Id AND NOT u.is_deleted
            """, new { Id = id }, cancellationToken: ct));
        // A missing user gives (null, false); callers treat the null name as not found.
        return row is null ? (null, false) : (row.Value.Username, row.Value.IsAdmin);
    }

    /// <summary>
    /// True only for a live assignment of that role to that user.
    /// </summary>
    private static Task<bool> ActorHasRoleAsync(NpgsqlConnection conn, Guid userId, Guid roleId, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (SELECT 1 FROM user_role WHERE user_id = @U AND role_id = @R AND NOT is_deleted)
            """, new { U = userId, R = roleId }, cancellationToken: ct));

    /// <summary>What one user would get to do right now, and through which policies.</summary>
    public static async Task<IResult> EffectiveAsync(Guid userId, NpgsqlDataSource db, HttpContext http, CancellationToken ct)
    {
        // The user is looked up by id alone; combining role and user policies is left to
        // AccessPolicyResolver.
        await using var conn = await db.OpenConnectionAsync(ct);
        var username = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT username::text FROM app_user WHERE id = @Id AND NOT is_deleted", new { Id = userId }, cancellationToken: ct));
        if (username is null) return ApiErrors.NotFound("User not found.");

        var policy = await AccessPolicyResolver.ResolveAsync(conn, userId, ct);
        var tf = await AccessPolicyResolver.TwoFactorEnabledAsync(conn, userId, ct);
        // A session counts as live when its lease is unreleased, not deleted, and has sent a
        // heartbeat in the last 10 minutes.
        var liveSessions = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
            SELECT COUNT(*)::int FROM seat_lease WHERE user_id = @U AND released_at IS NULL AND NOT is_deleted
              AND heartbeat_at > now() - interval '10 minutes'
            """, new { U = userId }, cancellationToken: ct));

        // NetworkAllowed is evaluated against the address of the caller making this request, not
        // an address the user last signed in from.
        return Results.Ok(new AccessPolicyEffectiveDto(userId, username,
            policy.RequireTwoFactor, tf, policy.NetworkLists.Count > 0,
            policy.NetworkAllowed(http.Connection.RemoteIpAddress),
            policy.SessionMinutes, policy.MaxSessions, liveSessions, policy.Describe().ToList()));
    }

    /// <summary>Every user and whether they have finished setting up two-factor.</summary>
    public static async Task<IResult> TwoFactorUsersAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // Lists active users by username. Enabled falls back to false when no two-factor row
        // exists, and Recovery counts only unused, live recovery codes.
        var rows = (await conn.QueryAsync<(Guid Id, string Username, string? FullName, bool Enabled, DateTime? EnrolledAt, int Recovery)>(
            new CommandDefinition("""
            SELECT u.id, u.username::text, u.full_name, COALESCE(t.enabled, false), t.enrolled_at,
                   (SELECT COUNT(*)::int FROM user_recovery_code c WHERE c.user_id = u.id AND c.used_at IS NULL AND NOT c.is_deleted)
            FROM app_user u LEFT JOIN user_two_factor t ON t.user_id = u.id AND NOT t.is_deleted
            WHERE u.is_active AND NOT u.is_deleted ORDER BY u.username
            """, cancellationToken: ct))).AsList();

        var list = new List<TwoFactorUserDto>();
        foreach (var r in rows)
        {
            // The policy is resolved once per user on the same connection, so the number of calls
            // grows with the number of users.
            var policy = await AccessPolicyResolver.ResolveAsync(conn, r.Id, ct);
            // The stored enrolment time is marked as UTC before it becomes a DateTimeOffset.
            list.Add(new TwoFactorUserDto(r.Id, r.Username, r.FullName, r.Enabled, policy.RequireTwoFactor,
                r.EnrolledAt is null ? null : new DateTimeOffset(DateTime.SpecifyKind(r.EnrolledAt.Value, DateTimeKind.Utc)),
                r.Recovery));
        }
        return Results.Ok(list);
    }

    /// <summary>
    /// Clears a user's second factor so they can set it up again from scratch, and signs
    /// them out everywhere.
    /// </summary>
    public static async Task<IResult> ResetTwoFactorAsync(Guid userId, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, SeatLeases seats, IAuditWriter audit, HttpContext http, CancellationToken ct)
    {
        // The order matters: check the subject, refuse an Admin target to a non-Admin and refuse
        // the actor's own account, then clear, revoke, and log.
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (name, isAdmin) = await SubjectAsync(conn, "USER", userId, ct);
        if (name is null) return ApiErrors.NotFound("User not found.");
        // Switching an Admin's second factor off would let an administrator strip the
        // protection from an Admin without anyone else being involved.
        if (isAdmin && actor is not null && !actor.IsAdmin)
            return Results.Json(new ApiError("PRIVILEGE_ESCALATION",
                "Only an Admin can reset an Admin's two-factor.", null, null), statusCode: 403);
        // Switching your own protection off from here would be a bypass; there is a page for it.
        if (actor is not null && actor.UserId == userId)
            return ApiErrors.Validation("You cannot reset your own two-factor here. Use My account, or ask another administrator.");

        // had holds ClearAsync's result and is written to the audit entry.
        var had = await TwoFactorStore.ClearAsync(conn, userId, actor?.UserId, ct);
        // Revoking after clearing means every existing session ends, so the user must sign in
        // again and set up two-factor afresh.
        await SessionRevocation.RevokeUserAsync(conn, seats, userId, null, ct);

        // The reset is written both to the general audit trail and to the permission change log,
        // which has no before or after snapshot here.
        await audit.WriteAsync("auth.2fa.reset.admin", "app_user", userId, new { name, had }, ct);
        await PermissionChangeLog.WriteAsync(conn, companyId, actor?.UserId, actor?.Username,
            "TWO_FACTOR", "USER", userId, name, $"user '{name}': two-factor reset by an administrator", null, null,
            http.Connection.RemoteIpAddress?.ToString());
        return Results.Ok(new OkDto(true));
    }
}
