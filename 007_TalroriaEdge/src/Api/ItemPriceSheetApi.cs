using System.Globalization;
using System.Text.Json;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Change the prices and the tax code of many items in one go. A scope — a selection of items,
/// every item, or one item group / brand / category — then a price change or a percent change.
/// Nothing is written until the user has seen the preview; an applied sheet is committed in one
/// transaction and recorded in the audit log, which also carries the old value of every changed
/// row so the sheet can be undone.
/// </summary>
internal static class ItemPriceSheetApi
{
    /// <summary>
    /// The event name written to audit_log for every applied sheet, so the runs can be found again
    /// to undo them.
    /// </summary>
    public const string AuditEvent = "item.price-sheet.bulk";
    /// <summary>
    /// Caps only the rows sent back to the caller; every change is still applied and logged.
    /// </summary>
    private const int MaxRowsReturned = 1000;
    /// <summary>
    /// Caps the number of distinct codes after trimming and de-duplication. The check runs for
    /// every scope, not only for a selection.
    /// </summary>
    private const int MaxSelection = 5000;

    private sealed class MrpListRow
    {
        public Guid Id { get; set; }
        public bool IsDefault { get; set; }
    }

    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public Guid UomId { get; set; }
        public decimal? SalesOld { get; set; }
        // the purchase column shows the uom the purchase price is quoted in, and it is the price in
        // that uom the item screen's price button fills in, so the sheet picks the purchase price
        // list rate for the purchase uom and falls back to the cost in the same uom
        public Guid PurchaseUomId { get; set; }
        public decimal? PurchaseOld { get; set; }
        public Guid? MrpRateId { get; set; }
        public decimal? MrpOld { get; set; }
        public string? VatOld { get; set; }
    }

    /// <summary>
    /// Turns a field code into the label used in user messages. Any other code, such as VAT_CODE,
    /// is shown as it is.
    /// </summary>
    private static string FieldName(string f) => f switch
    {
        "SALES_PRICE" => "Sales price",
        "PURCHASE_PRICE" => "Purchase price",
        "MRP" => "MRP",
        _ => f,
    };

    /// <summary>
    /// Uses the invariant culture and at most four decimals, so Parse reads the text back exactly.
    /// For example, 12.50m becomes "12.5" and 3.0000m becomes "3".
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    private static decimal Parse(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>One changed row: which price, the rate row it lands on, and the old and new value.</summary>
    private sealed record Change(Guid ItemId, string Code, string Name, string Field,
        string? Old, string New, string? Note, Guid UomId, Guid? MrpRateId);

    /// <summary>
    /// Builds the list of changes for the scope. When Preview is set it only returns them;
    /// otherwise it writes them all in one transaction, with an audit row holding the old values.
    /// </summary>
    public static async Task<IResult> ApplyAsync(BulkPriceSheetRequest req, IEntitlements ent,
        Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var deny = ApiErrors.FeatureGate(ent, Feature.Pricing);
        if (deny is not null) return deny;

        // Scope is matched after trimming and upper-casing, so " brand" is accepted as BRAND.
        var scopeKind = (req.Scope ?? "").Trim().ToUpperInvariant();
        if (scopeKind is not ("SELECTION" or "ALL" or "GROUP" or "BRAND" or "CATEGORY"))
            return ApiErrors.Validation("scope must be SELECTION, ALL, GROUP, BRAND or CATEGORY.");
        // Codes are trimmed, upper-cased, stripped of blanks and de-duplicated, which matches the
        // upper(i.code) comparison in the query.
        var codes = (req.ItemCodes ?? new()).Select(c => (c ?? "").Trim().ToUpperInvariant())
            .Where(c => c.Length > 0).Distinct().ToArray();
        if (scopeKind == "SELECTION" && codes.Length == 0)
            return ApiErrors.Validation("itemCodes is required for a selection.");
        if (codes.Length > MaxSelection)
            return ApiErrors.Validation($"A selection holds at most {MaxSelection} items.");
        if (scopeKind is "GROUP" or "BRAND" or "CATEGORY"
            && string.IsNullOrWhiteSpace(req.ScopeCode))
            return ApiErrors.Validation("scopeCode is required for a group, brand or category.");

        // the changes asked for, validated up front so a mode that cannot apply fails loudly
        var fields = new List<(string Code, BulkPriceFieldChange Change, BulkPriceMode Mode)>();
        // The three price fields are always checked and later applied in this fixed order. A bad
        // mode or value on any of them rejects the whole request before the database is touched.
        foreach (var (code, ch) in new (string, BulkPriceFieldChange?)[]
        {
            ("SALES_PRICE", req.SalesPrice), ("PURCHASE_PRICE", req.PurchasePrice), ("MRP", req.Mrp)
        })
        {
            if (ch is null) continue;
            if (!BulkPriceMath.TryParseMode(ch.Mode, out var mode))
                return ApiErrors.Validation(code + ": mode must be SET or PERCENT.");
            if (!BulkPriceMath.IsValidValue(mode, ch.Value))
                return ApiErrors.Validation(mode == BulkPriceMode.Set
                    ? code + ": a price cannot be negative." : code + ": a percent change cannot go below -100.");
            fields.Add((code, ch, mode));
        }
        var wantVat = !string.IsNullOrWhiteSpace(req.VatCode);
        // An empty request is refused rather than returning an empty preview.
        if (fields.Count == 0 && !wantVat) return ApiErrors.Validation("Choose at least one thing to change.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // A missing user counts as having no cost permission, because the check compares against
        // true.
        var me = await scope.UserAsync(ct);
        // the purchase price is cost, so the server (not only the button) withholds it from a user
        // without cost permission
        if (fields.Any(f => f.Code == "PURCHASE_PRICE") && me?.EffectiveCanSeeCost != true)
            return ApiErrors.Forbidden("Changing the purchase price needs the permission to see cost.");
        await using var conn = await db.OpenConnectionAsync(ct);

        // resolve the target tax code and validate the scope before reading anything
        Guid? vatId = null;
        if (wantVat)
        {
            // The tax code is resolved once here, and the same id is written to every item in the
            // scope.
            vatId = await ItemsApi.ResolveTaxCodeAsync(conn, null, req.VatCode!.Trim(), ct);
            if (vatId is null) return ApiErrors.Validation("Unknown tax code '" + req.VatCode + "'.");
        }
        Guid? scopeId = null;
        if (scopeKind is "GROUP" or "BRAND" or "CATEGORY")
        {
            // The table name only ever comes from this fixed switch, never from the request, so it
            // can be placed into the SQL text.
            var table = scopeKind switch { "GROUP" => "item_group",
                "BRAND" => "item_brand", _ => "item_category" };
            scopeId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                $"SELECT id FROM {table} WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = req.ScopeCode!.Trim().ToUpperInvariant() }, cancellationToken: ct));
            if (scopeId is null) return ApiErrors.Validation($"Unknown {scopeKind.ToLowerInvariant()} '{req.ScopeCode}'.");
        }

        // the default purchase price list is the one the item screen edits; if there is none the
        // purchase prices cannot be stored, so the sheet says so instead of writing nothing quietly
        Guid? purchaseListId = null;
        if (fields.Any(f => f.Code == "PURCHASE_PRICE"))
        {
            // If several default purchase lists exist, the first by name is used.
            purchaseListId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT id FROM price_list
                WHERE company_id = @CompanyId AND kind = 'PURCHASE' AND is_default AND is_active AND NOT is_deleted
                ORDER BY name LIMIT 1
                """, new { CompanyId = companyId }, cancellationToken: ct));
            if (purchaseListId is null)
                return ApiErrors.Validation("There is no default purchase price list. Create one (Inventory > Price Lists) before changing purchase prices here.");
        }
        // MRP lives in its own sales price list (the item screen fills the MRP button from it, and
        // its Update price writes the same row), so the sheet reads and writes THAT list: otherwise
        // the MRP button on the item would still show the old value after a sheet change
        Guid? mrpListId = null;
        if (fields.Any(f => f.Code == "MRP"))
        {
            // The list is found by code MRP or a name starting with MRP. A default list is
            // preferred, and the default case is then refused just below.
            var mrpList = await conn.QueryFirstOrDefaultAsync<MrpListRow>(new CommandDefinition(
                """
                SELECT id AS Id, is_default AS IsDefault FROM price_list
                WHERE company_id = @CompanyId AND kind = 'SALES' AND is_active AND NOT is_deleted
                  AND (upper(COALESCE(code, '')) = 'MRP' OR upper(name) LIKE 'MRP%')
                ORDER BY is_default DESC, code NULLS LAST, name LIMIT 1
                """, new { CompanyId = companyId }, cancellationToken: ct));
            if (mrpList is null)
                return ApiErrors.Validation("There is no MRP price list. Create a sales price list named MRP first.");
            // The default sales list is where sales prices are read and written. Sharing it would
            // make the MRP and sales changes hit the same rate row.
            if (mrpList.IsDefault)
                return ApiErrors.Validation("The MRP price list is also the default sales price list, so an MRP change here would overwrite the sales price. Make another list the default sales list, or rename the MRP list, and try again.");
            mrpListId = mrpList.Id;
        }
        // Without a company currency the fallback is "AED", and without a currency row it is 2
        // decimals. All new prices are rounded to this precision.
        var currency = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct)) ?? "AED";
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = UPPER(@Cur) AND NOT is_deleted LIMIT 1",
            new { Cur = currency }, cancellationToken: ct)) ?? 2;
        decimals = MoneyMath.NormalizeDecimals(decimals);

        // A group scope includes every subgroup below it, skipping deleted ones. The recursion
        // stops at depth 32, so a parent loop in item_group cannot run forever.
        var where = scopeKind switch
        {
            "SELECTION" => "AND upper(i.code) = ANY(@Codes)",
            "GROUP" => """
                AND i.group_id IN (
                    WITH RECURSIVE sub AS (
                        SELECT id, 0 AS d FROM item_group WHERE id = @ScopeId
                        UNION ALL
                        SELECT c.id, sub.d + 1 FROM item_group c JOIN sub ON c.parent_id = sub.id WHERE NOT c.is_deleted AND sub.d < 32)
                    SELECT id FROM sub)
                """,
            "BRAND" => "AND i.brand_id = @ScopeId",
            "CATEGORY" => "AND i.category_id = @ScopeId",
            _ => "",
        };
        // the old sales price is the default sales price list rate, or item.min_price when there is
        // none (same source the item list shows); the old purchase price is the default purchase
        // price list rate in the item's purchase uom, or the standard cost in that uom, the exact
        // fallback the item screen uses, so the sheet's old value matches what the item shows
        var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition($"""
            SELECT i.id AS Id, i.code AS Code, i.name AS Name, COALESCE(i.sales_uom, i.base_uom) AS UomId,
                   COALESCE(plr.rate, i.min_price) AS SalesOld,
                   COALESCE(i.purchase_uom, i.base_uom) AS PurchaseUomId,
                   COALESCE(ppr.rate, i.standard_cost) AS PurchaseOld,
                   mr.id AS MrpRateId, mr.rate AS MrpOld,
                   vt.code AS VatOld
            FROM item i
            LEFT JOIN tax_code vt ON vt.id = i.vat_code_id
            LEFT JOIN LATERAL (
                SELECT r.rate FROM price_list_rate r JOIN price_list pl ON pl.id = r.price_list_id
                WHERE pl.company_id = i.company_id AND pl.kind = 'SALES' AND pl.is_default AND pl.is_active AND NOT pl.is_deleted
                  AND r.item_id = i.id AND NOT r.is_deleted
                  AND (r.uom_id IS NULL OR r.uom_id = COALESCE(i.sales_uom, i.base_uom))
                ORDER BY r.min_qty, r.valid_from DESC NULLS LAST LIMIT 1
            ) plr ON true
            LEFT JOIN LATERAL (
                -- the purchase price the ITEM SCREEN shows: the default purchase price list rate, else the standard cost (ItemsApi alternatives query)
                SELECT r.rate FROM price_list_rate r JOIN price_list pl ON pl.id = r.price_list_id
                WHERE pl.company_id = i.company_id AND pl.kind = 'PURCHASE' AND pl.is_default AND pl.is_active AND NOT pl.is_deleted
                  AND r.item_id = i.id AND NOT r.is_deleted
                  AND (r.uom_id IS NULL OR r.uom_id = COALESCE(i.purchase_uom, i.base_uom))
                ORDER BY r.min_qty, r.valid_from DESC NULLS LAST LIMIT 1
            ) ppr ON true
            LEFT JOIN LATERAL (
                SELECT r.id, r.rate FROM price_list_rate r
                WHERE r.price_list_id = @MrpListId AND r.item_id = i.id AND NOT r.is_deleted
                  AND (r.uom_id IS NULL OR r.uom_id = COALESCE(i.sales_uom, i.base_uom))
                ORDER BY r.min_qty, r.valid_from DESC NULLS LAST LIMIT 1
            ) mr ON true
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted
              {where}
            ORDER BY i.code
            """, new { CompanyId = companyId, ScopeId = scopeId, Codes = codes, MrpListId = mrpListId },
            cancellationToken: ct))).AsList();

        // A selected code with no live item in this company is reported back, not treated as an
        // error. The comparison ignores case.
        var unknownCodes = scopeKind == "SELECTION"
            ? codes.Where(c => !items.Any(i => string.Equals(i.Code, c, StringComparison.OrdinalIgnoreCase))).ToList()
            : new List<string>();

        var changes = new List<Change>();
        var unchanged = 0;
        var skipped = 0;
        foreach (var it in items)
        {
            foreach (var (code, ch, mode) in fields)
            {
                decimal? cur = code switch
                {
                    "SALES_PRICE" => it.SalesOld,
                    "PURCHASE_PRICE" => it.PurchaseOld,
                    _ => it.MrpOld,
                };
                // Purchase prices are keyed by the purchase uom, while sales and MRP use the sales
                // uom (base uom if none).
                var uomFor = code == "PURCHASE_PRICE" ? it.PurchaseUomId : it.UomId;
                var next = BulkPriceMath.Apply(cur, mode, ch.Value, decimals);
                // A null result from Apply is counted as skipped rather than written.
                if (next is null) { skipped++; continue; }
                // One value over the bound rejects the whole sheet, including a preview, so
                // nothing is half-applied.
                if (!BulkPriceMath.IsWithinBound(next.Value))
                    return ApiErrors.Validation($"{FieldName(code)} for {it.Code} would be above {Fmt(10_000_000_000_000m)}, which is more than a price can hold. Lower the figure and try again.");
                // An existing price equal to the new value is counted as unchanged. A missing old
                // price always becomes a change, logged as "none" with a note.
                if (cur is not null && cur == next.Value) { unchanged++; continue; }
                // MrpRateId is carried on every price change so the audit row can point at the MRP
                // rate that was read.
                changes.Add(new Change(it.Id, it.Code, it.Name, code, cur is null ? "none" : Fmt(cur.Value),
                    Fmt(next.Value), cur is null ? "no price before" : null, uomFor, it.MrpRateId));
            }
            if (wantVat)
            {
                var want = req.VatCode!.Trim().ToUpperInvariant();
                // The tax code counts once per item, whether it ends up unchanged or changed,
                // independent of the price fields.
                if (string.Equals(it.VatOld, want, StringComparison.OrdinalIgnoreCase)) unchanged++;
                else changes.Add(new Change(it.Id, it.Code, it.Name, "VAT_CODE",
                    it.VatOld, want, null, it.UomId, null));
            }
        }

        Guid? auditId = null;
        // A preview never writes, and a run with nothing to change writes no audit row, so auditId
        // stays null.
        if (!req.Preview && changes.Count > 0)
        {
            // If any statement fails before the commit, disposing the transaction rolls everything
            // back, including the audit row.
            await using var tx = await conn.BeginTransactionAsync(ct);
            foreach (var c in changes)
            {
                switch (c.Field)
                {
                    case "SALES_PRICE":
                        // A sales price is written in two places: item.min_price, the fallback
                        // read above, and the default sales price list.
                        var price = Parse(c.New);
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE item SET min_price = @P, updated_by = @UserId WHERE id = @Id",
                            new { Id = c.ItemId, P = price, UserId = userId }, tx, cancellationToken: ct));
                        await ItemsApi.UpsertDefaultPriceAsync(conn, tx, companyId, c.ItemId, c.UomId, price, userId, ct);
                        break;
                    case "PURCHASE_PRICE":
                        // The rate is keyed on today's date with a zero minimum quantity. Running
                        // the sheet twice on the same day overwrites the same row, and it revives
                        // that row if it had been deleted.
                        await conn.ExecuteAsync(new CommandDefinition("""
                            INSERT INTO price_list_rate (price_list_id, item_id, uom_id, rate, min_qty, valid_from, updated_by)
                            VALUES (@ListId, @ItemId, @UomId, @P, 0, CURRENT_DATE, @UserId)
                            ON CONFLICT (price_list_id, item_id, uom_id, min_qty, valid_from) DO UPDATE
                            SET rate = EXCLUDED.rate, is_deleted = false, updated_by = EXCLUDED.updated_by
                            """, new { ListId = purchaseListId, ItemId = c.ItemId, UomId = c.UomId,
                                P = Parse(c.New), UserId = userId }, tx, cancellationToken: ct));
                        break;
                    case "MRP":
                        var mrpVal = Parse(c.New);
                        // the same row the item's Update price button writes in the MRP list (same uom or any, lowest quantity break)
                        var mrpPatched = await conn.ExecuteAsync(new CommandDefinition("""
                            UPDATE price_list_rate SET rate = @P, updated_by = @UserId
                            WHERE id = @RateId AND price_list_id = @ListId AND item_id = @ItemId AND NOT is_deleted
                              AND (uom_id IS NULL OR uom_id = @UomId)
                              AND min_qty = (SELECT min(x.min_qty) FROM price_list_rate x
                                             WHERE x.price_list_id = @ListId AND x.item_id = @ItemId AND NOT x.is_deleted AND (x.uom_id IS NULL OR x.uom_id = @UomId))
                            """, new { ListId = mrpListId, ItemId = c.ItemId, UomId = c.UomId, RateId = c.MrpRateId,
                                P = mrpVal, UserId = userId }, tx, cancellationToken: ct));
                        // If there was no MRP row to update, a new zero-quantity row dated today
                        // is added.
                        if (mrpPatched == 0)
                            await conn.ExecuteAsync(new CommandDefinition("""
                            INSERT INTO price_list_rate (price_list_id, item_id, uom_id, rate, min_qty, valid_from, updated_by)
                            VALUES (@ListId, @ItemId, @UomId, @P, 0, CURRENT_DATE, @UserId)
                            ON CONFLICT (price_list_id, item_id, uom_id, min_qty, valid_from) DO UPDATE
                            SET rate = EXCLUDED.rate, is_deleted = false, updated_by = EXCLUDED.updated_by
                            """, new { ListId = mrpListId, ItemId = c.ItemId, UomId = c.UomId,
                                P = mrpVal, UserId = userId }, tx, cancellationToken: ct));
                        break;
                    case "VAT_CODE":
                        // Every item gets the id resolved from req.VatCode. c.New only holds the
                        // code, for display and the log.
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE item SET vat_code_id = @V, updated_by = @UserId WHERE id = @Id",
                            new { Id = c.ItemId, V = vatId, UserId = userId }, tx, cancellationToken: ct));
                        break;
                }
            }
            // the old value of every changed row: enough to put the sheet back by hand
            auditId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
                VALUES (@CompanyId, @UserId, @Evt, 'item', NULL, @Data::jsonb)
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                UserId = userId,
                Evt = AuditEvent,
                Data = JsonSerializer.Serialize(new
                {
                    scope = scopeKind,
                    scopeCode = req.ScopeCode?.Trim(),
                    currency,
                    decimals,
                    values = new { req.SalesPrice, req.PurchasePrice, req.Mrp, req.VatCode },
                    itemsTouched = items.Count,
                    changed = changes.Count,
                    how = "To undo this run put the old value of every row back on the item: sales price, purchase price (default purchase price list), MRP, VAT code. Standard cost is never changed by this sheet.",
                    rows = changes.Select(c => new { itemId = c.ItemId, c.Code, c.Field, old = c.Old, to = c.New, mrpRateId = c.MrpRateId }),
                }),
            }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }

        // Rows past the cap are dropped from the response. The flag changes.Count >
        // MaxRowsReturned tells the caller that the list was cut short.
        var rows = changes.Take(MaxRowsReturned)
            .Select(c => new BulkPriceRowDto(c.Code, c.Name, c.Field, c.Old, c.New, c.Note)).ToList();
        return Results.Ok(new BulkPriceSheetResultDto(req.Preview, items.Count, changes.Count, unchanged,
            skipped, currency, decimals, changes.Count > MaxRowsReturned, rows, auditId, unknownCodes));
    }
}
