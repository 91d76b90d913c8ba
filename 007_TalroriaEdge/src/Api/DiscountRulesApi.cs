/*
 * Serves list, create and update requests for a company's discount rules. Create and update run
 * the same path: a feature gate, then checks that need no database (Validate for the main fields,
 * ValidateTerms for days, slabs and BOGO terms), then database lookups for duplicate code, branch
 * and scope target, and finally one INSERT or UPDATE. Scope, customer group and branch are packed
 * into one JSON column by ScopeJson and unpacked by SelectRules. Every read, including the reply
 * after a write, goes through SelectRules plus Hydrate, so the editor always gets back the same
 * shape it sent.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// All members are static and share no mutable state; each request opens and disposes its own
/// pooled connection from the NpgsqlDataSource.
/// </summary>
internal static class DiscountRulesApi
{
    /// <summary>
    /// Matched against PostgresException.ConstraintName to tell a coupon clash apart from a code
    /// clash.
    /// </summary>
    private const string CouponIndex = "ux_discount_rule_coupon";
    /// <summary>
    /// Validate accepts only these exact strings, compared ordinally after trimming and
    /// upper-casing; its error message lists them in this order.
    /// </summary>
    private static readonly string[] RuleTypes = ["PERCENT", "AMOUNT", "BOGO", "QTY_SLAB", "COUPON"];
    /// <summary>
    /// Allowed scope kinds, matched the same way; every kind except ALL must name a target that
    /// ValidateScopeAsync can find.
    /// </summary>
    private static readonly string[] ScopeKinds = ["ALL", "ITEM", "CATEGORY", "GROUP", "BRAND", "PRICE_LIST"];

    /// <summary>
    /// The LEFT JOIN keeps a rule in the result when its branch is gone or deleted; BranchCode is
    /// then null. NULLIF turns an empty branchId into NULL so the uuid cast does not fail. The
    /// to_char formats give the same text that NormalizeDate and NormalizeTime produce. Callers
    /// append further AND conditions after the WHERE clause.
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
               d.is_active AS IsActive,
               to_json(d.days_of_week)::text AS DaysJson,
               d.slabs::text AS SlabsJson,
               d.bogo::text AS BogoJson
        FROM discount_rule d
        LEFT JOIN branch b ON b.id = NULLIF(d.scopes->>'branchId', '')::uuid
                          AND b.company_id = d.company_id AND NOT b.is_deleted
        WHERE d.company_id = @CompanyId AND NOT d.is_deleted
        """;

    /// <summary>
    /// Web defaults give camelCase names for the anonymous object in ScopeJson. The naming policy
    /// does not touch dictionary keys, so the snake_case keys written in ValidateTerms are stored
    /// as written.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions WebJson =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    public static async Task<IResult> ListAsync(
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct,
        string? status = null)
    {
        // The gate runs before any database work, so a company without the Sales feature never
        // opens a connection.
        var denied = ApiErrors.FeatureGate(ent, Feature.Sales);
        if (denied is not null) return denied;

        var (statusFilter, statusError) = Garage.MasterActive.ParseStatus(status, "ALL");
        if (statusError is not null) return statusError;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Active rules sort first, then by ascending priority, then by code, which gives a stable
        // order when priorities tie.
        var rules = await conn.QueryAsync<DiscountRuleDto>(new CommandDefinition(
            SelectRules + "\n  AND " + Garage.MasterActive.Clause("d.is_active") + "\n" +
            "ORDER BY d.is_active DESC, d.priority, d.code", new { CompanyId = companyId, Status = statusFilter }, cancellationToken: ct));
        var list = rules.AsList();
        // Each row's JSON text columns are turned into typed day, slab and BOGO lists before the
        // reply is sent.
        foreach (var r in list) Hydrate(r);
        return Results.Ok(list);
    }

    /// <summary>Fills the promotional terms from their JSON columns — the shape the editor
    /// round-trips.</summary>
    private static DiscountRuleDto Hydrate(DiscountRuleDto d)
    {
        // DaysOfWeek is only set when the column holds a JSON array; a NULL day column leaves the
        // DTO's own value.
        if (!string.IsNullOrWhiteSpace(d.DaysJson))
            d.DaysOfWeek = System.Text.Json.JsonSerializer.Deserialize<List<int>>(d.DaysJson, WebJson) ?? [];

        // Stored slabs use the key pct_or_amt; ParseSlabs reads it back and it is exposed again as
        // Pct.
        d.Slabs = PosPromotionsApi.ParseSlabs(d.SlabsJson)
            .Select(s => new DiscountSlabDto(s.QtyFrom, s.QtyTo, s.Pct)).ToList();

        // Reuse the selling engine's reader — one truth for what a BOGO JSON holds.
        var bogo = PosPromotionsApi.ParseBogo(d.BogoJson);
        // Null BOGO JSON gives a null Bogo, so non-BOGO rules report no BOGO terms.
        d.Bogo = bogo is null
            ? null
            : new DiscountBogoDto(bogo.BuyItem, bogo.BuyQty, bogo.GetItem, bogo.GetQty, bogo.MaxRepeats);
        return d;
    }

    /// <summary>Checks the day list (a sorted, de-duplicated 0..6 set), the quantity slabs and the
    /// buy-one-get-one terms, and serializes the slabs and BOGO terms for storage.</summary>
    private static (int[]? Days, string? SlabsJson, string? BogoJson, IResult? Error) ValidateTerms(
        string ruleType, List<int>? days, List<DiscountSlabDto>? slabs, DiscountBogoDto? bogo)
    {
        int[]? dayArr = null;
        // A null or empty list means every day and is stored as NULL. Example: [3, 1, 3] passes
        // the range check and becomes [1, 3].
        if (days is { Count: > 0 })
        {
            if (days.Any(d => d is < 0 or > 6))
                return (null, null, null, ApiErrors.Validation("daysOfWeek values must be 0 (Sunday) to 6 (Saturday)."));
            dayArr = [.. days.Distinct().OrderBy(d => d)];
        }

        string? slabsJson = null;
        // Slab and BOGO terms are read only for their own rule type; for any other type they are
        // ignored and stored as NULL, which clears earlier terms on update.
        if (ruleType == "QTY_SLAB")
        {
            if (slabs is null || slabs.Count == 0)
                return (null, null, null, ApiErrors.Validation("a quantity-slab rule needs at least one slab."));
            // Walk the bands in order: each must start after the last one ended, so they
            // never double-apply the same units.
            decimal previousEnd = 0m;
            // Example: bands 1–5 and 6–open pass. After the first band previousEnd is 5, and 6 >
            // 5. Bands 1–5 and 5–10 fail because 5 <= 5.
            foreach (var slab in slabs.OrderBy(s => s.QtyFrom))
            {
                // A starting quantity of at least zero-plus keeps every band above the initial
                // previousEnd of 0.
                if (slab.QtyFrom <= 0m)
                    return (null, null, null, ApiErrors.Validation("slab qtyFrom must be greater than zero."));
                if (slab.Pct <= 0m || slab.Pct > 100m)
                    return (null, null, null, ApiErrors.Validation("slab pct must be between 0 and 100."));
                if (slab.QtyTo is { } to && to < slab.QtyFrom)
                    return (null, null, null, ApiErrors.Validation("slab qtyTo cannot be below qtyFrom."));
                // This uses the sorted order, so overlap is only checked against the band just
                // before.
                if (slab.QtyFrom <= previousEnd)
                    return (null, null, null, ApiErrors.Validation("slabs must not overlap."));
                // An open-ended band sets previousEnd to decimal.MaxValue, so any band sorted
                // after it is rejected as overlapping.
                previousEnd = slab.QtyTo ?? decimal.MaxValue;
            }
            // Slabs are stored sorted by QtyFrom, whatever order the request used.
            slabsJson = System.Text.Json.JsonSerializer.Serialize(
                slabs.OrderBy(s => s.QtyFrom).Select(s => new Dictionary<string, object?>
                {
                    ["qty_from"] = s.QtyFrom, ["qty_to"] = s.QtyTo, ["pct_or_amt"] = s.Pct
                }), WebJson);
        }

        string? bogoJson = null;
        if (ruleType == "BOGO")
        {
            // A missing BOGO object is rejected here rather than stored as NULL. MaxRepeats of 0
            // passes the next check.
            if (bogo is null || bogo.BuyQty <= 0m || bogo.GetQty <= 0m)
                return (null, null, null, ApiErrors.Validation("a buy-one-get-one rule needs buyQty and getQty above zero."));
            if (bogo.MaxRepeats < 0)
                return (null, null, null, ApiErrors.Validation("maxRepeats cannot be negative."));
            // Blank item codes are stored as JSON null; other codes are trimmed and upper-cased,
            // matching how codes are stored elsewhere in this class.
            bogoJson = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["buy_item"] = NullIfBlank(bogo.BuyItem)?.ToUpperInvariant(),
                ["buy_qty"] = bogo.BuyQty,
                ["get_item"] = NullIfBlank(bogo.GetItem)?.ToUpperInvariant(),
                ["get_qty"] = bogo.GetQty,
                ["max_repeats"] = bogo.MaxRepeats
            }, WebJson);
        }

        return (dayArr, slabsJson, bogoJson, null);
    }

    public static async Task<IResult> CreateAsync(
        CreateDiscountRuleRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var denied = ApiErrors.FeatureGate(ent, Feature.Sales);
        if (denied is not null) return denied;

        // Validate returns non-null rule and scope kinds whenever err is null, which is why the
        // null-forgiving operators below hold.
        var (ruleType, scopeKind, dateFrom, dateTo, timeFrom, timeTo, err) =
            Validate(req.Code, req.Name, req.RuleType, req.Value, req.CouponCode, req.ScopeKind, req.DateFrom, req.DateTo, req.TimeFrom, req.TimeTo, req.MaxCapPct);
        if (err is not null) return err;

        var (days, slabsJson, bogoJson, termError) = ValidateTerms(ruleType!, req.DaysOfWeek, req.Slabs, req.Bogo);
        if (termError is not null) return termError;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The normalized code is used for the duplicate check, the insert and any conflict
        // message, so all three agree.
        var normalizedCode = NormalizeCode(req.Code);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The pre-check ignores deleted rows. A code still held by a deleted rule, or a concurrent
        // insert, surfaces later as a unique violation instead.
        if (await CodeExistsAsync(conn, companyId, normalizedCode, null, ct))
            return ApiErrors.Validation($"discount rule code '{normalizedCode}' already exists in this company.");
        // Branch and scope are checked before the insert so an unknown code returns a validation
        // error rather than a stored dangling reference.
        var (branchId, branchError) = await ResolveBranchIdAsync(conn, companyId, req.BranchCode, ct);
        if (branchError is not null) return branchError;
        if (await ValidateScopeAsync(conn, companyId, scopeKind!, req.ScopeCode, ct) is { } scopeError) return scopeError;
        var scopes = ScopeJson(scopeKind!, req.ScopeCode, req.CustomerGroup, branchId);
        try
        {
            // A null IsActive creates an active rule. A null Days array is stored as SQL NULL,
            // meaning every day.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO discount_rule
                  (company_id, code, name, rule_type, value, coupon_code, scopes, date_from,
                   date_to, time_from, time_to, max_cap_pct, combinable, priority,
                   requires_approval, is_active, updated_by, days_of_week, slabs, bogo)
                VALUES
                  (@CompanyId, @Code, @Name, @RuleType, @Value, @CouponCode, @Scopes::jsonb, @DateFrom::date,
                   @DateTo::date, @TimeFrom::time, @TimeTo::time, @MaxCapPct, @Combinable, @Priority,
                   @RequiresApproval, COALESCE(@IsActive, true), @UserId, @Days::smallint[], @Slabs::jsonb, @Bogo::jsonb)
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                Code = normalizedCode,
                Name = req.Name.Trim(),
                RuleType = ruleType,
                req.Value,
                CouponCode = NullIfBlank(req.CouponCode)?.ToUpperInvariant(),
                Scopes = scopes,
                DateFrom = dateFrom,
                DateTo = dateTo,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                req.MaxCapPct,
                req.Combinable,
                req.Priority,
                req.RequiresApproval,
                req.IsActive,
                UserId = userId,
                Days = days,
                Slabs = slabsJson,
                Bogo = bogoJson
            }, cancellationToken: ct));

            // The new row is re-read through SelectRules so the reply carries the branch code and
            // the formatted dates and times.
            var created = await LoadByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/discount-rules/{id}", created);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Any unique violation that is not the coupon index is reported as a code clash with a
            // deleted rule, since active duplicates were caught by CodeExistsAsync.
            return ex.ConstraintName == CouponIndex
                ? CouponConflict(NullIfBlank(req.CouponCode)?.ToUpperInvariant())
                : ApiErrors.DeletedCodeConflict("discount rule", normalizedCode);
        }
    }

    /// <summary>
    /// The code itself is never changed here. Every other field is overwritten, so an omitted
    /// optional value (coupon, dates, times, days) is cleared rather than kept.
    /// </summary>
    public static async Task<IResult> UpdateAsync(
        Guid id,
        UpdateDiscountRuleRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var denied = ApiErrors.FeatureGate(ent, Feature.Sales);
        if (denied is not null) return denied;

        var (ruleType, scopeKind, dateFrom, dateTo, timeFrom, timeTo, err) =
            Validate("x", req.Name, req.RuleType, req.Value, req.CouponCode, req.ScopeKind, req.DateFrom, req.DateTo, req.TimeFrom, req.TimeTo, req.MaxCapPct);
        if (err is not null) return err;

        var (days, slabsJson, bogoJson, termError) = ValidateTerms(ruleType!, req.DaysOfWeek, req.Slabs, req.Bogo);
        if (termError is not null) return termError;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Missing and soft-deleted rules both give 404, since the check filters out is_deleted.
        if (!await ExistsByIdAsync(conn, companyId, id, ct))
            return ApiErrors.NotFound($"Discount rule {id} not found.");
        var (branchId, branchError) = await ResolveBranchIdAsync(conn, companyId, req.BranchCode, ct);
        if (branchError is not null) return branchError;
        if (await ValidateScopeAsync(conn, companyId, scopeKind!, req.ScopeCode, ct) is { } scopeError) return scopeError;
        var scopes = ScopeJson(scopeKind!, req.ScopeCode, req.CustomerGroup, branchId);
        try
        {
            // COALESCE keeps the current is_active when the request leaves IsActive null; every
            // other column takes the request value as is.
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
                    is_active = COALESCE(@IsActive, is_active),
                    days_of_week = @Days::smallint[],
                    slabs = @Slabs::jsonb,
                    bogo = @Bogo::jsonb,
                    updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new
            {
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                RuleType = ruleType,
                req.Value,
                CouponCode = NullIfBlank(req.CouponCode)?.ToUpperInvariant(),
                Scopes = scopes,
                DateFrom = dateFrom,
                DateTo = dateTo,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                req.MaxCapPct,
                req.Combinable,
                req.Priority,
                req.RequiresApproval,
                req.IsActive,
                UserId = userId,
                Days = days,
                Slabs = slabsJson,
                Bogo = bogoJson
            }, cancellationToken: ct));

            var updated = await LoadByIdAsync(conn, companyId, id, ct);
            return Results.Ok(updated);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation
                                           && ex.ConstraintName == CouponIndex)
        {
            // Only coupon clashes are caught; any other database error propagates to the caller.
            var couponCode = NullIfBlank(req.CouponCode)?.ToUpperInvariant();
            return CouponConflict(couponCode);
        }
    }

    /// <summary>
    /// Used by both create and update, so both report a coupon clash with the same message.
    /// </summary>
    private static IResult CouponConflict(string? couponCode) =>
        ApiErrors.Validation(
            $"couponCode '{couponCode}' is already used by another discount rule in this company — an active one, or one in the recycle bin. Use a different coupon code, or change/remove the coupon on the rule that holds it.");

    /// <summary>
    /// The checks run in a fixed order and stop at the first failure; on failure the first two
    /// tuple fields are empty strings and the caller must only read Error.
    /// </summary>
    private static (string RuleType, string ScopeKind, string? DateFrom, string? DateTo, string? TimeFrom, string? TimeTo, IResult? Error)
        Validate(string code, string? name, string ruleType, decimal? value, string? couponCode, string? scopeKindRaw,
            string? dateFromRaw, string? dateToRaw, string? timeFromRaw, string? timeToRaw, decimal? maxCapPct)
    {
        if (string.IsNullOrWhiteSpace(code))
            return ("", "", null, null, null, null, ApiErrors.Validation("code is required."));
        if (string.IsNullOrWhiteSpace(name))
            return ("", "", null, null, null, null, ApiErrors.Validation("name is required."));
        // A null rule type becomes empty and fails the membership check instead of throwing.
        var normalizedRuleType = ruleType?.Trim().ToUpperInvariant() ?? "";
        if (!RuleTypes.Contains(normalizedRuleType, StringComparer.Ordinal))
            return ("", "", null, null, null, null, ApiErrors.Validation($"ruleType must be one of: {string.Join(", ", RuleTypes)}."));

        // A null value passes all value checks; only PERCENT rules are capped at 100.
        if (value is < 0m)
            return ("", "", null, null, null, null, ApiErrors.Validation("value cannot be negative."));
        if (normalizedRuleType == "PERCENT" && value is > 100m)
            return ("", "", null, null, null, null, ApiErrors.Validation("percent discount value cannot exceed 100."));
        if (normalizedRuleType == "COUPON" && string.IsNullOrWhiteSpace(couponCode))
            return ("", "", null, null, null, null, ApiErrors.Validation("couponCode is required for coupon rules."));
        if (maxCapPct is < 0m or > 100m)
            return ("", "", null, null, null, null, ApiErrors.Validation("maxCapPct must be between 0 and 100."));

        // A blank scope kind defaults to ALL, matching the COALESCE in SelectRules.
        var scopeKind = string.IsNullOrWhiteSpace(scopeKindRaw) ? "ALL" : scopeKindRaw.Trim().ToUpperInvariant();
        if (!ScopeKinds.Contains(scopeKind, StringComparer.Ordinal))
            return ("", "", null, null, null, null, ApiErrors.Validation($"scopeKind must be one of: {string.Join(", ", ScopeKinds)}."));

        var (dateFrom, dateFromError) = NormalizeDate(dateFromRaw, "dateFrom");
        if (dateFromError is not null) return ("", "", null, null, null, null, dateFromError);
        var (dateTo, dateToError) = NormalizeDate(dateToRaw, "dateTo");
        if (dateToError is not null) return ("", "", null, null, null, null, dateToError);
        // Both sides are in yyyy-MM-dd form, which is zero-padded and fixed-width, so an ordinal
        // string comparison gives date order. Equal dates pass. Times get no such order check.
        if (dateFrom is not null && dateTo is not null && string.CompareOrdinal(dateFrom, dateTo) > 0)
            return ("", "", null, null, null, null, ApiErrors.Validation("dateFrom cannot be after dateTo."));

        var (timeFrom, timeFromError) = NormalizeTime(timeFromRaw, "timeFrom");
        if (timeFromError is not null) return ("", "", null, null, null, null, timeFromError);
        var (timeTo, timeToError) = NormalizeTime(timeToRaw, "timeTo");
        if (timeToError is not null) return ("", "", null, null, null, null, timeToError);

        return (normalizedRuleType, scopeKind, dateFrom, dateTo, timeFrom, timeTo, null);
    }

    /// <summary>
    /// Blank input means no limit and is not an error; parsed dates are written back as yyyy-MM-dd
    /// for the ::date cast.
    /// </summary>
    private static (string? Value, IResult? Error) NormalizeDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        return DateOnly.TryParse(value.Trim(), out var date)
            ? (date.ToString("yyyy-MM-dd"), null)
            : (null, ApiErrors.Validation($"{field} must be a date."));
    }

    private static (string? Value, IResult? Error) NormalizeTime(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        // The output keeps hours and minutes only, so an input of 09:30:45 is stored as 09:30.
        return TimeOnly.TryParse(value.Trim(), out var time)
            ? (time.ToString("HH:mm"), null)
            : (null, ApiErrors.Validation($"{field} must be a time."));
    }

    /// <summary>
    /// The property names become the camelCase keys that SelectRules reads with -&gt;&gt;. Scope
    /// code is upper-cased but customer group is only trimmed.
    /// </summary>
    private static string ScopeJson(string scopeKind, string? scopeCode, string? customerGroup, Guid? branchId)
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            scopeKind,
            scopeCode = NullIfBlank(scopeCode)?.ToUpperInvariant(),
            customerGroup = NullIfBlank(customerGroup),
            branchId = branchId?.ToString()
        }, WebJson);

    /// <summary>
    /// Returns null when the scope is acceptable, otherwise a validation result.
    /// </summary>
    private static async Task<IResult?> ValidateScopeAsync(
        NpgsqlConnection conn, Guid companyId, string scopeKind, string? scopeCode, CancellationToken ct)
    {
        if (scopeKind == "ALL") return null;
        if (string.IsNullOrWhiteSpace(scopeCode))
            return ApiErrors.Validation("scopeCode is required unless scopeKind is ALL.");

        // Codes are compared in their trimmed, upper-case form, so the request's case does not
        // matter as long as stored codes are upper-case.
        var code = NormalizeCode(scopeCode);
        // Item and master lookups need an exact code match. A price list matches on code or name,
        // compared in upper case.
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

        // The error shows the normalized code, not the raw input.
        return exists ? null : ApiErrors.Validation($"scopeCode '{code}' was not found for scopeKind {scopeKind}.");
    }

    /// <summary>
    /// Shared existence check for the category, group and brand masters; it is called only with the
    /// fixed table names above.
    /// </summary>
    private static Task<bool> CompanyMasterExistsAsync(
        NpgsqlConnection conn, Guid companyId, string table, string code, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"SELECT EXISTS (SELECT 1 FROM {table} WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));

    /// <summary>
    /// A blank branch code means no branch restriction and is not an error.
    /// </summary>
    private static async Task<(Guid? BranchId, IResult? Error)> ResolveBranchIdAsync(
        NpgsqlConnection conn, Guid companyId, string? branchCode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(branchCode))
            return (null, null);
        var code = NormalizeCode(branchCode);
        // Only active, undeleted branches resolve here, although SelectRules still shows a branch
        // that was deactivated after the rule was saved.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM branch
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        // A missing or inactive branch gives the same message, since the query cannot tell them
        // apart.
        return id is null ? (null, ApiErrors.Validation($"branchCode '{code}' was not found or is inactive.")) : (id, null);
    }

    /// <summary>
    /// ExceptId lets a row be left out of the check; a null ExceptId checks every undeleted rule in
    /// the company.
    /// </summary>
    private static Task<bool> CodeExistsAsync(
        NpgsqlConnection conn, Guid companyId, string code, Guid? exceptId, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1 FROM discount_rule
              WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted
                AND (@ExceptId IS NULL OR id <> @ExceptId)
            )
            """, new { CompanyId = companyId, Code = code, ExceptId = exceptId }, cancellationToken: ct));

    /// <summary>
    /// Scoped to the company, so an id from another company reads as not found.
    /// </summary>
    private static Task<bool> ExistsByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1 FROM discount_rule
              WHERE company_id = @CompanyId AND id = @Id AND NOT is_deleted
            )
            """, new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// QuerySingleAsync throws unless exactly one row matches, so this is only called for an id
    /// just written or confirmed.
    /// </summary>
    private static async Task<DiscountRuleDto> LoadByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        var dto = await conn.QuerySingleAsync<DiscountRuleDto>(new CommandDefinition(
            SelectRules + "\n  AND d.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Hydrate(dto);
    }

    /// <summary>
    /// Assumes a non-null value; callers check for blank input first.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();

    /// <summary>
    /// Gives a trimmed value or null, so whitespace-only input is stored as NULL rather than an
    /// empty string.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
