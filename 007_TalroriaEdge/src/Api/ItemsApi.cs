/*
 * Lists the company's items. The method checks the feature gate and the query options, then builds
 * one SQL text from the shared item SELECT. When there are search words, that text is wrapped in a
 * ranking CTE. Status, group, POS-visibility, ordering and paging clauses are appended after it.
 * After the main query, the same open connection runs follow-up queries that fill each ItemDto in
 * place: garage reservations, then last purchase rate and on-hand/reserved figures (scoped to a
 * warehouse when one is given), then units of measure and scannable codes. The CanSeeCost flag is
 * bound into both the main and the figures SQL, so users without the cost right get nulls for cost
 * figures.
 */
using System.Security.Cryptography;
using Npgsql;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{

    private const int MaxMasterDepth = 8;

    /// <summary>
    /// The shared master-data SELECT — list AND detail, so the two
    /// can never drift (RowVersion included: the concurrency guard on
    /// PATCH needs it). Long_description is only projected when asked for.
    /// </summary>
    private static string SelectItems(bool includeImage = false, string extraJoin = "",
        bool includeLongDescription = false) => $@"SELECT i.id            AS Id,
       i.code          AS Code,
       i.name          AS Name,
       i.name_ar       AS NameAr,
       bu.code         AS BaseUom,
       t.code          AS VatCode,
       i.reorder_level AS ReorderLevel,
       i.minimum_stock AS MinimumStock,
       i.maximum_stock AS MaximumStock,
       i.track_batch   AS TrackBatch,
       i.track_serial  AS TrackSerial,
       i.is_active     AS IsActive,
       i.item_type     AS ItemType,
       g.code          AS GroupCode,
       g.name          AS GroupName,
       b.code          AS BrandCode,
       b.name          AS BrandName,
       c.code          AS CategoryCode,
       c.name          AS CategoryName,
       su.code         AS SalesUom,
       pu.code         AS PurchaseUom,
       i.min_price     AS MinPrice,
       i.cost_method   AS CostMethod,
       CASE WHEN @CanSeeCost THEN i.standard_cost END AS StandardCost,   -- r5 N-06: masked with the average cost (no cost right = no cost)
       i.row_version   AS RowVersion,
       i.reorder_qty   AS ReorderQty,
       i.track_expiry  AS TrackExpiry,
       i.notes         AS Notes,
       {(includeLongDescription ? "i.long_description" : "NULL::text")} AS LongDescription,
       bc.barcode      AS Barcode,
       COALESCE(plr.rate, i.min_price) AS Price,
       i.hs_code       AS HsCode,
       i.unit_weight   AS UnitWeight,
       i.unit_volume   AS UnitVolume,
       i.warranty_months AS WarrantyMonths,
       i.tax_category_code AS TaxCategoryCode,
       i.rcm_category_id AS RcmCategoryId,
       rc.code         AS RcmCategoryCode,
       rc.name         AS RcmCategoryName,
       i.rcm_excluded  AS RcmExcluded,
       cost.mavg_after AS AvgCost,
       CASE WHEN i.item_type = 'STOCK' THEN (
         SELECT COALESCE(SUM(s.qty_in - s.qty_out), 0) FROM stock_ledger s
         WHERE s.company_id = i.company_id AND s.item_id = i.id AND NOT s.is_deleted) END AS OnHand,
       c.pos_tile_color AS PosTileColor,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'stdHours') = 'number'
            THEN (i.extra->'garage'->>'stdHours')::numeric END AS StandardHours,
       (i.extra->'garage'->'vehicles')::text AS VehicleTagsJson,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'nextServiceKm') = 'number'
            THEN (i.extra->'garage'->>'nextServiceKm')::numeric::int END AS NextServiceKm,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'nextServiceMonths') = 'number'
            THEN (i.extra->'garage'->>'nextServiceMonths')::numeric::int END AS NextServiceMonths,
       COALESCE(i.extra->'garage'->>'consumable' = 'true', false) AS Consumable,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyDays') = 'number'
            THEN (i.extra->'garage'->>'warrantyDays')::numeric::int END AS WarrantyDays,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyKm') = 'number'
            THEN (i.extra->'garage'->>'warrantyKm')::numeric::int END AS WarrantyKm,
       i.show_in_pos   AS ShowInPos,
       (i.show_in_pos AND COALESCE(gx.vis, true)) AS PosVisible,
       gx.path         AS GroupPath,
       EXISTS (
         SELECT 1 FROM item_alt_product ap
         WHERE NOT ap.is_deleted AND (ap.item_id = i.id OR ap.alt_item_id = i.id)
       ) AS HasAlternatives,
       {(includeImage ? "i.image" : "NULL::bytea")} AS Image
