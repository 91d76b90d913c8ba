/*
 * Updates an existing unit of measure, item group, brand or category by id, then returns the saved
 * row. It checks the feature gate and the required fields, resolves the company and user from the
 * request scope, and branches on the kind. The code can never change: the stored code must equal
 * the cleaned request code, compared ordinally. Units are looked up without a company filter and
 * updated without a version check. Groups, brands and categories are limited to the caller's
 * company and can be guarded by an expected row version.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
 
using Npgsql;
using System.Security.Claims;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    public static async Task<IResult> UpdateMasterAsync(string kind, Guid id, CreateItemMasterOptionRequest req,
        IEntitlements ent, RequestScope scope, NpgsqlDataSource db, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.CORE) is { } gate) return gate;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // Bounds are inclusive, so 0 and 4 pass and 5 is rejected before any database work.
        if (req.Decimals is < 0 or > 4) return ApiErrors.Validation("decimals must be between 0 and 4.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var c = await db.OpenConnectionAsync(ct);

        // The cleaned code is only used to reject a change: for example, a stored "KG" against a
        // request that cleans to "KGS" fails the ordinal comparison below.
        var code = CleanCode(req.Code);
        // Kind is trimmed and lowercased, so " Brand " reaches the brand case.
        switch (kind.Trim().ToLowerInvariant())
        {
            case "uom":
            {
                // Units have no company filter here, unlike the other kinds, so any non-deleted
                // unit id is found.
                var existingCode = await c.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                    "SELECT code FROM uom WHERE id = @Id AND NOT is_deleted", new { Id = id }, cancellationToken: ct));
                if (existingCode is null) return ApiErrors.NotFound($"UOM {id} not found.");
                if (!string.Equals(existingCode, code, StringComparison.Ordinal))
                    return ApiErrors.Validation("unit code cannot be changed; create a new unit if the code is wrong.");

                await c.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE uom
                    SET name = @Name,
                        allow_decimals = @AllowDecimals,
                        decimals = @Decimals,
                        is_active = @IsActive,
                        updated_by = @UserId
                    WHERE id = @Id AND NOT is_deleted
                    """,
                    new { Id = id, Name = req.Name.Trim(), AllowDecimals = req.AllowDecimals, Decimals = req.Decimals,
                        IsActive = req.IsActive, UserId = userId }, cancellationToken: ct));
                // This re-read has no is_deleted filter, so it returns the row that was just
                // updated.
                var item = await c.QuerySingleAsync<UomDto>(new CommandDefinition(
                    """
                    SELECT id AS Id, code AS Code, name AS Name, allow_decimals AS AllowDecimals,
                           decimals AS Decimals, is_active AS IsActive
                    FROM uom
                    WHERE id = @Id
                    """, new { Id = id }, cancellationToken: ct));
                return Results.Ok(item);
            }
            case "group":
            case "brand":
            case "category":
            {
                // Only category gets hasGroup = true, which selects the wider update with the POS
                // fields. The fallback arm maps any other kind to nulls, which the next check
                // turns into a validation error.
                var (table, hasGroup, label) = kind.Trim().ToLowerInvariant() switch
                {
                    "group" => ("item_group", false, "group"),
                    "brand" => ("item_brand", false, "brand"),
                    "category" => ("item_category", true, "category"),
                    _ => ((string?)null, false, (string?)null),
                };
                if (table is null || label is null) return ApiErrors.Validation("kind must be uom, group, brand or category.");

                // The table name is put into the SQL text, but it can only be one of the three
                // names from the switch above.
                var existingCode = await c.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                    $"SELECT code\nFROM {table}\nWHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted", new { Id = id, CompanyId = companyId }, cancellationToken: ct));
                if (existingCode is null) return ApiErrors.NotFound($"Item {label} {id} not found.");
                if (!string.Equals(existingCode, code, StringComparison.Ordinal))
                    return ApiErrors.Validation($"{label} code cannot be changed; create a new {label} if the code is wrong.");

                // Set by whichever UPDATE runs and read by the conflict check below.
                int affected;
                if (hasGroup)
                {
                    // ExpectedRowVersion is optional: null means force-save last write wins.
                    affected = await c.ExecuteAsync(new CommandDefinition(
                        $"""
                        UPDATE {table}
                        SET name = @Name,
                            name_ar = @NameAr,
                            pos_tile_color = @PosTileColor,
                            display_order = @DisplayOrder,
                            show_in_pos = @ShowInPos,
                            is_active = @IsActive,
                            updated_by = @UserId
                        WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                          AND (@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)
                        """,
                        new
                        {
                            req.ExpectedRowVersion, Id = id, CompanyId = companyId, Name = req.Name.Trim(), req.NameAr,
                            req.PosTileColor, req.DisplayOrder, req.ShowInPos, req.IsActive, UserId = userId
                        }, cancellationToken: ct));
                }
                else
                {
                    // Brand and group updates change only the names and the active flag. The POS
                    // fields in the request are ignored here.
                    affected = await c.ExecuteAsync(new CommandDefinition(
                        $"""
                        UPDATE {table}
                        SET name = @Name,
                            name_ar = @NameAr,
                            is_active = @IsActive,
                            updated_by = @UserId
                        WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                          AND (@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)
                        """,
                        new
                        {
                            req.ExpectedRowVersion, Id = id, CompanyId = companyId, Name = req.Name.Trim(), req.NameAr,
                            req.IsActive, UserId = userId
                        }, cancellationToken: ct));
                }

                // Zero rows updated while the row exists = the WHERE clause above lost its row-version race.
                // Surface that as a conflict instead of silently returning the unchanged row.
                if (affected == 0)
                    return ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                        "This item master was changed by someone else. Reload it and try again.");

                // Only groups apply the request's default VAT code. A non-null result from the
                // helper is returned as the response, after the master row has already been
                // updated on this connection.
                if (kind.Trim().ToLowerInvariant() == "group"
                    && await ApplyGroupDefaultVatAsync(c, companyId, userId, id, req.DefaultVatCode, ct) is { } vatBad)
                    return vatBad;

                // Reloads all of the company's options of this kind and picks the one with this
                // id. Single throws if no row, or more than one row, matches.
                var item = (await MasterOptionsAsync(c, companyId, table, hasGroup, ct, "ALL")).Single(x => x.Id == id);
                return Results.Ok(item);
            }
            // An unknown kind is rejected here, after the connection is opened but before any
            // query runs.
            default:
                return ApiErrors.Validation("kind must be uom, group, brand or category.");
        }
    }
}
