/*
 * Holds a fixed, in-memory catalogue of secured objects, each a dot-path key with a kind, a label,
 * an optional legacy document type, a list of allowed actions and a sort value, along with the
 * vocabulary of actions those lists draw from. Field initializers run first and set up the action
 * table, the shared action sets, the legacy exception table and an empty legacy key set. The
 * static constructor then appends every row in order, fixes All and ByKey, and fills
 * KnownLegacyKeys. Lookups walk a key from child to parent (Chain) and an action along its
 * inheritance (ActionChain), and translate an object and action into legacy module-level keys,
 * using the explicit exception table first and the key's first segment otherwise.
 */
namespace Talroria.Edge.Security.Objects;

/// <summary>
/// The catalogue of SECURED OBJECTS and the actions each one supports - the editable permission matrix groups by this.
///
/// This runs ALONGSIDE <see cref="Security.PermissionCatalog"/>, not in place of it. The legacy catalogue keeps the module-level keys;
/// this one adds the finer grain (a specific document, master, report, setting, or dashboard) below each module.
/// Keys are dot paths that can be read top-down: a whole group carries an action, and a child inherits what its parents declare.
/// </summary>
public static class PermissionObjectCatalog
{
    /// <summary>
    /// Rows may name actions that are not listed here, such as act, sell, restore or matrix.manage.
    /// For those, ActionDef builds a bare definition whose label comes from splitting on dots and
    /// hyphens and capitalising the first letter, so matrix.manage reads "Matrix manage". The
    /// Actions dictionary built from this array is ordinal and case-sensitive, and a repeated name
    /// would make ToDictionary throw while the type initializes. Static field initializers run in
    /// text order, so this array must stay above Actions.
    /// </summary>
    private static readonly PermAction[] ActionList =
    [
        new("view", "View", null, false, "low", null, "List, open and read a record"),
        new("lookup", "Look up (pickers, search)", "view", false, "low", null, "Declared; pickers use the list routes, which gate on view (a lookup-only endpoint is a follow-up)"),
        new("create", "Create", null, false, "med", null, "New record or draft"),
        new("edit", "Edit", "amend", false, "med", null, "Change a draft or a master"),
        new("delete", "Delete", "amend", false, "high", null, "Delete a draft or a master"),
        new("submit", "Submit / post", null, false, "high", null, "Post to the ledgers"),
        new("amend", "Amend", null, false, "high", null, "Amend a posted document"),
        new("cancel", "Cancel", null, false, "high", null, "Cancel a posted document"),
        new("reverse", "Reverse", "cancel", false, "high", null, "Reverse a posting"),
        new("print", "Print", null, false, "low", null, "Print or PDF"),
        new("reprint", "Reprint", "print", true, "med", null, "Print a second or later copy"),
        new("export", "Export", null, false, "med", null, "Export a list or report to a file"),
        new("import", "Import", "create", false, "high", null, "Bulk import"),
        new("attach", "Attach files", "edit", false, "low", null, "Upload an attachment"),
        new("comment", "Comment", "view", false, "low", null, "Add a comment"),
        new("convert", "Convert / pull to next document", "create", false, "med", null, "Create the next document from this one"),
        new("share", "Share (e-mail, WhatsApp)", "print", false, "med", null, "Send a copy outside"),
        new("run", "Run / preview", "view", false, "low", null, "Read-only calculation or preview"),
        new("drill", "Drill into source documents", "view", false, "low", null, "Open the documents behind a figure"),
        new("analysis", "Analysis tab", "view", false, "low", null, "Charts and analysis of a report"),
        new("set-default", "Set as default", "amend", false, "med", null, "Make a template the default"),
        new("approve", "Approve", null, false, "high", null, "Decide an approval step"),
        new("close", "Close", null, false, "high", null, "Close a document"),
        new("reopen", "Reopen", null, false, "high", null, "Reopen a closed document"),
        new("direct", "Post without the preceding document", null, false, "high", null, "Skip the order or receipt step"),

        // Overrides and the extra powers a module's blanket create does not imply
        new("discount-over-limit", "Discount above own limit", null, true, "high", "discount-cap", "Document and till discount validation"),
        new("price-override", "Override price", null, true, "high", "flag-price", "Rate edit on documents and at the till"),
        new("credit-limit-override", "Override credit limit", null, true, "high", "flag-credit", "Credit control on submit"),
        new("negative-stock-override", "Sell below zero stock", "submit", true, "high", null, "Catalogued only - not enforced yet (the stock check lives in the human-gated posting engine)"),
        new("backdate", "Post with a back date", null, true, "high", null, "Back-dating policy"),
        new("period-override", "Post into a closed period", null, true, "high", null, "Closed-period guard"),
        new("edit-after-print", "Edit after printing", "edit", true, "med", null, "Catalogued only - not enforced yet (documents carry no printed marker)"),
        new("change-tax-code", "Change tax code", "edit", true, "med", null, "Tax code on a line or item"),
        new("view-cost", "See cost", null, true, "high", "flag-cost", "Cost fields in lists, pickers, reports"),
        new("view-margin", "See margin and gross profit", null, true, "high", null, "Margin columns"),
        new("view-net-profit", "See net profit", null, true, "high", null, "Net and operating profit figures"),

        // POS
        new("void-sale", "Void a sale", "cancel", true, "high", null, "POS cancellation with manager PIN"),
        new("refund", "Refund", null, true, "high", null, "POS return with manager PIN"),
        new("exchange", "Exchange", "refund", true, "high", null, "POS exchange"),
        new("open-drawer", "Open cash drawer (no sale)", "create", true, "med", null, "POS drawer kick"),
        new("override-float", "Override petty-cash float", null, true, "high", null, "Float ceiling"),
        new("approve-discount", "Approve discount by PIN", null, true, "high", null, "Manager PIN for discount"),
        new("approve-override", "Approve override by PIN", null, true, "high", null, "Manager PIN for price override"),
        new("view-audit", "See the till audit", null, true, "med", null, "POS event audit"),

        // Accounting and year-end
        new("year-end", "Close or reverse a financial year", null, true, "high", null, "Year-end close"),
        new("migration", "Migration review", null, true, "high", null, "Legacy data review"),
    ];

