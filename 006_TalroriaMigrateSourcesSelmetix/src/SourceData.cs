/*
 * Builds an in-memory snapshot of source master data and derives lookup tables from it. Load reads
 * five row lists and passes them to From. From keys ledger infos by id, maps unit names to codes,
 * and assigns item and party codes while tracking codes already used. It also collects
 * product-unit pairs. The derived dictionaries are filled in place, so they are empty until From
 * has run.
 */
using Talroria.Contracts;

namespace Talroria.Migrate.Sources.Selmetix;

public sealed class SourceData
{
    /// <summary>
    /// Group ids that AssignPartyCodes uses to pick customer (debtor) and supplier (creditor)
    /// ledgers; other groups get no party code.
    /// </summary>
    public const long DebtorsGroup = 26, CreditorsGroup = 22;

    public List<GroupRow> Groups { get; init; } = [];
    public List<LedgerRow> LedgerRows { get; init; } = [];
    public Dictionary<long, LedgerInfo> Ledgers { get; init; } = [];
    public List<ProductRow> Products { get; init; } = [];
    public List<UnitRow> Units { get; init; } = [];
    public List<UnitConversionRow> Conversions { get; init; } = [];
    public Dictionary<long, string> UnitCodes { get; init; } = [];
    public Dictionary<long, string> ItemCodes { get; init; } = [];
    /// <summary>
    /// Settable rather than init because From replaces both dictionaries through tuple assignment
    /// after construction.
    /// </summary>
    public Dictionary<long, string> CustomerCodes { get; set; } = [];
    public Dictionary<long, string> SupplierCodes { get; set; } = [];
    /// <summary>
    /// A set, so a conversion unit that equals the product's base unit is stored once.
    /// </summary>
    public HashSet<(long ProductId, long UnitId)> ProductUnits { get; init; } = [];

    public static SourceData Load(SelmetixReader r) => From(r.Groups(), r.Ledgers(), r.Products(), r.Units(), r.UnitConversions());

    /// <summary>Joins the master rows: ledger infos, unit and item codes, party codes, item units.</summary>
    public static SourceData From(List<GroupRow> groups, List<LedgerRow> ledgers, List<ProductRow> products, List<UnitRow> units, List<UnitConversionRow> conversions)
    {
        var d = new SourceData
        {
            Groups = groups,
            LedgerRows = ledgers,
            Products = products,
            Units = units,
            Conversions = conversions,
        };

        // The indexer assignment means a repeated ledger id keeps the last row instead of
        // throwing.
        foreach (var row in d.LedgerRows)
            d.Ledgers[row.Id] = new LedgerInfo(row.Id, row.Name, row.GroupId, row.Code, row.Tin);
        foreach (var u in d.Units) d.UnitCodes[u.Id] = Mapping.UnitCode(u.Name);

        // One ordinal set is passed to every Mapping.ItemCode call, so the codes a product can get
        // depend on the products before it.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in d.Products)
            d.ItemCodes[p.Id] = Mapping.ItemCode(p.Id, p.Code, p.Name, used);

        (d.CustomerCodes, d.SupplierCodes) = AssignPartyCodes(d.LedgerRows, d.Ledgers);

        foreach (var c in d.Conversions) d.ProductUnits.Add((c.ProductId, c.UnitId));
        foreach (var p in d.Products) d.ProductUnits.Add((p.Id, p.UnitId));

        return d;
    }

    /// <summary>
    /// Customer and supplier codes share one namespace in Talroria, so two ledgers
    /// could derive the same one. Taken codes fall back to a row-id-based code;
    /// customers are assigned before suppliers, each in row order.
    /// </summary>
    public static (Dictionary<long, string> Customers, Dictionary<long, string> Suppliers) AssignPartyCodes(
        IEnumerable<LedgerRow> rows, IReadOnlyDictionary<long, LedgerInfo> ledgers)
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var customers = new Dictionary<long, string>();
        var suppliers = new Dictionary<long, string>();
        // Materialized once because the rows are filtered twice.
        var list = rows.ToList();

        // The ledgers lookup throws KeyNotFoundException if a row's id has no LedgerInfo.
        foreach (var r in list.Where(x => x.GroupId == DebtorsGroup))
            customers[r.Id] = Unique(Mapping.PartyCode(ledgers[r.Id], true), "C" + r.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), taken);
        foreach (var r in list.Where(x => x.GroupId == CreditorsGroup))
            suppliers[r.Id] = Unique(Mapping.PartyCode(ledgers[r.Id], false), "S" + r.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), taken);

        return (customers, suppliers);
    }

    /// <summary>
    /// Example: if "ACME" is already taken, customer ledger 42 gets "C42", which is also recorded
    /// as taken.
    /// </summary>
    static string Unique(string code, string fallback, ISet<string> taken)
    {
        if (!taken.Add(code)) { code = fallback; taken.Add(code); }
        return code;
    }
}