FROM item i
JOIN uom bu      ON bu.id = i.base_uom
JOIN tax_code t  ON t.id = i.vat_code_id
LEFT JOIN item_group g    ON g.id = i.group_id
LEFT JOIN (
    SELECT g2.id, talroria_item_group_pos_visible(g2.id) AS vis, talroria_item_group_path(g2.id) AS path
    FROM item_group g2 WHERE g2.company_id = @CompanyId AND NOT g2.is_deleted
) gx ON gx.id = i.group_id
LEFT JOIN item_brand b    ON b.id = i.brand_id
LEFT JOIN item_category c ON c.id = i.category_id
LEFT JOIN rcm_category rc ON rc.id = i.rcm_category_id AND NOT rc.is_deleted
LEFT JOIN uom su ON su.id = i.sales_uom
LEFT JOIN uom pu ON pu.id = i.purchase_uom
LEFT JOIN LATERAL (
    SELECT barcode
    FROM item_barcode ib
    WHERE ib.item_id = i.id AND NOT ib.is_deleted
    ORDER BY ib.is_primary DESC, ib.updated_at DESC
    LIMIT 1
) bc ON true
LEFT JOIN LATERAL (
    SELECT r.rate
    FROM price_list_rate r
    JOIN price_list pl ON pl.id = r.price_list_id
    WHERE pl.company_id = i.company_id AND pl.kind = 'SALES'
      AND pl.is_default AND pl.is_active AND NOT pl.is_deleted
      AND r.item_id = i.id AND NOT r.is_deleted
      AND (r.uom_id IS NULL OR r.uom_id = COALESCE(i.sales_uom, i.base_uom))
    ORDER BY r.min_qty, r.valid_from DESC NULLS LAST
    LIMIT 1
) plr ON true
LEFT JOIN LATERAL (
    SELECT sl.mavg_after
    FROM stock_ledger sl
    WHERE @CanSeeCost AND sl.company_id = i.company_id AND sl.item_id = i.id AND NOT sl.is_deleted
    ORDER BY sl.posted_at DESC, sl.row_version DESC
    LIMIT 1
) cost ON true
{extraJoin}
WHERE i.company_id = @CompanyId AND NOT i.is_deleted";


    /// <summary>
    /// Every validation failure returns before the main query runs. The warehouse lookup happens on
    /// the opened connection but still before the list query, so an unknown warehouse code never
    /// produces a partial list.
    /// </summary>
    public static async Task<IResult> ListAsync(string? q, int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        bool? active = null, bool? withLongDescription = null, string? warehouse = null,
        string? search = null, int? page = null, string? status = null, string? group = null,
        bool? posVisible = null)
    {
        // A blocked feature returns the gate's result before any scope or database work is done.
        if (ApiErrors.FeatureGate(ent, Feature.OfflineSales) is { } block) return block;

        // Query options:
        //   • search  — alias of q.
        //   • page    — offset paging (50 a page when no limit is given).
        //   • status  — ACTIVE | INACTIVE | ALL.
        //   • group   — a group code or name; matches its sub-groups too.
        var (statusFilter, statusError) = MasterActive.ParseStatus(status, "ALL");
        // ParseStatus defaults to ALL when status is absent, so inactive items are listed unless
        // the caller narrows the filter.
        if (statusError is not null) return statusError;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A missing user counts as no cost right. This masks StandardCost, AvgCost and
        // LastPurchaseRate, because each of their SQL paths is guarded by @CanSeeCost.
        var canSeeCost = user is not null && user.EffectiveCanSeeCost;
        // Only an explicit true projects long_description. The word search still matches against
        // long_description either way.
        var withLd = withLongDescription == true;
        // The code is upper-cased here because the warehouse lookup compares it to upper(code).
        var warehouseCode = NullIfBlank(warehouse)?.ToUpperInvariant();
        // When both q and search are given, q wins; search is only a fallback.
        var term = NullIfBlank(q) ?? NullIfBlank(search);
        var words = WordQuery.Parse(term, "W");
        var useWords = !words.IsEmpty;
        // The term is passed only when it produced search words, so a blank or wordless term is
        // clamped like a plain listing.
        var cap = ClampLookupLimit(useWords ? term : null, limit);
        if (page is < 1) return ApiErrors.Validation("page must be 1 or more.");
        // A page without any size still gets 50 rows, so page numbers stay meaningful.
        if (page is not null && cap is null) cap = 50; // a page without a size
        // For example, page 3 with cap 50 gives offset (3 − 1) × 50 = 100. Page 1, or no page at
        // all, gives offset 0.
        var offset = page is > 1 && cap is not null ? (page.Value - 1) * cap.Value : 0;
        // With words, the matched CTE filters items by the word predicate across code, names, long
        // description, all barcodes and all alt codes. It also computes a rank (rk) in which an
        // exact phrase hit on code, barcode or alt code takes part. Joining matched in the shared
        // SELECT keeps only those ids and exposes m.rk for ordering.
        var sql = !useWords ? SelectItems(extraJoin: "", includeLongDescription: withLd) : $@"WITH matched AS (
  SELECT i.id,
         {words.RankSql(new[] { "i.code", "(SELECT ib.barcode FROM item_barcode ib WHERE ib.item_id = i.id AND NOT ib.is_deleted AND lower(ib.barcode) = @WPhrase LIMIT 1)", "(SELECT ac.code FROM item_alt_code ac WHERE ac.item_id = i.id AND NOT ac.is_deleted AND lower(ac.code) = @WPhrase LIMIT 1)" }, new[] { "i.code", "i.name", "i.name_ar" })} AS rk
  FROM item i
  WHERE i.company_id = @CompanyId AND NOT i.is_deleted
    AND {words.Predicate(WordQuery.Haystack("i.code", "i.name", "i.name_ar", "i.long_description",
        "(SELECT string_agg(b2.barcode, ' ') FROM item_barcode b2 WHERE b2.item_id = i.id AND NOT b2.is_deleted)",
        "(SELECT string_agg(a2.code, ' ') FROM item_alt_code a2 WHERE a2.item_id = i.id AND NOT a2.is_deleted)"))}
)
{SelectItems(extraJoin: "JOIN matched m ON m.id = i.id", includeLongDescription: withLd)}";
        // This is appended after the shared WHERE (or the matched join), so it narrows by active
        // status in both the search and the plain path.
        sql += "\n  AND " + MasterActive.Clause("i.is_active");
        var groupKey = NullIfBlank(group);
        if (groupKey is not null)
        {
            // The group is found by case-insensitive code or name, and the recursion then pulls in
            // every non-deleted descendant through parent_id. Because it uses UNION rather than
            // UNION ALL, rows already seen are dropped, which ends the recursion even if parent
            // links loop.
            sql += @"
AND i.group_id IN (
      WITH RECURSIVE grp AS (
          SELECT id FROM item_group
          WHERE company_id = @CompanyId AND NOT is_deleted AND (upper(code) = upper(@GroupKey) OR lower(name) = lower(@GroupKey))
          UNION
          SELECT c.id FROM item_group c JOIN grp ON c.parent_id = grp.id WHERE NOT c.is_deleted)
      SELECT id FROM grp)";
        }

        // This repeats the PosVisible column expression, so the filter and the returned flag
        // always agree. A group with no visibility result counts as visible.
        sql += "\n  AND (@PosVisible::boolean IS NULL OR (i.show_in_pos AND COALESCE(gx.vis, true)) = @PosVisible::boolean)";
        // With search words, rows sort by match rank, then active items first, then code. Without
        // search words, they sort by code alone.
        sql += useWords ? "\r\nORDER BY m.rk, i.is_active DESC, i.code" : "\nORDER BY i.code";
        // Without a cap, all rows come back and the bound offset is ignored.
        if (cap is not null) sql += "\nLIMIT @Limit OFFSET @Offset";
        // @PosVisible is nullable: without this explicit bool the param
        // type is inferred from the NULL and the `::boolean` cast fails
        // (Postgres 42804 — "untyped parameter"), so EVERY filtered list
        // request 500s. Type it Boolean so NULL means "no POS filter".
        var args = new DynamicParameters();
        args.Add("CompanyId", companyId);
        args.Add("CanSeeCost", canSeeCost);
        args.Add("Limit", cap);
        args.Add("Offset", offset);
        // NULL group → no group clause; NULL posVisible → no POS filter;
        // the Boolean type only where the ::boolean cast needs to know
        // (the note above).
        args.Add("Status", statusFilter);
        args.Add("GroupKey", groupKey);
        // This binding keeps a NULL posVisible typed as Boolean, which the note above explains.
        args.Add("PosVisible", posVisible, System.Data.DbType.Boolean);
        // Binds the word parameters, such as @WPhrase, that the ranking and predicate SQL refer
        // to.
        if (useWords) words.Bind(args);
        await using var conn = await db.OpenConnectionAsync(ct);
        Guid? warehouseId = null;
        if (warehouseCode is not null)
        {
            warehouseId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM warehouse WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = warehouseCode }, cancellationToken: ct));
            // The lookup is scoped to the company and skips deleted warehouses, so a deleted or
            // foreign code is reported as not found.
            if (warehouseId is null) return ApiErrors.Validation($"warehouse '{warehouseCode}' not found.");
        }

        // The result is materialised into a list because every later step mutates these same
        // ItemDto objects.
        var items = (await conn.QueryAsync<ItemDto>(new CommandDefinition(sql, args, cancellationToken: ct))).ToList();
        // Turns the VehicleTagsJson text read from extra->garage->vehicles into the typed list.
        foreach (var it in items) ParseVehicleTags(it); // the JSON scalar → the typed list

        // ── Garage reservations ──────────────────────────────────────────
        // Capability gate: without `garage.reservations` the JSON carries
        // no reservation figures.
        if (ent.Has(Feature.GarageReservations) && items.Any(it => it.OnHand is not null))
        {
            // Garage reservations are loaded for every open job and are not narrowed to a
            // warehouse filter that was given.
            var reserved = await Talroria.Edge.Domain.Garage.GarageStockReservation.LoadAsync(
                conn, null, companyId, excludeJobId: null, ct);
            var byItem = Talroria.Edge.Domain.Garage.GarageStockReservation.ByItem(reserved);
            // Only stocked items (OnHand set) get a reservation figure.
            foreach (var it in items.Where(it => it.OnHand is not null))
            {
                // Items missing from the reservation map get the dictionary value type's default.
                it.Reserved = byItem.GetValueOrDefault(it.Id);
                // Available is computed only when both on-hand and reserved are present.
                if (it.OnHand is { } oh && it.Reserved is { } rv)
                    it.Available = Talroria.Edge.Domain.Garage.GarageStockReservation.Available(oh, rv);
            }
        }

        // Product details: last purchase rate, on-hand and reserved
        // quantity — one round-trip.
        if (items.Count > 0)
        {
            // One round-trip covers all listed ids. The last purchase rate comes from the latest
            // submitted or amended PI/GRN line, divided by the line factor to get a per-base-unit
            // rate rounded to 4 places; NULLIF turns a zero factor into a null rate instead of a
            // division error. Reserved counts open reserving sales orders as (qty − consumed,
            // never below 0) × factor, so qty 10, consumed 4, factor 12 gives 72. Lines with no
            // warehouse count against any requested warehouse.
            var figures = (await conn.QueryAsync<ItemPickFigures>(new CommandDefinition(
                @"SELECT x.id AS ItemId, lp.rate AS LastPurchaseRate, q.qty AS OnHandQty, r.qty AS ReservedQty
FROM unnest(@Ids) AS x(id)
LEFT JOIN LATERAL (
    SELECT ROUND(l.rate / NULLIF(l.factor, 0), 4) AS rate
    FROM doc_line l
    JOIN doc d ON d.id = l.doc_id
    WHERE @CanSeeCost AND l.item_id = x.id AND NOT l.is_deleted
      AND d.company_id = @CompanyId AND d.doc_type IN ('PI', 'GRN')
      AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
    ORDER BY d.doc_date DESC, d.doc_no DESC, l.line_no DESC
    LIMIT 1
) lp ON true
LEFT JOIN LATERAL (
    SELECT SUM(sl.qty_in - sl.qty_out) AS qty
    FROM stock_ledger sl
    WHERE sl.company_id = @CompanyId AND sl.item_id = x.id AND NOT sl.is_deleted
      AND (@WarehouseId::uuid IS NULL OR sl.warehouse_id = @WarehouseId::uuid)
) q ON true
LEFT JOIN LATERAL (
    SELECT SUM(GREATEST(l.qty - l.consumed_qty, 0) * l.factor) AS qty
    FROM doc_line l
    JOIN doc d ON d.id = l.doc_id
    WHERE l.item_id = x.id AND NOT l.is_deleted
      AND d.company_id = @CompanyId AND d.doc_type = 'SO'
      AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
      AND d.extra->>'reserveStock' = 'true'
      AND COALESCE(d.extra->'wf'->>'closed', 'false') <> 'true'
      AND (@WarehouseId::uuid IS NULL
           OR COALESCE(l.warehouse_id, d.warehouse_id) IS NULL
           OR COALESCE(l.warehouse_id, d.warehouse_id) = @WarehouseId::uuid)
) r ON true",
                new
                {
                    Ids = items.Select(x => x.Id).ToArray(),
                    CompanyId = companyId,
                    CanSeeCost = canSeeCost,
                    WarehouseId = warehouseId,
                },
                cancellationToken: ct))).ToDictionary(x => x.ItemId);
            foreach (var item in items)
                if (figures.TryGetValue(item.Id, out var f))
                {
                    // The rate is copied for every item type; it stays null when the user lacks
                    // the cost right.
                    item.LastPurchaseRate = f.LastPurchaseRate;
                    // Service and bundle items keep their quantity fields unset. All other types
                    // get 0 in place of a null sum.
                    if (item.ItemType is not ("SERVICE" or "BUNDLE"))
                    {
                        item.OnHandQty = f.OnHandQty ?? 0m;
                        item.ReservedQty = f.ReservedQty ?? 0m;
                        // This is not floored at zero: on hand 5 with 8 reserved gives −3.
                        item.AvailableQty = item.OnHandQty - item.ReservedQty;
                    }
                }
        }

        // Selling UoMs: each item ships its own Uoms list (code, factor,
        // sales and purchase defaults). Soft-deleted and inactive units
        // are left out.
        if (items.Count > 0)
        {
            // Only active, non-deleted units are returned, ordered by factor then code, so each
            // item's list runs from the smallest unit up.
            var uomRows = await conn.QueryAsync<ItemUomBriefRow>(new CommandDefinition(
                @"SELECT iu.item_id AS ItemId, u.code AS Code, iu.factor AS Factor,
       iu.is_sales_default AS IsSalesDefault, iu.is_purchase_default AS IsPurchaseDefault
FROM item_uom iu
JOIN uom u ON u.id = iu.uom_id
WHERE iu.item_id = ANY(@Ids) AND NOT iu.is_deleted AND u.is_active AND NOT u.is_deleted
ORDER BY iu.factor, u.code",
                new { Ids = items.Select(x => x.Id).ToArray() }, cancellationToken: ct));
            var byItem = uomRows.ToLookup(r => r.ItemId);
            // An item with no unit rows gets an empty list rather than null, because a lookup
            // returns an empty sequence for a missing key.
            foreach (var item in items)
                item.Uoms = byItem[item.Id]
                    .Select(u => new ItemUomBrief(u.Code!, u.Factor, u.IsSalesDefault, u.IsPurchaseDefault))
                    .ToList();

            // Scanning contract: every scannable code per item — barcodes
            // AND alternative codes, deduped.
            var codeRows = await conn.QueryAsync<ItemAltCodeBriefRow>(new CommandDefinition(
                @"SELECT ib.item_id AS ItemId, ib.barcode AS Code, false AS IsAlt, ibu.code AS UomCode
FROM item_barcode ib
LEFT JOIN uom ibu ON ibu.id = ib.uom_id AND NOT ibu.is_deleted
WHERE ib.item_id = ANY(@Ids) AND NOT ib.is_deleted

UNION ALL

SELECT ac.item_id AS ItemId, ac.code AS Code, true AS IsAlt, NULL::text AS UomCode
FROM item_alt_code ac
WHERE ac.item_id = ANY(@Ids) AND NOT ac.is_deleted",
                new { Ids = items.Select(x => x.Id).ToArray() }, cancellationToken: ct));
            // Barcode rows carry their unit code when one is set. Alt-code rows never carry one,
            // and IsAlt tells the two apart.
            var codesByItem = codeRows.ToLookup(r => r.ItemId);
            foreach (var item in items)
            {
                // Blank codes are dropped, and codes that differ only by case collapse to a single
                // entry.
                item.ScanCodes = codesByItem[item.Id].Select(r => r.Code)
                    .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Each barcode that carries a UoM rides a code→UoM map;
                // codes without one are absent and the cart applies the
                // single-unit behaviour.
                foreach (var r in codesByItem[item.Id])
                    if (!r.IsAlt && !string.IsNullOrWhiteSpace(r.Code) && !string.IsNullOrWhiteSpace(r.UomCode))
                        item.ScanUnits[r.Code.Trim()] = r.UomCode.Trim();
                // Only alt codes go here, deduplicated and sorted case-insensitively, so the order
                // is stable between calls.
                item.AltCodes = codesByItem[item.Id].Where(r => r.IsAlt).Select(r => r.Code)
                    .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // An empty match returns 200 with an empty array, not an error.
        return Results.Ok(items);
    }

}
