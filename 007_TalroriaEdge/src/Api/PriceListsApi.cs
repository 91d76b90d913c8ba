/*
 * Serves HTTP handlers for company-scoped price lists and their per-item rates, stored in
 * PostgreSQL and queried through Dapper. Each public handler checks the Masters feature gate
 * first. It then validates and normalizes the request through the private Validate helpers, takes
 * the company and user from the request scope, and turns codes into ids. Handlers that write a
 * single row read it back through the shared SelectLists or SelectRates text, so responses have
 * the same shape as ListAsync. List writes and bulk rate runs use one transaction, so a return
 * before commit undoes the earlier steps. Rates are keyed on list, item, UOM, minimum quantity and
 * start date, and inserts on an existing key revive and update that row instead of adding a
 * duplicate.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

internal static class PriceListsApi
{
    /// <summary>
    /// ValidateList upper-cases the input before an ordinal lookup, so 'sales' is accepted as
    /// SALES. The kind also splits defaults in ClearDefaultsAsync, which gives one default slot per
    /// kind.
    /// </summary>
    private static readonly string[] Kinds = ["SALES", "PURCHASE"];
    /// <summary>
    /// ValidateBulkRate falls back to ITEM_PRICE when the source is blank. The loop in
    /// BulkUpsertRatesAsync maps each source to one column of BulkRateItem.
    /// </summary>
    private static readonly string[] BulkSources = ["ITEM_PRICE", "STANDARD_COST", "EXISTING_RATE"];
    /// <summary>
    /// ALL needs no scopeCode. The other kinds are matched against item, category, group or brand
    /// codes, both in ValidateBulkScopeAsync and in the bulk item query.
    /// </summary>
    private static readonly string[] BulkScopeKinds = ["ALL", "ITEM", "CATEGORY", "GROUP", "BRAND"];
    /// <summary>
    /// PERCENT is the default when the value is blank and scales the basis. AMOUNT adds to the
    /// basis, and SET replaces it outright.
    /// </summary>
    private static readonly string[] BulkAdjustmentKinds = ["PERCENT", "AMOUNT", "SET"];

    /// <summary>
    /// The WHERE is left open so callers can append filters before GroupLists. The left join to
    /// rates gives lists with no live rates a RateCount of 0. COALESCE shows the name as Code when
    /// a list has no code. The base self-join only keeps a parent from the same company that is not
    /// deleted; otherwise BasedOnCode and BasedOnName come back null.
    /// </summary>
    private const string SelectLists = @"SELECT pl.id AS Id,
       COALESCE(pl.code, pl.name) AS Code,
       pl.name AS Name,
       pl.currency AS Currency,
       pl.kind AS Kind,
       to_char(pl.valid_from, 'YYYY-MM-DD') AS ValidFrom,
       to_char(pl.valid_to, 'YYYY-MM-DD') AS ValidTo,
       COALESCE(base.code, base.name) AS BasedOnCode,
       base.name AS BasedOnName,
       pl.based_on_pct AS BasedOnPct,
       pl.is_default AS IsDefault,
       pl.is_active AS IsActive,
       COUNT(r.id)::int AS RateCount
FROM price_list pl
LEFT JOIN price_list base ON base.id = pl.based_on_id AND base.company_id = pl.company_id AND NOT base.is_deleted
LEFT JOIN price_list_rate r ON r.price_list_id = pl.id AND NOT r.is_deleted
WHERE pl.company_id = @CompanyId AND NOT pl.is_deleted";

    /// <summary>
    /// Every non-aggregated column of SelectLists must be listed here for COUNT(r.id) to be valid.
    /// Adding a column to the select means adding it here too.
    /// </summary>
    private const string GroupLists = @"GROUP BY pl.id, pl.code, pl.name, pl.currency, pl.kind, pl.valid_from, pl.valid_to,
         base.code, base.name, pl.based_on_pct, pl.is_default, pl.is_active";

    /// <summary>
    /// The end is left open for appended filters. The inner joins drop rates whose list or item is
    /// deleted. The left join to uom keeps rates with no UOM or a deleted one, which then return a
    /// null UomCode. Company scoping goes through the owning price list.
    /// </summary>
    private const string SelectRates = @"SELECT r.id AS Id,
       COALESCE(pl.code, pl.name) AS PriceListCode,
       pl.name AS PriceListName,
       i.code AS ItemCode,
       i.name AS ItemName,
       u.code AS UomCode,
       r.min_qty AS MinQty,
       r.rate AS Rate,
       to_char(r.valid_from, 'YYYY-MM-DD') AS ValidFrom
FROM price_list_rate r
JOIN price_list pl ON pl.id = r.price_list_id AND NOT pl.is_deleted
JOIN item i ON i.id = r.item_id AND NOT i.is_deleted
LEFT JOIN uom u ON u.id = r.uom_id AND NOT u.is_deleted
WHERE pl.company_id = @CompanyId AND NOT r.is_deleted";

    /// <summary>
    /// Returns the lists that match the status filter plus every live rate in the company, in one
    /// payload. The status filter applies to lists only, so rates of lists the filter excludes are
    /// still returned.
    /// </summary>
    public static async Task<IResult> ListAsync(
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct,
        string? status = null)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Masters);
        if (gate is not null) return gate;
        // A missing status means ALL. The parsed filter is sent as the Status parameter, next to
        // the clause built from pl.is_active.
        var (statusFilter, statusProblem) = MasterActive.ParseStatus(status, "ALL");
        if (statusProblem is not null) return statusProblem;

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Active lists come first, then the default within each group, then the rest by name.
        var lists = await conn.QueryAsync<PriceListDto>(
            new CommandDefinition($@"{SelectLists}
  AND {MasterActive.Clause("pl.is_active")}
{GroupLists}
ORDER BY pl.is_active DESC, pl.is_default DESC, pl.name", new { CompanyId = companyId, Status = statusFilter }, cancellationToken: ct));

        // NULLS FIRST puts a rate with no start date ahead of dated rates for the same list, item
        // and minimum quantity.
        var rates = await conn.QueryAsync<PriceListRateDto>(
            new CommandDefinition($@"{SelectRates}
ORDER BY pl.name, i.code, r.min_qty, r.valid_from NULLS FIRST", new { CompanyId = companyId }, cancellationToken: ct));

        return Results.Ok(new PriceListsDto(lists.AsList(), rates.AsList()));
    }

    public static async Task<IResult> CreateListAsync(
        CreatePriceListRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Masters);
        if (gate is not null) return gate;

        // Checks and normalizes before any database work. The kind comes back upper-cased, and the
        // dates come back as yyyy-MM-dd strings or null.
        var validationProblem = ValidateList(req.Code, req.Name, req.Kind, req.Currency, req.ValidFrom, req.ValidTo, out var kind, out var validFrom, out var validTo);
        if (validationProblem is not null) return validationProblem;
        // The code is stored trimmed and upper-cased, which matches the upper(code) comparison in
        // PriceListCodeExistsAsync. So 'ret-01' and 'RET-01' collide.
        var code = NormalizeCode(req.Code);
        var currency = req.Currency.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The duplicate check, the clearing of defaults and the insert all share this transaction.
        // Any return before CommitAsync disposes it uncommitted, so a default cleared earlier
        // comes back if a later step fails.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // A null exceptId checks the code against every live list in the company.
        if (await PriceListCodeExistsAsync(conn, tx, companyId, code, null, ct))
            return ApiErrors.Validation($"price list code '{code}' already exists in this company.");

        // A blank BasedOnCode gives a null id and no problem. A code or name that matches nothing
        // is a validation error.
        var (basedOnId, basedOnProblem) = await ResolvePriceListIdAsync(conn, tx, companyId, req.BasedOnCode, ct);
        if (basedOnProblem is not null) return basedOnProblem;

        // Clearing inside the same transaction, before the insert, leaves the new row as the
        // single default of its kind.
        if (req.IsDefault)
            await ClearDefaultsAsync(conn, tx, companyId, kind, userId, ct);

        // New lists always start active. The dates are cast from their ISO strings, and a null
        // date stays null.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"
INSERT INTO price_list
  (company_id, code, name, currency, kind, valid_from, valid_to,
   based_on_id, based_on_pct, is_default, is_active, updated_by)
VALUES
  (@CompanyId, @Code, @Name, @Currency, @Kind, @ValidFrom::date, @ValidTo::date,
   @BasedOnId, @BasedOnPct, @IsDefault, true, @UserId)
RETURNING id", new
        {
            CompanyId = companyId,
            Code = code,
            Name = req.Name.Trim(),
            Currency = currency,
            Kind = kind,
            ValidFrom = validFrom,
            ValidTo = validTo,
            BasedOnId = basedOnId,
            req.BasedOnPct,
            req.IsDefault,
            UserId = userId
        }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        var location = $"/api/v1/price-lists/{id}";
        // Reads back after commit through the shared projection, on the same connection and
        // outside any transaction. The response therefore carries the resolved base names and a
        // RateCount of 0.
        var dto = await LoadListByIdAsync(conn, companyId, id, ct);
        return Results.Created(location, dto);
    }

    public static async Task<IResult> UpdateListAsync(
        Guid id,
        UpdatePriceListRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Masters);
        if (gate is not null) return gate;

        // ValidateList requires a non-blank code, so a fixed one is passed here, and updates never
        // touch the stored code. The checks that matter here are on name, kind, currency and
        // dates.
        var validationProblem = ValidateList("x", req.Name, req.Kind, req.Currency, req.ValidFrom, req.ValidTo, out var kind, out var validFrom, out var validTo);
        if (validationProblem is not null) return validationProblem;
        var currency = req.Currency.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The existence check runs inside the transaction and is scoped to the company, so an id
        // from another company reports not found.
        if (!await ExistsByIdAsync(conn, tx, "price_list", companyId, id, ct))
            return ApiErrors.NotFound($"Price list {id} not found.");

        var (basedOnId, basedOnProblem) = await ResolvePriceListIdAsync(conn, tx, companyId, req.BasedOnCode, ct);
        if (basedOnProblem is not null) return basedOnProblem;
        // Rejects a base that resolves to this same list, whether it was given by code or by name.
        if (basedOnId == id)
            return ApiErrors.Validation("basedOnCode cannot point to the same price list.");

        // An inactive list cannot be saved as the default. The request is refused with a conflict
        // before anything is written.
        if (!req.IsActive && req.IsDefault)
            return ApiErrors.Conflict("MASTER_IN_USE", $"{req.Name.Trim()} is the company's default price list. Make another price list the default first.");

        // This also clears the flag on the list being updated. The UPDATE below sets it again from
        // req.IsDefault. When the kind changes, it is the defaults of the new kind that get
        // cleared.
        if (req.IsDefault)
            await ClearDefaultsAsync(conn, tx, companyId, kind, userId, ct);

        // Replaces every editable column from the request and leaves the code column as it was.
        // The company filter keeps the write inside the checked company.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE price_list
SET name = @Name,
    currency = @Currency,
    kind = @Kind,
    valid_from = @ValidFrom::date,
    valid_to = @ValidTo::date,
    based_on_id = @BasedOnId,
    based_on_pct = @BasedOnPct,
    is_default = @IsDefault,
    is_active = @IsActive,
    updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted", new
        {
            Id = id,
            CompanyId = companyId,
            Name = req.Name.Trim(),
            Currency = currency,
            Kind = kind,
            ValidFrom = validFrom,
            ValidTo = validTo,
            BasedOnId = basedOnId,
            req.BasedOnPct,
            req.IsDefault,
            req.IsActive,
            UserId = userId
        }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // Reads back through SelectLists so the response matches the entries ListAsync returns.
        var dto = await LoadListByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    public static async Task<IResult> UpsertRateAsync(
        CreatePriceListRateRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Masters);
        if (gate is not null) return gate;

        // Rejects a blank list or item code and a negative rate or minQty, and normalizes
        // validFrom.
        var validationProblem = ValidateRate(req.PriceListCode, req.ItemCode, req.Rate, req.MinQty, req.ValidFrom, out var validFrom);
        if (validationProblem is not null) return validationProblem;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Runs without a transaction. The list is found by code or name and the item by normalized
        // code. When uomCode is blank, the UOM falls back to the item's base UOM.
        var refs = await ResolveRateRefsAsync(conn, null, companyId, req.PriceListCode, req.ItemCode, req.UomCode, ct);
        if (refs.Problem is not null) return refs.Problem;

        // Inserts or updates on the rate key. An existing row with the same list, item, UOM,
        // minimum quantity and start date gets the new rate and is undeleted, and RETURNING gives
        // its id. Posting 12.5 and then 13 for one key leaves a single row at 13.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"
INSERT INTO price_list_rate (price_list_id, item_id, uom_id, rate, min_qty, valid_from, updated_by)
VALUES (@PriceListId, @ItemId, @UomId, @Rate, @MinQty, @ValidFrom::date, @UserId)
ON CONFLICT (price_list_id, item_id, uom_id, min_qty, valid_from) DO UPDATE
SET rate = EXCLUDED.rate, is_deleted = false, updated_by = EXCLUDED.updated_by
RETURNING id", new
        {
            PriceListId = refs.PriceListId,
            ItemId = refs.ItemId,
            UomId = refs.UomId,
            req.Rate,
            req.MinQty,
            ValidFrom = validFrom,
            UserId = userId
        }, cancellationToken: ct));

        var dto = await LoadRateByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    public static async Task<IResult> UpdateRateAsync(
        Guid id,
        UpdatePriceListRateRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Masters);
        if (gate is not null) return gate;

        var validationProblem = ValidateRate(req.PriceListCode, req.ItemCode, req.Rate, req.MinQty, req.ValidFrom, out var validFrom);
        if (validationProblem is not null) return validationProblem;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Confirms the rate exists and belongs to a live list of this company before anything
        // changes. The UPDATE below filters by id only.
        if (!await RateExistsAsync(conn, companyId, id, ct))
            return ApiErrors.NotFound($"Price rate {id} not found.");

        var refs = await ResolveRateRefsAsync(conn, null, companyId, req.PriceListCode, req.ItemCode, req.UomCode, ct);
        if (refs.Problem is not null) return refs.Problem;
        // Moving a rate onto a key held by another live row is refused here. The rate's own row is
        // excluded by id, so an unchanged key passes.
        if (await RateKeyExistsAsync(conn, id, refs.PriceListId, refs.ItemId, refs.UomId, req.MinQty, validFrom, ct))
            return ApiErrors.Validation("a rate already exists for this price list, item, UOM, minQty, and validFrom.");

        // A soft-deleted row can still hold the same key, as the revive-on-conflict upserts show,
        // and the pre-check skips deleted rows. A clash with such a row therefore arrives as a
        // unique violation and is reported as a deleted-code conflict.
        try
        {
            // Setting is_deleted to false mirrors the upsert. The row keeps its id, so the
            // read-back returns the same rate.
            await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE price_list_rate
SET price_list_id = @PriceListId,
    item_id = @ItemId,
    uom_id = @UomId,
    rate = @Rate,
    min_qty = @MinQty,
    valid_from = @ValidFrom::date,
    is_deleted = false,
    updated_by = @UserId
WHERE id = @Id", new
            {
                Id = id,
                PriceListId = refs.PriceListId,
                ItemId = refs.ItemId,
                UomId = refs.UomId,
                req.Rate,
                req.MinQty,
                ValidFrom = validFrom,
                UserId = userId
            }, cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // The label joins the normalized codes, so 'ret-01' and 'ab-9' show as RET-01/AB-9.
            return ApiErrors.DeletedCodeConflict("price list rate", $"{NormalizeCode(req.PriceListCode)}/{NormalizeCode(req.ItemCode)}");
        }

        var dto = await LoadRateByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Computes and writes one rate for each active, live item in scope on one price list, all in
    /// one transaction. It reports how many items matched, how many were written and how many were
    /// skipped.
    /// </summary>
    public static async Task<IResult> BulkUpsertRatesAsync(
        BulkPriceListRatesRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Masters);
        if (gate is not null) return gate;

        var validationProblem = ValidateBulkRate(
            req.PriceListCode,
            req.Source,
            req.ScopeKind,
            req.ScopeCode,
            req.AdjustmentKind,
            req.AdjustmentValue,
            req.MinQty,
            req.ValidFrom,
            out var source,
            out var scopeKind,
            out var adjustmentKind,
            out var validFrom);
        if (validationProblem is not null) return validationProblem;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The SQL compares codes exactly, so the scope code is upper-cased here. ALL carries no
        // code.
        var scopeCode = scopeKind == "ALL" ? null : NormalizeCode(req.ScopeCode);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Unlike ResolvePriceListIdAsync, a blank code is an error here. The list's code, or its
        // name when it has no code, is kept for the result.
        var priceList = await ResolvePriceListRefAsync(conn, tx, companyId, req.PriceListCode, ct);
        if (priceList.Problem is not null) return priceList.Problem;

        // A blank uomCode gives null, and the item query then uses each item's base UOM.
        var uom = await ResolveUomIdAsync(conn, tx, req.UomCode, ct);
        if (uom.Problem is not null) return uom.Problem;

        // Confirms the scope target exists and is active, so an unknown code fails instead of
        // matching zero items.
        var scopeProblem = await ValidateBulkScopeAsync(conn, tx, companyId, scopeKind, scopeCode, ct);
        if (scopeProblem is not null) return scopeProblem;

        // Returns one row per active, live item in scope. The UOM is the requested one or else the
        // item's base UOM. ItemPrice falls back from min_price to standard_cost to 0. Group,
        // category and brand are joined only when active and live. The rate join uses IS NOT
        // DISTINCT FROM, so a null UOM or start date still matches an existing rate with the same
        // nulls. HasExisting and ExistingRate then describe the exact target key.
        var rows = await conn.QueryAsync<BulkRateItem>(new CommandDefinition(@"
SELECT i.id AS ItemId,
       COALESCE(@UomId::uuid, i.base_uom) AS UomId,
       i.code AS ItemCode,
       COALESCE(i.min_price, i.standard_cost, 0) AS ItemPrice,
       COALESCE(i.standard_cost, 0) AS StandardCost,
       COALESCE(r.rate, 0) AS ExistingRate,
       (r.id IS NOT NULL) AS HasExisting
FROM item i
LEFT JOIN item_group g ON g.id = i.group_id AND g.company_id = i.company_id AND g.is_active AND NOT g.is_deleted
LEFT JOIN item_category c ON c.id = i.category_id AND c.company_id = i.company_id AND c.is_active AND NOT c.is_deleted
LEFT JOIN item_brand b ON b.id = i.brand_id AND b.company_id = i.company_id AND b.is_active AND NOT b.is_deleted
LEFT JOIN price_list_rate r
       ON r.price_list_id = @PriceListId
      AND r.item_id = i.id
      AND r.uom_id IS NOT DISTINCT FROM COALESCE(@UomId::uuid, i.base_uom)
      AND r.min_qty = @MinQty
      AND r.valid_from IS NOT DISTINCT FROM @ValidFrom::date
      AND NOT r.is_deleted
WHERE i.company_id = @CompanyId
  AND i.is_active
  AND NOT i.is_deleted
  AND (
        @ScopeKind = 'ALL'
     OR (@ScopeKind = 'ITEM' AND i.code = @ScopeCode)
     OR (@ScopeKind = 'GROUP' AND g.code = @ScopeCode)
     OR (@ScopeKind = 'CATEGORY' AND c.code = @ScopeCode)
     OR (@ScopeKind = 'BRAND' AND b.code = @ScopeCode)
  )
ORDER BY i.code", new
        {
            CompanyId = companyId,
            PriceListId = priceList.Value!.Id,
            UomId = uom.Id,
            req.MinQty,
            ValidFrom = validFrom,
            ScopeKind = scopeKind,
            ScopeCode = scopeCode
        }, transaction: tx, cancellationToken: ct));

        // rowList.Count becomes the matched total in the result. Every row ends as either upserted
        // or skipped, so those two counts add up to it.
        var rowList = rows.AsList();
        var upserted = 0;
        var skipped = 0;
        foreach (var row in rowList)
        {
            // With source EXISTING_RATE, items with no current rate are skipped unless
            // createMissing is set. When it is set, those items are priced from a basis of 0.
            if (source == "EXISTING_RATE" && !row.HasExisting && !req.CreateMissing)
            {
                skipped++;
                continue;
            }

            // Any source value other than the two named arms uses ItemPrice. Validation only lets
            // ITEM_PRICE reach that arm.
            var basis = source switch
            {
                "STANDARD_COST" => row.StandardCost,
                "EXISTING_RATE" => row.HasExisting ? row.ExistingRate : 0m,
                _ => row.ItemPrice
            };
            // With a basis of 200 and a value of 10: SET gives 10, AMOUNT gives 210, and PERCENT
            // gives 200 + 20 = 220. A value of -10 under PERCENT gives 180.
            var adjusted = adjustmentKind switch
            {
                "SET" => req.AdjustmentValue,
                "AMOUNT" => basis + req.AdjustmentValue,
                _ => basis + (basis * req.AdjustmentValue / 100m)
            };
            // Rounds to four decimals with halves away from zero. For example, 1.23455 becomes
            // 1.2346 and -1.23455 becomes -1.2346.
            adjusted = decimal.Round(adjusted, 4, MidpointRounding.AwayFromZero);
            // A negative result is counted as skipped and not written, matching the non-negative
            // rule in ValidateRate. For example, AMOUNT -50 on a basis of 30 gives -20.
            if (adjusted < 0m)
            {
                skipped++;
                continue;
            }

            // Runs the same upsert as UpsertRateAsync for each item, inside the transaction. If
            // any statement throws, the transaction is disposed uncommitted and no rate from the
            // batch is kept.
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO price_list_rate (price_list_id, item_id, uom_id, rate, min_qty, valid_from, updated_by)
VALUES (@PriceListId, @ItemId, @UomId, @Rate, @MinQty, @ValidFrom::date, @UserId)
ON CONFLICT (price_list_id, item_id, uom_id, min_qty, valid_from) DO UPDATE
SET rate = EXCLUDED.rate,
    is_deleted = false,
    updated_by = EXCLUDED.updated_by", new
            {
                PriceListId = priceList.Value.Id,
                ItemId = row.ItemId,
                UomId = row.UomId,
                Rate = adjusted,
                req.MinQty,
                ValidFrom = validFrom,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));
            upserted++;
        }

        await tx.CommitAsync(ct);
        return Results.Ok(new BulkPriceListRatesResult(priceList.Value.Code, rowList.Count, upserted, skipped));
    }

    /// <summary>
    /// Dapper target for the item lookup in ResolveRateRefsAsync. BaseUom is nullable, and a null
    /// base becomes a null rate UOM when no uomCode is given.
    /// </summary>
    private sealed class ItemRef
    {
        public Guid Id { get; init; }
        public Guid? BaseUom { get; init; }
    }

    /// <summary>
    /// Result of ResolvePriceListRefAsync. Code holds COALESCE(code, name), so a list without a
    /// code reports its name.
    /// </summary>
    private sealed class PriceListRef
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
    }

    /// <summary>
    /// One row of the bulk item query, mapped by Dapper through the SQL aliases. ExistingRate is 0
    /// whenever HasExisting is false.
    /// </summary>
    private sealed class BulkRateItem
    {
        public Guid ItemId { get; init; }
        public Guid? UomId { get; init; }
        public string ItemCode { get; init; } = "";
        public decimal ItemPrice { get; init; }
        public decimal StandardCost { get; init; }
        public decimal ExistingRate { get; init; }
        public bool HasExisting { get; init; }
    }

    /// <summary>
    /// Every out value is assigned up front, so each early return leaves them defined. Callers only
    /// read them when the result is null.
    /// </summary>
    private static IResult? ValidateList(
        string code,
        string name,
        string? kindRaw,
        string? currencyRaw,
        string? fromRaw,
        string? toRaw,
        out string kind,
        out string? validFrom,
        out string? validTo)
    {
        kind = "";
        validFrom = null;
        validTo = null;
        if (string.IsNullOrWhiteSpace(code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(name)) return ApiErrors.Validation("name is required.");

        kind = kindRaw?.Trim().ToUpperInvariant() ?? "";
        if (!Kinds.Contains(kind, StringComparer.Ordinal))
            return ApiErrors.Validation($"kind must be one of: {string.Join(", ", Kinds)}.");

        // Trimmed and upper-cased first, so ' usd ' becomes USD and passes the three-character
        // length test.
        var currency = currencyRaw?.Trim().ToUpperInvariant();
        if (currency is null || currency.Length != 3)
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        var fromProblem = NormalizeDate(fromRaw, "validFrom");
        if (fromProblem.Problem is not null) return fromProblem.Problem;
        var toProblem = NormalizeDate(toRaw, "validTo");
        if (toProblem.Problem is not null) return toProblem.Problem;
        validFrom = fromProblem.Value;
        validTo = toProblem.Value;
        // Both values are normalized yyyy-MM-dd strings, whose ordinal order equals calendar
        // order, so a string comparison is enough. An open end on either side skips the check.
        if (validFrom is not null && validTo is not null && string.CompareOrdinal(validFrom, validTo) > 0)
            return ApiErrors.Validation("validFrom cannot be after validTo.");

        return null;
    }

    private static IResult? ValidateRate(
        string? priceListCode,
        string? itemCode,
        decimal rate,
        decimal minQty,
        string? validFromRaw,
        out string? validFrom)
    {
        validFrom = null;
        if (string.IsNullOrWhiteSpace(priceListCode)) return ApiErrors.Validation("priceListCode is required.");
        if (string.IsNullOrWhiteSpace(itemCode)) return ApiErrors.Validation("itemCode is required.");
        if (rate < 0m) return ApiErrors.Validation("rate cannot be negative.");
        // A minQty of 0 is allowed; only negative values fail.
        if (minQty < 0m) return ApiErrors.Validation("minQty cannot be negative.");
        var validFromProblem = NormalizeDate(validFromRaw, "validFrom");
        if (validFromProblem.Problem is not null) return validFromProblem.Problem;
        validFrom = validFromProblem.Value;
        return null;
    }

    private static IResult? ValidateBulkRate(
        string? priceListCode,
        string? sourceRaw,
        string? scopeKindRaw,
        string? scopeCode,
        string? adjustmentKindRaw,
        decimal adjustmentValue,
        decimal minQty,
        string? validFromRaw,
        out string source,
        out string scopeKind,
        out string adjustmentKind,
        out string? validFrom)
    {
        source = "";
        scopeKind = "";
        adjustmentKind = "";
        validFrom = null;
        if (string.IsNullOrWhiteSpace(priceListCode)) return ApiErrors.Validation("priceListCode is required.");

        // A blank source, scope kind or adjustment kind falls back to ITEM_PRICE, ALL or PERCENT
        // before the membership check.
        source = string.IsNullOrWhiteSpace(sourceRaw) ? "ITEM_PRICE" : sourceRaw.Trim().ToUpperInvariant();
        if (!BulkSources.Contains(source, StringComparer.Ordinal))
            return ApiErrors.Validation($"source must be one of: {string.Join(", ", BulkSources)}.");

        scopeKind = string.IsNullOrWhiteSpace(scopeKindRaw) ? "ALL" : scopeKindRaw.Trim().ToUpperInvariant();
        if (!BulkScopeKinds.Contains(scopeKind, StringComparer.Ordinal))
            return ApiErrors.Validation($"scopeKind must be one of: {string.Join(", ", BulkScopeKinds)}.");
        // scopeCode is required only for scopes other than ALL. With ALL it is ignored.
        if (scopeKind != "ALL" && string.IsNullOrWhiteSpace(scopeCode))
            return ApiErrors.Validation("scopeCode is required unless scopeKind is ALL.");

        adjustmentKind = string.IsNullOrWhiteSpace(adjustmentKindRaw) ? "PERCENT" : adjustmentKindRaw.Trim().ToUpperInvariant();
        if (!BulkAdjustmentKinds.Contains(adjustmentKind, StringComparer.Ordinal))
            return ApiErrors.Validation($"adjustmentKind must be one of: {string.Join(", ", BulkAdjustmentKinds)}.");
        // Only SET rejects a negative value, because PERCENT and AMOUNT may lower prices. A
        // negative result from those is skipped per item in the loop.
        if (adjustmentKind == "SET" && adjustmentValue < 0m)
            return ApiErrors.Validation("adjustmentValue cannot be negative when adjustmentKind is SET.");

        if (minQty < 0m) return ApiErrors.Validation("minQty cannot be negative.");
        var validFromProblem = NormalizeDate(validFromRaw, "validFrom");
        if (validFromProblem.Problem is not null) return validFromProblem.Problem;
        validFrom = validFromProblem.Value;
        return null;
    }

    /// <summary>
    /// Blank input means no date and no problem. DateOnly.TryParse uses the current culture, so
    /// that culture decides which input forms are accepted. The output is always yyyy-MM-dd, the
    /// form used by the ::date casts and the ordinal comparison in ValidateList.
    /// </summary>
    private static (string? Value, IResult? Problem) NormalizeDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        return DateOnly.TryParse(value.Trim(), out var date)
            ? (date.ToString("yyyy-MM-dd"), null)
            : (null, ApiErrors.Validation($"{field} must be a date."));
    }

    /// <summary>
    /// Accepts a list code or a name. The code is compared with upper(code) after normalization,
    /// and the name is compared case-insensitively on the trimmed text. When several rows match,
    /// active lists win, then the alphabetically first name. An inactive list is still found if no
    /// active one matches. Blank input returns (null, null), which the list handlers use to mean no
    /// base list.
    /// </summary>
    private static async Task<(Guid? Value, IResult? Problem)> ResolvePriceListIdAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        string? codeOrName,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(codeOrName)) return (null, null);
        var raw = codeOrName.Trim();
        var code = NormalizeCode(raw);
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(@"
SELECT id
FROM price_list
WHERE company_id = @CompanyId AND NOT is_deleted
  AND (upper(code) = @Code OR lower(name) = lower(@Text))
ORDER BY is_active DESC, name
LIMIT 1", new { CompanyId = companyId, Code = code, Text = raw }, transaction: tx, cancellationToken: ct));
        return id is null
            ? (null, ApiErrors.Validation($"priceListCode '{raw}' was not found."))
            : (id, null);
    }

    /// <summary>
    /// Matches the same way as ResolvePriceListIdAsync. Blank input is an error here, and the id
    /// comes back with the display code the bulk result needs.
    /// </summary>
    private static async Task<(PriceListRef? Value, IResult? Problem)> ResolvePriceListRefAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? codeOrName,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(codeOrName)) return (null, ApiErrors.Validation("priceListCode is required."));
        var raw = codeOrName.Trim();
        var code = NormalizeCode(raw);
        var item = await conn.QuerySingleOrDefaultAsync<PriceListRef>(new CommandDefinition(@"
SELECT id AS Id, COALESCE(code, name) AS Code
FROM price_list
WHERE company_id = @CompanyId AND NOT is_deleted
  AND (upper(code) = @Code OR lower(name) = lower(@Text))
ORDER BY is_active DESC, name
LIMIT 1", new { CompanyId = companyId, Code = code, Text = raw }, transaction: tx, cancellationToken: ct));
        return item is null
            ? (null, ApiErrors.Validation($"priceListCode '{raw}' was not found."))
            : (item, null);
    }

    /// <summary>
    /// A blank code returns (null, null), so the item query falls back to each item's base UOM. A
    /// UOM is matched by its normalized code among active, live rows. ExecuteScalar takes the first
    /// row when more than one matches.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Problem)> ResolveUomIdAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        string? uomCode,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(uomCode)) return (null, null);
        var code = NormalizeCode(uomCode);
        var uomId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(@"SELECT id FROM uom WHERE code = @Code AND is_active AND NOT is_deleted", new { Code = code }, transaction: tx, cancellationToken: ct));
        return uomId is null
            ? (null, ApiErrors.Validation($"uomCode '{uomCode.Trim()}' was not found."))
            : (uomId, null);
    }

    /// <summary>
    /// Returns null when the target exists and is active. ITEM is checked inline against the item
    /// table, and the three master tables go through CompanyMasterExistsAsync. scopeCode arrives
    /// upper-cased and is compared exactly.
    /// </summary>
    private static async Task<IResult?> ValidateBulkScopeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string scopeKind,
        string? scopeCode,
        CancellationToken ct)
    {
        if (scopeKind == "ALL") return null;
        if (string.IsNullOrWhiteSpace(scopeCode))
            return ApiErrors.Validation("scopeCode is required unless scopeKind is ALL.");

        var exists = scopeKind switch
        {
            "ITEM" => await conn.ExecuteScalarAsync<bool>(new CommandDefinition(@"
SELECT EXISTS (
  SELECT 1 FROM item
  WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
)", new { CompanyId = companyId, Code = scopeCode }, transaction: tx, cancellationToken: ct)),
            "CATEGORY" => await CompanyMasterExistsAsync(conn, tx, companyId, "item_category", scopeCode, ct),
            "GROUP" => await CompanyMasterExistsAsync(conn, tx, companyId, "item_group", scopeCode, ct),
            "BRAND" => await CompanyMasterExistsAsync(conn, tx, companyId, "item_brand", scopeCode, ct),
            _ => false
        };

        return exists ? null : ApiErrors.Validation($"scopeCode '{scopeCode}' was not found for scopeKind {scopeKind}.");
    }

    /// <summary>
    /// Resolves the list, the item and the UOM in that order and stops at the first failure,
    /// returning empty ids with the problem. ValidateRate has already rejected a blank list code,
    /// so a null problem from ResolvePriceListIdAsync means an id was found. The null-forgiving
    /// access in the return relies on this.
    /// </summary>
    private static async Task<(Guid PriceListId, Guid ItemId, Guid? UomId, IResult? Problem)> ResolveRateRefsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        string? priceListCode,
        string itemCode,
        string? uomCode,
        CancellationToken ct)
    {
        var (priceListId, priceListProblem) = await ResolvePriceListIdAsync(conn, tx, companyId, priceListCode, ct);
        if (priceListProblem is not null)
            return (Guid.Empty, Guid.Empty, null, priceListProblem);

        var item = await conn.QuerySingleOrDefaultAsync<ItemRef>(new CommandDefinition(@"
SELECT id AS Id, base_uom AS BaseUom
FROM item
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted", new { CompanyId = companyId, Code = NormalizeCode(itemCode) }, transaction: tx, cancellationToken: ct));
        if (item is null)
            return (Guid.Empty, Guid.Empty, null, ApiErrors.Validation($"itemCode '{itemCode.Trim()}' was not found."));

        Guid? uomId;
        if (string.IsNullOrWhiteSpace(uomCode))
        {
            // A blank uomCode takes the item's base UOM, which may itself be null.
            uomId = item.BaseUom;
        }
        else
        {
            uomId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(@"SELECT id FROM uom WHERE code = @Code AND is_active AND NOT is_deleted", new { Code = NormalizeCode(uomCode) }, transaction: tx, cancellationToken: ct));
            if (uomId is null)
                return (Guid.Empty, Guid.Empty, null, ApiErrors.Validation($"uomCode '{uomCode.Trim()}' was not found."));
        }

        return (priceListId!.Value, item.Id, uomId, null);
    }

    /// <summary>
    /// Checks for a duplicate code among live lists, ignoring case through upper(code). exceptId
    /// leaves out one row by id; null leaves out none.
    /// </summary>
    private static Task<bool> PriceListCodeExistsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string code,
        Guid? exceptId,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(@"
SELECT EXISTS (
  SELECT 1 FROM price_list
  WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted
    AND (@ExceptId IS NULL OR id <> @ExceptId)
)", new { CompanyId = companyId, Code = code, ExceptId = exceptId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// The table name is put into the SQL text, not bound as a parameter. The only caller in this
    /// class passes the literal price_list.
    /// </summary>
    private static Task<bool> ExistsByIdAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        string table,
        Guid companyId,
        Guid id,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition($"SELECT EXISTS (SELECT 1 FROM {table} WHERE company_id = @CompanyId AND id = @Id AND NOT is_deleted)", new { CompanyId = companyId, Id = id }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Like ExistsByIdAsync, the table name goes into the SQL text; the callers pass item_category,
    /// item_group or item_brand. Only active, live rows of the company count.
    /// </summary>
    private static Task<bool> CompanyMasterExistsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string table,
        string code,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition($"SELECT EXISTS (SELECT 1 FROM {table} WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted)", new { CompanyId = companyId, Code = code }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Runs without a transaction. A rate counts only if it and its list are both live and the list
    /// belongs to the company.
    /// </summary>
    private static Task<bool> RateExistsAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid id,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(@"
SELECT EXISTS (
  SELECT 1
  FROM price_list_rate r
  JOIN price_list pl ON pl.id = r.price_list_id
  WHERE pl.company_id = @CompanyId AND r.id = @Id AND NOT r.is_deleted AND NOT pl.is_deleted
)", new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// Compares the rate key with IS NOT DISTINCT FROM, so two null UOMs or two null start dates
    /// count as equal, which plain = would not do. The row being edited is excluded by id, and
    /// soft-deleted rows are ignored.
    /// </summary>
    private static Task<bool> RateKeyExistsAsync(
        NpgsqlConnection conn,
        Guid exceptId,
        Guid priceListId,
        Guid itemId,
        Guid? uomId,
        decimal minQty,
        string? validFrom,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(@"
SELECT EXISTS (
  SELECT 1
  FROM price_list_rate
  WHERE price_list_id = @PriceListId AND item_id = @ItemId
    AND uom_id IS NOT DISTINCT FROM @UomId
    AND min_qty = @MinQty
    AND valid_from IS NOT DISTINCT FROM @ValidFrom::date
    AND id <> @ExceptId
    AND NOT is_deleted
)", new
        {
            PriceListId = priceListId,
            ItemId = itemId,
            UomId = uomId,
            MinQty = minQty,
            ValidFrom = validFrom,
            ExceptId = exceptId
        }, cancellationToken: ct));

    /// <summary>
    /// Clears the flag on every live list of one kind in the company, so the caller's list can then
    /// be the single default of that kind. It runs in the caller's transaction, so a failed save
    /// brings the old default back.
    /// </summary>
    private static Task ClearDefaultsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string kind,
        Guid userId,
        CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(@"
UPDATE price_list
SET is_default = false, updated_by = @UserId
WHERE company_id = @CompanyId AND kind = @Kind AND is_default AND NOT is_deleted", new
        {
            CompanyId = companyId,
            Kind = kind,
            UserId = userId
        }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Grouping by pl.id gives one row per list. QuerySingleAsync throws if no row, or more than
    /// one, comes back.
    /// </summary>
    private static Task<PriceListDto> LoadListByIdAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid id,
        CancellationToken ct) =>
        conn.QuerySingleAsync<PriceListDto>(new CommandDefinition($@"{SelectLists}
  AND pl.id = @Id
{GroupLists}", new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// Reads one rate back by id through SelectRates, so the shape matches the rates in ListAsync.
    /// </summary>
    private static Task<PriceListRateDto> LoadRateByIdAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid id,
        CancellationToken ct) =>
        conn.QuerySingleAsync<PriceListRateDto>(new CommandDefinition($@"{SelectRates}
  AND r.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>
    /// Trims and upper-cases with the invariant culture, so codes compare the same way whatever the
    /// server culture is.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();
}
