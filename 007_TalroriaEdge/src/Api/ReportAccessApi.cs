using Dapper;
using Npgsql;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Api;

/// <summary>
/// Per-role access to the reports. The <c>Admin</c> role is never blocked.
/// </summary>
internal static class ReportAccessApi
{
    public static void MapTalroriaReportAccess(this IEndpointRouteBuilder api)
    {
        api.MapGet("reports/access", MyAccessAsync);
        api.MapGet("admin/report-access", AdminListAsync);
        api.MapPut("admin/report-access/{roleId:guid}", SaveRoleAsync);
    }

    // ── my access ──────────────────────────────────────────────────────
    // Every known report slug, plus the slugs and groups the current user
    // may not view. An admin, and a request without a user, get empty
    // deny lists.
    public sealed record MyReportAccessDto(bool IsAdmin, string[] KnownSlugs, string[] DeniedSlugs, string[] DeniedGroups);

    public static async Task<IResult> MyAccessAsync(NpgsqlDataSource db, IUserContextAccessor users, CancellationToken ct)
    {
        // A null accessor is treated like an absent user, so the caller gets every slug and no
        // denials.
        var user = users is null ? null : await users.GetAsync(ct);
        var known = Enumerable.Select(ReportAccess.Reports, r => r.Slug).ToArray();

        if (user is null || user.IsAdmin)
            return Results.Ok(new MyReportAccessDto(user?.IsAdmin ?? false, known, [], []));

        // Each report is checked on its own slug, and each group on "reports." plus its key. A
        // user can therefore be denied a group while still holding some of its reports, and the
        // reverse.
        var deniedSlugs = known.Where(s => !user.Can(PermissionObjectCatalog.ForReport(s), "view")).ToArray();
        var deniedGroups = ReportAccess.Groups
            .Where(g => !user.Can("reports." + g.Key, "view"))
            .Select(g => g.Key).ToArray();

        return Results.Ok(new MyReportAccessDto(false, known, deniedSlugs, deniedGroups));
    }

    // ── admin: list every role with its rules ──────────────────────────
    // Groups and reports come from the catalog; each role carries only the
    // rules stored for it, so a key without a row has no stored rule.
    public sealed record ReportGroupDto(string Key, string Label, string Hint);
    public sealed record ReportItemDto(string Slug, string Label, string Group);
    public sealed record RoleAccessDto(Guid Id, string Name, bool IsAdmin, Dictionary<string, bool> Rules);
    public sealed record ReportAccessAdminDto(ReportGroupDto[] Groups, ReportItemDto[] Reports, RoleAccessDto[] Roles);

    private sealed class RoleRef
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    private sealed class RuleRow
    {
        public Guid RoleId { get; set; }
        public string Key { get; set; } = "";
        public bool Allowed { get; set; }
    }

    public static async Task<IResult> AdminListAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);

        var roles = (await conn.QueryAsync<RoleRef>(new CommandDefinition(RolesSql,
            cancellationToken: ct))).AsList();

        var rows = (await conn.QueryAsync<RuleRow>(new CommandDefinition(RulesSql,
            cancellationToken: ct))).ToLookup(r => r.RoleId);

        return Results.Ok(new ReportAccessAdminDto(
            Groups: ReportAccess.Groups.Select(g => new ReportGroupDto(g.Key, g.Label, g.Hint)).ToArray(),
            Reports: ReportAccess.Reports.Select(r => new ReportItemDto(r.Slug, r.Label, r.Group)).ToArray(),
            Roles: roles.Select(r => new RoleAccessDto(
                r.Id, r.Name, IsAdmin: r.Name == "Admin",
                Rules: rows[r.Id].ToDictionary(x => x.Key, x => x.Allowed))).ToArray()));
    }

    private const string RolesSql =
        "SELECT id AS Id, name AS Name FROM role WHERE NOT is_deleted ORDER BY (name = 'Admin') DESC, name";

    private const string RulesSql = """
        SELECT role_id AS RoleId, report_key AS Key, allowed AS Allowed FROM role_report_access WHERE NOT is_deleted
        """;

    // ── admin: save one role ───────────────────────────────────────────
    // request.Rules replaces the role's entire rule set: keys absent from it
    // are soft-deleted, not left behind. The upsert clears is_deleted, so
    // re-ticking a removed row revives it rather than adding a second one.
    public sealed record SaveReportAccessRequest(Dictionary<string, bool> Rules);

    public static async Task<IResult> SaveRoleAsync(
        Guid roleId, SaveReportAccessRequest req,
        NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // A missing Rules map is read as an empty one, which clears every rule of the role.
        var rules = req.Rules ?? [];
        // All keys are checked before the connection opens, so one bad key rejects the whole
        // request and nothing is written.
        foreach (var key in rules.Keys)
        {
            if (!ReportAccess.IsValidKey(key))
                return ApiErrors.Validation($"'{key}' is not a report group or report. Use group:<name> or report:<slug>.");
        }

        var actor = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        var role = await conn.QuerySingleOrDefaultAsync<RoleRef>(new CommandDefinition(OneRoleSql,
            new { Id = roleId }, cancellationToken: ct));
        if (role is null)
            return ApiErrors.NotFound($"Role {roleId} not found.");

        // Admin sees everything - rows for it would be dead data that reads as
        // if they narrowed something.
        if (role.Name == "Admin")
            return ApiErrors.Validation("The Admin role always has access to every report; its access cannot be changed.");

        // Transaction: between the soft-delete pass and the upserts the role's
        // rule set is empty, and a concurrent request must not see that gap.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Soft-deletes every live rule of this role whose key is not in the request. With an empty
        // request, ANY over an empty array is false, so all of the role's rules are removed.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE role_report_access SET is_deleted = true, updated_by = @Actor
            WHERE role_id = @RoleId AND NOT is_deleted AND NOT (report_key = ANY(@Keys))
            """,
            new { RoleId = roleId, Actor = actor, Keys = rules.Keys.ToArray() },
            cancellationToken: ct, transaction: tx));

        foreach (var (key, allowed) in rules)
        {
            // The upsert is keyed on (role_id, report_key). A key that was soft-deleted above or
            // earlier gets revived with its new value instead of failing on the conflict.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO role_report_access (role_id, report_key, allowed, updated_by)
                VALUES (@RoleId, @Key, @Allowed, @Actor)
                ON CONFLICT (role_id, report_key)
                DO UPDATE SET allowed = EXCLUDED.allowed, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new { RoleId = roleId, Key = key, Allowed = allowed, Actor = actor },
                cancellationToken: ct, transaction: tx));
        }

        await tx.CommitAsync(ct);

        // The audit entry is written only after the commit. If the audit write fails, the rules
        // are still saved.
        await audit.WriteAsync("security.report-access.changed", "role", roleId,
            new
            {
                role = role.Name,
                denied = rules.Where(r => !r.Value).Select(r => r.Key).OrderBy(k => k).ToArray(),
                allowed = rules.Where(r => r.Value).Select(r => r.Key).OrderBy(k => k).ToArray(),
            },
            ct);

        // The response echoes the request's rules rather than re-reading them. A key absent here
        // has no live row after the save.
        return Results.Ok(new RoleAccessDto(role.Id, role.Name, IsAdmin: false, new Dictionary<string, bool>(rules)));
    }

    private const string OneRoleSql = """
        SELECT id AS Id, name AS Name FROM role WHERE id = @Id AND NOT is_deleted
        """;
}
