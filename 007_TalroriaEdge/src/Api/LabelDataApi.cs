/*
 * Answers a label-printing request for a batch of item codes with one row per item found, limited
 * to the caller's company. ItemDataAsync cleans the codes and reads the caller's rights. It then
 * runs three queries on one connection: master fields with prices, stock location and supplier;
 * each item's extra bag; and its primary picture. The last two are keyed by upper-cased code and
 * merged onto the first query's rows after Mask has blanked what the user may not see.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Returns the per-code values a printed label can be filled with, for a batch of item codes in one
/// round trip.
/// </summary>
internal static class LabelDataApi
{
    /// <summary>
    /// Codes may be null, blank, padded, mixed-case or repeated; the handler cleans them before
    /// use.
    /// </summary>
    public sealed record LabelItemDataRequest(string[] Codes);

    /// <summary>One code's label values: master fields, the company's MRP & other 2 price lists, the
    /// item's stock location (where most of it sits), and its last receipt's supplier.</summary>
    public sealed record LabelItemData(string Code, string Unit, string Brand, string Category, string Group,
        decimal? Mrp, decimal? Price2, string Price2Name, decimal? Price3, string Price3Name,
        string Warehouse, string Rack, string Supplier)
    {
        /// <summary>The item's free-text bag (<c>item.extra</c>) as typed values
        /// (<see cref="TemplatePayload.CustomValues"/>).</summary>
        public IReadOnlyDictionary<string, object>? Custom { get; init; }

        /// <summary>The item's primary image as a data:image/jpeg;base64 URI.
        /// Null = no image.</summary>
        public string? Image { get; init; }
    }

    /// <summary>
    /// Per-code label values for the current company, capped at 500 codes a call. MRP is the company's
    /// active SALES price list coded or named MRP; the other 2 lists are the 2nd and 3rd of the remaining
    /// SALES lists, default first, each taking the rate of its lowest quantity tier. The other 2 lists
    /// come with their NAME, so a template can caption the block even when a list has no rate for the
    /// item. Warehouse + rack are where most of the item's stock sits (the largest on-hand net location);
    /// supplier is the party of the item's latest submitted or amended PI/GRN line.
    /// </summary>
    public static async Task<IResult> ItemDataAsync(
        LabelItemDataRequest? req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Trims, upper-cases and drops blanks and duplicates before keeping the first 500, so the
        // cap counts distinct codes. For example [" ab1", "AB1", null, "x"] becomes ["AB1", "X"].
        // The queries also upper-case the stored code, so matching ignores case.
        string[] codes = (req?.Codes ?? Array.Empty<string>()).Select(c => (c ?? "").Trim().ToUpperInvariant())
            .Where(c => c.Length > 0).Distinct().Take(500).ToArray();
        // With nothing left to look up, returns an empty list without reading the user or touching
        // the database.
        if (codes.Length == 0) return Results.Ok(Array.Empty<LabelItemData>());

        // Prices need both item and price-list view rights; the supplier needs cost visibility.
        var u = await scope.UserAsync(ct);
        // A missing user leaves both flags false, so rows still come back, with prices, list names
        // and supplier blanked.
        bool mayPrices = u != null && u.Can("inventory.item", "view") && u.Can("inventory.price-list", "view");
        bool maySupplier = u != null && u.EffectiveCanSeeCost;
        Guid companyId = await scope.CompanyIdAsync(ct);

        // Lists are ranked once overall, default first, then again separately within the MRP and
        // non-MRP groups. Take a default RETAIL followed by WHOLESALE, DEALER and MRP: the non-MRP
        // ranks are RETAIL 1, WHOLESALE 2 and DEALER 3, so Price2 is WHOLESALE, Price3 is DEALER
        // and the default never appears. Mrp takes the first-ranked MRP list that has a rate for
        // the item. The stock pick groups by warehouse and rack, so it returns the largest single
        // warehouse-rack pair, with ties going to the lower warehouse code.
        const string prelist = """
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
                   COALESCE(sup.Name, '') AS Supplier
            FROM item i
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
            """;
        // One connection serves all three queries and is disposed when the method returns.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Dapper fills the record through its constructor by column alias; Custom and Image stay
        // null until the merge below. Codes with no matching item yield no row.
        var rows = (await conn.QueryAsync<LabelItemData>(new CommandDefinition(
            prelist, new { CompanyId = companyId, Codes = codes }, cancellationToken: ct))).AsList();

        // The item's free-text bag rides its own query.
        const string bagsql = """
            SELECT i.code, i.extra::text FROM item i WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND upper(i.code) = ANY(@Codes)
            """;
        // Keys are upper-cased so that the lookup by a row's code matches however the item's code
        // was stored.
        var bags = (await conn.QueryAsync<(string code, string extra)>(new CommandDefinition(
            bagsql, new { CompanyId = companyId, Codes = codes }, cancellationToken: ct)))
            .ToDictionary(b => b.code.ToUpperInvariant(), b => b.extra);

        // The primary image rides its own query. Small requests get the full image; longer lists
        // get the thumbnail.
        string col = codes.Length <= 30 ? "g.content" : "g.thumb";
        // The inner join gives no entry to items without a live position-0 image, which leaves
        // their Image null. The column is always one of the two constants above: up to 30 codes
        // read the full content, more read the thumbnail.
        string imgsql = "SELECT i.code, " + col + " FROM item i JOIN item_image g ON g.item_id = i.id AND g.position = 0 AND NOT g.is_deleted WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND upper(i.code) = ANY(@Codes)";
        // The prefix always declares JPEG, whatever bytes are stored.
        var pics = (await conn.QueryAsync<(string code, byte[] jpeg)>(new CommandDefinition(
            imgsql, new { CompanyId = companyId, Codes = codes }, cancellationToken: ct)))
            .ToDictionary(p => p.code.ToUpperInvariant(), p => "data:image/jpeg;base64," + Convert.ToBase64String(p.jpeg));
        // Mask runs before the merge, so the permission flags never hide custom values or the
        // picture. Rows keep the database's order, not the order of the request.
        return Results.Ok(rows.Select(r => Mask(r, mayPrices, maySupplier)
            with
        {
            // An item whose bag row was not returned gets a null Custom rather than an empty
            // dictionary.
            Custom = bags.TryGetValue(r.Code.ToUpperInvariant(), out var extra) ? TemplatePayload.CustomValues(extra) : null,
            Image = pics.GetValueOrDefault(r.Code.ToUpperInvariant())
        }).ToList());
    }

    /// <summary>
    /// Numbers become null and names become empty strings, the same shapes the query yields for
    /// missing values. The list names are blanked as well, so a user without price rights doesn't
    /// see the list captions.
    /// </summary>
    internal static LabelItemData Mask(LabelItemData r, bool mayPrices, bool maySupplier) => r with
    {
        Mrp = mayPrices ? r.Mrp : null,
        Price2 = mayPrices ? r.Price2 : null,
        Price2Name = mayPrices ? r.Price2Name : "",
        Price3 = mayPrices ? r.Price3 : null,
        Price3Name = mayPrices ? r.Price3Name : "",
        Supplier = maySupplier ? r.Supplier : ""
    };
}
