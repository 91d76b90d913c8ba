/*
 * Creates one item master of the requested kind and returns it as 201 Created. After the feature
 * gate and input checks, units of measure take their own path: they are not tied to a company, an
 * existing unit matching the code or name is reused, and otherwise a code is issued before the
 * unit is resolved or created. Groups, brands and categories belong to the caller's company. A
 * named parent must already exist, and an existing match by code or name skips code issuance.
 * Groups then get default tax and, only when newly created, POS settings, and the parent link is
 * applied last.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    internal static async Task<IResult> CreateMasterAsync(
        IEntitlements ent,
        CreateItemMasterOptionRequest req,
        RequestScope scope,
        CancellationToken ct,
        NpgsqlDataSource db,
        string kind,
        HttpContext http)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.ItemTree);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("name is required.");
        // Only values outside 0 to 4 are rejected, so 5 fails and 2 passes.
        if (req.Decimals is < 0 or > 4)
            return ApiErrors.Validation("decimals must be between 0 and 4.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The kind is normalised so that " Group " or "GROUP" both select the group path below.
        var k = kind.Trim().ToLowerInvariant();

        if (k == "uom")
        {
            // UoM masters are company-free. If a manual code collides with an existing
            // master, reuse that master instead of creating another UoM row.
            var manual = string.IsNullOrWhiteSpace(req.Code) ? req.Name : req.Code;
            manual = manual.Trim();
            // A unit counts as existing when its code matches the cleaned manual value or its name
            // matches the raw text ignoring case, so a request named "Kg" with no code finds a
            // unit named "kg".
            var manualExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
                SELECT EXISTS (SELECT 1 FROM uom WHERE NOT is_deleted AND (upper(code) = @Code OR lower(name) = lower(@Text)))
                """,
                new { Code = CleanCode(manual), Text = manual }, cancellationToken: ct));
            // When a unit already exists, no code is issued and this keeps the request's code,
            // which may be blank; the call below then falls back to the trimmed manual text.
            var uomCode = req.Code;
            if (!manualExists)
            {
                var master = await MasterCodes.ResolveStandaloneAsync(conn, companyId, null,
                    "UNIT", req.Code, userId, MasterCodes.IsImport(http), ct);
                if (master.Error is not null) return master.Error;
                uomCode = master.Code;
            }

            var uomId = await ResolveOrCreateUomAsync(conn, null,
                string.IsNullOrWhiteSpace(uomCode) ? manual : uomCode,
                req.Name, req.AllowDecimals, req.Decimals, userId, ct,
                isActive: req.IsActive);

            // The unit is read back by id so the response shows the stored row, whether it was
            // created or reused.
            var created = await conn.QuerySingleAsync<UomDto>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name, allow_decimals AS AllowDecimals,
                       decimals AS Decimals, is_active AS IsActive
                FROM uom WHERE id = @Id
                """, new { Id = uomId }, cancellationToken: ct));
            return Results.Created($"/api/v1/items/masters/uom/{uomId}", created);
        }

        // Each tuple holds the table, the code type and whether the kind is a category. Only
        // categories pass a POS tile colour further down, and unknown kinds map to an empty table,
        // which is rejected next.
        var meta = k switch
        {
            "group" => ("item_group", "GRP", false),
            "brand" => ("item_brand", "BRD", false),
            "category" => ("item_category", "CAT", true),
            _ => ("", "", false),
        };
        if (meta.Item1.Length == 0)
            return ApiErrors.Validation("kind must be uom, group, brand or category.");

        var (table, type, isCategory) = meta;
        // The default arm is reached only for item_category, because the empty table has already
        // returned.
        var masterType = table switch
        {
            "item_group" => "ITEM_GROUP",
            "item_brand" => "ITEM_BRAND",
            _ => "ITEM_CATEGORY",
        };

        // Brands skip this check. A parent is found by code or by name, ignoring case, within the
        // caller's company only.
        if (!string.IsNullOrWhiteSpace(req.ParentCode) && (k == "group" || k == "category"))
        {
            var parentExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                $"""
                SELECT EXISTS (SELECT 1 FROM {table}
                               WHERE company_id = @CompanyId AND NOT is_deleted
                                 AND (upper(code) = upper(@Key) OR lower(name) = lower(@Key)))
                """, new { CompanyId = companyId, Key = req.ParentCode.Trim() }, cancellationToken: ct));
            if (!parentExists)
                return ApiErrors.Validation($"Parent {k} '{req.ParentCode.Trim()}' was not found. Create it first, or import parents before their children.");
        }

        // When a master with this code or name already exists, resolvedCode stays null, so no new
        // code is issued and the request's own code is passed on.
        var reuseNameOrCode = (string.IsNullOrWhiteSpace(req.Code) ? req.Name : req.Code).Trim();
        var existingId = await FindCompanyMasterAsync(conn, null,
            companyId, table, CleanCode(reuseNameOrCode), reuseNameOrCode, ct);

        string? resolvedCode = null;
        if (existingId is null)
        {
            var master = await MasterCodes.ResolveStandaloneAsync(conn, companyId, null,
                masterType, req.Code, userId, MasterCodes.IsImport(http), ct);
            if (master.Error is not null) return master.Error;
            resolvedCode = master.Code;
        }

        await using var tx = await conn.BeginTransactionAsync(ct);
        var id = await ResolveOrCreateCompanyMasterAsync(conn, tx,
            companyId, userId,
            table, type, resolvedCode ?? req.Code, req.Name, req.NameAr,
            isCategory ? req.PosTileColor : null, req.DisplayOrder, req.ShowInPos, ct,
            isActive: req.IsActive, presetCode: resolvedCode);

        if (k == "group")
        {
            // Default VAT is applied even when an existing master was reused, and any error result
            // stops the request and rolls back the uncommitted group row.
            var vat = await ApplyGroupDefaultVatAsync(conn, companyId, userId, id!,
                req.DefaultVatCode, ct);
            if (vat is not null) return vat;
        }
        await tx.CommitAsync(ct);

        // POS toggles only belong to a master the caller created. An
        // idempotent replay returns the existing row and must not flip
        // someone else's setting or bulk-update its items.
        if (k == "group" && existingId is null)
            await ApplyGroupPosAsync(conn, companyId, userId, id!,
                req.ShowInPos, req.ApplyToItems, ct);

        // The browser creates a parent and then immediately attaches the new
        // inline child to it before anything has refetched. Re-parenting must
        // not depend on a follow-up save or a page reload already having
        // happened.
        if (id.HasValue)
        {
            // Any error result from the parent step is returned in place of the created record.
            var parent = await ApplyParentAsync(conn, companyId, userId, table, k, id.Value,
                req.ParentCode, ct);
            if (parent is not null) return parent;
        }

        var opts = await MasterOptionsAsync(conn, companyId, table, isCategory, ct);
        // Single requires the options list to hold exactly one entry with the resolved id.
        var one = opts.Single(o => o.Id == id);
        return Results.Created($"/api/v1/items/masters/{k}/{id}", one);
    }
}
