/*
 * Exposes HTTP endpoints that list, create and patch currency rows in Postgres, return one
 * currency's formatting shape, and list, look up, upsert and soft-delete per-company FX rates.
 * Handlers check the request's shape with pure helpers before opening a connection. The update
 * path also reloads the stored row and re-checks the merged result. Commands run through Dapper
 * against the currency, fx_rate and company tables, and results map to contract DTOs through the
 * dynamic mappers or typed queries. Writes pass the MultiCurrency feature gate and stamp
 * updated_by with the user id from RequestScope, and rate queries are scoped by its company id;
 * the base currency always converts at 1 without a stored rate row.
 */
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using static Talroria.Edge.Api.Garage.MasterActive;

namespace Talroria.Edge.Api;

// ═══════════════════════════════════════════════════════════════════════════
// Currencies and the company's FX rates.
//
// A currency's SHAPE is data (CurrencyDto): decimals, unit/subunit, symbol
// placement, rounding step. Everything that formats or rounds money reads it;
// nothing in this assembly hard-codes "two decimals" or "divide by 100" — that
// is the whole point (AED/OMR are 3-decimal, a fils is not a cent).
//
// Two rules are enforced here AND on migration 034's tables, because the API
// alone is not the only writer:
//
//   ▸ decimals and subunit_ratio are VALIDATED TOGETHER. A caller who sends
//     "subunitRatio": 1000, "decimals": 2 gets 422 DECIMALS_RATIO_MISMATCH —
//     never a silent correction to whichever one felt likelier.
//   ▸ The single is_base row is maintained atomically — making one currency
//     base demotes the previous one in the same statement batch.
//
// Deactivation is refused while a currency is base.
// ═══════════════════════════════════════════════════════════════════════════

public static class CurrenciesApi
{
    /// <summary>
    /// Upper bound for decimals on both create and patch. It equals the largest value
    /// DecimalsForRatio can demand (ratio 1000 → 3), so a 4 is refused here as a plain validation
    /// error before the ratio check runs.
    /// </summary>
    private const int MaxDecimals = 3;
    /// <summary>
    /// Used only in the SUBUNIT_RATIO_INVALID message; the cases in DecimalsForRatio are what
    /// actually decide, so the two must be kept in step by hand.
    /// </summary>
    private const string AllowedRatios = "1, 10, 100 or 1000";
    /// <summary>
    /// Rates must stay strictly below this: numeric(18,6) leaves 12 integer digits, so
    /// 999999999999.999999 is the largest storable rate and 1e12 itself is refused before Postgres
    /// would raise an overflow.
    /// </summary>
    private static readonly decimal MaxRate = 1_000_000_000_000m; // numeric(18,6) ceiling
    /// <summary>
    /// numeric(18,4) leaves 14 integer digits, so a step must stay below 1e14; ValidateRoundingStep
    /// refuses anything at or above it.
    /// </summary>
    private static readonly decimal MaxRoundingStep = 100_000_000_000_000m; // numeric(18,4) ceiling

    // ─── SQL ─────────────────────────────────────────────────────────────
    // One projection per shape, because the DTOs carry different fields.
    // Postgres folds the unquoted aliases to lower case, which is what the
    // dynamic mappers below read.

    private const string SelectCurrencies =
        """
        SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, symbol AS Symbol,
               decimals::int AS Decimals, is_base AS IsBase, is_active AS IsActive,
               unit_name AS UnitName, unit_name_plural AS UnitNamePlural,
               unit_name_ar AS UnitNameAr,
               subunit_name AS SubunitName, subunit_name_plural AS SubunitNamePlural,
               subunit_name_ar AS SubunitNameAr,
               subunit_ratio AS SubunitRatio, symbol_position AS SymbolPosition,
               rounding_step AS RoundingStep, denominations AS Denominations
        FROM currency
        WHERE NOT is_deleted
        """;

    /// <summary>
    /// Narrower projection for the format endpoint: no id, names or flags, and the lookup is by
    /// code rather than id. Soft-deleted rows stay invisible here, as in the main projection.
    /// </summary>
    private const string SelectCurrencyFormat =
        """
        SELECT code AS Code, symbol AS Symbol, symbol_position AS SymbolPosition,
               decimals::int AS Decimals, subunit_ratio AS SubunitRatio,
               unit_name AS UnitName, unit_name_plural AS UnitNamePlural,
               unit_name_ar AS UnitNameAr,
               subunit_name AS SubunitName, subunit_name_plural AS SubunitNamePlural,
               subunit_name_ar AS SubunitNameAr, rounding_step AS RoundingStep,
               denominations AS Denominations
        FROM currency
        WHERE code = @Code AND NOT is_deleted
        """;

