/*
 * Writes the static permission object catalogue into the database as two bulk upserts, one for
 * objects and one for their actions. Seed is the blocking startup entry point: it takes the data
 * source from the service provider and waits on SeedAsync, which opens one connection and runs the
 * object statement before the action statement. Each statement sends the catalogue as parallel
 * arrays that unnest expands into rows, so element i of every array describes the same row.
 */
using System.Linq;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Talroria.Edge.Security.Objects;

/// <summary>
/// Upserts PermissionObjectCatalog into perm_object / perm_object_action. Idempotent, and it resurrects
/// a key that was soft-deleted. Rows whose values already match are left untouched.
/// </summary>
public static class PermissionObjectSeeder
{
    public static void Seed(IServiceProvider services)
    {
        // GetRequiredService throws if no data source is registered, while logging is optional and
        // the logger may be null.
        var db = services.GetRequiredService<NpgsqlDataSource>();
        var log = services.GetService<ILoggerFactory>()?.CreateLogger("PermissionObjectSeeder");
        // Only undefined-table errors (SQLSTATE 42P01) are caught and logged; every other failure
        // reaches the caller.
        try { SeedAsync(db, CancellationToken.None).GetAwaiter().GetResult(); }
        catch (PostgresException ex) when (ex.SqlState == "42P01")
        { log?.LogWarning("perm_object is missing (migration 0150 not applied); object catalogue not seeded."); }
    }

    /// <summary>
    /// The returned counts are catalogue entries sent, not rows changed, because rows skipped by
    /// the conflict WHERE clause are still counted.
    /// </summary>
    public static async Task<(int objects, int actions)> SeedAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var all = PermissionObjectCatalog.All;

        // IS DISTINCT FROM treats two nulls as equal, so an identical row is not rewritten;
        // comparing is_deleted with false makes a soft-deleted row differ, and the update then
        // revives it.
        const string objSql = """
            INSERT INTO perm_object (object_key, parent_key, module, kind, label, doc_type, sort_order)
            SELECT k, p, m, kd, l, d, s FROM unnest(@Keys, @Parents, @Modules, @Kinds, @Labels, @Docs, @Sorts) AS t(k, p, m, kd, l, d, s)
            ON CONFLICT (object_key) DO UPDATE
              SET parent_key = EXCLUDED.parent_key, module = EXCLUDED.module, kind = EXCLUDED.kind, label = EXCLUDED.label,
                  doc_type = EXCLUDED.doc_type, sort_order = EXCLUDED.sort_order, is_deleted = false
              WHERE (perm_object.parent_key, perm_object.module, perm_object.kind, perm_object.label, perm_object.doc_type, perm_object.sort_order, perm_object.is_deleted)
                    IS DISTINCT FROM (EXCLUDED.parent_key, EXCLUDED.module, EXCLUDED.kind, EXCLUDED.label, EXCLUDED.doc_type, EXCLUDED.sort_order, false)
            """;
        // Every array is projected from the same list in the same order, which keeps the columns
        // aligned; Kind is stored as its upper-cased enum name.
        await conn.ExecuteAsync(new CommandDefinition(objSql, new
        {
            Keys = all.Select(o => o.Key).ToArray(), Parents = all.Select(o => o.Parent).ToArray(), Modules = all.Select(o => o.Module).ToArray(),
            Kinds = all.Select(o => o.Kind.ToString().ToUpperInvariant()).ToArray(), Labels = all.Select(o => o.Label).ToArray(),
            Docs = all.Select(o => o.DocType).ToArray(), Sorts = all.Select(o => o.Sort).ToArray(),
        }, cancellationToken: ct));

        // Flattens to one entry per object and action, with the action's definition looked up per
        // pair; two objects with 2 and 3 actions give 5 entries.
        var actions = all.SelectMany(o => o.Actions.Select(a => (o, a, def: PermissionObjectCatalog.ActionDef(a)))).ToList();
        const string actSql = """
            INSERT INTO perm_object_action (object_key, action, label, inherits_action, legacy_key, is_special, risk, enforcement)
            SELECT k, a, l, i, lk, sp, r, e FROM unnest(@Keys, @Actions, @Labels, @Inherits, @Legacy, @Special, @Risk, @Enf) AS t(k, a, l, i, lk, sp, r, e)
            ON CONFLICT (object_key, action) DO UPDATE
              SET label = EXCLUDED.label, inherits_action = EXCLUDED.inherits_action, legacy_key = EXCLUDED.legacy_key,
                  is_special = EXCLUDED.is_special, risk = EXCLUDED.risk, enforcement = EXCLUDED.enforcement, is_deleted = false
              WHERE (perm_object_action.label, perm_object_action.inherits_action, perm_object_action.legacy_key, perm_object_action.is_special,
                     perm_object_action.risk, perm_object_action.enforcement, perm_object_action.is_deleted)
                    IS DISTINCT FROM (EXCLUDED.label, EXCLUDED.inherits_action, EXCLUDED.legacy_key, EXCLUDED.is_special, EXCLUDED.risk, EXCLUDED.enforcement, false)
            """;
        // Legacy keys are joined with commas into one text value, and an empty key list becomes an
        // empty string.
        await conn.ExecuteAsync(new CommandDefinition(actSql, new
        {
            Keys = actions.Select(r => r.o.Key).ToArray(), Actions = actions.Select(r => r.a).ToArray(),
            Labels = actions.Select(r => r.def.Label).ToArray(), Inherits = actions.Select(r => r.def.Inherits).ToArray(),
            Legacy = actions.Select(r => string.Join(",", PermissionObjectCatalog.LegacyKeys(r.o.Key, r.a))).ToArray(),
            Special = actions.Select(r => r.def.Special).ToArray(), Risk = actions.Select(r => r.def.Risk).ToArray(),
            Enf = actions.Select(r => r.def.Enforcement).ToArray(),
        }, cancellationToken: ct));

        return (all.Count, actions.Count);
    }
}
