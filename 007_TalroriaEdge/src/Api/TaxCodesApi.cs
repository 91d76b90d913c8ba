/*
 * Serves the list, create and update endpoints for VAT tax codes, using Dapper over Npgsql. Each
 * handler checks the VatReturns feature gate first, then validates input. It then resolves the
 * caller's company, and the user as well for writes, and runs its SQL on one connection opened for
 * the request. Create and update share Validate and ResolvePostingAccountAsync, and both answer
 * with a row read back through the same SelectTaxCodes projection the list uses. Update guards
 * against concurrent edits with an optional row version, and the code itself is set only on
 * create.
 */
using System.Runtime.CompilerServices;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using static Talroria.Edge.Api.Garage.MasterActive;

namespace Talroria.Edge.Api;

/// <summary>
/// VAT master-data CRUD — <c>/api/v1/tax-codes</c>, the backend behind the
/// shell's VAT management page. The <c>code</c> is create-only; a tax code is
/// disabled through <c>isActive</c>. Feature-gated behind <see cref="Feature.VatReturns"/>.
/// </summary>
internal static class TaxCodesApi
{
    /// <summary>The tax-code kinds a code may have.</summary>
    private static readonly string[] Kinds = ["SR", "ZR", "EX", "RCM", "OOS"];

    /// <summary>The listable projection — the posting-account names joined in so
    /// the management grid shows "2300 — Raw VAT Payable" without an extra fetch.</summary>
    private const string SelectTaxCodes = """
        SELECT t.id AS Id,
               t.code AS Code,
               t.name AS Name,
               t.name_ar AS NameAr,
               t.rate AS Rate,
               t.kind AS Kind,
               oa.code AS OutputAccountCode,
               oa.name AS OutputAccountName,
               ia.code AS InputAccountCode,
               ia.name AS InputAccountName,
               t.vat_box_sale AS VatBoxSale,
               t.vat_box_purchase AS VatBoxPurchase,
               t.is_active AS IsActive,
               t.row_version AS RowVersion
        FROM tax_code t
        LEFT JOIN account oa ON oa.id = t.output_account AND oa.company_id = @CompanyId AND NOT oa.is_deleted
        LEFT JOIN account ia ON ia.id = t.input_account AND ia.company_id = @CompanyId AND NOT ia.is_deleted
        WHERE NOT t.is_deleted
          AND (
            t.code IN ('SR5', 'ZR', 'EX', 'RCM', 'OOS')
            OR oa.id IS NOT NULL
            OR ia.id IS NOT NULL
            OR EXISTS (
              SELECT 1 FROM item i
              WHERE i.company_id = @CompanyId AND i.vat_code_id = t.id AND NOT i.is_deleted
            )
            OR EXISTS (
              SELECT 1
              FROM doc_line l
              JOIN doc d ON d.id = l.doc_id
              WHERE d.company_id = @CompanyId AND l.tax_code_id = t.id AND NOT l.is_deleted
            )
            OR EXISTS (
              SELECT 1 FROM vat_entry v
              WHERE v.company_id = @CompanyId AND v.tax_code_id = t.id AND NOT v.is_deleted
            )
            OR EXISTS (
              SELECT 1 FROM user_role ur
              WHERE ur.company_id = @CompanyId AND ur.user_id = t.updated_by AND NOT ur.is_deleted
            )
          )
        """;

    // ── LIST ────────────────────────────────────────────────────────────────

