/*
 * Serves the settings endpoints that list and maintain a company's master data. Each handler
 * follows the same path: check the feature licence, validate the request, resolve the company and
 * user from the request scope, open one pooled connection, run parameterised SQL through Dapper,
 * and reload the saved row as the response DTO. Every query is limited to the company id and skips
 * soft-deleted rows. Codes given as text (branch, parent cost center, GL account, territory) are
 * normalised and resolved to ids first, and a code that does not resolve becomes a validation
 * result rather than a silent null. Numbering series, territory codes and bank account codes go
 * through NumberingGuard checks, payment-term defaults are kept unique inside a transaction, and
 * bank accounts offered to customers must pass a shared eligibility guard.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Api;

/// <summary>
/// Settings / admin masters (the "Settings & Administration" module):
/// numbering series, fiscal years, payment terms, cost centers, bank
/// accounts, territories.
/// </summary>
internal static class SettingsMastersApi
{
    // ---------------------------------------------------------------
    // combined masters payload
    // ---------------------------------------------------------------

    public static async Task<IResult> ListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? status = null)
    {
        // Every handler starts with this licence gate. A non-null result is returned as it is, so
        // no scope lookup or database work happens for an unlicensed company.
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        // An unparseable status yields an error result, which is returned before any connection is
        // opened. Otherwise statusFilter is applied further down to each master that has an
        // IsActive flag.
        var (statusFilter, statusError) = MasterActive.ParseStatus(status, "ALL");
        if (statusError is not null) return statusError;

        // Every query below is bound to this company id, so one company's rows never reach
        // another's response.
        var companyId = await scope.CompanyIdAsync(ct);
        // One connection serves all the loaders in turn. Npgsql runs one command at a time per
        // connection, which is why each load is awaited before the next one starts.
        await using var conn = await db.OpenConnectionAsync(ct);
        // scoping: a user limited to branches/warehouses sees only the number
        // series of their own branches (matched by code). Admins see all.
        var allowed = await ScopeLists.ResolveAsync(conn, companyId, await scope.UserAsync(ct), ct);

        // Number series are narrowed only by the user's branch scope, matched on the series'
        // branch code. The status filter does not apply to them, and fiscal years below get
        // neither filter.
        var numbering = (await LoadNumberingAsync(conn, companyId, ct))
            .Where(n => ScopeLists.CodeVisible(allowed, n.BranchCode)).ToList();
        var fiscalYears = await LoadFiscalYearsAsync(conn, companyId, ct);
        // Payment terms, cost centers, bank accounts, accounts, territories and job centers are
        // loaded in full and filtered in memory by status. The SQL always returns both active and
        // inactive rows.
        var paymentTerms = await LoadPaymentTermsAsync(conn, companyId, ct);
        var paymentTermList = MasterActive.Filter(paymentTerms, statusFilter, x => x.IsActive).ToList();
        var costCenters = await LoadCostCentersAsync(conn, companyId, ct);
        var costCenterList = MasterActive.Filter(costCenters, statusFilter, x => x.IsActive).ToList();
        var bankAccounts = await LoadBankAccountsAsync(conn, companyId, ct);
        var bankAccountList = MasterActive.Filter(bankAccounts, statusFilter, x => x.IsActive).ToList();
        // Branches are narrowed twice: first to the user's allowed branches, then by status. A
        // branch-limited user therefore never sees another branch, even when asking for ALL.
        var branches = MasterActive.Filter(ScopeLists.Branches(allowed, await LoadBranchesAsync(conn, companyId, ct)), statusFilter, x => x.IsActive).ToList();
        var accounts = await LoadAccountsAsync(conn, companyId, ct);
        var accountList = MasterActive.Filter(accounts, statusFilter, x => x.IsActive).ToList();
        var territories = await LoadTerritoriesAsync(conn, companyId, ct);
        var territoryList = MasterActive.Filter(territories, statusFilter, x => x.IsActive).ToList();
        // Job and project centers come from the DimensionCentersApi loaders on the same connection
        // and take the same status filter. The project list is filtered inline in the DTO
        // constructor call.
        var jobCenters = await DimensionCentersApi.LoadJobCentersAsync(conn, companyId, ct);
        var jobCenterList = MasterActive.Filter(jobCenters, statusFilter, x => x.IsActive).ToList();
        var projectCenters = await DimensionCentersApi.LoadProjectCentersAsync(conn, companyId, ct);

        // Arguments are positional and must follow the SettingsMastersDto constructor order.
        return Results.Ok(new SettingsMastersDto(
            numbering, fiscalYears, paymentTermList, costCenterList, bankAccountList, branches, accountList, territoryList, jobCenterList,
            MasterActive.Filter(projectCenters, statusFilter, x => x.IsActive).ToList()));
    }

    /// <summary>Create a salesman territory (code/name, auto-numbered).</summary>
    public static async Task<IResult> CreateTerritoryAsync(
        CreateTerritoryRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct, HttpContext? http = null)
    {
        // Territories are gated on the Garage feature, while the other masters in this class are
        // gated on Accounting.
        var gate = ApiErrors.FeatureGate(ent, Feature.Garage);
        if (gate is not null) return gate;
        // The name is checked before any scope or connection work. The code is optional because a
        // blank one is auto-assigned below.
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        try
        {
            // The TERRITORY master-code rule decides the code: a typed one is normalised, checked
            // and refused when taken; a blank one is allocated from the rule (MasterCodes).
            var decision = await MasterCodes.ResolveStandaloneAsync(conn, companyId, null, "TERRITORY", req.Code, userId, MasterCodes.IsImport(http), ct);
            if (decision.Taken) return ApiErrors.Conflict("DUPLICATE_CODE", decision.TakenMessage!);
            if (decision.Error is not null) return decision.Error;
            var code = decision.Code!;

            // The name is trimmed before storage and updated_by records the acting user. RETURNING
            // id lets the DTO be reloaded by id on the same connection.
            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO territory (company_id, code, name, updated_by)
                VALUES (@CompanyId, @Code, @Name, @UpdatedBy)
                RETURNING id
                """,
                new { CompanyId = companyId, Code = code, Name = req.Name.Trim(), UpdatedBy = userId },
                cancellationToken: ct);

            // QuerySingleAsync throws when no row matches. The row was inserted a moment earlier
            // on this same connection, so it is found.
            var dto = await LoadTerritoryByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/territories/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // The message repeats the requested code in normalised form. An auto-assigned code is
            // not in the request, so the normalised empty string is used in that case.
            return ApiErrors.Validation($"territory code '{NormalizeCode(req.Code ?? "")}' already exists.");
        }
        catch (InvalidOperationException ex)
        {
            // MasterCodes.AllocateAsync gives up with this when the rule finds no free code; the
            // message becomes a validation result.
            return ApiErrors.Validation(ex.Message);
        }
    }

    /// <summary>Rename a salesman territory / change its active state.</summary>
    public static async Task<IResult> UpdateTerritoryAsync(
        Guid id, UpdateTerritoryRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Garage);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Existence is checked first so that a missing or deleted territory, or one of another
        // company, gives 404 instead of an update that silently touches no rows.
        var existing = await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM territory WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        if (!existing)
            return ApiErrors.NotFound($"Territory {id} not found.");

        // COALESCE keeps the stored is_active when IsActive is null, so renaming alone never
        // toggles the active state. The name is always replaced.
        await conn.ExecuteAsync(
            """
            UPDATE territory SET name = @Name, is_active = COALESCE(@IsActive, is_active), updated_by = @UpdatedBy
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), IsActive = req.IsActive, UpdatedBy = userId },
            cancellationToken: ct);

        var dto = await LoadTerritoryByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Every saved number series with its current usage, for the numbering
    /// screen.
    /// </summary>
    public static async Task<IResult> NumberingUsageAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        // branch-limited users get the figures for their own branches' series
        // only; other branches' series must not show
        var user = await scope.UserAsync(ct);
        // Admins and requests with no resolved user pass null. Any other user passes the branch
        // list of their read scope to NumberingGuard.UsageAsync.
        var userBranches = user is not null && !user.IsAdmin ? user.EffectiveScope.Read.Branches : null;
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await NumberingGuard.UsageAsync(conn, companyId, ct, userBranches));
    }

    // ---------------------------------------------------------------
    // numbering series
    // ---------------------------------------------------------------

    public static async Task<IResult> CreateNumberingAsync(
        CreateNumberingSeriesRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        // Field checks run before the database is touched: affixes, pad between 1 and 12, nextNo
        // and startNo at least 1 with nextNo not below startNo, and a recognisable period kind.
        var invalid = ValidateNumbering(req.DocType, req.Pad, req.NextNo, req.StartNo, req.PeriodKind, req.Prefix, req.Suffix);
        if (invalid is not null) return invalid;

        // only a known document/voucher type or a master-code series can get
        // a numbering series
        var docType = NormalizeCode(req.DocType);
        // The doc type is normalised first, e.g. 'sales invoice' becomes SALES-INVOICE. It must
        // then be either a known document/voucher type or a master-code series.
        if (!MetadataApi.IsKnownDocumentType(docType) && !NumberingGuard.IsMasterSeries(docType))
            return ApiErrors.Validation(
                $"docType '{docType}' is not a supported document/voucher type.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // unresolved branches are rejected rather than silently widened
        var resolved = await ResolveBranchAsync(conn, companyId, req.BranchCode, ct);
        // A blank branch code resolves to (null, null), and the series is stored with no branch. A
        // code for an inactive, deleted or unknown branch returns the validation error.
        if (resolved.Error is not null) return resolved.Error;

        // When PeriodKind is blank, the FiscalReset flag decides: true gives FY, otherwise NONE.
        // ValidateNumbering has already rejected unknown kinds, so periodKind is non-null here.
        var periodKind = NormalizePeriodKind(req.PeriodKind, req.FiscalReset);
        // The current key for that kind is computed once. It is used both in the guard shape and
        // as the stored period_key, so the guard checks exactly what gets saved.
        var periodKey = await NumberingGuard.CurrentKeyAsync(conn, companyId, periodKind, ct);
        // refuse a series that looks the same as an existing one or whose
        // next number was already issued
        var prefix = NullIfBlank(req.Prefix);
        var suffix = NullIfBlank(req.Suffix);
        var shape = new NumberingGuard.Shape(docType, prefix, suffix, req.Separator ?? "", req.Pad, periodKind, periodKey);
        // Null as the excluded id means every existing series of that branch takes part in the
        // same-shape comparison. The update path passes its own id instead.
        var guard = await NumberingGuard.CheckLooksSameAsync(conn, companyId, resolved.Id, null, shape, ct);
        if (guard is not null) return guard;
        // Runs only after the shape check has passed. It tests the requested NextNo against
        // numbers already issued under this shape and period key.
        var nextGuard = await NumberingGuard.CheckNextNoAsync(conn, companyId, shape, periodKey, req.NextNo, ct);
        if (nextGuard is not null) return nextGuard;

        try
        {
            // fiscal_reset is derived from periodKind == FY, so the flag and the period kind
            // always agree. A blank separator is stored as an empty string, while blank prefix,
            // suffix and pattern are stored as NULL.
            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO numbering_series
                  (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, pattern,
                   suffix, start_no, period_kind, separator, period_key, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @DocType, @Prefix, @Pad, @NextNo, @FiscalReset, @Pattern,
                   @Suffix, @StartNo, @PeriodKind, @Separator, @PeriodKey, @UpdatedBy)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    BranchId = resolved.Id,
                    DocType = docType,
                    Prefix = NullIfBlank(req.Prefix),
                    Pad = req.Pad,
                    NextNo = req.NextNo,
                    FiscalReset = periodKind == "FY",
                    Pattern = NullIfBlank(req.Pattern),
                    Suffix = NullIfBlank(req.Suffix),
                    StartNo = req.StartNo < 1 ? 1 : req.StartNo,
                    PeriodKind = periodKind,
                    Separator = req.Separator ?? "",
                    PeriodKey = periodKey,
                    UpdatedBy = userId
                },
                cancellationToken: ct);

            // Reloaded through the list projection, so the response carries BranchCode and
            // BranchName from the branch join.
            var dto = await LoadNumberingByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/numbering/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.Validation("numbering series already exists for this doc type and branch.");
        }
    }

    /// <summary>
    /// Edits a series in place. The doc type and branch are read from the stored row and cannot be
    /// changed through this request.
    /// </summary>
    public static async Task<IResult> UpdateNumberingAsync(
        Guid id, UpdateNumberingSeriesRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        // Pad, numbers, period kind and affixes are checked as on create. The doc type is not
        // taken from the request; the stored one is read below and used by the guards.
        var invalid = ValidateNumbering("DOC", req.Pad, req.NextNo, req.StartNo, req.PeriodKind, req.Prefix, req.Suffix);
        if (invalid is not null) return invalid;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Only the columns the guards need are read. A missing, deleted or foreign row returns 404
        // before any guard runs.
        var current = await conn.QuerySingleOrDefaultAsync<CurrentSeries>(
            """
            SELECT doc_type AS DocType, branch_id AS BranchId, period_kind AS PeriodKind, period_key AS PeriodKey
            FROM numbering_series
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        if (current is null) return ApiErrors.NotFound($"Numbering series {id} not found.");

        // Re-anchor the period key when the kind changes (or no key was
        // stored yet); an unchanged kind keeps its current key.
        var newKind = NormalizePeriodKind(req.PeriodKind, req.FiscalReset);
        // Example: a stored MONTH series with a key and a request for MONTH keeps that key. A
        // request for YEAR, or a row whose key is still NULL, asks NumberingGuard.CurrentKeyAsync
        // for the key of the current YEAR period.
        var newKey = newKind == current.PeriodKind && current.PeriodKey is not null
            ? current.PeriodKey
            : await NumberingGuard.CurrentKeyAsync(conn, companyId, newKind, ct);

        // same guard as on create: the branch is not editable here, so only
        // this series' own row is excluded from the same-shape check
        var shape = new NumberingGuard.Shape(
            current.DocType, NullIfBlank(req.Prefix), NullIfBlank(req.Suffix),
            req.Separator ?? "", req.Pad, newKind, newKey);
        // The branch comes from the stored row. Passing id excludes this series itself, so
        // re-saving unchanged values does not collide with its own shape.
        var guard = await NumberingGuard.CheckLooksSameAsync(conn, companyId, current.BranchId, id, shape, ct);
        if (guard is not null) return guard;
        var nextGuard = await NumberingGuard.CheckNextNoAsync(conn, companyId, shape, newKey, req.NextNo, ct);
        if (nextGuard is not null) return nextGuard;

        // period_kind and fiscal_reset are recomputed from the request with the same normalisation
        // as newKind, so they match the kind the guards just checked.
        var affected = await conn.ExecuteAsync(
            """
            UPDATE numbering_series
            SET prefix = @Prefix, pad = @Pad, next_no = @NextNo,
                fiscal_reset = @FiscalReset, pattern = @Pattern,
                suffix = @Suffix, start_no = @StartNo, period_kind = @PeriodKind, separator = @Separator,
                period_key = @PeriodKey,
                updated_by = @UpdatedBy
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                Prefix = NullIfBlank(req.Prefix),
                Pad = req.Pad,
                NextNo = req.NextNo,
                FiscalReset = NormalizePeriodKind(req.PeriodKind, req.FiscalReset) == "FY",
                Pattern = NullIfBlank(req.Pattern),
                Suffix = NullIfBlank(req.Suffix),
                StartNo = req.StartNo < 1 ? 1 : req.StartNo,
                PeriodKind = NormalizePeriodKind(req.PeriodKind, req.FiscalReset),
                Separator = req.Separator ?? "",
                PeriodKey = newKey,
                UpdatedBy = userId
            },
            cancellationToken: ct);

        // Zero rows here means the series was deleted between the read above and this write.
        if (affected == 0) return ApiErrors.NotFound($"Numbering series {id} not found.");

        var updated = await LoadNumberingByIdAsync(conn, companyId, id, ct);
        return Results.Ok(updated);
    }

    // ---------------------------------------------------------------
    // fiscal years
    // ---------------------------------------------------------------

    public static async Task<IResult> CreateFiscalYearAsync(
        CreateFiscalYearRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        // ParsePeriod checks the name and both dates and returns the dates as yyyy-MM-dd text,
        // which the SQL casts with ::date. For example, starts '2024-04-01' and ends '2025-03-31'
        // pass, while equal dates fail.
        var period = ParsePeriod(req.Name, req.Starts, req.Ends);
        if (period.Error is not null) return period.Error;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        try
        {
            // On create, the closed flag is taken from the request as it is, since a new row
            // cannot have a year-end close to protect.
            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO fiscal_year (company_id, name, starts, ends, is_closed, updated_by)
                VALUES (@CompanyId, @Name, @Starts::date, @Ends::date, @IsClosed, @UpdatedBy)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Name = req.Name.Trim(),
                    period.Starts,
                    period.Ends,
                    IsClosed = req.IsClosed,
                    UpdatedBy = userId
                },
                cancellationToken: ct);

            var dto = await LoadFiscalYearByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/fiscal-years/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.Validation($"fiscal year '{req.Name.Trim()}' already exists.");
        }
    }

    /// <summary>
    /// Updates a fiscal year's name, dates and closed flag, refusing any change that would undo a
    /// posted year-end close.
    /// </summary>
    public static async Task<IResult> UpdateFiscalYearAsync(
        Guid id, UpdateFiscalYearRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        var period = ParsePeriod(req.Name, req.Starts, req.Ends);
        if (period.Error is not null) return period.Error;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // a year with a posted year-end close may not be reopened or have its
        // dates changed until that close is reversed
        var heldClose = await conn.ExecuteScalarAsync<string?>(
            """
            SELECT f.name FROM fiscal_year f
            WHERE f.id = @Id AND f.company_id = @CompanyId AND NOT f.is_deleted
              AND EXISTS (SELECT 1 FROM year_end_close y WHERE y.fiscal_year_id = f.id AND y.status = 'POSTED' AND NOT y.is_deleted)
              AND (NOT @IsClosed OR f.starts <> @Starts::date OR f.ends <> @Ends::date)
            """,
            new { Id = id, CompanyId = companyId, req.IsClosed, period.Starts, period.Ends }, cancellationToken: ct);
        // The query returns the year's name only when the year has a POSTED, undeleted year-end
        // close and the request either reopens it or moves a date. Example: renaming a closed year
        // with IsClosed true and the same dates returns NULL and the update proceeds. The same
        // request with IsClosed false returns the name and gives the YEC_YEAR_CLOSED conflict.
        if (heldClose is not null)
            return ApiErrors.Conflict("YEC_YEAR_CLOSED",
                $"{heldClose} was closed by a year-end close. Reverse that close in Accounting > Year-end close to reopen or change this year.");

        try
        {
            // A unique violation on save is reported as a name clash by the 23505 branch. Zero
            // affected rows means the id was not found for this company.
            var affected = await conn.ExecuteAsync(
                """
                UPDATE fiscal_year
                SET name = @Name, starts = @Starts::date, ends = @Ends::date,
                    is_closed = @IsClosed, updated_by = @UpdatedBy
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new
                {
                    Id = id,
                    CompanyId = companyId,
                    Name = req.Name.Trim(),
                    period.Starts,
                    period.Ends,
                    IsClosed = req.IsClosed,
                    UpdatedBy = userId
                },
                cancellationToken: ct);

            if (affected == 0) return ApiErrors.NotFound($"Fiscal year {id} not found.");

            var dto = await LoadFiscalYearByIdAsync(conn, companyId, id, ct);
            return Results.Ok(dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.Validation($"fiscal year '{req.Name.Trim()}' already exists.");
        }
    }

    // ---------------------------------------------------------------
    // payment terms
    // ---------------------------------------------------------------

    public static async Task<IResult> CreatePaymentTermAsync(
        CreatePaymentTermRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct, HttpContext? http = null)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // Days may be zero; only negative values are rejected.
        if (req.Days < 0) return ApiErrors.Validation("days cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Clearing the old default and inserting the new term share this transaction, so the clear
        // is never committed on its own. On the 23505 path the transaction is disposed without a
        // commit, which rolls it back and leaves the previous default in place.
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // at most one default term
            if (req.IsDefault)
                await ClearPaymentTermDefaultsAsync(conn, tx, companyId, userId, ct);

            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO payment_term (company_id, code, name, days, is_default, updated_by)
                VALUES (@CompanyId, @Code, @Name, @Days, @IsDefault, @UpdatedBy)
                RETURNING id
                """,
                new { CompanyId = companyId, Code = NormalizeCode(req.Code ?? ""), Name = req.Name.Trim(), req.Days, req.IsDefault, UpdatedBy = userId },
                transaction: tx, cancellationToken: ct);

            // Commit happens before the reload. The reload runs outside the transaction and reads
            // the committed row.
            await tx.CommitAsync(ct);

            var dto = await LoadPaymentTermByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/payment-terms/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.Validation($"payment term '{req.Name.Trim()}' already exists.");
        }
    }

    public static async Task<IResult> UpdatePaymentTermAsync(
        Guid id, UpdatePaymentTermRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        if (req.Days < 0) return ApiErrors.Validation("days cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // the default term must stay active
        if (!req.IsActive && req.IsDefault)
            return ApiErrors.Conflict("MASTER_IN_USE", $"{req.Name.Trim()} is the default payment term. Make another term the default first.");

        // The active/default conflict above is decided from the request alone, before a connection
        // is opened.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Clearing touches every default-marked term of the company, including this one. The
        // UPDATE below then sets is_default from the request, so only this term ends up the
        // default. Sending IsDefault false for the current default leaves the company with no
        // default term.
        if (req.IsDefault)
            await ClearPaymentTermDefaultsAsync(conn, tx, companyId, userId, ct);

        var affected = await conn.ExecuteAsync(
            """
            UPDATE payment_term
            SET name = @Name, days = @Days, is_default = @IsDefault,
                is_active = COALESCE(@IsActive, is_active), updated_by = @UpdatedBy
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), req.Days, req.IsDefault, req.IsActive, UpdatedBy = userId },
            transaction: tx, cancellationToken: ct);

        // A missing id rolls the transaction back, which also restores any defaults that were
        // cleared above.
        if (affected == 0)
        {
            await tx.RollbackAsync(ct);
            return ApiErrors.NotFound($"Payment term {id} not found.");
        }

        await tx.CommitAsync(ct);

        var dto = await LoadPaymentTermByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    // ---------------------------------------------------------------
    // cost centers
    // ---------------------------------------------------------------

    public static async Task<IResult> CreateCostCenterAsync(
        CreateCostCenterRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct, HttpContext? http = null)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A blank parent code gives a cost center with no parent. A code that is not an active
        // cost center of the company is rejected before the insert.
        var parent = await ResolveCostCenterAsync(conn, companyId, req.ParentCode, ct);
        if (parent.Error is not null) return parent.Error;

        try
        {
            // The code is normalised, e.g. 'admin dept' becomes ADMIN-DEPT. Duplicates are caught
            // by the database's unique key and reported by the 23505 branch.
            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO cost_center (company_id, code, name, parent_id, updated_by)
                VALUES (@CompanyId, @Code, @Name, @ParentId, @UpdatedBy)
                RETURNING id
                """,
                new { CompanyId = companyId, Code = NormalizeCode(req.Code), Name = req.Name.Trim(), ParentId = parent.Id, UpdatedBy = userId },
                cancellationToken: ct);

            var dto = await LoadCostCenterByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/cost-centers/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.Validation($"cost center '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    public static async Task<IResult> UpdateCostCenterAsync(
        Guid id, UpdateCostCenterRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var existing = await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM cost_center WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        // A missing, deleted or foreign cost center gives 404 before its parent is resolved.
        if (!existing) return ApiErrors.NotFound($"Cost center {id} not found.");

        var parent = await ResolveCostCenterAsync(conn, companyId, req.ParentCode, ct);
        if (parent.Error is not null) return parent.Error;
        // A self-parent and a parent lying below this center are both refused, because either
        // would put a loop in the tree. Example: with A above B, setting A's parent to B finds B
        // among A's descendants and is rejected.
        if (parent.Id == id || (parent.Id is Guid parentId && await IsCostCenterDescendantAsync(conn, companyId, id, parentId, ct)))
            return ApiErrors.Validation("parent cost center cannot be this cost center or its child.");

        // COALESCE keeps the stored active flag when IsActive is null. The parent is always
        // replaced, so a blank ParentCode detaches the center from its parent.
        await conn.ExecuteAsync(
            """
            UPDATE cost_center
            SET name = @Name, parent_id = @ParentId, is_active = COALESCE(@IsActive, is_active), updated_by = @UpdatedBy
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), ParentId = parent.Id, req.IsActive, UpdatedBy = userId },
            cancellationToken: ct);

        var dto = await LoadCostCenterByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    // ---------------------------------------------------------------
    // shared loaders
    // ---------------------------------------------------------------

    private static Task<List<NumberingSeriesDto>> LoadNumberingAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<NumberingSeriesDto>(conn,
            """
            SELECT n.id AS Id, n.doc_type AS DocType, b.code AS BranchCode, b.name AS BranchName,
                   n.prefix AS Prefix, n.pad AS Pad, n.next_no AS NextNo,
                   n.fiscal_reset AS FiscalReset, n.pattern AS Pattern,
                   n.suffix AS Suffix, n.start_no AS StartNo, n.period_kind AS PeriodKind, n.separator AS Separator
            FROM numbering_series n
            LEFT JOIN branch b ON b.id = n.branch_id AND NOT b.is_deleted
            WHERE n.company_id = @CompanyId AND NOT n.is_deleted
            ORDER BY n.doc_type, b.code NULLS FIRST
            """, companyId, ct);

    /// <summary>
    /// Same projection as the list loader, for one id. The branch join drops deleted branches, so a
    /// series whose branch was deleted comes back with null BranchCode and BranchName.
    /// QuerySingleAsync throws when no row matches, so this is called only after the row was
    /// written or its existence confirmed.
    /// </summary>
    private static Task<NumberingSeriesDto> LoadNumberingByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<NumberingSeriesDto>(
            """
            SELECT n.id AS Id, n.doc_type AS DocType, b.code AS BranchCode, b.name AS BranchName,
                   n.prefix AS Prefix, n.pad AS Pad, n.next_no AS NextNo,
                   n.fiscal_reset AS FiscalReset, n.pattern AS Pattern,
                   n.suffix AS Suffix, n.start_no AS StartNo, n.period_kind AS PeriodKind, n.separator AS Separator
            FROM numbering_series n
            LEFT JOIN branch b ON b.id = n.branch_id AND NOT b.is_deleted
            WHERE n.id = @Id AND n.company_id = @CompanyId AND NOT n.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);

    /// <summary>
    /// Dates are cast to text in the query, so the DTO carries plain date strings. The newest year
    /// comes first.
    /// </summary>
    private static Task<List<FiscalYearDto>> LoadFiscalYearsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<FiscalYearDto>(conn,
            """
            SELECT id AS Id, name AS Name, starts::text AS Starts, ends::text AS Ends, is_closed AS IsClosed
            FROM fiscal_year
            WHERE company_id = @CompanyId AND NOT is_deleted
            ORDER BY starts DESC
            """, companyId, ct);

    private static Task<FiscalYearDto> LoadFiscalYearByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<FiscalYearDto>(
            """
            SELECT id AS Id, name AS Name, starts::text AS Starts, ends::text AS Ends, is_closed AS IsClosed
            FROM fiscal_year
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);

    /// <summary>
    /// The default term sorts first, followed by the others ordered by days and then code.
    /// </summary>
    private static Task<List<PaymentTermDto>> LoadPaymentTermsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<PaymentTermDto>(conn,
            """
            SELECT id AS Id, code AS Code, name AS Name, days AS Days,
                   is_default AS IsDefault, is_active AS IsActive
            FROM payment_term
            WHERE company_id = @CompanyId AND NOT is_deleted
            ORDER BY is_default DESC, days, code
            """, companyId, ct);

    private static Task<PaymentTermDto> LoadPaymentTermByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<PaymentTermDto>(
            """
            SELECT id AS Id, code AS Code, name AS Name, days AS Days,
                   is_default AS IsDefault, is_active AS IsActive
            FROM payment_term
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);

    /// <summary>
    /// The self-join fills ParentCode and ParentName; a deleted parent leaves both null. Active
    /// centers are listed before inactive ones, each group ordered by code.
    /// </summary>
    private static Task<List<CostCenterDto>> LoadCostCentersAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<CostCenterDto>(conn,
            """
            SELECT c.id AS Id, c.code AS Code, c.name AS Name,
                   p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive
            FROM cost_center c
            LEFT JOIN cost_center p ON p.id = c.parent_id AND NOT p.is_deleted
            WHERE c.company_id = @CompanyId AND NOT c.is_deleted
            ORDER BY c.is_active DESC, c.code
            """, companyId, ct);

    private static Task<CostCenterDto> LoadCostCenterByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<CostCenterDto>(
            """
            SELECT c.id AS Id, c.code AS Code, c.name AS Name,
                   p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive
            FROM cost_center c
            LEFT JOIN cost_center p ON p.id = c.parent_id AND NOT p.is_deleted
            WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);

    /// <summary>
    /// Active territories are listed before inactive ones, each group ordered by code.
    /// </summary>
    private static Task<List<TerritoryDto>> LoadTerritoriesAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<TerritoryDto>(conn,
            """
            SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.is_active AS IsActive
            FROM territory t
            WHERE t.company_id = @CompanyId AND NOT t.is_deleted
            ORDER BY t.is_active DESC, t.code
            """, companyId, ct);

    private static Task<TerritoryDto> LoadTerritoryByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<TerritoryDto>(
            """
            SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.is_active AS IsActive
            FROM territory t
            WHERE t.id = @Id AND t.company_id = @CompanyId AND NOT t.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);

    // Resolve territory code to territory id (or null if code is empty/whitespace).
    internal static async Task<(Guid? Id, IResult? Error)> ResolveTerritoryAsync(
        NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        // A blank code resolves to (null, null), meaning no territory. The stored code is
        // upper-cased in SQL and compared with the normalised input, so ' north zone ' finds a
        // stored 'North-Zone'. Spaces are not replaced on the stored side.
        var normalized = NullIfBlank(code);
        if (normalized is null) return (null, null);
        var id = await conn.ExecuteScalarAsync<Guid?>(
            "SELECT id FROM territory WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = NormalizeCode(normalized) }, cancellationToken: ct);
        return id.HasValue
            ? (id, null)
            : (null, ApiErrors.Validation($"territory code '{NormalizeCode(normalized)}' not found."));
    }

    /// <summary>
    /// The GL account is joined on both id and company, so only a ledger of the same company fills
    /// GlAccountCode and GlAccountName. The order puts active accounts first, then those shown on
    /// customer documents by print order, then the rest by code.
    /// </summary>
    private static Task<List<BankAccountDto>> LoadBankAccountsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<BankAccountDto>(conn,
            """
            SELECT b.id AS Id, b.code AS Code, b.name AS Name, b.bank AS Bank,
                   b.branch_name AS BranchName, b.account_no AS AccountNo, b.iban AS Iban,
                   b.currency AS Currency, a.code AS GlAccountCode, a.name AS GlAccountName,
                   b.is_active AS IsActive, b.swift AS Swift, b.show_on_customer_documents AS ShowOnCustomerDocuments,
                   b.print_order AS PrintOrder, b.print_label AS PrintLabel
            FROM bank_account b
            LEFT JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id AND NOT a.is_deleted
            WHERE b.company_id = @CompanyId AND NOT b.is_deleted
            ORDER BY b.is_active DESC, b.show_on_customer_documents DESC, b.print_order, b.code
            """, companyId, ct);

    /// <summary>
    /// Single-row form of the bank account projection, used to answer create and update with the
    /// saved state.
    /// </summary>
    private static Task<BankAccountDto> LoadBankAccountByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<BankAccountDto>(
            """
            SELECT b.id AS Id, b.code AS Code, b.name AS Name, b.bank AS Bank,
                   b.branch_name AS BranchName, b.account_no AS AccountNo, b.iban AS Iban,
                   b.currency AS Currency, a.code AS GlAccountCode, a.name AS GlAccountName,
                   b.is_active AS IsActive, b.swift AS Swift, b.show_on_customer_documents AS ShowOnCustomerDocuments,
                   b.print_order AS PrintOrder, b.print_label AS PrintLabel
            FROM bank_account b
            LEFT JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id AND NOT a.is_deleted
            WHERE b.id = @Id AND b.company_id = @CompanyId AND NOT b.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct);

    /// <summary>
    /// The default warehouse is returned as its code through the join; a deleted warehouse leaves
    /// it null. Active branches come first.
    /// </summary>
    private static Task<List<BranchDto>> LoadBranchesAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<BranchDto>(conn,
            """
            SELECT b.id AS Id, b.code AS Code, b.name AS Name, b.name_ar AS NameAr,
                   b.phone AS Phone, b.trn_suffix AS TrnSuffix, b.series_prefix AS SeriesPrefix,
                   w.code AS DefaultWarehouseCode, b.is_active AS IsActive
            FROM branch b
            LEFT JOIN warehouse w ON w.id = b.default_warehouse_id AND NOT w.is_deleted
            WHERE b.company_id = @CompanyId AND NOT b.is_deleted
            ORDER BY b.is_active DESC, b.code
            """, companyId, ct);

    /// <summary>
    /// Parent accounts are joined within the same company. Balance is a literal zero in this list;
    /// no ledger totals are summed here.
    /// </summary>
    private static Task<List<AccountDto>> LoadAccountsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<AccountDto>(conn,
            """
            SELECT a.id AS Id, a.code AS Code, a.name AS Name, a.name_ar AS NameAr,
                   p.code AS ParentCode, p.name AS ParentName, a.root AS Root,
                   a.is_group AS IsGroup, a.account_type AS AccountType,
                   a.is_system AS IsSystem, a.currency AS Currency,
                   a.is_active AS IsActive, 0::numeric AS Balance
            FROM account a
            LEFT JOIN account p ON p.id = a.parent_id AND p.company_id = a.company_id AND NOT p.is_deleted
            WHERE a.company_id = @CompanyId AND NOT a.is_deleted
            ORDER BY a.code
            """, companyId, ct);

    internal static async Task<List<T>> QueryListAsync<T>(NpgsqlConnection conn, string sql, Guid companyId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<T>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return rows.AsList();
    }

    // ---------------------------------------------------------------
    // validation helpers
    // ---------------------------------------------------------------

    private static async Task ClearPaymentTermDefaultsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, CancellationToken ct)
    {
        // Clears every default term of the company inside the caller's transaction and stamps
        // updated_by on each row. Callers run it before writing the new default, so only one
        // default remains.
        await conn.ExecuteAsync(
            """
            UPDATE payment_term
            SET is_default = false, updated_by = @UpdatedBy
            WHERE company_id = @CompanyId AND is_default AND NOT is_deleted
            """,
            new { CompanyId = companyId, UpdatedBy = userId }, transaction: tx, cancellationToken: ct);
    }

    /// <summary>
    /// Checks run in order and the first failure wins: affixes, doc type, pad, nextNo, startNo,
    /// their order, then period kind. Example: pad 0 fails before the numbers are looked at, and
    /// nextNo 5 with startNo 10 fails with 'nextNo cannot be below startNo'.
    /// </summary>
    private static IResult? ValidateNumbering(string docType, short pad, long nextNo, long startNo, string? periodKind, string? prefix = null, string? suffix = null)
    {
        // affixes are printed with every number, so a stray space or typo is
        // on every document and barcode until the series is changed
        var affix = NumberingGuard.CheckAffix(prefix, "prefix")
            ?? NumberingGuard.CheckAffix(suffix, "suffix");
        if (affix is not null) return ApiErrors.Validation(affix);
        if (string.IsNullOrWhiteSpace(docType)) return ApiErrors.Validation("docType is required.");
        if (pad is < 1 or > 12) return ApiErrors.Validation("pad must be between 1 and 12.");
        if (nextNo < 1) return ApiErrors.Validation("nextNo must be at least 1.");
        if (startNo < 1) return ApiErrors.Validation("startNo must be at least 1.");
        if (nextNo < startNo) return ApiErrors.Validation("nextNo cannot be below startNo.");
        // Passing null for fiscalReset makes a blank kind normalise to NONE and pass. Only a
        // non-blank unknown word returns null and fails.
        if (NormalizePeriodKind(periodKind, null) is null)
            return ApiErrors.Validation("periodKind must be NONE, FY, YEAR or MONTH.");
        return null;
    }

    /// <summary>
    /// Maps free-text kinds onto NONE, FY, YEAR or MONTH, case-insensitively after trimming. For
    /// example, 'fiscal_year' gives FY, ' monthly ' gives MONTH and 'weekly' gives null. When the
    /// value is blank, fiscalReset decides: true gives FY, while false or null gives NONE.
    /// </summary>
    private static string? NormalizePeriodKind(string? value, bool? fiscalReset)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fiscalReset == true ? "FY" : "NONE";

        return value.Trim().ToUpperInvariant() switch
        {
            "NONE" => "NONE",
            "FY" or "FISCAL" or "YEARLY" or "FISCALYEAR" or "FISCAL_YEAR" => "FY",
            "YEAR" => "YEAR",
            "MONTH" or "MONTHLY" => "MONTH",
            _ => null
        };
    }

    /// <summary>
    /// Validates the name and both dates and returns the dates normalised to yyyy-MM-dd. On any
    /// error both strings are empty and only Error matters. Starts must be strictly before ends, so
    /// a year from 2024-04-01 to 2025-03-31 passes but a single-day period does not.
    /// </summary>
    private static (string Starts, string Ends, IResult? Error) ParsePeriod(string name, string? starts, string? ends)
    {
        if (string.IsNullOrWhiteSpace(name))
            return (string.Empty, string.Empty, ApiErrors.Validation("name is required."));

        var s = ParseDate(starts, nameof(starts));
        if (s.Error is not null) return (string.Empty, string.Empty, s.Error);

        var e = ParseDate(ends, nameof(ends));
        if (e.Error is not null) return (string.Empty, string.Empty, e.Error);

        // ParseDate has already produced yyyy-MM-dd text, so these exact parses succeed. They turn
        // the text back into dates for the ordering comparison.
        var startsDate = DateOnly.ParseExact(s.Value!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var endsDate = DateOnly.ParseExact(e.Value!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (startsDate >= endsDate)
            return (string.Empty, string.Empty, ApiErrors.Validation("ends must be after starts."));

        return (s.Value!, e.Value!, null);
    }

    /// <summary>
    /// Accepts any date the invariant culture can read and rewrites it as yyyy-MM-dd. For example,
    /// '04/01/2024' is read month first and becomes 2024-04-01. Blank input and unreadable text
    /// give separate messages naming the field.
    /// </summary>
    private static (string? Value, IResult? Error) ParseDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (null, ApiErrors.Validation($"{field} is required."));

        if (!DateOnly.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var date))
            return (null, ApiErrors.Validation($"{field} must be a valid date."));

        return (date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// A blank code means no branch. Only an active, undeleted branch of the company matches, and
    /// its stored code must equal the normalised input exactly; unlike ResolveTerritoryAsync, the
    /// stored side is not upper-cased.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveBranchAsync(
        NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
            return (null, null);

        var id = await conn.ExecuteScalarAsync<Guid?>(
            """
            SELECT id FROM branch
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct);

        return id.HasValue
            ? (id, null)
            : (null, ApiErrors.Validation($"branchCode '{code.Trim()}' is not an active branch."));
    }

    /// <summary>
    /// A blank code means no parent. Only an active, undeleted cost center whose stored code equals
    /// the normalised input matches, so an inactive center cannot be chosen as a parent.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveCostCenterAsync(
        NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
            return (null, null);

        var id = await conn.ExecuteScalarAsync<Guid?>(
            """
            SELECT id FROM cost_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct);

        return id.HasValue
            ? (id, null)
            : (null, ApiErrors.Validation($"parentCode '{code.Trim()}' is not an active cost center."));
    }

    /// <summary>
    /// Walks the tree downward from costCenterId with a recursive CTE and reports whether
    /// possibleChildId is reached. The seed set is the direct children of costCenterId, and each
    /// step adds the children of the rows found so far, limited to the company and undeleted rows.
    /// </summary>
    private static async Task<bool> IsCostCenterDescendantAsync(NpgsqlConnection conn, Guid companyId, Guid costCenterId, Guid possibleChildId, CancellationToken ct)
    {
        return await conn.ExecuteScalarAsync<bool>(
            """
            WITH RECURSIVE descendants AS (
              SELECT id
              FROM cost_center
              WHERE parent_id = @CostCenterId AND company_id = @CompanyId AND NOT is_deleted
              UNION ALL
              SELECT c.id
              FROM cost_center c
              JOIN descendants d ON d.id = c.parent_id
              WHERE c.company_id = @CompanyId AND NOT c.is_deleted
            )
            SELECT EXISTS (SELECT 1 FROM descendants WHERE id = @PossibleChildId)
            """,
            new { CompanyId = companyId, CostCenterId = costCenterId, PossibleChildId = possibleChildId }, cancellationToken: ct);
    }

    /// <summary>
    /// Resolves a GL code to a posting account. Group, inactive and deleted accounts do not match.
    /// A blank code resolves to (null, null), which leaves the bank account with no GL link.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolvePostingAccountAsync(
        NpgsqlConnection conn, Guid companyId, string? accountCode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
            return (null, null);

        var id = await conn.ExecuteScalarAsync<Guid?>(
            """
            SELECT id
            FROM account
            WHERE company_id = @CompanyId AND code = @Code
              AND NOT is_group AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(accountCode) }, cancellationToken: ct);

        return id.HasValue
            ? (id, null)
            : (null, ApiErrors.Validation($"glAccountCode '{accountCode.Trim()}' is not an active posting account."));
    }

    /// <summary>
    /// Trims, upper-cases with the invariant culture and turns each inner space into a hyphen. For
    /// example, ' main store ' becomes MAIN-STORE, and two inner spaces give two hyphens. The value
    /// must not be null.
    /// </summary>
    internal static string NormalizeCode(string value) =>
        value.Trim().ToUpperInvariant().Replace(" ", "-");

    /// <summary>
    /// Blank or whitespace becomes null and anything else is trimmed, so optional text columns
    /// store neither padding nor empty strings.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank input defaults to AED. Otherwise the trimmed, upper-cased value is kept only if it is
    /// exactly three characters long: ' usd ' gives USD, while 'US' gives null, which callers turn
    /// into a validation error.
    /// </summary>
    private static string? NormalizeCurrency(string? value)
    {
        var currency = string.IsNullOrWhiteSpace(value) ? "AED" : value.Trim().ToUpperInvariant();
        return currency.Length == 3 ? currency : null;
    }

    /// <summary>
    /// Removes every space and upper-cases, so 'ab cd 12' becomes ABCD12. Blank input gives null.
    /// </summary>
    private static string? NormalizeSwift(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Shared guard for showing a bank account on customer invoices and
    /// statements; returns null when the account may be shown.
    /// </summary>
    internal static async Task<IResult?> ValidateCustomerDocumentFlagAsync(
        NpgsqlConnection conn, Guid companyId, Guid? glAccountId, string? accountNo, string? iban,
        bool active, CancellationToken ct)
    {
        // only an active account with an account number or IBAN, linked (if
        // at all) to a bank ledger, may be offered to customers
        if (!active)
            return ApiErrors.Validation("An inactive bank account cannot be shown on customer invoices & statements.");
        // Either identifier is enough; an account with neither gives a customer nothing to pay
        // into.
        if (string.IsNullOrWhiteSpace(accountNo) && string.IsNullOrWhiteSpace(iban))
            return ApiErrors.Validation("Enter the account number or the IBAN before showing this account on customer invoices & statements.");
        // The ledger link is optional, and with no GL account the checks end here. When one is
        // linked, its account_type is read for this company and compared case-insensitively with
        // Bank.
        if (glAccountId is Guid linked)
        {
            // An id that belongs to another company, or to no account at all, returns null. That
            // fails the comparison and is reported as a non-bank account.
            var glType = await conn.ExecuteScalarAsync<string?>(
                "SELECT account_type FROM account WHERE id = @Id AND company_id = @CompanyId",
                new { Id = linked, CompanyId = companyId }, cancellationToken: ct);
            // any linked ledger that is not of type Bank is refused
            if (!string.Equals(glType, "Bank", StringComparison.OrdinalIgnoreCase))
                return ApiErrors.Validation($"Only a bank account can be shown on customer invoices & statements; the linked ledger is a {(string.IsNullOrWhiteSpace(glType) ? "non-bank" : glType)} account.");
        }
        return null;
    }

    /// <summary>
    /// Same shaping as SWIFT: spaces removed, letters upper-cased, and blank stored as null.
    /// </summary>
    private static string? NormalizeIban(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Holds the stored doc type, branch, period kind and key that UpdateNumberingAsync needs for
    /// its guards; Dapper fills it through the column aliases. A null PeriodKey marks a row whose
    /// key was never set, which forces a fresh key on update.
    /// </summary>
    private sealed class CurrentSeries
    {
        public string DocType { get; set; } = "";
        public Guid? BranchId { get; set; }
        public string PeriodKind { get; set; } = "NONE";
        public string? PeriodKey { get; set; }
    }

    /// <summary>
    /// Holds the stored customer-document flag and print state, read before an update so that
    /// omitted print fields keep their values and the audit entry can show the earlier state. Code
    /// is read through COALESCE, so it is never null.
    /// </summary>
    private sealed class BankFlagState
    {
        public bool Show { get; set; }
        public string Code { get; set; } = "";
        public int PrintOrder { get; set; }
        public string? PrintLabel { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// Create a bank account (code/name, auto-numbered when no code is given).
    /// </summary>
    public static async Task<IResult> CreateBankAccountAsync(
        CreateBankAccountRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IAuditWriter audit, CancellationToken ct, HttpContext? http = null)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // an unresolved GL account code is rejected rather than silently dropped
        var resolved = await ResolvePostingAccountAsync(conn, companyId, req.GlAccountCode, ct);
        if (resolved.Error is not null) return resolved.Error;

        try
        {
            // an explicit code must be valid and unused; otherwise the next
            // one is taken atomically from the series, so the two can never
            // be handed out twice
            // The BANK_ACCOUNT master-code rule decides the code (typed: shape and uniqueness
            // checked; blank: allocated from the rule).
            var decision = await MasterCodes.ResolveStandaloneAsync(conn, companyId, null, "BANK_ACCOUNT", req.Code, userId, MasterCodes.IsImport(http), ct);
            if (decision.Taken) return ApiErrors.Conflict("DUPLICATE_CODE", decision.TakenMessage!);
            if (decision.Error is not null) return decision.Error;
            var code = decision.Code!;

            // Currency is normalised here: blank becomes AED, and anything not three characters
            // long is refused.
            var currency = NormalizeCurrency(req.Currency);
            if (currency is null)
                return ApiErrors.Validation("currency must be a 3-letter ISO code.");

            // A null flag means the account is not shown. When it is shown, the guard runs with
            // active true because the insert always creates the account active.
            var show = req.ShowOnCustomerDocuments ?? false;
            if (show)
            {
                var flagError = await ValidateCustomerDocumentFlagAsync(conn, companyId, resolved.Id, req.AccountNo, req.Iban, true, ct);
                if (flagError is not null) return flagError;
            }

            // print_order falls back to 0 in SQL when PrintOrder is null. IBAN and SWIFT are
            // stored without spaces and upper-cased.
            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO bank_account
                  (company_id, code, name, bank, branch_name, account_no, iban, swift, currency,
                   gl_account_id, is_active, show_on_customer_documents, print_order, print_label, updated_by)
                VALUES
                  (@CompanyId, @Code, @Name, @Bank, @BranchName, @AccountNo, @Iban, @Swift, @Currency,
                   @GlAccountId, true, @Show, COALESCE(@PrintOrder, 0), @PrintLabel, @UpdatedBy)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Code = code,
                    Name = req.Name.Trim(),
                    Bank = NullIfBlank(req.Bank),
                    BranchName = NullIfBlank(req.BranchName),
                    AccountNo = NullIfBlank(req.AccountNo),
                    Iban = NormalizeIban(req.Iban),
                    Swift = NormalizeSwift(req.Swift),
                    Currency = currency,
                    GlAccountId = resolved.Id,
                    Show = show,
                    PrintOrder = req.PrintOrder,
                    PrintLabel = NullIfBlank(req.PrintLabel),
                    UpdatedBy = userId
                },
                cancellationToken: ct);

            var dto = await LoadBankAccountByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/bank-accounts/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // A typed code that already exists lands here with its normalised form in the message.
            // An auto-assigned code is not in the request, so the message shows the normalised
            // empty string.
            return ApiErrors.Validation($"bank account '{NormalizeCode(req.Code ?? "")}' already exists.");
        }
        catch (InvalidOperationException ex)
        {
            return ApiErrors.Validation(ex.Message);
        }
    }

    /// <summary>
    /// Replaces a bank account's details while keeping omitted print settings and SWIFT, and writes
    /// an audit entry when its appearance on customer documents changes.
    /// </summary>
    public static async Task<IResult> UpdateBankAccountAsync(
        Guid id, UpdateBankAccountRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IAuditWriter audit, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("name is required.");

        // Currency is normalised before any database work. As on create, a blank value becomes
        // AED, so leaving it out of an update stores AED.
        var currency = NormalizeCurrency(req.Currency);
        if (currency is null)
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A blank GlAccountCode resolves to null and is written as such, which removes any
        // existing GL link.
        var resolved = await ResolvePostingAccountAsync(conn, companyId, req.GlAccountCode, ct);
        if (resolved.Error is not null) return resolved.Error;

        // PATCH semantics: print fields the client omits keep their stored
        // values, so a partial update can never silently erase print settings
        // (read the stored flag state for that)
        var before = await conn.QuerySingleOrDefaultAsync<BankFlagState>(
            "SELECT show_on_customer_documents AS Show, print_order AS PrintOrder, print_label AS PrintLabel, is_active AS Active, COALESCE(code, '') AS Code FROM bank_account WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        // A missing, deleted or foreign account returns 404 before any flag logic runs.
        if (before is null)
            return ApiErrors.NotFound($"Bank account {id} not found.");

        // Example: stored print order 3 and label 'Main'. A request with PrintOrder and PrintLabel
        // both null keeps 3 and 'Main'. PrintLabel '' clears the label to NULL, and PrintOrder 1
        // replaces the order.
        var show = req.ShowOnCustomerDocuments ?? before.Show;
        var printOrder = req.PrintOrder ?? before.PrintOrder;
        var printLabel = req.PrintLabel is null ? before.PrintLabel : NullIfBlank(req.PrintLabel);

        // The eligibility guard checks the values about to be saved: the request's account number,
        // IBAN, GL link and active flag. It runs whenever the account ends up shown, including
        // when the flag is merely carried over from the stored row.
        if (show)
        {
            var flagError = await ValidateCustomerDocumentFlagAsync(conn, companyId, resolved.Id, req.AccountNo, req.Iban, req.IsActive, ct);
            if (flagError is not null) return flagError;
        }

        // SWIFT changes only when the request carries the field: null keeps the stored value, and
        // blank clears it. Bank, branch name, account number, IBAN and GL link are written
        // straight from the request, so omitted ones become NULL.
        var affected = await conn.ExecuteAsync(
            """
            UPDATE bank_account
            SET name = @Name, bank = @Bank, branch_name = @BranchName,
                account_no = @AccountNo, iban = @Iban, currency = @Currency,
                gl_account_id = @GlAccountId, is_active = COALESCE(@IsActive, is_active), updated_by = @UpdatedBy,
                swift = CASE WHEN @SwiftGiven THEN @Swift ELSE swift END,
                show_on_customer_documents = @Show, print_order = @PrintOrder, print_label = @PrintLabel
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                Bank = NullIfBlank(req.Bank),
                BranchName = NullIfBlank(req.BranchName),
                AccountNo = NullIfBlank(req.AccountNo),
                Iban = NormalizeIban(req.Iban),
                Currency = currency,
                GlAccountId = resolved.Id,
                req.IsActive,
                UpdatedBy = userId,
                SwiftGiven = req.Swift is not null,
                Swift = NormalizeSwift(req.Swift),
                Show = show,
                PrintOrder = printOrder,
                PrintLabel = printLabel
            },
            cancellationToken: ct);

        // Zero rows means the account was deleted after the read above. Otherwise the audit step
        // below fires when the shown flag flips, or when a shown account's print order or label
        // changes. Moving a hidden account's print order from 1 to 2 writes no extra entry.
        if (affected == 0)
            return ApiErrors.NotFound($"Bank account {id} not found.");

        // a change to the customer-document flags is itself a business fact
        // (opting an account in or out of customer invoices and statements),
        // so it is named in the audit trail beyond the generic edit entry
        if (show != before.Show || (show && (printOrder != before.PrintOrder || printLabel != before.PrintLabel)))
            await audit.WriteAsync("settings.bank-account.customer-documents", "bank_account", id,
                new
                {
                    code = before.Code,
                    name = req.Name.Trim(),
                    showOnCustomerDocuments = show,
                    printOrder,
                    printLabel,
                    was = new { showOnCustomerDocuments = before.Show, printOrder = before.PrintOrder, printLabel = before.PrintLabel }
                }, ct);

        // The reload happens after the audit write, so the response shows the saved row with its
        // joined GL account code and name.
        var dto = await LoadBankAccountByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }
}
