/*
 * Exposes list, create and update endpoints for a company's expense types, stored in the
 * expense_type table and joined to their ledger account and optional tax code. Create and update
 * both funnel the request through ResolveAsync, which fills unset fields (from the stored row on
 * an update, fixed defaults on a create), checks them, and returns either the resolved ids and
 * rules or a validation error. Create then gets a code from MasterCodes and inserts. Update writes
 * every resolved column back. Both finish by re-reading the row through the shared Select query.
 */
using System.Linq;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Expense types: a charge that posts to a ledger account, with an optional tax code, a VAT-recovery rule and a landed-cost allocation.
/// <c>kind</c> splits them in two: PURCHASE types and SALES types.
/// </summary>
internal static class ExpenseTypesApi
{
    /// <summary>
    /// Allowed kind values, compared after trimming and upper-casing the input.
    /// </summary>
    private static readonly string[] Kinds = ["PURCHASE", "SALES"];
    /// <summary>
    /// Allowed VAT-recovery rules; ResolveAsync derives the percentage from these (FULL is 100,
    /// NONE is 0, PARTIAL takes a supplied value).
    /// </summary>
    private static readonly string[] Recoveries = ["FULL", "PARTIAL", "NONE"];

    private const string Select =
        """
        SELECT t.id AS Id, t.kind AS Kind, t.code AS Code, t.name AS Name, t.name_ar AS NameAr, a.code AS AccountCode, a.name AS AccountName,
               x.code AS TaxCode, t.vat_recovery AS VatRecovery, t.vat_recovery_pct AS VatRecoveryPct,
               t.allocate_to_landed AS AllocateToLanded, t.alloc_basis AS AllocBasis, t.is_active AS IsActive
        FROM expense_type t
        JOIN account a ON a.id = t.account_id
        LEFT JOIN tax_code x ON x.id = t.tax_code_id
        WHERE t.company_id = @CompanyId AND NOT t.is_deleted
        """;

    /// <summary>List, optionally filtered by kind and active-state.</summary>
    public static async Task<IResult> ListAsync(string? kind, bool? active, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A kind of " sales " becomes "SALES"; a null or all-blank kind becomes null or empty and
        // applies no kind filter.
        var k = kind?.Trim().ToUpperInvariant();
        if (k is { Length: > 0 } && Array.IndexOf(Kinds, k) < 0)
        {
            return ApiErrors.Validation("kind must be PURCHASE or SALES.");
        }
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The "::text" and "::boolean" casts give PostgreSQL a type for parameters that may be
        // null, so a null parameter switches its filter off.
        var rows = await conn.QueryAsync<ExpenseTypeDto>(new CommandDefinition(
            Select + """

              AND (@Kind::text IS NULL OR t.kind = @Kind) AND (@Active::boolean IS NULL OR t.is_active = @Active)
            ORDER BY t.kind, t.is_active DESC, t.code
            """, new { CompanyId = companyId, Kind = string.IsNullOrEmpty(k) ? null : k, Active = active }, cancellationToken: ct));
        // Rows come back sorted by kind, then active ones first, then by code.
        return Results.Ok(rows.AsList());
    }

