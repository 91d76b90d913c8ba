using System.Data.Common;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Products (items): list/search, full get, and detail (uoms + barcodes + alt codes).</summary>
internal static partial class ItemsApi
{
    /// <summary>
    /// 524288 bytes is 512 KiB.
    /// </summary>
    private const int MaxImageBytes = 524288;

    /// <summary>
    /// Searches the catalogue. With no query it browses by code; with a query it ranks matches from
    /// code, name, Arabic name, barcode and alt code. The status filter defaults to ALL.
    /// </summary>
    public static async Task<IResult> ListAsync(string? q, int? limit, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string status = null)
    {
        // The feature gate runs before any database work, so a caller without POS never opens a
        // connection.
        var deny = ApiErrors.FeatureGate(ent, Feature.Pos); if (deny is not null) return deny;
        var (statusFilter, statusErr) = Garage.MasterActive.ParseStatus(status, "ALL"); if (statusErr is not null) return statusErr;
        var companyId = await scope.CompanyIdAsync(ct);
        // Without a resolved user this is false, so the query's @CanSeeCost masks StandardCost and
        // skips the cost LATERAL, leaving AvgCost null too.
        var canSeeCost = (await scope.UserAsync(ct))?.EffectiveCanSeeCost ?? false;  // r5 N-06: the cost columns mask for never-rights
        var qq = NullIfBlank(q);
        // Exact, prefix and contains patterns all come from this one term, so the match is
        // case-insensitive only as far as LookupTerm lowers the text to match the lower() columns.
        // The queries use ESCAPE '\', so LookupTerm must escape %, _ and backslash in the user's
        // text.
        var lookup = qq is null ? null : LookupTerm(qq);
        // The cap is derived from both the term and the requested limit; a null result means no
        // LIMIT clause at all.
        var take = ClampLookupLimit(qq, limit);

        // A term ranks by precision across code, name, barcode and alt code;
        // empty query keeps the plain catalog browse ordered by code.
        var sql = qq is null
            ? SelectItems().TrimEnd()
            : """
              WITH matched AS (
                SELECT id, MIN(rk) AS rk
                FROM (
                  SELECT i.id,
                         CASE
                           WHEN lower(i.code) = @Exact THEN 0
                           WHEN lower(i.code) LIKE @Prefix ESCAPE '\'
                             OR lower(i.name) LIKE @Prefix ESCAPE '\'
                             OR lower(coalesce(i.name_ar, '')) LIKE @Prefix ESCAPE '\' THEN 1
                           ELSE 2
                         END AS rk
                  FROM item i
                  WHERE i.company_id = @CompanyId AND NOT i.is_deleted
                    AND (lower(i.code) LIKE @Contains ESCAPE '\'
                      OR lower(i.name) LIKE @Contains ESCAPE '\'
                      OR lower(coalesce(i.name_ar, '')) LIKE @Contains ESCAPE '\')

                  UNION ALL

                  SELECT i.id,
                         CASE
                           WHEN lower(ib.barcode) = @Exact THEN 0
                           WHEN lower(ib.barcode) LIKE @Prefix ESCAPE '\' THEN 1
                           ELSE 2
                         END AS rk
                  FROM item_barcode ib
                  JOIN item i ON i.id = ib.item_id
                  WHERE i.company_id = @CompanyId
                    AND NOT i.is_deleted
                    AND NOT ib.is_deleted
                    AND lower(ib.barcode) LIKE @Contains ESCAPE '\'

                  UNION ALL

                  SELECT i.id,
                         CASE
                           WHEN lower(ac.code) = @Exact THEN 0
                           WHEN lower(ac.code) LIKE @Prefix ESCAPE '\' THEN 1
                           ELSE 2
                         END AS rk
                  FROM item_alt_code ac
                  JOIN item i ON i.id = ac.item_id
                  WHERE i.company_id = @CompanyId
                    AND NOT i.is_deleted
                    AND NOT ac.is_deleted
                    AND lower(ac.code) LIKE @Contains ESCAPE '\'
                ) s
                GROUP BY id
              )
              """ + "\r\n" + SelectItems(extraJoin: "JOIN matched m ON m.id = i.id");
        // This filter is appended after SelectItems' WHERE, so it must stay ahead of ORDER BY and
        // LIMIT; Status is always passed as a parameter, even when the filter is ALL.
        sql += "\n  AND " + Garage.MasterActive.Clause("i.is_active");
        sql += qq is null
            ? "\nORDER BY i.code"
            // Ranked first (exact → prefix → contains); active rows lead, then code. LIMIT applies last.
            : "\r\nORDER BY m.rk, i.is_active DESC, i.code";
        // Without a limit from ClampLookupLimit, the whole filtered catalogue is returned; the
        // ranked path then relies on ORDER BY alone.
        if (take is not null) sql += "\nLIMIT @Limit";
        await using var conn = await db.OpenConnectionAsync(ct);
        var items = (await conn.QueryAsync<ItemDto>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            CanSeeCost = canSeeCost,
            Status = statusFilter,
            Contains = lookup is null ? null : "%" + lookup + "%",
            Exact = lookup, Prefix = lookup is null ? null : lookup + "%",
            Limit = take,
        }, cancellationToken: ct))).AsList();
        // VehicleTagsJson comes straight from the garage JSON and may be null or any JSON type, so
        // parsing is left to ParseVehicleTags rather than SQL.
        foreach (var i in items) ParseVehicleTags(i);   // parse the vehicle compatibility JSON
        // Reserved and Available stay null for non-stock items and for companies without the
        // garage service flow, so clients must treat null as not computed rather than zero.
        if (ent.Has(Feature.GarageServiceFlow) && items.Any(i => i.IsStock))     // per-card Reserved/Available for stock items only
        {
            // One reservation load covers the whole page, and it runs only when at least one stock
            // item is listed, so pages of services skip the query.
            var reserved = GarageStockReservation.ByItem(await GarageStockReservation.LoadAsync(conn, null, companyId, null, ct));
            foreach (var i in items.Where(i => i.IsStock))
            {
                i.Reserved = reserved.GetValueOrDefault(i.Id);
                // OnHand is non-null here because IsStock items get the stock CASE branch, and
                // that branch's COALESCE turns an empty ledger into 0.
                i.Available = GarageStockReservation.Available(i.OnHand!.Value, i.Reserved.Value);
            }
        }
        // Skipping the follow-up queries on an empty page avoids ANY over an empty array and
        // returns an empty list straight away.
        if (items.Count > 0)
        {
            var uomRows = await conn.QueryAsync<ItemUomBriefRow>(new CommandDefinition(
                """
                SELECT iu.item_id AS ItemId, u.code AS Code, iu.factor AS Factor,
                       iu.is_sales_default AS IsSalesDefault, iu.is_purchase_default AS IsPurchaseDefault
                FROM item_uom iu
                JOIN uom u ON u.id = iu.uom_id
                WHERE iu.item_id = ANY(@Ids) AND NOT iu.is_deleted AND u.is_active AND NOT u.is_deleted
                ORDER BY iu.factor, u.code
                """, new { Ids = items.Select(i => i.Id).ToArray() }, cancellationToken: ct));
            // ToLookup yields an empty sequence for an item with no active uom rows, so each item
            // gets an empty list rather than null.
            var byItem = uomRows.ToLookup(r => r.ItemId);
            foreach (var i in items)
                i.Uoms = byItem[i.Id]
                    .Select(r => new ItemUomBrief(r.Code, r.Factor, r.IsSalesDefault, r.IsPurchaseDefault))
                    .ToList();

            // Scan strings for the POS/sales tile: barcodes + alt codes.
            var ids = items.Select(i => i.Id).ToArray();
            // Barcodes and alt codes are read in one round trip; IsAlt tells them apart so
            // AltCodes can be drawn from the same rows.
            var codeRows = await conn.QueryAsync<ItemAltCodeBriefRow>(new CommandDefinition(
                """
                SELECT ib.item_id AS ItemId, ib.barcode AS Code, false AS IsAlt
                FROM item_barcode ib
                WHERE ib.item_id = ANY(@Ids) AND NOT ib.is_deleted

                UNION ALL

                SELECT ac.item_id AS ItemId, ac.code AS Code, true AS IsAlt
                FROM item_alt_code ac
                WHERE ac.item_id = ANY(@Ids) AND NOT ac.is_deleted
                """, new { Ids = ids }, cancellationToken: ct));
            var codesBy = codeRows.ToLookup(r => r.ItemId);
            foreach (var i in items)
            {
                // ScanCodes mixes barcodes and alt codes, drops blanks, and keeps only the first
                // spelling of a case-insensitive duplicate; for example "ab12" and "AB12" yield
                // one entry. Unlike AltCodes it is left in query order.
                i.ScanCodes = codesBy[i.Id]
                    .Select(r => r.Code)
                    .Where(static c => !string.IsNullOrWhiteSpace(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                i.AltCodes = codesBy[i.Id]
                    .Where(r => r.IsAlt)
                    .Select(r => r.Code)
                    .Where(static c => !string.IsNullOrWhiteSpace(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(static c => c, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        return Results.Ok(items);
    }

    /// <summary>
    /// Dropdown sources for the combined product form: the uoms and item masters filtered by
    /// ?status (default ALL), plus the active tax codes.
    /// </summary>
    public static async Task<IResult> MastersAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string status = null)
    {
        var deny = ApiErrors.FeatureGate(ent, Feature.Pos); if (deny is not null) return deny;
        // Status defaults to ALL, so inactive uoms and masters are listed too (active first),
        // letting the form show a value that has since been deactivated.
        var (statusFilter, statusErr) = Garage.MasterActive.ParseStatus(status, "ALL"); if (statusErr is not null) return statusErr;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Uoms are not filtered by company, while groups, brands and categories are filtered by
        // companyId.
        var uoms = (await conn.QueryAsync<UomDto>(new CommandDefinition(
            "SELECT id AS Id, code AS Code, name AS Name, allow_decimals AS AllowDecimals,\r\n" +
            "       decimals AS Decimals, is_active AS IsActive\r\nFROM uom\r\n" +
            "WHERE NOT is_deleted AND " + Garage.MasterActive.Clause("is_active") + "\r\n" +
            "ORDER BY is_active DESC, code", new { Status = statusFilter }, cancellationToken: ct))).AsList();
        // Each master is a separate query on the shared connection.
        var groups = await MasterOptionsAsync(conn, companyId, "item_group", false, ct, statusFilter);
        var brands = await MasterOptionsAsync(conn, companyId, "item_brand", false, ct, statusFilter);
        // Only categories pass true here, unlike groups and brands.
        var categories = await MasterOptionsAsync(conn, companyId, "item_category", true, ct, statusFilter);
        // Tax codes ignore ?status and the company, and always list only active codes.
        var taxCodes = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT code FROM tax_code WHERE is_active AND NOT is_deleted ORDER BY code", cancellationToken: ct))).AsList();
        return Results.Ok(new ItemMastersDto(uoms, groups, brands, categories, taxCodes));
    }
}
