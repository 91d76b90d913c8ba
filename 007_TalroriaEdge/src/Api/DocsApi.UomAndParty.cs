/*
 * Resolves the pieces a document needs before it is written: a line's unit of measure and its
 * conversion factor, the header party, a default branch for the acting user, and a trimmed upload
 * filename. The database lookups run on the caller's connection and transaction, so they see rows
 * the same transaction has already written. A lookup that finds nothing is not thrown; it comes
 * back as a validation result in the tuple's Error slot. Callers check Error first, because the
 * other fields then hold placeholders.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;
using Npgsql.Replication.PgOutput;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    private static async Task<(Guid UomId, decimal Factor, IResult? Error)> ResolveLineUomAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, ItemRow item, string? requestedCode,
        bool salesSide, CancellationToken ct)
    {
        // Sales documents fall back from the item's sales unit to its base unit, and purchase
        // documents from the purchase unit to the base unit.
        var defaultUomId = salesSide ? item.SalesUomId ?? item.BaseUomId : item.PurchaseUomId ?? item.BaseUomId;
        var defaultCode = salesSide ? item.SalesUomCode ?? item.BaseUomCode : item.PurchaseUomCode ?? item.BaseUomCode;
        var code = NormalizeCodeOrNull(requestedCode) ?? defaultCode;
        // The base unit always converts at factor 1, so it needs no grid row and no query.
        if (string.Equals(code, item.BaseUomCode, StringComparison.OrdinalIgnoreCase))
            return (item.BaseUomId, 1m, null);

        // The match upper-cases only the stored code, so @Code must already be upper-case. For
        // example, an item with base EA and sales unit BOX with a grid factor of 12 resolves a
        // sales line with no code to BOX and factor 12.
        var grid = await conn.QuerySingleOrDefaultAsync<UomFactorRow>(new CommandDefinition("""
            SELECT u.id AS Id, iu.factor AS Factor
            FROM item_uom iu
            JOIN uom u ON u.id = iu.uom_id
            WHERE iu.item_id = @ItemId AND UPPER(u.code) = @Code
              AND u.is_active AND NOT u.is_deleted AND NOT iu.is_deleted
            """, new { ItemId = item.Id, Code = code }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // A unit missing from the item's grid yields Guid.Empty and factor 0 alongside the error.
        return grid is null
            ? (Guid.Empty, decimal.Zero, ApiErrors.Validation($"item '{item.Code}' does not have UOM '{code}' in its unit conversion grid."))
            : (grid.Id, grid.Factor, null);
    }

    private static string? CleanFilename(string? value)
    {
        // GetFileName drops any directory part, so "a/b/report.pdf" becomes "report.pdf". A null
        // or blank input, or one ending in a separator, returns null.
        var name = Path.GetFileName(value?.Trim() ?? "");
        if (string.IsNullOrWhiteSpace(name)) return null;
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
        // partyId takes precedence. If an id is given but not found, the call fails even when
        // partyCode would have matched.
        if (partyId is { } pid)
        {
            party = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition("""
                SELECT id AS Id, kind AS Kind, type AS Type, credit_days AS CreditDays FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new { Id = pid, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (party is null) return (null, ApiErrors.Validation($"partyId '{pid}' not found in this company."));
        }
        else if (!string.IsNullOrWhiteSpace(partyCode))
        {
            // The trimmed code must match the stored code within the same company and must not be
            // soft-deleted.
            var code = partyCode.Trim();
            party = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition("""
                SELECT id AS Id, kind AS Kind, type AS Type, credit_days AS CreditDays FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted
                """, new { CompanyId = companyId, Code = code }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (party is null) return (null, ApiErrors.Validation($"partyCode '{code}' not found in this company."));
        }
        // With neither an id nor a code, an optional party returns (null, null), meaning no party
        // and no error.
        if (party is null)
            return required
                ? (null, ApiErrors.Validation($"{docType} requires a party (partyId or partyCode)."))
                : (null, null);

        // Only the opposite side's kind is rejected, so BOTH and any other kind pass.
        if (salesSide && party.Kind == "SUPPLIER")
            return (null, ApiErrors.Validation($"party is a SUPPLIER; {docType} needs a CUSTOMER (or BOTH) party."));
        if (!salesSide && party.Kind == "CUSTOMER")
            return (null, ApiErrors.Validation($"party is a CUSTOMER; {docType} needs a SUPPLIER (or BOTH) party."));
        return (party, null);
    }

    private static async Task<(Guid? BranchId, IResult? Error)> FirstBranchIdAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct, TalroriaUser? actor = null)
    {
        // The company's default branch as the sign-in token names it (MAIN first, then the lowest
        // code) among the active branches the user may access.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT b.id
            FROM branch b
            WHERE b.company_id = @CompanyId AND b.is_active AND NOT b.is_deleted
              AND (@AllBranches OR b.id = ANY(@AllowedBranchIds))
            ORDER BY (upper(b.code) = 'MAIN') DESC, b.code
            LIMIT 1
            """, new { CompanyId = companyId, AllBranches = !BranchRestricted(actor), AllowedBranchIds = AllowedBranchIds(actor) }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // No row means the company has no active branch, or none within the user's allowed
        // branches.
        return id is { } bid ? (bid, null) : (null, ApiErrors.Validation("no active branch is assigned to this user."));
    }

}
