/*
 * Implements HTTP handlers that list, create and update a company's discount rules in PostgreSQL
 * through Dapper. Each handler checks the LocalDb feature gate first. The write handlers then run
 * the synchronous Validate checks, open a connection, and resolve the referenced branch and scope
 * code before writing. Scope details are packed into one jsonb column by ScopeJson and unpacked
 * again by SelectRules. The list and the single-row reload share that projection, so created and
 * updated rules come back in the same shape as listed ones. Unique-index violations are turned
 * into validation errors, and the coupon index gets its own message.
 */
using System.Linq;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static class DiscountRulesApi
{
    /// <summary>
    /// Web defaults apply camelCase naming, so the jsonb keys come out as scopeKind, scopeCode,
    /// customerGroup and branchId, matching the -&gt;&gt; keys read back in SelectRules.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Validate compares a trimmed, upper-cased rule type against this list ordinally and prints
    /// the list in this order when the rule type is rejected.
    /// </summary>
    private static readonly string[] RuleTypes =
        ["PERCENT", "AMOUNT", "BOGO", "QTY_SLAB", "COUPON"];
    /// <summary>
    /// A blank scope kind becomes ALL in Validate, and ALL skips the master lookup in
    /// ValidateScopeAsync.
    /// </summary>
    private static readonly string[] ScopeKinds =
        ["ALL", "ITEM", "CATEGORY", "GROUP", "BRAND", "PRICE_LIST"];
    /// <summary>
    /// Compared with PostgresException.ConstraintName to tell a coupon clash apart from any other
    /// unique violation.
    /// </summary>
    private const string CouponIndex = "ux_discount_rule_coupon";
    private static IResult CouponConflict(string couponCode) =>
        ApiErrors.Validation($"couponCode '{couponCode}' is already used by another discount rule in this company — an active one, or one in the recycle bin. Use a different coupon code, or change/remove the coupon on the rule that holds it.");

    /// <summary>
    /// Column aliases match the DiscountRuleDto members Dapper maps into. Rows with no scopeKind
    /// key read as ALL. The LEFT JOIN keeps rules that have no branch, or whose branch is deleted,
    /// with a null BranchCode. NULLIF stops an empty branchId from failing the uuid cast. Dates and
    /// times are rendered in the same formats NormalizeDate and NormalizeTime store. The text ends
    /// inside the WHERE clause so callers can append AND conditions.
    /// </summary>
    private const string SelectRules = """
        SELECT d.id AS Id,
               d.code AS Code,
               d.name AS Name,
               d.rule_type AS RuleType,
               d.value AS Value,
               d.coupon_code AS CouponCode,
               COALESCE(d.scopes->>'scopeKind', 'ALL') AS ScopeKind,
               d.scopes->>'scopeCode' AS ScopeCode,
               d.scopes->>'customerGroup' AS CustomerGroup,
               b.code AS BranchCode,
               to_char(d.date_from, 'YYYY-MM-DD') AS DateFrom,
               to_char(d.date_to, 'YYYY-MM-DD') AS DateTo,
               to_char(d.time_from, 'HH24:MI') AS TimeFrom,
               to_char(d.time_to, 'HH24:MI') AS TimeTo,
               d.max_cap_pct AS MaxCapPct,
               d.combinable AS Combinable,
               d.priority AS Priority,
               d.requires_approval AS RequiresApproval,
               d.is_active AS IsActive
        FROM discount_rule d
        LEFT JOIN branch b ON b.id = NULLIF(d.scopes->>'branchId', '')::uuid
                          AND b.company_id = d.company_id AND NOT b.is_deleted
        WHERE d.company_id = @CompanyId AND NOT d.is_deleted
        """;

    /// <summary>
    /// The status filter is parsed with ALL as its fallback, and a rejected status is returned
    /// as-is. Results list active rules first, then lower priority numbers, then code order.
    /// </summary>
    public static async Task<IResult> ListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? status = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.LocalDb) is { } gate) return gate;
        var (statusFilter, badStatus) = Garage.MasterActive.ParseStatus(status, "ALL");
        if (badStatus is not null) return badStatus;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The appended text starts with a newline so its AND follows the WHERE clause of
        // SelectRules. The Status parameter is supplied for the appended active-state clause.
        var rows = await conn.QueryAsync<DiscountRuleDto>(new CommandDefinition(SelectRules + $"""

  AND {Garage.MasterActive.Clause("d.is_active")}
ORDER BY d.is_active DESC, d.priority, d.code
""", new { CompanyId = companyId, Status = statusFilter }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Validates the body, checks that the code is free, resolves the branch and scope, inserts the
    /// row, then reloads it for the response. The stored code is trimmed and upper-cased, so " d10
    /// " is saved as "D10".
    /// </summary>
    public static async Task<IResult> CreateAsync(
        CreateDiscountRuleRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.LocalDb) is { } gate) return gate;
        var parsed = Validate(req.Code, req.Name, req.RuleType, req.Value, req.CouponCode,
            req.ScopeKind, req.DateFrom, req.DateTo, req.TimeFrom, req.TimeTo, req.MaxCapPct);
        if (parsed.Error is not null) return parsed.Error;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var code = NormalizeCode(req.Code);
        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            // CodeExistsAsync gets a null exceptId because no row exists yet, so every non-deleted
            // rule in the company is compared.
            if (await CodeExistsAsync(conn, companyId, code, null, ct))
                return ApiErrors.Validation($"discount rule code '{code}' already exists in this company.");
            // Branch resolution and scope checks both run before the insert, so a bad reference
            // leaves nothing written.
            var branch = await ResolveBranchIdAsync(conn, companyId, req.BranchCode, ct);
            if (branch.Error is not null) return branch.Error;
            if (await ValidateScopeAsync(conn, companyId, parsed.ScopeKind, req.ScopeCode, ct) is { } scopeError)
                return scopeError;
            // Example: scope kind CATEGORY, scope code " bev ", no group and no branch serialize
            // to {"scopeKind":"CATEGORY","scopeCode":"BEV","customerGroup":null,"branchId":null}.
            var scopesJson = ScopeJson(parsed.ScopeKind, req.ScopeCode, req.CustomerGroup, branch.Id);

            // Dates and times arrive as normalized strings and are cast in SQL. A blank coupon is
            // stored as null, and any other coupon is trimmed and upper-cased.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO discount_rule
                  (company_id, code, name, rule_type, value, coupon_code, scopes, date_from,
                   date_to, time_from, time_to, max_cap_pct, combinable, priority,
                   requires_approval, is_active, updated_by)
                VALUES
                  (@CompanyId, @Code, @Name, @RuleType, @Value, @CouponCode, @Scopes::jsonb, @DateFrom::date,
                   @DateTo::date, @TimeFrom::time, @TimeTo::time, @MaxCapPct, @Combinable, @Priority,
                   @RequiresApproval, @IsActive, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                Code = code,
                Name = req.Name.Trim(),
                RuleType = parsed.RuleType,
                Value = req.Value,
                CouponCode = NullIfBlank(req.CouponCode)?.ToUpperInvariant(),
                Scopes = scopesJson,
                DateFrom = parsed.DateFrom,
                DateTo = parsed.DateTo,
                TimeFrom = parsed.TimeFrom,
                TimeTo = parsed.TimeTo,
                MaxCapPct = req.MaxCapPct,
                Combinable = req.Combinable,
                Priority = req.Priority,
                RequiresApproval = req.RequiresApproval,
                IsActive = req.IsActive,
                UserId = userId
            }, cancellationToken: ct));
            var location = $"/api/v1/discount-rules/{id}";
            // The reload runs on the same connection and fills the joined BranchCode and the
            // formatted dates that the insert itself does not return.
            var created = await LoadByIdAsync(conn, companyId, id, ct);
            return Results.Created(location, created);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // CodeExistsAsync only sees non-deleted rows, so any unique clash it let through,
            // other than the coupon index, is reported through DeletedCodeConflict.
            return ex.ConstraintName == CouponIndex
                ? CouponConflict(NullIfBlank(req.CouponCode)?.ToUpperInvariant()!)
                : ApiErrors.DeletedCodeConflict("discount rule", code);
        }
    }

    /// <summary>
    /// Replaces every editable column of an existing rule. The code column is not in the UPDATE, so
    /// a rule keeps the code it was created with.
    /// </summary>
    public static async Task<IResult> UpdateAsync(
        Guid id, UpdateDiscountRuleRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.LocalDb) is { } gate) return gate;
        var parsed = Validate("x", req.Name, req.RuleType, req.Value, req.CouponCode,
            req.ScopeKind, req.DateFrom, req.DateTo, req.TimeFrom, req.TimeTo, req.MaxCapPct);
        if (parsed.Error is not null) return parsed.Error;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            // Checking existence before the branch and scope lookups means an unknown id yields
            // not-found rather than a validation message.
            if (!await ExistsByIdAsync(conn, companyId, id, ct))
                return ApiErrors.NotFound($"Discount rule {id} not found.");
            var branch = await ResolveBranchIdAsync(conn, companyId, req.BranchCode, ct);
            if (branch.Error is not null) return branch.Error;
            if (await ValidateScopeAsync(conn, companyId, parsed.ScopeKind, req.ScopeCode, ct) is { } scopeError)
                return scopeError;
            var scopesJson = ScopeJson(parsed.ScopeKind, req.ScopeCode, req.CustomerGroup, branch.Id);

            // The WHERE repeats the company and soft-delete filters, so the write cannot touch
            // another company's or a deleted rule.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE discount_rule
                SET name = @Name,
                    rule_type = @RuleType,
                    value = @Value,
                    coupon_code = @CouponCode,
                    scopes = @Scopes::jsonb,
                    date_from = @DateFrom::date,
                    date_to = @DateTo::date,
                    time_from = @TimeFrom::time,
                    time_to = @TimeTo::time,
                    max_cap_pct = @MaxCapPct,
                    combinable = @Combinable,
                    priority = @Priority,
                    requires_approval = @RequiresApproval,
                    is_active = @IsActive,
                    updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new
            {
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                RuleType = parsed.RuleType,
                Value = req.Value,
                CouponCode = NullIfBlank(req.CouponCode)?.ToUpperInvariant(),
                Scopes = scopesJson,
                DateFrom = parsed.DateFrom,
                DateTo = parsed.DateTo,
                TimeFrom = parsed.TimeFrom,
                TimeTo = parsed.TimeTo,
                MaxCapPct = req.MaxCapPct,
                Combinable = req.Combinable,
                Priority = req.Priority,
                RequiresApproval = req.RequiresApproval,
                IsActive = req.IsActive,
                UserId = userId
            }, cancellationToken: ct));
            var updated = await LoadByIdAsync(conn, companyId, id, ct);
            return Results.Ok(updated);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation
            && ex.ConstraintName == CouponIndex)
        {
            var attempted = NullIfBlank(req.CouponCode)?.ToUpperInvariant();
            return CouponConflict(attempted!);
        }
    }

    /// <summary>
    /// Returns the normalized values, or the first failing rule's error with every other field
    /// blank. Because the order of checks decides which message the caller sees, reordering them
    /// changes responses. Example: rule type " percent " with value 150 normalizes to PERCENT and
    /// is rejected as exceeding 100. A null value passes both value checks, because "is &lt; 0" and
    /// "is &gt; 100" are false for null.
    /// </summary>
    private static (string RuleType, string ScopeKind, string? DateFrom, string? DateTo,
        string? TimeFrom, string? TimeTo, IResult? Error) Validate(
        string code, string name, string ruleType, decimal? value, string? couponCode,
        string? scopeKind, string? dateFromRaw, string? dateToRaw, string? timeFromRaw, string? timeToRaw,
        decimal? maxCapPct)
    {
        if (string.IsNullOrWhiteSpace(code))
            return ("", "", null, null, null, null, ApiErrors.Validation("code is required."));
        if (string.IsNullOrWhiteSpace(name))
            return ("", "", null, null, null, null, ApiErrors.Validation("name is required."));

        var normalizedRuleType = ruleType?.Trim().ToUpperInvariant() ?? "";
        if (!RuleTypes.Contains(normalizedRuleType, StringComparer.Ordinal))
            return ("", "", null, null, null, null,
                ApiErrors.Validation($"ruleType must be one of: {string.Join(", ", RuleTypes)}."));
        if (value is < 0)
            return ("", "", null, null, null, null, ApiErrors.Validation("value cannot be negative."));
        if (normalizedRuleType == "PERCENT" && value is > 100)
            return ("", "", null, null, null, null, ApiErrors.Validation("percent discount value cannot exceed 100."));
        if (normalizedRuleType == "COUPON" && string.IsNullOrWhiteSpace(couponCode))
            return ("", "", null, null, null, null, ApiErrors.Validation("couponCode is required for coupon rules."));
        // Null is accepted, and both bounds are inclusive, so 0 and 100 pass.
        if (maxCapPct is < 0 or > 100)
            return ("", "", null, null, null, null, ApiErrors.Validation("maxCapPct must be between 0 and 100."));

        var normalizedScopeKind = string.IsNullOrWhiteSpace(scopeKind) ? "ALL" : scopeKind.Trim().ToUpperInvariant();
        if (!ScopeKinds.Contains(normalizedScopeKind, StringComparer.Ordinal))
            return ("", "", null, null, null, null,
                ApiErrors.Validation($"scopeKind must be one of: {string.Join(", ", ScopeKinds)}."));

        var (dateFrom, dateFromError) = NormalizeDate(dateFromRaw, "dateFrom");
        if (dateFromError is not null) return ("", "", null, null, null, null, dateFromError);
        var (dateTo, dateToError) = NormalizeDate(dateToRaw, "dateTo");
        if (dateToError is not null) return ("", "", null, null, null, null, dateToError);
        // The ordinal comparison is chronological only because both dates are already zero-padded
        // yyyy-MM-dd, where text order equals date order. Either date may be missing, which leaves
        // that side open.
        if (dateFrom is not null && dateTo is not null && string.CompareOrdinal(dateFrom, dateTo) > 0)
            return ("", "", null, null, null, null, ApiErrors.Validation("dateFrom cannot be after dateTo."));
        var (timeFrom, timeFromError) = NormalizeTime(timeFromRaw, "timeFrom");
        if (timeFromError is not null) return ("", "", null, null, null, null, timeFromError);
        var (timeTo, timeToError) = NormalizeTime(timeToRaw, "timeTo");
        if (timeToError is not null) return ("", "", null, null, null, null, timeToError);
        return (normalizedRuleType, normalizedScopeKind, dateFrom, dateTo, timeFrom, timeTo, null);
    }

    /// <summary>
    /// A blank value means no date and no error. DateOnly.TryParse reads the trimmed text under the
    /// current culture, and the result is rewritten as yyyy-MM-dd for the SQL cast.
    /// </summary>
    private static (string? Value, IResult? Error) NormalizeDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        return DateOnly.TryParse(value.Trim(), out var parsed)
            ? (parsed.ToString("yyyy-MM-dd"), null)
            : (null, ApiErrors.Validation($"{field} must be a date."));
    }

    /// <summary>
    /// Re-formatting as HH:mm pads the hour and drops seconds, so "9:05:30" is stored as "09:05".
    /// </summary>
    private static (string? Value, IResult? Error) NormalizeTime(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        return TimeOnly.TryParse(value.Trim(), out var parsed)
            ? (parsed.ToString("HH:mm"), null)
            : (null, ApiErrors.Validation($"{field} must be a time."));
    }
    /// <summary>
    /// The scope code is upper-cased like the value ValidateScopeAsync looked up. The customer
    /// group is only trimmed. A missing branch is written as a JSON null.
    /// </summary>
    private static string ScopeJson(string scopeKind, string? scopeCode, string? customerGroup, Guid? branchId) =>
        JsonSerializer.Serialize(new
        {
            scopeKind,
            scopeCode = NullIfBlank(scopeCode)?.ToUpperInvariant(),
            customerGroup = NullIfBlank(customerGroup),
            branchId = branchId?.ToString()
        }, WebJson);

    /// <summary>
    /// Returns null when the scope is acceptable, or a validation error otherwise. ALL needs no
    /// code. Every other kind needs a code that exists, not soft-deleted, in the company's matching
    /// master table.
    /// </summary>
    private static async Task<IResult?> ValidateScopeAsync(
        NpgsqlConnection conn, Guid companyId, string scopeKind, string? scopeCode, CancellationToken ct)
    {
        if (scopeKind == "ALL") return null;
        if (string.IsNullOrWhiteSpace(scopeCode))
            return ApiErrors.Validation("scopeCode is required unless scopeKind is ALL.");
        // The lookup uses the upper-cased code, so items, categories, groups and brands match only
        // if their stored code equals that upper-cased text.
        var code = NormalizeCode(scopeCode);
        var exists = scopeKind switch
        {
            "ITEM" => await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM item WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
                new { CompanyId = companyId, Code = code }, cancellationToken: ct)),
            "CATEGORY" => await CompanyMasterExistsAsync(conn, companyId, "item_category", code, ct),
            "GROUP" => await CompanyMasterExistsAsync(conn, companyId, "item_group", code, ct),
            "BRAND" => await CompanyMasterExistsAsync(conn, companyId, "item_brand", code, ct),
            "PRICE_LIST" => await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
                SELECT EXISTS (
                  SELECT 1 FROM price_list
                  WHERE company_id = @CompanyId AND NOT is_deleted
                    AND (upper(code) = @Code OR upper(name) = @Code)
                )
                """, new { CompanyId = companyId, Code = code }, cancellationToken: ct)),
            _ => false
        };
        return exists ? null : ApiErrors.Validation($"scopeCode '{code}' was not found for scopeKind {scopeKind}.");
    }

    /// <summary>
    /// The table name is placed into the SQL text. Here it only ever receives the fixed names
    /// item_category, item_group and item_brand.
    /// </summary>
    private static Task<bool> CompanyMasterExistsAsync(
        NpgsqlConnection conn, Guid companyId, string table, string code, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"SELECT EXISTS (SELECT 1 FROM {table} WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));

    /// <summary>
    /// A blank branch code means the rule applies to no specific branch. A named branch must be
    /// active and not deleted. The SelectRules join checks only deletion, so a branch deactivated
    /// later still shows its code.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveBranchIdAsync(
        NpgsqlConnection conn, Guid companyId, string? branchCode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(branchCode)) return (null, null);
        var code = NormalizeCode(branchCode);
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM branch
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        return id is null ? (null, ApiErrors.Validation($"branchCode '{code}' was not found or is inactive.")) : (id, null);
    }

    /// <summary>
    /// When exceptId is set, the row with that id is left out of the comparison. Soft-deleted rows
    /// are never compared.
    /// </summary>
    private static Task<bool> CodeExistsAsync(
        NpgsqlConnection conn, Guid companyId, string code, Guid? exceptId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1 FROM discount_rule
              WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted
                AND (@ExceptId IS NULL OR id <> @ExceptId)
            )
            """, new { CompanyId = companyId, Code = code, ExceptId = exceptId }, cancellationToken: ct));

    private static Task<bool> ExistsByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1 FROM discount_rule
              WHERE company_id = @CompanyId AND id = @Id AND NOT is_deleted
            )
            """, new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// QuerySingleAsync throws unless exactly one row matches, so callers use this only after the
    /// row is known to exist.
    /// </summary>
    private static Task<DiscountRuleDto> LoadByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<DiscountRuleDto>(new CommandDefinition(SelectRules + """

  AND d.id = @Id
""", new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// Trims and upper-cases a code, so " br01 " becomes "BR01".
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns null for null or whitespace, and otherwise the trimmed text.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

}