    /// <summary>The full action vocabulary, by name.</summary>
    public static readonly IReadOnlyDictionary<string, PermAction> Actions =
        ActionList.ToDictionary(a => a.Name, StringComparer.Ordinal);

    /// <summary>An action's definition; a name that is not catalogued gets a bare one so a check that names it still works.</summary>
    public static PermAction ActionDef(string name) =>
        Actions.TryGetValue(name, out var a) ? a
            : new PermAction(name, string.Join(' ', name.Split('.', '-')).Replace("  ", " ") is var s && s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : name, null, false, "med", null, null);

    // The common action sets, so each row below names a kind rather than repeating the same array

    private static readonly string[] FormActions =
        ["view", "create", "edit", "delete", "submit", "amend", "cancel", "print", "reprint", "export", "attach", "comment", "convert", "share"];
    /// <summary>
    /// Base set for Master rows, which append their extras after these nine.
    /// Master("sales.customer", ..., "credit-limit-override") therefore ends with ten actions.
    /// </summary>
    private static readonly string[] MasterActions =
        ["view", "lookup", "create", "edit", "delete", "import", "export", "attach", "comment"];
    /// <summary>
    /// Base set for every report row added from ReportAccess.Reports. view-net-profit is not here,
    /// so a report declares it only through the reports module row, which Declares reaches by
    /// walking up the key.
    /// </summary>
    private static readonly string[] ReportActions =
        ["view", "export", "print", "share", "drill", "analysis", "view-cost", "view-margin"];
    /// <summary>
    /// Base set for Setting rows, including every settings tab in the constructor loop. The
    /// settings module row itself declares view, create and amend rather than edit and delete, so a
    /// tab declares edit only through its own row.
    /// </summary>
    private static readonly string[] SettingActions = ["view", "create", "edit", "delete"];

    /// <summary>
    /// Rows in the order Add is called. Every helper funnels through Add, so this is the catalogue
    /// order, and the constructor later hands this same list to All rather than a copy.
    /// </summary>
    private static readonly List<PermObject> Items = [];
    /// <summary>
    /// Add raises this by 10 before storing it, so the first row gets 10, the second 20, and so on
    /// in steps of ten.
    /// </summary>
    private static int _sort;

    /// <summary>One secured object: a document form, a master, a report, a setting, a tool, or a whole group.</summary>
    private static void Add(string key, ObjectKind kind, string label, IEnumerable<string> actions, string? docType = null)
        => Items.Add(new PermObject(key, kind, label, docType, [.. actions.Distinct()], (_sort += 10)));

    /// <summary>
    /// A form row is FormActions followed by its extras, plus the legacy document type it opens
    /// with. Add's Distinct drops any extra that repeats a base action. sales.quotation ends with
    /// 14 + 6 = 20 actions. The stored document type is not what ForDocType reads; that lookup goes
    /// through DocObjects.
    /// </summary>
    private static void Form(string key, string label, string docType, params string[] extra)
        => Add(key, ObjectKind.Form, label, [.. FormActions, .. extra], docType);

    /// <summary>
    /// Masters carry no document type, and their extras follow the nine MasterActions.
    /// </summary>
    private static void Master(string key, string label, params string[] extra)
        => Add(key, ObjectKind.Master, label, [.. MasterActions, .. extra]);

    /// <summary>
    /// Settings carry no document type, and their extras follow the four base actions.
    /// </summary>
    private static void Setting(string key, string label, params string[] extra)
        => Add(key, ObjectKind.Setting, label, [.. SettingActions, .. extra]);

    /// <summary>
    /// Tool, Admin and Pos rows take exactly the actions passed, with no base set, so anything else
    /// a tool allows must come from a parent key.
    /// </summary>
    private static void Tool(string key, string label, params string[] actions)
        => Add(key, ObjectKind.Tool, label, actions);

