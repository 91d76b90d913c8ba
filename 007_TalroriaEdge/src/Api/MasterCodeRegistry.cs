using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// One code-typed master table: where the codes live (<see cref="MasterTypeDef.Table"/>),
/// the seeded coding defaults, and which fields and columns elsewhere carry the code
/// (<see cref="CodeColumnRef"/>). <para/>
/// It is input data — the canonical list is the DATA block below — so a new code type
/// means a new row there and nothing else.
/// </summary>
/// <param name="Key">Registry key, e.g. ITEM_GROUP; looked up case-insensitively.</param>
/// <param name="PermAction">
/// Action segment of the permission stem mastercode.{PermAction}; <see cref="MasterCodeRegistry.Find"/>
/// accepts it as well as <paramref name="Key"/>.
/// </param>
/// <param name="Table">where the master rows live</param>
/// <param name="CompanyScoped">partitioned by company; the unit table is not</param>
/// <param name="NameSql">display-name column</param>
/// <param name="KindSql">extra WHERE for party-kind filtering; null when not applicable</param>
/// <param name="Feature">licence feature the code type belongs to</param>
/// <param name="DefaultPrefix">seeded default; "" means no prefix.</param>
/// <param name="DefaultSeparator">seeded default; "-" or ""</param>
/// <param name="DefaultPad">seeded default</param>
/// <param name="DefaultAuto">seeded default for automatic coding</param>
/// <param name="JsonKeys">JSON fields that carry this code type. Empty when nothing
/// reaches the wire.</param>
/// <param name="ColumnRefs">
/// Columns OUTSIDE the master table that carry this code type.
/// </param>
/// <param name="DiscountScopeKind">Optional scope kind for this code type; null when not scoped.</param>
/// <param name="JsonParentKeys">JSON keys whose VALUE is a parent master code.
/// Chart of accounts only.</param>
internal sealed record MasterTypeDef(
    string Key,
    string Label,
    string Group,
    string Table,
    bool CompanyScoped,
    string NameSql,
    string? KindSql,
    string PermAction,
    Feature Feature,
    string DefaultPrefix,
    string DefaultSeparator,
    int DefaultPad,
    bool DefaultAuto,
    string[] JsonKeys,
    CodeColumnRef[] ColumnRefs,
    string? DiscountScopeKind = null,
    string[]? JsonParentKeys = null)
{
    /// <summary>
    /// Expense types are unique per kind, so the same code may exist once per kind.
    /// </summary>
    internal bool KindScopedUnique => Table == "expense_type";
}

/// <summary>
/// A column OUTSIDE a master table that carries that master's code, e.g.
/// card_settlement.bank_gl_code carrying a ledger account code.
/// </summary>
internal sealed record CodeColumnRef(string Table, string Column, string What);

/// <summary>The registry of code-typed master tables.</summary>
internal static class MasterCodeRegistry
{
    /// <summary>Finds one by key or action (case-insensitive, dashes read as underscores). Unknown → null.</summary>
    internal static MasterTypeDef? Find(string key)
    {
        // A null key returns null rather than throwing, so callers can pass an unchecked route or
        // query value. A key that is empty or only whitespace also ends as null, because ""
        // matches no entry.
        if (key == null) return null;
        // Only whitespace and dashes are normalised here; letter case is left to the
        // OrdinalIgnoreCase comparers on both lookups. For example, " Item-Group " becomes
        // "Item-Group" after trimming and then "Item_Group", which matches ITEM_GROUP. Interior
        // spaces are not removed, so "item group" returns null.
        var k = key.Trim().Replace('-', '_');
        // The key table is tried before the action table. If some row's Key ever equals another
        // row's PermAction, the Key row wins. Several rows (ITEM, UNIT, CUSTOMER and others) use
        // the same word for both, so either lookup reaches the same row. PermActions contain no
        // underscores, so "item_group" resolves only through the key and "itemgroup" only through
        // the action.
        return ByKey.TryGetValue(k, out var d) ? d : (ByAction.TryGetValue(k, out var a) ? a : null);
    }

    /// <summary>The permission stem: mastercode.{PermAction}.</summary>
    internal static string PermKey(MasterTypeDef d) => $"mastercode.{d.PermAction}";

    // ------------------------------------------------------------------ DATA

    private static readonly string[] None = System.Array.Empty<string>();

