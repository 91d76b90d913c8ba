using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Npgsql;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    public static async Task<IResult> PosTenderMixAsync(string from, string to,
        string? terminal, Talroria.Contracts.IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before any input parsing or database work, so an unentitled caller
        // gets the gate's response whatever the parameters are.
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Reports) is { } g) return g;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Wrapping the value in % gives a case-insensitive substring match through ILIKE. A null
        // filter turns the terminal condition off.
        var terminalFilter = string.IsNullOrWhiteSpace(terminal) ? null : "%" + terminal.Trim() + "%";
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchFilter = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchFilter.Problem is { } branchProblem) return branchProblem;
        // COUNT(DISTINCT d.id) counts a bill once per mode even when it holds several payment
        // lines in that mode. A bill split across two modes counts under each of them. Tuple
        // mapping is by position, so the column order must match the tuple.
        var rows = (await conn.QueryAsync<(string Date, string Terminal, string Mode, int BillCount, decimal Amount)>(
            new CommandDefinition(
                """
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
                """,
                new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Terminal = terminalFilter, branchFilter.BranchCodes },
                cancellationToken: ct))).AsList();
        // Pre-compute per-day+terminal totals once
        var bucketTotals = rows
            .GroupBy(r => (r.Date, r.Terminal))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
        // sharePct is the mode's part of its day-and-terminal total, to one decimal. For example,
        // card 300 out of a bucket of 400 gives 75.0. A zero bucket gives 0 and avoids dividing by
        // zero.
        var data = rows.Select(r => new Dictionary<string, object?>
        {
            ["date"] = r.Date, ["terminal"] = r.Terminal, ["mode"] = r.Mode,
            ["billCount"] = r.BillCount, ["amount"] = r.Amount,
            ["sharePct"] = bucketTotals[(r.Date, r.Terminal)] == 0 ? 0m
                : Math.Round(r.Amount / bucketTotals[(r.Date, r.Terminal)] * 100m, 1)
        }).ToList();
        return Results.Ok(new DataResult<List<Dictionary<string, object?>>>(data));
    }

    public static async Task<IResult> PosHourlyAsync(string date, string? terminal, Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Reports) is { } g) return g;
        if (!TryRequiredDate(date, out var businessDay)) return ApiErrors.Validation("date must be a YYYY-MM-DD date.");
        var terminalFilter = string.IsNullOrWhiteSpace(terminal) ? null : "%" + terminal.Trim() + "%";
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchFilter = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchFilter.Problem is { } branchProblem) return branchProblem;
        // Quantity is summed per document in a subquery. Joining doc_line directly would repeat
        // grand_total once per line and inflate the amount. Documents with no posted_at have no
        // hour and are left out.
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
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, Date = Iso(businessDay), Terminal = terminalFilter, branchFilter.BranchCodes }, cancellationToken: ct));
        return Results.Ok(new DataResult<List<Dictionary<string, object?>>>(ReportRows(rows)));
    }

    public static async Task<IResult> WpsRegisterAsync(string? period, string? branch, Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Payroll) is { } g) return g;
        var normalizedPeriod = string.IsNullOrWhiteSpace(period) ? null : period.Trim();
        // Only the length and the dash position are checked. Any other seven-character value
        // reaches the query and simply matches no run.
        if (normalizedPeriod is not null && (normalizedPeriod.Length != 7 || normalizedPeriod[4] != '-')) return ApiErrors.Validation("period must be YYYY-MM.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchFilter = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchFilter.Problem is { } branchProblem) return branchProblem;
        // fixed is basic plus housing plus transport from the payslip lines, with each missing key
        // counting as 0. Only payslips flagged wps_included appear.
        const string sql = """
            SELECT r.period AS "period", e.code AS "employeeCode", e.name AS "employeeName",
                   COALESCE(e.mohre_person_code, '') AS "molId", COALESCE(e.iban, '') AS "iban",
                   COALESCE((ps.lines->>'basic')::numeric, 0) + COALESCE((ps.lines->>'housing')::numeric, 0)
                     + COALESCE((ps.lines->>'transport')::numeric, 0) AS "fixed",
                   COALESCE((ps.lines->>'other')::numeric, 0) AS "variable",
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
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, Period = normalizedPeriod, branchFilter.BranchCodes }, cancellationToken: ct));
        return Results.Ok(new DataResult<List<Dictionary<string, object?>>>(ReportRows(rows)));
    }

    public static async Task<IResult> EmployeeAdvancesAsync(string? asOf, string? branch, Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Payroll) is { } g) return g;
        // The default asOf is the scope's local today, not the server's UTC date.
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchFilter = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchFilter.Problem is { } branchProblem) return branchProblem;
        // An advance counts as open while its balance is above 0.005, so rounding residue below
        // half a cent is treated as settled. recovered is issued minus balance, for example 1000
        // issued with 250 left gives 750. lastRecoveredOn is the latest approved or paid period
        // with a positive advanceRecovery line.
        const string sql = """
            SELECT e.code AS "employeeCode", e.name AS "employeeName",
                   ea.amount AS "issued", (ea.amount - ea.balance) AS "recovered", ea.balance AS "balance",
                   (SELECT MAX(r.period) FROM payroll_run r JOIN payslip ps ON ps.run_id = r.id
                    WHERE ps.employee_id = ea.employee_id AND r.status IN ('APPROVED', 'PAID')
                      AND NOT r.is_deleted AND NOT ps.is_deleted
                      AND COALESCE((ps.lines->>'advanceRecovery')::numeric, 0) > 0) AS "lastRecoveredOn",
                   COALESCE(b.code, '') AS "branchCode"
            FROM employee_advance ea
            JOIN employee e ON e.id = ea.employee_id AND NOT e.is_deleted
            LEFT JOIN branch b ON b.id = e.branch_id
            WHERE ea.company_id = @CompanyId AND NOT ea.is_deleted
              AND ea.advance_date <= @AsOf::date AND ea.balance > 0.005
              AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
            ORDER BY e.code, ea.advance_date
            """;
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, AsOf = Iso(asOfDate), branchFilter.BranchCodes }, cancellationToken: ct));
        return Results.Ok(new DataResult<List<Dictionary<string, object?>>>(ReportRows(rows)));
    }

    public static async Task<IResult> EmployeeExpiryAsync(string? asOf, string? days, string? branch, Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Payroll) is { } g) return g;
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // NumberStyles.None rejects signs and spaces, so a negative or malformed value falls back
        // to 60 days. A value of 0 limits the window to documents expiring on asOf itself.
        var windowDays = int.TryParse(days, NumberStyles.None, CultureInfo.InvariantCulture, out var selectedDays) ? selectedDays : 60;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchFilter = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchFilter.Problem is { } branchProblem) return branchProblem;
        // Each employee becomes one row per document type through the lateral VALUES list. The
        // window includes both ends, and daysLeft is a whole-day count that is never negative
        // here.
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
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, AsOf = Iso(asOfDate), Days = windowDays, branchFilter.BranchCodes }, cancellationToken: ct));
        return Results.Ok(new DataResult<List<Dictionary<string, object?>>>(ReportRows(rows)));
    }

    public static async Task<IResult> GratuityLiabilityAsync(string? asOf, string? branch, Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Payroll) is { } g) return g;
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchFilter = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchFilter.Problem is { } branchProblem) return branchProblem;
        // asOf is not used in this query. Service years and accrual are computed per row in C#
        // against asOfDate.
        const string sql = """
            SELECT e.code AS Code, e.name AS Name, e.joined_on AS JoinedOn, e.basic AS Basic,
                   COALESCE(b.code, '') AS BranchCode
            FROM employee e LEFT JOIN branch b ON b.id = e.branch_id
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.is_active AND e.joined_on IS NOT NULL
              AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
            ORDER BY e.code
            """;
        var rows = await conn.QueryAsync<(string Code, string Name, DateTime JoinedOn, decimal Basic, string BranchCode)>(
            new CommandDefinition(sql, new { CompanyId = companyId, branchFilter.BranchCodes }, cancellationToken: ct));
        var data = rows.Select(e => new Dictionary<string, object?>
        {
            ["employeeCode"] = e.Code, ["employeeName"] = e.Name, ["branchCode"] = e.BranchCode,
            ["joinedOn"] = Iso(DateOnly.FromDateTime(e.JoinedOn)),
            ["serviceYears"] = Math.Round(Domain.GratuityCalculator.ServiceYears(DateOnly.FromDateTime(e.JoinedOn), asOfDate), 2),
            ["basic"] = e.Basic,
            ["accrual"] = Domain.GratuityCalculator.Accrue(e.Basic, DateOnly.FromDateTime(e.JoinedOn), asOfDate)
        }).ToList();
        return Results.Ok(new DataResult<List<Dictionary<string, object?>>>(data));
    }

    /// <summary>
    /// Copies each Dapper dynamic row into a plain dictionary keyed by column alias, so the
    /// response keys are exactly the SQL aliases.
    /// </summary>
    private static List<Dictionary<string, object?>> ReportRows(IEnumerable<dynamic> rows)
    {
        var data = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            IDictionary<string, object?> dict = (IDictionary<string, object?>)row;
            data.Add(dict.ToDictionary(kv => kv.Key, kv => kv.Value));
        }
        return data;
    }

    /// <summary>
    /// Works out the branch codes a report may use. A null code list means no branch restriction,
    /// and an empty array matches no branch at all. When the user is limited, an explicit request
    /// must lie wholly inside the allowed set or the whole request is refused. With no request, the
    /// user's full allowed list is applied.
    /// </summary>
    private static async Task<(string[]? BranchCodes, IResult? Problem)> EffectiveBranchCodesAsync(NpgsqlConnection conn,
        Guid companyId, RequestScope scope, string? requestedBranch, CancellationToken ct)
    {
        var requested = CleanBranchCodes(requestedBranch is null ? null : [requestedBranch]);
        var allowed = await BranchCodesForUserAsync(conn, companyId, scope, ct);
        // A null allowed list means the user is not branch-limited, so the requested codes (or
        // null for every branch) pass through unchanged.
        if (allowed is null) return (requested, null);
        var allowedSet = allowed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (requested is null) return (allowed, null);
        // Codes are checked case-insensitively, so a request for "dxb" passes when "DXB" is
        // allowed.
        var denied = requested.Where(code => !allowedSet.Contains(code)).ToArray();
        if (denied.Length > 0)
            return (null, ApiErrors.Validation("branch filter contains branch(es) outside this user's scope: " + string.Join(", ", denied) + "."));
        return (requested, null);
    }

    /// <summary>
    /// Returns null when there is no user or the user sees all branches. It returns an empty array
    /// when the user has no branches. Otherwise it returns the codes of the user's active,
    /// non-deleted branches in this company.
    /// </summary>
    private static async Task<string[]?> BranchCodesForUserAsync(NpgsqlConnection conn, Guid companyId, RequestScope scope, CancellationToken ct)
    {
        var user = await scope.UserAsync(ct);
        if (user is null || user.EffectiveAllBranches) return null;
        // An empty array, not null, so the report SQL's ANY filter matches nothing instead of
        // being switched off.
        if (user.AllowedBranchIds.Count == 0) return [];
        const string sql = """
            SELECT code
            FROM branch
            WHERE company_id = @CompanyId
              AND id = ANY(@BranchIds)
              AND is_active
              AND NOT is_deleted
            ORDER BY code
            """;
        var codes = await conn.QueryAsync<string>(new CommandDefinition(sql, new { CompanyId = companyId, BranchIds = user.AllowedBranchIds.ToArray() }, cancellationToken: ct));
        // Blank codes are dropped so a whitespace-only code cannot match a branch row.
        return codes.Select(code => code.Trim()).Where(code => code.Length > 0).ToArray();
    }
}