    /// <summary>
    /// Rate projection shared by the list and latest lookups. The date is rendered as text, so
    /// FxRateDto carries a yyyy-MM-dd string, and the company_id filter is built in, so callers
    /// append further conditions starting with AND.
    /// </summary>
    private const string SelectFxRates =
        """
        SELECT id AS Id, currency AS Currency,
               to_char(rate_date, 'YYYY-MM-DD') AS RateDate, rate AS Rate
        FROM fx_rate
        WHERE company_id = @CompanyId AND NOT is_deleted
        """;

    // ─── Row mapping ─────────────────────────────────────────────────────

    private static CurrencyDto MapCurrency(dynamic row) =>
        new CurrencyDto(
            (Guid)row.id, (string)row.code, (string)row.name, (string)row.namear, (string)row.symbol,
            (int)row.decimals, (bool)row.isbase, (bool)row.isactive,
            (string)row.unitname, (string)row.unitnameplural, (string)row.unitnamear,
            (string)row.subunitname, (string)row.subunitnameplural, (string)row.subunitnamear,
            (int)row.subunitratio, (string)row.symbolposition, (decimal?)row.roundingstep,
            (decimal[])row.denominations);

    /// <summary>
    /// Arguments are positional, so their order must follow CurrencyFormatDto's constructor and the
    /// columns of SelectCurrencyFormat.
    /// </summary>
    private static CurrencyFormatDto MapCurrencyFormat(dynamic row) =>
        new CurrencyFormatDto(
            (string)row.code, (string)row.symbol, (string)row.symbolposition,
            (int)row.decimals, (int)row.subunitratio,
            (string)row.unitname, (string)row.unitnameplural, (string)row.unitnamear,
            (string)row.subunitname, (string)row.subunitnameplural, (string)row.subunitnamear,
            (decimal?)row.roundingstep, (decimal[])row.denominations);

    // ══════════════════════════════════════════════════════════════════════
    // ROUTES
    // ══════════════════════════════════════════════════════════════════════

    public static void MapTalroriaCurrencies(this IEndpointRouteBuilder api)
    {
        // The {id:guid} constraint keeps non-GUID ids from ever reaching UpdateCurrencyAsync,
        // while {code} is unconstrained and is checked by NormalizeCode inside the handler.
        api.MapGet("currencies", ListCurrenciesAsync);
        api.MapPost("currencies", CreateCurrencyAsync);
        api.MapPut("currencies/{id:guid}", UpdateCurrencyAsync);
        api.MapGet("currencies/{code}/format", GetCurrencyFormatAsync);

        // "latest" is a literal GET segment and the only {id} route is DELETE with a GUID
        // constraint, so the rate routes never compete for one request.
        api.MapGet("fx-rates", ListFxRatesAsync);
        api.MapGet("fx-rates/latest", LatestFxRateAsync);
        api.MapPost("fx-rates", UpsertFxRateAsync);
        api.MapDelete("fx-rates/{id:guid}", DeleteFxRateAsync);
    }

    // ─── Currencies ──────────────────────────────────────────────────────

    public static async Task<IResult> ListCurrenciesAsync(
        NpgsqlDataSource db,
        CancellationToken ct,
        string? status = null)
    {
        // ParseStatus, defaulting to "ALL" when status is omitted, yields either a filter value or
        // a ready error result; a non-null error is returned before any connection is opened.
        var (statusFilter, bad) = ParseStatus(status, "ALL");
        if (bad != null) return bad;

        await using var conn = await db.OpenConnectionAsync(ct);
        // The clause is joined after the projection's WHERE NOT is_deleted, and the parsed filter
        // is bound as @Status. Active rows sort first, then rows sort alphabetically by code
        // within each group.
        var rows = await conn.QueryAsync(
            new CommandDefinition(
                SelectCurrencies + "\n  AND " + Clause("is_active") + "\nORDER BY is_active DESC, code",
                new { Status = statusFilter },
                cancellationToken: ct));

        // Rows come back as dynamic objects, so each one goes through MapCurrency before the list
        // is returned.
        return Results.Ok(rows.Select(MapCurrency).AsList());
    }