    /// <summary>The canonical list.</summary>
    internal static readonly MasterTypeDef[] All =
    [
        // ---- Items ----
        new("ITEM", "Item", "Items", "item", true, "name", null, "item", Feature.Inventory, "ITEM", "-", 6, true,
            new[] { "itemcode" },
            new[] { new CodeColumnRef("pos_event", "item_code", "POS events") },
            DiscountScopeKind: "ITEM"),
        new("ITEM_GROUP", "Item group", "Items", "item_group", true, "name", null, "itemgroup", Feature.Inventory,
            "GRP", "-", 3, false, new[] { "groupcode", "itemgroupcode" }, new CodeColumnRef[] { },
            DiscountScopeKind: "GROUP"),
        new("ITEM_CATEGORY", "Item category", "Items", "item_category", true, "name", null, "itemcategory", Feature.Inventory,
            "CAT", "-", 3, false, new[] { "categorycode", "itemcategorycode" }, new CodeColumnRef[] { },
            DiscountScopeKind: "CATEGORY"),
        new("ITEM_BRAND", "Item brand", "Items", "item_brand", true, "name", null, "itembrand", Feature.Inventory,
            "BRD", "-", 3, false, new[] { "brandcode", "itembrandcode" }, new CodeColumnRef[] { },
            DiscountScopeKind: "BRAND"),
        new("UNIT", "Unit of measure", "Items", "uom", false, "name", null, "unit", Feature.Inventory,
            "UOM", "-", 3, false, new[] { "uomcode", "unitcode" }, new CodeColumnRef[] { }),
        new("PRICE_LIST", "Price list", "Items", "price_list", true, "name", null, "pricelist", Feature.Inventory,
            "PL", "-", 3, false, new[] { "pricelistcode", "basedoncode" }, new CodeColumnRef[] { },
            DiscountScopeKind: "PRICE_LIST"),
        // ---- Parties ----
        new("CUSTOMER", "Customer", "Parties", "party", true, "name", "kind IN ('CUSTOMER','BOTH')", "customer", Feature.Sales,
            "CUST", "-", 6, true, new[] { "customercode", "partycode" }, new CodeColumnRef[] { }),
        new("SUPPLIER", "Supplier", "Parties", "party", true, "name", "kind IN ('SUPPLIER','BOTH')", "supplier", Feature.Purchase,
            "SUPP", "-", 6, true, new[] { "suppliercode", "partycode", "acquirerpartycode" }, new CodeColumnRef[] { }),
        // ---- People ----
        new("EMPLOYEE", "Employee / salesman", "People", "employee", true, "name", null, "employee", Feature.Hrms,
            "EMP", "-", 4, true, new[]
            {
                "employeecode", "employeecodes", "salesmancode", "salespersoncode",
                "buyercode", "managercode", "custodiancode", "techniciancode"
            },
            new CodeColumnRef[] { }),
        new("DEPARTMENT", "Department", "People", "department", true, "name", null, "department", Feature.Hrms,
            "DEP", "-", 3, false, new[] { "departmentcode" }, new CodeColumnRef[] { }),
        new("DESIGNATION", "Designation", "People", "designation", true, "title", null, "designation", Feature.Hrms,
            "DSG", "-", 3, false, new[] { "designationcode" }, new CodeColumnRef[] { }),
        // ---- Organisation ----
        new("BRANCH", "Branch", "Organisation", "branch", true, "name", null, "branch", Feature.Inventory,
            "BR", "-", 3, false, new[] { "branchcode", "branchcodes" }, new CodeColumnRef[] { }),
        new("WAREHOUSE", "Warehouse", "Organisation", "warehouse", true, "name", null, "warehouse", Feature.Inventory,
            "WH", "-", 3, false, new[]
            {
                "warehousecode", "fromwarehousecode", "towarehousecode", "transitwarehousecode",
                "defaultwarehousecode", "vanwarehousecode"
            },
            new CodeColumnRef[] { }),
        new("TERRITORY", "Territory", "Organisation", "territory", true, "name", null, "territory", Feature.Sales,
            "TER", "-", 3, false, new[] { "territorycode" }, new CodeColumnRef[] { }),
        // ---- Accounting ----
        new("LEDGER_ACCOUNT", "Ledger account", "Accounting", "account", true, "name", null, "ledger", Feature.Accounting,
            "", "", 4, false, // no prefix, 4-digit pad
            new[]
            {
                "accountcode", "fromaccountcode", "toaccountcode", "offsetaccountcode",
                "outputaccountcode", "inputaccountcode", "fixedassetaccountcode", "expenseaccountcode",
                "differenceaccountcode", "clearingaccountcode", "chargesaccountcode", "placcountcode",
                "depexpenseaccountcode", "balancesheetaccountcode", "assetaccountcode", "accumdepaccountcode",
                "tipsaccountcode", "glaccountcode", "receivableaccountcode", "payableaccountcode",
                "counteraccountcode", "counteraccountcodes"
            },
            new[]
            {
                new CodeColumnRef("card_chargeback", "bank_gl_code", "card chargebacks"),
                new CodeColumnRef("card_settlement", "bank_gl_code", "card settlements"),
                new CodeColumnRef("card_settlement", "clearing_gl_code", "card settlements"),
                new CodeColumnRef("commission_advance", "pay_account_code", "commission advances"),
                new CodeColumnRef("commission_payout", "pay_account_code", "commission payouts"),
                new CodeColumnRef("pos_cash_movement", "counter_account_code", "POS cash movements")
            },
            JsonParentKeys: new[] { "accounts" }),
        new("BANK_ACCOUNT", "Bank account", "Accounting", "bank_account", true, "name", null, "bankaccount", Feature.Accounting,
            "BNK", "-", 3, false, new[] { "bankaccountcode" }, new CodeColumnRef[] { }),
        new("COST_CENTER", "Cost centre", "Accounting", "cost_center", true, "name", null, "costcenter", Feature.Accounting,
            "CC", "-", 3, false, new[] { "costcentercode" }, new CodeColumnRef[] { }),
        new("JOB_CENTER", "Job centre", "Accounting", "job_center", true, "name", null, "jobcenter", Feature.Accounting,
            "JOB", "-", 3, false, new[] { "jobcentercode" }, new CodeColumnRef[] { }),
        new("PROJECT_CENTER", "Project centre", "Accounting", "project_center", true, "name", null, "projectcenter", Feature.Accounting,
            "PRJ", "-", 3, false, new[] { "projectcentercode" }, new CodeColumnRef[] { }),
        new("PAYMENT_TERM", "Payment term", "Accounting", "payment_term", true, "name", null, "paymentterm", Feature.Accounting,
            "PT", "-", 3, false, new[] { "paymenttermcode" }, new CodeColumnRef[] { }),
        new("PAYMENT_MODE", "Payment mode", "Accounting", "payment_mode", true, "name", null, "paymentmode", Feature.Accounting,
            "PM", "-", 3, false, new[] { "modecode", "paymodecode", "tipmodecode" }, new CodeColumnRef[] { }),
        // Same code allowed once per kind.
        new("EXPENSE_TYPE", "Expense type", "Accounting", "expense_type", true, "name", null, "expensetype", Feature.Accounting,
            "EXP", "-", 3, false, new[] { "expensetypecode" }, new CodeColumnRef[] { }),
        // ---- Assets ----
        new("ASSET_CATEGORY", "Asset category", "Assets", "asset_category", true, "name", null, "assetcategory", Feature.Accounting,
            "AC", "-", 3, false, new[] { "assetcategorycode" }, new CodeColumnRef[] { }),
        new("FIXED_ASSET", "Fixed asset", "Assets", "fixed_asset", true, "name", null, "fixedasset", Feature.Accounting,
            "FA", "-", 5, true, new[] { "assetcode" }, new CodeColumnRef[] { }),
    ];

