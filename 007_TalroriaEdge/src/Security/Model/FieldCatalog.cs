/*
 * A fixed table of the sensitive fields that field access rules can name, each tying a rule key to
 * the bare JSON names it covers, the route roots where those names count, and whether it may be
 * masked. FieldAccessSet calls Find with each rule key, then indexes the entry's JSON names
 * case-insensitively so a response pass can look a key up directly. Find scans All in order and
 * returns the first key that matches, ignoring case.
 */
namespace Talroria.Edge.Security.Model;

/// <summary>
/// The sensitive fields the role designer can govern, and which bare JSON names belong to which
/// of them. A field with no route prefixes applies on every route.
/// </summary>
public static class FieldCatalog
{
    /// <summary>
    /// One shared empty array. Lookup and Touches treat an empty prefix list as applying on every
    /// route, so entries that use this govern their JSON names in any response.
    /// </summary>
    private static readonly string[] Everywhere = Array.Empty<string>();

    /// <summary>
    /// JSON names may repeat across entries, and only the route prefixes tell them apart. For
    /// example, iban and bankAccountNo belong to both party.bank_account and employee.bank_account.
    /// Suppose a user has HIDDEN on the party entry and MASKED on the employee entry. On route root
    /// payroll, only the employee entry applies, so Lookup answers MASKED. On parties, it answers
    /// HIDDEN. Where both entries apply, the tighter access wins. Short, generic names such as net
    /// or phone are tied to narrow prefixes, so they don't touch unrelated screens. Keys should
    /// stay unique, because Find returns only the first match.
    /// </summary>
    public static readonly IReadOnlyList<FieldDef> All =
    [
        // -----------------------------------------------------------------
        // Cost prices.
        // -----------------------------------------------------------------
        new("item.cost", "Item cost (standard, average, last, cost at post)", "Costs",
            "What the stock cost the company. Hidden from sales and cashier roles so staff cannot " +
            "see what an item cost.",
            ["standardCost", "avgCost", "averageCost", "lastCost", "costAtPost", "costPrice", "unitCost", "mavg", "mavgCost", "mavgAfter", "movingAvgCost", "costValue", "stockCost", "returnCost", "lastPurchaseRate", "lastPurchasePrice", "lastPurchaseCost", "purchaseRate", "purchasePrice", "supplierCost", "buyingPrice", "stockValue"],
            Everywhere, CanMask: false),

        // -----------------------------------------------------------------
        // Margin and profit.
        // -----------------------------------------------------------------
        new("report.margin", "Margin and gross profit", "Profitability",
            "Gross profit, margin and GP% columns of sales, item and customer reports and pickers.",
            ["grossProfit", "grossProfitPct", "gp", "gpPct", "gpPerUnit", "gpAchieved", "margin", "marginPct", "marginAmount", "avgGpPct", "profitPct", "lostGp", "drainGp", "atRiskGp", "annualGp", "currentGp", "priorGp"],
            Everywhere, CanMask: false),

        new("report.net_profit", "Net and operating profit", "Profitability",
            "Net profit, operating profit and accounting profit figures of financial statements and " +
            "dashboards.",
            ["netProfit", "operatingProfit", "accountingProfit", "trueProfit", "ledgerNetProfit", "currentProfit", "previousProfit"],
            Everywhere, CanMask: false),

        // -----------------------------------------------------------------
        // Parties.
        // -----------------------------------------------------------------
        new("party.credit_limit", "Party credit limit", "Parties",
            "The credit limit and credit days agreed with a customer or supplier.",
            ["creditLimit", "creditDays"], Everywhere, CanMask: false),

        new("party.bank_account", "Bank account number and IBAN", "Parties",
            "Bank account numbers and IBANs of parties, banks and cheque books. Masked shows only the " +
            "last four characters.",
            ["bankAccountNo", "accountNo", "accountNumber", "iban", "ibanNo"],
            ["parties", "accounts", "accounting", "settings", "company", "pdc", "cheque", "pos", "reports"], CanMask: true),

        new("party.contact", "Party phone and e-mail", "Parties",
            "Contact details of customers and suppliers. Masked shows only the last characters.",
            ["phone", "mobile", "email"], ["parties"], CanMask: true),

        // -----------------------------------------------------------------
        // Employees.
        // -----------------------------------------------------------------
        new("employee.salary", "Salary and payroll amounts", "Employees",
            "Basic salary, allowances, deductions and net pay of employees and payroll runs.",
            ["basic", "housingAllowance", "transportAllowance", "otherAllowance", "allowances",
             "deductions", "net", "netPay", "gross", "grossSalary", "totalNet", "totalGross",
             "salaryMin", "salaryMax"],
            ["employees", "payroll"], CanMask: false),

        new("employee.bank_account", "Employee IBAN and bank account", "Employees",
            "Salary account of an employee (WPS). Masked shows only the last four characters.",
            ["iban", "bankAccountNo", "accountNo", "mohrePersonCode"],
            ["employees", "payroll"], CanMask: true),
    ];

    /// <summary>Looks a field up by its key, ignoring case.</summary>
    public static FieldDef? Find(string key) =>
        All.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
}