    /// <summary>
    /// Creates a currency, or revives a soft-deleted one with the same code, optionally making it
    /// the new base in the same statement.
    /// </summary>
    public static async Task<IResult> CreateCurrencyAsync(
        CreateCurrencyRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // The gate runs first: without the MultiCurrency entitlement, not even validation is
        // performed.
        var gate = ApiErrors.FeatureGate(ent, Feature.MultiCurrency);
        if (gate != null) return gate;

        var code = NormalizeCode(req.Code);
        if (code == null)
            return ApiErrors.Validation("code must be exactly 3 letters (ISO 4217, e.g. AED).");
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("name is required.");
        // Only the 0–3 range is checked here; whether decimals agree with the ratio is a separate
        // 422 further down.
        if (req.Decimals is < 0 or > MaxDecimals)
            return ApiErrors.Validation($"decimals must be between 0 and {MaxDecimals}.");

        // Pure-data rules answer before the database is touched.
        if (req.IsBase && !req.IsActive)
            return Unprocessable("BASE_REQUIRED", "the base currency must be active.");

        // Example: subunitRatio 1000 with decimals 2 returns DECIMALS_RATIO_MISMATCH, while 1000
        // with 3 passes.
        var pair = ValidateSubunitPair(req.SubunitRatio, req.Decimals);
        if (pair != null) return pair;

        // An omitted symbolPosition passes with a null result, which the insert below replaces
        // with PREFIX.
        if (!TrySymbolPosition(req.SymbolPosition, out var symbolPosition))
            return Unprocessable("SYMBOL_POSITION_INVALID", "symbolPosition must be PREFIX or SUFFIX.");

        // The step is checked against the requested decimals: 0.25 passes at 2 decimals but is
        // refused at 0.
        var stepCheck = ValidateRoundingStep(req.RoundingStep, req.Decimals);
        if (stepCheck != null) return stepCheck;

        // The user id goes into updated_by both on the inserted row and on any previous base row
        // that the statement demotes.
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The transaction matters because of the CTE. Postgres runs the demoting UPDATE even when
        // the INSERT returns no row, so only the rollback restores the previous base after a
        // duplicate code.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // When IsBase is true, the CTE clears is_base on every other live base row, then the
        // INSERT adds the new row. On a code conflict, the row is taken over only if it is
        // soft-deleted, and it is revived under its old id with the new shape. A live row is left
        // untouched and RETURNING yields nothing, which arrives as a null Guid. Demoted rows are
        // live while a taken-over row is deleted, so no row is written twice.
        var id = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(
                """
                WITH cleared AS (
                    UPDATE currency
                    SET    is_base = false, updated_by = @UserId
                    WHERE  @IsBase::bool AND is_base AND NOT is_deleted
                    RETURNING id
                )
                INSERT INTO currency
                  (code, name, name_ar, symbol, decimals, is_base, is_active,
                   unit_name, unit_name_plural, unit_name_ar,
                   subunit_name, subunit_name_plural, subunit_name_ar,
                   subunit_ratio, symbol_position, rounding_step, updated_by)
                VALUES
                  (@Code, @Name, @NameAr, @Symbol, @Decimals::smallint, @IsBase, @IsActive,
                   @UnitName, @UnitNamePlural, @UnitNameAr,
                   @SubunitName, @SubunitNamePlural, @SubunitNameAr,
                   @SubunitRatio::int, @SymbolPosition, @RoundingStep::numeric, @UserId)
                ON CONFLICT (code) DO UPDATE
                    SET name                = EXCLUDED.name,
                        name_ar             = EXCLUDED.name_ar,
                        symbol              = EXCLUDED.symbol,
                        decimals            = EXCLUDED.decimals,
                        is_base             = EXCLUDED.is_base,
                        is_active           = EXCLUDED.is_active,
                        unit_name           = EXCLUDED.unit_name,
                        unit_name_plural    = EXCLUDED.unit_name_plural,
                        unit_name_ar        = EXCLUDED.unit_name_ar,
                        subunit_name        = EXCLUDED.subunit_name,
                        subunit_name_plural = EXCLUDED.subunit_name_plural,
                        subunit_name_ar     = EXCLUDED.subunit_name_ar,
                        subunit_ratio       = EXCLUDED.subunit_ratio,
                        symbol_position     = EXCLUDED.symbol_position,
                        rounding_step       = EXCLUDED.rounding_step,
                        is_deleted          = false,
                        updated_by          = EXCLUDED.updated_by
                    WHERE currency.is_deleted
                RETURNING id
                """,
                new
                {
                    Code = code,
                    Name = req.Name.Trim(),
                    NameAr = NullIfBlank(req.NameAr),
                    Symbol = NullIfBlank(req.Symbol),
                    req.Decimals,
                    req.IsBase,
                    req.IsActive,
                    UnitName = NullIfBlank(req.UnitName),
                    UnitNamePlural = NullIfBlank(req.UnitNamePlural),
                    UnitNameAr = NullIfBlank(req.UnitNameAr),
                    SubunitName = NullIfBlank(req.SubunitName),
                    SubunitNamePlural = NullIfBlank(req.SubunitNamePlural),
                    SubunitNameAr = NullIfBlank(req.SubunitNameAr),
                    req.SubunitRatio,
                    SymbolPosition = symbolPosition ?? "PREFIX",
                    req.RoundingStep,
                    UserId = userId
                },
                transaction: tx, cancellationToken: ct));

