/*
 * Looks up and checks the values on a business document and its lines, each against the company's
 * live records inside the caller's connection and transaction. Each resolver gives back either the
 * resolved ids with their factors, rates or texts, or an IResult error the caller can return as
 * is. Most lookups accept inactive rows only when the session setting talroria.allow_inactive is
 * 'ALL', and they never accept deleted rows. Warehouse checks use the actor's branch permissions.
 * The small string helpers trim and normalise the codes, references, serial numbers and filenames
 * that these lookups and the stored document use.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    private static async Task<(Guid? Id, IResult? Error)> ResolveLineDiscountRuleAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? ruleId, string? ruleCode, int lineNo, CancellationToken ct)
    {
        // The rule can be picked by id, by code or by both. When both are given, one row must
        // match both. With neither given, there is no rule and no error.
        var code = NormalizeCodeOrNull(ruleCode);
        if (!ruleId.HasValue && code is null) return (null, null);

        const string sql = """
            SELECT id AS Id, code AS Code
            FROM discount_rule
            WHERE company_id = @CompanyId
              AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
              AND (@Id IS NULL OR id = @Id)
              AND (@Code IS NULL OR code = @Code)
            ORDER BY code
            LIMIT 1
            """;
        // ORDER BY code with LIMIT 1 caps the result at one row, so the single-row read cannot
        // fail on duplicates.
        var row = await conn.QuerySingleOrDefaultAsync<CodeIdRow>(
            new CommandDefinition(sql, new { CompanyId = companyId, Id = ruleId, Code = code }, tx, cancellationToken: ct));
        if (row is null)
            return (null, ApiErrors.Validation($"lines[{lineNo - 1}].discountRule '{(ruleId.HasValue ? ruleId.ToString() : code)}' is not active."));
        return (row.Id, null);
    }

    private static void AddExtra(Dictionary<string, object?> extra, string key, string? value)
    {
        // A blank value leaves any existing entry for the key untouched. A non-blank value
        // overwrites it, trimmed.
        if (!string.IsNullOrWhiteSpace(value)) extra[key] = value.Trim();
    }

    private static string? NormalizeCodeOrNull(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Every character that is not a letter or digit becomes a hyphen. Example: "  ab/c  d "
        // trims to "ab/c  d", upper-cases and maps to "AB-C--D", then the loop below turns it into
        // "AB-C-D".
        var chars = value.Trim().ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray();
        // Hyphens at either end are trimmed before collapsing. A value made only of symbols, such
        // as "//", ends up empty and returns null.
        var cleaned = new string(chars).Trim('-');
        while (cleaned.Contains("--", StringComparison.Ordinal))
            cleaned = cleaned.Replace("--", "-", StringComparison.Ordinal);
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string? RefText(string? docNo, string? date)
    {
        if (string.IsNullOrWhiteSpace(docNo)) return null;
        // Only the first ten characters of the date are kept, so any time part of a longer value
        // is cut off. A missing date gives the bare document number.
        return string.IsNullOrWhiteSpace(date) ? docNo : $"{docNo} ({date[..Math.Min(10, date.Length)]})";
    }

    private static List<string> NormalizeSerialNos(IEnumerable<string?>? values) =>
        values?.Select(v => v?.Trim()).Where(v => !string.IsNullOrWhiteSpace(v)).Cast<string>().ToList() ?? new List<string>();

    private static Task<bool> NotVatRegisteredAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(
            new CommandDefinition("""
                  SELECT COALESCE((SELECT value->>'notVatRegistered' = 'true' FROM app_setting
                                   WHERE company_id = @CompanyId AND key = 'garage.company' AND NOT is_deleted), false)
                  """,
                new { CompanyId = companyId }, tx, cancellationToken: ct));

    private static async Task<(Guid Id, string Kind)?> OutOfScopeTaxAsync(NpgsqlConnection conn, NpgsqlTransaction tx, CancellationToken ct)
    {
        // Unlike the other lookups, this one requires is_active and ignores the allow_inactive
        // setting. The rate it selects is not passed on to the caller.
        const string sql = """
            SELECT id AS Id, rate AS Rate, kind AS Kind FROM tax_code
            WHERE UPPER(code) = 'OOS' AND is_active AND NOT is_deleted
            """;
        var row = await conn.QuerySingleOrDefaultAsync<TaxRateRow>(
            new CommandDefinition(sql, transaction: tx, cancellationToken: ct));
        return row is null ? null : (row.Id, row.Kind);
    }

    private static async Task<(Guid TaxCodeId, decimal Rate, string Kind, IResult? Error)> ResolveLineTaxAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string? requestedCode, ItemRow item, CancellationToken ct)
    {
        // The code is only trimmed and upper-cased, not put through NormalizeCodeOrNull, so
        // punctuation is kept: "std " becomes "STD", while "a/b" stays "A/B".
        var code = string.IsNullOrWhiteSpace(requestedCode) ? null : requestedCode.Trim().ToUpperInvariant();
        // Without a requested code, the item's own VAT code, rate and kind apply, and no query
        // runs.
        if (code is null) return (item.VatCodeId, item.TaxRate, item.VatKind, null);

        const string sql = """
            SELECT id AS Id, rate AS Rate, kind AS Kind
            FROM tax_code
            WHERE UPPER(code) = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
            """;
        var row = await conn.QuerySingleOrDefaultAsync<TaxRateRow>(
            new CommandDefinition(sql, new { Code = code }, tx, cancellationToken: ct));
        if (row is null)
            return (Guid.Empty, 0m, "", ApiErrors.Validation($"taxCode '{requestedCode!.Trim()}' is not active."));
        return (row.Id, row.Rate, row.Kind, null);
    }

    private static async Task<ResolvedRcm> ResolveLineRcmCategoryAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? requestedCode, Guid? itemCategoryId, int lineNo, CancellationToken ct)
    {
        // An explicit code takes precedence. Without one, the item's category id is used. With
        // neither, the row stays null and the required-category error below is returned.
        var code = string.IsNullOrWhiteSpace(requestedCode) ? null : requestedCode.Trim().ToUpperInvariant();
        var row = code is null
            ? itemCategoryId is null
                ? null
                : await conn.QuerySingleOrDefaultAsync<RcmCategoryRow>(
                    new CommandDefinition("""
                        SELECT id AS Id, code AS Code, statement_en AS StatementEn, statement_ar AS StatementAr
                        FROM rcm_category
                        WHERE company_id = @CompanyId AND id = @Id AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
                        """,
                        new { CompanyId = companyId, Id = itemCategoryId }, tx, cancellationToken: ct))
            : await conn.QuerySingleOrDefaultAsync<RcmCategoryRow>(
                new CommandDefinition("""
                    SELECT id AS Id, code AS Code, statement_en AS StatementEn, statement_ar AS StatementAr
                    FROM rcm_category
                    WHERE company_id = @CompanyId AND code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
                    """,
                    new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));
        // The same message is used whether the category was never given or the given one matched
        // no live row.
        if (row is null)
            return new ResolvedRcm(null, null, null, ApiErrors.Validation($"lines[{lineNo - 1}].rcmCategoryCode is required for RCM tax lines."));
        return new ResolvedRcm(row.Id, row.StatementEn, row.StatementAr, null);
    }

    private static async Task<(Guid WarehouseId, Guid? RackId, IResult? Error)> ResolveLineLocationAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? warehouseCode, string? rackCode, Guid headerWarehouseId, TalroriaUser actor, CancellationToken ct)
    {
        var whCode = NormalizeCodeOrNull(warehouseCode);
        // The header warehouse is the default, and a line-level code replaces it.
        var warehouseId = headerWarehouseId;

        if (whCode is not null)
        {
            // For a branch-restricted actor, a warehouse in another branch is simply not matched.
            // It is therefore reported as not found rather than as forbidden.
            var resolved = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition("""
                    SELECT id
                    FROM warehouse w
                    WHERE w.company_id = @CompanyId AND UPPER(w.code) = @Code
                      AND (w.is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT w.is_deleted
                      AND (@AllBranches OR w.branch_id = ANY(@AllowedBranchIds))
                    """, new { CompanyId = companyId, Code = whCode, AllBranches = !BranchRestricted(actor), AllowedBranchIds = AllowedBranchIds(actor) }, tx, cancellationToken: ct));
            if (resolved is null)
                return (Guid.Empty, null, ApiErrors.Validation($"warehouseCode '{warehouseCode!.Trim()}' not found."));
            warehouseId = resolved.Value;
        }
        else if (BranchRestricted(actor))
        {
            // With no line code, only restricted actors have the header warehouse re-checked
            // against their branches. For unrestricted actors it is used without a query here.
            var allowed = await conn.ExecuteScalarAsync<bool>(
                new CommandDefinition("""
                    SELECT EXISTS (
                      SELECT 1
                      FROM warehouse w
                      WHERE w.id = @WarehouseId AND w.company_id = @CompanyId
                        AND (w.is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT w.is_deleted
                        AND w.branch_id = ANY(@AllowedBranchIds)
                    )
                    """, new { CompanyId = companyId, WarehouseId = warehouseId, AllowedBranchIds = AllowedBranchIds(actor) }, tx, cancellationToken: ct));
            // Unlike the validation errors, a branch mismatch is answered with a 403
            // PERMISSION_DENIED body.
            if (!allowed)
                return (Guid.Empty, null, Results.Json(new ApiError("PERMISSION_DENIED", "This user is not assigned to the selected warehouse branch."), statusCode: StatusCodes.Status403Forbidden));
        }

        var rack = NormalizeCodeOrNull(rackCode);
        if (rack is null) return (warehouseId, null, null);

        // The rack must belong to the warehouse chosen above, so a line-level warehouse code
        // changes where the rack is searched.
        var rackId = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition("""
                SELECT id
                FROM rack
                WHERE warehouse_id = @WarehouseId AND UPPER(code) = @Code
                  AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
                """, new { WarehouseId = warehouseId, Code = rack }, tx, cancellationToken: ct));
        // On a missing rack the warehouse id is also returned as Guid.Empty, so callers must check
        // Error first.
        return rackId is null
            ? (Guid.Empty, null, ApiErrors.Validation($"rackCode '{rackCode!.Trim()}' was not found in the selected warehouse."))
            : (warehouseId, rackId, null);
    }

    private static Task<DocChildSurfaceRow?> LoadDocForChildSurfaceAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<DocChildSurfaceRow>(
            new CommandDefinition("""
                SELECT id AS Id, doc_type AS Type, branch_id AS BranchId, status AS Status,
                       (doc_type IN ('JC', 'AWV') OR (doc_type = 'SI' AND (garage_vehicle_id IS NOT NULL OR extra @> '{"garageQuick": true}'::jsonb))) AS IsGarageDoc
                FROM doc
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    // Confirm refDocId points at a live doc in the same company.
    private static async Task<IResult?> ValidateRefDocAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid refDocId, CancellationToken ct)
    {
        // Only existence within the same company and not deleted is checked here. The referenced
        // document's type and status are not checked.
        var exists = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
                new { Id = refDocId, CompanyId = companyId }, tx, cancellationToken: ct));
        return exists ? null : ApiErrors.Validation($"refDocId '{refDocId}' not found in this company.");
    }
}
