namespace Talroria.Edge.Api;

/// <summary>
/// The item_type vocabulary and the stock filter.
/// </summary>
internal static class StockItems
{
    public const string StockType = "STOCK";

    /// <summary>SQL predicate selecting stock items; pass the alias the host query uses for item (default "i").</summary>
    public static string Sql(string alias = "i") => $"{alias}.item_type = '{StockType}'";

    /// <summary>
    /// A null item type is not a stock item, the same as the SQL predicate; the comparison ignores case.
    /// </summary>
    public static bool IsStock(string? itemType) => string.Equals(itemType, StockType, StringComparison.OrdinalIgnoreCase);
}