    /// <summary>Create — the code is resolved through the master-code rules.</summary>
    public static async Task<IResult> CreateAsync(ExpenseTypeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, HttpContext? http = null)
    {
        // The PurchaseExpenses feature gate is checked before any validation or database work; a
        // non-null result is the error response.
        var gate = ApiErrors.FeatureGate(ent, Feature.PurchaseExpenses);
        if (gate is not null) return gate;
        // Kind is required on create, unlike the list filter, and an empty string also fails the
        // IndexOf check.
        var kind = req.Kind?.Trim().ToUpperInvariant();
        if (kind is null || Array.IndexOf(Kinds, kind) < 0)
        {
            return ApiErrors.Validation("kind must be PURCHASE or SALES.");
        }
        if (string.IsNullOrWhiteSpace(req.Name))
        {
            return ApiErrors.Validation("name is required.");
        }
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null existingId makes ResolveAsync start from the create defaults: FULL recovery at
        // 100, no landed-cost allocation, VALUE basis and no account.
        var resolved = await ResolveAsync(conn, companyId, kind, req, null, ct);
        if (resolved.Error is not null) return resolved.Error;
        // The code is resolved only after the other fields pass, so a request with a bad account
        // or tax code returns its validation error first. The kind is passed last so codes are
        // resolved per kind.
        var code = await MasterCodes.ResolveStandaloneAsync(conn, companyId, null, "EXPENSE_TYPE", req.Code, userId, MasterCodes.IsImport(http), ct, kind);
        // The taken check comes before the general error check, so a clash is reported as a 409
        // conflict rather than a validation error.
        if (code.Taken) return ApiErrors.Conflict("DUPLICATE_CODE", code.TakenMessage!);
        if (code.Error is not null) return code.Error;
        try
        {
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO expense_type
                  (company_id, kind, code, name, name_ar, account_id, tax_code_id, vat_recovery, vat_recovery_pct, allocate_to_landed, alloc_basis, is_active, updated_by)
                VALUES
                  (@CompanyId, @Kind, @Code, @Name, @NameAr, @AccountId, @TaxCodeId, @VatRecovery, @VatRecoveryPct, @AllocateToLanded, @AllocBasis, @IsActive, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                Kind = kind,
                Code = code.Code!,
                Name = req.Name.Trim(),
                NameAr = NullIfBlank(req.NameAr),
                resolved.Value.AccountId,
                resolved.Value.TaxCodeId,
                resolved.Value.VatRecovery,
                resolved.Value.VatRecoveryPct,
                resolved.Value.AllocateToLanded,
                resolved.Value.AllocBasis,
                IsActive = req.IsActive ?? true,
                UserId = userId,
            }, cancellationToken: ct));
            // Reading the row back through Select returns the joined account and tax codes rather
            // than the ids just inserted.
            var created = await LoadAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/expense-types/{id}", created);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // A unique-key violation raised by the insert itself is mapped to the same
            // DUPLICATE_CODE conflict as the earlier taken check, with the kind in lower case in
            // the message.
            return ApiErrors.Conflict("DUPLICATE_CODE", $"{kind.ToLowerInvariant()} expense type '{code.Code}' already exists.");
        }
    }

    /// <summary>Update — a PATCH: only the fields that are present change; a changed account is re-type-checked.</summary>
    public static async Task<IResult> UpdateAsync(Guid id, ExpenseTypeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.PurchaseExpenses);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only kind and name are read here. The row's existence and company are confirmed before
        // ResolveAsync reads it by id alone, and the stored kind, not the request, decides the
        // account rules.
        var current = await conn.QuerySingleOrDefaultAsync<(string Kind, string Name)?>(new CommandDefinition(
            """
            SELECT kind, name FROM expense_type WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (current is null)
        {
            return ApiErrors.NotFound($"Expense type {id} not found.");
        }
        // An absent name keeps the stored one, but a name sent as blank is rejected.
        if (req.Name is not null && string.IsNullOrWhiteSpace(req.Name))
        {
            return ApiErrors.Validation("name cannot be empty.");
        }
        // Passing the id makes ResolveAsync fill every field the request omits from the stored
        // row.
        var resolved = await ResolveAsync(conn, companyId, current.Value.Kind, req, id, ct);
        if (resolved.Error is not null) return resolved.Error;
        // Account, tax code, recovery and allocation columns are always overwritten, which is safe
        // only because ResolveAsync has already filled them from the row. Name and is_active use
        // COALESCE. For name_ar, NameArSet tells "absent" (keep) from "sent blank" (clear to
        // null).
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE expense_type
            SET name = COALESCE(@Name, name), name_ar = CASE WHEN @NameArSet THEN @NameAr ELSE name_ar END,
                account_id = @AccountId, tax_code_id = @TaxCodeId, vat_recovery = @VatRecovery, vat_recovery_pct = @VatRecoveryPct,
                allocate_to_landed = @AllocateToLanded, alloc_basis = @AllocBasis, is_active = COALESCE(@IsActive, is_active), updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            """, new
            {
                Id = id,
                CompanyId = companyId,
                Name = NullIfBlank(req.Name),
                NameArSet = req.NameAr is not null,
                NameAr = NullIfBlank(req.NameAr),
                resolved.Value.AccountId,
                resolved.Value.TaxCodeId,
                resolved.Value.VatRecovery,
                resolved.Value.VatRecoveryPct,
                resolved.Value.AllocateToLanded,
                resolved.Value.AllocBasis,
                req.IsActive,
                UserId = userId,
            }, cancellationToken: ct));
        var updated = await LoadAsync(conn, companyId, id, ct);
        return Results.Ok(updated);
    }

    /// <summary>
    /// Resolve the account / tax code / VAT-recovery rule / allocation and check the rules: the account must be an active, non-group
    /// account; a sales type is income-only and a purchase type is expense-only or the inventory account; and a sales type can't carry
    /// landed cost or a VAT-recovery rule other than FULL.
    /// </summary>
    private async static Task<Wrapped> ResolveAsync(
        NpgsqlConnection conn, Guid companyId, string kind, ExpenseTypeRequest req, Guid? existingId, CancellationToken ct)
    {
        // Defaults come from the existing row on an update (a PATCH), else the fixed defaults.
        var cur = existingId is { } existing
            ? await conn.QuerySingleAsync<(string Code, string? TaxCode, string VatRecovery, decimal VatRecoveryPct, bool AllocateToLanded, string AllocBasis)>(new CommandDefinition(
                """
                SELECT a.code, x.code, t.vat_recovery, t.vat_recovery_pct, t.allocate_to_landed, t.alloc_basis
                FROM expense_type t JOIN account a ON a.id = t.account_id LEFT JOIN tax_code x ON x.id = t.tax_code_id
                WHERE t.id = @Id
                """, new { Id = existing }, cancellationToken: ct))
            : (Code: "", TaxCode: null, VatRecovery: "FULL", VatRecoveryPct: 100m, AllocateToLanded: false, AllocBasis: "VALUE");

        // On an update that omits accountCode, the stored account code is reused. On a create it
        // falls back to the empty default and is rejected below.
        var accountCode = (req.AccountCode ?? cur.Code).Trim();
        if (accountCode.Length == 0)
        {
            return new Wrapped { Error = ApiErrors.Validation("accountCode is required: the ledger account the charge posts to.") };
        }
        // The lookup requires an account that is active and not deleted within this company, so an
        // inactive account fails with the same message as an unknown code.
        var account = await conn.QuerySingleOrDefaultAsync<(Guid Id, bool IsGroup, string Root, string AccountType)?>(new CommandDefinition(
            "SELECT id, is_group, root, account_type FROM account WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = accountCode }, cancellationToken: ct));
        if (account is null)
        {
            return new Wrapped { Error = ApiErrors.Validation($"accountCode '{accountCode}' is not an active account.") };
        }
        if (account.Value.IsGroup)
        {
            return new Wrapped { Error = ApiErrors.Validation($"account '{accountCode}' is a group; pick a posting account.") };
        }
        // An edit that keeps its account isn't re-checked.
        var accountChanged = !existingId.HasValue || !string.Equals(accountCode, cur.Code, StringComparison.OrdinalIgnoreCase);
        // Because of the skip above, an update that keeps the current code (in any letter case)
        // bypasses the kind check even if the account's root or type has since changed.
        if (accountChanged && !AccountAllowedFor(kind, account.Value.Root, account.Value.AccountType))
        {
            return new Wrapped
            {
                Error = ApiErrors.Validation(kind == "SALES"
                    ? $"account '{accountCode}' is not an income account; a sales charge must post to an income account."
                    : $"account '{accountCode}' is not an expense or inventory account; a purchase charge must post to an expense account (or the inventory account when it is added to stock cost).")
            };
        }
        Guid? taxCodeId = null;
        // A tax code sent as an empty string, or blank after trimming, clears the tax code; null
        // keeps the stored one.
        var taxCode = req.TaxCode is null ? cur.TaxCode : req.TaxCode.Trim();
        if (!string.IsNullOrEmpty(taxCode))
        {
            taxCodeId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("SELECT id FROM tax_code WHERE upper(code) = upper(@Code) AND is_active AND NOT is_deleted", new { Code = taxCode }, cancellationToken: ct));
            if (taxCodeId is null)
            {
                return new Wrapped { Error = ApiErrors.Validation($"taxCode '{taxCode}' is not an active tax code.") };
            }
        }
        // Recovery is upper-cased, so "partial" is accepted.
        var recovery = (req.VatRecovery ?? cur.VatRecovery).Trim().ToUpperInvariant();
        if (Array.IndexOf(Recoveries, recovery) < 0)
        {
            return new Wrapped { Error = ApiErrors.Validation("vatRecovery must be FULL, PARTIAL or NONE.") };
        }
        // Example: a PATCH from FULL to PARTIAL without vatRecoveryPct falls back to the stored
        // 100, which then fails the range check below; the request must send a percentage.
        var pct = recovery switch
        {
            "FULL" => 100m,
            "NONE" => 0m,
            _ => req.VatRecoveryPct ?? cur.VatRecoveryPct,
        };
        // The range excludes both ends, since 0 and 100 are expressed by NONE and FULL.
        if (recovery == "PARTIAL" && pct is <= 0m or >= 100m)
        {
            return new Wrapped { Error = ApiErrors.Validation("a partial VAT recovery needs vatRecoveryPct between 0 and 100 (exclusive).") };
        }
        // Allocation settings fall back to the stored or default values when omitted.
        var allocateToLanded = req.AllocateToLanded ?? cur.AllocateToLanded;
        var allocBasis = DocumentCharges.NormalizeBasis(req.AllocBasis ?? cur.AllocBasis);
        if (!DocumentCharges.IsKnownBasis(req.AllocBasis))
        {
            return new Wrapped { Error = ApiErrors.Validation("allocBasis must be VALUE, QTY, WEIGHT, VOLUME or EQUAL.") };
        }
        // Because kind is checked last, a sales type only passes with allocateToLanded false and
        // recovery FULL. The create defaults satisfy this, so a sales create needs no extra
        // fields.
        if (kind == "SALES" && (allocateToLanded || recovery != "FULL"))
        {
            // A sales charge has no landed cost to book to and no input tax to recover.
            return new Wrapped { Error = ApiErrors.Validation("a sales expense type has no landed cost and no VAT recovery rule.") };
        }
        // Only the success path sets Value, so callers read resolved.Value after checking that
        // Error is null.
        return new Wrapped
        {
            Value = new Resolved(account.Value.Id, taxCodeId, recovery, pct, allocateToLanded, allocBasis),
        };
    }

    /// <summary>
    /// Whether an account may back a charge of this kind. A sales type is income-only. A purchase type is expense-only, or the inventory
    /// account.
    /// </summary>
    public static bool AccountAllowedFor(string kind, string root, string accountType) =>
        kind == "SALES"
            ? string.Equals(root, "INCOME", StringComparison.OrdinalIgnoreCase)
            : string.Equals(root, "EXPENSE", StringComparison.OrdinalIgnoreCase)
              || string.Equals(accountType, "Inventory", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// QuerySingleAsync throws if the row is not found; callers use it only right after inserting
    /// or updating that id.
    /// </summary>
    private static Task<ExpenseTypeDto> LoadAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<ExpenseTypeDto>(new CommandDefinition(Select + "\n  AND t.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// Resolved values ready to bind: AccountId and TaxCodeId are database ids, and VatRecoveryPct
    /// has already been set to match VatRecovery.
    /// </summary>
    private sealed record Resolved(Guid AccountId, Guid? TaxCodeId, string VatRecovery, decimal VatRecoveryPct, bool AllocateToLanded, string AllocBasis);

    /// <summary>
    /// A blank or whitespace input becomes null, and anything else is trimmed.
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// ResolveAsync's result: on a returned Wrapped exactly one of Value or Error is set.
    /// </summary>
    private sealed class Wrapped
    {
        public Resolved? Value { get; init; }
        public IResult? Error { get; init; }
    }
}
