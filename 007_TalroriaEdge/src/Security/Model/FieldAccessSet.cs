using Dapper;
using Npgsql;

namespace Talroria.Edge.Security.Model;

/// <summary>
/// The effective field access of the calling user on one request: rules found on the calling user
/// and on each of his roles, kept separately, the user's wins on any disagreement, the strictest
/// answer left in force when there is no user rule at all, and a field with no rule anywhere left
/// FULL. An administrator never builds one of these.
/// </summary>
public sealed class FieldAccessSet
{
    public static readonly FieldAccessSet None = new([]);

    private readonly Dictionary<string, FieldAccess> _byKey;
    private readonly Dictionary<string, List<(FieldAccess Access, string[] Routes, FieldDef Def)>> _byName;

    public FieldAccessSet(Dictionary<string, FieldAccess> byKey)
    {
        _byKey = byKey;
        _byName = new Dictionary<string, List<(FieldAccess, string[], FieldDef)>>(StringComparer.OrdinalIgnoreCase);
        // Indexed by JSON name once, so a response pass is a dictionary lookup per key rather than a
        // scan over every rule. A name that belongs to no catalogued field is simply not indexed.
        foreach (var (key, access) in byKey)
        {
            // FULL rules are left out of the name index so they cannot mask a tighter rule, and so
            // a set made only of FULL rules reports IsEmpty.
            if (access == FieldAccess.Full) continue;
            // A stored rule whose key has no catalogue entry is kept in the key map but never
            // reaches a response, because it has no JSON names to index.
            var def = FieldCatalog.Find(key);
            if (def == null) continue;
            foreach (var name in def.JsonNames)
            {
                if (!_byName.TryGetValue(name, out var list))
                    _byName[name] = list = [];
                list.Add((access, def.RoutePrefixes, def));
            }
        }
    }

    /// <summary>
    /// Empty means nothing would be hidden or masked, even when Rules still holds explicit FULL
    /// entries.
    /// </summary>
    public bool IsEmpty => _byName.Count == 0;

    /// <summary>The resolved rule for every field that has one, whether tightening or explicitly loosening.</summary>
    public IReadOnlyDictionary<string, FieldAccess> Rules => _byKey;

    /// <summary>The resolved access of a field, FULL when no rule names it.</summary>
    public FieldAccess For(string key) =>
        _byKey.TryGetValue(key, out var access) ? access : FieldAccess.Full;

    /// <summary>
    /// The tightest access any rule gives a JSON name, together with the catalogue entry to point
    /// at. Several rules can name one field on screens of different profiles, and the routes narrow
    /// which of them this response is in. A rule with no prefixes applies everywhere.
    /// </summary>
    public (FieldAccess Access, FieldDef? Def) Lookup(string jsonName, string routeRoot)
    {
        if (!_byName.TryGetValue(jsonName, out var rules))
            return (FieldAccess.Full, null);

        var access = FieldAccess.Full;
        FieldDef? def = null;
        foreach (var (rule, routes, d) in rules)
        {
            // A rule scoped to other routes is skipped, so on a root such as employees a bare iban
            // resolves through the employee entry only.
            if (routes.Length != 0
                && !routes.Contains(routeRoot, StringComparer.OrdinalIgnoreCase)) continue;
            // This relies on the enum ordering looser values lower; equal strength keeps the first
            // entry met, so the catalogue order of the rule's field decides the Def reported.
            if (rule <= access) continue;
            access = rule;
            def = d;
        }
        return (access, def);
    }

    /// <summary>True when some field of the catalogue is governed on this route at all.</summary>
    public bool Touches(string routeRoot)
    {
        foreach (var rules in _byName.Values)
            foreach (var (_, routes, _) in rules)
                if (routes.Length == 0
                    || routes.Contains(routeRoot, StringComparer.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    /// <summary>
    /// Resolves the field rules of one user: every rule on his roles and every rule on his account.
    /// An empty set where no table or no rule exists, because in that case there is nothing to hide
    /// and nothing to mask.
    /// </summary>
    public static async Task<FieldAccessSet> ResolveAsync(
        NpgsqlConnection conn, Guid userId, bool isAdmin, CancellationToken ct)
    {
        // Administrators get the shared empty set and the database is not queried.
        if (isAdmin) return None;

        List<(string Key, string Access, string Kind)> rows;
        try
        {
            rows = (await conn.QueryAsync<(string, string, string)>(new CommandDefinition(
                """
                SELECT field_key AS Key, access AS Access, subject_kind AS Kind
                FROM field_access_rule
                WHERE NOT is_deleted
                  AND ((subject_kind = 'USER' AND subject_id = @UserId)
                    OR (subject_kind = 'ROLE' AND subject_id IN
                        (SELECT ur.role_id FROM user_role ur WHERE ur.user_id = @UserId AND NOT ur.is_deleted)))
                """,
                new { UserId = userId }, cancellationToken: ct))).AsList();
        }
        catch (PostgresException ex) when (ex.SqlState == "42P01")
        {
            return None;
        }
        if (rows.Count == 0) return None;

        // Per field: the tightest RULE ON THE USER WINS. A field where the user was never
        // designated falls back to the strictest answer among his roles.
        var byKey = new Dictionary<string, FieldAccess>(StringComparer.OrdinalIgnoreCase);
        // Grouped ignoring case so that keys differing only in case count as one field.
        foreach (var group in rows.GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase))
        {
            var userRules = group.Where(r => r.Kind == "USER").Select(r => Parse(r.Access)).ToList();
            // Max again relies on the enum order, with stricter values higher. For example, a user
            // rule of READONLY beside a role rule of HIDDEN resolves to READONLY.
            byKey[group.Key] = userRules.Count > 0
                ? userRules.Max()
                : group.Select(r => Parse(r.Access)).Max();
        }
        return new FieldAccessSet(byKey);
    }

    /// <summary>
    /// Any unrecognised text, including FULL, parses as FULL, so a misspelt access loosens instead
    /// of failing.
    /// </summary>
    public static FieldAccess Parse(string value) => value.ToUpperInvariant() switch
    {
        "READONLY" => FieldAccess.ReadOnly,
        "MASKED" => FieldAccess.Masked,
        "HIDDEN" => FieldAccess.Hidden,
        _ => FieldAccess.Full,
    };

    public static string Format(FieldAccess access) => access switch
    {
        FieldAccess.ReadOnly => "READONLY",
        FieldAccess.Masked => "MASKED",
        FieldAccess.Hidden => "HIDDEN",
        _ => "FULL",
    };
}
