/*
 * Audits security-admin changes to roles and users by snapshotting access state before and after
 * the endpoint runs. Only mutating requests whose normalized path starts with "users" or
 * "admin/report-access" are handled; every other request passes straight to the endpoint. For a
 * 2xx result, the snapshots are diffed by key, and one row per created, changed or deleted subject
 * is written through PermissionChangeLog.WriteAsync, with Describe building the summary text.
 * Errors from snapshotting or logging are swallowed, so they never change the result returned.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace Talroria.Edge.Security.Model;

/// <summary>
/// Field-level audit for security-admin changes (roles + users): compares a before/after
/// state of the full role set (incl. all permission flags) or user access, and records
/// exactly what changed. Wraps the /users and /admin/report-access routes.
/// </summary>
public sealed class PermissionChangeAuditFilter : IEndpointFilter
{
    private readonly IUserContextAccessor _users;
    private readonly NpgsqlDataSource _db;
    private readonly Api.RequestScope _scope;
    public PermissionChangeAuditFilter(IUserContextAccessor users, NpgsqlDataSource db, Api.RequestScope scope)
    { _users = users; _db = db; _scope = scope; }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        // When IsMutating returns false, neither snapshot is taken and no audit work is done.
        if (!FilterSupport.IsMutating(http.Request.Method)) return await next(ctx);

        var segs = PermissionCatalog.NormalizedSegments(http.Request.Path.Value ?? "/");
        var target =
            segs.Length > 0 && (segs[0] == "users" ||
                                (segs[0] == "admin" && segs.Length > 1 && segs[1] == "report-access"));
        if (!target) return await next(ctx);
        var ct = http.RequestAborted;

        Dictionary<string, AccessSnapshot>? before = null;
        // If this first snapshot throws, before stays null and the whole diff step is skipped, so
        // nothing is logged for this request.
        try { before = await SnapshotAsync(ct); } catch { }                  // audit never blocks

        var result = await next(ctx);
        try
        {
            // A result that does not implement IStatusCodeHttpResult counts as 200, so it is
            // audited; for example, 204 is logged and 400 is not.
            var code = (result as IStatusCodeHttpResult)?.StatusCode ?? 200;
            if (before is not null && code >= 200 && code < 300)
            {
                // CancellationToken.None is used from here on so that a client disconnecting after
                // the endpoint has committed cannot cut the audit short.
                var after = await SnapshotAsync(CancellationToken.None);
                var actor = await _users.GetAsync(CancellationToken.None);
                var cid = await _scope.CompanyIdAsync(CancellationToken.None);
                var ip = http.Connection.RemoteIpAddress?.ToString();
                // One connection is opened and shared by every log write for this request.
                await using var conn = await _db.OpenConnectionAsync(CancellationToken.None);
                // Keys in the after snapshot are visited first; a role or user that disappears
                // (soft-deleted) is logged as a deletion afterwards.
                foreach (var (key, now) in after)
                {
                    before.TryGetValue(key, out var was);
                    // Equal state means nothing is logged; a null was means the key is new, and
                    // Describe reports it as created.
                    if (was is not null && JsonNode.DeepEquals(was.State, now.State)) continue;
                    await PermissionChangeLog.WriteAsync(conn, cid, actor?.UserId, actor?.Username,
                        now.Kind, now.SubjectKind, now.SubjectId, now.Name, Describe(was, now),
                        was?.State, now.State, ip);
                }
                // This second pass catches keys present only before, logged with a null after
                // state.
                foreach (var (key, was) in before)
                {
                    if (after.ContainsKey(key)) continue;
                    await PermissionChangeLog.WriteAsync(conn, cid, actor?.UserId, actor?.Username,
                        was.Kind, was.SubjectKind, was.SubjectId, was.Name,
                        $"{was.SubjectKind.ToLowerInvariant()} '{was.Name}' deleted",
                        was.State, null, ip);
                }
            }
        } catch { }
        return result;
    }

    /// <summary>
    /// Kind is the change_kind written to the log; State is the JSON compared between the two
    /// snapshots.
    /// </summary>
    internal sealed record AccessSnapshot(string Kind, string SubjectKind, Guid SubjectId, string Name, JsonNode State);

    private async Task<Dictionary<string, AccessSnapshot>> SnapshotAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, AccessSnapshot>();
        await using var conn = await _db.OpenConnectionAsync(ct);

        // Aggregated arrays are sorted, so row order alone never shows up as a change; COALESCE
        // turns a role with no allowed permissions into an empty array instead of NULL.
        var roles = await Dapper.SqlMapper.QueryAsync<(Guid Id, string Name, string[] Perms)>(conn,
            new Dapper.CommandDefinition(
                """
                SELECT r.id, r.name,
                       COALESCE(array_agg(rp.perm_key ORDER BY rp.perm_key) FILTER (WHERE rp.allowed AND NOT rp.is_deleted), ARRAY[]::text[])
                FROM role r LEFT JOIN role_permission rp ON rp.role_id = r.id
                WHERE NOT r.is_deleted GROUP BY r.id, r.name
                """,
                cancellationToken: ct));
        // The "ROLE:" and "USER:" prefixes keep role and user ids in separate key spaces within
        // one map.
        foreach (var r in roles)
            map[$"ROLE:{r.Id}"] = new AccessSnapshot("ROLE_PERMISSIONS", "ROLE", r.Id, r.Name,
                new JsonObject { ["name"] = r.Name, ["permissions"] = JsonSerializer.SerializeToNode(r.Perms) });

        var users = await Dapper.SqlMapper.QueryAsync<(Guid Id, string Username, string[] Roles, string[] Branches,
            bool SeeCost, bool EditPrice, bool Credit, decimal? MaxDisc, bool Active, bool Locked)>(conn,
            new Dapper.CommandDefinition(
                """
                SELECT u.id, u.username::text,
                       COALESCE((SELECT array_agg(r.name ORDER BY r.name) FROM user_role ur JOIN role r ON r.id = ur.role_id
                                 WHERE ur.user_id = u.id AND NOT ur.is_deleted), ARRAY[]::text[]),
                       COALESCE((SELECT array_agg(b.code ORDER BY b.code) FROM user_branch ub JOIN branch b ON b.id = ub.branch_id
                                 WHERE ub.user_id = u.id AND NOT ub.is_deleted), ARRAY[]::text[]),
                       u.can_see_cost, u.can_edit_price, u.credit_override, u.max_discount_pct, u.is_active, u.is_locked
                FROM app_user u WHERE NOT u.is_deleted
                """,
                cancellationToken: ct));
        foreach (var (Id, Username, Roles, Branches, SeeCost, EditPrice, Credit, MaxDisc, Active, Locked) in users)
            map[$"USER:{Id}"] = new AccessSnapshot("USER_ACCESS", "USER", Id, Username,
                new JsonObject
                {
                    ["roles"] = JsonSerializer.SerializeToNode(Roles),
                    ["branches"] = JsonSerializer.SerializeToNode(Branches),
                    ["canSeeCost"] = SeeCost,
                    ["canEditPrice"] = EditPrice,
                    ["creditOverride"] = Credit,
                    ["maxDiscountPct"] = MaxDisc,
                    ["isActive"] = Active,
                    ["isLocked"] = Locked,
                });
        return map;
    }

    /// <summary>
    /// For a new subject this returns a "created" line; otherwise it lists per-key differences
    /// between two JSON objects, joined with "; ".
    /// </summary>
    private static string Describe(AccessSnapshot? was, AccessSnapshot now)
    {
        if (was is null) return $"{now.SubjectKind.ToLowerInvariant()} '{now.Name}' created";
        var changes = new List<string>();
        if (now.State is JsonObject nowObj && was.State is JsonObject wasObj)
        {
            foreach (var (key, val) in nowObj)
            {
                if (JsonNode.DeepEquals(wasObj[key], val)) continue;
                // Arrays are reported as set differences: roles ["A","B"] to ["B","C"] gives
                // "roles +C; roles -A". With 10 added items, the first 8 are listed, followed by "
                // (+2 more)".
                if (val is JsonArray arr && wasObj[key] is JsonArray oldArr)
                {
                    // Except is set-based, so duplicates collapse and a change only in how often a
                    // value repeats adds nothing here.
                    var added = arr.Select(x => x?.ToString() ?? "").Except(oldArr.Select(x => x?.ToString() ?? "")).ToList();
                    var removed = oldArr.Select(x => x?.ToString() ?? "").Except(arr.Select(x => x?.ToString() ?? "")).ToList();
                    if (added.Count > 0) changes.Add($"{key} +{string.Join(",", added.Take(8))}{(added.Count > 8 ? $" (+{added.Count - 8} more)" : "")}");
                    if (removed.Count > 0) changes.Add($"{key} -{string.Join(",", removed.Take(8))}{(removed.Count > 8 ? $" (-{removed.Count - 8} more)" : "")}");
                }
                else changes.Add($"{key}: {wasObj[key]?.ToJsonString() ?? "null"} -> {val?.ToJsonString() ?? "null"}");
            }
        }
        return $"{now.SubjectKind.ToLowerInvariant()} '{now.Name}': {string.Join("; ", changes)}";
    }
}
