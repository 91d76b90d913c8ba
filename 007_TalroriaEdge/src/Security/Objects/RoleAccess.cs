/*
 * Holds one named role's grant keys and a table of allow flags per (role, action), copying both
 * inputs into new collections.
 */
namespace Talroria.Edge.Security.Objects;

public sealed class RoleAccess
{
    public RoleAccess(
        string name,
        IEnumerable<string> grants,
        IDictionary<(string Role, string Action), bool>? rows = null)
    {
        Name = name;
        Grants = new HashSet<string>(grants, StringComparer.OrdinalIgnoreCase);
        // Rows uses the default comparer, so role and action match case-sensitively, unlike
        // Grants; null rows give an empty table.
        Rows = rows is null
            ? new Dictionary<(string, string), bool>()
            : new Dictionary<(string, string), bool>(rows);
    }

    public string Name { get; }

    /// <summary>Grant keys, compared case-insensitively.</summary>
    public HashSet<string> Grants { get; }

    /// <summary>One fact per (role, action).</summary>
    public Dictionary<(string Role, string Action), bool> Rows { get; }
}
