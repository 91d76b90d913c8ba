#nullable disable
/*
 * Serves read-only back-office reports. Each endpoint method checks a feature entitlement,
 * validates its query-string arguments, opens a connection from the data source and works out
 * which branch codes the caller may see, then runs one parameterised SQL query.
 * EffectiveBranchCodesAsync is the shared gate: its array becomes @BranchCodes, where a null array
 * means no branch filter, and any error it returns is sent back before the query runs. Rows are
 * either copied from Dapper's dynamic rows or, for tender mix and gratuity, read as positional
 * tuples and reshaped in memory. Every query is tied to the caller's company id and skips
 * soft-deleted rows.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    /// <summary>
    /// Merges the requested branch list with the user's assigned branches and returns either a code
    /// array or an error result, never both. A null array with no error means the report runs
    /// without a branch filter.
    /// </summary>
    internal static async Task<(string[] Codes, IResult Error)> EffectiveBranchCodesAsync(
        NpgsqlConnection conn,
        Guid companyId,
        RequestScope scope,
        string? requestedBranch = null,
        CancellationToken ct = default)
    {
        // Splitting with RemoveEmptyEntries and TrimEntries turns "DXB, ,AUH" into DXB and AUH
        // before cleaning; a null branch string passes null through.
        var requested = CleanBranchCodes(requestedBranch?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var allowed = await BranchCodesForUserAsync(conn, companyId, scope, ct);
        // A null allowed list means the user is not branch-restricted, so the request is used as
        // given, including null for all branches.
        if (allowed is null) return (requested, null);
        // An empty list differs from null: the user is restricted but has no branches, so the
        // report is refused rather than run unfiltered.
        if (allowed.Length == 0)
            return (null, ApiErrors.Forbidden("This user has no active assigned branch, so branch-scoped reports are unavailable."));
        // The set compares case-insensitively, so a request for dxb passes the scope check against
        // an assigned DXB.
        var allowedSet = allowed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no request, a restricted user's report is limited to all of their assigned branches
        // instead of running unfiltered.
        if (requested is null) return (allowed, null);
        // Every out-of-scope code is collected so the error names them all. For example, a request
        // for DXB,SHJ from a user allowed DXB and AUH fails and names SHJ. The request is never
        // partly applied.
        var outside = requested.Where(code => !allowedSet.Contains(code)).ToArray();
        return outside.Length > 0
            ? (null, ApiErrors.Validation($"branch filter contains branch(es) outside this user's scope: {string.Join(", ", outside)}."))
            : (requested, null);
    }

    /// <summary>
    /// Reports POS takings split by payment mode for each business day and terminal. Each row also
    /// carries that mode's share of the day-and-terminal total.
    /// </summary>
    public static async Task<IResult> PosTenderMixAsync(
        string from, string to, string terminal,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature check comes before argument validation, so a company without POS gets the
        // feature error whatever it sends.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } miss) return miss;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // The trimmed terminal text is wrapped in % so the ILIKE below matches it anywhere in the
        // terminal name, ignoring case. A blank value means all terminals.
        var terminalFilter = string.IsNullOrWhiteSpace(terminal) ? null : $"%{terminal.Trim()}%";
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This report takes no branch argument, so the filter is the user's assigned scope alone.
        var (branchCodes, branchError) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchError is not null) return branchError;
        // Payments drive the rows, so a bill paid in two modes counts once under each mode.
        // COUNT(DISTINCT d.id) keeps a bill with several payments in the same mode from counting
        // twice. Bills with no matching shift get an empty terminal. When a terminal filter is
        // set, those bills drop out because s.terminal is NULL.
        const string sql = """
            SELECT d.doc_date::text AS Date, COALESCE(s.terminal, '') AS Terminal, pay.mode AS Mode,
                   COUNT(DISTINCT d.id) AS BillCount, SUM(pay.amount) AS Amount
            FROM doc_payment pay
            JOIN doc d ON d.id = pay.doc_id
            LEFT JOIN pos_shift s ON s.id::text = d.extra->>'shiftId'
            WHERE d.company_id = @CompanyId AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED', 'AMENDED')
              AND NOT d.is_deleted AND NOT pay.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@Terminal IS NULL OR s.terminal ILIKE @Terminal)
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY d.doc_date, s.terminal, pay.mode
            ORDER BY d.doc_date, s.terminal, pay.mode
            """;
        // Dapper fills tuple fields by column position, so the SELECT order and the tuple's field
        // order must stay in step.
        var rows = (await conn.QueryAsync<(string Date, string Terminal, string Mode, int BillCount, decimal Amount)>(new CommandDefinition(
            sql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Terminal = terminalFilter, BranchCodes = branchCodes }, cancellationToken: ct))).AsList();
        // Totals are keyed by date and terminal, the same bucket the share below divides by.
        var bucketTotals = rows.GroupBy(r => (r.Date, r.Terminal)).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
        // sharePct is the row amount over its bucket total times 100, rounded to one decimal. CASH
        // 300 and CARD 100 on one day and terminal give 75.0 and 25.0. Three equal modes give 33.3
        // each, so shares need not add to exactly 100. A bucket summing to zero yields 0 rather
        // than dividing by zero.
        var result = rows.Select(r => new Dictionary<string, object>
        {
            ["date"] = r.Date, ["terminal"] = r.Terminal, ["mode"] = r.Mode, ["billCount"] = r.BillCount, ["amount"] = r.Amount,
            ["sharePct"] = bucketTotals[(r.Date, r.Terminal)] == 0 ? 0m : Math.Round(r.Amount / bucketTotals[(r.Date, r.Terminal)] * 100m, 1)
        }).ToList();
        return Results.Ok(new { rows = result });
    }

    /// <summary>
    /// Reports one day's POS bills grouped by posting hour and terminal, with bill count, item
    /// quantity and takings.
    /// </summary>
    public static async Task<IResult> PosHourlyAsync(
        string date, string terminal,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } miss) return miss;
        if (!TryRequiredDate(date, out var businessDay)) return ApiErrors.Validation("date must be a YYYY-MM-DD date.");
        // Same substring, case-insensitive terminal match as in the tender-mix report.
        var terminalFilter = string.IsNullOrWhiteSpace(terminal) ? null : $"%{terminal.Trim()}%";
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, branchError) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchError is not null) return branchError;
        // The hour comes from posted_at, so bills without a posting time are excluded. qty (line
        // qty times factor) is summed per bill in a correlated subquery before grouping. That
        // keeps grand_total from being multiplied by the number of lines, as a join to doc_line
        // would.
        const string sql = """
            WITH docs AS (
                SELECT d.id, EXTRACT(HOUR FROM d.posted_at)::int AS hour, COALESCE(s.terminal, '') AS terminal,
                       d.grand_total,
                       (SELECT COALESCE(SUM(l.qty * l.factor), 0) FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted) AS qty
                FROM doc d
                LEFT JOIN pos_shift s ON s.id::text = d.extra->>'shiftId'
                WHERE d.company_id = @CompanyId AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED', 'AMENDED')
                  AND NOT d.is_deleted AND d.doc_date = @Date::date AND d.posted_at IS NOT NULL
                  AND (@Terminal IS NULL OR s.terminal ILIKE @Terminal)
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            )
            SELECT hour AS "hour", terminal AS "terminal", COUNT(*) AS "billCount",
                   SUM(qty) AS "qty", SUM(grand_total) AS "amount"
            FROM docs GROUP BY hour, terminal ORDER BY hour, terminal
            """;
        // The aliases are quoted in the SQL, so PostgreSQL keeps their camel case and ReportRows
        // uses them as keys.
        var rows = await conn.QueryAsync(new CommandDefinition(
            sql, new { CompanyId = companyId, Date = Iso(businessDay), Terminal = terminalFilter, BranchCodes = branchCodes }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Builds the wage-protection salary register, one row per payslip flagged wps_included, newest
    /// period first.
    /// </summary>
    public static async Task<IResult> WpsRegisterAsync(
        string period, string branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Payroll) is { } miss) return miss;
        var p = string.IsNullOrWhiteSpace(period) ? null : period.Trim();
        // Period is optional. Only its length and the dash at index 4 are checked, and the text is
        // then compared as-is with r.period.
        if (p is not null && (p.Length != 7 || p[4] != '-')) return ApiErrors.Validation("period must be YYYY-MM.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Here the caller's own branch list is passed in and is rejected if it reaches outside the
        // user's scope.
        var (branchCodes, branchError) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchError is not null) return branchError;
        // fixed is basic plus housing plus transport, and variable is other plus headEarnings.
        // Each is read from the payslip's lines JSON, with a missing key counted as 0, so basic
        // 3000 and housing 1000 with no transport gives fixed 4000. sifRef is text built from the
        // period. The branch filter uses the run's branch, so runs with no branch appear only when
        // there is no filter.
        const string sql = """
            SELECT r.period AS "period", e.code AS "employeeCode", e.name AS "employeeName",
                   COALESCE(e.mohre_person_code, '') AS "molId", COALESCE(e.iban, '') AS "iban",
                   COALESCE((ps.lines->>'basic')::numeric, 0) + COALESCE((ps.lines->>'housing')::numeric, 0)
                     + COALESCE((ps.lines->>'transport')::numeric, 0) AS "fixed",
                   COALESCE((ps.lines->>'other')::numeric, 0) + COALESCE((ps.lines->>'headEarnings')::numeric, 0) AS "variable",
                   ps.net AS "net", ('WPS-' || r.period || '.sif') AS "sifRef", r.status AS "status",
                   COALESCE(b.code, '') AS "branchCode"
            FROM payroll_run r
            JOIN payslip ps ON ps.run_id = r.id AND NOT ps.is_deleted AND ps.wps_included
            JOIN employee e ON e.id = ps.employee_id AND NOT e.is_deleted
            LEFT JOIN branch b ON b.id = r.branch_id
            WHERE r.company_id = @CompanyId AND NOT r.is_deleted
              AND (@Period IS NULL OR r.period = @Period)
              AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
            ORDER BY r.period DESC, e.code
            """;
        var rows = await conn.QueryAsync(new CommandDefinition(
            sql, new { CompanyId = companyId, Period = p, BranchCodes = branchCodes }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Lists advances still outstanding on a date, merging payroll advances and petty-cash advances
    /// into one list tagged by source.
    /// </summary>
    public static async Task<IResult> EmployeeAdvancesAsync(
        string asOf, string branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Payroll) is { } miss) return miss;
        var a = asOf;
        // LocalTodayAsync takes the data source rather than the connection opened below and runs
        // before asOf is parsed.
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(a, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, branchError) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchError is not null) return branchError;
        // UNION ALL pairs columns by position and takes names from the first half, so both halves
        // must keep the same column order and types. A balance of 0.005 or less counts as settled.
        // recovered is issued minus balance: 1000 issued with 400 left gives 600. lastRecoveredOn
        // is a YYYY-MM text in both halves, or null if no recovery exists. For payroll advances it
        // is the latest approved or paid period with a positive advanceRecovery line, taken per
        // employee, so all of one employee's advances show the same month. For petty cash it is
        // the month of the latest settlement document for that advance. Payroll advances are
        // scoped by the employee's branch, petty-cash ones by the float's branch. The outer select
        // lets ORDER BY use the quoted aliases.
        const string sql = """
            SELECT t.* FROM (
              SELECT e.code AS "employeeCode", e.name AS "employeeName",
                     ea.amount AS "issued", (ea.amount - ea.balance) AS "recovered", ea.balance AS "balance",
                     (SELECT MAX(r.period) FROM payroll_run r JOIN payslip ps ON ps.run_id = r.id
                      WHERE ps.employee_id = ea.employee_id AND r.status IN ('APPROVED', 'PAID')
                        AND NOT r.is_deleted AND NOT ps.is_deleted
                        AND COALESCE((ps.lines->>'advanceRecovery')::numeric, 0) > 0) AS "lastRecoveredOn",
                     COALESCE(b.code, '') AS "branchCode",
                     'Payroll' AS "source", ea.advance_date AS "advanceDate"
              FROM employee_advance ea
              JOIN employee e ON e.id = ea.employee_id AND NOT e.is_deleted
              LEFT JOIN branch b ON b.id = e.branch_id
              WHERE ea.company_id = @CompanyId AND NOT ea.is_deleted
                AND ea.advance_date <= @AsOf::date AND ea.balance > 0.005
                AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
              UNION ALL
              SELECT e.code, e.name,
                     pa.amount, (pa.amount - pa.balance), pa.balance,
                     (SELECT to_char(MAX(d.doc_date), 'YYYY-MM') FROM doc d
                      WHERE d.company_id = pa.company_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
                        AND d.extra->>'source' = 'PCA_SETTLE' AND d.extra->>'pettyCashAdvanceId' = pa.id::text),
                     COALESCE(fb.code, ''),
                     'Petty cash', pa.advance_date
              FROM petty_cash_advance pa
              JOIN employee e ON e.id = pa.employee_id AND NOT e.is_deleted
              JOIN petty_cash_float f ON f.id = pa.float_id
              LEFT JOIN branch fb ON fb.id = f.branch_id
              WHERE pa.company_id = @CompanyId AND NOT pa.is_deleted
                AND pa.advance_date <= @AsOf::date AND pa.balance > 0.005
                AND (@BranchCodes::text[] IS NULL OR fb.code = ANY(@BranchCodes::text[]))
            ) t
            ORDER BY t."employeeCode", t."advanceDate"
            """;
        var rows = await conn.QueryAsync(new CommandDefinition(
            sql, new { CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branchCodes }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Lists identity and work documents of active employees that expire within a window starting
    /// on the asOf date.
    /// </summary>
    public static async Task<IResult> EmployeeExpiryAsync(
        string asOf, string days, string branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Payroll) is { } miss) return miss;
        var a = asOf;
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(a, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // NumberStyles.None rejects signs, spaces and separators, so "-5", "1,000", overflow or a
        // missing value all fall back to 60 days.
        if (!int.TryParse(days, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var windowDays)) windowDays = 60;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, branchError) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchError is not null) return branchError;
        // The lateral VALUES turns each employee into four candidate rows, one per document, and
        // rows with no expiry are dropped. Visa and Labour Card carry no number. The window is
        // inclusive at both ends, so 60 days covers asOf through asOf plus 60. daysLeft is the
        // plain date difference, 0 on asOf itself. Documents already expired before asOf are not
        // listed.
        const string sql = """
            SELECT e.code AS "employeeCode", e.name AS "employeeName", doc.label AS "document",
                   doc.number AS "number", doc.expiry::text AS "expiryDate",
                   (doc.expiry - @AsOf::date) AS "daysLeft", COALESCE(b.code, '') AS "branchCode"
            FROM employee e
            LEFT JOIN branch b ON b.id = e.branch_id
            CROSS JOIN LATERAL (VALUES
                ('Emirates ID', e.emirates_id, e.emirates_id_expiry),
                ('Passport', e.passport_no, e.passport_expiry),
                ('Visa', NULL, e.visa_expiry),
                ('Labour Card', NULL, e.labour_card_expiry)
            ) AS doc(label, number, expiry)
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.is_active
              AND doc.expiry IS NOT NULL
              AND doc.expiry BETWEEN @AsOf::date AND (@AsOf::date + (@Days || ' days')::interval)
              AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
            ORDER BY doc.expiry, e.code
            """;
        var rows = await conn.QueryAsync(new CommandDefinition(
            sql, new { CompanyId = companyId, AsOf = Iso(asOfDate), Days = windowDays, BranchCodes = branchCodes }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Reports end-of-service gratuity accrued by each active employee as of a date. The query only
    /// supplies join date and basic pay; service and accrual are computed in C#.
    /// </summary>
    public static async Task<IResult> GratuityLiabilityAsync(
        string asOf, string branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Payroll) is { } miss) return miss;
        var a = asOf;
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(a, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, branchError) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchError is not null) return branchError;
        // Employees without a join date are skipped because service cannot be measured. asOf is
        // not sent to this query, so employees are chosen by their current active flag.
        const string sql = """
            SELECT e.code AS Code, e.name AS Name, e.joined_on AS JoinedOn, e.basic AS Basic,
                   COALESCE(b.code, '') AS BranchCode
            FROM employee e LEFT JOIN branch b ON b.id = e.branch_id
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.is_active AND e.joined_on IS NOT NULL
              AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
            ORDER BY e.code
            """;
        // Read as a positional tuple, so the SELECT column order must match the tuple fields.
        var people = await conn.QueryAsync<(string Code, string Name, DateTime JoinedOn, decimal Basic, string BranchCode)>(new CommandDefinition(
            sql, new { CompanyId = companyId, BranchCodes = branchCodes }, cancellationToken: ct));
        // accrual = the payroll module's gratuity maths, computed per employee at request time.
        var rows = people.Select(e =>
        {
            // The time of day in joined_on is dropped, leaving a calendar date.
            var joined = DateOnly.FromDateTime(e.JoinedOn);
            // Only the displayed serviceYears is rounded, to two decimals. accrual is computed
            // from the unrounded join date and asOf, and is returned as the calculator gives it.
            return new Dictionary<string, object>
            {
                ["employeeCode"] = e.Code, ["employeeName"] = e.Name, ["branchCode"] = e.BranchCode,
                ["joinedOn"] = Iso(joined), ["serviceYears"] = Math.Round(Talroria.Edge.Domain.GratuityCalculator.ServiceYears(joined, asOfDate), 2),
                ["basic"] = e.Basic, ["accrual"] = Talroria.Edge.Domain.GratuityCalculator.Accrue(e.Basic, joined, asOfDate)
            };
        }).ToList();
        // rows is already a list of dictionaries whose keys are the response field names, so no
        // ReportRows copy is needed.
        return Results.Ok(new { rows });
    }
}
