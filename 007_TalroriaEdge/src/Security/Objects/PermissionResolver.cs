using System.Collections.Concurrent;
using System.Linq;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Security.Objects;

/// Resolves a user's ObjectAccess: role grants, role_object_permission rows and user_object_permission
/// exceptions, with the legacy report table folded into the new shape, so nothing downstream needs to know
/// which world a grant came from.
///
/// CACHED per user against a stamp of count:max(row_version) for every table the resolver reads, plus the
/// user's own row_version.
public sealed class PermissionResolver {
    /// <summary>
    /// Each new instance replaces Shared, so Shared always refers to the most recently constructed
    /// resolver.
    /// </summary>
    public static PermissionResolver Shared { get; private set; } = new();

    private bool? _hasObjectTables; // null = not yet probed
    private readonly ConcurrentDictionary<Guid, Entry> _cache = new();

    public PermissionResolver() {
        Shared = this;
    }

    /// For actions that run outside a request - sync jobs, background workers - where there is no
    /// HttpContext and no claims.
    public async Task<ObjectAccess> ResolveForUserAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) {
        // Only an active, undeleted and unlocked user resolves. Any other user gets null, and
        // callers must treat null as no access.
        var me = await conn.QuerySingleOrDefaultAsync<(bool Cost, bool Price, bool Credit, decimal? Disc)?>(new CommandDefinition(
            "SELECT can_see_cost AS Cost, can_edit_price AS Price, credit_override AS Credit, max_discount_pct AS Disc FROM app_user WHERE id = @UserId AND is_active AND NOT is_deleted AND NOT is_locked",
            new { UserId = userId }, cancellationToken: ct));
        if (me is null) return null;
        // isAdmin is passed as false here; ResolveAsync derives admin only from a role named Admin
        // and never reads this argument.
        return await ResolveAsync(conn, userId, false, me.Value.Cost, me.Value.Price, me.Value.Credit, me.Value.Disc, ct);
    }

    /// <summary>
    /// count:max(row_version) changes on insert, on delete and on any update that bumps
    /// row_version. For example, "12:340" becoming "11:340" shows a removed row. The app_user part
    /// catches changes to the user's own flags. {0} receives the object-table parts when those
    /// tables exist.
    /// </summary>
    private const string StampSql = """
        SELECT concat_ws('|',
          (SELECT count(*)::text || ':' || coalesce(max(row_version), 0)::text FROM role_permission),
          (SELECT count(*)::text || ':' || coalesce(max(row_version), 0)::text FROM user_role),
          (SELECT count(*)::text || ':' || coalesce(max(row_version), 0)::text FROM role),
          (SELECT count(*)::text || ':' || coalesce(max(row_version), 0)::text FROM role_report_access),
          (SELECT row_version::text FROM app_user WHERE id = @UserId)
          {0})
        """;

    public async Task<ObjectAccess> ResolveAsync(NpgsqlConnection conn, Guid userId, bool isAdmin,
        bool canSeeCost, bool canEditPrice, bool creditOverride, decimal? maxDiscountPct, CancellationToken ct) {
        var objectTables = await HasObjectTablesAsync(conn, ct);

        // Every table whose ROWS this resolver reads must be in the stamp, including the object tables when present.
        var stampSql = string.Format(StampSql, objectTables
            ? ", (SELECT count(*)::text || ':' || coalesce(max(row_version), 0)::text FROM role_object_permission)\n, (SELECT count(*)::text || ':' || coalesce(max(row_version), 0)::text FROM user_object_permission)"
            : "");
        // A missing user makes the last concat_ws argument NULL, which concat_ws skips, so the
        // stamp is still a string.
        var stamp = await conn.ExecuteScalarAsync<string>(new CommandDefinition(stampSql, new { UserId = userId }, cancellationToken: ct)) ?? "";
        // A hit is reused only when the whole stamp matches, so any change to a stamped table
        // refetches every cached user on that user's next call.
        if (_cache.TryGetValue(userId, out var hit) && hit.Stamp == stamp) return hit.Access;

        var roles = (await conn.QueryAsync<(Guid Id, string Name)>(new CommandDefinition(
            "SELECT DISTINCT r.id AS Id, r.name AS Name\nFROM user_role ur JOIN role r ON r.id = ur.role_id\nWHERE ur.user_id = @UserId AND NOT ur.is_deleted AND NOT r.is_deleted",
            new { UserId = userId }, cancellationToken: ct))).AsList();

        // An empty role list gives an empty array, so ANY(@Ids) matches nothing and the grant
        // lookups come back empty without errors.
        var ids = roles.Select(r => r.Id).ToArray();

        var grants = (await conn.QueryAsync<(Guid RoleId, string Key)>(new CommandDefinition(
            "SELECT role_id AS RoleId, perm_key AS Key FROM role_permission\nWHERE role_id = ANY(@Ids) AND NOT is_deleted AND allowed",
            new { Ids = ids }, cancellationToken: ct))).ToLookup(x => x.RoleId, x => x.Key);

        var legacyReport = (await conn.QueryAsync<(Guid RoleId, string Key, bool Allowed)>(new CommandDefinition(
            "SELECT role_id AS RoleId, report_key AS Key, allowed AS Allowed FROM role_report_access WHERE role_id = ANY(@Ids) AND NOT is_deleted",
            new { Ids = ids }, cancellationToken: ct))).ToLookup(x => x.RoleId);

        // Starts as an empty lookup so that indexing by role id later works whether or not the
        // object tables exist. userRows stays null when they do not.
        var objRows = Array.Empty<(Guid RoleId, string Obj, string Action, bool Allow)>().ToLookup(x => x.RoleId, x => (x.Obj, x.Action, x.Allow));
        Dictionary<(string, string), bool> userRows = null;
        if (objectTables) {
            objRows = (await conn.QueryAsync<(Guid RoleId, string Obj, string Action, string Effect)>(new CommandDefinition(
                "SELECT role_id AS RoleId, object_key AS Obj, action AS Action, effect AS Effect FROM role_object_permission\nWHERE role_id = ANY(@Ids) AND NOT is_deleted",
                new { Ids = ids }, cancellationToken: ct))).ToLookup(x => x.RoleId, x => (x.Obj, x.Action, Allow: x.Effect == "ALLOW"));
            userRows = (await conn.QueryAsync<(string Obj, string Action, string Effect)>(new CommandDefinition(
                "SELECT object_key AS Obj, action AS Action, effect AS Effect FROM user_object_permission WHERE user_id = @UserId AND NOT is_deleted",
                new { UserId = userId }, cancellationToken: ct))).ToDictionary(x => (x.Obj, x.Action), x => x.Effect == "ALLOW");
        }

        var roleAccess = new List<RoleAccess>();
        foreach (var (id, name) in roles) {
            // Legacy report rows are folded first, so that role_object_permission rows for the
            // same pair replace them in the next line.
            var report = LegacyReportRows(legacyReport[id].Select(x => (x.Key, x.Allowed)));
            // Object rows OVERRIDE the folded legacy ones.
            foreach (var (obj, action, allow) in objRows[id]) report[(obj, action)] = allow;
            roleAccess.Add(new RoleAccess(name, grants[id], report));
        }

        // The Admin check is case-insensitive on the role name. A null max discount is passed as
        // the final flag to mean no discount limit.
        var access = new ObjectAccess(roles.Any(r => string.Equals(r.Name, "Admin", StringComparison.OrdinalIgnoreCase)),
            roleAccess, userRows, canSeeCost, canEditPrice, creditOverride, maxDiscountPct == null);
        // The entry is stored with the stamp read before the queries, so a change made mid-resolve
        // shows up as a mismatch on the next call.
        _cache[userId] = new Entry(stamp, access);
        return access;
    }

    /// LEGACY REPORT ACCESS, CONVERTED. Source rows are EXPLICIT: a missing row means "fall back to the
    /// seed", not "allowed". The conversions are:
    ///   group:<g>  DENY  -> reports.<g> view DENY
    ///   report:<k> DENY  -> ForReport(k) view DENY
    ///   report:<k> ALLOW -> ForReport(k) view ALLOW, only when the report's group was denied
    /// Everything else falls back to the seed.
    public static Dictionary<(string, string), bool> LegacyReportRows(IEnumerable<(string Key, bool Allowed)> rows) {
        var all = rows.ToList();
        // Denied groups are collected before the loop, so a report ALLOW is judged against every
        // group DENY regardless of the order of the rows.
        var groupDeny = new HashSet<string>(all.Where(x => !x.Allowed && x.Key.StartsWith("group:", StringComparison.Ordinal)).Select(x => x.Key["group:".Length..]), StringComparer.Ordinal);
        var map = new Dictionary<(string, string), bool>();
        foreach (var (key, allowed) in all) {
            if (key.StartsWith("group:", StringComparison.Ordinal)) {
                // A group ALLOW adds no row, and the seed decides.
                if (!allowed) map[($"reports.{key["group:".Length..]}", "view")] = false; // explicit DENY blocks the whole group
            } else if (key.StartsWith("report:", StringComparison.Ordinal)) {
                var k = key["report:".Length..];
                var view = PermissionObjectCatalog.ForReport(k);
                if (!allowed) map[(view, "view")] = false;                                // DENY always wins
                else if (groupDeny.Contains(ReportAccess.GroupOf(k))) map[(view, "view")] = true; // exception inside a denied group
            }
        }
        return map;
    }

    private async Task<bool> HasObjectTablesAsync(NpgsqlConnection conn, CancellationToken ct) {
        if (_hasObjectTables is { } b) return b;
        var present = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT to_regclass('public.role_object_permission') IS NOT NULL AND to_regclass('public.user_object_permission') IS NOT NULL",
            cancellationToken: ct));
        // Only true is cached, so each call keeps querying until the tables appear, after which
        // there are no further probes.
        if (present) _hasObjectTables = true; // never cached as false, so the tables are probed again until they appear.
        return present;
    }

    /// Explicit invalidation. The stamp already covers any change made through the tables it reads, so this
    /// is only needed where something changes access outside that path.
    public void Invalidate(Guid? userId = null) {
        // With no id, every user's entry is cleared.
        if (userId is { } id) _cache.TryRemove(id, out _);
        else _cache.Clear();
    }

    private sealed record Entry(string Stamp, ObjectAccess Access);
}
