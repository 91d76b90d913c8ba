using System.Collections.Concurrent;

namespace Talroria.Edge.Security.Objects;

/// <summary>
/// Effective access for one principal, decided per request. Built from the
/// principal's roles (their object/action grants) plus their user-level
/// overrides; the UI reads the same rows, so an override set in the admin's
/// toggle grid is the one the server enforces.
///
/// The arithmetic is the most specific row wins (see SecurityObjects.cs):
/// user override → user flags → role overrides → role grants — and an
/// action that delegates (view-land) counts as allowed when its delegate is.
///
/// Memoised per (object, action) — a request asks the same question many
/// times (a report checks filter, group and column tiles; the permission
/// banner walks the chain on every load). The catalog is constant, so the
/// answer is too, and the profile is already cached — this only spares the
/// re-walk.
/// </summary>
public sealed class ObjectAccess
{
    public ObjectAccess(
        bool isAdmin,
        IReadOnlyList<RoleAccess> roles,
        IDictionary<(string ObjectId, string Action), bool>? userRows = null,
        bool canSeeCost = false,
        bool canEditPrice = false,
        bool creditOverride = false,
        bool noDiscountCap = false)
    {
        IsAdmin = isAdmin;
        Roles = roles;
        UserRows = userRows is null
            ? []
            : new Dictionary<(string, string), bool>(userRows);
        CanSeeCostFlag = canSeeCost;
        CanEditPriceFlag = canEditPrice;
        CreditOverrideFlag = creditOverride;
        NoDiscountCap = noDiscountCap;
    }

    public bool IsAdmin { get; }
    public IReadOnlyList<RoleAccess> Roles { get; }
    public Dictionary<(string ObjectId, string Action), bool> UserRows { get; }

    /// <summary>Built-in per-user money/credit privileges (the user-toggle grid's
    /// survivors), folded into the ladder as the user layer rather than carried
    /// as separate request-level fields. Keyword names carry the overloaded words.</summary>
    public bool CanSeeCostFlag { get; }
    /// <summary>May exceed the wholesale (MRP) can't-go-below-on-a-sale check.</summary>
    public bool CanEditPriceFlag { get; }
    /// <summary>May save a sale over the customer's credit limit ("Allow Override Credit Limit").</summary>
    public bool CreditOverrideFlag { get; }
    /// <summary>May apply a discount above the limit set for this line's price list.
    /// The cap's exemption counterpart to <see cref="CanEditPriceFlag"/>.</summary>
    public bool NoDiscountCap { get; }

    /// <summary>
    /// Keyed by (object, action) only, so no input that changes an answer may be mutated after
    /// construction; the flags and rows are all read-only properties.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string), AccessReason> _memo = new();

    /// <summary>Decide from a flat permission-key list — the bridge for callers
    /// that only have the company_users.permissions array in hand (auth
    /// handlers, the dashboard). The keys become the grants of one synthetic
    /// "legacy" role with no override rows; the per-user flags pass through.</summary>
    public static ObjectAccess FromPermissions(
        bool isAdmin,
        IEnumerable<string> permissions,
        bool cost = false, bool price = false, bool credit = false, bool noCap = false)
        => new(isAdmin,
            [new RoleAccess("legacy", permissions, rows: null)],
            canSeeCost: cost,
            canEditPrice: price,
            creditOverride: credit,
            noDiscountCap: noCap);

    /// <summary>Same grants and text overrides, discount-override flag dropped — the
    /// middleware strips it by route: allowed everywhere except
    /// the sales order/invoice pair named by the hub's one-truth endpoint.</summary>
    public ObjectAccess WithoutDiscountCapFlag() =>
        new(IsAdmin, Roles, UserRows, CanSeeCostFlag, CanEditPriceFlag,
            CreditOverrideFlag, noDiscountCap: false);

    /// <summary>Full effective check: the most specific row wins; action delegation
    /// (view-land) counts the delegate; then the per-user built-in flags;
    /// then role overrides, then role grants. Admins pass everything.</summary>
    public bool Can(string obj, string action) =>
        IsAdmin || Explain(obj, action).Allowed;

    /// <summary>Legacy-string adapter for paths still keyed in module:action
    /// (admin UI, MCP tools, the old middleware matrix): "sales:view" etc.</summary>
    public bool CanLegacy(string permKey)
    {
        if (IsAdmin) return true;
        var (obj, action) = PermissionObjectCatalog.FromLegacyKey(permKey);
        return Can(obj, action);
    }

