using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;
using Npgsql.Replication.PgOutput;
using Talroria.Contracts;
using Talroria.Edge.DataAccess;
using Talroria.Edge.Domain;
using Talroria.Edge.Garage;
using Talroria.Edge.Media;
using Talroria.Edge.Observability;
using Talroria.Edge.Payments;
using Talroria.Edge.Runtime;
using Talroria.Edge.Security;
using Talroria.Edge.Stock;
using static Talroria.Edge.Api.EdgeApi;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    private static async Task<(Guid UomId, decimal Factor, IResult? Error)> ResolveLineUomAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, ItemRow item, string? requestedCode,
        bool salesSide, CancellationToken ct)
    {
        // The side picks the default unit: the sales or purchase UOM, falling back to the base UOM
        // when that side has none configured.
        var defaultUomId = salesSide ? item.SalesUomId ?? item.BaseUomId : item.PurchaseUomId ?? item.BaseUomId;
        var defaultCode = salesSide ? item.SalesUomCode ?? item.BaseUomCode : item.PurchaseUomCode ?? item.BaseUomCode;
        var code = NormalizeCodeOrNull(requestedCode) ?? defaultCode;
        // The base unit never needs a grid row; its factor is fixed at 1, so an item whose grid
        // lacks its own base code still resolves.
        if (string.Equals(code, item.BaseUomCode, StringComparison.OrdinalIgnoreCase))
            return (item.BaseUomId, 1m, null);

        // The code is matched against UPPER(u.code), so the normalized code is expected to be
        // upper case for any non-base unit to be found.
        var grid = await conn.QuerySingleOrDefaultAsync<UomFactorRow>(new CommandDefinition("""
            SELECT u.id AS Id, iu.factor AS Factor
            FROM item_uom iu
            JOIN uom u ON u.id = iu.uom_id
            WHERE iu.item_id = @ItemId AND UPPER(u.code) = @Code
              AND u.is_active AND NOT u.is_deleted AND NOT iu.is_deleted
            """, new { ItemId = item.Id, Code = code }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // On failure the id is Guid.Empty and the factor zero; callers must check Error before
        // using either value.
        return grid is null
            ? (Guid.Empty, decimal.Zero, ApiErrors.Validation($"item '{item.Code}' does not have UOM '{code}' in its unit conversion grid."))
            : (grid.Id, grid.Factor, null);
    }

    /// <summary>
    /// A missing or deleted garage.company setting, or a missing flag, reads as false, meaning the
    /// company is treated as VAT registered.
    /// </summary>
    private static async Task<bool> NotVatRegisteredAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT COALESCE((SELECT value->>'notVatRegistered' = 'true' FROM app_setting
                 WHERE company_id = @CompanyId AND key = 'garage.company' AND NOT is_deleted), false)
            """, new { CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

    /// <summary>Seeded out-of-scope code (Service 7.9 illustrative-service fallback).</summary>
    private static async Task<(Guid Id, string Kind)?> OutOfScopeTaxAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<TaxRateRow>(new CommandDefinition("""
            SELECT id AS Id, rate AS Rate, kind AS Kind FROM tax_code
            WHERE UPPER(code) = 'OOS' AND is_active AND NOT is_deleted
            """, null, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Null when no active OOS code exists, so callers must handle a company without the seeded
        // code.
        return row is null ? null : (row.Id, row.Kind);
    }

    private static async Task<(Guid Id, decimal Rate, string Kind, IResult? Error)> ResolveLineTaxAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string? requestedCode, ItemRow item, CancellationToken ct)
    {
        // A blank code means the item's own VAT code, rate and kind are used without a lookup.
        var requested = string.IsNullOrWhiteSpace(requestedCode) ? null : requestedCode.Trim().ToUpperInvariant();
        if (requested is null) return (item.VatCodeId, item.TaxRate, item.VatKind, null);

        var row = await conn.QuerySingleOrDefaultAsync<TaxRateRow>(new CommandDefinition("""
            SELECT id AS Id, rate AS Rate, kind AS Kind
            FROM tax_code
            WHERE UPPER(code) = @Code AND is_active AND NOT is_deleted
            """, new { Code = requested }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // The error quotes the trimmed request as typed, not the upper-cased form used for the
        // lookup.
        return row is null
            ? (Guid.Empty, decimal.Zero, "", ApiErrors.Validation($"taxCode '{requestedCode!.Trim()}' is not active."))
            : (row.Id, row.Rate, row.Kind, null);
    }

    private static async Task<ResolvedRcm> ResolveLineRcmCategoryAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? requestedCode,
        Guid? itemCategoryId, int lineNo, CancellationToken ct)
    {
        var code = string.IsNullOrWhiteSpace(requestedCode) ? null : requestedCode.Trim().ToUpperInvariant();
        // An explicit code takes priority over the item category. With no code and no category, no
        // query runs and the line fails as missing its RCM category.
        var row = code is null
            ? (itemCategoryId is null ? null : await conn.QuerySingleOrDefaultAsync<RcmCategoryRow>(new CommandDefinition("""
                SELECT id AS Id, code AS Code, statement_en AS StatementEn, statement_ar AS StatementAr
                FROM rcm_category
                WHERE company_id = @CompanyId AND id = @Id AND is_active AND NOT is_deleted
                """, new { CompanyId = companyId, Id = itemCategoryId.Value }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            : await conn.QuerySingleOrDefaultAsync<RcmCategoryRow>(new CommandDefinition("""
                SELECT id AS Id, code AS Code, statement_en AS StatementEn, statement_ar AS StatementAr
                FROM rcm_category
                WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
                """, new { CompanyId = companyId, Code = code }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // The message uses a zero-based index, so lineNo is expected to be one-based; for example
        // lineNo 3 reports lines[2].
        return row is null
            ? new ResolvedRcm(null, null, null, ApiErrors.Validation($"lines[{lineNo - 1}].rcmCategoryCode is required for RCM tax lines."))
            : new ResolvedRcm(row.Id, row.StatementEn, row.StatementAr, null);
    }

    private static async Task<(Guid WarehouseId, Guid? RackId, IResult? Error)> ResolveLineLocationAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        string? warehouseCode, string? rackCode, Guid headerWarehouseId,
        TalroriaUser? actor, CancellationToken ct)
    {
        // The header warehouse applies unless the line names its own.
        var warehouseId = headerWarehouseId;
        // Revision 10: an explicitly named warehouse must lie inside the user's
        // assigned branches (master-data locations are company-wide — reference data).
        var whCode = NormalizeCodeOrNull(warehouseCode);
        if (whCode is not null)
        {
            var resolved = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id
                FROM warehouse w
                WHERE w.company_id = @CompanyId AND UPPER(w.code) = @Code
                  AND w.is_active AND NOT w.is_deleted
                  AND (@AllBranches OR w.branch_id = ANY(@AllowedBranchIds))
                """, new { CompanyId = companyId, Code = whCode, AllBranches = !BranchRestricted(actor), AllowedBranchIds = AllowedBranchIds(actor) }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // A warehouse outside the user's branches reports the same not-found error as one that
            // does not exist.
            if (resolved is null) return (Guid.Empty, null, ApiErrors.Validation($"warehouseCode '{warehouseCode!.Trim()}' not found."));
            warehouseId = resolved.Value;
        }
        else if (BranchRestricted(actor))
        {
            // Header warehouse left to the caller's first branch — it must lie
            // inside the caller's assigned branches.
            var permitted = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
                SELECT EXISTS (
                  SELECT 1
                  FROM warehouse w
                  WHERE w.id = @WarehouseId AND w.company_id = @CompanyId
                    AND w.is_active AND NOT w.is_deleted
                    AND w.branch_id = ANY(@AllowedBranchIds)
                )
                """, new { CompanyId = companyId, WarehouseId = warehouseId, AllowedBranchIds = AllowedBranchIds(actor) }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Falling back to the header warehouse is a permission failure (403) rather than a
            // validation error, because the caller supplied no code that could be wrong.
            if (!permitted) return (Guid.Empty, null, Results.Json(
                new ApiError("PERMISSION_DENIED", "This user is not assigned to the selected warehouse branch."), statusCode: StatusCodes.Status403Forbidden));
        }
        // Racks are looked up only inside the warehouse resolved above, so a rack code from
        // another warehouse is rejected.
        var rackCodeNorm = NormalizeCodeOrNull(rackCode);
        if (rackCodeNorm is null) return (warehouseId, null, null);
        var rackId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id
            FROM rack
            WHERE warehouse_id = @WarehouseId AND UPPER(code) = @Code
              AND is_active AND NOT is_deleted
            """, new { WarehouseId = warehouseId, Code = rackCodeNorm }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rackId is null
            ? (Guid.Empty, null, ApiErrors.Validation($"rackCode '{rackCode!.Trim()}' was not found in the selected warehouse."))
            : (warehouseId, rackId, null);
    }

    /// <summary>
    /// This read takes no transaction. IsGarageDoc is true for JC and AWV documents, and for SI
    /// documents linked to a vehicle or flagged garageQuick in extra.
    /// </summary>
    private static Task<DocChildSurfaceRow?> LoadDocForChildSurfaceAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<DocChildSurfaceRow>(new CommandDefinition("""
            SELECT id AS Id, doc_type AS Type, branch_id AS BranchId, status AS Status,
                   (doc_type IN ('JC', 'AWV') OR (doc_type = 'SI' AND (garage_vehicle_id IS NOT NULL OR extra @> '{"garageQuick": true}'::jsonb))) AS IsGarageDoc
            FROM doc
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    private static string? CleanFilename(string? value)
    {
        // Path.GetFileName drops any directory part, so only the final name segment is kept.
        var name = Path.GetFileName(value?.Trim() ?? "");
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Names are cut to 180 characters; longer names are truncated, not rejected.
        return name.Length <= 180 ? name : name[..180];
    }

    /// <summary>
    /// Resolves the header party: partyId wins, then partyCode, then (when required by the caller)
    /// a structured Validation error. The returned party's Kind must be compatible with the
    /// document's side (sales SUPPLIER → error; purchase CUSTOMER → error, BOTH always ok).
    /// </summary>
    private static async Task<(PartyRow? Party, IResult? Error)> ResolvePartyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? partyId, string? partyCode,
        bool required, bool salesSide, string docType, CancellationToken ct)
    {
        PartyRow? party = null;
        // partyId wins over partyCode; a given but unknown id fails even if a valid code is also
        // sent.
        if (partyId is { } pid)
        {
            party = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition("""
                SELECT id AS Id, kind AS Kind, type AS Type, credit_days AS CreditDays FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new { Id = pid, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (party is null) return (null, ApiErrors.Validation($"partyId '{pid}' not found in this company."));
        }
        else if (!string.IsNullOrWhiteSpace(partyCode))
        {
            // The code is matched exactly after trimming, with no case folding, unlike the UOM,
            // tax and warehouse lookups.
            var code = partyCode.Trim();
            party = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition("""
                SELECT id AS Id, kind AS Kind, type AS Type, credit_days AS CreditDays FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted
                """, new { CompanyId = companyId, Code = code }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (party is null) return (null, ApiErrors.Validation($"partyCode '{code}' not found in this company."));
        }
        // An optional party may be absent, and then no kind check runs.
        if (party is null)
            return required
                ? (null, ApiErrors.Validation($"{docType} requires a party (partyId or partyCode)."))
                : (null, null);

        // BOTH and any other kind pass both side checks; only the opposite single side is
        // rejected.
        if (salesSide && party.Kind == "SUPPLIER")
            return (null, ApiErrors.Validation($"party is a SUPPLIER; {docType} needs a CUSTOMER (or BOTH) party."));
        if (!salesSide && party.Kind == "CUSTOMER")
            return (null, ApiErrors.Validation($"party is a CUSTOMER; {docType} needs a SUPPLIER (or BOTH) party."));
        return (party, null);
    }

    private static async Task<IResult?> ValidateRefDocAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid refDocId, CancellationToken ct)
    {
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = refDocId, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Only existence in the same company is checked, not the referenced document's type or
        // status.
        return exists ? null : ApiErrors.Validation($"refDocId '{refDocId}' not found in this company.");
    }

    private static async Task<(Guid? BranchId, IResult? Error)> FirstBranchIdAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct, TalroriaUser? actor = null)
    {
        // ORDER BY code makes the choice deterministic: the lowest-coded active branch the user
        // may access.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT b.id
            FROM branch b
            WHERE b.company_id = @CompanyId AND b.is_active AND NOT b.is_deleted
              AND (@AllBranches OR b.id = ANY(@AllowedBranchIds))
            ORDER BY b.code
            LIMIT 1
            """, new { CompanyId = companyId, AllBranches = !BranchRestricted(actor), AllowedBranchIds = AllowedBranchIds(actor) }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // When the user has no accessible active branch, including an empty allowed list, this is
        // a validation error, not a null branch.
        return id is { } bid ? (bid, null) : (null, ApiErrors.Validation("no active branch is assigned to this user."));
    }

    private static async Task<decimal> DefaultDocRateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? priceListId,
        ItemRow item, Guid uomId, decimal qty, bool salesSide, string docCurrency, CancellationToken ct)
    {
        // A matching row on the given price list returns before any fallback, so a list rate beats
        // the default SALES list even when the list's currency differs from the document currency.
        // A null rate from that list falls through to the side-based default below.
        if (priceListId is { } plid)
        {
            // The warehouse's price list wins. Its currency is that list's own
            // (row currency == list currency, Contract 8).
            var rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition("""
                SELECT r.rate
                FROM price_list_rate r
                WHERE r.price_list_id = @PriceListId AND r.item_id = @ItemId AND NOT r.is_deleted
                  AND (r.uom_id IS NULL OR r.uom_id = @UomId)
                  AND (r.valid_from IS NULL OR r.valid_from <= talroria_local_today())
                  AND r.min_qty <= @Qty
                ORDER BY CASE WHEN r.uom_id = @UomId THEN 0 ELSE 1 END,
                         r.min_qty DESC, r.valid_from DESC NULLS LAST
                LIMIT 1
                """, new { PriceListId = plid, ItemId = item.Id, UomId = uomId, Qty = qty }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (rate is not null) return rate.Value;
        }
        // Service 10.6: a sales line with no price-list match resolves from the
        // default SALES price list in the document currency; the standard cost stays
        // the final fallback (and is all a purchase line ever uses).
        return salesSide
            ? await DefaultSalesRateAsync(conn, tx, companyId, item, uomId, qty, docCurrency, ct)
            : MoneyMath.Round4(item.StandardCost);
    }

    /// <summary>Default SALES list rows in the document currency, factor-scaled, else standard cost.</summary>
    private static async Task<decimal> DefaultSalesRateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, ItemRow item, Guid uomId,
        decimal qty, string docCurrency, CancellationToken ct)
    {
        // Only a default, active SALES list whose upper-cased currency equals docCurrency is
        // considered. The comparison is against UPPER(pl.currency), so docCurrency must already be
        // upper case or no row can match and the standard cost is used.
        var rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition("""
            SELECT r.rate
            FROM price_list_rate r
            JOIN price_list pl ON pl.id = r.price_list_id
            WHERE pl.company_id = @CompanyId AND pl.kind = 'SALES' AND pl.is_default
              AND pl.is_active AND NOT pl.is_deleted AND UPPER(pl.currency) = @DocCurrency
              AND r.item_id = @ItemId AND NOT r.is_deleted
              AND (r.uom_id IS NULL OR r.uom_id = @UomId)
              AND (r.valid_from IS NULL OR r.valid_from <= talroria_local_today())
              AND r.min_qty <= @Qty
            ORDER BY CASE WHEN r.uom_id = @UomId THEN 0 ELSE 1 END,
                     r.min_qty DESC, r.valid_from DESC NULLS LAST
            LIMIT 1
            """, new { CompanyId = companyId, ItemId = item.Id, UomId = uomId, Qty = qty, DocCurrency = docCurrency }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // When no default-list row qualifies, the item's standard cost is rounded to four places,
        // the same fallback a purchase line always uses.
        return rate ?? MoneyMath.Round4(item.StandardCost);
    }

}
