/*
 * Serves the object-level permission API over PostgreSQL through Dapper, combining the static
 * PermissionObjectCatalog tree with role, user and legacy report rows. Role access is assembled by
 * LoadRoleAsync, which merges legacy report rows with per-object rows, and is then handed to
 * ObjectAccess and PermissionResolver to explain or decide each object and action. Every write
 * handler follows one order: validate the input and apply the owner-ceiling, snapshot the current
 * state, write inside one transaction using soft deletes and upserts, commit, call
 * resolver.Invalidate, then write a before/after entry to PermissionChangeLog. A caller marked
 * IsAdmin skips the ceiling, and the role named "Admin" cannot be edited here.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Api;

/// <summary>
/// Object-level permissions: the effective picture a person has, who has what, the grant matrix,
/// copying and overrides. All of it is derived from the per-object rule table
/// plus the module-level <c>role_permission</c>, resolved by the same code that enforces it
/// (<see cref="PermissionResolver"/>).
/// </summary>
internal static class PermissionObjectsApi
{
    /// <summary>
    /// Registers eight routes on the given builder and returns the same builder so registration
    /// calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaPermissionObjects(this IEndpointRouteBuilder api)
    {
        api.MapGet("/security/objects", ObjectsAsync);
        api.MapGet("/security/roles/{id:guid}/matrix", RoleMatrixAsync);
        api.MapPut("/security/roles/{id:guid}/matrix", SaveRoleMatrixAsync);
        api.MapPost("/security/roles/{id:guid}/copy-from/{sourceId:guid}", CopyFromAsync);
        api.MapGet("/security/users/{id:guid}/effective", UserEffectiveAsync);
        api.MapGet("/security/users/{id:guid}/object-overrides", GetUserOverridesAsync);
        api.MapPut("/security/users/{id:guid}/object-overrides", SaveUserOverridesAsync);
        api.MapGet("/security/me/access", MyAccessAsync);
        return api;
    }

    /// <summary>The catalogue the front end renders the matrix and the action catalogue from.</summary>
    public static IResult ObjectsAsync() =>
        Results.Ok(new ObjectsDto(
            PermissionObjectCatalog.All.Select(o => new ObjectDto(o.Key, o.Parent, o.Module, o.Kind.ToString(), o.Label, o.DocType, o.Actions)).ToArray(),
            PermissionObjectCatalog.All.SelectMany(o => o.Actions).Distinct().Select(PermissionObjectCatalog.ActionDef)
                .Select(a => new ActionDto(a.Name, a.Label, a.Inherits, a.Special, a.Risk, a.Enforcement)).ToArray()));

    /// <summary>A role's explicit object rows plus everything its module grants imply.</summary>
    private static async Task<RoleAccess?> LoadRoleAsync(NpgsqlConnection conn, Guid roleId, CancellationToken ct)
    {
        // Soft-deleted roles are filtered out here, so a deleted role loads as null exactly like a
        // missing one.
        var role = await conn.QuerySingleOrDefaultAsync<RoleRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, is_system AS IsSystem FROM role WHERE id = @Id AND NOT is_deleted",
            new { Id = roleId }, cancellationToken: ct));
        // Callers treat null as a role that grants nothing.
        if (role is null) return null;

        // Only allowed module grants are read, so a role_permission row with allowed = false is
        // simply absent from the grant list.
        var grants = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT perm_key FROM role_permission WHERE role_id = @Id AND NOT is_deleted AND allowed",
            new { Id = roleId }, cancellationToken: ct));
        var rows = (await conn.QueryAsync<(string Key, bool Allowed)>(new CommandDefinition(
            "SELECT report_key AS Key, allowed AS Allowed FROM role_report_access WHERE role_id = @Id AND NOT is_deleted",
            new { Id = roleId }, cancellationToken: ct))).ToList();
        // Legacy report rows are translated into an (object, action) → allowed map first, so that
        // the per-object rows applied below overwrite any legacy entry for the same cell.
        var report = PermissionResolver.LegacyReportRows(rows.Select(x => (x.Key, x.Allowed)));

        var objectRows = await conn.QueryAsync<(string Obj, string Action, string Effect)>(new CommandDefinition(
            "SELECT object_key AS Obj, action AS Action, effect AS Effect FROM role_object_permission WHERE role_id = @Id AND NOT is_deleted",
            new { Id = roleId }, cancellationToken: ct));
        // The effect string is compared to "ALLOW" exactly, so "DENY" and any other stored value
        // become false.
        foreach (var (obj, action, effect) in objectRows)
            report[(obj, action)] = effect == "ALLOW";

        // The Rows map handed on mixes legacy-derived and explicit object entries; callers cannot
        // tell the two apart.
        return new RoleAccess(role.Name, grants, report);
    }

    /// <summary>
    /// Builds one cell for every object and action in the catalogue, showing what this role alone
    /// grants and where each decision comes from.
    /// </summary>
    public static async Task<IResult> RoleMatrixAsync(Guid id, NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // The role row is read here for IsSystem and for the 404 answer, since LoadRoleAsync only
        // exposes the name.
        var role = await conn.QuerySingleOrDefaultAsync<RoleRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, is_system AS IsSystem FROM role WHERE id = @Id AND NOT is_deleted",
            new { Id = id }, cancellationToken: ct));
        if (role is null) return ApiErrors.NotFound("Role not found.");

        var access = await LoadRoleAsync(conn, id, ct);
        // Admin status depends only on the exact, case-sensitive role name.
        var isAdmin = role.Name == "Admin";
        // The decision set is built from this one role with no user data, so the matrix never
        // reflects any person's overrides. An unloadable role gives an empty role list.
        var decisions = new ObjectAccess(isAdmin, access is null ? [] : [access], null, false, false, false, false);
        // Capacity is preset to the catalogue's total object-action count, which is exactly how
        // many cells the loops below add.
        var cells = new List<MatrixCellDto>(PermissionObjectCatalog.ObjectActionCount);
        foreach (var o in PermissionObjectCatalog.All)
            foreach (var action in o.Actions)
            {
                // Explain runs for every cell, including explicit ones, so Allowed and Source
                // always come from the resolver's own logic even when State reports an explicit
                // row.
                var why = decisions.Explain(o.Key, action);
                bool allowed = false;
                // Rows also holds entries derived from legacy report rows, so a legacy allow or
                // deny for a report's view appears as explicit here.
                var explicitRow = access is not null && access.Rows.TryGetValue((o.Key, action), out allowed);
                // For example, an explicit DENY row gives "explicit-deny". A cell with no row that
                // is allowed through a module grant gives "inherited-allow".
                var state = explicitRow
                    ? (allowed ? "explicit-allow" : "explicit-deny")
                    : (why.Allowed ? "inherited-allow" : "inherited-deny");
                cells.Add(new MatrixCellDto(o.Key, action, state, why.Allowed, why.Source));
            }
        return Results.Ok(new RoleMatrixDto(id, role.Name, isAdmin, role.IsSystem, cells.ToArray()));
    }

    /// <summary>
    /// Expands the client's bulk rule ("all under report X, change Y") into concrete rows. The
    /// server does this rather than trusting the client to enumerate the tree, so the tree is one source.
    /// </summary>
    private static IEnumerable<(string Obj, string Action)> Expand(MatrixBulk b)
    {
        // A subtree match needs the "." separator, so object "reports.sales" matches
        // "reports.sales.daily" but not "reports.salesx". Keys absent from the catalogue expand to
        // nothing. An action that is null, empty or "*" selects every action of each matched
        // object.
        foreach (var o in PermissionObjectCatalog.All)
            if (o.Key == b.Object || (b.Subtree && o.Key.StartsWith(b.Object + ".", StringComparison.Ordinal)))
                foreach (var action in o.Actions)
                    if (string.IsNullOrEmpty(b.Action) || b.Action == "*" || b.Action == action)
                        yield return (o.Key, action);
    }

    /// <summary>
    /// Saves the role's object rules, and keeps the legacy <c>role_report_access</c> row for a
    /// report's <c>view</c> out of the way of the object rule. Only ALLOW or DENY persist; an empty
    /// effect deletes the row, which is what "inherit" means. An ALLOW the caller does not hold
    /// themselves is skipped rather than stored.
    /// </summary>
    public static async Task<IResult> SaveRoleMatrixAsync(Guid id, SaveMatrixRequest req, NpgsqlDataSource db,
        RequestScope scope, PermissionResolver resolver, HttpContext http, CancellationToken ct)
    {
        // The actor is resolved before anything else because the owner-ceiling check below needs
        // their own permissions.
        var actor = await scope.UserAsync(ct);
        var actorId = await scope.UserIdAsync(ct);
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var role = await conn.QuerySingleOrDefaultAsync<RoleRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, is_system AS IsSystem FROM role WHERE id = @Id AND NOT is_deleted",
            new { Id = id }, cancellationToken: ct));
        // The role is looked up before validating changes, so an unknown id returns 404 even when
        // the request body is invalid.
        if (role is null) return ApiErrors.NotFound("Role not found.");
        // The Admin role is refused by name, even when the request holds only clears.
        if (role.Name == "Admin")
            return ApiErrors.Validation("The Admin role always holds every permission and cannot be edited.");

        // Keyed by cell, so a repeated cell keeps its last effect. Bulk rules are applied after
        // the individual changes, so a bulk rule covering a cell overrides a single change to that
        // cell.
        var wanted = new Dictionary<(string Obj, string Action), string>();
        foreach (var c in req.Changes ?? Array.Empty<MatrixChange>())
            wanted[(c.Object, c.Action)] = c.Effect;
        foreach (var b in req.Bulk ?? Array.Empty<MatrixBulk>())
            foreach (var cell in Expand(b))
                wanted[cell] = b.Effect;

        // Snapshot of the role's rows before the write, used only for the change log.
        var before = await LoadRoleAsync(conn, id, ct);
        var changed = 0;
        var cleared = 0;
        var skipped = 0;

        // A validation failure below returns from inside the loop, and the transaction is then
        // disposed without commit, so no cell from a rejected request is kept.
        await using var tx = await conn.BeginTransactionAsync(ct);
        foreach (var ((obj, action), raw) in wanted)
        {
            // Each cell is checked against the catalogue, covering both the object key and the
            // actions declared for it, because bulk expansion only produces valid cells but
            // individual changes can name anything.
            if (!PermissionObjectCatalog.ByKey.TryGetValue(obj, out var descriptor)
                || !descriptor.Actions.Contains(action))
                return ApiErrors.Validation($"'{obj}:{action}' is not a permission of this system.");
            // Effects are upper-cased, so "allow" and "deny" are accepted as well. A null effect
            // stays null and means inherit.
            var effect = raw?.ToUpperInvariant();
            if (effect is not (null or "" or "ALLOW" or "DENY"))
                return ApiErrors.Validation($"Effect for {obj}:{action} must be ALLOW, DENY or empty (inherit).");

            // owner-ceiling: never store a grant the caller does not themselves hold.
            if (effect == "ALLOW" && actor is not null && !actor.IsAdmin && !actor.Can(obj, action))
            {
                // A refused ALLOW is counted and skipped, not reported as an error, so the rest of
                // the request still saves.
                skipped++;
                continue;
            }

            if (string.IsNullOrEmpty(effect))
            {
                // This is a soft delete. The count is the number of rows updated, so clearing a
                // cell that had no row adds 0.
                cleared += await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE role_object_permission SET is_deleted = true, updated_by = @A WHERE role_id = @R AND object_key = @O AND action = @Act AND NOT is_deleted",
                    new { R = id, O = obj, Act = action, A = actorId }, tx, cancellationToken: ct));
                // Clearing a report's view also retires the matching legacy row, so the cell truly
                // falls back to inheritance instead of to the legacy answer.
                if (action == "view")
                    cleared += await ClearLegacyReportRowAsync(conn, tx, id, obj, actorId, ct);
                continue;
            }

            // The upsert revives a soft-deleted row for the same cell and overwrites its effect,
            // so each (role, object, action) keeps at most one row.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO role_object_permission (role_id, object_key, action, effect, updated_by)
                VALUES (@R, @O, @Act, @E, @A)
                ON CONFLICT (role_id, object_key, action) DO UPDATE SET effect = EXCLUDED.effect, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new { R = id, O = obj, Act = action, E = effect, A = actorId }, tx, cancellationToken: ct));
            // Setting a report's view also retires the legacy row, so only the new object rule
            // speaks for that cell.
            if (action == "view")
                await ClearLegacyReportRowAsync(conn, tx, id, obj, actorId, ct);
            // This counts cells written, not database rows affected.
            changed++;
        }
        // The commit must come before Invalidate, or the resolver could reload and keep the old
        // rows.
        await tx.CommitAsync(ct);
        resolver.Invalidate();

        // Reloaded after commit for the log's "after" snapshot.
        var after = await LoadRoleAsync(conn, id, ct);
        // For example, 3 sets, 1 clear and 2 refusals give "role 'Sales': 3 object permission(s)
        // set, 1 cleared, 2 refused (not held by the grantor)".
        var summary = $"role '{role.Name}': {changed} object permission(s) set, {cleared} cleared" +
                      (skipped > 0 ? $", {skipped} refused (not held by the grantor)" : "");
        // The log is written outside the transaction, after the commit.
        await PermissionChangeLog.WriteAsync(conn, companyId, actorId, actor?.Username,
            "ROLE_OBJECT_PERMISSIONS", "ROLE", id, role.Name, summary,
            RowsJson(before), RowsJson(after), http.Connection.RemoteIpAddress?.ToString());
        return Results.Ok(new SaveMatrixResult(changed, cleared, skipped));
    }

    /// <summary>
    /// Turns a role's merged rows into a sorted JSON array of strings such as "+reports.sales:view"
    /// or "-stock.item:edit". Module grants are not included.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode RowsJson(RoleAccess? r)
    {
        var arr = new System.Text.Json.Nodes.JsonArray();
        // A role that could not be loaded logs as an empty array.
        if (r is null) return arr;
        // Sorting by object and then by action makes the before and after arrays directly
        // comparable in the log.
        foreach (var kv in r.Rows.OrderBy(x => x.Key.Item1).ThenBy(x => x.Key.Action))
        {
            var (obj, action) = kv.Key;
            bool allowed = kv.Value;
            arr.Add((allowed ? "+" : "-") + obj + ":" + action);
        }

        return arr;
    }

    /// <summary>Returns the number of rows changed (1 if a legacy row was cleared, else 0).</summary>
    private static async Task<int> ClearLegacyReportRowAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid roleId, string obj, Guid? actorId, CancellationToken ct)
    {
        // Only objects under "reports." can have a legacy row.
        if (!obj.StartsWith("reports.", StringComparison.Ordinal)) return 0;
        var parts = obj.Split('.');
        // For example, "reports.sales" maps to "group:sales" and "reports.sales.daily" maps to
        // "report:daily". A key with four or more parts maps to null.
        string? legacyKey = parts.Length == 2 ? "group:" + parts[1]
            : parts.Length == 3 ? "report:" + parts[2]
            : null;
        if (legacyKey is null) return 0; // only groups and reports have a legacy row
        // Soft-deletes the legacy row inside the caller's transaction and returns the affected row
        // count, which SaveRoleMatrixAsync adds to its cleared total.
        return await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE role_report_access SET is_deleted = true, updated_by = @A WHERE role_id = @R AND report_key = @K AND NOT is_deleted",
            new { R = roleId, K = legacyKey, A = actorId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Copies a role's module grants, its per-object rows and its legacy report rows onto another role.
    /// The Admin role cannot be the target, and the whole copy is refused if it carries a grant the
    /// caller does not hold themselves.
    /// </summary>
    public static async Task<IResult> CopyFromAsync(Guid id, Guid sourceId, bool? dryRun, NpgsqlDataSource db,
        RequestScope scope, PermissionResolver resolver, HttpContext http, CancellationToken ct)
    {
        // The actor is needed for the owner-ceiling check applied to the whole source set below.
        var actor = await scope.UserAsync(ct);
        var actorId = await scope.UserIdAsync(ct);
        var companyId = await scope.CompanyIdAsync(ct);
        // Copying a role onto itself is refused before any database work.
        if (id == sourceId) return ApiErrors.Validation("Choose a different role to copy from.");
        await using var conn = await db.OpenConnectionAsync(ct);

        var dest = await conn.QuerySingleOrDefaultAsync<RoleRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, is_system AS IsSystem FROM role WHERE id = @Id AND NOT is_deleted",
            new { Id = id }, cancellationToken: ct));
        var source = await conn.QuerySingleOrDefaultAsync<RoleRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, is_system AS IsSystem FROM role WHERE id = @Id AND NOT is_deleted",
            new { Id = sourceId }, cancellationToken: ct));
        // Both roles must exist and not be soft-deleted. One message covers either case.
        if (dest is null || source is null) return ApiErrors.NotFound("Role not found.");
        // Only the target is protected, so the Admin role can still be used as a source.
        if (dest.Name == "Admin") return ApiErrors.Validation("The Admin role cannot be edited.");

        // Only allowed module grants are copied; the destination's grants are fully replaced by
        // this list.
        var grants = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT perm_key FROM role_permission WHERE role_id = @S AND NOT is_deleted AND allowed",
                new { S = sourceId }, cancellationToken: ct))).ToList();
        // All object rows are read, DENY as well as ALLOW, and copied as they stand.
        var rows = (await conn.QueryAsync<(string Obj, string Action, string Effect)>(new CommandDefinition(
                "SELECT object_key AS Obj, action AS Action, effect AS Effect FROM role_object_permission WHERE role_id = @S AND NOT is_deleted",
                new { S = sourceId }, cancellationToken: ct))).ToList();
        // Legacy rows are translated only for the ceiling check; the copy itself is done later in
        // SQL straight from the source table.
        var legacy = PermissionResolver.LegacyReportRows((await conn.QueryAsync<(string Key, bool Allowed)>(new CommandDefinition(
                "SELECT report_key AS Key, allowed AS Allowed FROM role_report_access WHERE role_id = @S AND NOT is_deleted",
                new { S = sourceId }, cancellationToken: ct))).Select(x => (x.Key, x.Allowed)));

        // owner-ceiling applied to the whole set.
        if (actor is not null && !actor.IsAdmin)
        {
            // Module grants, ALLOW object rows and allowing legacy report rows are all checked.
            // DENY rows never need the ceiling. Every refusal is collected, but only the first
            // five are named in the message.
            var refused = grants.Where(g => !actor.Has(g))
                .Concat(rows.Where(r => r.Effect == "ALLOW" && !actor.Can(r.Obj, r.Action))
                    .Select(r => $"{r.Obj}:{r.Action}"))
                .Concat(legacy.Where(kv => kv.Value && !actor.Can(kv.Key.Item1, kv.Key.Item2))
                    .Select(kv => $"{kv.Key.Item1}:{kv.Key.Item2}")).ToList();
            // Any single refusal blocks the whole copy with 403, unlike SaveRoleMatrixAsync, which
            // skips refused cells.
            if (refused.Count > 0)
                return Results.Json(
                    new ApiError("PRIVILEGE_ESCALATION",
                        "You cannot copy permissions you do not hold yourself: " + string.Join(", ", refused.Take(5)), null, null),
                    statusCode: StatusCodes.Status403Forbidden);
        }

        // A dry run passes the same existence and ceiling checks, so it can still answer 404 or
        // 403, and it returns the counts without writing.
        if (dryRun == true) return Results.Ok(new CopyResult(grants.Count, rows.Count, true));

        // Destination snapshot for the change log, taken before the transaction starts.
        var before = await LoadRoleAsync(conn, id, ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Every live grant on the destination is soft-deleted and marked not allowed; the source's
        // grants are then upserted back, which revives matching rows.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE role_permission SET is_deleted = true, allowed = false, updated_by = @A WHERE role_id = @R AND NOT is_deleted",
            new { R = id, A = actorId }, tx, cancellationToken: ct));
        // One upsert per grant keeps a single row per (role, perm_key).
        foreach (var g in grants)
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO role_permission (role_id, perm_key, allowed, updated_by) VALUES (@R, @K, true, @A)
                ON CONFLICT (role_id, perm_key) DO UPDATE SET allowed = true, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new { R = id, K = g, A = actorId }, tx, cancellationToken: ct));

        // The destination's object rows are retired wholesale before the source rows are written,
        // so the result equals the source set rather than a merge.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE role_object_permission SET is_deleted = true, updated_by = @A WHERE role_id = @R AND NOT is_deleted",
            new { R = id, A = actorId }, tx, cancellationToken: ct));
        // Effects are copied unchanged, so source DENY rows become destination DENY rows.
        foreach (var r in rows)
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO role_object_permission (role_id, object_key, action, effect, updated_by)
                VALUES (@R, @O, @Act, @E, @A)
                ON CONFLICT (role_id, object_key, action) DO UPDATE SET effect = EXCLUDED.effect, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new { R = id, O = r.Obj, Act = r.Action, E = r.Effect, A = actorId }, tx, cancellationToken: ct));

        // Legacy report rows on the destination: cleared wholly, then copied from the source role.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE role_report_access SET is_deleted = true, updated_by = @A WHERE role_id = @R AND NOT is_deleted",
            new { R = id, A = actorId }, tx, cancellationToken: ct));

        // Copies every live source legacy row, allowing or not, in a single statement. A conflict
        // revives the destination's retired row with the source value.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO role_report_access (role_id, report_key, allowed, updated_by)
            SELECT @R, report_key, allowed, @A FROM role_report_access WHERE role_id = @S AND NOT is_deleted
            ON CONFLICT (role_id, report_key) DO UPDATE SET allowed = EXCLUDED.allowed, is_deleted = false
            """,
            new { R = id, S = sourceId, A = actorId }, tx, cancellationToken: ct));

        // The commit comes before Invalidate so that the resolver reloads the copied rows.
        await tx.CommitAsync(ct);
        resolver.Invalidate();
        // The "after" snapshot holds object and legacy rows only; module grant changes appear only
        // in the summary counts.
        var after = await LoadRoleAsync(conn, id, ct);
        await PermissionChangeLog.WriteAsync(conn, companyId, actorId, actor?.Username,
            "ROLE_PERMISSIONS", "ROLE", id, dest.Name,
            $"role '{dest.Name}': permissions copied from role '{source.Name}' ({grants.Count} module grants, {rows.Count} object rows)",
            RowsJson(before), RowsJson(after), http.Connection.RemoteIpAddress?.ToString());
        // ObjectRows counts per-object rows only, not legacy report rows.
        return Results.Ok(new CopyResult(grants.Count, rows.Count, false));
    }

    /// <summary>What the person actually gets, and from where, plus their personal overrides.</summary>
    public static async Task<IResult> UserEffectiveAsync(Guid id, NpgsqlDataSource db, PermissionResolver resolver, CancellationToken ct)
    {
        // Read-only endpoint; no transaction is opened.
        await using var conn = await db.OpenConnectionAsync(ct);
        // A nullable tuple makes a missing or deleted user come back as null instead of a default
        // tuple.
        var user = await conn.QuerySingleOrDefaultAsync<(string Username, bool Cost, bool Price, bool Credit, decimal? Disc)?>(
            new CommandDefinition("SELECT username::text AS Username, can_see_cost AS Cost, can_edit_price AS Price, credit_override AS Credit, max_discount_pct AS Disc FROM app_user WHERE id = @Id AND NOT is_deleted",
                new { Id = id }, cancellationToken: ct));
        if (user is null) return ApiErrors.NotFound("User not found.");

        // A null result from the resolver, such as for a locked or inactive user, is treated as no
        // roles and no access.
        var access = await resolver.ResolveForUserAsync(conn, id, ct) ?? new ObjectAccess(false, []); // locked or inactive: no access
        var roles = access.Roles.Select(r => r.Name).ToArray();
        // Admin is decided by an exact role name match, as elsewhere in this file.
        var isAdmin = roles.Contains("Admin");
        // An Admin gets a fresh access object built with the admin flag set and only their roles;
        // everyone else is judged by the resolved access as it stands.
        var full = isAdmin ? new ObjectAccess(true, access.Roles, null, false, false, false, false) : access;

        // For each module, counts allowed and total actions across every object whose Module
        // equals the module's key. For example, 3 objects with 2 actions each and 4 allowed give
        // Allowed 4 and Total 6. Modules with no actions are dropped.
        var modules = PermissionObjectCatalog.All.Where(o => o.Kind == ObjectKind.Module)
            .Select(m =>
            {
                var under = PermissionObjectCatalog.All.Where(o => o.Module == m.Key).ToList();
                return new ModuleSummaryDto(m.Key, m.Label,
                    under.Sum(o => o.Actions.Count(a => full.Can(o.Key, a))),
                    under.Sum(o => o.Actions.Length));
            })
            .Where(m => m.Total > 0).ToArray();

        // Lists every special action on every object, allowed or not, with the resolver's source
        // and detail for each.
        var special = new List<SpecialDto>();
        foreach (var o in PermissionObjectCatalog.All)
            foreach (var action in o.Actions.Where(a => PermissionObjectCatalog.ActionDef(a).Special))
            {
                var why = full.Explain(o.Key, action);
                special.Add(new SpecialDto(o.Key, action, PermissionObjectCatalog.ActionDef(action).Label,
                    why.Allowed, why.Source, why.Detail));
            }

        // Overrides come from the resolved access, not from the admin copy, so an Admin's personal
        // rows are still listed.
        var overrides = access.UserRows.Select(x => new OverrideDto(x.Key.Item1, x.Key.Action, x.Value ? "ALLOW" : "DENY")).ToArray();
        return Results.Ok(new UserEffectiveDto(id, user.Value.Username, isAdmin, roles, modules, special.ToArray(), overrides));
    }

    /// <summary>
    /// Returns live override rows sorted by object and action; an unknown user gives an empty array
    /// rather than 404.
    /// </summary>
    public static async Task<IResult> GetUserOverridesAsync(Guid id, NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<OverrideDto>(new CommandDefinition(
            "SELECT object_key AS Object, action AS Action, effect AS Effect FROM user_object_permission WHERE user_id = @Id AND NOT is_deleted ORDER BY object_key, action",
            new { Id = id }, cancellationToken: ct));
        return Results.Ok(rows.ToArray());
    }

    /// <summary>
    /// Replaces the user's entire override set with the request rows; an empty or null list removes
    /// every override.
    /// </summary>
    public static async Task<IResult> SaveUserOverridesAsync(Guid id, SaveOverridesRequest req, NpgsqlDataSource db,
        RequestScope scope, PermissionResolver resolver, HttpContext http, CancellationToken ct)
    {
        var actor = await scope.UserAsync(ct);
        var actorId = await scope.UserIdAsync(ct);
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var username = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT username::text FROM app_user WHERE id = @Id AND NOT is_deleted", new { Id = id }, cancellationToken: ct));
        if (username is null) return ApiErrors.NotFound("User not found.");

        // All rows are validated before any write, so a bad row leaves the stored set untouched.
        foreach (var r in req.Rows ?? [])
        {
            if (!PermissionObjectCatalog.ByKey.TryGetValue(r.Object, out var desc) || !desc.Actions.Contains(r.Action))
                return ApiErrors.Validation($"'{r.Object}:{r.Action}' is not a permission of this system.");
            // Unlike the role matrix, effects here are case-sensitive and there is no empty
            // "inherit" value.
            if (r.Effect is not ("ALLOW" or "DENY")) return ApiErrors.Validation("Effect must be ALLOW or DENY.");
            // One ALLOW the caller does not hold rejects the whole request with 403, rather than
            // being skipped.
            if (r.Effect == "ALLOW" && actor is not null && !actor.IsAdmin && !actor.Can(r.Object, r.Action))
                return Results.Json(
                    new ApiError("PRIVILEGE_ESCALATION",
                        $"You cannot allow {r.Object}:{r.Action}; you do not hold it yourself.", null, null),
                    statusCode: StatusCodes.Status403Forbidden);
        }

        // Snapshot of the live overrides, used only for the change log.
        var before = (await conn.QueryAsync<OverrideDto>(new CommandDefinition(
            "SELECT object_key AS Object, action AS Action, effect AS Effect FROM user_object_permission WHERE user_id = @Id AND NOT is_deleted",
            new { Id = id }, cancellationToken: ct))).ToArray();

        await using var tx = await conn.BeginTransactionAsync(ct);
        // Retire every live override, then upsert the requested ones. A duplicate cell in the
        // request keeps its last effect.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE user_object_permission SET is_deleted = true, updated_by = @A WHERE user_id = @U AND NOT is_deleted",
            new { U = id, A = actorId }, tx, cancellationToken: ct));
        foreach (var r in req.Rows ?? [])
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO user_object_permission (user_id, object_key, action, effect, updated_by)
                VALUES (@U, @O, @Act, @E, @A)
                ON CONFLICT (user_id, object_key, action) DO UPDATE SET effect = EXCLUDED.effect, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new { U = id, O = r.Object, Act = r.Action, E = r.Effect, A = actorId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // Only this user's resolved access is invalidated, since no role changed.
        resolver.Invalidate(id);

        // The "after" list is built from the request as sent, so a duplicated cell appears twice
        // in the log.
        await PermissionChangeLog.WriteAsync(conn, companyId, actorId, actor?.Username,
            "USER_OBJECT_PERMISSIONS", "USER", id, username,
            $"user '{username}': {(req.Rows ?? []).Length} personal permission override(s)",
            new System.Text.Json.Nodes.JsonArray(before.Select(v => (System.Text.Json.Nodes.JsonNode)((v.Effect == "ALLOW" ? "+" : "-") + v.Object + ":" + v.Action)).ToArray()),
            new System.Text.Json.Nodes.JsonArray((req.Rows ?? []).Select(v => (System.Text.Json.Nodes.JsonNode)((v.Effect == "ALLOW" ? "+" : "-") + v.Object + ":" + v.Action)).ToArray()),
            http.Connection.RemoteIpAddress?.ToString());
        // The count is the request length, duplicates included, not the number of distinct rows
        // stored.
        return Results.Ok(new { saved = (req.Rows ?? []).Length });
    }

    /// <summary>
    /// The caller's resolved, per-object access, exactly as the server enforces it. The front end uses
    /// this to hide what you can't use; the server still checks every request, so this is presentation,
    /// not security.
    /// </summary>
    public static async Task<IResult> MyAccessAsync(RequestScope scope, CancellationToken ct)
    {
        // With no user, the answer is not admin with an empty map, so the front end hides
        // everything.
        var user = await scope.UserAsync(ct);
        if (user is null) return Results.Ok(new MyObjectAccessDto(false, new Dictionary<string, string[]>()));
        // Objects with no allowed action are left out, so a key missing from the map means no
        // access.
        var map = new Dictionary<string, string[]>();
        foreach (var o in PermissionObjectCatalog.All)
        {
            var actions = o.Actions.Where(a => user.Can(o.Key, a)).ToArray();
            if (actions.Length > 0) map[o.Key] = actions;
        }
        return Results.Ok(new MyObjectAccessDto(user.IsAdmin, map));
    }

    /// <summary>Overrides as one sorted, comma-separated line of <c>+object:action</c> / <c>-object:action</c>.</summary>
    internal static string OverridesText(IEnumerable<OverrideDto> rows) =>
        string.Join(",", rows.OrderBy(v => v.Object).ThenBy(v => v.Action)
            .Select(v => (v.Effect == "ALLOW" ? "+" : "-") + v.Object + ":" + v.Action));

    // ---------------------------------------------------------------- contracts

    public sealed record ObjectsDto(ObjectDto[] Objects, ActionDto[] Actions);
    /// <summary>
    /// Kind is the enum name as text. Actions lists the action names the object accepts.
    /// </summary>
    public sealed record ObjectDto(string Key, string Parent, string Module, string Kind, string Label, string DocType, string[] Actions);
    /// <summary>
    /// Inherits, Risk and Enforcement are passed through from the catalogue's action definition.
    /// </summary>
    public sealed record ActionDto(string Name, string Label, string Inherits, bool Special, string Risk, string Enforcement);

    public sealed record RoleMatrixDto(Guid RoleId, string Name, bool IsAdmin, bool IsSystem, MatrixCellDto[] Cells);
    /// <summary>
    /// State is one of "explicit-allow", "explicit-deny", "inherited-allow" or "inherited-deny".
    /// Allowed and Source come from the resolver's explanation.
    /// </summary>
    public sealed record MatrixCellDto(string Object, string Action, string State, bool Allowed, string Source);

    /// <summary>
    /// Either array may be null; the handler treats null as empty.
    /// </summary>
    public sealed record SaveMatrixRequest(MatrixChange[] Changes, MatrixBulk[] Bulk);
    public sealed record MatrixChange(string Object, string Action, string Effect);
    /// <summary>
    /// Subtree adds every descendant key. An Action of null, empty or "*" means all actions. Effect
    /// follows the same ALLOW, DENY or empty rules as a single change.
    /// </summary>
    public sealed record MatrixBulk(string Object, bool Subtree, string Action, string Effect);
    /// <summary>
    /// Changed counts cells written, Cleared counts rows soft-deleted including legacy rows, and
    /// Skipped counts ALLOWs refused by the owner-ceiling.
    /// </summary>
    public sealed record SaveMatrixResult(int Changed, int Cleared, int Skipped);
    /// <summary>
    /// The counts describe the source role and are the same whether or not DryRun is set.
    /// </summary>
    public sealed record CopyResult(int ModuleGrants, int ObjectRows, bool DryRun);

    public sealed record UserEffectiveDto(Guid UserId, string Username, bool IsAdmin, string[] Roles, ModuleSummaryDto[] Modules, SpecialDto[] Specials, OverrideDto[] Overrides);
    /// <summary>
    /// Allowed and Total count object-action pairs under the module.
    /// </summary>
    public sealed record ModuleSummaryDto(string Module, string Label, int Allowed, int Total);
    /// <summary>
    /// Detail is the resolver's optional extra explanation and may be null.
    /// </summary>
    public sealed record SpecialDto(string Object, string Action, string Label, bool Allowed, string Source, string? Detail);

    /// <summary>
    /// Effect is "ALLOW" or "DENY" for rows saved through this API.
    /// </summary>
    public sealed record OverrideDto(string Object, string Action, string Effect);
    public sealed record SaveOverridesRequest(OverrideDto[] Rows);

    /// <summary>
    /// Maps each object key to the actions the caller may use. Objects with none are omitted.
    /// </summary>
    public sealed record MyObjectAccessDto(bool IsAdmin, Dictionary<string, string[]> Allowed);

    /// <summary>
    /// Minimal role projection that the handlers above use for existence checks, the Admin name
    /// check and IsSystem.
    /// </summary>
    private sealed record RoleRow(Guid Id, string Name, bool IsSystem);
}