    public static async Task<IResult> ListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? status = null)
    {
        // The feature gate runs before anything else, so a tenant without VAT returns gets the
        // gate result with no status parsing and no database access.
        var gate = ApiErrors.FeatureGate(ent, Feature.VatReturns);
        if (gate is not null) return gate;
        // ParseStatus gets the raw query value with "ALL" as its second argument, and any parse
        // error is returned before the company is resolved.
        var (statusFilter, statusError) = ParseStatus(status, "ALL");
        if (statusError is not null) return statusError;

        // The company id scopes the account joins and every EXISTS check in the shared projection.
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The shared projection keeps a tax code in any of these cases: it is one of the fixed
        // listed codes, one of its posting accounts resolves in this company, or the company's
        // items, document lines or VAT entries reference it, among the other EXISTS branches. The
        // status clause is ANDed on after that, and rows sort active first, then by code.
        var rows = await conn.QueryAsync<TaxCodeDto>(new CommandDefinition(
            SelectTaxCodes + "\n" + "  AND " + Clause("t.is_active") + "\n" + """
            ORDER BY t.is_active DESC, t.code
            """,
            new { CompanyId = companyId, Status = statusFilter }, cancellationToken: ct));

        return Results.Ok(rows.AsList());
    }

    // ── CREATE ──────────────────────────────────────────────────────────────

    public static async Task<IResult> CreateAsync(
        CreateTaxCodeRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.VatReturns);
        if (gate is not null) return gate;
        // Validate returns the first failing rule, or null. The checks run in the order code,
        // name, kind, rate, sale box, purchase box, so a request that breaks several rules sees
        // only the first.
        var invalid = Validate(req.Code, req.Name, req.Kind, req.Rate, req.VatBoxSale, req.VatBoxPurchase);
        if (invalid is not null) return invalid;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Code and kind are trimmed and upper-cased, so " sr5 " is both checked and stored as
        // "SR5". Validate has already rejected a null kind, so the Trim here cannot meet null.
        var code = NormalizeCode(req.Code);
        var kind = req.Kind.Trim().ToUpperInvariant();

        await using var conn = await db.OpenConnectionAsync(ct);

        // 23505 next to a soft-deleted row is a recovery path — name it, don't
        // imply the user typed a live duplicate (the generic unique branch does).
        var deleted = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition("""
            SELECT is_deleted FROM tax_code WHERE code = @Code
            """, new { Code = code }, cancellationToken: ct));
        // True means the code sits on a soft-deleted row and gets its own DeletedCodeConflict.
        // False means a live row holds the code. Null means no row exists, so creation continues.
        if (deleted is true) return ApiErrors.DeletedCodeConflict("tax code", code);
        if (deleted is false) return ApiErrors.Validation($"tax code '{code}' already exists.");

        // Both accounts are resolved before the insert. A blank code yields a null id and no
        // error, so a tax code may have neither offset account.
        var output = await ResolvePostingAccountAsync(
            conn, companyId, req.OutputAccountCode, "outputAccountCode", ct);
        if (output.Error is not null) return output.Error;
        var input = await ResolvePostingAccountAsync(
            conn, companyId, req.InputAccountCode, "inputAccountCode", ct);
        if (input.Error is not null) return input.Error;

        Guid newId;
        try
        {
            // The id is not supplied, so the new row's id comes back through RETURNING id. New
            // rows always start active, with updated_by set to the caller.
            newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO tax_code
                  (code, name, name_ar, rate, kind, output_account, input_account,
                   vat_box_sale, vat_box_purchase, is_active, updated_by)
                VALUES
                  (@Code, @Name, @NameAr, @Rate, @Kind, @OutputAccount, @InputAccount,
                   @VatBoxSale, @VatBoxPurchase, true, @UserId)
                RETURNING id
                """,
                new { Code = code, Name = req.Name.Trim(), NameAr = req.NameAr, Rate = req.Rate,
                      Kind = kind, OutputAccount = output.Id, InputAccount = input.Id,
                      VatBoxSale = req.VatBoxSale, VatBoxPurchase = req.VatBoxPurchase, UserId = userId },
                cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // The pre-check above can pass and the insert can still hit the unique index, for
            // example when another request inserts the same code first. Any unique violation here
            // is reported as a live duplicate, the same as the pre-check.
            return ApiErrors.Validation($"tax code '{code}' already exists.");
        }

        // The new row is read back through the shared projection, so the 201 body has the same
        // shape as a list row, joined account names included. QuerySingleAsync needs exactly one
        // row, and Dapper throws otherwise.
        var created = await LoadByIdAsync(conn, companyId, newId, ct);
        return Results.Created($"/api/v1/tax-codes/{newId}", created);
    }

    // ── UPDATE ──────────────────────────────────────────────────────────────

    public static async Task<IResult> UpdateAsync(
        Guid id, UpdateTaxCodeRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.VatReturns);
        if (gate is not null) return gate;
        // The code cannot change on update, so a non-blank placeholder satisfies Validate's code
        // check while every other rule is the same as on create.
        var invalid = Validate("x", req.Name, req.Kind, req.Rate, req.VatBoxSale, req.VatBoxPurchase);
        if (invalid is not null) return invalid;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var kind = req.Kind.Trim().ToUpperInvariant();

        await using var conn = await db.OpenConnectionAsync(ct);

        // The existence check keeps a missing id distinct from a version conflict. A soft-deleted
        // row counts as not found.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (SELECT 1 FROM tax_code WHERE id = @Id AND NOT is_deleted)
            """, new { Id = id }, cancellationToken: ct));
        if (!exists) return ApiErrors.NotFound($"Tax code {id} not found.");

        var output = await ResolvePostingAccountAsync(
            conn, companyId, req.OutputAccountCode, "outputAccountCode", ct);
        if (output.Error is not null) return output.Error;
        var input = await ResolvePostingAccountAsync(
            conn, companyId, req.InputAccountCode, "inputAccountCode", ct);
        if (input.Error is not null) return input.Error;

        // The row-version guard is skipped when ExpectedRowVersion is null, so a client that sends
        // none overwrites unconditionally. The ::bigint casts give the parameter an explicit type
        // for both comparisons.
        var affected = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE tax_code
            SET name = @Name,
                name_ar = @NameAr,
                rate = @Rate,
                kind = @Kind,
                output_account = @OutputAccount,
                input_account = @InputAccount,
                vat_box_sale = @VatBoxSale,
                vat_box_purchase = @VatBoxPurchase,
                is_active = @IsActive,
                updated_by = @UserId
            WHERE id = @Id AND NOT is_deleted
              AND (@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)
            """,
            new { ExpectedRowVersion = req.ExpectedRowVersion, Id = id,
                  Name = req.Name.Trim(), NameAr = req.NameAr, Rate = req.Rate,
                  Kind = kind, OutputAccount = output.Id, InputAccount = input.Id,
                  VatBoxSale = req.VatBoxSale, VatBoxPurchase = req.VatBoxPurchase,
                  IsActive = req.IsActive, UserId = userId },
            cancellationToken: ct));

        // Zero affected rows after a passing existence check means the version did not match, or
        // the row was deleted between the two statements. Both cases are reported as a row-version
        // conflict.
        if (affected == 0)
            return ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                "This tax code was changed by someone else. Reload it and try again.");

        // The row is reloaded rather than built from the request, so the response carries the
        // joined account names.
        var dto = await LoadByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    // ── helpers ─────────────────────────────────────────────────────────────

    private static Task<TaxCodeDto> LoadByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => conn.QuerySingleAsync<TaxCodeDto>(new CommandDefinition(
            SelectTaxCodes + "\n" + """
              AND t.id = @Id
            """,
            new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// The shared create/update guards: required fields, the closed kind set, the
    /// 0..100 rate (the numeric(5,2) ceiling), and the 1..99 VAT-return box, which
    /// is OPTIONAL per code (<c>null</c> = declared manually on the return).
    /// </summary>
    private static IResult? Validate(
        string code, string name, string kindRaw, decimal rate,
        short? vatBoxSale, short? vatBoxPurchase)
    {
        // A whitespace-only value counts as missing, the same as null or empty.
        if (string.IsNullOrWhiteSpace(code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(name)) return ApiErrors.Validation("name is required.");

        // kindRaw may be null here, and the null-conditional routes that case to the kind error.
        // Matching is ordinal after upper-casing, so "rcm" passes and "VAT" fails.
        var kind = kindRaw?.Trim().ToUpperInvariant();
        if (kind is null || !Kinds.Contains(kind, StringComparer.Ordinal))
            return ApiErrors.Validation($"kind must be one of: {string.Join(", ", Kinds)}.");

        // Both bounds are inclusive: 0 and 100 pass, while -0.01 and 100.01 fail.
        if (rate < 0m || rate > 100m)
            return ApiErrors.Validation("rate must be between 0 and 100.");

        if (!ValidBox(vatBoxSale))
            return ApiErrors.Validation("vatBoxSale must be between 1 and 99.");
        if (!ValidBox(vatBoxPurchase))
            return ApiErrors.Validation("vatBoxPurchase must be between 1 and 99.");

        return null;
    }

    /// <summary>
    /// Pattern precedence makes this mean null, or 1 through 99. Null, 1 and 99 pass; 0 and 100
    /// fail.
    /// </summary>
    private static bool ValidBox(short? box) => box is null or >= 1 and <= 99;

    /// <summary>
    /// Resolve an optional posting-account CODE (as the browser sends it) to its
    /// tenant-scoped id: an active, non-group account the picker offers. Blank →
    /// null (no offset account for the code); unknown/blocked → a Validation.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolvePostingAccountAsync(
        NpgsqlConnection conn, Guid companyId, string? accountCode, string field,
        CancellationToken ct)
    {
        // A blank or missing code means no offset account, returned as a null id with no error.
        if (string.IsNullOrWhiteSpace(accountCode)) return (null, null);
        var code = accountCode.Trim().ToUpperInvariant();

        // Only accounts in the caller's company that are non-group, active and not deleted will
        // resolve. The code is upper-cased before the match.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id
            FROM account
            WHERE company_id = @CompanyId AND code = @Code
              AND NOT is_group AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));

        // The error names the request field and echoes the caller's trimmed input rather than the
        // upper-cased form, so "  2300x " is reported as '2300x'.
        return id is null
            ? (null, ApiErrors.Validation($"{field} '{accountCode.Trim()}' is not an active posting account."))
            : (id, null);
    }

    /// <summary>
    /// Normalizing the same way for the duplicate check and the insert keeps the lookup and the
    /// stored value in agreement.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();
}
