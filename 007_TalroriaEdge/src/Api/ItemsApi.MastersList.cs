/*
 * Builds the dropdown data for the combined product form: after a POS feature check and status
 * parsing, it opens one connection and reads uoms, item groups, brands and categories under the
 * same status filter, plus tax codes, into one response.
 */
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
    private const int MaxImageBytes = 524288;

    /// <summary>
    /// Dropdown sources for the combined product form: the uoms and item masters filtered by
    /// ?status (default ALL), plus the active tax codes.
    /// </summary>
    public static async Task<IResult> MastersAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string status = null)
    {
        // Runs first, so a tenant without the POS feature gets the gate's error before any
        // database connection opens.
        var deny = ApiErrors.FeatureGate(ent, Feature.Pos); if (deny is not null) return deny;
        // A missing status falls back to ALL; an invalid one returns the parser's error, again
        // before any query.
        var (statusFilter, statusErr) = Garage.MasterActive.ParseStatus(status, "ALL"); if (statusErr is not null) return statusErr;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The filter goes in as the Status parameter for the clause fragment; active uoms sort
        // first, then by code.
        var uoms = (await conn.QueryAsync<UomDto>(new CommandDefinition(
            "SELECT id AS Id, code AS Code, name AS Name, allow_decimals AS AllowDecimals,\r\n" +
            "       decimals AS Decimals, is_active AS IsActive\r\nFROM uom\r\n" +
            "WHERE NOT is_deleted AND " + Garage.MasterActive.Clause("is_active") + "\r\n" +
            "ORDER BY is_active DESC, code", new { Status = statusFilter }, cancellationToken: ct))).AsList();
        var groups = await MasterOptionsAsync(conn, companyId, "item_group", false, ct, statusFilter);
        var brands = await MasterOptionsAsync(conn, companyId, "item_brand", false, ct, statusFilter);
        var categories = await MasterOptionsAsync(conn, companyId, "item_category", true, ct, statusFilter);
        // Ignores the status filter: only active, undeleted tax codes come back, as bare code
        // strings.
        var taxCodes = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT code FROM tax_code WHERE is_active AND NOT is_deleted ORDER BY code", cancellationToken: ct))).AsList();
        return Results.Ok(new ItemMastersDto(uoms, groups, brands, categories, taxCodes));
    }
}