    /// <summary>
    /// A dashboard row only ever declares view. Any other action must come from an ancestor in the
    /// key.
    /// </summary>
    private static void Dash(string key, string label)
        => Add(key, ObjectKind.Dashboard, label, ["view"]);

    /// <summary>
    /// Same shape as Tool; only the ObjectKind differs, and that is what separates these rows when
    /// they are grouped by kind.
    /// </summary>
    private static void Admin(string key, string label, params string[] actions)
        => Add(key, ObjectKind.Admin, label, actions);

    /// <summary>
    /// Same as Admin, with ObjectKind.Pos.
    /// </summary>
    private static void Pos(string key, string label, params string[] actions)
        => Add(key, ObjectKind.Pos, label, actions);

    /// <summary>A whole module, keyed as the legacy module.</summary>
    internal static void Module(string key, string label, params string[] actions)
        => Add(key, ObjectKind.Module, label, actions);

    /// <summary>Legacy document type to the object it opens with.</summary>
    private static readonly Dictionary<string, string> DocObjects = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SQ"] = "sales.quotation", ["SO"] = "sales.order", ["PFI"] = "sales.proforma", ["DN"] = "sales.delivery-note",
        ["SI"] = "sales.invoice", ["SR"] = "sales.return", ["POS"] = "pos.receipt",
        ["PO"] = "purchase.order", ["GRN"] = "purchase.grn", ["PI"] = "purchase.invoice", ["PR"] = "purchase.return",
        ["LCV"] = "purchase.landed-cost", ["AP"] = "purchase.asset-purchase",
        ["STN"] = "inventory.transfer", ["ADJ"] = "inventory.adjustment", ["OST"] = "inventory.opening-stock",
        ["REPACK"] = "inventory.repack", ["IMR"] = "inventory.imei-replacement", ["WRJ"] = "inventory.warranty-job",
        ["MFG"] = "inventory.production",
        ["RV"] = "accounting.receipt-voucher", ["PV"] = "accounting.payment-voucher", ["CONTRA"] = "accounting.contra-voucher",
        ["EXP"] = "accounting.expense-voucher", ["JV"] = "accounting.journal", ["ADJJV"] = "accounting.adjustment-journal",
        ["ADR"] = "accounting.advance", ["ADP"] = "accounting.advance", ["ATI"] = "accounting.advance-tax-invoice",
        ["ATP"] = "accounting.advance-tax-invoice", ["ACN"] = "accounting.advance-adjustment-note", ["ADN"] = "accounting.advance-adjustment-note",
        ["RECON"] = "accounting.stock-reconciliation", ["AOB"] = "accounting.opening-assets", ["DEP"] = "accounting.depreciation",
        ["ASD"] = "accounting.asset-disposal", ["YEC"] = "accounting.year-end-closing",
    };

    /// <summary>Every secured object, in catalogue order.</summary>
    public static IReadOnlyList<PermObject> All { get; }

    /// <summary>The objects by key.</summary>
    public static IReadOnlyDictionary<string, PermObject> ByKey { get; }

    /// <summary>The object for a legacy document type; the fallback is the legacy module.</summary>
    public static string ForDocType(string docType) =>
        DocObjects.TryGetValue(docType ?? "", out var k) ? k : PermissionCatalog.ModuleForDocType(docType ?? "");

    /// <summary>The report object: <c>reports.{group}.{slug}</c>.</summary>
    public static string ForReport(string slug)
        => $"reports.{ReportAccess.GroupOf(slug)}.{slug.ToLowerInvariant()}";

    /// <summary>A child before its parent, for walking a tree or a grant chain.</summary>
    public static IEnumerable<string> Chain(string key)
    {
        // The iterator is lazy, so nothing runs until it is enumerated. The key itself is always
        // the first value: sales.invoice yields sales.invoice, then sales, and a key with no dot
        // yields only itself.
        var k = key;
        while (true)
        {
            yield return k;
            // Each pass cuts at the last dot and drops one segment, so reports.dashboards.cash
            // goes to reports.dashboards and then to reports.
            var i = k.LastIndexOf('.');
            // An empty key yields "" once and stops here.
            if (i < 0) yield break;
            k = k[..i];
        }
    }

    /// <summary>Does the object accept this action, directly or through the chain above it?</summary>
    public static bool Declares(string key, string action)
    {
        // The first link in the chain that is catalogued and lists the action wins, child first.
        // Declares("sales.invoice", "close") finds no close on the invoice row (FormActions plus
        // its extras), but finds it on the sales module row and returns true. Keys that are not
        // catalogued are skipped, so any sales.* key still reaches sales.
        foreach (var k in Chain(key))
            if (ByKey.TryGetValue(k, out var o) && o.Actions.Contains(action)) return true;
        // Matching is exact and case-sensitive. Action inheritance is not consulted here; callers
        // get that from ActionChain.
        return false;
    }

    /// <summary>
    /// The action and those it implies, for HAS-a-meaning reads. A grant of <c>amend</c> satisfies a check for <c>edit</c> (amendment is
    /// an edit in a different state). Bounded against a cycle in the catalogue.
    /// </summary>
    public static IEnumerable<string> ActionChain(string action)
    {
        var a = action;
        // At most six names are yielded, which stops a cycle in the Inherits links from looping
        // forever. A null action yields nothing.
        for (int i = 0; i < 6 && a != null; i++)
        {
            // The requested action always comes first, followed by each action it inherits, in
            // order.
            yield return a;
            // An action that is not in Actions, or whose definition names no parent, ends the
            // chain after itself, so ActionChain("sell") yields only sell.
            a = Actions.TryGetValue(a, out var d) ? d.Inherits : null;
        }
    }

    /// <summary>
    /// The legacy permission keys one object and action read off, so effective access can be computed for the object.
    /// Most actions read the module's own key (<c>sales.edit</c>); the exceptions are listed in <see cref="ExplicitLegacy"/>.
    /// </summary>
    public static IReadOnlyList<string> LegacyKeys(string key, string action)
    {
        // Explicit exceptions are checked on the key and then on each parent, child first, and the
        // first match returns its array as it is. LegacyKeys("pos.audit", "view") gives pos.audit
        // rather than pos.view, and accounting.day-end with close gives dayend.close.
        foreach (var k in Chain(key))
            if (ExplicitLegacy.TryGetValue((k, action), out var keys)) return keys;
        // Otherwise only the first segment of the key counts, whatever the depth.
        // LegacyKeys("reports.dashboards.cash", "export") gives reports.export. A key with no dot
        // is used whole, so sales with edit gives sales.edit.
        var dot = key.IndexOf('.');
        return [(dot < 0 ? key : key[..dot]) + "." + action];
    }

    /// <summary>Object-action pairs whose legacy key is not the module's own.</summary>
    public static readonly IReadOnlyDictionary<(string Key, string Action), string[]> ExplicitLegacy =
        new Dictionary<(string, string), string[]>
        {
            // Keys are (object key, action) tuples compared with default string equality, so both
            // parts must match exactly and case-sensitively. One object can send different actions
            // to different legacy keys, as pos.terminal does. Because LegacyKeys walks the chain,
            // an entry on a parent key also applies to its children. Every target listed in these
            // arrays is added to KnownLegacyKeys by the constructor.
            [("pos.shift", "override-float")] = ["pettycash.override-float"],
            [("pos.terminal", "approve-discount")] = ["pos.discount"],
            [("pos.terminal", "approve-override")] = ["pos.override"],
            [("pos.audit", "view-audit")] = ["pos.audit"],
            [("pos.audit", "view")] = ["pos.audit"],
            [("pos.day-close", "reopen")] = ["security.amend"],

            [("accounting.year-end", "year-end")] = ["accounting.year-end"],
            [("accounting.day-end", "close")] = ["dayend.close"],
            [("accounting.day-end", "reopen")] = ["dayend.reopen"],
            [("accounting.migration-review", "view")] = ["accounting.migration"],
            [("accounting.migration-review", "create")] = ["accounting.migration"],
            [("accounting.migration-review", "edit")] = ["accounting.migration"],
            [("accounting.migration-review", "delete")] = ["accounting.migration"],
            [("accounting.migration-review", "migration")] = ["accounting.migration"],

            [("security.backup", "restore")] = ["security.create"],   // a write to the live database
            [("security.backup", "download")] = ["security.create"],
            [("security.backup", "upload")] = ["security.create"],
        };

    /// <summary>Every legacy key this catalogue produces or names, so a grant the rebuild would drop is visible.</summary>
    public static IReadOnlySet<string> KnownLegacyKeys { get; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// A legacy key as (module, action). A dotted key is already that pair; a bare one is <c>module.view</c>.
    /// </summary>
    public static (string Module, string Action) FromLegacyKey(string permKey)
    {
        // Splits at the first dot only, so a module action that itself contains dots survives the
        // round trip: card.settlement.view becomes (card, settlement.view). A key with no dot is
        // read as view on that module, and an empty string gives ("", view).
        var dot = permKey.IndexOf('.');
        return dot >= 0 ? (permKey[..dot], permKey[(dot + 1)..]) : (permKey, "view");
    }

    /// <summary>The number of catalogued objects.</summary>
    public static int ObjectCount => All.Count;

    /// <summary>The number of object-action pairs.</summary>
    public static int ObjectActionCount => All.Sum(o => o.Actions.Length);

    // === ROWS ==============================================================
    static PermissionObjectCatalog()
    {
        // === MODULES - one object per legacy module key ============
        Module("sales", "Sales", "view", "create", "submit", "amend", "cancel", "print", "export", "direct", "close", "reopen");
        // Module rows sit at the top of each key path, so Declares falls back to their actions for
        // every object beneath them. purchase.grn lists no direct, but Declares still finds it
        // here.
        Module("purchase", "Purchase", "view", "create", "submit", "amend", "cancel", "print", "export", "direct", "close", "reopen");
        Module("inventory", "Inventory", "view", "create", "submit", "amend", "cancel", "print", "export");
        // backdate and period-override on this row reach every accounting object through the
        // chain, including tools such as accounting.pdc that do not list them. year-end here
        // produces accounting.year-end, the same key ExplicitLegacy gives the year-end tool.
        Module("accounting", "Accounting", "view", "create", "submit", "amend", "cancel", "print", "export", "backdate", "period-override", "year-end", "migration");
        Module("pos", "Point of sale", "view", "create", "submit", "print", "refund", "cancel", "approve-discount", "approve-override", "view-audit");
        Module("vat", "VAT", "view", "export");
        // Among the reports.* rows, only this one declares view-net-profit, so every report, group
        // and dashboard under reports declares it by walking up.
        Module("reports", "Reports", "view", "export", "view-cost", "view-margin", "view-net-profit");
        Module("employees", "Employees and payroll", "view", "create", "submit", "amend", "print", "export");
        Module("settings", "Settings", "view", "create", "amend");
        Module("security", "Security and system", "view", "create", "amend");
        Module("designers", "Designers", "view", "create", "amend");
        // matrix.manage is an action name with a dot in it. Its legacy key is
        // approval.matrix.manage, and FromLegacyKey splits that back into (approval,
        // matrix.manage). Chain only cuts object keys, so the dot inside an action does not affect
        // it.
        Module("approval", "Approvals", "view", "act", "matrix.manage");
        Module("workflow", "Workflow", "view", "act", "manage");
        Module("notification", "Notifications", "view");
        // Only sell and manage, neither of them in the action vocabulary, so ActionDef labels them
        // Sell and Manage.
        Module("fieldsales", "Field sales", "sell", "manage");
        Module("salesact", "Sales activity", "view", "create", "amend", "view.team", "view.all", "assign", "approve", "reports", "export", "settings");
        Module("commission", "Commission", "view", "view.all", "settings", "calculate", "approve", "pay", "void", "adjust", "advance");
        // Every action here has two parts, so the legacy keys have three segments, such as
        // card.settlement.post.
        Module("card", "Card settlement", "settlement.view", "settlement.manage", "settlement.post", "settlement.reverse",
            "fees.settings", "chargeback.manage", "bank.import");
        Module("dayend", "Day end", "close", "reopen");
        Module("pettycash", "Petty cash", "override-float");
        // These actions are object names rather than verbs. The constructor records them as
        // mastercode.customer, mastercode.supplier and mastercode.item.
        Module("mastercode", "Master codes", "customer", "supplier", "item");

        // close and reopen are not in FormActions, so forms that need them list them. The sales
        // module row also declares both, so Declares finds them on sales.proforma through the
        // parent anyway.
        Form("sales.quotation", "Quotation", "SQ", "discount-over-limit", "price-override", "change-tax-code", "edit-after-print", "close", "reopen");
        Form("sales.order", "Sales order", "SO", "discount-over-limit", "price-override", "change-tax-code", "edit-after-print", "close", "reopen");
        Form("sales.proforma", "Proforma invoice", "PFI", "discount-over-limit", "price-override", "change-tax-code", "edit-after-print");
        Form("sales.delivery-note", "Delivery note", "DN", "negative-stock-override", "edit-after-print", "close", "reopen");
        // direct is listed on this form, and the sales module row declares it too.
        Form("sales.invoice", "Sales invoice", "SI", "discount-over-limit", "price-override", "negative-stock-override", "change-tax-code", "edit-after-print", "direct");
        Form("sales.return", "Sales return", "SR", "price-override", "change-tax-code", "edit-after-print");
        Master("sales.customer", "Customers", "credit-limit-override");
        Master("sales.territory", "Territories");
        Dash("sales.dashboard", "Sales dashboard");

        Form("purchase.order", "Purchase order", "PO", "price-override", "change-tax-code", "close", "reopen", "edit-after-print");
        Form("purchase.grn", "Goods receipt", "GRN", "edit-after-print", "close", "reopen");
        Form("purchase.invoice", "Purchase invoice", "PI", "price-override", "change-tax-code", "edit-after-print", "direct");
        Form("purchase.return", "Purchase return", "PR", "price-override", "edit-after-print");
        Form("purchase.asset-purchase", "Asset purchase invoice", "AP", "edit-after-print");
        // No extras: just the 14 FormActions. DocObjects maps LCV here.
        Form("purchase.landed-cost", "Landed cost voucher", "LCV");
        Master("purchase.supplier", "Suppliers");
        // A tool takes only what is passed: view, run and create, with no edit or delete.
        Tool("purchase.rcm-self-accounting", "RCM self-accounting", "view", "run", "create");
        Dash("purchase.dashboard", "Purchase dashboard");

        // The inventory module row does not declare view-cost, so this row's own entry is what
        // lets items declare it.
        Master("inventory.item", "Items", "view-cost", "change-tax-code");
        Master("inventory.item-masters", "Item groups, brands, units and categories");
        Master("inventory.variant", "Item variants");
        Tool("inventory.label-print", "Print labels", "view", "print");
        Tool("inventory.price-sheet", "Bulk price and tax sheet", "view", "edit");
        Master("inventory.price-list", "Price lists");
        Master("inventory.discount-rule", "Discount rules");
        Master("inventory.warehouse", "Warehouses and racks");
        Form("inventory.transfer", "Stock transfer", "STN");
        Form("inventory.opening-stock", "Opening stock", "OST");
        Form("inventory.adjustment", "Stock adjustment", "ADJ");
        Tool("inventory.reconciliation", "Stock reconciliation (count)", "view", "submit");
        Master("inventory.bom", "Bill of materials");
        Form("inventory.production", "Production entry", "MFG");
        Form("inventory.repack", "Repack", "REPACK");
        Master("inventory.serial", "Serials and IMEI");
        Form("inventory.imei-replacement", "IMEI replacement", "IMR");
        Form("inventory.warranty-job", "Warranty job", "WRJ");
        Tool("inventory.cost-trueup", "Cost true-up (selling before buying)", "view", "submit", "view-cost");
        Dash("inventory.dashboard", "Inventory dashboard");

        Form("accounting.journal", "Journal voucher", "JV", "backdate", "period-override");
        // This form also stores JV as its document type, but DocObjects maps JV to
        // accounting.journal, so ForDocType("JV") never returns this key.
        Form("accounting.taxable-journal", "Taxable journal", "JV", "backdate", "period-override");
        Form("accounting.adjustment-journal", "Adjustment journal", "ADJJV", "backdate", "period-override");
        Form("accounting.expense-voucher", "Expense voucher", "EXP", "backdate", "period-override");
        Form("accounting.receipt-voucher", "Receipt voucher", "RV", "backdate", "period-override");
        Form("accounting.payment-voucher", "Payment voucher", "PV", "backdate", "period-override");
        Form("accounting.contra-voucher", "Inter-account transfer (contra)", "CONTRA", "backdate", "period-override");
        // The row stores ADR, but DocObjects sends both ADR and ADP here. The next two forms work
        // the same way, with ATI/ATP and ACN/ADN.
        Form("accounting.advance", "Advance receipt and payment", "ADR", "backdate", "period-override");
        Form("accounting.advance-tax-invoice", "Advance tax invoice", "ATI", "edit-after-print");
        Form("accounting.advance-adjustment-note", "Advance credit and debit note", "ACN", "edit-after-print");
        Form("accounting.stock-reconciliation", "Stock reconciliation document", "RECON");
        Form("accounting.opening-assets", "Opening fixed assets", "AOB");
        Form("accounting.depreciation", "Depreciation voucher", "DEP");
        Form("accounting.asset-disposal", "Asset disposal", "ASD");
        Form("accounting.year-end-closing", "Year-end closing entry", "YEC");
        Master("accounting.chart-of-accounts", "Chart of accounts");
        Master("accounting.cost-center", "Cost centers");
        Master("accounting.job-center", "Job centers");
        Master("accounting.project-center", "Project centers");
        Tool("accounting.opening-balance", "Opening balances", "view", "create", "submit", "edit", "cancel");
        Master("accounting.bank-account", "Bank accounts");
        Tool("accounting.bank-recon", "Bank reconciliation", "view", "edit");
        Tool("accounting.pdc", "Post-dated cheques", "view", "submit", "cancel");
        Tool("accounting.cheque-print", "Cheque printing", "view", "print");
        Master("accounting.cheque-format", "Cheque formats");
        Master("accounting.petty-cash-float", "Petty cash floats", "override-float");
        Tool("accounting.petty-cash-voucher", "Petty cash vouchers", "view", "create", "submit");
        Tool("accounting.petty-cash-count", "Petty cash counts", "view", "submit");
        Tool("accounting.petty-cash-advance", "Petty cash staff advances", "view", "create", "submit");
        Tool("accounting.amortization", "Amortization schedules and expense", "view", "create", "edit", "cancel", "reverse");
        Master("accounting.fixed-asset", "Fixed assets");
        Master("accounting.asset-category", "Asset categories");
        // year-end reads accounting.year-end through ExplicitLegacy. view falls back to
        // accounting.view.
        Tool("accounting.year-end", "Year-end close", "view", "year-end");
        // close and reopen read dayend.close and dayend.reopen through ExplicitLegacy rather than
        // accounting.close or accounting.reopen.
        Tool("accounting.day-end", "Day end", "view", "close", "reopen");
        // Each action listed here has an ExplicitLegacy entry, and all of them read
        // accounting.migration.
        Tool("accounting.migration-review", "Legacy migration review", "view", "create", "edit", "delete", "migration");
        Tool("accounting.vat-import", "Import VAT register", "view", "create");
        Dash("accounting.dashboard", "Finance dashboard");

        // approve-discount and approve-override read pos.discount and pos.override. The other
        // actions fall back to the first-segment rule, so price-override gives pos.price-override.
        Pos("pos.terminal", "POS terminal", "view", "create", "submit", "print", "discount-over-limit", "price-override", "negative-stock-override", "open-drawer", "approve-discount", "approve-override");
        // A form under pos: FormActions plus void-sale, refund and exchange. DocObjects maps POS
        // here.
        Form("pos.receipt", "POS receipts", "POS", "void-sale", "refund", "exchange");
        // override-float reads pettycash.override-float, the same key the pettycash module row
        // produces.
        Pos("pos.shift", "Shifts", "view", "create", "submit", "print", "override-float");
        Pos("pos.z-report", "Z report", "view", "print");
        // reopen here reads security.amend through ExplicitLegacy, while view and submit read
        // pos.view and pos.submit.
        Pos("pos.day-close", "POS day close", "view", "submit", "reopen");
        // Both actions read pos.audit through ExplicitLegacy.
        Pos("pos.audit", "POS audit", "view", "view-audit");
        Pos("pos.cash-control", "Cash movements and cash settings", "view", "create", "edit");
        Pos("pos.customer-quick-add", "Quick customer at the till", "view", "create");
        Pos("pos.promotion", "Promotions at the till", "view", "run");

        // VAT tools carry only their listed actions, and their legacy keys come from the first
        // segment, such as vat.export.
        Tool("vat.return-worksheet", "VAT return worksheet", "view", "export");
        Tool("vat.corporate-tax", "Corporate tax", "view", "run", "export");
        Tool("vat.faf", "FTA audit file", "view", "export");
        Tool("vat.rcm-register", "RCM register", "view", "export", "create");
        Tool("vat.e-invoice", "E-invoicing", "view", "export");

        // The employees module row does not declare view-cost, so only this master offers it under
        // employees.
        Master("employees.employee", "Employees", "view-cost");
        Tool("employees.compliance", "Employee compliance", "view");
        Tool("employees.payroll-run", "Payroll runs", "view", "create", "submit", "export", "print");
        Tool("employees.advance", "Employee advances", "view", "create");
        Tool("employees.wps", "WPS file", "view", "export");
        Dash("employees.dashboard", "Employee dashboard");

        // === SETTINGS --- one object per tab ==========
        foreach (var (key, label) in new[]
        {
            ("company-profile", "Company profile"), ("tax-identity", "Tax identity"), ("numbering", "Numbering"),
            ("master-codes", "Master codes"), ("payment-terms", "Payment terms"), ("fiscal-years", "Fiscal years"),
            ("print-formats", "Print formats"), ("printers", "Printers"), ("document-types", "Document types"),
            ("document-entry", "Document entry"), ("branches", "Branches"), ("posting-controls", "Posting controls"),
            ("doc-workflow", "Document workflow"), ("export-print", "Export and print defaults"), ("regional", "Regional"),
            ("theme", "Theme and language"), ("costing", "Costing"), ("credit-control", "Credit control"),
            ("tax-codes", "Tax codes"), ("e-invoicing", "E-invoicing settings"), ("payment-modes", "Payment modes"),
            ("expense-types", "Expense types"), ("merchant-fees", "Merchant fees"), ("commission", "Commission settings"),
            ("pos-behaviour", "POS behaviour"), ("pos-extras", "POS sale extras"), ("pos-line-control", "POS line control"),
            ("owner-digest", "Daily owner report"), ("reminders", "Reminders"), ("rcm-categories", "RCM categories"),
            ("currencies", "Currencies"), ("exchange-rates", "Exchange rates"), ("label-cost-encoding", "Label cost encoding"),
            ("management", "Management targets and owners"), ("sharing", "Sharing"), ("import-center", "Import center"),
            ("translations", "Translations"), ("custom-fields", "Custom fields"), ("license", "Licence"),
            ("remote-access", "Remote and mobile access"), ("lan-security", "LAN security"), ("sync", "Sync"),
            ("print-stationery", "Print stationery"), ("legacy-archive", "Legacy archive"), ("column-designer", "Column designer"),
            ("form-designer", "Form designer"), ("menu-visibility", "Menu and dashboard visibility"),
        })
            Setting($"settings.{key}", label);

        // === DESIGNERS ============================================================
        Add("designers.document-template", ObjectKind.Designer, "Document templates", ["view", "create", "edit", "delete", "set-default", "run"]);
        // Only the document template declares set-default. Both designer rows declare run, which
        // the designers module row does not.
        Add("designers.label-template", ObjectKind.Designer, "Label templates", ["view", "create", "edit", "delete", "run"]);

        // === SECURITY, APPROVALS AND SYSTEM MAINTENANCE ==========================
        Admin("security.user", "Users", "view", "create", "edit");
        Admin("security.role", "Roles and permission matrix", "view", "create", "edit");
        Admin("security.report-access", "Report access (legacy panel)", "view", "edit");
        Admin("security.access-policy", "Sign-in and access policy", "view", "edit");
        Admin("security.auth-policy", "Password and lockout policy", "view", "edit");
        Admin("security.security-policy", "Field-level security policy", "view", "edit");
        Admin("security.audit-log", "Audit log", "view");
        Admin("security.error-log", "Error log", "view");
        Admin("security.diagnostics", "Diagnostics", "view", "edit");
        Admin("security.sync-monitor", "Sync monitor", "view");
        Admin("security.recycle-bin", "Recycle bin", "view", "create", "delete");
        // restore, download and upload are not in the action vocabulary, and ExplicitLegacy sends
        // all three to security.create. view, create and edit fall back to security.view,
        // security.create and security.edit.
        Admin("security.backup", "Backup and restore", "view", "create", "edit", "restore", "download", "upload");
        Admin("security.software-update", "Software update", "view", "create");
        Admin("security.data-reset", "Reset company data", "view", "create");
        Admin("security.data-mode", "Live or demo data mode", "view", "edit");
        Admin("security.support-access", "Support access", "view", "create", "edit");
        Admin("security.readiness", "Project readiness (internal)", "view", "edit");
        // Only create is listed. Declares still finds view through the security module row.
        Admin("security.rebuild-facts", "Rebuild report facts", "create");
        Admin("security.repair", "Repair routines", "create");
        Admin("security.sessions", "Sessions, lockouts and sign-ins", "view", "edit");
        Admin("security.scope-rules", "Data access rules", "view", "edit");
        Admin("security.field-rules", "Field access rules", "view", "edit");
        Admin("security.approval-limits", "Approval limits", "view", "edit");
        Admin("security.permission-changes", "Permission change log", "view");

        // Approval rows call Add directly to choose their kind: the inbox is a Tool, and matrix
        // and delegation are Settings.
        Add("approval.inbox", ObjectKind.Tool, "Approval inbox", ["view", "approve"]);
        Add("approval.matrix", ObjectKind.Setting, "Approval rules", ["view", "create", "edit", "delete"]);
        Add("approval.delegation", ObjectKind.Setting, "Approval delegations", ["view", "create", "edit", "delete"]);
        // The designer sits under workflow, so Declares falls back to the workflow module's view,
        // act and manage, not the designers module's.
        Add("workflow.designer", ObjectKind.Designer, "Workflow designer", ["view", "create", "edit", "delete"]);
        Add("workflow.inbox", ObjectKind.Tool, "Workflow inbox", ["view", "approve"]);
        // Notifications declare only view, the same single action as their module row.
        Add("notification.inbox", ObjectKind.Tool, "Notifications", ["view"]);

        // === REPORTS AND DASHBOARDS ====================================
        Add("reports.dashboards", ObjectKind.Group, "Dashboards", ["view", "export"]);
        // Sits under reports, so it also declares export, view-cost, view-margin and
        // view-net-profit through the reports module row.
        Tool("reports.owner-digest", "Owner digest", "view", "run");
        Tool("reports.exceptions", "Exceptions", "view");

        // Each group row gets the same eight actions as ReportActions, written out separately. A
        // group key from ReportAccess that matched an existing row, such as reports.dashboards,
        // would make building ByKey throw.
        foreach (var g in ReportAccess.Groups)
            Add($"reports.{g.Key}", ObjectKind.Group, g.Label, ["view", "export", "print", "share", "drill", "analysis", "view-cost", "view-margin"]);

        // Report keys are reports.{group}.{slug}, so Chain from a report passes through its group
        // row and then the reports module. ForReport builds the same shape from a slug,
        // lowercasing it.
        foreach (var r in ReportAccess.Reports)
            Add($"reports.{r.Group}.{r.Slug}", ObjectKind.Report, r.Label, ReportActions);

        // Dashboards sit under reports: there is no document in a dashboard
        foreach (var (key, label) in new[]
        {
            ("executive", "Executive dashboard"), ("owner", "Owner overview"), ("sales-performance", "Sales performance"),
            ("cash", "Cash and liquidity"), ("receivables", "Receivables health"), ("inventory-health", "Inventory health"),
            ("pos-performance", "POS performance"),
        })
            Add($"reports.dashboards.{key}", ObjectKind.Dashboard, label, ["view"]);

        // All is the Items list itself, not a copy, and ObjectCount and ObjectActionCount read it.
        // ByKey is a separate dictionary built once here. ToDictionary throws on a repeated key,
        // which would fail type initialization.
        All = Items;
        // Until this line runs, ByKey is null, so Declares must not be called from earlier in the
        // constructor.
        ByKey = Items.ToDictionary(i => i.Key, StringComparer.Ordinal);

        // Module keys pair with module actions; the explicit exceptions add their own keys
        var known = (HashSet<string>)KnownLegacyKeys;
        // The cast recovers the HashSet created by KnownLegacyKeys's initializer, which runs
        // before the constructor body. Only Module rows contribute here, each as module.action, so
        // sales adds ten keys, sales.view through sales.reopen.
        foreach (var module in Items.Where(i => i.Kind == ObjectKind.Module))
            foreach (var action in module.Actions)
                known.Add(module.Key + "." + action);
        // Next come the targets listed in ExplicitLegacy, such as pos.discount and dayend.close. A
        // key that LegacyKeys derives for a child row by the first-segment rule, such as
        // sales.edit, is added only if that module's own row lists the action.
        foreach (var keys in ExplicitLegacy.Values)
            foreach (var legacyKey in keys)
                known.Add(legacyKey);
    }
}
