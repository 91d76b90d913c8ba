/*
 * Creates item master records (units of measure, groups, brands and categories) through an API
 * handler, and resolves the reference data an item needs into ids. The handler checks the feature
 * gate and the input first. It then takes one of two paths: a UOM path with no transaction, or a
 * company-scoped master path that runs inside a transaction. On the master path, a group's default
 * VAT is applied before commit, and the new row is read back after commit. ResolveItemInputsAsync
 * takes each value from the request first, then from the current item, then from a fixed default.
 * It resolves codes to ids on the caller's transaction and returns either the inputs or a
 * validation error.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    // ---------------- Masters: UOM / group / brand / category ----------------

    public static async Task<IResult> CreateSimpleMasterAsync(
        IEntitlements ent, RequestScope scope, NpgsqlDataSource db, string kind,
        CreateItemMasterOptionRequest req, CancellationToken ct)
    {
        // The gate is checked before any validation or database work, so a disabled feature never
        // opens a connection.
        if (ApiErrors.FeatureGate(ent, Feature.MItms) is { } gate) return gate;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // Any value outside 0–4 is rejected, so 5 or -1 fails here.
        if (req.Decimals is < 0 or > 4) return ApiErrors.Validation("decimals must be between 0 and 4.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Kind matching ignores case and surrounding spaces, so " UOM " takes the uom path.
        var normalizedKind = kind.Trim().ToLowerInvariant();
        if (normalizedKind == "uom")
        {
            // No transaction is passed here. The read-back below filters on id only, with no
            // company condition.
            var uomId = await ResolveOrCreateUomAsync(conn, null, req.Code, req.Name,
                req.AllowDecimals, req.Decimals, userId, ct);
            var uom = await conn.QuerySingleAsync<UomDto>(new CommandDefinition("""
                SELECT id AS Id, code AS Code, name AS Name, allow_decimals AS AllowDecimals,
                       decimals AS Decimals, is_active AS IsActive
                FROM uom WHERE id = @Id
                """, new { Id = uomId }, cancellationToken: ct));
            return Results.Created($"/api/v1/items/masters/uom/{uomId}", uom);
        }
        // Maps the kind to its table, its code prefix, and whether category-only fields apply.
        // Unknown kinds map to nulls and are rejected below.
        var (table, prefix, isCategory) = normalizedKind switch
        {
            "group" => ("item_group", "GRP", false),
            "brand" => ("item_brand", "BRD", false),
            "category" => ("item_category", "CAT", true),
            _ => (null, null, false)
        };
        if (table is null || prefix is null)
            return ApiErrors.Validation("kind must be uom, group, brand or category.");
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The POS tile colour is kept only for categories; groups and brands always receive null.
        var id = await ResolveOrCreateCompanyMasterAsync(conn, tx, companyId, userId,
            table, prefix, req.Code, req.Name, req.NameAr,
            isCategory ? req.PosTileColor : null, req.DisplayOrder, req.ShowInPos, ct);
        // Optional default VAT for item groups.
        if (normalizedKind == "group")
        {
            // A non-null response ends the request here, and the uncommitted group row is rolled
            // back.
            var resp = await ApplyGroupDefaultVatAsync(conn, companyId, userId, id, req.DefaultVatCode, ct);
            if (resp is not null) return resp;
        }
        // The commit must come before the read below, because MasterOptionsAsync does not take the
        // transaction.
        await tx.CommitAsync(ct);
        var options = await MasterOptionsAsync(conn, companyId, table, isCategory, ct, "ALL");
        // Single throws if the new id is missing from the options, or if it appears more than
        // once.
        var dto = options.Single(x => x.Id == id);
        return Results.Created($"/api/v1/items/masters/{normalizedKind}/{id}", dto);
    }

    // ---------------- Shared helpers ----------------

    private static async Task<(ResolvedItemInputs? Inputs, IResult? Error)> ResolveItemInputsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, CreateItemRequest req, CurrentItem? current,
        Guid companyId, Guid userId, CancellationToken ct)
    {
        // On an update that sends no ItemType, the stored type is kept; a new item defaults to
        // STOCK.
        var itemType = NormalizeItemType(req.ItemType ?? current?.ItemType ?? "STOCK");
        if (!ItemTypes.Contains(itemType))
            return (null, ApiErrors.Validation("itemType must be STOCK, SERVICE or BUNDLE."));
        var baseUom = await ResolveOrCreateUomAsync(conn, tx, req.BaseUom ?? current?.BaseUom ?? "PCS", null, false, 0, userId, ct);
        // The blank check runs on the combined value, so a whitespace SalesUom in the request
        // clears the unit even when the item already has one.
        Guid? salesUom = string.IsNullOrWhiteSpace(req.SalesUom ?? current?.SalesUom) ? null
            : await ResolveOrCreateUomAsync(conn, tx, req.SalesUom ?? current!.SalesUom!, null, false, 0, userId, ct);
        Guid? purchaseUom = string.IsNullOrWhiteSpace(req.PurchaseUom ?? current?.PurchaseUom) ? null
            : await ResolveOrCreateUomAsync(conn, tx, req.PurchaseUom ?? current!.PurchaseUom!, null, false, 0, userId, ct);
        // Group, brand and category codes come only from the request; the current item's values
        // are never used as a fallback.
        var groupId = await ResolveOrCreateCompanyMasterAsync(conn, tx, companyId, userId, "item_group", "GRP", req.GroupCode, null, null, null, 0, true, ct);
        var brandId = await ResolveOrCreateCompanyMasterAsync(conn, tx, companyId, userId, "item_brand", "BRD", req.BrandCode, null, null, null, 0, true, ct);
        var categoryId = await ResolveOrCreateCompanyMasterAsync(conn, tx, companyId, userId, "item_category", "CAT", req.CategoryCode, null, null, null, 0, true, ct);
        // VAT precedence: the request's code, then the item's stored code,
        // then the group's default, then SR5.
        var cascadeVat = string.IsNullOrWhiteSpace(req.VatCode) ? null : req.VatCode.Trim();
        var currentVat = string.IsNullOrWhiteSpace(current?.VatCode) ? null : current!.VatCode!.Trim();
        string? groupDefault = null;
        // The group default is read only when neither the request nor the stored item supplies a
        // VAT code, and only from an active, non-deleted tax code in the same company.
        if (cascadeVat is null && currentVat is null && groupId is { } gid)
        {
            groupDefault = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
                SELECT tc.code
                FROM item_group g
                JOIN tax_code tc ON tc.id = g.default_vat_code_id
                WHERE g.id = @Id AND g.company_id = @CompanyId AND NOT g.is_deleted
                  AND tc.is_active AND NOT tc.is_deleted
                """, new { Id = gid, CompanyId = companyId }, tx, cancellationToken: ct));
        }
        // Example: a blank request code with a stored "ZR" gives "ZR"; a new item whose group has
        // no default gets "SR5".
        var vatCode = cascadeVat ?? currentVat ?? groupDefault ?? "SR5";
        var taxCode = await ResolveTaxCodeAsync(conn, tx, vatCode, ct);
        if (taxCode is null)
            return (null, ApiErrors.Validation($"Unknown tax code '{vatCode}'."));
        // RCM category: resolve existing rcm_category rows only; absence is
        // a validation error.
        Guid? rcmCategory = null;
        // A blank RCM code leaves the category null rather than raising an error.
        if (!string.IsNullOrWhiteSpace(req.RcmCategoryCode))
        {
            // The lookup uses the trimmed code and is scoped to the company, but the error message
            // shows the code as sent.
            rcmCategory = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM rcm_category WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = req.RcmCategoryCode!.Trim() }, tx, cancellationToken: ct));
            if (rcmCategory is null)
                return (null, ApiErrors.Validation($"Unknown RCM category '{req.RcmCategoryCode}'."));
        }
        // Exactly one half of the tuple is non-null: here the inputs, and on every earlier return
        // the error.
        return (new ResolvedItemInputs(itemType, baseUom, salesUom, purchaseUom, taxCode.Value,
            groupId, brandId, categoryId, rcmCategory), null);
    }
}
