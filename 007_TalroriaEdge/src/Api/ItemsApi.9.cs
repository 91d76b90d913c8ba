/*
 * Turns a create-or-edit item request into database ids, using the caller's connection and
 * transaction for every lookup. References are resolved in a fixed order: item type, units of
 * measure, group, brand and category, then tax code and reverse-charge category. The first failure
 * returns a validation error with no value, so exactly one side of the result tuple is set.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    /// <summary>
    /// Resolve every reference the caller supplied to a concrete id. A reference the user left
    /// blank inherits the version being superseded, so an edit that changes one property leaves
    /// all the rest intact. Defaulting happens once, here, and never again below.
    /// </summary>
    private static async Task<(ResolvedItemInputs? Value, IResult? Error)> ResolveItemInputsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid userId, CancellationToken ct,
        CreateItemRequest req, CurrentItem? current, Guid companyId)
    {
        // The request value wins, then the current version's, then "STOCK"; the membership check
        // runs on the normalized value.
        var itemType = NormalizeItemType(req.ItemType ?? current?.ItemType ?? "STOCK");
        if (!ItemTypes.Contains(itemType)) return (null, ApiErrors.Validation("itemType must be STOCK, SERVICE or BUNDLE."));

        // The base unit is never null: request, then current, then "PCS".
        var baseUomId = await ResolveOrCreateUomAsync(conn, tx, req.BaseUom ?? current?.BaseUom ?? "PCS",
            null, false, 0, userId, ct);
        // The blank check covers the combined value, so a blank sales unit stays null instead of
        // defaulting; if the request is null, the check passes only with a non-blank current
        // value, which is why the null-forgiving operator holds.
        Guid? salesUomId = string.IsNullOrWhiteSpace(req.SalesUom ?? current?.SalesUom)
            ? null
            : await ResolveOrCreateUomAsync(conn, tx, req.SalesUom ?? current!.SalesUom!, null, false, 0, userId, ct);
        Guid? purchaseUomId = string.IsNullOrWhiteSpace(req.PurchaseUom ?? current?.PurchaseUom)
            ? null
            : await ResolveOrCreateUomAsync(conn, tx, req.PurchaseUom ?? current!.PurchaseUom!, null, false, 0, userId, ct);

        // Group, brand and category read only the request's codes, with createIfMissing set.
        Guid? groupId = await ResolveOrCreateCompanyMasterAsync(conn, tx, companyId, userId, "item_group", "GRP",
            req.GroupCode, null, null, null, 0, createIfMissing: true, ct);
        Guid? brandId = await ResolveOrCreateCompanyMasterAsync(conn, tx, companyId, userId, "item_brand", "BRD",
            req.BrandCode, null, null, null, 0, createIfMissing: true, ct);
        Guid? categoryId = await ResolveOrCreateCompanyMasterAsync(conn, tx, companyId, userId, "item_category", "CAT",
            req.CategoryCode, null, null, null, 0, createIfMissing: true, ct);

        // No tax code from the caller and none being superseded → fall back to the group's default
        // VAT code, then to SR5. Each step is tried only once the one above it could not produce
        // a value, so an explicit value always wins.
        string? vatCode = string.IsNullOrWhiteSpace(req.VatCode) ? null : req.VatCode.Trim();
        string? inheritedVatCode = string.IsNullOrWhiteSpace(current?.VatCode) ? null : current!.VatCode!.Trim();
        string? groupDefaultVatCode = null;
        // The group query runs only when both earlier sources are blank and a group resolved. It
        // skips deleted groups and inactive or deleted tax codes, and either case yields null so
        // the chain moves on.
        if (vatCode is null && inheritedVatCode is null && groupId.HasValue)
        {
            groupDefaultVatCode = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(
                    "SELECT tc.code\r\nFROM item_group g\r\nJOIN tax_code tc ON tc.id = g.default_vat_code_id\r\nWHERE g.id = @Id AND g.company_id = @CompanyId AND NOT g.is_deleted\r\n  AND tc.is_active AND NOT tc.is_deleted",
                    new { Id = groupId.Value, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        }
        // Example: request blank and current "X" gives "X", and the group is never queried.
        var taxCodeLabel = vatCode ?? inheritedVatCode ?? groupDefaultVatCode ?? "SR5";
        var taxCodeId = await ResolveTaxCodeAsync(conn, tx, taxCodeLabel, ct);
        // An unknown label, even the final fallback, fails the whole resolution.
        if (taxCodeId is null)
            return (null, ApiErrors.Validation($"Unknown tax code '{taxCodeLabel}'."));
        Guid? rcmCategoryId = null;
        // A blank request code leaves the category null rather than inheriting it; the lookup is
        // company-scoped on the trimmed code, while the error echoes the raw one.
        if (!string.IsNullOrWhiteSpace(req.RcmCategoryCode))
        {
            rcmCategoryId = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition(
                    "SELECT id FROM rcm_category WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                    new { CompanyId = companyId, Code = req.RcmCategoryCode.Trim() }, transaction: tx, cancellationToken: ct));
            if (rcmCategoryId is null)
                return (null, ApiErrors.Validation($"Unknown RCM category '{req.RcmCategoryCode}'."));
        }

        // taxCodeId is non-null here because of the check above.
        return (new ResolvedItemInputs(itemType, baseUomId, salesUomId, purchaseUomId, taxCodeId.Value, groupId, brandId, categoryId, rcmCategoryId), null);
    }
}
