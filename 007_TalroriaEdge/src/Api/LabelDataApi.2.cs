using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Fresh live reads for the Barcode Studio's data drawer. The client ships the item codes it has queued; this resolves
/// each against item master — MRP from the company's MRP price list, the 2nd/3rd rate from the 2nd and 3rd non-MRP sales lists,
/// unit, brand/category/group, the warehouse+rack holding most stock, the most recent purchase-invoice supplier — plus each item's
/// browser extra-bag and its first image (as a small base64 data URL: the retained thumb for big grids, the full content when
/// only a few codes are queued).
/// </summary>
internal static class LabelDataApi
{
    /// <summary>
    /// Prices is optional and maps item codes to client-side sales prices used for PriceInclVat.
    /// </summary>
    public sealed record LabelItemDataRequest(string[] Codes, Dictionary<string, decimal>? Prices = null);

    /// <param name="VatRate">Output VAT % of the item's tax code. SalesPrice is item.min_price.</param>
    public sealed record LabelItemData(string Code, string Unit, string Brand, string Category, string Group, decimal? Mrp,
        decimal? Price2, string Price2Name, decimal? Price3, string Price3Name, string Warehouse, string Rack, string Supplier,
        decimal? VatRate = null, decimal? SalesPrice = null)
    {
        // computed at read time from the client's price override (or SalesPrice) and VatRate.
        public decimal? PriceInclVat { get; init; }
        /// <summary>
        /// Parsed from the item's extra bag by TemplatePayload.CustomValues.
        /// </summary>
        public IReadOnlyDictionary<string, object?>? Custom { get; init; }
        /// <summary>
        /// A base64 data URL of the item's first picture, or null when it has none.
        /// </summary>
        public string? Image { get; init; }
    }

