/*
 * Serves the settings endpoints for company master data. One list call gathers numbering series,
 * fiscal years, payment terms, cost centers, bank accounts, branches, accounts, territories and
 * job and project centers. Create and update handlers cover territories, numbering series, fiscal
 * years, payment terms, cost centers and bank accounts. The write handlers share one order:
 * feature gate, request validation, company and user from the request scope, one pooled
 * connection, code-to-id resolution where needed, the write, then a re-read through a by-id loader
 * so the response matches the list shape. Codes are normalized with NormalizeCode for both storage
 * and lookup, and PostgreSQL unique violations are turned into validation errors.
 */
using System.Data.Common;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Company masters used by settings screens: numbering series, fiscal years,
/// payment terms, cost centers, bank accounts and territories.
/// </summary>
internal static class SettingsMastersApi
{
    /// <summary>
    /// Builds the settings screen payload from sequential queries on a single connection, since one
    /// NpgsqlConnection cannot serve concurrent commands. The status query value is parsed once. It
    /// is applied to every master passed through MasterActive.Filter with that master's IsActive
    /// flag. Numbering series and fiscal years are returned unfiltered.
    /// </summary>
    public static async Task<IResult> ListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct, string? status = null)
    {
        // A non-null gate result is an error response and is returned as-is; null lets the caller
        // proceed. The same pattern opens every handler below.
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;

        // A status the parser rejects ends the request before any connection is opened. Otherwise
        // the parsed filter is reused for all the filtered lists below.
        var (statusFilter, statusErr) = MasterActive.ParseStatus(status);
        if (statusErr is not null) return statusErr;

        // The company comes from the request scope, never from the request, and every query below
        // is restricted to it.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Numbering series and fiscal years skip the status filter; their projections carry no
        // is_active column.
        var numbering = await LoadNumberingAsync(conn, companyId, ct);
        var fiscalYears = await LoadFiscalYearsAsync(conn, companyId, ct);
        var terms = MasterActive.Filter(
            await LoadPaymentTermsAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();
        var costCenters = MasterActive.Filter(
            await LoadCostCentersAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();
        var bankAccounts = MasterActive.Filter(
            await LoadBankAccountsAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();
        var branches = MasterActive.Filter(
            await LoadBranchesAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();
        var accounts = MasterActive.Filter(
            await LoadAccountsAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();
        var territories = MasterActive.Filter(
            await LoadTerritoriesAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();
        // Job and project centers are loaded by DimensionCentersApi but filtered the same way, on
        // the same connection and for the same company.
        var jobCenters = MasterActive.Filter(
            await DimensionCentersApi.LoadJobCentersAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();
        var projectCenters = MasterActive.Filter(
            await DimensionCentersApi.LoadProjectCentersAsync(conn, companyId, ct), statusFilter, x => x.IsActive).ToList();

        // SettingsMastersDto is built positionally, so the argument order here must match its
        // constructor order.
        return Results.Ok(new SettingsMastersDto(
            numbering,
            fiscalYears,
            terms,
            costCenters,
            bankAccounts,
            branches,
            accounts,
            territories,
            jobCenters,
            projectCenters));
    }

    /// <summary>
    /// Creates an active territory. The code is stored normalized and the name trimmed. A duplicate
    /// code surfaces as a PostgreSQL unique violation, which is caught and reported as a validation
    /// error.
    /// </summary>
    public static async Task<IResult> CreateTerritoryAsync(
        CreateTerritoryRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.SalesCrm);
        if (gated is not null) return gated;
        // Code is required only on create; the update request carries no code.
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        try
        {
            // The insert hard-codes is_active to true; the active flag can only change later
            // through the update handler. RETURNING id yields the new key without a second lookup.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO territory (company_id, code, name, is_active, updated_by)
                VALUES (@CompanyId, @Code, @Name, true, @UpdatedBy)
                RETURNING id
                """,
                new { CompanyId = companyId, Code = NormalizeCode(req.Code), Name = req.Name.Trim(), UpdatedBy = userId },
                cancellationToken: ct));

            // Re-reading through the by-id loader returns the stored, normalized values, so a code
            // sent as 'north zone' comes back as 'NORTH-ZONE'.
            var territory = await LoadTerritoryByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/territories/{id}", territory);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // The message repeats the normalized code, so the user sees the form that collided.
            return ApiErrors.Validation($"territory code '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    /// <summary>
    /// Updates name and active flag only; the territory code cannot be changed here. Existence is
    /// checked first, so a missing, deleted or other-company id yields 404.
    /// </summary>
    public static async Task<IResult> UpdateTerritoryAsync(
        Guid id, UpdateTerritoryRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.SalesCrm);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The NOT is_deleted filter makes soft-deleted territories count as missing.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM territory WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)
            """,
            new { Id = id, CompanyId = companyId },
            cancellationToken: ct));

        if (!exists) return ApiErrors.NotFound($"Territory {id} not found.");

        // The affected-row count is not examined; the existence check above is what produces the
        // 404.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE territory SET name = @Name, is_active = @IsActive, updated_by = @UpdatedBy
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), IsActive = req.IsActive, UpdatedBy = userId },
            cancellationToken: ct));

        // QuerySingleAsync throws unless exactly one row matches, so this read depends on the row
        // still existing after the update.
        var row = await LoadTerritoryByIdAsync(conn, companyId, id, ct);
        return Results.Ok(row);
    }

    // ---- Numbering -------------------------------------------------------

    public static async Task<IResult> NumberingUsageAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Usage reporting is delegated entirely to NumberingGuard.UsageAsync; this handler only
        // gates, scopes to the company and returns the result.
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var usage = await NumberingGuard.UsageAsync(conn, companyId, ct);
        return Results.Ok(usage);
    }

    /// <summary>
    /// Creates a numbering series after three layers of checks: static field rules, a doc-type
    /// whitelist, then NumberingGuard checks against the company's existing series. The period kind
    /// is normalized once, and its current period key is computed here rather than taken from the
    /// request.
    /// </summary>
    public static async Task<IResult> CreateNumberingAsync(
        CreateNumberingSeriesRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;

        // Field rules run before any database work; ValidateNumbering lists the ranges and their
        // order.
        var validation = ValidateNumbering(req.DocType, req.Pad, req.NextNo, req.StartNo, req.PeriodKind,
            req.Prefix, req.Suffix);
        if (validation is not null) return validation;

        // The doc type is normalized before the whitelist test, so 'sales invoice' is tested as
        // 'SALES-INVOICE'.
        var docType = NormalizeCode(req.DocType);
        // A doc type passes if either the metadata registry knows it or NumberingGuard treats it
        // as a master series; failing both returns a validation error.
        if (!MetadataApi.IsKnownDocumentType(docType) && !NumberingGuard.IsMasterSeries(docType))
        {
            return ApiErrors.Validation($"docType '{docType}' is not a supported document/voucher type.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A blank branch code yields a null branch id with no error. A non-blank code must match
        // an active, non-deleted branch of the company.
        var branch = await ResolveBranchAsync(conn, companyId, req.BranchCode, ct);
        if (branch.Error is not null) return branch.Error;

        // The null-forgiving operator relies on ValidateNumbering having already rejected any kind
        // that NormalizePeriodKind maps to null. PeriodKind wins; FiscalReset is consulted only
        // when PeriodKind is blank.
        var kind = NormalizePeriodKind(req.PeriodKind, req.FiscalReset)!;
        var pKey = await NumberingGuard.CurrentKeyAsync(conn, companyId, kind, ct);
        // Shape holds the values the guard compares: prefix and suffix with blanks collapsed to
        // null, a missing separator as an empty string, pad, kind and key. They must be normalized
        // exactly as the insert writes them, or the guard would compare different values than
        // those stored.
        var shape = new NumberingGuard.Shape(docType, NullIfBlank(req.Prefix),
            NullIfBlank(req.Suffix), req.Separator ?? "", req.Pad, kind, pKey);

        // Null is passed as the series id because no row exists yet; the update path passes its
        // own id and stored branch instead.
        var looksErr = await NumberingGuard.CheckLooksSameAsync(conn, companyId,
            branch.BranchId, null, shape, ct);
        if (looksErr is not null) return looksErr;

        // Runs after the looks-same check, so a shape conflict is reported before a next-number
        // conflict. It is keyed by shape and period key rather than by branch.
        var nextNoErr = await NumberingGuard.CheckNextNoAsync(conn, companyId, shape, pKey,
            req.NextNo, ct);
        if (nextNoErr is not null) return nextNoErr;

        try
        {
            // The insert writes the same normalized values the guard shape used. fiscal_reset is
            // true exactly when the normalized kind is FY, keeping it consistent with period_kind.
            // start_no is written as at least 1.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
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
                    BranchId = branch.BranchId,
                    DocType = docType,
                    Prefix = NullIfBlank(req.Prefix),
                    Pad = req.Pad,
                    NextNo = req.NextNo,
                    FiscalReset = kind == "FY",
                    Pattern = NullIfBlank(req.Pattern),
                    Suffix = NullIfBlank(req.Suffix),
                    StartNo = req.StartNo < 1 ? 1L : req.StartNo,
                    PeriodKind = kind,
                    Separator = req.Separator ?? "",
                    PeriodKey = pKey,
                    UpdatedBy = userId
                },
                cancellationToken: ct));

            var dto = await LoadNumberingByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/numbering/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Any unique violation from the insert is reported with this fixed message about doc
            // type and branch.
            return ApiErrors.Validation("numbering series already exists for this doc type and branch.");
        }
    }

    /// <summary>
    /// Updates a series' format and counters. Doc type and branch are never changed: both come from
    /// the stored row. The request covers only prefix, suffix, separator, pad, pattern, the two
    /// numbers and the period kind.
    /// </summary>
    public static async Task<IResult> UpdateNumberingAsync(
        Guid id, UpdateNumberingSeriesRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;

        // The request carries no doc type, so the docType rule is satisfied with a fixed non-blank
        // value. The remaining rules run exactly as on create.
        var validation = ValidateNumbering("DOC", req.Pad, req.NextNo, req.StartNo, req.PeriodKind,
            req.Prefix, req.Suffix);
        if (validation is not null) return validation;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Resolve the series being edited so the looks-same guard and the
        // no-reuse check are both relative to its branch's other siblings.
        var current = await conn.QuerySingleOrDefaultAsync<CurrentSeries>(
            new CommandDefinition(
                """
                SELECT doc_type AS DocType, branch_id AS BranchId, period_kind AS PeriodKind, period_key AS PeriodKey
                FROM numbering_series
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new { Id = id, CompanyId = companyId },
                cancellationToken: ct));
        // Soft-deleted and other-company series are reported as not found before any guard runs.
        if (current is null) return ApiErrors.NotFound($"Numbering series {id} not found.");

        // The period_key is engine-owned: it never comes from the request, but is
        // recompiled when the firm switches the kind so a rolled-over series does
        // not stay pinned to the period of its last issued number.
        var newKind = NormalizePeriodKind(req.PeriodKind, req.FiscalReset)!;
        // Example: a MONTH series kept as MONTH keeps its stored key. A NONE series switched to
        // FY, or any series whose stored key is null, gets the key CurrentKeyAsync returns for the
        // new kind.
        var newKey = newKind == current.PeriodKind && current.PeriodKey is not null
            ? current.PeriodKey
            : await NumberingGuard.CurrentKeyAsync(conn, companyId, newKind, ct);

        // The shape combines the stored doc type with the requested format fields, so the guard
        // sees the series as it will look after the update.
        var newShape = new NumberingGuard.Shape(current.DocType, NullIfBlank(req.Prefix),
            NullIfBlank(req.Suffix), req.Separator ?? "", req.Pad, newKind, newKey);

        var looksErr = await NumberingGuard.CheckLooksSameAsync(conn, companyId,
            current.BranchId, id, newShape, ct);
        if (looksErr is not null) return looksErr;

        // The requested next number is checked against the chosen key, so a kind switch is
        // validated against the new period rather than the old one.
        var nextNoErr = await NumberingGuard.CheckNextNoAsync(conn, companyId, newShape, newKey,
            req.NextNo, ct);
        if (nextNoErr is not null) return nextNoErr;

        // period_kind and fiscal_reset are recomputed from the request with the same normalization
        // as newKind, so they agree with the key just chosen. The WHERE clause repeats the company
        // and deleted filters used by the earlier lookup.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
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
                StartNo = req.StartNo < 1 ? 1L : req.StartNo,
                PeriodKind = NormalizePeriodKind(req.PeriodKind, req.FiscalReset),
                Separator = req.Separator ?? "",
                PeriodKey = newKey,
                UpdatedBy = userId
            },
            cancellationToken: ct));

        // Zero rows means the series vanished after the initial lookup; the same 404 is returned.
        if (rows == 0) return ApiErrors.NotFound($"Numbering series {id} not found.");

        var dto = await LoadNumberingByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Filled from the lookup query through its column aliases. BranchId is nullable because a
    /// series may have no branch. A null PeriodKey always sends the update down the fresh-key path.
    /// </summary>
    private sealed class CurrentSeries
    {
        public string DocType { get; set; } = "";
        public Guid? BranchId { get; set; }
        public string PeriodKind { get; set; } = "NONE";
        public string? PeriodKey { get; set; }
    }

    // ---- Fiscal years (#23) ---------------------------------------------

    public static async Task<IResult> CreateFiscalYearAsync(
        CreateFiscalYearRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;

        // Create and update share ParsePeriod, so both enforce the same name and date rules. Dates
        // come back as yyyy-MM-dd strings, which the SQL casts with ::date. On failure the strings
        // are empty and only the error is used.
        var (starts, ends, valErr) = ParsePeriod(req.Name, req.Starts, req.Ends);
        if (valErr is not null) return valErr;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        try
        {
            // is_closed comes from the request, so a year can be created already closed. The catch
            // reports any unique violation against the trimmed name.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO fiscal_year (company_id, name, starts, ends, is_closed, updated_by)
                VALUES (@CompanyId, @Name, @Starts::date, @Ends::date, @IsClosed, @UpdatedBy)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Name = req.Name.Trim(),
                    Starts = starts,
                    Ends = ends,
                    IsClosed = req.IsClosed,
                    UpdatedBy = userId
                },
                cancellationToken: ct));

            var dto = await LoadFiscalYearByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/fiscal-years/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Validation($"fiscal year '{req.Name.Trim()}' already exists.");
        }
    }

    /// <summary>
    /// Replaces name, both dates and the closed flag in one statement. Unlike the territory and
    /// cost-center updates, there is no separate existence query: zero affected rows yields the
    /// 404.
    /// </summary>
    public static async Task<IResult> UpdateFiscalYearAsync(
        Guid id, UpdateFiscalYearRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;

        var (starts, ends, valErr) = ParsePeriod(req.Name, req.Starts, req.Ends);
        if (valErr is not null) return valErr;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        try
        {
            // The statement sits inside try, so a rename that hits a unique violation becomes a
            // validation error rather than an unhandled exception.
            var rows = await conn.ExecuteAsync(new CommandDefinition(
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
                    Starts = starts,
                    Ends = ends,
                    IsClosed = req.IsClosed,
                    UpdatedBy = userId
                },
                cancellationToken: ct));

            if (rows == 0) return ApiErrors.NotFound($"Fiscal year {id} not found.");
            var dto = await LoadFiscalYearByIdAsync(conn, companyId, id, ct);
            return Results.Ok(dto);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Validation($"fiscal year '{req.Name.Trim()}' already exists.");
        }
    }

    // ---- Payment terms (#28) --------------------------------------------

    public static async Task<IResult> CreatePaymentTermAsync(
        CreatePaymentTermRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Days may be zero but not negative. A term cannot be inactive while marked default: that
        // request is refused with a MASTER_IN_USE conflict before any connection is opened.
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        if (req.Days < 0) return ApiErrors.Validation("days cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Example: IsActive false with IsDefault true is refused. IsActive false with IsDefault
        // false passes and creates an inactive term.
        if (!req.IsActive && req.IsDefault)
        {
            return ApiErrors.Conflict("MASTER_IN_USE",
                $"{req.Name.Trim()} is the default payment term. Make another term the default first.");
        }

        await using var conn = await db.OpenConnectionAsync(ct);

        try
        {
            // The transaction is declared inside try. On a unique violation it is disposed, and so
            // rolled back, before the catch runs, which restores any defaults cleared below.
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Clearing first and inserting second in one transaction leaves the new term as the
            // company's only default among live terms once committed. Neither step is visible to
            // other sessions before commit.
            if (req.IsDefault)
                await ClearPaymentTermDefaultsAsync(conn, tx, companyId, userId, ct);

            // Code is stored normalized. Days, IsDefault and IsActive are bound by their property
            // names. The command is enlisted in tx.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO payment_term (company_id, code, name, days, is_default, is_active, updated_by)
                VALUES (@CompanyId, @Code, @Name, @Days, @IsDefault, @IsActive, @UpdatedBy)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Code = NormalizeCode(req.Code),
                    Name = req.Name.Trim(),
                    req.Days,
                    req.IsDefault,
                    req.IsActive,
                    UpdatedBy = userId
                },
                transaction: tx,
                cancellationToken: ct));

            // The by-id read runs after commit, outside the transaction.
            await tx.CommitAsync(ct);
            var dto = await LoadPaymentTermByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/payment-terms/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Validation($"payment term code '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    /// <summary>
    /// Updates name, days and the default and active flags; the code is fixed once created. The
    /// same inactive-default rule as create applies. The default swap and the update share one
    /// transaction.
    /// </summary>
    public static async Task<IResult> UpdatePaymentTermAsync(
        Guid id, UpdatePaymentTermRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        if (req.Days < 0) return ApiErrors.Validation("days cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        if (!req.IsActive && req.IsDefault)
        {
            return ApiErrors.Conflict("MASTER_IN_USE",
                $"{req.Name.Trim()} is the default payment term. Make another term the default first.");
        }

        await using var conn = await db.OpenConnectionAsync(ct);

        // The transaction is not inside a try block here; it is disposed when the method returns.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The clear also resets this term's own flag, which the update below sets back to true.
        if (req.IsDefault)
            await ClearPaymentTermDefaultsAsync(conn, tx, companyId, userId, ct);

        var rows = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE payment_term
            SET name = @Name, days = @Days, is_default = @IsDefault,
                is_active = @IsActive, updated_by = @UpdatedBy
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                req.Days,
                req.IsDefault,
                req.IsActive,
                UpdatedBy = userId
            },
            transaction: tx,
            cancellationToken: ct));

        // Rolling back on zero rows undoes the default clearing, so a request for a missing id
        // does not leave the company without its previous default.
        if (rows == 0)
        {
            await tx.RollbackAsync(ct);
            return ApiErrors.NotFound($"Payment term {id} not found.");
        }

        await tx.CommitAsync(ct);
        var dto = await LoadPaymentTermByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    // ---- Cost centers (#29) ---------------------------------------------

    public static async Task<IResult> CreateCostCenterAsync(
        CreateCostCenterRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Creates an active cost center, optionally under a parent given by code. A new row cannot
        // form a cycle, because nothing points to it yet.
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A blank parent code gives a top-level cost center with a null parent_id. Otherwise the
        // parent must be an active, non-deleted cost center of the company.
        var parent = await ResolveCostCenterAsync(conn, companyId, req.ParentCode, ct);
        if (parent.Error is not null) return parent.Error;

        try
        {
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO cost_center (company_id, code, name, parent_id, is_active, updated_by)
                VALUES (@CompanyId, @Code, @Name, @ParentId, true, @UpdatedBy)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Code = NormalizeCode(req.Code),
                    Name = req.Name.Trim(),
                    ParentId = parent.ParentId,
                    UpdatedBy = userId
                },
                cancellationToken: ct));

            var dto = await LoadCostCenterByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/cost-centers/{id}", dto);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Validation($"cost center code '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    /// <summary>
    /// Updates name, parent and active flag. After the existence check, the new parent is resolved
    /// and rejected if it is this cost center or anywhere beneath it. This keeps the parent chain
    /// free of cycles.
    /// </summary>
    public static async Task<IResult> UpdateCostCenterAsync(
        Guid id, UpdateCostCenterRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Soft-deleted and other-company ids count as missing and get 404 before the parent is
        // resolved.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM cost_center WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)
            """,
            new { Id = id, CompanyId = companyId },
            cancellationToken: ct));
        if (!exists) return ApiErrors.NotFound($"Cost center {id} not found.");

        // The parent must be active even if it is already this center's parent. Editing a center
        // under an inactive parent therefore requires choosing another parent or clearing the
        // code.
        var parent = await ResolveCostCenterAsync(conn, companyId, req.ParentCode, ct);
        if (parent.Error is not null) return parent.Error;

        // Example: A is the parent of B, and B is the parent of C. Setting A's parent to C is
        // refused, because the recursive query starting at A reaches B and then C. Setting C's
        // parent to A is allowed, since A is not below C. A null parent skips the query.
        if (parent.ParentId == id ||
            (parent.ParentId is { } parentId &&
             await IsCostCenterDescendantAsync(conn, companyId, id, parentId, ct)))
        {
            return ApiErrors.Validation("parent cost center cannot be this cost center or its child.");
        }

        // Deactivating a center is not blocked here, but ResolveCostCenterAsync will no longer
        // accept it as a parent for later writes.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE cost_center
            SET name = @Name, parent_id = @ParentId, is_active = @IsActive, updated_by = @UpdatedBy
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                ParentId = parent.ParentId,
                req.IsActive,
                UpdatedBy = userId
            },
            cancellationToken: ct));

        var dto = await LoadCostCenterByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    // ---- Bank accounts (#31) --------------------------------------------

    public static async Task<IResult> CreateBankAccountAsync(
        CreateBankAccountRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Creates an active bank account. Code and name are required, and currency follows
        // NormalizeCurrency. An optional GL account code must resolve to an active, non-group
        // account of the company.
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // Currency is checked before the connection opens; a null from NormalizeCurrency is the
        // only failure signal.
        var currency = NormalizeCurrency(req.Currency);
        if (currency is null) return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A blank GL code stores a null gl_account_id. An unknown, group, inactive or deleted
        // account returns the resolver's validation error.
        var gl = await ResolvePostingAccountAsync(conn, companyId, req.GlAccountCode, ct);
        if (gl.Error is not null) return gl.Error;

        try
        {
            // Optional text fields are trimmed, with blanks turned into null. The IBAN has all
            // spaces removed and is upper-cased. is_active is set true on insert.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO bank_account
                  (company_id, code, name, bank, branch_name, account_no, iban,
                   currency, gl_account_id, is_active, updated_by)
                VALUES
                  (@CompanyId, @Code, @Name, @Bank, @BranchName, @AccountNo, @Iban,
                   @Currency, @GlAccountId, true, @UpdatedBy)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Code = NormalizeCode(req.Code),
                    Name = req.Name.Trim(),
                    Bank = NullIfBlank(req.Bank),
                    BranchName = NullIfBlank(req.BranchName),
                    AccountNo = NullIfBlank(req.AccountNo),
                    Iban = NormalizeIban(req.Iban),
                    Currency = currency,
                    GlAccountId = gl.AccountId,
                    UpdatedBy = userId
                },
                cancellationToken: ct));

            var row = await LoadBankAccountByIdAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/settings/bank-accounts/{id}", row);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Validation($"bank account code '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    /// <summary>
    /// Updates every editable bank-account field at once, code excepted. Omitted optional fields
    /// are written as null, not left unchanged.
    /// </summary>
    public static async Task<IResult> UpdateBankAccountAsync(
        Guid id, UpdateBankAccountRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // Currency rules match create, so a blank currency on update resets the account to AED.
        var currency = NormalizeCurrency(req.Currency);
        if (currency is null) return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var gl = await ResolvePostingAccountAsync(conn, companyId, req.GlAccountCode, ct);
        if (gl.Error is not null) return gl.Error;

        // There is no prior existence query; zero affected rows yields the 404 below. This happens
        // only after the GL code has passed validation.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE bank_account
            SET name = @Name, bank = @Bank, branch_name = @BranchName,
                account_no = @AccountNo, iban = @Iban, currency = @Currency,
                gl_account_id = @GlAccountId, is_active = @IsActive, updated_by = @UpdatedBy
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
                GlAccountId = gl.AccountId,
                req.IsActive,
                UpdatedBy = userId
            },
            cancellationToken: ct));

        if (rows == 0) return ApiErrors.NotFound($"Bank account {id} not found.");

        var dto = await LoadBankAccountByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    // ---- Loaders --------------------------------------------------------

    private static Task<List<NumberingSeriesDto>> LoadNumberingAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<NumberingSeriesDto>(conn, """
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
    /// Single-row form of the numbering list loader, which orders by doc type, then branch code
    /// with branch-less series first. The branch join drops deleted branches, so a series on a
    /// deleted branch shows a null branch code and name.
    /// </summary>
    private static Task<NumberingSeriesDto> LoadNumberingByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<NumberingSeriesDto>(new CommandDefinition("""
            SELECT n.id AS Id, n.doc_type AS DocType, b.code AS BranchCode, b.name AS BranchName,
                   n.prefix AS Prefix, n.pad AS Pad, n.next_no AS NextNo,
                   n.fiscal_reset AS FiscalReset, n.pattern AS Pattern,
                   n.suffix AS Suffix, n.start_no AS StartNo, n.period_kind AS PeriodKind, n.separator AS Separator
            FROM numbering_series n
            LEFT JOIN branch b ON b.id = n.branch_id AND NOT b.is_deleted
            WHERE n.id = @Id AND n.company_id = @CompanyId AND NOT n.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Dates are cast to text, which PostgreSQL renders as yyyy-MM-dd under its default ISO date
    /// style. The list puts the latest start first.
    /// </summary>
    private static Task<List<FiscalYearDto>> LoadFiscalYearsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<FiscalYearDto>(conn, """
            SELECT id AS Id, name AS Name, starts::text AS Starts, ends::text AS Ends, is_closed AS IsClosed
            FROM fiscal_year
            WHERE company_id = @CompanyId AND NOT is_deleted
            ORDER BY starts DESC
            """, companyId, ct);

    private static Task<FiscalYearDto> LoadFiscalYearByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<FiscalYearDto>(new CommandDefinition("""
            SELECT id AS Id, name AS Name, starts::text AS Starts, ends::text AS Ends, is_closed AS IsClosed
            FROM fiscal_year
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// The default term sorts first, then terms are ordered by days and code.
    /// </summary>
    private static Task<List<PaymentTermDto>> LoadPaymentTermsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<PaymentTermDto>(conn, """
            SELECT id AS Id, code AS Code, name AS Name, days AS Days,
                   is_default AS IsDefault, is_active AS IsActive
            FROM payment_term
            WHERE company_id = @CompanyId AND NOT is_deleted
            ORDER BY is_default DESC, days, code
            """, companyId, ct);

    private static Task<PaymentTermDto> LoadPaymentTermByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<PaymentTermDto>(new CommandDefinition("""
            SELECT id AS Id, code AS Code, name AS Name, days AS Days,
                   is_default AS IsDefault, is_active AS IsActive
            FROM payment_term
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// The self-join supplies the parent's code and name; a deleted parent appears as null. Active
    /// centers sort ahead of inactive ones.
    /// </summary>
    private static Task<List<CostCenterDto>> LoadCostCentersAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<CostCenterDto>(conn, """
            SELECT c.id AS Id, c.code AS Code, c.name AS Name,
                   p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive
            FROM cost_center c
            LEFT JOIN cost_center p ON p.id = c.parent_id AND NOT p.is_deleted
            WHERE c.company_id = @CompanyId AND NOT c.is_deleted
            ORDER BY c.is_active DESC, c.code
            """, companyId, ct);

    private static Task<CostCenterDto> LoadCostCenterByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<CostCenterDto>(new CommandDefinition("""
            SELECT c.id AS Id, c.code AS Code, c.name AS Name,
                   p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive
            FROM cost_center c
            LEFT JOIN cost_center p ON p.id = c.parent_id AND NOT p.is_deleted
            WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    private static Task<List<TerritoryDto>> LoadTerritoriesAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<TerritoryDto>(conn, """
            SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.is_active AS IsActive
            FROM territory t
            WHERE t.company_id = @CompanyId AND NOT t.is_deleted
            ORDER BY t.is_active DESC, t.code
            """, companyId, ct);

    private static Task<TerritoryDto> LoadTerritoryByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<TerritoryDto>(new CommandDefinition("""
            SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.is_active AS IsActive
            FROM territory t
            WHERE t.id = @Id AND t.company_id = @CompanyId AND NOT t.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Shared lookup that turns an optional territory code into an id. Blank input means no
    /// territory and is not an error; a non-blank code matching nothing returns a validation error.
    /// The stored code is upper-cased before comparison with the normalized input. Inactive
    /// territories still resolve; only deleted ones are excluded.
    /// </summary>
    internal static async Task<(Guid? TerritoryId, IResult? Error)> ResolveTerritoryAsync(
        NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        var norm = NullIfBlank(code);
        if (norm is null) return (null, null);
        var territoryId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM territory WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted
            """, new { CompanyId = companyId, Code = NormalizeCode(norm) }, cancellationToken: ct));
        return territoryId is null
            ? (null, ApiErrors.Validation($"territory code '{NormalizeCode(norm)}' not found."))
            : (territoryId, null);
    }

    /// <summary>
    /// The GL join also requires the account to belong to the same company. A deleted or missing
    /// account leaves GlAccountCode and GlAccountName null.
    /// </summary>
    private static Task<List<BankAccountDto>> LoadBankAccountsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<BankAccountDto>(conn, """
            SELECT b.id AS Id, b.code AS Code, b.name AS Name, b.bank AS Bank,
                   b.branch_name AS BranchName, b.account_no AS AccountNo, b.iban AS Iban,
                   b.currency AS Currency, a.code AS GlAccountCode, a.name AS GlAccountName,
                   b.is_active AS IsActive
            FROM bank_account b
            LEFT JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id AND NOT a.is_deleted
            WHERE b.company_id = @CompanyId AND NOT b.is_deleted
            ORDER BY b.is_active DESC, b.code
            """, companyId, ct);

    private static Task<BankAccountDto> LoadBankAccountByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<BankAccountDto>(new CommandDefinition("""
            SELECT b.id AS Id, b.code AS Code, b.name AS Name, b.bank AS Bank,
                   b.branch_name AS BranchName, b.account_no AS AccountNo, b.iban AS Iban,
                   b.currency AS Currency, a.code AS GlAccountCode, a.name AS GlAccountName,
                   b.is_active AS IsActive
            FROM bank_account b
            LEFT JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id AND NOT a.is_deleted
            WHERE b.id = @Id AND b.company_id = @CompanyId AND NOT b.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// The default-warehouse join yields a null code when the warehouse is deleted or unset.
    /// </summary>
    private static Task<List<BranchDto>> LoadBranchesAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<BranchDto>(conn, """
            SELECT b.id AS Id, b.code AS Code, b.name AS Name, b.name_ar AS NameAr,
                   b.phone AS Phone, b.trn_suffix AS TrnSuffix, b.series_prefix AS SeriesPrefix,
                   w.code AS DefaultWarehouseCode, b.is_active AS IsActive
            FROM branch b
            LEFT JOIN warehouse w ON w.id = b.default_warehouse_id AND NOT w.is_deleted
            WHERE b.company_id = @CompanyId AND NOT b.is_deleted
            ORDER BY b.is_active DESC, b.code
            """, companyId, ct);

    /// <summary>
    /// Balance is a constant zero in this projection, not a computed figure. The parent join is
    /// restricted to the same company and to live rows.
    /// </summary>
    private static Task<List<AccountDto>> LoadAccountsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        QueryListAsync<AccountDto>(conn, """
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

    internal static async Task<List<T>> QueryListAsync<T>(
        NpgsqlConnection conn, string sql, Guid companyId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<T>(new CommandDefinition(sql, new { CompanyId = companyId },
            cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Clears the default flag on all live terms of the company inside the caller's transaction. It
    /// must run before the write that sets the new default, and the caller owns commit or rollback.
    /// </summary>
    private static async Task ClearPaymentTermDefaultsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE payment_term
            SET is_default = false, updated_by = @UpdatedBy
            WHERE company_id = @CompanyId AND is_default AND NOT is_deleted
            """,
            new { CompanyId = companyId, UpdatedBy = userId },
            transaction: tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: prefix, suffix, doc type, pad, next
    /// number, start number, their relation, then period kind. Example: pad 0 or 13 fails, and
    /// nextNo 5 with startNo 10 fails because the next number may not fall below the start.
    /// </summary>
    private static IResult? ValidateNumbering(string docType, short pad, long nextNo, long startNo,
        string? periodKind, string? prefix = null, string? suffix = null)
    {
        // Affix rules belong to NumberingGuard.CheckAffix, which returns a message string; it is
        // wrapped into a validation response here.
        var affix = NumberingGuard.CheckAffix(prefix, "prefix");
        if (affix is not null) return ApiErrors.Validation(affix);
        var suffixErr = NumberingGuard.CheckAffix(suffix, "suffix");
        if (suffixErr is not null) return ApiErrors.Validation(suffixErr);
        if (string.IsNullOrWhiteSpace(docType)) return ApiErrors.Validation("docType is required.");
        if (pad is < 1 or > 12) return ApiErrors.Validation("pad must be between 1 and 12.");
        if (nextNo < 1) return ApiErrors.Validation("nextNo must be at least 1.");
        if (startNo < 1) return ApiErrors.Validation("startNo must be at least 1.");
        if (nextNo < startNo) return ApiErrors.Validation("nextNo cannot be below startNo.");
        // Passing null for fiscalReset maps a blank kind to NONE, so it passes; only unrecognized
        // text such as WEEKLY fails.
        if (NormalizePeriodKind(periodKind, null) is null)
            return ApiErrors.Validation("periodKind must be NONE, FY, YEAR or MONTH.");
        return null;
    }

    /// <summary>
    /// Maps free-text period kinds onto NONE, FY, YEAR or MONTH, ignoring case and surrounding
    /// spaces. Blank input falls back to the flag: true gives FY, false or null gives NONE.
    /// Example: ' monthly ' gives MONTH, 'fiscal_year' gives FY and 'quarter' gives null.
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
    /// Validates the fiscal-year name and both dates and returns the dates in yyyy-MM-dd form.
    /// Errors come back with empty strings, so callers must check the error before using the dates.
    /// Equal start and end dates are rejected, because ends must be strictly after starts.
    /// </summary>
    private static (string Starts, string Ends, IResult? Error) ParsePeriod(
        string name, string starts, string ends)
    {
        if (string.IsNullOrWhiteSpace(name))
            return ("", "", ApiErrors.Validation("name is required."));

        var (s, e1) = ParseDate(starts, nameof(starts));
        if (e1 is not null) return ("", "", e1);
        var (e, e2) = ParseDate(ends, nameof(ends));
        if (e2 is not null) return ("", "", e2);

        // ParseExact cannot fail here, because ParseDate has already produced exactly this format.
        if (DateOnly.ParseExact(s!, "yyyy-MM-dd", CultureInfo.InvariantCulture) >=
            DateOnly.ParseExact(e!, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            return ("", "", ApiErrors.Validation("ends must be after starts."));

        return (s!, e!, null);
    }

    /// <summary>
    /// Accepts any text DateOnly.TryParse understands under the invariant culture and rewrites it
    /// as yyyy-MM-dd, so the SQL always receives one format. The field argument only names the
    /// value in error messages.
    /// </summary>
    private static (string? Value, IResult? Error) ParseDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (null, ApiErrors.Validation($"{field} is required."));
        if (!DateOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return (null, ApiErrors.Validation($"{field} must be a valid date."));
        return (d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Turns an optional branch code into an id. The normalized code is matched against the stored
    /// code as is, and the branch must be active, so an inactive branch cannot receive a new
    /// numbering series.
    /// </summary>
    private static async Task<(Guid? BranchId, IResult? Error)> ResolveBranchAsync(
        NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (null, null);
        var branchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM branch
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(code) },
            cancellationToken: ct));
        // The error echoes the trimmed code as typed, not its normalized form.
        return branchId is null
            ? (null, ApiErrors.Validation($"branchCode '{code.Trim()}' is not an active branch."))
            : (branchId, null);
    }

    /// <summary>
    /// Resolves a parent cost center the same way: blank means none, otherwise the normalized code
    /// must match an active, non-deleted cost center of the company.
    /// </summary>
    private static async Task<(Guid? ParentId, IResult? Error)> ResolveCostCenterAsync(
        NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (null, null);
        var parentId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM cost_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(code) },
            cancellationToken: ct));
        return parentId is null
            ? (null, ApiErrors.Validation($"parentCode '{code.Trim()}' is not an active cost center."))
            : (parentId, null);
    }

    /// <summary>
    /// Walks down from costCenterId through parent_id links and reports whether possibleChildId is
    /// among its descendants. The starting node itself is not included, so the caller checks the
    /// self-parent case separately. The walk depends on the stored tree being acyclic, which the
    /// cost-center update check maintains.
    /// </summary>
    private static Task<bool> IsCostCenterDescendantAsync(
        NpgsqlConnection conn, Guid companyId, Guid costCenterId, Guid possibleChildId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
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
            new { CompanyId = companyId, CostCenterId = costCenterId, PossibleChildId = possibleChildId },
            cancellationToken: ct));

    /// <summary>
    /// Resolves a GL code to an account that can take postings: same company, not a group account,
    /// active and not deleted. A blank code means no linked account.
    /// </summary>
    private static async Task<(Guid? AccountId, IResult? Error)> ResolvePostingAccountAsync(
        NpgsqlConnection conn, Guid companyId, string? accountCode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(accountCode)) return (null, null);
        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id
            FROM account
            WHERE company_id = @CompanyId AND code = @Code
              AND NOT is_group AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(accountCode) },
            cancellationToken: ct));
        return accountId is null
            ? (null, ApiErrors.Validation($"glAccountCode '{accountCode.Trim()}' is not an active posting account."))
            : (accountId, null);
    }

    /// <summary>
    /// Canonical form for codes: trimmed, upper-cased with the invariant culture, inner spaces
    /// turned into hyphens. Example: ' main store ' becomes 'MAIN-STORE'. Inserts and lookups both
    /// use it, so codes differing only in case or spaces map to the same value.
    /// </summary>
    internal static string NormalizeCode(string value) =>
        value.Trim().ToUpperInvariant().Replace(" ", "-");

    /// <summary>
    /// Trims non-blank text and turns empty or whitespace-only text into null, so optional columns
    /// never receive blank strings.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A blank currency defaults to AED. Anything else is trimmed and upper-cased, then accepted
    /// only if exactly three characters long. Example: ' usd ' gives USD and 'US' gives null.
    /// </summary>
    private static string? NormalizeCurrency(string? value)
    {
        var c = string.IsNullOrWhiteSpace(value) ? "AED" : value.Trim().ToUpperInvariant();
        return c.Length == 3 ? c : null;
    }

    /// <summary>
    /// Removes every space and upper-cases the result; blank input becomes null. Example: 'ab12
    /// cd34' gives 'AB12CD34'.
    /// </summary>
    private static string? NormalizeIban(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace(" ", "").ToUpperInvariant();
}
