namespace Talroria.Edge.Security.Objects;

/// <summary>
/// One node of the permission-object tree — one acted-upon thing an admin can grant. A parent's
/// <c>Key</c> is the dotted prefix of its children's keys.
/// </summary>
public sealed record PermObject(
    string Key,
    ObjectKind Kind,
    string Label,
    string? DocType,
    string[] Actions,
    int Sort)
{
    /// <summary>Parent node's Key (dotted prefix), or null for a module root.</summary>
    public string? Parent
    {
        get
        {
            // The parent is everything before the last dot. For example,
            // "reports.dashboards.sales-performance" has the parent "reports.dashboards", and a
            // key with no dot is a root, so its parent is null.
            var i = Key.LastIndexOf('.');
            return i < 0 ? null : Key[..i];
        }
    }

    /// <summary>First segment of the key — the module root.</summary>
    public string Module
    {
        get
        {
            // The module is everything before the first dot. For example,
            // "reports.dashboards.owner" has the module "reports", and a dotless key is its own
            // module.
            var i = Key.IndexOf('.');
            return i < 0 ? Key : Key[..i];
        }
    }
}