    /// <summary>
    /// Returns one entry per matching, non-deleted item in the company. Codes with no matching item
    /// are simply absent from the result.
    /// </summary>
    public static async Task<IResult> ItemDataAsync(LabelItemDataRequest req, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Codes are trimmed and upper-cased, and blank or null entries are dropped. The list is
        // then de-duplicated and capped at the first 500. For example, [" ab1", "AB1", "", null]
        // becomes ["AB1"]. Every later query matches on upper(i.code), so this normalisation must
        // stay in step with those comparisons.
        string[] codes = (req?.Codes ?? [])
            .Select(c => (c ?? "").Trim().ToUpperInvariant()).Where(c => c.Length > 0).Distinct().Take(500).ToArray();
        // An empty or all-blank request returns an empty list without opening a connection.
        if (codes.Length == 0)
            return Results.Ok(Array.Empty<LabelItemData>());
        // Prices and list names need both item and price-list view rights; the supplier needs cost
        // visibility. A missing user sees neither.
        var u = await scope.UserAsync(ct);
        bool mayPrices = u != null && u.Can("inventory.item", "view") && u.Can("inventory.price-list", "view");
        bool maySupplier = u != null && u.EffectiveCanSeeCost;
        // The company is resolved from the request scope, never from the client. Every query
        // filters on it.
        Guid companyId = await scope.CompanyIdAsync(ct);
        // One connection serves all three queries in sequence.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Price2 and Price3 come from the 2nd and 3rd non-MRP sales lists, with the default list
        // ranked first. A list counts as MRP when its code is 'MRP' or its name starts with 'MRP',
        // and that list only feeds the Mrp column. Where a list has several rates for an item, the
        // one with the lowest min_qty wins.
        var rows = (await conn.QueryAsync<LabelItemData>(new CommandDefinition(
            """
            WITH lists AS (
              -- the company's active SALES price lists in a stable order: the default first, then by code. MRP is its own field, never a "2nd list".
              SELECT pl.id, pl.name, row_number() OVER (ORDER BY pl.is_default DESC, pl.code NULLS LAST, pl.name) AS rn,
                     (upper(COALESCE(pl.code, '')) = 'MRP' OR upper(pl.name) LIKE 'MRP%') AS is_mrp
              FROM price_list pl
              WHERE pl.company_id = @CompanyId AND pl.kind = 'SALES' AND pl.is_active AND NOT pl.is_deleted
            ),
            numbered AS (
              SELECT l.*, row_number() OVER (PARTITION BY l.is_mrp ORDER BY l.rn) AS rk FROM lists l
            )
            SELECT i.code AS Code,
                   COALESCE(u.code, bu.code, '') AS Unit,
                   COALESCE(b.name, '') AS Brand,
                   COALESCE(c.name, '') AS Category,
                   COALESCE(g.name, '') AS "Group",
                   (SELECT r.rate FROM price_list_rate r JOIN numbered n ON n.id = r.price_list_id AND n.is_mrp
                      WHERE r.item_id = i.id AND NOT r.is_deleted ORDER BY n.rk, r.min_qty LIMIT 1) AS Mrp,
                   (SELECT r.rate FROM price_list_rate r JOIN numbered n ON n.id = r.price_list_id AND NOT n.is_mrp AND n.rk = 2
                      WHERE r.item_id = i.id AND NOT r.is_deleted ORDER BY r.min_qty LIMIT 1) AS Price2,
                   COALESCE((SELECT n.name FROM numbered n WHERE NOT n.is_mrp AND n.rk = 2), '') AS Price2Name,
                   (SELECT r.rate FROM price_list_rate r JOIN numbered n ON n.id = r.price_list_id AND NOT n.is_mrp AND n.rk = 3
                      WHERE r.item_id = i.id AND NOT r.is_deleted ORDER BY r.min_qty LIMIT 1) AS Price3,
                   COALESCE((SELECT n.name FROM numbered n WHERE NOT n.is_mrp AND n.rk = 3), '') AS Price3Name,
                   COALESCE(stk.WarehouseName, '') AS Warehouse,
                   COALESCE(stk.RackCode, '') AS Rack,
                   COALESCE(sup.Name, '') AS Supplier,
                   vt.rate AS VatRate,
                   i.min_price AS SalesPrice
            FROM item i
            LEFT JOIN tax_code vt ON vt.id = i.vat_code_id
            LEFT JOIN uom u ON u.id = i.sales_uom
            LEFT JOIN uom bu ON bu.id = i.base_uom
            LEFT JOIN item_brand b ON b.id = i.brand_id
            LEFT JOIN item_category c ON c.id = i.category_id
            LEFT JOIN item_group g ON g.id = i.group_id
            LEFT JOIN LATERAL (
              -- where most of the stock sits: the warehouse (and rack) with the largest on-hand quantity
              SELECT COALESCE(NULLIF(btrim(w.name), ''), w.code) AS WarehouseName, rk.code AS RackCode
              FROM stock_ledger s
              JOIN warehouse w ON w.id = s.warehouse_id
              LEFT JOIN rack rk ON rk.id = s.rack_id
              WHERE s.item_id = i.id AND NOT s.is_deleted
              GROUP BY w.id, w.name, w.code, rk.code
              ORDER BY SUM(s.qty_in - s.qty_out) DESC, w.code
              LIMIT 1
            ) stk ON TRUE
            LEFT JOIN LATERAL (
              SELECT p.name AS Name
              FROM doc_line l JOIN doc d ON d.id = l.doc_id JOIN party p ON p.id = d.party_id
              WHERE l.item_id = i.id AND NOT l.is_deleted AND NOT d.is_deleted AND d.doc_type IN ('PI', 'GRN')
                AND d.status IN ('SUBMITTED', 'AMENDED')
              ORDER BY d.doc_date DESC, d.doc_no DESC
              LIMIT 1
            ) sup ON TRUE
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND upper(i.code) = ANY(@Codes)
            """, new { CompanyId = companyId, Codes = codes }, cancellationToken: ct))).ToList();
        // The extra bag is read in a second query instead of the main one. The bags are keyed by
        // upper-cased code so rows can be matched regardless of the stored case.
        var bags = (await conn.QueryAsync<(string Code, string Extra)>(new CommandDefinition(
            "SELECT i.code, i.extra::text FROM item i WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND upper(i.code) = ANY(@Codes)",
            new { CompanyId = companyId, Codes = codes }, cancellationToken: ct))).ToDictionary(b => b.Code.ToUpperInvariant(), b => b.Extra);
        // Client price overrides are re-keyed by trimmed, upper-cased code so they match the
        // normalised result rows. If two keys collapse to the same code, the later one wins.
        var priced = new Dictionary<string, decimal>();
        foreach (var (code, p) in req?.Prices ?? new Dictionary<string, decimal>())
            priced[code.Trim().ToUpperInvariant()] = p;
        // Up to 30 distinct codes fetch the full image content; 31 or more fetch the stored
        // thumbnail. This keeps the response small for large grids. Only the image at position 0
        // is read.
        string imageCol = codes.Length <= 30 ? "g.content" : "g.thumb";
        var pics = (await conn.QueryAsync<(string Code, byte[] Bytes)>(new CommandDefinition(
                $"""
                SELECT i.code, {imageCol} FROM item i JOIN item_image g ON g.item_id = i.id AND g.position = 0 AND NOT g.is_deleted
                WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND upper(i.code) = ANY(@Codes)
                """, new { CompanyId = companyId, Codes = codes }, cancellationToken: ct)))
            .ToDictionary(p => p.Code.ToUpperInvariant(), p => "data:image/jpeg;base64," + Convert.ToBase64String(p.Bytes));
        // An override price, when present, takes precedence over SalesPrice as the base for the
        // VAT-inclusive figure. Rows with no bag or no picture get null Custom and Image. Prices,
        // list names and supplier the user may not see come back null or empty.
        return Results.Ok(rows.Select(r => r with
        {
            Mrp = mayPrices ? r.Mrp : null,
            Price2 = mayPrices ? r.Price2 : null,
            Price2Name = mayPrices ? r.Price2Name : "",
            Price3 = mayPrices ? r.Price3 : null,
            Price3Name = mayPrices ? r.Price3Name : "",
            Supplier = maySupplier ? r.Supplier : "",
            Custom = bags.TryGetValue(r.Code.ToUpperInvariant(), out var extra) ? TemplatePayload.CustomValues(extra) : null,
            Image = pics.GetValueOrDefault(r.Code.ToUpperInvariant()),
            PriceInclVat = LabelPriceMath.InclVat(
                priced.TryGetValue(r.Code.ToUpperInvariant(), out var pv) ? pv : r.SalesPrice, r.VatRate)
        }).ToList());
    }
}