    /// <summary>Can() plus the layer that decided it.</summary>
    public AccessReason Explain(string obj, string action)
    {
        if (IsAdmin) return new AccessReason(true, "admin", "Administrator role");
        // GetOrAdd may run Decide twice under a race, but both runs see the same immutable inputs
        // and produce equal answers, so either stored value is correct.
        return _memo.GetOrAdd((obj, action), _ => Decide(obj, action));
    }

    private AccessReason Decide(string obj, string action)
    {
        // DecideCore is called again below for the view action; that inner call is not memoised,
        // but it is only reached on an allowed non-view report action.
        var r = DecideCore(obj, action);
        // "Nothing on it is available without opening it". Any
        // action on a report object implies its view, and an unopenable
        // report allows nothing else. Without this, a grant on another
        // action of a report without report:view left a button that acted
        // on a report the user was not allowed to open.
        if (r.Allowed && action != "view" && IsViewGated(obj)
            && !DecideCore(obj, "view").Allowed)
            return new AccessReason(false, "view-gate", "The object cannot be opened, so nothing else on it is available");
        return r;
    }

    // The report objects this is about are exactly the ones the catalog seeds
    // with a view row, all named in one place.
    private static bool IsViewGated(string obj) =>
        obj.StartsWith("reports.", StringComparison.Ordinal);

    private AccessReason DecideCore(string obj, string action)
    {
        // 1. Per-user row — the user's most specific own answer wins.
        var user = Walk(UserRows, obj, action);
        // Both parts of the tuple are set whenever Walk finds a row, so this pattern is just a
        // non-null test that also binds the hit.
        if (user is { Obj: not null, Action: not null })
            return new(user.Value.Allowed, "user-override",
                $"{(user.Value.Allowed ? "Allowed" : "Denied")} for this user on {user.Value.Obj}:{user.Value.Action}");

        // 2. Per-user built-in flags — checked right after the user's own rows,
        //    before any role, so they are configured once per person.
        if (action == "price-override" && CanEditPriceFlag)
            return new(true, "user-flag", "User may edit prices");
        // A flag can only allow, never deny; when the flag is off, the decision falls through to
        // the roles.
        if (action == "view-cost" && CanSeeCostFlag)
            return new(true, "user-flag", "User may see cost");
        if (action == "credit-limit-override" && CreditOverrideFlag)
            return new(true, "user-flag", "User may override credit limits");
        if (action == "discount-over-limit" && NoDiscountCap)
            return new(true, "user-flag", "User has no discount cap");

        // 3/4. Roles — overrides before grants across the union (any allowing
        // role grants; a denying override is remembered for the reason).
        string? deniedBy = null;
        foreach (var role in Roles)
        {
            var hit = Walk(role.Rows, obj, action);
            // A role row that matches ends that role's turn: its grants are not consulted, so a
            // denying row on one role hides its own grants but not other roles' grants or rows.
            if (hit is { Obj: not null, Action: not null })
            {
                if (hit.Value.Allowed)
                    return new(true, "role-override", $"Role {role.Name}: allowed on {hit.Value.Obj}:{hit.Value.Action}");
                // Only the first denying role is recorded; later denials are ignored because the
                // reason needs one name.
                deniedBy ??= $"Role {role.Name}: denied on {hit.Value.Obj}:{hit.Value.Action}";
                // Later roles can still allow, so a denial from one role never outweighs an allow
                // from another.
                continue;
            }
            // Grants are within-object: a grant from this role covers the
            // action's delegation chain on THIS object only.
            foreach (var a2 in PermissionObjectCatalog.ActionChain(action))
                foreach (var key in PermissionObjectCatalog.LegacyKeys(obj, a2))
                    if (role.Grants.Contains(key)) return new(true, "role-grant", $"Role {role.Name} holds {key}");
        }

        // 5. Implied lookups: a role that creates purchase invoices needs to
        // open a supplier to pick one.
        if (action == "lookup" && LookupImplied.TryGetValue(obj, out var implied))
            foreach (var (io, ia) in implied)
                if (DecideCore(io, ia).Allowed) return new(true, "implied", $"Needed by {io}:{ia}");

        // A role denial is reported only when no later layer allowed; with an empty role list and
        // no user rows this always yields "none".
        return new(false,
            deniedBy is not null ? "role-override" : "none",
            deniedBy ?? "No role grants it");
    }

