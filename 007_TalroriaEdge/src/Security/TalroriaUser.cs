using Talroria.Edge.Security.Model;
using Talroria.Edge.Security.Objects;
using static Talroria.Edge.Security.Objects.PermissionObjectCatalog;

namespace Talroria.Edge.Security;

/// <summary>
/// Authenticated principal for this request.
///
/// <para>
/// The root <c>Admin</c> role bypasses every permission check: <see cref="Can"/> always grants, and
/// <see cref="IsAdmin"/> is the single source of truth for that bypass. An admin's effective capabilities are
/// full access: <see cref="EffectiveCanSeeCost"/>/<see cref="EffectiveCanEditPrice"/>/
/// <see cref="EffectiveCreditOverride"/>/<see cref="EffectiveAllBranches"/> are always true,
/// <see cref="EffectiveMaxDiscountPct"/> is always null (unlimited), and <see cref="EffectiveScope"/>/
/// <see cref="EffectiveFields"/> are unrestricted. For a non-admin the Effective* properties combine the recorded
/// per-user flag with the matching object grant.
/// </para>
/// </summary>
public sealed record TalroriaUser(Guid UserId, string Username, IReadOnlySet<string> Roles, IReadOnlySet<string> Permissions,
    bool CanSeeCost, bool CanEditPrice, decimal? MaxDiscountPct, bool CreditOverride,
    IReadOnlyList<Guid> AllowedBranchIds, bool AllBranches,
    // Optional data scope. Null on a non-admin falls back to the scope derived from the branch flags.
    UserScope? Scope = null,
    // Field-level access rules; null means no field rule is recorded.
    FieldAccessSet? Fields = null,
    // Effective-access policy; null is read as EffectiveAccessPolicy.None.
    EffectiveAccessPolicy? Access = null,
    bool TwoFactorEnabled = false,
    // Explicit object permissions; null means they are translated from the legacy Permissions set.
    ObjectAccess? Objects = null)
{
    // Memoized legacy translation, used only when Objects is null.
    private ObjectAccess? _legacyObjects;

    /// <summary>
    /// The <em>recorded</em> per-user flags, unmodified: what's actually stored on this token. Use the Effective*
    /// properties wherever enforcement is what's wanted.
    /// </summary>
    public bool CanSeeCost { get; init; } = CanSeeCost;
    public bool CanEditPrice { get; init; } = CanEditPrice;
    public decimal? MaxDiscountPct { get; init; } = MaxDiscountPct;
    public bool CreditOverride { get; init; } = CreditOverride;
    public IReadOnlyList<Guid> AllowedBranchIds { get; init; } = AllowedBranchIds;
    public bool AllBranches { get; init; } = AllBranches;
    public UserScope? Scope { get; init; } = Scope;
    public FieldAccessSet? Fields { get; init; } = Fields;
    public EffectiveAccessPolicy? Access { get; init; } = Access;
    public bool TwoFactorEnabled { get; init; } = TwoFactorEnabled;
    public ObjectAccess? Objects { get; init; } = Objects;

    /// <summary>The effective per-user object permission map. An explicit <see cref="Objects"/> is returned as-is;
    /// otherwise the map is translated from <see cref="Permissions"/> via <see cref="ObjectAccess.FromPermissions"/>
    /// and memoized on this instance.</summary>
    public ObjectAccess ObjectPermissions => Objects ?? (_legacyObjects ??=
        ObjectAccess.FromPermissions(IsAdmin, Permissions, CanSeeCost, CanEditPrice, CreditOverride, MaxDiscountPct == null));

    /// <summary>
    /// Element-object permission check against <see cref="ObjectPermissions"/>. Admin short-circuits to true.
    /// </summary>
    public bool Can(string objectKey, string action) => IsAdmin || ObjectPermissions.Can(objectKey, action);

    /// <summary>Whether the user may override a line price on the given document type. <c>POS</c> maps to the
    /// <c>pos.terminal</c> object.</summary>
    public bool CanOverridePrice(string docType) => IsAdmin || Can(SpecialObject(docType), "price-override");

    /// <summary>The discount cap for this user on a document type: null (no cap) for an admin or when the user holds
    /// that document's <c>discount-over-limit</c> grant, else <see cref="MaxDiscountPct"/>.</summary>
    public decimal? DiscountCapFor(string docType) => !IsAdmin && !Can(SpecialObject(docType), "discount-over-limit")
        ? MaxDiscountPct
        : null;

    /// <summary>Whether the user may exceed the per-item discount on a document type, judged on the object
    /// permissions without the discount cap flag. Admin always may.</summary>
    public bool MayExceedItemDiscount(string docType) =>
        IsAdmin || ObjectPermissions.WithoutDiscountCapFlag().Can(SpecialObject(docType), "discount-over-limit");

    /// <summary>Per-doc-type object-name mapping shared between CanOverridePrice/DiscountCapFor/
    /// MayExceedItemDiscount.</summary>
    private static string SpecialObject(string docType) => string.Equals(docType, "POS", StringComparison.OrdinalIgnoreCase)
        ? "pos.terminal"
        : ForDocType(docType);

    /// <summary>Per-document-type convenience: checks <paramref name="action"/> on the object that
    /// <c>PermissionObjectCatalog</c> maps the document type to.</summary>
    public bool CanDoc(string docType, string action) => Can(ForDocType(docType), action);

    /// <summary>True when the user holds the root <c>Admin</c> role (the built-in bypass of every permission check).</summary>
    public bool IsAdmin => Roles.Contains("Admin");

    /// <summary>True if the user holds a specific legacy permission key. Admin counts as all.</summary>
    public bool Has(string permKey) => IsAdmin || ObjectPermissions.CanLegacy(permKey);

    /// <summary>True if this user may operate on a branch. Admin = all branches.</summary>
    public bool CanUseBranch(Guid branchId) => EffectiveAllBranches || AllowedBranchIds.Contains(branchId);

    /// <summary>Cost visibility: admin, the recorded flag, or the <c>inventory.item</c> <c>view-cost</c> grant.</summary>
    public bool EffectiveCanSeeCost => IsAdmin || CanSeeCost || Can("inventory.item", "view-cost");

    public bool EffectiveCanEditPrice => IsAdmin || CanEditPrice || Can("sales.invoice", "price-override");

    public bool EffectiveCreditOverride => IsAdmin || CreditOverride || Can("sales.customer", "credit-limit-override");

    public decimal? EffectiveMaxDiscountPct => !IsAdmin && !Can("sales.invoice", "discount-over-limit")
        ? MaxDiscountPct
        : null;

    public bool EffectiveAllBranches => IsAdmin || AllBranches;

    /// <summary>
    /// The scope a reader must apply: open for an admin, else the token's <see cref="Scope"/> or, without one,
    /// the scope derived from <see cref="AllBranches"/>/<see cref="AllowedBranchIds"/>.
    /// </summary>
    public UserScope EffectiveScope => IsAdmin ? UserScope.Open(UserId) : Scope ?? LegacyScope();

    /// <summary>The single place callers read the effective-access policy from. Missing from the token =
    /// <see cref="EffectiveAccessPolicy.None"/>.</summary>
    public EffectiveAccessPolicy EffectiveAccess => Access ?? EffectiveAccessPolicy.None;

    /// <summary>
    /// The field rules the edges apply: <see cref="FieldAccessSet.None"/> for an admin or when no rule is
    /// recorded, else <see cref="Fields"/>.
    /// </summary>
    public FieldAccessSet EffectiveFields => IsAdmin ? FieldAccessSet.None : Fields ?? FieldAccessSet.None;

    private UserScope LegacyScope()
    {
        var branches = AllBranches ? DataScopeSet.Unrestricted(UserId) : new() { UserId = UserId, Branches = AllowedBranchIds.ToArray() };
        return new(branches, branches, true);
    }
}
