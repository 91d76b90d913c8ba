/*
 * Saves one master-data row chosen by kind: a unit of measure, or an item group, brand or category
 * belonging to the caller's company. After the feature gate and input checks, it reads the stored
 * code and refuses any save whose cleaned code differs, so only names and display attributes are
 * written. Units get a direct update. The other kinds also check row_version, and groups then run
 * the VAT and POS helpers before the parent link is applied. Every path ends by reading the row
 * back and returning it.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Request body shape; a caller that sends only VatCode gets Scope "ALL", no ScopeCode and Preview
/// false.
/// </summary>
public record BulkVatCodeRequest(
    string VatCode,
    string Scope = "ALL",
    string? ScopeCode = null,
    bool OnlyStandardRated = false,
    bool Preview = false);

internal static partial class ItemsApi
{
    /// <summary>
    /// kind defaults to "category", so a caller that passes no kind updates a category; the one
    /// request type carries the fields for all four kinds and each branch reads only its own.
    /// </summary>
    public static async Task<IResult> UpdateMasterAsync(Guid id, Contracts.CreateItemMasterOptionRequest req, RequestScope scope, NpgsqlDataSource db, CancellationToken ct, IEntitlements ent, string kind = "category")
    {
        // Same gate as every item master-data write (uom/group/brand/category).
        var gated = ApiErrors.FeatureGate(ent, Feature.ItemCreate);
        if (gated is not null) return gated;

        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // Range check on the decimal places: 0 through 4 pass, while -1 or 5 are rejected before
        // any database work.
        if (req.Decimals is < 0 or > 4) return ApiErrors.Validation("decimals must be between 0 and 4.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var code = CleanCode(req.Code);
        // Normalising lets " Group " or "BRAND" pick the same branch as the lowercase keys below.
        var kindKey = kind.Trim().ToLowerInvariant();
        if (kindKey == "uom")
        {
            // A null result covers both a missing id and a soft-deleted unit, and both end as 404.
            var oldUomCode = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT code FROM uom WHERE id = @Id AND NOT is_deleted",
                new { Id = id }, cancellationToken: ct));
            if (oldUomCode is null) return ApiErrors.NotFound($"UOM {id} not found.");
            // Ordinal comparison treats a case-only difference as a change, so stored "KG" against
            // submitted "kg" is refused.
            if (!string.Equals(oldUomCode, code, StringComparison.Ordinal))
                return ApiErrors.Validation("unit code cannot be changed by saving the unit; use Change code (the pencil next to the code) so every document follows and the change is recorded.");

            // COALESCE keeps the current is_active flag when IsActive is null, so omitting it
            // never deactivates the unit.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE uom
                SET name = @Name,
                    allow_decimals = @AllowDecimals,
                    decimals = @Decimals,
                    is_active = COALESCE(@IsActive, is_active),
                    updated_by = @UserId
                WHERE id = @Id AND NOT is_deleted
                """, new
            {
                Id = id,
                Name = req.Name.Trim(),
                req.AllowDecimals,
                req.Decimals,
                req.IsActive,
                UserId = userId
            }, cancellationToken: ct));
            // Returns the fresh row so the caller sees the saved state.
            var uom = await conn.QuerySingleAsync<Contracts.UomDto>(new CommandDefinition(
                "SELECT id AS Id, code AS Code, name AS Name, allow_decimals AS AllowDecimals,\r\n       decimals AS Decimals, is_active AS IsActive\r\nFROM uom\r\nWHERE id = @Id",
                new { Id = id }, cancellationToken: ct));
            return Results.Ok(uom);
        }

        // The tuple holds (table, writes POS columns, label); only category sets the flag, and an
        // unknown kind yields nulls, which the next check turns into a validation error.
        var master = kindKey switch { "group" => ("item_group", false, "group"), "brand" => ("item_brand", false, "brand"), "category" => ("item_category", true, "category"), _ => (null, false, null) };
        if (master.Item1 == null || master.Item3 == null)
            return ApiErrors.Validation("kind must be uom, group, brand or category.");
        // Rename-in-place IS SAFE: only `name` (+ the POS attrs) is updated and the immutable
        // `code` (the identity every item/doc references) is NOT. A code change is refused here
        // and must go through the Change-code path.
        var table = master.Item1;
        // The table name is interpolated into SQL but can only be one of the three literals from
        // the switch; the company filter makes another company's row read as not found.
        var oldCode = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            $"SELECT code\r\nFROM {table}\r\nWHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (oldCode is null) return ApiErrors.NotFound($"Item {master.Item3} {id} not found.");
        if (!string.Equals(oldCode, code, StringComparison.Ordinal))
            return ApiErrors.Validation($"{master.Item3} code cannot be changed by saving the {master.Item3}; use Change code (the pencil next to the code) so every document follows and the change is recorded.");

        // Optimistic lock: when the client sends the loaded row_version, the UPDATE
        // only matches if no one changed the row since. Absent token ⇒ legacy last-writer-wins.
        var rvClause = "(@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)";
        var rv = req.ExpectedRowVersion;
        int rows;
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Categories also write the Arabic name, tile colour, display order and POS visibility;
        // groups and brands take the shorter update below.
        if (master.Item2)
        {
            rows = await conn.ExecuteAsync(new CommandDefinition($"""
                UPDATE {table}
                SET name = @Name,
                    name_ar = @NameAr,
                    pos_tile_color = @PosTileColor,
                    display_order = @DisplayOrder,
                    show_in_pos = @ShowInPos,
                    is_active = COALESCE(@IsActive, is_active),
                    updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                  AND {rvClause}
                """, new
            {
                ExpectedRowVersion = rv,
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                req.NameAr,
                req.PosTileColor,
                req.DisplayOrder,
                req.ShowInPos,
                req.IsActive,
                UserId = userId
            }, cancellationToken: ct));
        }
        else
        {
            // Groups and brands update only the name, the Arabic name and the active flag, under
            // the same company and row-version conditions.
            rows = await conn.ExecuteAsync(new CommandDefinition($"""
                UPDATE {table}
                SET name = @Name,
                    name_ar = @NameAr,
                    is_active = COALESCE(@IsActive, is_active),
                    updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                  AND {rvClause}
                """, new
            {
                ExpectedRowVersion = rv,
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                req.NameAr,
                req.IsActive,
                UserId = userId
            }, cancellationToken: ct));
        }

        // 0 rows matched ⇒ a concurrent writer changed the row → 409.
        if (rows == 0)
            return ApiErrors.Conflict("ROW_VERSION_CONFLICT", "This item master was changed by someone else. Reload it and try again.");

        // Keep the "group" kind's VAT default + POS cascade coherent on a self-rename.
        if (kindKey == "group")
        {
            // A non-null result from the VAT helper is returned as the response, and the name
            // update above is rolled back with the open transaction.
            var vatApplyResult = await ApplyGroupDefaultVatAsync(conn, companyId, userId, id, req.DefaultVatCode, ct);
            if (vatApplyResult is not null) return vatApplyResult;

            // Receives both ShowInPos and ApplyToItems, so the POS cascade works from the
            // request's own values rather than from the row just saved.
            await ApplyGroupPosAsync(conn, companyId, userId, id, req.ShowInPos, req.ApplyToItems, ct);
        }

        // Keep the generic parent_group_id coherent on a self-rename.
        var parentResult = await ApplyParentAsync(conn, companyId, userId, table, kindKey, id, req.ParentCode, ct);
        // Any non-null result from the parent step likewise becomes the response instead of the
        // reloaded row.
        if (parentResult is not null) return parentResult;
        await tx.CommitAsync(ct);

        // Reloads the option list for this table and picks this id; Single throws unless exactly
        // one entry matches.
        var row = (await MasterOptionsAsync(conn, companyId, table, master.Item2, ct)).Single(x => x.Id == id);
        return Results.Ok(row);
    }
}