    private static (bool Allowed, string? Obj, string? Action)? Walk(
        Dictionary<(string, string), bool> rows, string obj, string action)
    {
        // Early exit so the common case of no override rows skips both chain walks.
        if (rows.Count == 0) return null;
        // The object chain is the outer loop: a row on the exact object beats any row on a parent
        // object, whatever action in the chain it names. For each object, the action chain is
        // tried in order.
        foreach (var o in PermissionObjectCatalog.Chain(obj))
            foreach (var a in PermissionObjectCatalog.ActionChain(action))
                if (rows.TryGetValue((o, a), out var allowed))
                    return (allowed, o, a);
        return null;
    }

    /// <summary>Create-or-submit forms on each object: creating a transaction
    /// in another module opens that misc's lookup. Submit covers the PoS
    /// session view, which opens misc registers to render names.</summary>
    private static readonly (string, string)[] SalesForms =
    [
        ("sales.quotation","create"), ("sales.order","create"), ("sales.proforma","create"),
        ("sales.delivery-note","create"), ("sales.invoice","create"), ("sales.return","create"),
        ("accounting.receipt-voucher","create"), ("pos.terminal","submit"),
    ];

    /// <summary>Buying: purchase flow plus the supplier payment voucher and
    /// asset purchase (which opens the price list as "Buy" too). GRN and
    /// purchase entries open suppliers in select-only mode.</summary>
    private static readonly (string, string)[] PurchaseForms =
    [
        ("purchase.order","create"), ("purchase.grn","create"), ("purchase.invoice","create"),
        ("purchase.return","create"), ("purchase.asset-purchase","create"),
        ("accounting.payment-voucher","create"),
    ];

    /// <summary>Stock movement that opens items/warehouses as masters.</summary>
    private static readonly (string, string)[] StockForms =
    [
        ("inventory.transfer","create"), ("inventory.adjustment","create"),
        ("inventory.opening-stock","create"), ("inventory.production","create"),
    ];

    /// <summary>Accounting vouchers that caption line accounts by name.</summary>
    private static readonly (string, string)[] Voucher =
    [
        ("accounting.journal","create"), ("accounting.expense-voucher","create"),
        ("accounting.receipt-voucher","create"), ("accounting.payment-voucher","create"),
        ("accounting.contra-voucher","create"), ("accounting.advance","create"),
    ];

    /// <summary>Lookup requirements implied by other objects' actions —
    /// deliberately "open to work with it" only, never "open to print it":
    /// printing names the book it reads off, so giving someone a print button
    /// need not give them the book. The inventory.item entry is
    /// new with the items→inventory split: a sales or purchase
    /// transaction opens the item for selection, yet inventory.item now gates
    /// only the six demoted sub-screens (masks, labels, price lists, purchase
    /// prices, stock movements, bin locations) — the master editor and list
    /// are admin. Without this, a role that types bills would be denied the
    /// item picker and would contort grants onto an admin object to get it.</summary>
    public static readonly IReadOnlyDictionary<string, (string, string)[]> LookupImplied =
        new Dictionary<string, (string, string)[]>
        {
            // Collection spreads may repeat a pair, for example the receipt voucher in both
            // SalesForms and Voucher; a duplicate only costs a second check of an answer already
            // memoised.
            ["sales.customer"] = [.. SalesForms, .. Voucher],
            ["purchase.supplier"] = [.. PurchaseForms, .. Voucher],
            ["inventory.item"] = [.. SalesForms, .. PurchaseForms, .. StockForms],
            ["inventory.warehouse"] = [.. SalesForms, .. PurchaseForms, .. StockForms],
            ["inventory.price-list"] = SalesForms,
            ["inventory.item-masters"] = [.. SalesForms, .. PurchaseForms, .. StockForms],
            ["accounting.chart-of-accounts"] = [.. Voucher, .. PurchaseForms],
            ["accounting.cost-center"] = [.. SalesForms, .. PurchaseForms, .. Voucher],
            ["accounting.job-center"] = [.. SalesForms, .. PurchaseForms, .. Voucher],
            ["accounting.project-center"] = [.. SalesForms, .. PurchaseForms, .. Voucher],
            ["settings.tax-codes"] = [.. SalesForms, .. PurchaseForms, .. Voucher],
            ["settings.payment-terms"] = [.. SalesForms, .. PurchaseForms],
        };
}
