/*
 * HTTP handlers for an HR module that list, create and update departments, designations and
 * employees, and report employee documents close to expiry, all limited to the caller's company.
 * Each public handler first passes the HR feature gate, then checks the request, then gets the
 * company and user ids from the request scope and opens one pooled PostgreSQL connection through
 * Dapper. Human-readable codes in requests are turned into row ids by the Resolve helpers, and
 * only active, non-deleted rows of the same company count. After a write, the handler reads the
 * row back through the same list query, so responses have the same shape as ListAsync. Unique-key
 * violations become validation errors, and updates that touch no row become 404s.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

/// <summary>
/// All seven public handlers run the Feature.Hr gate before any other step, so a company without
/// the entitlement gets the gate's result and never reaches the database.
/// </summary>
internal static class EmployeesApi
{
    /// <summary>
    /// Returns the whole HR master set in one response. Employees, departments, designations and
    /// branches are each loaded in full (every non-deleted row for the company) and then narrowed
    /// in memory by the same status filter. The user options list is not filtered.
    /// </summary>
    public static async Task<IResult> ListAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? status = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        // With no status query value the filter defaults to "ALL". A value that MasterActive
        // rejects returns its error before any database work.
        var (statusFilter, badStatus) = MasterActive.ParseStatus(status, "ALL");
        if (badStatus is not null) return badStatus;
        var companyId = await scope.CompanyIdAsync(ct);

        // The loads run one after another on this single connection, because an Npgsql connection
        // cannot run several commands at the same time.
        await using var conn = await db.OpenConnectionAsync(ct);
        var employees = await LoadEmployeesAsync(conn, companyId, ct);
        var allEmployees = MasterActive.Filter(employees, statusFilter, x => x.IsActive).ToList();
        var departments = await LoadDepartmentsAsync(conn, companyId, ct);
        var allDepartments = MasterActive.Filter(departments, statusFilter, x => x.IsActive).ToList();
        var designations = await LoadDesignationsAsync(conn, companyId, ct);
        var allDesignations = MasterActive.Filter(designations, statusFilter, x => x.IsActive).ToList();
        var branches = await LoadBranchesAsync(conn, companyId, ct);
        var allBranches = MasterActive.Filter(branches, statusFilter, x => x.IsActive).ToList();
        // Users pass through without the status filter. LoadUsersAsync already sorts active users
        // first.
        var users = await LoadUsersAsync(conn, companyId, ct);

        return Results.Ok(new EmployeeMastersDto(allEmployees, allDepartments, allDesignations, allBranches, users));
    }

    /// <summary>
    /// Returns headcounts plus the documents of active employees that have expired or expire within
    /// 90 days, as built by LoadComplianceAsync.
    /// </summary>
    public static async Task<IResult> ComplianceAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var report = await LoadComplianceAsync(conn, companyId, ct);
        return Results.Ok(report);
    }

    /// <summary>
    /// Inserts a department that always starts active. It then answers 201 with the stored row as
    /// ListAsync would show it, including its EmployeeCount, which starts at zero.
    /// </summary>
    public static async Task<IResult> CreateDepartmentAsync(
        CreateDepartmentRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        // Code and name are checked for blanks here, before any scope or database call, so a bad
        // request costs no round trip.
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The code is stored normalized: " sales team " becomes "SALES-TEAM". Two codes that
        // differ only in case or in spaces versus dashes therefore collide on the unique key.
        const string sql = """
INSERT INTO department (company_id, code, name, name_ar, is_active, updated_by)
VALUES (@CompanyId, @Code, @Name, @NameAr, true, @UpdatedBy)
RETURNING id
""";
        try
        {
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(sql, new
            {
                CompanyId = companyId,
                Code = NormalizeCode(req.Code),
                Name = req.Name.Trim(),
                NameAr = NullIfBlank(req.NameAr),
                UpdatedBy = userId
            }, cancellationToken: ct));

            // The new row is read back by reloading the company's department list and picking its
            // id, so the Created body matches the list DTO exactly.
            var created = await LoadDepartmentAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/employees/departments/{id}", created);
        }
        catch (PostgresException pg) when (pg.SqlState == "23505")
        {
            // SQLSTATE 23505 is PostgreSQL's unique_violation. Only that error becomes a
            // validation message; any other database error propagates.
            return ApiErrors.Validation($"department code '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    /// <summary>
    /// Overwrites a department's name, Arabic name and active flag. The code is never changed by an
    /// update.
    /// </summary>
    public static async Task<IResult> UpdateDepartmentAsync(
        Guid id,
        UpdateDepartmentRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The WHERE clause scopes the row to the caller's company and skips soft-deleted rows. A
        // wrong company, a deleted row and an unknown id all update zero rows.
        const string sql = """
UPDATE department
SET name = @Name, name_ar = @NameAr, is_active = @IsActive, updated_by = @UpdatedBy
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""";
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = id,
            CompanyId = companyId,
            Name = req.Name.Trim(),
            NameAr = NullIfBlank(req.NameAr),
            req.IsActive,
            UpdatedBy = userId
        }, cancellationToken: ct));
        // Zero affected rows is reported as 404 and not told apart further, so other companies'
        // ids are indistinguishable from missing ones.
        if (affected == 0) return ApiErrors.NotFound($"Department {id} not found.");

        var updated = await LoadDepartmentAsync(conn, companyId, id, ct);
        return Results.Ok(updated);
    }

    /// <summary>
    /// Inserts a designation that always starts active, with an optional link to an active
    /// department given by code.
    /// </summary>
    public static async Task<IResult> CreateDesignationAsync(
        CreateDesignationRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Title)) return ApiErrors.Validation("title is required.");
        // The salary band is checked before the connection opens. Either bound may be absent, and
        // equal bounds are allowed.
        if (ValidateSalaryRange(req.SalaryMin, req.SalaryMax) is { } salaryInvalid) return salaryInvalid;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // A blank department code gives no reference and no error. A non-blank code that matches
        // no active department of the company stops the request.
        var (departmentRef, departmentError) = await ResolveDepartmentAsync(conn, companyId, req.DepartmentCode, ct);
        if (departmentError is not null) return departmentError;

        const string sql = """
INSERT INTO designation
  (company_id, code, title, title_ar, department, department_id,
   grade, salary_min, salary_max, is_active, updated_by)
VALUES
  (@CompanyId, @Code, @Title, @TitleAr, @DepartmentName, @DepartmentId,
   @Grade, @SalaryMin, @SalaryMax, true, @UpdatedBy)
RETURNING id
""";
        try
        {
            // Both the department's name (as text) and its id are stored. LoadDesignationsAsync
            // shows the live department name when the link resolves and falls back to the stored
            // text when it does not.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(sql, new
            {
                CompanyId = companyId,
                Code = NormalizeCode(req.Code),
                Title = req.Title.Trim(),
                TitleAr = NullIfBlank(req.TitleAr),
                DepartmentName = departmentRef?.Name,
                DepartmentId = departmentRef?.Id,
                Grade = NullIfBlank(req.Grade),
                req.SalaryMin,
                req.SalaryMax,
                UpdatedBy = userId
            }, cancellationToken: ct));

            var created = await LoadDesignationAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/employees/designations/{id}", created);
        }
        catch (PostgresException pg) when (pg.SqlState == "23505")
        {
            return ApiErrors.Validation($"designation code '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    /// <summary>
    /// Replaces every editable field of a designation. A blank department code or grade clears the
    /// stored value rather than keeping it. The code itself stays fixed.
    /// </summary>
    public static async Task<IResult> UpdateDesignationAsync(
        Guid id,
        UpdateDesignationRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        if (string.IsNullOrWhiteSpace(req.Title)) return ApiErrors.Validation("title is required.");
        if (ValidateSalaryRange(req.SalaryMin, req.SalaryMax) is { } salaryInvalid) return salaryInvalid;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (departmentRef, departmentError) = await ResolveDepartmentAsync(conn, companyId, req.DepartmentCode, ct);
        if (departmentError is not null) return departmentError;

        const string sql = """
UPDATE designation
SET title = @Title,
    title_ar = @TitleAr,
    department = @DepartmentName,
    department_id = @DepartmentId,
    grade = @Grade,
    salary_min = @SalaryMin,
    salary_max = @SalaryMax,
    is_active = @IsActive,
    updated_by = @UpdatedBy
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""";
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = id,
            CompanyId = companyId,
            Title = req.Title.Trim(),
            TitleAr = NullIfBlank(req.TitleAr),
            DepartmentName = departmentRef?.Name,
            DepartmentId = departmentRef?.Id,
            Grade = NullIfBlank(req.Grade),
            req.SalaryMin,
            req.SalaryMax,
            req.IsActive,
            UpdatedBy = userId
        }, cancellationToken: ct));
        if (affected == 0) return ApiErrors.NotFound($"Designation {id} not found.");

        var updated = await LoadDesignationAsync(conn, companyId, id, ct);
        return Results.Ok(updated);
    }

    /// <summary>
    /// Creates an employee in stages. It checks required fields and non-negative pay first, then
    /// parses dates, then resolves branch, department, designation and app user codes, and stops at
    /// the first error in that order. The new row starts active.
    /// </summary>
    public static async Task<IResult> CreateEmployeeAsync(
        CreateEmployeeRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        if (ValidateAmounts(req.Basic, req.HousingAllowance, req.TransportAllowance, req.OtherAllowance) is { } amountInvalid)
            return amountInvalid;
        // Dates come back as canonical yyyy-MM-dd strings or null, and the SQL casts them with
        // ::date.
        var dates = ParseEmployeeDates(req.EmiratesIdExpiry, req.PassportExpiry, req.VisaExpiry, req.LabourCardExpiry, req.JoinedOn);
        if (dates.Error is not null) return dates.Error;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // If no department code is given, the department is taken from the resolved designation.
        // See ResolveEmployeeRefsAsync.
        var (branchId, departmentId, designationId, userRef, refError) = await ResolveEmployeeRefsAsync(
            conn, companyId, req.BranchCode, req.DepartmentCode, req.DesignationCode, req.AppUsername, ct);
        if (refError is not null) return refError;

        const string sql = """
INSERT INTO employee
  (company_id, branch_id, code, name, name_ar, department_id, designation_id,
   mohre_person_code, emirates_id, emirates_id_expiry, passport_no, passport_expiry,
   visa_expiry, labour_card_expiry, iban, basic, allowances, joined_on,
   app_user_id, is_active, updated_by)
VALUES
  (@CompanyId, @BranchId, @Code, @Name, @NameAr, @DepartmentId, @DesignationId,
   @MohrePersonCode, @EmiratesId, @EmiratesIdExpiry::date, @PassportNo, @PassportExpiry::date,
   @VisaExpiry::date, @LabourCardExpiry::date, @Iban, @Basic, @Allowances::jsonb, @JoinedOn::date,
   @AppUserId, true, @UpdatedBy)
RETURNING id
""";
        try
        {
            // Housing, transport and other allowances are packed into one jsonb column.
            // LoadEmployeesAsync reads them back with the same three keys.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(sql, new
            {
                CompanyId = companyId,
                BranchId = branchId,
                Code = NormalizeCode(req.Code),
                Name = req.Name.Trim(),
                NameAr = NullIfBlank(req.NameAr),
                DepartmentId = departmentId,
                DesignationId = designationId,
                MohrePersonCode = NullIfBlank(req.MohrePersonCode),
                EmiratesId = NullIfBlank(req.EmiratesId),
                EmiratesIdExpiry = dates.EmiratesIdExpiry,
                PassportNo = NullIfBlank(req.PassportNo),
                PassportExpiry = dates.PassportExpiry,
                VisaExpiry = dates.VisaExpiry,
                LabourCardExpiry = dates.LabourCardExpiry,
                Iban = NormalizeIban(req.Iban),
                req.Basic,
                Allowances = AllowancesJson(req.HousingAllowance, req.TransportAllowance, req.OtherAllowance),
                JoinedOn = dates.JoinedOn,
                AppUserId = userRef,
                UpdatedBy = userId
            }, cancellationToken: ct));

            var created = await LoadEmployeeAsync(conn, companyId, id, ct);
            return Results.Created($"/api/v1/employees/{id}", created);
        }
        catch (PostgresException pg) when (pg.SqlState == "23505")
        {
            return ApiErrors.Validation($"employee code '{NormalizeCode(req.Code)}' already exists.");
        }
    }

    /// <summary>
    /// Full replacement of an employee's fields except the code. Any optional code, date or text
    /// left blank in the request clears that column, and the three allowances are always rewritten
    /// together.
    /// </summary>
    public static async Task<IResult> UpdateEmployeeAsync(
        Guid id,
        UpdateEmployeeRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Hr) is { } noHr) return noHr;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        if (ValidateAmounts(req.Basic, req.HousingAllowance, req.TransportAllowance, req.OtherAllowance) is { } amountInvalid)
            return amountInvalid;
        var dates = ParseEmployeeDates(req.EmiratesIdExpiry, req.PassportExpiry, req.VisaExpiry, req.LabourCardExpiry, req.JoinedOn);
        if (dates.Error is not null) return dates.Error;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchId, departmentId, designationId, userRef, refError) = await ResolveEmployeeRefsAsync(
            conn, companyId, req.BranchCode, req.DepartmentCode, req.DesignationCode, req.AppUsername, ct);
        if (refError is not null) return refError;
        // Runs after reference resolution and before the UPDATE, with the entity name "employee",
        // the id and the requested active flag. A non-null result ends the request before anything
        // is written.
        if (await MasterActive.GuardUpdateAsync(conn, null, companyId, userId, "employee", id, req.IsActive, ct) is { } deactGuard) return deactGuard;

        // Scoped to the caller's company and to non-deleted rows, the same way as the department
        // and designation updates, so zero affected rows means 404.
        const string sql = """
UPDATE employee
SET branch_id = @BranchId,
    name = @Name,
    name_ar = @NameAr,
    department_id = @DepartmentId,
    designation_id = @DesignationId,
    mohre_person_code = @MohrePersonCode,
    emirates_id = @EmiratesId,
    emirates_id_expiry = @EmiratesIdExpiry::date,
    passport_no = @PassportNo,
    passport_expiry = @PassportExpiry::date,
    visa_expiry = @VisaExpiry::date,
    labour_card_expiry = @LabourCardExpiry::date,
    iban = @Iban,
    basic = @Basic,
    allowances = @Allowances::jsonb,
    joined_on = @JoinedOn::date,
    app_user_id = @AppUserId,
    is_active = @IsActive,
    updated_by = @UpdatedBy
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""";
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = id,
            CompanyId = companyId,
            BranchId = branchId,
            Name = req.Name.Trim(),
            NameAr = NullIfBlank(req.NameAr),
            DepartmentId = departmentId,
            DesignationId = designationId,
            MohrePersonCode = NullIfBlank(req.MohrePersonCode),
            EmiratesId = NullIfBlank(req.EmiratesId),
            EmiratesIdExpiry = dates.EmiratesIdExpiry,
            PassportNo = NullIfBlank(req.PassportNo),
            PassportExpiry = dates.PassportExpiry,
            VisaExpiry = dates.VisaExpiry,
            LabourCardExpiry = dates.LabourCardExpiry,
            Iban = NormalizeIban(req.Iban),
            req.Basic,
            Allowances = AllowancesJson(req.HousingAllowance, req.TransportAllowance, req.OtherAllowance),
            JoinedOn = dates.JoinedOn,
            AppUserId = userRef,
            req.IsActive,
            UpdatedBy = userId
        }, cancellationToken: ct));
        if (affected == 0) return ApiErrors.NotFound($"Employee {id} not found.");

        var updated = await LoadEmployeeAsync(conn, companyId, id, ct);
        return Results.Ok(updated);
    }

    /// <summary>
    /// Lists every non-deleted department of the company, active ones first and then by code. The
    /// LEFT JOIN keeps departments that have no employees. COUNT(e.id) ignores the null join rows,
    /// so such departments show 0, and FILTER leaves soft-deleted employees out of the count.
    /// </summary>
    private static async Task<List<DepartmentDto>> LoadDepartmentsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string sql = """
SELECT d.id AS Id,
       d.code AS Code,
       d.name AS Name,
       d.name_ar AS NameAr,
       d.is_active AS IsActive,
       (COUNT(e.id) FILTER (WHERE NOT e.is_deleted))::int AS EmployeeCount
FROM department d
LEFT JOIN employee e ON e.department_id = d.id
WHERE d.company_id = @CompanyId AND NOT d.is_deleted
GROUP BY d.id, d.code, d.name, d.name_ar, d.is_active
ORDER BY d.is_active DESC, d.code
""";
        var rows = await conn.QueryAsync<DepartmentDto>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Lists the company's non-deleted designations with their department and employee count. The
    /// department is joined only when it is not deleted. When it is missing, DepartmentCode is null
    /// and DepartmentName falls back to the text stored on the designation.
    /// </summary>
    private static async Task<List<DesignationDto>> LoadDesignationsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string sql = """
SELECT des.id AS Id,
       des.code AS Code,
       des.title AS Title,
       des.title_ar AS TitleAr,
       dep.code AS DepartmentCode,
       COALESCE(dep.name, des.department) AS DepartmentName,
       des.grade AS Grade,
       des.salary_min AS SalaryMin,
       des.salary_max AS SalaryMax,
       des.is_active AS IsActive,
       (COUNT(e.id) FILTER (WHERE NOT e.is_deleted))::int AS EmployeeCount
FROM designation des
LEFT JOIN department dep ON dep.id = des.department_id AND NOT dep.is_deleted
LEFT JOIN employee e ON e.designation_id = des.id
WHERE des.company_id = @CompanyId AND NOT des.is_deleted
GROUP BY des.id, des.code, des.title, des.title_ar, dep.code, dep.name,
         des.department, des.grade, des.salary_min, des.salary_max, des.is_active
ORDER BY des.is_active DESC, des.code
""";
        var rows = await conn.QueryAsync<DesignationDto>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Lists every non-deleted employee with the codes and names of linked rows. Each join drops
    /// soft-deleted targets, so a deleted branch shows as null. The department is the employee's
    /// own one or else the designation's one. Dates are cast to text, and missing allowance keys
    /// read as 0.
    /// </summary>
    private static async Task<List<EmployeeDto>> LoadEmployeesAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string sql = """
SELECT e.id AS Id,
       e.code AS Code,
       e.name AS Name,
       e.name_ar AS NameAr,
       b.code AS BranchCode,
       b.name AS BranchName,
       dep.code AS DepartmentCode,
       dep.name AS DepartmentName,
       des.code AS DesignationCode,
       des.title AS DesignationTitle,
       e.mohre_person_code AS MohrePersonCode,
       e.emirates_id AS EmiratesId,
       e.emirates_id_expiry::text AS EmiratesIdExpiry,
       e.passport_no AS PassportNo,
       e.passport_expiry::text AS PassportExpiry,
       e.visa_expiry::text AS VisaExpiry,
       e.labour_card_expiry::text AS LabourCardExpiry,
       e.iban AS Iban,
       e.basic AS Basic,
       COALESCE((e.allowances->>'housing')::numeric, 0) AS HousingAllowance,
       COALESCE((e.allowances->>'transport')::numeric, 0) AS TransportAllowance,
       COALESCE((e.allowances->>'other')::numeric, 0) AS OtherAllowance,
       e.joined_on::text AS JoinedOn,
       u.username AS AppUsername,
       e.is_active AS IsActive
FROM employee e
LEFT JOIN branch b ON b.id = e.branch_id AND NOT b.is_deleted
LEFT JOIN designation des ON des.id = e.designation_id AND NOT des.is_deleted
LEFT JOIN department dep ON dep.id = COALESCE(e.department_id, des.department_id) AND NOT dep.is_deleted
LEFT JOIN app_user u ON u.id = e.app_user_id AND NOT u.is_deleted
WHERE e.company_id = @CompanyId AND NOT e.is_deleted
ORDER BY e.is_active DESC, e.code
""";
        var rows = await conn.QueryAsync<EmployeeDto>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Builds the compliance report from two queries. The first counts all non-deleted employees
    /// and the active ones; the second lists the expiring documents.
    /// </summary>
    private static async Task<EmployeeComplianceDto> LoadComplianceAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string countsSql = """
SELECT COUNT(*)::int AS Total,
       COUNT(*) FILTER (WHERE is_active)::int AS Active
FROM employee
WHERE company_id = @CompanyId AND NOT is_deleted
""";
        // QuerySingleAsync is safe here because an aggregate without GROUP BY always returns
        // exactly one row, with zeros when the company has no employees.
        var counts = await conn.QuerySingleAsync<ComplianceCounts>(new CommandDefinition(countsSql, new { CompanyId = companyId }, cancellationToken: ct));

        // The docs CTE turns the four expiry columns into one row per document, for active
        // employees only, and skips null dates. Days remaining are counted against
        // talroria_local_today(). For example, -3 gives Expired, 30 gives Due30 and 45 gives
        // Due90, while anything above 90 is filtered out.
        const string docsSql = """
WITH emp AS (
    SELECT e.id, e.code, e.name, e.name_ar,
           dep.name AS department_name,
           e.emirates_id_expiry, e.passport_expiry, e.visa_expiry, e.labour_card_expiry
    FROM employee e
    LEFT JOIN designation des ON des.id = e.designation_id AND NOT des.is_deleted
    LEFT JOIN department dep ON dep.id = COALESCE(e.department_id, des.department_id) AND NOT dep.is_deleted
    WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.is_active
),
docs AS (
    SELECT id, code, name, name_ar, department_name,
           'Emirates ID'::text AS document_type, emirates_id_expiry AS expiry_date
    FROM emp WHERE emirates_id_expiry IS NOT NULL
    UNION ALL
    SELECT id, code, name, name_ar, department_name, 'Passport', passport_expiry
    FROM emp WHERE passport_expiry IS NOT NULL
    UNION ALL
    SELECT id, code, name, name_ar, department_name, 'Residence Visa', visa_expiry
    FROM emp WHERE visa_expiry IS NOT NULL
    UNION ALL
    SELECT id, code, name, name_ar, department_name, 'Labour Card', labour_card_expiry
    FROM emp WHERE labour_card_expiry IS NOT NULL
)
SELECT id AS EmployeeId, code AS EmployeeCode, name AS EmployeeName, name_ar AS EmployeeNameAr,
       department_name AS DepartmentName, document_type AS DocumentType,
       expiry_date::text AS ExpiryDate,
       (expiry_date - talroria_local_today())::int AS DaysRemaining,
       CASE
           WHEN (expiry_date - talroria_local_today()) < 0 THEN 'Expired'
           WHEN (expiry_date - talroria_local_today()) <= 30 THEN 'Due30'
           ELSE 'Due90'
       END AS Bucket
FROM docs
WHERE (expiry_date - talroria_local_today()) <= 90
ORDER BY expiry_date ASC, code ASC
""";
        // Results come ordered soonest expiry first, with employee code as the tie-breaker when
        // dates are equal.
        var documents = (await conn.QueryAsync<ComplianceDocumentDto>(new CommandDefinition(docsSql, new { CompanyId = companyId }, cancellationToken: ct))).AsList();

        // The bucket counts are taken in memory from the returned rows. The literals "Expired",
        // "Due30" and "Due90" must match the CASE labels in docsSql exactly, or the counts
        // silently read zero.
        return new EmployeeComplianceDto
        {
            TotalEmployees = counts.Total,
            ActiveEmployees = counts.Active,
            ExpiredCount = documents.Count(d => d.Bucket == "Expired"),
            Due30Count = documents.Count(d => d.Bucket == "Due30"),
            Due90Count = documents.Count(d => d.Bucket == "Due90"),
            ExpiringDocuments = documents
        };
    }

    /// <summary>
    /// Lists the company's non-deleted branches, active ones first. DefaultWarehouseCode is null
    /// when no default warehouse is set or the warehouse has been soft-deleted.
    /// </summary>
    private static async Task<List<BranchDto>> LoadBranchesAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string sql = """
SELECT b.id AS Id,
       b.code AS Code,
       b.name AS Name,
       b.name_ar AS NameAr,
       b.phone AS Phone,
       b.trn_suffix AS TrnSuffix,
       b.series_prefix AS SeriesPrefix,
       w.code AS DefaultWarehouseCode,
       b.is_active AS IsActive
FROM branch b
LEFT JOIN warehouse w ON w.id = b.default_warehouse_id AND NOT w.is_deleted
WHERE b.company_id = @CompanyId AND NOT b.is_deleted
ORDER BY b.is_active DESC, b.code
""";
        var rows = await conn.QueryAsync<BranchDto>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Offers every non-deleted user who holds a non-deleted role in this company, inactive ones
    /// included but sorted last. ResolveUserAsync, by contrast, accepts only active users.
    /// </summary>
    private static async Task<List<EmployeeUserOptionDto>> LoadUsersAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string sql = """
SELECT u.id AS Id, u.username AS Username, u.full_name AS FullName
FROM app_user u
WHERE NOT u.is_deleted
  AND EXISTS (
    SELECT 1
    FROM user_role ur
    WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
  )
ORDER BY is_active DESC, username
""";
        var rows = await conn.QueryAsync<EmployeeUserOptionDto>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Reloads the whole department list and picks one row. Single throws if the id is absent,
    /// which after a successful insert or update in the same company should not occur. The same
    /// pattern is used for designations and employees below.
    /// </summary>
    private static async Task<DepartmentDto> LoadDepartmentAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        var all = await LoadDepartmentsAsync(conn, companyId, ct);
        return all.Single(d => d.Id == id);
    }

    private static async Task<DesignationDto> LoadDesignationAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        var all = await LoadDesignationsAsync(conn, companyId, ct);
        return all.Single(d => d.Id == id);
    }

    private static async Task<EmployeeDto> LoadEmployeeAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        var all = await LoadEmployeesAsync(conn, companyId, ct);
        return all.Single(e => e.Id == id);
    }

    /// <summary>
    /// Resolves the four optional references in a fixed order: branch, department, designation,
    /// then user. The first failure returns its error with every id null. A blank code is not a
    /// failure; it simply leaves that id null.
    /// </summary>
    private static async Task<(Guid? BranchId, Guid? DepartmentId, Guid? DesignationId, Guid? AppUserId, IResult? Error)> ResolveEmployeeRefsAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string? branchCode,
        string? departmentCode,
        string? designationCode,
        string? appUsername,
        CancellationToken ct)
    {
        var (branchId, branchError) = await ResolveBranchAsync(conn, companyId, branchCode, ct);
        if (branchError is not null) return (null, null, null, null, branchError);
        var (departmentRef, departmentError) = await ResolveDepartmentAsync(conn, companyId, departmentCode, ct);
        if (departmentError is not null) return (null, null, null, null, departmentError);
        var (designationRef, designationError) = await ResolveDesignationAsync(conn, companyId, designationCode, ct);
        if (designationError is not null) return (null, null, null, null, designationError);
        var (userRef, userError) = await ResolveUserAsync(conn, companyId, appUsername, ct);
        if (userError is not null) return (null, null, null, null, userError);

        // An explicit department wins. Otherwise the designation's department is used. For
        // example, with no department code and a designation linked to department X, the employee
        // is stored with department X. With neither, the department is null.
        return (branchId, departmentRef?.Id ?? designationRef?.DepartmentId, designationRef?.Id, userRef, null);
    }

    /// <summary>
    /// Finds the id of an active, non-deleted branch by its normalized code within the company. A
    /// blank code means no branch, and an unknown or inactive code gives a validation error that
    /// quotes the trimmed input.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveBranchAsync(NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (null, null);
        const string sql = """
SELECT id FROM branch
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""";
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(sql, new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct));
        return id is null
            ? (null, ApiErrors.Validation($"branchCode '{code.Trim()}' is not an active branch."))
            : (id, null);
    }

    /// <summary>
    /// Same lookup as for branches, but it returns id, code and name, because designations store
    /// the department name as well as its id.
    /// </summary>
    private static async Task<(DepartmentRef? Ref, IResult? Error)> ResolveDepartmentAsync(NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (null, null);
        const string sql = """
SELECT id AS Id, code AS Code, name AS Name
FROM department
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""";
        var found = await conn.QuerySingleOrDefaultAsync<DepartmentRef>(new CommandDefinition(sql, new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct));
        return found is null
            ? (null, ApiErrors.Validation($"departmentCode '{code.Trim()}' is not an active department."))
            : (found, null);
    }

    /// <summary>
    /// Also returns the designation's department id, so ResolveEmployeeRefsAsync can use it as the
    /// fallback department.
    /// </summary>
    private static async Task<(DesignationRef? Ref, IResult? Error)> ResolveDesignationAsync(NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (null, null);
        const string sql = """
SELECT id AS Id, code AS Code, title AS Title, department_id AS DepartmentId
FROM designation
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""";
        var found = await conn.QuerySingleOrDefaultAsync<DesignationRef>(new CommandDefinition(sql, new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct));
        return found is null
            ? (null, ApiErrors.Validation($"designationCode '{code.Trim()}' is not an active designation."))
            : (found, null);
    }

    /// <summary>
    /// The username is matched after trimming only, with no case change, unlike the codes, which go
    /// through NormalizeCode.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveUserAsync(NpgsqlConnection conn, Guid companyId, string? username, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(username)) return (null, null);
        const string sql = """
SELECT u.id FROM app_user u
WHERE u.username = @Username AND u.is_active AND NOT u.is_deleted
  AND EXISTS (
    SELECT 1
    FROM user_role ur
    WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
  )
""";
        // Only users holding a role in the company resolve, matching LoadUsersAsync.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(sql, new { CompanyId = companyId, Username = username.Trim() }, cancellationToken: ct));
        // The same message covers an unknown user, an inactive user and a user without a role in
        // this company.
        return id is null
            ? (null, ApiErrors.Validation($"appUsername '{username.Trim()}' is not an active user."))
            : (id, null);
    }

    /// <summary>
    /// Result row for ResolveDepartmentAsync, filled by Dapper from the Id, Code and Name column
    /// aliases.
    /// </summary>
    private sealed class DepartmentRef
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
    }

    /// <summary>
    /// DepartmentId is nullable because a designation may have no linked department. In that case
    /// the employee fallback yields no department either.
    /// </summary>
    private sealed class DesignationRef
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Title { get; init; } = "";
        public Guid? DepartmentId { get; init; }
    }

    /// <summary>
    /// Holds the single row of countsSql, with columns matched by the Total and Active aliases.
    /// </summary>
    private sealed class ComplianceCounts
    {
        public int Total { get; init; }
        public int Active { get; init; }
    }

    /// <summary>
    /// Trims, upper-cases and turns each inner space into a dash, so " sales team " becomes
    /// "SALES-TEAM". Trimming comes first so outer spaces do not become dashes. Callers pass only
    /// values already checked as non-blank.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant().Replace(" ", "-");
    /// <summary>
    /// Whitespace-only or null becomes null, so optional text columns hold null rather than empty
    /// strings. Any other value is trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Removes every space and upper-cases the rest, so "ab12 cd34" is stored as "AB12CD34". A
    /// blank value becomes null.
    /// </summary>
    private static string? NormalizeIban(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Serializes to an object with lowercase keys, such as
    /// {"housing":1500,"transport":0,"other":200}. These keys must stay in step with the -&gt;&gt;
    /// lookups in LoadEmployeesAsync.
    /// </summary>
    private static string AllowancesJson(decimal housing, decimal transport, decimal other)
        => JsonSerializer.Serialize(new { housing, transport, other });

    /// <summary>
    /// Returns the first failing rule or null. Negative bounds fail, and a minimum above the
    /// maximum fails, for example min 5000 with max 4000. Missing bounds skip the checks that need
    /// them.
    /// </summary>
    private static IResult? ValidateSalaryRange(decimal? min, decimal? max)
    {
        if (min.HasValue && min.Value < 0m) return ApiErrors.Validation("salaryMin cannot be negative.");
        if (max.HasValue && max.Value < 0m) return ApiErrors.Validation("salaryMax cannot be negative.");
        if (min.HasValue && max.HasValue && min.Value > max.Value) return ApiErrors.Validation("salaryMin cannot be greater than salaryMax.");
        return null;
    }

    /// <summary>
    /// Any negative value fails the whole set with one shared message. Zero is allowed.
    /// </summary>
    private static IResult? ValidateAmounts(params decimal[] values)
        => values.Any(v => v < 0m) ? ApiErrors.Validation("payroll amounts cannot be negative.") : null;

    /// <summary>
    /// Parses the five dates in a fixed order and returns the first error alone, with every date
    /// null. The field names in messages come from the parameter names, such as "passportExpiry".
    /// </summary>
    private static (string? EmiratesIdExpiry, string? PassportExpiry, string? VisaExpiry, string? LabourCardExpiry, string? JoinedOn, IResult? Error)
        ParseEmployeeDates(string? emiratesIdExpiry, string? passportExpiry, string? visaExpiry, string? labourCardExpiry, string? joinedOn)
    {
        var (eid, eidError) = ParseDate(emiratesIdExpiry, nameof(emiratesIdExpiry));
        if (eidError is not null) return (null, null, null, null, null, eidError);
        var (passport, passportError) = ParseDate(passportExpiry, nameof(passportExpiry));
        if (passportError is not null) return (null, null, null, null, null, passportError);
        var (visa, visaError) = ParseDate(visaExpiry, nameof(visaExpiry));
        if (visaError is not null) return (null, null, null, null, null, visaError);
        var (labourCard, labourCardError) = ParseDate(labourCardExpiry, nameof(labourCardExpiry));
        if (labourCardError is not null) return (null, null, null, null, null, labourCardError);
        var (joined, joinedError) = ParseDate(joinedOn, nameof(joinedOn));
        if (joinedError is not null) return (null, null, null, null, null, joinedError);
        return (eid, passport, visa, labourCard, joined, null);
    }

    /// <summary>
    /// A blank value is a valid absent date, not an error.
    /// </summary>
    private static (string? Value, IResult? Error) ParseDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        // Invariant culture keeps the accepted formats the same whatever culture the server runs
        // under.
        if (!DateOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return (null, ApiErrors.Validation($"{field} must be a valid date."));
        // The date is rewritten in canonical year-month-day form, so the SQL ::date cast always
        // receives one unambiguous format whatever form was accepted.
        return (d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
    }
}