    // -------------------------------------------- lookups
    private static readonly System.Collections.Generic.Dictionary<string, MasterTypeDef> ByKey =
        System.Linq.Enumerable.ToDictionary(All, d => d.Key, System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ToDictionary throws on a duplicate. So two rows in All with the same Key, or the same
    /// PermAction (compared ignoring case), fail the type's static initialisation, and every member
    /// of this class becomes unusable. Sharing a Table is allowed: CUSTOMER and SUPPLIER both use
    /// party. Static fields initialise in textual order, so All must stay above ByKey and ByAction;
    /// otherwise they would enumerate a null array.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, MasterTypeDef> ByAction =
        System.Linq.Enumerable.ToDictionary(All, d => d.PermAction, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ledger codes used by built-in postings, each with what uses it.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> LockedLedgerCodes =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["1000"] = "Payroll payments, POS cash control and the cash book",
            ["1010"] = "POS cash control (paid in / paid out) and petty cash",
            ["1100"] = "Payroll payments and PDC clearing",
            ["1130"] = "card chargebacks",
            ["1160"] = "card settlement (merchant reserve)",
            ["1200"] = "PDC receivable control",
            ["1210"] = "PDC received",
            ["1400"] = "card settlement (fee VAT)",
            ["1450"] = "supplier advances (PDC)",
            ["1460"] = "employee advances (payroll and petty cash)",
            ["1465"] = "commission advances",
            ["2100"] = "PDC payable control",
            ["2110"] = "PDC issued",
            ["2300"] = "customer advances (PDC)",
            ["2400"] = "card settlement (accrued fees)",
            ["2410"] = "commission payable",
            ["2420"] = "card settlement (unidentified receipts)",
            ["2450"] = "POS tips payable",
            ["2500"] = "payroll (salaries payable)",
            ["3100"] = "POS cash control (owner's drawings)",
            ["4900"] = "POS cash control (other income)",
            ["4910"] = "card settlement (FX gain / loss)",
            ["4940"] = "fixed-asset disposal",
            ["4941"] = "fixed-asset disposal",
            ["4942"] = "fixed-asset disposal",
            ["4943"] = "fixed-asset disposal",
            ["4944"] = "fixed-asset disposal",
            ["4945"] = "fixed-asset disposal",
            ["4946"] = "fixed-asset disposal",
            ["4947"] = "fixed-asset disposal",
            ["4948"] = "fixed-asset disposal",
            ["4949"] = "fixed-asset disposal",
            ["5910"] = "petty cash (short and over)",
            ["6100"] = "payroll (salaries expense)",
            ["6120"] = "commission expense",
            ["6500"] = "PDC bank charges",
            ["6505"] = "card settlement (fee expense)",
            ["6900"] = "POS cash control (paid out)",
            ["6905"] = "card settlement (differences)",
            ["6910"] = "card chargebacks",
        };
}
