/*
 * Serves the item endpoints over PostgreSQL through Dapper. Each public handler first checks the
 * ItemMaster feature gate, then resolves the company from the request scope and opens one pooled
 * connection. It runs queries filtered by company that skip soft-deleted rows. The private helpers
 * (parent, group default VAT, group till visibility) take an open connection, stamp updated_by
 * with the acting user and use IS DISTINCT FROM so unchanged rows are left alone. The parent and
 * VAT helpers return null on success or a validation result the caller must return. Bulk VAT
 * resolves the tax code and scope once, then reuses one WHERE fragment for the sample, the count
 * and the update so all three select the same rows.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    /// <summary>
    /// Loads the item header first and returns 404 if it is absent in the caller's company. Only
    /// then does it read the four child lists one after another on the same connection, since an
    /// Npgsql connection runs one command at a time.
    /// </summary>
    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.ItemMaster);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A missing user gives false, so cost is hidden unless the user is known and allowed to
        // see it.
        var canSeeCost = user?.EffectiveCanSeeCost == true;

        await using var conn = await db.OpenConnectionAsync(ct);
        // The cost flag travels into the header query, so the returned item already reflects
        // whether cost may be shown.
        var item = await GetByIdOrNullAsync(conn, companyId, id, canSeeCost, ct);
        if (item is null) return ApiErrors.NotFound($"Item {id} not found.");

        // These lists are keyed by item id alone; the company check was done by the header load
        // just above.
        var uoms    = await ItemUomsAsync(conn, id, ct);
        var barcodes = await ItemBarcodesAsync(conn, id, ct);
        var codes   = await ItemAltCodesAsync(conn, id, ct);
        var linked  = await ItemAltProductsAsync(conn, id, ct);

        return Results.Ok(new ItemDetailDto(item, uoms, barcodes, codes, linked));
    }

    // ---- Alternative products: the items linked to this one as substitutes, either way round,
    //      with their default sales/purchase list rates and the stock on hand. No standard cost
    //      here. ----
    public static async Task<IResult> AlternativesAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.ItemMaster);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The existence check is company-scoped, so asking for another company's item returns 404
        // rather than an empty list.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (!exists) return ApiErrors.NotFound($"Item {id} not found.");

        // The links CTE reads the link table in both directions, and UNION drops duplicates, so an
        // item linked both ways appears once. Each lateral join keeps one rate from the default
        // active list of that kind: lowest min_qty first, then the latest valid_from, with undated
        // rows last. A rate row with no UOM matches any UOM. Sales falls back to min_price, while
        // purchase stays null when no rate exists. Stock sums in minus out over every ledger row,
        // so rows of +10/−3 and +5 give 12, and an item with no rows gives 0.
        var rows = await conn.QueryAsync<ItemAlternativeDto>(new CommandDefinition(
            """
            WITH links AS (
                SELECT alt_item_id AS other_id FROM item_alt_product WHERE item_id = @Id AND NOT is_deleted
                UNION
                SELECT item_id AS other_id FROM item_alt_product WHERE alt_item_id = @Id AND NOT is_deleted
            )
            SELECT i.id      AS Id,
                   i.code    AS Code,
                   i.name    AS Name,
                   i.name_ar AS NameAr,
                   bu.code   AS BaseUom,
                   COALESCE(splr.rate, i.min_price)     AS SalesRate,
                   pplr.rate AS PurchaseRate,   -- r5 N-06: never fall back to the standard cost here (it is the cost the caller may not see)
                   COALESCE(qty.balance_qty, 0)         AS AvailableQty
            FROM links l
            JOIN item i ON i.id = l.other_id AND NOT i.is_deleted
            JOIN uom bu ON bu.id = i.base_uom
            LEFT JOIN LATERAL (
                SELECT r.rate
                FROM price_list_rate r
                JOIN price_list pl ON pl.id = r.price_list_id
                WHERE pl.company_id = @CompanyId AND pl.kind = 'SALES'
                  AND pl.is_default AND pl.is_active AND NOT pl.is_deleted
                  AND r.item_id = i.id AND NOT r.is_deleted
                  AND (r.uom_id IS NULL OR r.uom_id = COALESCE(i.sales_uom, i.base_uom))
                ORDER BY r.min_qty, r.valid_from DESC NULLS LAST
                LIMIT 1
            ) splr ON true
            LEFT JOIN LATERAL (
                SELECT r.rate
                FROM price_list_rate r
                JOIN price_list pl ON pl.id = r.price_list_id
                WHERE pl.company_id = @CompanyId AND pl.kind = 'PURCHASE'
                  AND pl.is_default AND pl.is_active AND NOT pl.is_deleted
                  AND r.item_id = i.id AND NOT r.is_deleted
                  AND (r.uom_id IS NULL OR r.uom_id = COALESCE(i.purchase_uom, i.base_uom))
                ORDER BY r.min_qty, r.valid_from DESC NULLS LAST
                LIMIT 1
            ) pplr ON true
            LEFT JOIN LATERAL (
                SELECT SUM(sl.qty_in - sl.qty_out) AS balance_qty
                FROM stock_ledger sl
                WHERE sl.company_id = @CompanyId AND sl.item_id = i.id AND NOT sl.is_deleted
            ) qty ON true
            ORDER BY i.code
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

        return Results.Ok(rows.AsList());
    }

    // ---- parent helpers ----

    // Resolve ParentCode -> a group or category in this company -- never self, never inside its own
    // sub-tree, never past depth 8. A null code leaves the parent alone; a blank one detaches it to
    // the top level.
    private static async Task<IResult?> ApplyParentAsync(NpgsqlConnection conn, Guid companyId, Guid userId, string table, string kind, Guid id, string? parentCode, CancellationToken ct)
    {
        // A null code means "leave the parent alone" and returns success before any query runs.
        if (parentCode is null) return null;
        // For tables that are not hierarchical, a blank code is accepted as a no-op and any other
        // code is rejected. Only item_group and item_category ever reach the interpolated SQL
        // below.
        if (table is not ("item_group" or "item_category"))
            return parentCode.Trim().Length == 0 ? null : ApiErrors.Validation($"A {kind} cannot have a parent - only groups and categories are hierarchical.");

        Guid? parentId = null;
        if (parentCode.Trim().Length > 0)
        {
            var key = parentCode.Trim();
            // Matches by code or by name, both case-insensitive. When one row matches by code and
            // another by name, the code match sorts first and LIMIT 1 keeps it.
            parentId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition($"""
                SELECT id FROM {table}
                WHERE company_id = @CompanyId AND NOT is_deleted
                  AND (upper(code) = upper(@Key) OR lower(name) = lower(@Key))
                ORDER BY (upper(code) = upper(@Key)) DESC LIMIT 1
                """, new { CompanyId = companyId, Key = key }, cancellationToken: ct));
            if (parentId is null) return ApiErrors.Validation($"Parent {kind} '{key}' was not found. Create it first, or import parents before their children.");
            if (parentId == id) return ApiErrors.Validation($"A {kind} cannot be its own parent.");

            // Walks every live descendant of the node being moved. If the proposed parent is among
            // them, the move would form a cycle.
            var underSelf = await conn.ExecuteScalarAsync<bool>(new CommandDefinition($"""
                WITH RECURSIVE sub AS (
                    SELECT id FROM {table} WHERE parent_id = @Id AND NOT is_deleted
                    UNION
                    SELECT c.id FROM {table} c JOIN sub s ON c.parent_id = s.id WHERE NOT c.is_deleted
                )
                SELECT EXISTS (SELECT 1 FROM sub WHERE id = @Parent)
                """, new { Id = id, Parent = parentId }, cancellationToken: ct));
            if (underSelf)
                return ApiErrors.Validation($"That would make the {kind} a parent of its own parent. Pick a parent that is not underneath it.");

            // Counts the chain from the new parent up to its root, the parent itself included. A
            // top-level parent gives 1, and the walk stops at 64 levels.
            var above = await conn.ExecuteScalarAsync<int>(new CommandDefinition($"""
                WITH RECURSIVE up AS (
                    SELECT id, parent_id, 1 AS d FROM {table} WHERE id = @Parent
                    UNION ALL
                    SELECT p.id, p.parent_id, up.d + 1 FROM {table} p JOIN up ON p.id = up.parent_id WHERE up.d < 64
                )
                SELECT COALESCE(MAX(d), 0) FROM up
                """, new { Parent = parentId }, cancellationToken: ct));
            // Depth of the node's own sub-tree: 0 for a leaf, 1 if it has only direct children,
            // and so on.
            var below = await conn.ExecuteScalarAsync<int>(new CommandDefinition($"""
                WITH RECURSIVE down AS (
                    SELECT id, 1 AS d FROM {table} WHERE parent_id = @Id AND NOT is_deleted
                    UNION ALL
                    SELECT c.id, down.d + 1 FROM {table} c JOIN down ON c.parent_id = down.id WHERE NOT c.is_deleted AND down.d < 64
                )
                SELECT COALESCE(MAX(d), 0) FROM down
                """, new { Id = id }, cancellationToken: ct));
            // The node keeps its sub-tree when it moves, so the total is ancestors plus itself
            // plus descendants. Example: a parent at depth 3 and a sub-tree 2 deep gives 3+1+2=6,
            // which passes; a parent at depth 6 gives 9, which is rejected.
            if (above + 1 + below > 8)
                return ApiErrors.Validation($"That nests the {kind} {above + 1 + below} levels deep; the limit is 8.");
        }

        // A blank code leaves parentId null, which detaches the node to the top level. IS DISTINCT
        // FROM makes re-setting the same parent, including null to null, a no-op.
        await conn.ExecuteAsync(new CommandDefinition($"""
            UPDATE {table} SET parent_id = @Parent, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
              AND parent_id IS DISTINCT FROM @Parent
            """, new { Id = id, CompanyId = companyId, Parent = parentId, UserId = userId }, cancellationToken: ct));
        return null;
    }

    // The Item Group's default VAT code. Blank code = clear it.
    private static async Task<IResult?> ApplyGroupDefaultVatAsync(NpgsqlConnection conn, Guid companyId, Guid userId, Guid? groupId, string? vatCode, CancellationToken ct)
    {
        // A null group id does nothing and reports success.
        if (groupId is not Guid id) return null;
        Guid? vatId = null;
        // A null or whitespace-only code leaves vatId null, so the update clears the group's
        // default.
        if (!string.IsNullOrWhiteSpace(vatCode))
        {
            vatId = await ResolveTaxCodeAsync(conn, null, vatCode, ct);
            if (vatId is null) return ApiErrors.Validation($"Unknown tax code '{vatCode}'.");
        }
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE item_group
            SET default_vat_code_id = @VatId, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, VatId = vatId, UserId = userId }, cancellationToken: ct));
        return null;
    }

    // Resolves a tax code once and writes it to every item in scope (all items, or one group, brand
    // or category). Preview only counts the matches and returns a sample.
    public static async Task<IResult> BulkVatCodeAsync(BulkVatCodeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.ItemMaster);
        if (gate is not null) return gate;
        // All request validation happens before the company lookup or any connection is opened.
        if (string.IsNullOrWhiteSpace(req.VatCode)) return ApiErrors.Validation("vatCode is required.");
        // Scope defaults to ALL and is trimmed and upper-cased, so " group " is accepted as GROUP.
        var scopeKind = (req.Scope ?? "ALL").Trim().ToUpperInvariant();
        if (scopeKind is not ("ALL" or "GROUP" or "BRAND" or "CATEGORY"))
            return ApiErrors.Validation("scope must be ALL, GROUP, BRAND or CATEGORY.");
        if (scopeKind != "ALL" && string.IsNullOrWhiteSpace(req.ScopeCode))
            return ApiErrors.Validation("scopeCode is required unless scope is ALL.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The tax code is resolved once; its id drives the sample, the count and the update.
        var vatId = await ResolveTaxCodeAsync(conn, null, req.VatCode, ct);
        if (vatId is null) return ApiErrors.Validation($"Unknown tax code '{req.VatCode}'.");

        // The column comes from this fixed switch, so only these three names are ever interpolated
        // into the item filters.
        var scopeColumn = scopeKind switch
        {
            "GROUP" => "group_id",
            "BRAND" => "brand_id",
            "CATEGORY" => "category_id",
            _ => null
        };
        Guid? scopeId = null;
        if (scopeColumn is not null)
        {
            var scopeTable = scopeKind switch { "GROUP" => "item_group", "BRAND" => "item_brand", _ => "item_category" };
            // The scope code is compared upper-cased and trimmed against upper(code); names are
            // not matched here, unlike the parent lookup.
            scopeId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition($"""
                SELECT id FROM {scopeTable}
                WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted
                """, new { CompanyId = companyId, Code = req.ScopeCode!.Trim().ToUpperInvariant() }, cancellationToken: ct));
            if (scopeId is null) return ApiErrors.Validation($"Unknown {scopeKind.ToLowerInvariant()} '{req.ScopeCode}'.");
        }

        // Both fragments are empty for ALL with no further filter. OnlyStandardRated limits the
        // change to items whose current tax code has kind 'SR'.
        var whereScope = scopeColumn is null ? "" : $"AND i.{scopeColumn} = @ScopeId";
        var whereOnlyUnset = req.OnlyStandardRated
            ? "AND EXISTS (SELECT 1 FROM tax_code s WHERE s.id = i.vat_code_id AND s.kind = 'SR')"
            : "";
        // One parameter object serves all three statements; ScopeId is null for ALL and is then
        // not referenced.
        var args = new { CompanyId = companyId, ScopeId = scopeId, VatId = vatId.Value, UserId = userId };

        // The sample is the first 10 items by code that would change, each shown with its current
        // VAT code.
        var sample = (await conn.QueryAsync<BulkVatCodeSampleDto>(new CommandDefinition($"""
            SELECT i.code AS Code, i.name AS Name, tc.code AS FromVatCode
            FROM item i
            LEFT JOIN tax_code tc ON tc.id = i.vat_code_id
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted
              AND i.vat_code_id IS DISTINCT FROM @VatId
              {whereScope} {whereOnlyUnset}
            ORDER BY i.code
            LIMIT 10
            """, args, cancellationToken: ct))).AsList();
        // Items already on the target code are excluded here and in the update, so rerunning the
        // same request changes 0 rows.
        var matched = await conn.ExecuteScalarAsync<int>(new CommandDefinition($"""
            SELECT COUNT(*) FROM item i
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted
              AND i.vat_code_id IS DISTINCT FROM @VatId
              {whereScope} {whereOnlyUnset}
            """, args, cancellationToken: ct));

        // Preview returns the match count with 0 changed and writes nothing.
        if (req.Preview)
            return Results.Ok(new BulkVatCodeResultDto(matched, 0, req.VatCode.Trim().ToUpperInvariant(), true, sample));

        // The count and the update are separate statements, so changed can differ from matched if
        // items change in between.
        var changed = await conn.ExecuteAsync(new CommandDefinition($"""
            UPDATE item i
            SET vat_code_id = @VatId, updated_by = @UserId
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted
              AND i.vat_code_id IS DISTINCT FROM @VatId
              {whereScope} {whereOnlyUnset}
            """, args, cancellationToken: ct));
        return Results.Ok(new BulkVatCodeResultDto(matched, changed, req.VatCode.Trim().ToUpperInvariant(), false, sample));
    }

    /// <summary>
    /// Sets a group's till visibility and, when applyToItems is set, cascades it to items in the
    /// group and all its live sub-groups. An audit row is written only if anything actually
    /// changed; a null group id does nothing.
    /// </summary>
    private static async Task ApplyGroupPosAsync(NpgsqlConnection conn, Guid companyId, Guid userId, Guid? groupId, bool show, bool applyToItems, CancellationToken ct)
    {
        if (groupId is not Guid id) return;
        // The IS DISTINCT FROM guard makes changed 0 when the group already has the requested
        // value.
        var changed = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE item_group SET show_in_pos = @Show, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND show_in_pos IS DISTINCT FROM @Show
            """, new { Id = id, CompanyId = companyId, Show = show, UserId = userId }, cancellationToken: ct));

        var itemsChanged = 0;
        // The walk starts at the group itself at depth 0, so its own items are included, and it
        // stops after 32 levels. Deleted sub-groups and everything under them are skipped.
        // Example: group A with child B and grandchild C updates items in A, B and C.
        if (applyToItems)
            itemsChanged = await conn.ExecuteAsync(new CommandDefinition("""
                WITH RECURSIVE sub AS (
                    SELECT id, 0 AS d FROM item_group WHERE id = @Id
                    UNION ALL
                    SELECT c.id, sub.d + 1 FROM item_group c JOIN sub ON c.parent_id = sub.id WHERE NOT c.is_deleted AND sub.d < 32)
                UPDATE item i SET show_in_pos = @Show, updated_by = @UserId
                WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.group_id IN (SELECT id FROM sub)
                  AND i.show_in_pos IS DISTINCT FROM @Show
                """, new { Id = id, CompanyId = companyId, Show = show, UserId = userId }, cancellationToken: ct));

        // The payload records whether the group flag moved and how many items were updated, so a
        // cascade-only change is still audited.
        if (changed > 0 || itemsChanged > 0)
            await AuditPosAsync(conn, companyId, userId, "item_group.pos_visibility", "item_group", id,
                new { show, groupChanged = changed > 0, itemsUpdated = itemsChanged, applyToItems }, ct);
    }

    /// <summary>
    /// The payload is serialised with System.Text.Json's default settings, keeping property names
    /// as written, and cast to jsonb in SQL; entityId may be null.
    /// </summary>
    private static Task AuditPosAsync(NpgsqlConnection conn, Guid companyId, Guid userId, string evt, string entity, Guid? entityId, object data, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
            VALUES (@CompanyId, @UserId, @Evt, @Entity, @EntityId, @Data::jsonb)
            """, new
        {
            CompanyId = companyId, UserId = userId, Evt = evt, Entity = entity,
            EntityId = entityId, Data = System.Text.Json.JsonSerializer.Serialize(data)
        }, cancellationToken: ct));
}