        if (id == null)
        {
            // The upsert can still lose if the existing row is LIVE — a
            // currency already in use is not something POST overwrites: it gets a
            // 422, not a silent rename of posted history.
            await tx.RollbackAsync(ct);
            // Reached only after the rollback, so a base currency demoted by the CTE keeps its
            // flag as well.
            return Unprocessable("DUPLICATE_CODE", $"currency code '{code}' already exists.");
        }

        // Commit before reading back. The read below runs on the same connection outside the
        // transaction and sees the committed row, whether freshly inserted or revived.
        await tx.CommitAsync(ct);
        var created = await GetCurrencyAsync(conn, id.Value, ct);
        // The location uses the returned id, which for a revived code is the soft-deleted row's
        // original id rather than a new one.
        return Results.Created($"/api/v1/currencies/{id}", created);
    }

    /// <summary>
    /// Partial update: any field left null in the request keeps its stored value, and base/active
    /// and decimals/ratio rules are checked on the merged result.
    /// </summary>
    public static async Task<IResult> UpdateCurrencyAsync(
        Guid id,
        UpdateCurrencyRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.MultiCurrency);
        if (gate != null) return gate;

        // A null name means "keep"; an explicitly blank one is refused here rather than passed on,
        // where NullIfBlank would quietly turn it into "keep".
        if (req.Name != null && string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("name cannot be blank.");
        // A null Decimals matches neither branch of the pattern, so only supplied values are
        // range-checked.
        if (req.Decimals is < 0 or > MaxDecimals)
            return ApiErrors.Validation($"decimals must be between 0 and {MaxDecimals}.");
        if (req.ClearRoundingStep && req.RoundingStep != null)
            return ApiErrors.Validation("send either roundingStep or clearRoundingStep — the two contradict each other.");

        // Unlike create, an omitted position stays null here and the SQL's COALESCE keeps the
        // stored one.
        if (!TrySymbolPosition(req.SymbolPosition, out var symbolPosition))
            return Unprocessable("SYMBOL_POSITION_INVALID", "symbolPosition must be PREFIX or SUFFIX.");

        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Reload the row so the merged (stored + patch) shape is re-validated
        // and the base/active rules can be checked against what would persist.
        var row = await conn.QuerySingleOrDefaultAsync(
            new CommandDefinition(SelectCurrencies + "\n  AND id = @Id", new { Id = id }, cancellationToken: ct));
        // A soft-deleted id also reports 404, because the projection excludes deleted rows.
        if (row == null)
            return ApiErrors.NotFound($"currency {id} not found.");
        CurrencyDto existing = MapCurrency(row);

        // Each merged value is the patch's if supplied, else the stored one, and every check below
        // runs on these. For example, a patch sending only decimals 3 to a ratio-100 row fails as
        // DECIMALS_RATIO_MISMATCH.
        var isBase = req.IsBase ?? existing.IsBase;
        var isActive = req.IsActive ?? existing.IsActive;
        var ratio = req.SubunitRatio ?? existing.SubunitRatio;
        var decimals = req.Decimals ?? existing.Decimals;

        // Covers both deactivating the current base and promoting a currency while deactivating it
        // in one patch.
        if (!isActive && isBase)
            return Unprocessable("BASE_REQUIRED",
                $"currency '{existing.Code}' is the base currency and cannot be deactivated.");
        // Because isBase falls back to the stored flag, this fires only when the patch explicitly
        // sends isBase false for the current base. The flag moves only when another currency is
        // patched or created with isBase true, and that statement's CTE demotes this one.
        if (existing.IsBase && !isBase)
        {
            return Unprocessable("BASE_REQUIRED",
                $"currency '{existing.Code}' is the base currency — promote another currency with isBase " +
                "instead of clearing it here.");
        }

        var pair = ValidateSubunitPair(ratio, decimals);
        if (pair != null) return pair;

        // Validates the step that would persist: null when clearing, else the patch value, else
        // the stored one. A stored 0.005 is refused when a patch lowers decimals from 3 to 2,
        // since it rounds to 0.01 at two places.
        var stepCheck = ValidateRoundingStep(req.ClearRoundingStep ? null : (req.RoundingStep ?? existing.RoundingStep), decimals);
        if (stepCheck != null) return stepCheck;

        // COALESCE-per-field: a blank string in the patch means "not supplied",
        // never "set to empty", so a partial body cannot wipe a column.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                WITH cleared AS (
                    UPDATE currency
                    SET    is_base = false, updated_by = @UserId
                    WHERE  @IsBase::bool AND is_base AND NOT is_deleted AND id <> @Id
                    RETURNING id
                )
                UPDATE currency
                SET name                = COALESCE(@Name, name),
                    name_ar             = COALESCE(@NameAr, name_ar),
                    symbol              = COALESCE(@Symbol, symbol),
                    decimals            = COALESCE(@Decimals::smallint, decimals),
                    is_base             = COALESCE(@IsBase::bool, is_base),
                    is_active           = COALESCE(@IsActive::bool, is_active),
                    unit_name           = COALESCE(@UnitName, unit_name),
                    unit_name_plural    = COALESCE(@UnitNamePlural, unit_name_plural),
                    unit_name_ar        = COALESCE(@UnitNameAr, unit_name_ar),
                    subunit_name        = COALESCE(@SubunitName, subunit_name),
                    subunit_name_plural = COALESCE(@SubunitNamePlural, subunit_name_plural),
                    subunit_name_ar     = COALESCE(@SubunitNameAr, subunit_name_ar),
                    subunit_ratio       = COALESCE(@SubunitRatio::int, subunit_ratio),
                    symbol_position     = COALESCE(@SymbolPosition, symbol_position),
                    rounding_step       = CASE WHEN @ClearRoundingStep::bool THEN NULL
                                               ELSE COALESCE(@RoundingStep::numeric, rounding_step)
                                          END,
                    updated_by          = @UserId
                WHERE id = @Id AND NOT is_deleted
                """,
                new
                {
                    Id = id,
                    Name = NullIfBlank(req.Name),
                    NameAr = NullIfBlank(req.NameAr),
                    Symbol = NullIfBlank(req.Symbol),
                    req.Decimals,
                    req.IsBase,
                    req.IsActive,
                    UnitName = NullIfBlank(req.UnitName),
                    UnitNamePlural = NullIfBlank(req.UnitNamePlural),
                    UnitNameAr = NullIfBlank(req.UnitNameAr),
                    SubunitName = NullIfBlank(req.SubunitName),
                    SubunitNamePlural = NullIfBlank(req.SubunitNamePlural),
                    SubunitNameAr = NullIfBlank(req.SubunitNameAr),
                    req.SubunitRatio,
                    SymbolPosition = symbolPosition,
                    req.RoundingStep,
                    req.ClearRoundingStep,
                    UserId = userId
                },
                cancellationToken: ct));

        // Re-read after the update; QuerySingleAsync expects exactly one live row with this id.
        var updated = await GetCurrencyAsync(conn, id, ct);
        return Results.Ok(updated);
    }

    // ─── Format ──────────────────────────────────────────────────────────

    /// Everything the shared formatter needs and nothing more. The DTO is the
    /// doc's shape: formatting must never need a second round-trip or a
    /// client-side currency table.
    public static async Task<IResult> GetCurrencyFormatAsync(string code, NpgsqlDataSource db, CancellationToken ct)
    {
        // Lower-case input resolves too: "omr" is looked up as OMR.
        var iso = NormalizeCode(code);
        if (iso == null)
            return ApiErrors.Validation("code must be exactly 3 letters (ISO 4217, e.g. AED).");

        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync(
            new CommandDefinition(SelectCurrencyFormat, new { Code = iso }, cancellationToken: ct));

        // Unknown and soft-deleted codes both give a 404 naming the normalized code.
        return row != null
            ? Results.Ok(MapCurrencyFormat(row))
            : ApiErrors.NotFound($"currency '{iso}' not found.");
    }

    // ─── FX rates ────────────────────────────────────────────────────────

    public static async Task<IResult> ListFxRatesAsync(
        string? currency,
        string? from,
        string? to,
        int? limit,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // A blank currency means no currency filter; a supplied but malformed one is an error
        // rather than being ignored.
        string? code = null;
        if (!string.IsNullOrWhiteSpace(currency))
        {
            code = NormalizeCode(currency);
            if (code == null)
                return ApiErrors.Validation("currency must be a 3-letter ISO code.");
        }

        // Valid dates are re-emitted as yyyy-MM-dd strings and cast to date in SQL; a null leaves
        // that end of the range open.
        if (!TryOptionalIsoDate(from, out var fromDate))
            return ApiErrors.Validation("from must be an ISO date (yyyy-MM-dd).");
        if (!TryOptionalIsoDate(to, out var toDate))
            return ApiErrors.Validation("to must be an ISO date (yyyy-MM-dd).");

        // Examples: no limit gives 100, zero or negative gives 1, and 9999 gives 500.
        var take = Math.Clamp(limit ?? 100, 1, 500);
        // The company comes from the request scope, not the query string, so only that company's
        // rates are listed.
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Each optional filter is written as "@X IS NULL OR …", so one fixed statement covers
        // every combination. Newest dates come first, with ties ordered by currency.
        var rows = await conn.QueryAsync<FxRateDto>(
            new CommandDefinition(
                SelectFxRates + """

                  AND (@Code IS NULL OR currency = @Code)
                  AND (@From IS NULL OR rate_date >= @From::date)
                  AND (@To IS NULL OR rate_date <= @To::date)
                ORDER BY rate_date DESC, currency
                LIMIT @Take
                """,
                new { CompanyId = companyId, Code = code, From = fromDate, To = toDate, Take = take },
                cancellationToken: ct));

        return Results.Ok(rows.AsList());
    }

    /// The immediate predecessor of a document date — never a future rate
    /// (no rate change retroactivity).
    public static async Task<IResult> LatestFxRateAsync(
        string currency,
        string? asOf,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // Unlike the list endpoint, the currency is mandatory here.
        var code = NormalizeCode(currency);
        if (code == null)
            return ApiErrors.Validation("currency is required and must be a 3-letter ISO code.");
        if (!TryOptionalIsoDate(asOf, out var asOfDate))
            return ApiErrors.Validation("asOf must be an ISO date (yyyy-MM-dd).");
        // Without asOf, today's date from the server's local clock is used.
        asOfDate ??= TodayIso();

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // The functional currency converts at 1 — it is never stored.
        var isBase = await IsBaseCurrencyAsync(conn, companyId, code, ct);
        // Decided before any rate lookup, so a stored fx_rate row for the base code is never
        // returned. The last argument true marks this fixed answer; stored rates pass false below.
        if (isBase)
            return Results.Ok(new FxRateLatestDto(code, asOfDate, 1.000000m, true));

        // Picks the newest rate dated on or before asOf. With rates stored for two earlier days
        // and one later day, the later of the two earlier ones is returned and the future one is
        // ignored.
        var row = await conn.QuerySingleOrDefaultAsync<FxRateDto>(
            new CommandDefinition(
                SelectFxRates + """

                  AND currency = @Code AND rate_date <= @AsOf::date
                ORDER BY rate_date DESC
                LIMIT 1
                """,
                new { CompanyId = companyId, Code = code, AsOf = asOfDate },
                cancellationToken: ct));

        // A 404 carrying a machine code, so callers can tell a missing rate apart from a missing
        // resource.
        if (row == null)
            return NotFoundCode("NO_RATE",
                $"no fx rate on or before {asOfDate} for currency '{code}' — enter one before posting.");

        // The returned date is the stored rate's date, which may be earlier than asOf.
        return Results.Ok(new FxRateLatestDto(row.Currency, row.RateDate, row.Rate, false));
    }

    public static async Task<IResult> UpsertFxRateAsync(
        UpsertFxRateRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.MultiCurrency);
        if (gate != null) return gate;

        var code = NormalizeCode(req.Currency);
        if (code == null)
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");
        if (!TryOptionalIsoDate(req.RateDate, out var rateDate))
            return ApiErrors.Validation("rateDate must be an ISO date (yyyy-MM-dd).");
        // An omitted rateDate stores the rate under today's server date.
        rateDate ??= TodayIso();

        // Accepted range is greater than 0 and below MaxRate; zero and negative rates are refused.
        if (req.Rate <= 0m)
            return ApiErrors.Validation("rate must be greater than zero.");
        if (req.Rate >= MaxRate)
            return ApiErrors.Validation("rate is out of range for numeric(18,6).");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // This check precedes the existence check, so the base code always gets BASE_RATE_FIXED,
        // even when only company.base_currency names it.
        var isBase = await IsBaseCurrencyAsync(conn, companyId, code, ct);
        if (isBase)
            return Unprocessable("BASE_RATE_FIXED",
                $"'{code}' is the base currency — its rate is fixed at 1 and is never stored.");

        // Rates can be entered only for live, active currencies; an inactive code also gets
        // UNKNOWN_CURRENCY.
        var known = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM currency WHERE code = @Code AND is_active AND NOT is_deleted)",
                new { Code = code }, cancellationToken: ct));
        if (!known)
            return Unprocessable("UNKNOWN_CURRENCY",
                $"'{code}' is not an active currency — add it under currencies first.");

        // Upsert keyed by company, currency and date. A second post for the same day replaces the
        // rate, and a soft-deleted row for that key is revived rather than duplicated. The stored
        // row is returned in the same shape as SelectFxRates.
        var row = await conn.QuerySingleAsync<FxRateDto>(
            new CommandDefinition(
                """
                INSERT INTO fx_rate (company_id, currency, rate_date, rate, updated_by)
                VALUES (@CompanyId, @Code, @RateDate::date, @Rate, @UserId)
                ON CONFLICT (company_id, currency, rate_date) DO UPDATE
                    SET rate = EXCLUDED.rate, is_deleted = false, updated_by = EXCLUDED.updated_by
                RETURNING id AS Id, currency AS Currency,
                          to_char(rate_date, 'YYYY-MM-DD') AS RateDate, rate AS Rate
                """,
                new { CompanyId = companyId, Code = code, RateDate = rateDate, req.Rate, UserId = userId },
                cancellationToken: ct));

        return Results.Ok(row);
    }

    public static async Task<IResult> DeleteFxRateAsync(
        Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.MultiCurrency);
        if (gate != null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Soft delete scoped to the caller's company. A row of another company, an already deleted
        // row and an unknown id all affect zero rows and get the same answer.
        var affected = await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE fx_rate
                SET is_deleted = true, updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));

        // Zero affected rows becomes 404; otherwise 204 with no body.
        return affected == 0
            ? ApiErrors.NotFound($"fx rate {id} not found.")
            : Results.NoContent();
    }

    // ══════════════════════════════════════════════════════════════════════
    // HELPERS
    // ══════════════════════════════════════════════════════════════════════

    /// 422 with a stable machine code plus one sentence a human can act on.
    private static IResult Unprocessable(string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>
    /// Like Unprocessable but with 404, for a missing item that needs its own machine code
    /// (NO_RATE).
    /// </summary>
    private static IResult NotFoundCode(string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: StatusCodes.Status404NotFound);

    /// <summary>
    /// True when a live currency row is flagged base, or when the company's base_currency equals
    /// the code. Either one makes LatestFxRateAsync answer 1 and makes UpsertFxRateAsync refuse to
    /// store a rate.
    /// </summary>
    private static async Task<bool> IsBaseCurrencyAsync(NpgsqlConnection conn, Guid companyId, string code, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                SELECT EXISTS (SELECT 1 FROM currency WHERE code = @Code AND is_base AND NOT is_deleted)
                    OR EXISTS (SELECT 1 FROM company  WHERE id = @CompanyId AND base_currency = @Code
                                                        AND NOT is_deleted)
                """,
                new { CompanyId = companyId, Code = code }, cancellationToken: ct));

    /// <summary>
    /// Read-back used after writes; QuerySingleAsync throws unless exactly one live row matches, so
    /// callers pass an id they have just written.
    /// </summary>
    private static async Task<CurrencyDto> GetCurrencyAsync(NpgsqlConnection conn, Guid id, CancellationToken ct)
    {
        var row = await conn.QuerySingleAsync(
            new CommandDefinition(SelectCurrencies + "\n  AND id = @Id", new { Id = id }, cancellationToken: ct));
        return MapCurrency(row);
    }

    // ─── Subunit pair + rounding step ────────────────────────────────────

    private static int? DecimalsForRatio(int ratio) => ratio switch
    {
        1 => 0,
        10 => 1,
        100 => 2,
        1000 => 3,
        _ => null
    };

    /// decimals and subunit_ratio must agree. They are never reconciled toward
    /// whichever one a row already has — that would silently edit a caller's
    /// intent, and ratio 1 vs 100 is a genuine either-order choice.
    private static IResult? ValidateSubunitPair(int ratio, int decimals)
    {
        // An unsupported ratio is reported before any mismatch: ratio 50 gives
        // SUBUNIT_RATIO_INVALID whatever decimals were sent.
        var expected = DecimalsForRatio(ratio);
        if (expected == null)
            return Unprocessable("SUBUNIT_RATIO_INVALID",
                $"subunitRatio {ratio} is not supported — it must be {AllowedRatios}.");
        // Example: ratio 100 requires 2, so decimals 3 gives DECIMALS_RATIO_MISMATCH naming both
        // values.
        if (decimals != expected.Value)
            return Unprocessable("DECIMALS_RATIO_MISMATCH",
                $"decimals {decimals} disagrees with subunitRatio {ratio}, which requires " +
                $"decimals {expected.Value}. Send both consistently — the server will not pick one for you.");
        // Null means valid; callers return any non-null result as their response.
        return null;
    }

    private static IResult? ValidateRoundingStep(decimal? step, int decimals)
    {
        // No step means no rounding rule, so there is nothing to check.
        if (step == null) return null;
        if (step <= 0m)
            return Unprocessable("ROUNDING_STEP_INVALID", "roundingStep must be greater than zero.");
        // After the bounds, the step must survive rounding to the currency's decimals unchanged.
        // 0.25 at 2 decimals passes; 0.5 at 0 decimals rounds away from zero to 1 and is refused.
        if (step >= MaxRoundingStep)
            return Unprocessable("ROUNDING_STEP_INVALID", "roundingStep is out of range for numeric(18,4).");

        // "0.005 at decimals 2" is nonsense: the step is finer than the
        // smallest unit of this currency. Refused rather than quietly rounded —
        // rounding a number the caller wrote would change their intent.
        if (Math.Round(step.Value, decimals, MidpointRounding.AwayFromZero) != step.Value)
            return Unprocessable("ROUNDING_STEP_INVALID",
                $"roundingStep {step.Value.ToString(CultureInfo.InvariantCulture)} is not a multiple of the " +
                $"smallest unit of a {decimals}-decimal currency.");
        return null;
    }

    /// <summary>
    /// Returns false only for a non-blank value other than PREFIX or SUFFIX after trimming and
    /// upper-casing; " suffix " yields SUFFIX.
    /// </summary>
    private static bool TrySymbolPosition(string? value, out string? position)
    {
        position = null;
        if (string.IsNullOrWhiteSpace(value)) return true; // omitted ⇒ no position supplied
        var v = value.Trim().ToUpperInvariant();
        if (v != "PREFIX" && v != "SUFFIX") return false;
        position = v;
        return true;
    }

    // ─── Scalar helpers ──────────────────────────────────────────────────

    /// Exactly three ASCII letters, upper-cased. "aed" is accepted and stored
    /// as "AED" — ISO 4217 codes are upper by definition; lower is an input
    /// convenience, not a second code.
    private static string? NormalizeCode(string? value)
    {
        var v = value?.Trim();
        // Checked after trimming, so " aed " gives "AED", while null, "A1D" or "AEDX" give null;
        // IsAsciiLetter also rejects non-ASCII letters.
        if (v == null || v.Length != 3 || !v.All(char.IsAsciiLetter)) return null;
        return v.ToUpperInvariant();
    }

    /// null or blank in ⇒ null out (parameter omitted); invalid ⇒ fail.
    private static bool TryOptionalIsoDate(string? value, out string? iso)
    {
        // iso stays null on both the blank path and the failure path; only a successful parse
        // assigns it.
        iso = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed)) return false;
        // Always re-rendered in invariant yyyy-MM-dd, so the SQL ::date casts see one format.
        iso = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// DateTime.Today reads the server's local clock and time zone, which sets the default as-of
    /// and rate dates.
    /// </summary>
    private static string TodayIso() =>
        DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Surviving values are trimmed: " Dirham " gives "Dirham", and whitespace-only gives null,
    /// which the update SQL treats as "keep".
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
