/*
 * Serves the HR and payroll endpoints as static handlers. Each handler first checks the HR /
 * payroll feature through Gate, then takes the caller's company and user from RequestScope and
 * opens its own connection from the data source. Reads that list pay heads, leave types, requests
 * or balances call EnsureDefaultsAsync first, so a company always sees the starter rows before it
 * has created any. Salary structures, adjustments, leave requests and balance grants are plain
 * table writes, mostly soft deletes and inserts stamped with the user. BalancesAsync is the one
 * shared calculation, feeding both the balance report and the cap on approving leave. Settling a
 * loan is the only step that posts a journal, through PayrollApi.PostJournalAsync and the posting
 * engine, and it does so before the loan row is closed.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// HR / payroll API: settings, the pay-head catalogue, salary structures, pay adjustments, leave types, leave requests
/// and balances, and loans. Gated by the HR / payroll feature; a loan settlement posts a journal through the posting engine.
/// </summary>
internal static class HrApi
{
    /// <summary>
    /// The single text format for every date this class reads from a caller or sends to SQL.
    /// ParseDate accepts only this exact pattern, Iso formats back to it, and a loan settlement
    /// with no date takes today in it. Both sides use the invariant culture, so local settings
    /// never change the digits.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Allowed pay-head kinds, checked by exact, case-sensitive membership in ValidateHeadAsync, so
    /// "earning" in lower case is refused. CreateAdjustmentAsync pairs EARNING with ADD and
    /// DEDUCTION with DEDUCT.
    /// </summary>
    private static readonly string[] HeadKinds = ["EARNING", "DEDUCTION"];
    /// <summary>
    /// Allowed calculation methods. PERCENT_BASIC is the one whose value is capped at 100, both on
    /// a head's default and on each salary-structure line; FIXED values only need to be
    /// non-negative.
    /// </summary>
    private static readonly string[] HeadCalcs = ["FIXED", "PERCENT_BASIC"];

    /// <summary>Starter pay heads seeded for every company.</summary>
    private static readonly (string Code, string Name, string NameAr, string Kind, int Sort)[] DefaultHeads =
    [
        ("OVERTIME",        "Overtime",             "العمل الإضافي",  "EARNING",   10),
        ("COMMISSION",      "Commission / incentive","عمولة / حافز",   "EARNING",   20),
        ("BONUS",           "Bonus",                "مكافأة",          "EARNING",   30),
        ("FOOD",            "Food allowance",       "بدل طعام",        "EARNING",   40),
        ("FINE",            "Fine",                 "غرامة",          "DEDUCTION", 110),
        ("DAMAGE",          "Damage / loss",        "تلف / خسارة",     "DEDUCTION", 120),
        ("ABSENCE",         "Absence",              "غياب",           "DEDUCTION", 130),
        ("OTHER_DEDUCTION", "Other deduction",      "خصم آخر",        "DEDUCTION", 190),
    ];

    /// <summary>
    /// The built-in leave types, seeded on first read (idempotent): 30 days a year from six months' service, pro rata;
    /// 15 days sick and 5 days compassionate from day one; 60 days maternity; unpaid leave is an open row with no days a
    /// year. Every one is editable afterwards.
    /// </summary>
    private static readonly (string Code, string Name, string NameAr, bool IsPaid, decimal? DaysPerYear, bool ProRata, int After, int Sort)[] DefaultLeaveTypes =
    [
        ("ANNUAL",       "Annual leave",       "إجازة سنوية",    true, 30m, true,  6, 10),
        ("SICK",         "Sick leave",         "إجازة مرضية",    true, 15m, false, 0, 20),
        ("COMPASSIONATE","Compassionate leave","إجازة وفاة / طارئة", true, 5m, false, 0, 30),
        ("MATERNITY",    "Maternity leave",    "إجازة وضع",      true, 60m, false, 0, 40),
        ("UNPAID",       "Unpaid leave",       "إجازة بدون راتب", false, null, false, 0, 90),
    ];

    /// <summary>Seed any missing starter pay heads + leave types for a company.</summary>
    internal static async Task EnsureDefaultsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Each starter row is inserted only when no undeleted row with the same code exists for
        // the company, so the call can run on every read without duplicating anything. A company's
        // own edits to a built-in row survive, but soft-deleting one lets the next call seed it
        // again under the same code.
        foreach (var d in DefaultHeads)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO hr_pay_head (company_id, code, name, name_ar, kind, sort_order, is_builtin)
                SELECT @CompanyId, @Code, @Name, @NameAr, @Kind, @Sort, true
                WHERE NOT EXISTS (SELECT 1 FROM hr_pay_head WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)
                """,
                new { CompanyId = companyId, d.Code, d.Name, d.NameAr, d.Kind, Sort = d.Sort }, cancellationToken: ct));
        }
        // Leave types follow the same rule. DaysPerYear is null for the unpaid type, so its row
        // stores a null days_per_year, which the rest of the class reads as a type with no yearly
        // count.
        foreach (var d in DefaultLeaveTypes)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO leave_type (company_id, code, name, name_ar, is_paid, days_per_year, pro_rata, eligible_after_months, sort_order, is_builtin)
                SELECT @CompanyId, @Code, @Name, @NameAr, @Paid, @Days, @ProRata, @After, @Sort, true
                WHERE NOT EXISTS (SELECT 1 FROM leave_type WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)
                """,
                new { CompanyId = companyId, d.Code, d.Name, d.NameAr, Paid = d.IsPaid, Days = d.DaysPerYear, d.ProRata, After = d.After, Sort = d.Sort }, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Every endpoint calls this first and returns its result when it is non-null, so a company
    /// without the HR / payroll feature gets the gate's answer before any database work.
    /// </summary>
    private static IResult? Gate(IEntitlements ent) => ApiErrors.FeatureGate(ent, Feature.HrPayroll);

    /// <summary>
    /// Returns null for null, blank, or any text that is not exactly yyyy-MM-dd after trimming,
    /// such as a single-digit month. Callers that treat a blank field as "no date" must test for
    /// blank before calling, as SaveStructureAsync does.
    /// </summary>
    private static DateOnly? ParseDate(string? text)
        => DateOnly.TryParseExact(text?.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Dates go to PostgreSQL as this text and are cast with ::date inside the SQL.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    // ---------- Settings ----------

    public static async Task<IResult> GetConfigAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Returns whatever HrPayroll.DayBasisAsync reports for the company, wrapped in
        // HrConfigDto, the same shape PutConfigAsync accepts and echoes.
        return Results.Ok(new HrConfigDto(await HrPayroll.DayBasisAsync(conn, null, companyId, ct)));
    }

    public static async Task<IResult> PutConfigAsync(HrConfigDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        // The range is inclusive and fractions pass: 1, 30 and 30.5 are accepted, while 0.5 and
        // 31.5 are refused. The check runs before any lookup, so a bad value costs no database
        // call.
        if (req.DayBasis < 1m || req.DayBasis > 31m) return ApiErrors.Validation("dayBasis must be between 1 and 31 calendar days.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Upserts the company's 'hr' setting. On an existing row the new dayBasis is merged into
        // the stored JSON object with ||, so other keys in that object are kept and only dayBasis
        // is replaced; a null stored value is treated as an empty object. The update also clears
        // is_deleted, so a soft-deleted setting row comes back.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, 'hr', jsonb_build_object('dayBasis', @DayBasis::numeric), @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = COALESCE(app_setting.value, '{}'::jsonb) || jsonb_build_object('dayBasis', @DayBasis::numeric), updated_by = EXCLUDED.updated_by, is_deleted = false
            """,
            new { CompanyId = companyId, DayBasis = req.DayBasis, UserId = userId }, cancellationToken: ct));
        // Echoes the request value rather than re-reading the row, since it is the value just
        // written.
        return Results.Ok(new HrConfigDto(req.DayBasis));
    }

    // ---------- Pay heads ----------

    public static async Task<IResult> ListHeadsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Seeds the starter heads first, so the first listing for a new company already holds the
        // eight built-in rows.
        await EnsureDefaultsAsync(conn, companyId, ct);
        // Deleted heads are hidden but inactive ones are listed, so a caller can still reactivate
        // them. Order is sort_order then code, with the starter rows at 10 to 190.
        var rows = await conn.QueryAsync<PayHeadDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, kind AS Kind, calc AS Calc, default_value AS DefaultValue,
                   account_code AS AccountCode, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM hr_pay_head WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY sort_order, code
            """, new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(rows.ToList());
    }

    /// <summary>
    /// Shared by create and update. Returns the first validation error found, or null when the
    /// request may be saved. The account lookup is the only database work, and it runs last, after
    /// the cheap checks.
    /// </summary>
    private static async Task<IResult?> ValidateHeadAsync(NpgsqlConnection conn, Guid companyId, PayHeadSaveRequest req, CancellationToken ct)
    {
        // Length is measured after trimming, so surrounding spaces neither count toward the 80 nor
        // make a blank name valid.
        if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Trim().Length > 80) return ApiErrors.Validation("name is required (80 characters at most).");
        if (!HeadKinds.Contains(req.Kind)) return ApiErrors.Validation("kind must be EARNING or DEDUCTION.");
        if (!HeadCalcs.Contains(req.Calc)) return ApiErrors.Validation("calc must be FIXED or PERCENT_BASIC.");
        // A zero default is allowed. The 100 cap applies only to PERCENT_BASIC, so a FIXED default
        // of 250 passes while a percent of 120 is refused.
        if (req.DefaultValue < 0m || (req.Calc == "PERCENT_BASIC" && req.DefaultValue > 100m))
            return ApiErrors.Validation("the default value cannot be negative, and a percent cannot exceed 100.");
        // An account code is optional. When given, it must name an active, undeleted, non-group
        // account of the same company, compared after trimming; the stored value is trimmed the
        // same way by Text.
        if (!string.IsNullOrWhiteSpace(req.AccountCode))
        {
            var ok = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM account WHERE company_id = @CompanyId AND code = @Code AND NOT is_group AND is_active AND NOT is_deleted)",
                new { CompanyId = companyId, Code = req.AccountCode!.Trim() }, cancellationToken: ct));
            if (!ok) return ApiErrors.Validation($"account '{req.AccountCode.Trim()}' is not an active posting account.");
        }
        return null;
    }

    public static async Task<IResult> CreateHeadAsync(PayHeadSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        // The code is trimmed and upper-cased before the pattern check, so " ot_1 " becomes "OT_1"
        // and passes. A null code becomes empty and fails the two-character minimum.
        var code = (req.Code ?? "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, "^[A-Z0-9_]{2,30}$")) return ApiErrors.Validation("code must be 2 to 30 letters, digits or underscores.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Field validation runs before the duplicate check, so a request with both a bad name and
        // a taken code reports the name.
        if (await ValidateHeadAsync(conn, companyId, req, ct) is { } bad) return bad;
        // Uniqueness counts only undeleted rows, so a code freed by a soft delete can be used
        // again.
        var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM hr_pay_head WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (taken) return ApiErrors.Conflict("DUPLICATE_CODE", $"A pay head with code {code} already exists.");
        // The new head goes to the end of the list: its sort order is ten above the company's
        // current highest, or 100 when the company has no heads yet. With only the starter heads
        // present, the highest is 190 and the new head gets 200. Optional texts pass through Text,
        // so blank ones are stored as null.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO hr_pay_head (company_id, code, name, name_ar, kind, calc, default_value, account_code, is_active, sort_order, updated_by)
            VALUES (@CompanyId, @Code, @Name, @NameAr, @Kind, @Calc, @DefaultValue, @AccountCode, @IsActive,
                    COALESCE((SELECT max(sort_order) + 10 FROM hr_pay_head WHERE company_id = @CompanyId AND NOT is_deleted), 100), @UserId)
            RETURNING id
            """,
            new { CompanyId = companyId, Code = code, Name = req.Name.Trim(), NameAr = Text(req.NameAr), req.Kind, req.Calc, req.DefaultValue, AccountCode = Text(req.AccountCode), req.IsActive, UserId = userId }, cancellationToken: ct));
        // Re-reads the saved row so the response also carries columns this insert does not set,
        // such as is_builtin.
        return Results.Ok(await conn.QuerySingleAsync<PayHeadDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, kind AS Kind, calc AS Calc, default_value AS DefaultValue,
                   account_code AS AccountCode, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM hr_pay_head WHERE id = @Id
            """, new { Id = id }, cancellationToken: ct)));
    }

    /// <summary>
    /// The code is never updated, only the descriptive and calculation fields. The current row is
    /// read first so a built-in head's kind can be compared; a head of another company, or a
    /// deleted one, is reported as not found.
    /// </summary>
    public static async Task<IResult> UpdateHeadAsync(Guid id, PayHeadSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var current = await conn.QuerySingleOrDefaultAsync<PayHeadDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, kind AS Kind, calc AS Calc, default_value AS DefaultValue,
                   account_code AS AccountCode, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM hr_pay_head WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (current is null) return ApiErrors.NotFound("Pay head not found.");
        // Built-in heads may be renamed, re-priced or deactivated, but their kind is locked. This
        // check runs before field validation, so changing the kind is refused even when the rest
        // of the request is valid.
        if (current.IsBuiltin && req.Kind != current.Kind) return ApiErrors.Validation("the kind of a built-in pay head cannot change.");
        if (await ValidateHeadAsync(conn, companyId, req, ct) is { } bad) return bad;
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE hr_pay_head SET name = @Name, name_ar = @NameAr, kind = @Kind, calc = @Calc, default_value = @DefaultValue,
                   account_code = @AccountCode, is_active = @IsActive, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), NameAr = Text(req.NameAr), req.Kind, req.Calc, req.DefaultValue, AccountCode = Text(req.AccountCode), req.IsActive, UserId = userId }, cancellationToken: ct));
        return Results.Ok(await conn.QuerySingleAsync<PayHeadDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, kind AS Kind, calc AS Calc, default_value AS DefaultValue,
                   account_code AS AccountCode, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM hr_pay_head WHERE id = @Id
            """, new { Id = id }, cancellationToken: ct)));
    }

    /// <summary>
    /// Normalises optional text: null, empty or whitespace-only becomes null, and anything else is
    /// trimmed, so these fields never hold blank strings.
    /// </summary>
    private static string? Text(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    // ---------- Salary structure ----------

    public static async Task<IResult> GetStructureAsync(Guid employeeId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return await StructureAsync(conn, companyId, employeeId, ct);
    }

    /// <summary>
    /// Builds an employee's salary view from two parts: the basic and the three allowance figures
    /// from the employee row, plus every undeleted structure line joined to its undeleted pay head.
    /// SaveStructureAsync ends with this same call, so a save answers with exactly what a later
    /// read returns.
    /// </summary>
    private static async Task<IResult> StructureAsync(NpgsqlConnection conn, Guid companyId, Guid employeeId, CancellationToken ct)
    {
        // Allowances are read from the employee's JSON column, and a missing key becomes 0 through
        // COALESCE. Because the result is read into a value tuple, a missing employee yields the
        // default tuple rather than null.
        var emp = await conn.QuerySingleOrDefaultAsync<(string? Code, string Name, decimal Basic, decimal Housing, decimal Transport, decimal Other)>(new CommandDefinition(
            """
            SELECT code AS Code, name AS Name, basic AS Basic,
                   COALESCE((allowances->>'housing')::numeric, 0) AS Housing, COALESCE((allowances->>'transport')::numeric, 0) AS Transport,
                   COALESCE((allowances->>'other')::numeric, 0) AS Other
            FROM employee WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = employeeId, CompanyId = companyId }, cancellationToken: ct));
        // With no row, the tuple's Code is null, so that is treated as the not-found case.
        if (emp.Code is null) return ApiErrors.NotFound("Employee not found.");

        // Lines whose pay head was soft-deleted drop out through the join condition, while lines
        // on inactive heads still appear. Effective dates are formatted in SQL to the same
        // yyyy-MM-dd text the save path accepts.
        var rows = (await conn.QueryAsync<StructureRow>(new CommandDefinition(
            """
            SELECT p.pay_head_id AS PayHeadId, h.code AS Code, h.name AS Name, h.kind AS Kind, h.calc AS Calc, p.value AS Value,
                   to_char(p.effective_from, 'YYYY-MM-DD') AS EffectiveFrom, to_char(p.effective_to, 'YYYY-MM-DD') AS EffectiveTo, p.note AS Note
            FROM employee_pay_head p JOIN hr_pay_head h ON h.id = p.pay_head_id AND NOT h.is_deleted
            WHERE p.company_id = @CompanyId AND p.employee_id = @Id AND NOT p.is_deleted
            ORDER BY h.sort_order, h.code
            """, new { Id = employeeId, CompanyId = companyId }, cancellationToken: ct))).AsList();

        // Each line's amount is computed here, not stored: PayrollMath.HeadAmount receives the
        // head's calc, the line's value and the employee's basic.
        var lines = rows.Select(r => new StructureLineDto(r.PayHeadId, r.Code, r.Name, r.Kind, r.Calc, r.Value,
            PayrollMath.HeadAmount(r.Calc, r.Value, emp.Basic), r.EffectiveFrom, r.EffectiveTo, r.Note)).ToList();

        // The totals ignore effective dates, so every undeleted line counts whatever its range.
        // With housing 250, transport 100 and other 0, allowances come to 350.
        var allowances = MoneyMath.Round2(emp.Housing + emp.Transport + emp.Other);
        var addEarn = MoneyMath.Round2(lines.Where(l => l.Kind == "EARNING").Sum(l => l.Amount));
        var addDed = MoneyMath.Round2(lines.Where(l => l.Kind == "DEDUCTION").Sum(l => l.Amount));
        // The gross figure adds basic, allowances and additional earnings; deductions are reported
        // beside it and not subtracted. With basic 1000, allowances 350 and one earning line of
        // 50, the gross is 1400.
        return Results.Ok(new StructureDto(employeeId, emp.Code!, emp.Name, emp.Basic, allowances, addEarn, addDed,
            MoneyMath.Round2(emp.Basic + allowances + addEarn), lines));
    }

    /// <summary>
    /// Replaces an employee's whole structure with the lines sent. Every line is validated before
    /// the transaction opens, so a refused request changes nothing, and a null or empty Lines list
    /// clears the structure.
    /// </summary>
    public static async Task<IResult> SaveStructureAsync(Guid employeeId, StructureSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var lines = req.Lines ?? [];
        // Duplicates are refused by pay head id before anything else, so two lines for the same
        // head fail even when their date ranges do not overlap.
        if (lines.Select(l => l.PayHeadId).Distinct().Count() != lines.Count) return ApiErrors.Validation("a pay head can appear only once on a salary structure.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Only active, undeleted heads of this company are loaded, each id mapped to its calc. A
        // line pointing at an inactive head, a deleted one or another company's head fails the
        // same lookup.
        var heads = (await conn.QueryAsync<(Guid Id, string Calc)>(new CommandDefinition(
            "SELECT id AS Id, calc AS Calc FROM hr_pay_head WHERE company_id = @CompanyId AND is_active AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct))).ToDictionary(h => h.Id, h => h.Calc);
        var dated = new List<(StructureLineSave L, DateOnly? From, DateOnly? To)>();
        foreach (var l in lines)
        {
            if (!heads.TryGetValue(l.PayHeadId, out var calc)) return ApiErrors.Validation("a pay head on the structure is not active.");
            if (l.Value < 0m || (calc == "PERCENT_BASIC" && l.Value > 100m)) return ApiErrors.Validation("a value cannot be negative, and a percent cannot exceed 100.");
            // A blank date means open-ended and is kept as null. ParseDate also returns null for
            // bad text, so the next check tells the two cases apart by looking at the raw field.
            var from = string.IsNullOrWhiteSpace(l.EffectiveFrom) ? null : ParseDate(l.EffectiveFrom);
            var to = string.IsNullOrWhiteSpace(l.EffectiveTo) ? null : ParseDate(l.EffectiveTo);
            if ((l.EffectiveFrom is { } f && f.Trim().Length > 0 && from is null) || (l.EffectiveTo is { } t && t.Trim().Length > 0 && to is null))
                return ApiErrors.Validation("dates must be YYYY-MM-DD.");
            // A one-day range, where both dates are equal, is allowed; only an end before the
            // start is refused. A line with just one of the two dates also passes.
            if (from is not null && to is not null && to < from) return ApiErrors.Validation("the end date is before the start date.");
            dated.Add((l, from, to));
        }

        // The employee check comes after line validation, so a bad line is reported even for an
        // unknown employee.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM employee WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
                new { Id = employeeId, CompanyId = companyId }, cancellationToken: ct)))
            return ApiErrors.NotFound("Employee not found.");

        // Replace the structure wholesale: the caller sends the intended state, so the simplest correct model is
        // soft-delete the old lines and insert the new ones.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The soft delete of every current line and the inserts below share one transaction, so a
        // failure on any insert rolls back to the old structure. Other connections never see the
        // employee with no lines in between.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE employee_pay_head SET is_deleted = true, updated_by = @UserId
            WHERE company_id = @CompanyId AND employee_id = @EmployeeId AND NOT is_deleted
            """, new { CompanyId = companyId, EmployeeId = employeeId, UserId = userId }, tx, cancellationToken: ct));
        foreach (var (l, from, to) in dated)
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO employee_pay_head (company_id, employee_id, pay_head_id, value, effective_from, effective_to, note, updated_by)
                VALUES (@CompanyId, @EmployeeId, @PayHeadId, @Value, @From::date, @To::date, @Note, @UserId)
                """,
                new { CompanyId = companyId, EmployeeId = employeeId, PayHeadId = l.PayHeadId, l.Value, From = from is null ? null : Iso(from.Value), To = to is null ? null : Iso(to.Value), Note = Text(l.Note), UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // The answer is rebuilt from the database after commit, through the same path as a read.
        return await StructureAsync(conn, companyId, employeeId, ct);
    }

    // ---------- Pay adjustments ----------

    public static async Task<IResult> ListAdjustmentsAsync(string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        // A blank period lists every month. A non-blank one must normalise through
        // PayrollApi.NormalizePeriodOrNull or the request is refused, so a bad filter never widens
        // to all months.
        var p = string.IsNullOrWhiteSpace(period) ? null : PayrollApi.NormalizePeriodOrNull(period);
        if (!string.IsNullOrWhiteSpace(period) && p is null) return ApiErrors.Validation("period must be YYYY-MM.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Rows come newest period first, then by employee code, capped at 500. The pay head is a
        // left join because a head is optional on an adjustment, and Applied is true once a
        // payroll run has claimed the row.
        var rows = await conn.QueryAsync<AdjustmentDto>(new CommandDefinition(
            """
            SELECT a.id AS Id, e.code AS EmployeeCode, e.name AS EmployeeName, a.period AS Period, a.kind AS Kind, a.pay_head_id AS PayHeadId, h.name AS HeadName,
                   a.qty AS Qty, a.rate AS Rate, a.amount AS Amount, a.reason AS Reason, (a.applied_run_id IS NOT NULL) AS Applied
            FROM payroll_adjustment a
            JOIN employee e ON e.id = a.employee_id
            LEFT JOIN hr_pay_head h ON h.id = a.pay_head_id
            WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND (@Period::text IS NULL OR a.period = @Period)
            ORDER BY a.period DESC, e.code, a.row_version
            LIMIT 500
            """, new { CompanyId = companyId, Period = p }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Records one extra addition or deduction for an employee and a month. The input checks run
    /// before the connection opens; then the employee, the optional head and the month's run state
    /// are checked before the insert.
    /// </summary>
    public static async Task<IResult> CreateAdjustmentAsync(AdjustmentSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var period = PayrollApi.NormalizePeriodOrNull(req.Period);
        if (period is null) return ApiErrors.Validation("period must be YYYY-MM.");
        if (req.Kind is not ("ADD" or "DEDUCT")) return ApiErrors.Validation("kind must be ADD or DEDUCT.");
        if (string.IsNullOrWhiteSpace(req.EmployeeCode)) return ApiErrors.Validation("employeeCode is required.");

        // Hourly mode needs both Qty and Rate. With only one of them, the request falls back to
        // Amount and neither value is stored.
        var hourly = req.Qty is not null && req.Rate is not null;
        decimal amount;
        if (hourly)
        {
            // Hours must be above zero, while a zero rate passes this check. The amount itself
            // comes from PayrollMath.HoursAmount.
            if (req.Qty!.Value <= 0m || req.Rate!.Value < 0m) return ApiErrors.Validation("hours must be above zero and the rate cannot be negative.");
            amount = PayrollMath.HoursAmount(req.Qty.Value, req.Rate.Value);
        }
        else
            amount = MoneyMath.Round2(req.Amount ?? 0m);
        // Checked after rounding in either mode. Outside hourly mode, a missing Amount becomes 0
        // and is refused here.
        if (amount <= 0m) return ApiErrors.Validation("the amount must be greater than zero.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // ResolveEmployeeAsync returns either the employee or a ready error result, which is
        // passed back unchanged.
        var (employee, fail) = await PayrollApi.ResolveEmployeeAsync(conn, companyId, req.EmployeeCode, ct);
        if (fail is not null) return fail;
        // A head is optional. When given, it must be active and undeleted in this company, and its
        // kind must agree with the adjustment: an EARNING head only on ADD, a DEDUCTION head only
        // on DEDUCT.
        if (req.PayHeadId is { } head)
        {
            var kind = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT kind FROM hr_pay_head WHERE id = @Id AND company_id = @CompanyId AND is_active AND NOT is_deleted",
                new { Id = head, CompanyId = companyId }, cancellationToken: ct));
            if (kind is null) return ApiErrors.Validation("the pay head is not active.");
            if ((kind == "EARNING") != (req.Kind == "ADD")) return ApiErrors.Validation("an addition needs an earning head and a deduction needs a deduction head.");
        }

        // An adjustment only matters while the month can still be computed.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM payroll_run WHERE company_id = @CompanyId AND period = @Period AND status IN ('APPROVED','PAID') AND NOT is_deleted)",
                new { CompanyId = companyId, Period = period }, cancellationToken: ct)))
            return ApiErrors.Conflict("PAYROLL_STATUS", $"Payroll {period} is already approved: the change belongs to next month.");

        // Reaching this insert means no run for the month is APPROVED or PAID; any other run
        // status, or no run at all, does not block. Qty and Rate are saved only in hourly mode,
        // and the stored amount is always the computed or rounded figure, never the raw request
        // value.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO payroll_adjustment (company_id, employee_id, period, pay_head_id, kind, qty, rate, amount, reason, updated_by)
            VALUES (@CompanyId, @EmployeeId, @Period, @PayHeadId, @Kind, @Qty, @Rate, @Amount, @Reason, @UserId)
            RETURNING id
            """,
            new { CompanyId = companyId, EmployeeId = employee!.Id, Period = period, PayHeadId = req.PayHeadId, req.Kind, Qty = hourly ? req.Qty : null, Rate = hourly ? req.Rate : null, Amount = amount, Reason = Text(req.Reason), UserId = userId }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    /// <summary>
    /// Retracts an adjustment by soft-deleting it. The WHERE clause matches only rows with no
    /// applied_run_id, so one statement both finds and guards the row.
    /// </summary>
    public static async Task<IResult> DeleteAdjustmentAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Consumed rows stay as the record of the month they were posted in; only free ones retract.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE payroll_adjustment SET is_deleted = true, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND applied_run_id IS NULL
            """, new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        // One changed row means success. Zero rows covers a wrong id, another company's row, an
        // already deleted row and a row already applied to a run alike, and all of them get the
        // same conflict.
        return n == 1 ? Results.Ok(new { id }) : ApiErrors.Conflict("PAYROLL_STATUS", "This entry was already taken by an approved payroll run, or does not exist.");
    }

    // ---------- Leave types ----------

    public static async Task<IResult> ListLeaveTypesAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Seeds the five starter leave types first, so a new company lists them before creating
        // any.
        await EnsureDefaultsAsync(conn, companyId, ct);
        var rows = await conn.QueryAsync<LeaveTypeDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, is_paid AS IsPaid, days_per_year AS DaysPerYear, pro_rata AS ProRata,
                   eligible_after_months AS EligibleAfterMonths, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM leave_type WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY sort_order, code
            """, new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Checks shared by create and update. A null DaysPerYear and a null EligibleAfterMonths both
    /// pass, the first meaning a type with no yearly count. Bounds are inclusive: 0 to 366 days and
    /// 0 to 60 months.
    /// </summary>
    private static IResult? ValidateLeaveType(LeaveTypeSaveRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Trim().Length > 80) return ApiErrors.Validation("name is required (80 characters at most).");
        if (req.DaysPerYear is { } d && (d < 0m || d > 366m)) return ApiErrors.Validation("days a year must be between 0 and 366.");
        if (req.EligibleAfterMonths is < 0 or > 60) return ApiErrors.Validation("the wait before eligibility must be between 0 and 60 months.");
        return null;
    }

    public static async Task<IResult> CreateLeaveTypeAsync(LeaveTypeSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        // Uses the same code rule as pay heads: trimmed, upper-cased, then 2 to 30 letters, digits
        // or underscores. The field checks also run before the connection opens.
        var code = (req.Code ?? "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, "^[A-Z0-9_]{2,30}$")) return ApiErrors.Validation("code must be 2 to 30 letters, digits or underscores.");
        if (ValidateLeaveType(req) is { } bad) return bad;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Uniqueness is among undeleted types only, so a soft-deleted code can be reused;
        // EnsureDefaultsAsync seeds with the same test.
        var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM leave_type WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (taken) return ApiErrors.Conflict("DUPLICATE_CODE", $"A leave type with code {code} already exists.");
        // New types go to the end, ten above the highest sort order or 100 when there are none.
        // With only the starter types present, the highest is 90 and the new type gets 100.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO leave_type (company_id, code, name, name_ar, is_paid, days_per_year, pro_rata, eligible_after_months, is_active, sort_order, updated_by)
            VALUES (@CompanyId, @Code, @Name, @NameAr, @IsPaid, @DaysPerYear, @ProRata, @EligibleAfterMonths, @IsActive,
                    COALESCE((SELECT max(sort_order) + 10 FROM leave_type WHERE company_id = @CompanyId AND NOT is_deleted), 100), @UserId)
            RETURNING id
            """,
            new { CompanyId = companyId, Code = code, Name = req.Name.Trim(), NameAr = Text(req.NameAr), req.IsPaid, req.DaysPerYear, req.ProRata, req.EligibleAfterMonths, req.IsActive, UserId = userId }, cancellationToken: ct));
        return Results.Ok(await conn.QuerySingleAsync<LeaveTypeDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, is_paid AS IsPaid, days_per_year AS DaysPerYear, pro_rata AS ProRata,
                   eligible_after_months AS EligibleAfterMonths, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM leave_type WHERE id = @Id
            """, new { Id = id }, cancellationToken: ct)));
    }

    /// <summary>
    /// The code stays as created, and every other field is overwritten from the request, built-in
    /// types included. The WHERE clause scopes by company and skips deleted rows, so zero updated
    /// rows means not found.
    /// </summary>
    public static async Task<IResult> UpdateLeaveTypeAsync(Guid id, LeaveTypeSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        if (ValidateLeaveType(req) is { } bad) return bad;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE leave_type SET name = @Name, name_ar = @NameAr, is_paid = @IsPaid, days_per_year = @DaysPerYear, pro_rata = @ProRata,
                   eligible_after_months = @EligibleAfterMonths, is_active = @IsActive, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), NameAr = Text(req.NameAr), req.IsPaid, req.DaysPerYear, req.ProRata, req.EligibleAfterMonths, req.IsActive, UserId = userId }, cancellationToken: ct));
        if (n == 0) return ApiErrors.NotFound("Leave type not found.");
        return Results.Ok(await conn.QuerySingleAsync<LeaveTypeDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, is_paid AS IsPaid, days_per_year AS DaysPerYear, pro_rata AS ProRata,
                   eligible_after_months AS EligibleAfterMonths, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM leave_type WHERE id = @Id
            """, new { Id = id }, cancellationToken: ct)));
    }

    // ---------- Leave requests ----------
    //
    // Days off are plain numbers, never money, so this is a small workflow on its own: a request is PENDING until HR
    // decides, and only a counted type (one with days a year) caps an approval; unpaid days are taken with no cap.
    // No journal is written here.

    public static async Task<IResult> ListLeaveRequestsAsync(string? status, string? employeeCode, int? year, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Seeds the starter leave types before the join, as the other leave reads do.
        await EnsureDefaultsAsync(conn, companyId, ct);
        // The filters are optional and combine. Status and employee code are trimmed and
        // upper-cased, so lowercase filters still match. The year matches only the year of the
        // first day, so a request running into a new year appears under the year it starts.
        // Results are newest first, capped at 500.
        var rows = await conn.QueryAsync<LeaveRequestDto>(new CommandDefinition(
            """
            SELECT r.id AS Id, e.code AS EmployeeCode, e.name AS EmployeeName, r.leave_type_id AS LeaveTypeId, t.code AS LeaveTypeCode, t.name AS LeaveTypeName,
                   t.is_paid AS IsPaid, to_char(r.from_date, 'YYYY-MM-DD') AS FromDate, to_char(r.to_date, 'YYYY-MM-DD') AS ToDate, r.days AS Days,
                   r.status AS Status, r.reason AS Reason, r.decision_note AS DecisionNote, t.name_ar AS LeaveTypeNameAr
            FROM leave_request r
            JOIN employee e ON e.id = r.employee_id
            JOIN leave_type t ON t.id = r.leave_type_id
            WHERE r.company_id = @CompanyId AND NOT r.is_deleted
              AND (@Status::text IS NULL OR r.status = @Status)
              AND (@Employee::text IS NULL OR e.code = @Employee)
              AND (@Year::int IS NULL OR extract(year FROM r.from_date)::int = @Year)
            ORDER BY r.from_date DESC, e.code
            LIMIT 500
            """, new { CompanyId = companyId, Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant(), Employee = string.IsNullOrWhiteSpace(employeeCode) ? null : employeeCode.Trim().ToUpperInvariant(), Year = year }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    public static async Task<IResult> CreateLeaveRequestAsync(LeaveRequestSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        // Both dates are required here, unlike on structure lines.
        var from = ParseDate(req.FromDate);
        var to = ParseDate(req.ToDate);
        if (from is null || to is null) return ApiErrors.Validation("dates must be YYYY-MM-DD.");
        if (to < from) return ApiErrors.Validation("the last day is before the first day.");
        // PayrollMath.RequestDays gives the span that the error message below calls the calendar
        // days from the first to the last day.
        var calendar = PayrollMath.RequestDays(from.Value, to.Value);
        // The caller may state fewer days than the calendar span (a weekend or holiday inside the range); it may never
        // state more, and a request is always above zero days.
        var days = req.Days is null ? calendar : MoneyMath.Round2(req.Days.Value);
        // Stated days are rounded before the check. If the span is 5, an omitted Days stores 5, a
        // stated 3 stores 3, and a stated 6 or 0 is refused.
        if (days <= 0m || days > calendar) return ApiErrors.Validation($"days must be above zero and at most {calendar} (the calendar days from the first to the last day).");
        // The employee code is checked only after the date rules, so a request missing both
        // reports the dates.
        if (string.IsNullOrWhiteSpace(req.EmployeeCode)) return ApiErrors.Validation("employeeCode is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (employee, fail) = await PayrollApi.ResolveEmployeeAsync(conn, companyId, req.EmployeeCode, ct);
        if (fail is not null) return fail;

        // Only an active leave type may be requested. An inactive type keeps its existing requests
        // but takes no new ones.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM leave_type WHERE id = @Id AND company_id = @CompanyId AND is_active AND NOT is_deleted)",
                new { Id = req.LeaveTypeId, CompanyId = companyId }, cancellationToken: ct)))
            return ApiErrors.Validation("the leave type is not active.");
        // Ranges are inclusive at both ends, so an existing request ending on the day the new one
        // starts counts as an overlap. Only PENDING and APPROVED requests block; rejected and
        // cancelled ones free their days. No balance check is made here, because the cap is
        // applied when HR approves.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
                SELECT EXISTS (SELECT 1 FROM leave_request WHERE company_id = @CompanyId AND employee_id = @EmployeeId AND NOT is_deleted
                               AND status IN ('PENDING','APPROVED') AND from_date <= @To::date AND to_date >= @From::date)
                """, new { CompanyId = companyId, EmployeeId = employee!.Id, From = Iso(from.Value), To = Iso(to.Value) }, cancellationToken: ct)))
            return ApiErrors.Conflict("LEAVE_OVERLAP", "This employee already has leave (pending or approved) on some of these days.");

        // The insert sets no status, so the column default applies; DecideLeaveAsync accepts
        // approval or rejection only from PENDING.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO leave_request (company_id, employee_id, leave_type_id, from_date, to_date, days, reason, updated_by)
            VALUES (@CompanyId, @EmployeeId, @LeaveTypeId, @From::date, @To::date, @Days, @Reason, @UserId)
            RETURNING id
            """, new { CompanyId = companyId, EmployeeId = employee!.Id, req.LeaveTypeId, From = Iso(from.Value), To = Iso(to.Value), Days = days, Reason = Text(req.Reason), UserId = userId }, cancellationToken: ct));
        return Results.Ok(await conn.QuerySingleAsync<LeaveRequestDto>(new CommandDefinition(
            """
            SELECT r.id AS Id, e.code AS EmployeeCode, e.name AS EmployeeName, r.leave_type_id AS LeaveTypeId, t.code AS LeaveTypeCode, t.name AS LeaveTypeName,
                   t.is_paid AS IsPaid, to_char(r.from_date, 'YYYY-MM-DD') AS FromDate, to_char(r.to_date, 'YYYY-MM-DD') AS ToDate, r.days AS Days,
                   r.status AS Status, r.reason AS Reason, r.decision_note AS DecisionNote, t.name_ar AS LeaveTypeNameAr
            FROM leave_request r
            JOIN employee e ON e.id = r.employee_id
            JOIN leave_type t ON t.id = r.leave_type_id WHERE r.id = @Id
            """, new { Id = id }, cancellationToken: ct)));
    }

    /// <summary>
    /// Approve, reject and cancel all go through DecideLeaveAsync and differ only in the target
    /// status.
    /// </summary>
    public static Task<IResult> ApproveLeaveAsync(Guid id, LeaveDecisionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => DecideLeaveAsync(id, "APPROVED", req, ent, db, scope, ct);

    public static Task<IResult> RejectLeaveAsync(Guid id, LeaveDecisionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => DecideLeaveAsync(id, "REJECTED", req, ent, db, scope, ct);

    public static Task<IResult> CancelLeaveAsync(Guid id, LeaveDecisionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => DecideLeaveAsync(id, "CANCELLED", req, ent, db, scope, ct);

    /// <summary>Move a request to another status. Approval of a request that would push the employee over the year's
    /// entitlement is refused with the balance the caller can still spend, so HR can add days to the balance and retry.</summary>
    private static async Task<IResult> DecideLeaveAsync(Guid id, string target, LeaveDecisionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The leave year is the year of the request's first day. BalancesAsync counts requests by
        // the same rule, so the cap is checked in the year the request itself is counted in.
        var cur = await conn.QuerySingleOrDefaultAsync<LeaveCurrent>(new CommandDefinition(
            "SELECT status AS Status, employee_id AS EmployeeId, leave_type_id AS TypeId, extract(year FROM from_date)::int AS Year, days AS Days FROM leave_request WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (cur is null) return ApiErrors.NotFound("Leave request not found.");
        // Allowed moves: a PENDING request may be approved, rejected or cancelled, and an APPROVED
        // one may only be cancelled, which hands its days back because balances count only PENDING
        // and APPROVED requests. Rejected and cancelled requests are final.
        var allowed = target == "CANCELLED" ? new[] { "PENDING", "APPROVED" } : new[] { "PENDING" };
        if (!allowed.Contains(cur.Status)) return ApiErrors.Conflict("LEAVE_STATUS", $"The request is {cur.Status}; it cannot become {target}.");

        if (target == "APPROVED")
        {
            // Only a counted type (one with days a year) has a cap; unpaid leave has no balance and is always approvable.
            var balances = await BalancesAsync(conn, companyId, cur.Year, cur.EmployeeId, ct);
            // This is the balance row for the employee and type. It is missing when the employee
            // or the type is inactive, because BalancesAsync loads only active ones, and the
            // remaining balance is then taken as 0.
            var row = balances.FirstOrDefault(b => b.LeaveTypeId == cur.TypeId);
            var counted = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT days_per_year IS NOT NULL FROM leave_type WHERE id = @Id", new { Id = cur.TypeId }, cancellationToken: ct));
            // For this check, remaining is the entitlement plus adjustments minus approved days;
            // pending days, this request's own included, are not subtracted. With 30 entitled, 2
            // granted and 25 approved, 7 days are left, so a 10-day request is refused and a 7-day
            // one passes.
            var left = row is null ? 0m : row.Entitled + row.Adjusted - row.Taken;
            if (counted && left < cur.Days)
                return ApiErrors.Conflict("LEAVE_BALANCE", $"Not enough balance: {left:0.##} day(s) left in {cur.Year}, the request asks {cur.Days:0.##}. Add days to the balance first, or approve it as unpaid leave.");
        }

        // The update writes the target status, the decider, the time and the note alike for every
        // target; the status was verified against the row read above.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE leave_request SET status = @Status, decided_by = @UserId, decided_at = now(), decision_note = @Note, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            """, new { Id = id, CompanyId = companyId, Status = target, UserId = userId, Note = Text(req.Note) }, cancellationToken: ct));
        return Results.Ok(await conn.QuerySingleAsync<LeaveRequestDto>(new CommandDefinition(
            """
            SELECT r.id AS Id, e.code AS EmployeeCode, e.name AS EmployeeName, r.leave_type_id AS LeaveTypeId, t.code AS LeaveTypeCode, t.name AS LeaveTypeName,
                   t.is_paid AS IsPaid, to_char(r.from_date, 'YYYY-MM-DD') AS FromDate, to_char(r.to_date, 'YYYY-MM-DD') AS ToDate, r.days AS Days,
                   r.status AS Status, r.reason AS Reason, r.decision_note AS DecisionNote, t.name_ar AS LeaveTypeNameAr
            FROM leave_request r
            JOIN employee e ON e.id = r.employee_id
            JOIN leave_type t ON t.id = r.leave_type_id WHERE r.id = @Id
            """, new { Id = id }, cancellationToken: ct)));
    }

    // ---------- Leave balances ----------

    public static async Task<IResult> LeaveBalancesAsync(int? year, string? employeeCode, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureDefaultsAsync(conn, companyId, ct);
        // An employee code narrows the report to one person and is trimmed and upper-cased. An
        // unknown or deleted code is not found, while an inactive employee is found but yields no
        // rows, because BalancesAsync skips inactive employees.
        Guid? employeeId = null;
        if (!string.IsNullOrWhiteSpace(employeeCode))
        {
            employeeId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM employee WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = employeeCode.Trim().ToUpperInvariant() }, cancellationToken: ct));
            if (employeeId is null) return ApiErrors.NotFound("Employee not found.");
        }
        // A missing year defaults to the current year on the server's local clock.
        return Results.Ok(await BalancesAsync(conn, companyId, year ?? DateTime.Today.Year, employeeId, ct));
    }

    /// <summary>Every employee's standing in a leave year: the year's entitlement, the year's adjustments, and the days
    /// approved or awaiting approval. One row per employee per counted type (a count-less type such as unpaid leave shows
    /// only where something is on it). Adjusted means a positive figure is an additional grant; a negative one is a correction.</summary>
    internal static async Task<List<LeaveBalanceRowDto>> BalancesAsync(NpgsqlConnection conn, Guid companyId, int year, Guid? employeeId, CancellationToken ct)
    {
        // Four queries load everything the report needs for the year, and the rows are then
        // assembled in memory. Employees are limited to active ones, and optionally to a single
        // id.
        var employees = await conn.QueryAsync<(Guid Id, string Code, string Name, string? Joined)>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, to_char(joined_on, 'YYYY-MM-DD') AS Joined
            FROM employee WHERE company_id = @CompanyId AND is_active AND NOT is_deleted AND (@Only::uuid IS NULL OR id = @Only)
            ORDER BY code
            """, new { CompanyId = companyId, Only = employeeId }, cancellationToken: ct));
        // Only active types are included, in their display order.
        var types = (await conn.QueryAsync<LeaveTypeDto>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, is_paid AS IsPaid, days_per_year AS DaysPerYear, pro_rata AS ProRata,
                   eligible_after_months AS EligibleAfterMonths, is_active AS IsActive, is_builtin AS IsBuiltin
            FROM leave_type WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY sort_order, code
            """, new { CompanyId = companyId }, cancellationToken: ct))).AsList();
        // Requests are summed per employee, type and status, counting PENDING and APPROVED only. A
        // request belongs to the year of its first day even when it runs into the next year.
        var used = (await conn.QueryAsync<(Guid Employee, Guid Type, string Status, decimal Days)>(new CommandDefinition(
            """
            SELECT employee_id AS EmployeeId, leave_type_id AS TypeId, status AS Status, sum(days) AS Days
            FROM leave_request
            WHERE company_id = @CompanyId AND NOT is_deleted AND status IN ('PENDING','APPROVED') AND extract(year FROM from_date)::int = @Year
            GROUP BY employee_id, leave_type_id, status
            """, new { CompanyId = companyId, Year = year }, cancellationToken: ct))).ToList();
        // Adjustments for the year are summed per employee and type, so grants and corrections add
        // up with their signs.
        var adjusted = (await conn.QueryAsync<(Guid Employee, Guid Type, decimal Days)>(new CommandDefinition(
            """
            SELECT employee_id AS EmployeeId, leave_type_id AS TypeId, sum(days) AS Days
            FROM employee_leave_adjust WHERE company_id = @CompanyId AND NOT is_deleted AND year = @Year
            GROUP BY employee_id, leave_type_id
            """, new { CompanyId = companyId, Year = year }, cancellationToken: ct))).ToList();

        var rows = new List<LeaveBalanceRowDto>();
        foreach (var e in employees)
        {
            // A missing join date reaches PayrollMath.Entitlement as null.
            var joined = ParseDate(e.Joined);
            foreach (var t in types)
            {
                // The entitlement comes from PayrollMath.Entitlement, which receives the type's
                // yearly days, pro-rata flag and waiting months, the join date and the year.
                var entitled = PayrollMath.Entitlement(t.DaysPerYear, t.ProRata, t.EligibleAfterMonths, joined, year);
                var adj = adjusted.Where(a => a.Employee == e.Id && a.Type == t.Id).Sum(a => a.Days);
                var taken = used.Where(u => u.Employee == e.Id && u.Type == t.Id && u.Status == "APPROVED").Sum(u => u.Days);
                // The reported remaining subtracts both approved and pending days, while the
                // approval check in DecideLeaveAsync subtracts approved days only. With 30
                // entitled, 2 granted, 10 taken and 5 pending, the report shows 17 remaining.
                var pending = used.Where(u => u.Employee == e.Id && u.Type == t.Id && u.Status == "PENDING").Sum(u => u.Days);
                // A type without a count and without anything on it adds nothing to the report.
                if (t.DaysPerYear is null && adj == 0m && pending == 0m && taken == 0m) continue;
                rows.Add(new LeaveBalanceRowDto(e.Id, e.Code, e.Name, t.Id, t.Code, t.Name, t.IsPaid, entitled, adj, taken, pending,
                    MoneyMath.Round2(entitled + adj - taken - pending), t.NameAr));
            }
        }
        return rows;
    }

    /// <summary>Grant a year's extra days to one employee and one leave type (negative to take some off as a
    /// correction). Records, nothing else.</summary>
    public static async Task<IResult> AdjustLeaveAsync(LeaveAdjustRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        // Year and days are checked before any lookup. The year is inclusive from 2000 to 2100,
        // and days must be non-zero and at most 366 either way, so 366 and -366 pass while 0 and
        // 366.5 are refused.
        if (req.Year is < 2000 or > 2100) return ApiErrors.Validation("year must be between 2000 and 2100.");
        if (req.Days == 0m || Math.Abs(req.Days) > 366m) return ApiErrors.Validation("days must not be zero, and at most 366 either way.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // A null employee code is passed on as an empty string, leaving the answer to
        // ResolveEmployeeAsync.
        var (employee, fail) = await PayrollApi.ResolveEmployeeAsync(conn, companyId, req.EmployeeCode ?? "", ct);
        if (fail is not null) return fail;
        // Any undeleted type of the company is accepted here, active or not, although inactive
        // types do not appear in the balances returned.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM leave_type WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
                new { Id = req.LeaveTypeId, CompanyId = companyId }, cancellationToken: ct)))
            return ApiErrors.Validation("the leave type does not exist.");
        // Each call adds a new row rather than replacing one, so two grants of 2 days for the same
        // year and type give an adjusted figure of 4. Days are rounded before they are stored.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO employee_leave_adjust (company_id, employee_id, leave_type_id, year, days, note, updated_by)
            VALUES (@CompanyId, @EmployeeId, @LeaveTypeId, @Year, @Days, @Note, @UserId)
            """, new { CompanyId = companyId, EmployeeId = employee!.Id, req.LeaveTypeId, req.Year, Days = MoneyMath.Round2(req.Days), Note = Text(req.Note), UserId = userId }, cancellationToken: ct));
        // The answer is this employee's balance rows for the adjusted year, recomputed after the
        // insert.
        var rows = await BalancesAsync(conn, companyId, req.Year, employee.Id, ct);
        return Results.Ok(rows);
    }

    // ---------- Loans & advances ----------

    private sealed class LoanHead
    {
        /// <summary>
        /// The shape of the settlement lookup: the employee's code, used in the journal texts, and
        /// the loan's stored balance, which becomes the amount settled.
        /// </summary>
        public string Code { get; init; } = "";
        public decimal Balance { get; init; }
    }

    /// <summary>Pause recovery of a loan or advance up to a month, or resume it with a blank month.
    /// Only a loan with a balance left can be paused.</summary>
    public static async Task<IResult> PauseLoanAsync(Guid id, LoanPauseRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        string? until = null;
        // A blank PausedUntil stores null, which resumes recovery; anything else must normalise to
        // a YYYY-MM period.
        if (!string.IsNullOrWhiteSpace(req.PausedUntil))
        {
            until = PayrollApi.NormalizePeriodOrNull(req.PausedUntil);
            if (until is null) return ApiErrors.Validation("pausedUntil must be YYYY-MM (the last month with no recovery), or blank to resume.");
        }
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The balance test sits in the WHERE clause, so a fully recovered loan, a deleted one or
        // another company's loan all update nothing and get the same conflict. The stored month is
        // replaced, not extended.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE employee_advance SET paused_until = @Until, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND balance > 0
            """, new { Id = id, CompanyId = companyId, Until = until, UserId = userId }, cancellationToken: ct));
        return n == 1 ? Results.Ok(new { id, pausedUntil = until })
            : ApiErrors.Conflict("LOAN_STATUS", "The loan does not exist or has nothing left to recover.");
    }

    public static async Task<IResult> SettleLoanAsync(Guid id, LoanSettleRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        // Settles a loan in one payment of its full stored balance; there is no partial amount.
        // PaidVia must normalise to CASH or BANK, and the date is optional, defaulting below to
        // today's local date.
        var paidVia = PayrollApi.NormalizePaidVia(req.PaidVia);
        if (paidVia is null) return ApiErrors.Validation("paidVia must be CASH or BANK.");
        var (date, dateFail) = PayrollApi.ParseOptionalDate(req.Date, "date");
        if (dateFail is not null) return dateFail;
        date ??= DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The claim is held until the method returns, so a second settlement of the same loan is
        // refused while this one runs and afterwards reads the balance it left.
        await using var claim = await ActionLock.TryAcquireAsync(db, "loan", id, ct);
        if (claim is null) return ApiErrors.Conflict("LOAN_STATUS", "Another settlement of this loan is already in progress.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var head = await conn.QuerySingleOrDefaultAsync<LoanHead>(new CommandDefinition(
            """
            SELECT a.balance AS Balance, e.code AS Code FROM employee_advance a JOIN employee e ON e.id = a.employee_id
            WHERE a.id = @Id AND a.company_id = @CompanyId AND NOT a.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound("Loan not found.");
        // Zero or negative balances are refused, so a loan already brought to zero is not posted
        // again.
        if (head.Balance <= 0m) return ApiErrors.Conflict("LOAN_STATUS", "This loan has nothing left to settle.");

        // CASH uses the fixed account code 1000. BANK resolves the ledger code from the request's
        // bank account through PayrollApi.ResolveBankGlCodeAsync, which can instead return an
        // error that ends the request.
        var (cashCode, bankFail) = paidVia == "CASH"
            ? ("1000", null)
            : await PayrollApi.ResolveBankGlCodeAsync(conn, companyId, req.BankAccountCode, false, ct);
        if (bankFail is not null) return bankFail;
        // The two journal lines carry the same amount in opposite columns, one on the cash or bank
        // code and one on the fixed code 1460, so the entry balances by construction; both texts
        // name the employee code.
        var amount = head.Balance;
        // PostJournalAsync receives the data source rather than this connection, and it runs
        // before the transaction below. If it fails, the posting engine's exception goes to the
        // shared exception handler (ExceptionHandling) and the loan is left untouched.
        var post = await PayrollApi.PostJournalAsync(db, posting, companyId, userId, date,
        [
            PayrollApi.JvLine(cashCode!, amount, 0m, $"Loan settled by {head.Code}"),
            PayrollApi.JvLine("1460", 0m, amount, $"Loan settlement {head.Code}"),
        ], $"Loan settlement {head.Code}", req.Note, ct);

        // Once the journal is posted, the loan row and its history row change together in one
        // transaction. The balance drops to zero with the journal's document id stored on it, and
        // a SETTLEMENT recovery row of the same amount is added, which LoanStatementAsync later
        // lists.
        await using var tx = await conn.BeginTransactionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE employee_advance SET balance = 0, settled_at = now(), settle_doc_id = @DocId, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            """, new { Id = id, CompanyId = companyId, post.DocId, UserId = userId }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO employee_advance_recovery (company_id, advance_id, kind, doc_id, amount, note, updated_by)
            VALUES (@CompanyId, @Id, 'SETTLEMENT', @DocId, @Amount, @Note, @UserId)
            """, new { CompanyId = companyId, Id = id, post.DocId, Amount = amount, Note = Text(req.Note), UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // The result carries the amount settled and the journal's document id and number.
        return Results.Ok(new LoanSettleResult(id, amount, post.DocId, post.DocNo));
    }

    /// <summary>The loan's standing from its own history: the issue line carries the full amount, every recovery row
    /// knocks it down, and the running balance is computed here beside the stored one.</summary>
    public static async Task<IResult> LoanStatementAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } r) return r;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The loan is scoped to the company here. The issuing journal's document number comes from
        // a left join, so a loan with no linked document still has a statement.
        var head = await conn.QuerySingleOrDefaultAsync<StatementHead>(new CommandDefinition(
            """
            SELECT a.id AS Id, e.code AS EmployeeCode, e.name AS EmployeeName, a.kind AS Kind, a.amount AS Issued, a.balance AS Balance,
                   a.paused_until AS PausedUntil, to_char(a.advance_date, 'YYYY-MM-DD') AS AdvanceDate, d.doc_no AS DocNo, a.reason AS Reason
            FROM employee_advance a JOIN employee e ON e.id = a.employee_id LEFT JOIN doc d ON d.id = a.doc_id
            WHERE a.id = @Id AND a.company_id = @CompanyId AND NOT a.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound("Loan not found.");

        // Recovery rows are ordered by last update, then row_version, and each row's date is the
        // UTC day of that update.
        var recs = (await conn.QueryAsync<StatementRec>(new CommandDefinition(
            """
            SELECT to_char(r.updated_at AT TIME ZONE 'UTC', 'YYYY-MM-DD') AS Date, r.kind AS Kind, r.period AS Period, r.amount AS Amount, d.doc_no AS DocNo, r.note AS Note
            FROM employee_advance_recovery r LEFT JOIN doc d ON d.id = r.doc_id
            WHERE r.advance_id = @Id AND NOT r.is_deleted ORDER BY r.updated_at, r.row_version
            """, new { Id = id }, cancellationToken: ct))).AsList();

        // The running balance starts at the issued amount and drops by each recovery in order. A
        // loan of 1200 with recoveries of 200 and 300 lists 1200, then 1000, then 700, and reports
        // 500 recovered.
        var running = head.Issued;
        var lines = new List<LoanStatementLineDto> { new(head.AdvanceDate, "ISSUED", null, head.Issued, running, head.DocNo, head.Reason) };
        foreach (var rec in recs)
        {
            running = MoneyMath.Round2(running - rec.Amount);
            // Recovery lines show their amounts as negatives, while the running column stays
            // positive.
            lines.Add(new LoanStatementLineDto(rec.Date, rec.Kind, rec.Period, -rec.Amount, running, rec.DocNo, rec.Note));
        }
        var recovered = MoneyMath.Round2(recs.Sum(rec => rec.Amount));
        // The stored balance is returned beside the computed lines rather than replacing them, so
        // the two can be compared.
        return Results.Ok(new LoanStatementDto(id, head.EmployeeCode, head.EmployeeName, head.Kind, head.Issued,
            recovered, head.Balance, head.PausedUntil, lines));
    }

    // ---------- Dapper shapes ----------

    private sealed class StructureRow
    {
        /// <summary>
        /// The row shape for StructureAsync's line query. The effective dates arrive already
        /// formatted as yyyy-MM-dd text, or null when open.
        /// </summary>
        public Guid PayHeadId { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Calc { get; init; } = "";
        public decimal Value { get; init; }
        public string? EffectiveFrom { get; init; }
        public string? EffectiveTo { get; init; }
        public string? Note { get; init; }
    }

    private sealed class LeaveCurrent
    {
        /// <summary>
        /// The current state of one leave request, read by DecideLeaveAsync. Year is the year of
        /// its first day and picks the balance year.
        /// </summary>
        public Guid EmployeeId { get; init; }
        public Guid TypeId { get; init; }
        public int Year { get; init; }
        public decimal Days { get; init; }
        public string Status { get; init; } = "";
    }

    private sealed class StatementHead
    {
        /// <summary>
        /// The header of a loan statement: Issued is the loan's original amount and Balance the
        /// stored one, and AdvanceDate arrives as yyyy-MM-dd text.
        /// </summary>
        public Guid Id { get; init; }
        public string EmployeeCode { get; init; } = "";
        public string EmployeeName { get; init; } = "";
        public string Kind { get; init; } = "ADVANCE";
        public decimal Issued { get; init; }
        public decimal Balance { get; init; }
        public string? PausedUntil { get; init; }
        public string AdvanceDate { get; init; } = "";
        public string? DocNo { get; init; }
        public string? Reason { get; init; }
    }

    private sealed class StatementRec
    {
        /// <summary>
        /// One recovery line of a loan statement. Date is the UTC day of the row's last update, and
        /// the settlement insert in SettleLoanAsync sets no Period.
        /// </summary>
        public string Date { get; init; } = "";
        public string Kind { get; init; } = "";
        public string? Period { get; init; }
        public decimal Amount { get; init; }
        public string? DocNo { get; init; }
        public string? Note { get; init; }
    }

    // ---------- Dapper SQL ----------

    private const string HeadSelect =
        """
        SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, kind AS Kind, calc AS Calc, default_value AS DefaultValue,
               account_code AS AccountCode, is_active AS IsActive, is_builtin AS IsBuiltin
        FROM hr_pay_head
        """;

    private const string LeaveTypeSelect =
        """
        SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, is_paid AS IsPaid, days_per_year AS DaysPerYear, pro_rata AS ProRata,
               eligible_after_months AS EligibleAfterMonths, is_active AS IsActive, is_builtin AS IsBuiltin
        FROM leave_type
        """;

    /// <summary>A leave request with the employee's code and name, the type, and the range shown as ISO dates.</summary>
    private const string RequestSelect =
        """
        SELECT r.id AS Id, e.code AS EmployeeCode, e.name AS EmployeeName, r.leave_type_id AS LeaveTypeId, t.code AS LeaveTypeCode, t.name AS LeaveTypeName,
               t.is_paid AS IsPaid, to_char(r.from_date, 'YYYY-MM-DD') AS FromDate, to_char(r.to_date, 'YYYY-MM-DD') AS ToDate, r.days AS Days,
               r.status AS Status, r.reason AS Reason, r.decision_note AS DecisionNote, t.name_ar AS LeaveTypeNameAr
        FROM leave_request r
        JOIN employee e ON e.id = r.employee_id
        JOIN leave_type t ON t.id = r.leave_type_id
        """;
}
