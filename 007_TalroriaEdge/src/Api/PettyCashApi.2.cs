/*
 * Serves petty-cash data for the caller's company: float balances with month-to-date voucher
 * figures, a history of till counts, till counts that post a variance journal, and employee
 * advances that are issued and settled against a control account. Each handler checks the feature
 * gate first, then resolves the company (and the user, for writes) from the request scope, then
 * opens its own pooled connection. Cash balances are not stored; they are summed from gl_entry
 * each time. Journals go through DocsApi.SubmitJournalForInternalAsync as EXP documents, with a
 * different prefix per operation. Count and issue rows are written after their journal posts,
 * while settle reserves the balance first and restores it if no journal results.
 */
using System.Security.Claims;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// Petty-cash HTTP endpoints: the float list/KPIs for the module landing, the till count
/// (count → compare → variance → adjust, one call), and employee advances (issue / settle / list).
/// All handlers are gated to the pro tier (<see cref="Feature.MultiDimension"/>, 402 PRO_REQUIRED below it).
/// </summary>
internal static class PettyCashApi
{
    /// <summary>
    /// Issue debits this account and settle credits it, so both sides of an advance meet in one GL
    /// account; changing the code in one place only would leave balances stranded.
    /// </summary>
    private const string EmployeeAdvanceAccount = "1460"; // employee advances control account

    /// <summary>
    /// Every field is nullable so missing values reach CashCountAsync and come back as its own
    /// validation messages; Date is passed to SQL as text and cast with ::date.
    /// </summary>
    public sealed record CashCountRequest(
        string? FloatCode = null, decimal? PhysicalAmount = null, string? Date = null, string? Notes = null);

    /// <summary>
    /// Dapper maps by the column aliases in CashCountAsync's query; SystemCash is the float
    /// account's GL debit-minus-credit total.
    /// </summary>
    private sealed record FloatRow
    {
        public Guid FloatId { get; init; }
        public string AccountCode { get; init; } = "";
        public Guid? CustodianId { get; init; }
        public decimal SystemCash { get; init; }
    }

    /// <summary>
    /// Runs two queries on one connection: one row per float, then one row of month-to-date KPIs;
    /// both are scoped by the company id from the request scope.
    /// </summary>
    public static async Task<IResult> FloatsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.MultiDimension) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // unreimbursed is imprest minus cash on hand, e.g. imprest 500 and GL cash 320 give 180;
        // it goes negative when cash exceeds the imprest. The last-count lateral orders by
        // row_version after count_date so two counts on the same day resolve to one row.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT f.code AS "code", f.name AS "name",
                   a.code AS "accountCode", a.name AS "accountName",
                   COALESCE(e.code, '') AS "custodianCode",
                   COALESCE(e.name, '') AS "custodian",
                   COALESCE(b.code, '') AS "branchCode",
                   COALESCE(b.name, '') AS "branchName",
                   f.imprest_amount AS "imprest",
                   f.replenish_threshold AS "replenishThreshold",
                   COALESCE(bal.cash, 0) AS "cashOnHand",
                   f.imprest_amount - COALESCE(bal.cash, 0) AS "unreimbursed",
                   lc.count_date::text AS "lastCountDate",
                   lc.variance AS "lastVariance",
                   f.is_active AS "isActive"
            FROM petty_cash_float f
            JOIN account a ON a.id = f.account_id
            LEFT JOIN employee e ON e.id = f.custodian_employee_id
            LEFT JOIN branch b ON b.id = f.branch_id
            LEFT JOIN LATERAL (
                SELECT COALESCE(SUM(g.debit - g.credit), 0) AS cash
                FROM gl_entry g
                WHERE g.account_id = f.account_id AND g.company_id = @CompanyId AND NOT g.is_deleted
            ) bal ON true
            LEFT JOIN LATERAL (
                SELECT c.count_date, c.variance
                FROM petty_cash_count c
                WHERE c.float_id = f.id AND NOT c.is_deleted
                ORDER BY c.count_date DESC, c.row_version DESC
                LIMIT 1
            ) lc ON true
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted
            ORDER BY f.code
            """, new { companyId }, cancellationToken: ct));

        // Landing KPIs: the input VAT on petty-cash vouchers and the period voucher count from
        // submitted PCV vouchers, and vouchers awaiting approval.
        var kpis = Rows(await conn.QueryAsync(new CommandDefinition(
            """
            SELECT
              COALESCE((SELECT SUM(v.vat) FROM vat_entry v JOIN doc d ON d.id = v.doc_id
                        WHERE d.company_id = @CompanyId AND v.direction = 'INPUT' AND NOT v.is_deleted AND NOT d.is_deleted
                          AND d.extra->>'source' = 'PCV' AND d.status IN ('SUBMITTED', 'AMENDED')
                          AND d.doc_date >= date_trunc('month', talroria_local_today())), 0) AS "inputVatPeriod",
              COALESCE((SELECT count(*) FROM doc d
                        WHERE d.company_id = @CompanyId AND d.extra->>'source' = 'PCV' AND NOT d.is_deleted
                          AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date >= date_trunc('month', talroria_local_today())), 0) AS "pcvVouchersPeriod",
              COALESCE((SELECT count(*) FROM doc d
                        WHERE d.company_id = @CompanyId AND d.extra->>'source' = 'PCV' AND NOT d.is_deleted
                          AND d.status = 'DRAFT'), 0) AS "awaitingApproval"
            """, new { companyId }, cancellationToken: ct))).FirstOrDefault()
            ?? new Dictionary<string, object?>();
        // The KPI SELECT has no FROM, so it always yields exactly one row; the empty-dictionary
        // fallback only keeps kpis from ever serialising as null.
        return Results.Ok(new
        {
            data = Rows(rows),
            kpis,
        });
    }

    /// <summary>
    /// Typeahead source for the cash-count form's &lt;datalist&gt;: the most recent physical
    /// counts (date desc), optionally narrowed to one float by <paramref name="floatCode"/> so
    /// the count form can pre-fill the suggested physical amount when a float is known.
    /// </summary>
    public static async Task<IResult> CountsAsync(
        string? floatCode, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        // Every handler returns the gate's result unchanged, so callers below the tier get no data
        // at all.
        if (ApiErrors.FeatureGate(ent, Feature.MultiDimension) is { } gate) return gate;
        // Blank input becomes null, which turns the SQL "@Code IS NULL" branch on and drops the
        // filter; otherwise " pc-01 " becomes "PC-01" to match UPPER(f.code).
        var code = string.IsNullOrWhiteSpace(floatCode) ? null : floatCode.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Newest first, capped at 200 rows; docNo is empty for counts that needed no adjustment
        // journal.
        var data = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT c.count_date::text AS "date", f.code AS "floatCode", f.name AS "floatName",
                   COALESCE(e.name, '') AS "custodian",
                   c.system_amount AS "system", c.physical_amount AS "physical", c.variance AS "variance",
                   COALESCE(d.doc_no, '') AS "docNo", COALESCE(c.notes, '') AS "notes"
            FROM petty_cash_count c
            JOIN petty_cash_float f ON f.id = c.float_id
            LEFT JOIN employee e ON e.id = c.counted_by
            LEFT JOIN doc d ON d.id = c.adjustment_doc_id
            WHERE c.company_id = @CompanyId AND NOT c.is_deleted
              AND (@Code IS NULL OR UPPER(f.code) = @Code)
            ORDER BY c.count_date DESC, c.row_version DESC
            LIMIT 200
            """, new { companyId, code }, cancellationToken: ct));
        // Rows copies Dapper's dynamic rows into plain dictionaries so the JSON keys are exactly
        // the SQL aliases.
        return Results.Ok(new { data = Rows(data) });
    }

    /// <summary>
    /// Till count in one call: validate, load the float and its GL cash, compare with the physical
    /// amount, post a 5910 journal only if they differ, then record the count row with any
    /// journal's id.
    /// </summary>
    public static async Task<IResult> CashCountAsync(
        CashCountRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.MultiDimension) is { } gate) return gate;
        // A null FloatCode stays null here and is rejected by the next check.
        var floatCode = req.FloatCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(floatCode)) return ApiErrors.Validation("floatCode is required.");
        // Zero is accepted as an empty till; negative or missing amounts are rejected before any
        // database access.
        if (req.PhysicalAmount is not { } physRaw || physRaw < 0)
            return ApiErrors.Validation("physicalAmount must be zero or positive.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The GL sum has no date filter, so the system figure is the balance across all undeleted
        // entries even when req.Date names an earlier day.
        var fl = await conn.QuerySingleOrDefaultAsync<FloatRow>(new CommandDefinition(
            """
            SELECT f.id AS FloatId, a.code AS AccountCode, f.custodian_employee_id AS CustodianId,
                   COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                             WHERE g.account_id = f.account_id AND g.company_id = @CompanyId AND NOT g.is_deleted), 0) AS SystemCash
            FROM petty_cash_float f JOIN account a ON a.id = f.account_id
            WHERE f.company_id = @CompanyId AND UPPER(f.code) = @Code AND NOT f.is_deleted
            """, new { companyId, Code = floatCode }, cancellationToken: ct));
        // The message echoes the caller's raw code rather than the normalised one.
        if (fl is null) return ApiErrors.Validation($"petty cash float '{req.FloatCode}' not found.");

        var system = MoneyMath.Round2(fl.SystemCash);
        var physical = MoneyMath.Round2(physRaw);
        // Both sides are rounded before subtracting, e.g. system 250.00 and counted 237.50 give
        // variance -12.50, which is reported as SHORT.
        var variance = MoneyMath.Round2(physical - system);
        Guid? adjDocId = null;
        string? docNo = null;

        // A zero variance posts nothing; adjDocId and docNo stay null and the response reports
        // adjusted = false.
        if (variance != 0)
        {
            // cash short & over (5910) is the home for petty-cash variances.
            var coAccount = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT code FROM account WHERE company_id = @CompanyId AND code = '5910' AND NOT is_deleted",
                new { companyId }, cancellationToken: ct));
            // The account is checked before posting so a variance never produces a journal against
            // a missing account.
            if (coAccount is null) return ApiErrors.Validation("account 5910 (Cash Short & Over) is missing; create it before recording a variance.");

            // Journal lines carry a positive amount; the sign of the variance only decides which
            // side each account takes.
            var amount = Math.Abs(variance);
            // Caller notes replace the generated narration entirely, and the same text is used on
            // both lines and the document.
            var narration = string.IsNullOrWhiteSpace(req.Notes)
                ? $"Petty cash count {floatCode}: system {system:0.00}, counted {physical:0.00}, variance {variance:0.00}"
                : req.Notes.Trim();
            // Lines move the GL cash to the counted figure: for variance -12.50, 5910 is debited
            // 12.50 and the float account credited 12.50, so GL cash falls from 250.00 to 237.50.
            List<DocSubmitLine> lines = variance > 0
                ? // over: DR float, CR 5910
                [
                    new(AccountCode: fl.AccountCode, Debit: amount, Credit: 0m, Narration: narration),
                    new(AccountCode: coAccount, Debit: 0m, Credit: amount, Narration: narration),
                ]
                : // short: DR 5910, CR float
                [
                    new(AccountCode: coAccount, Debit: amount, Credit: 0m, Narration: narration),
                    new(AccountCode: fl.AccountCode, Debit: 0m, Credit: amount, Narration: narration),
                ];
            // req.Date goes to the journal as given; the count row below applies its own fallback
            // to today.
            var submit = new DocSubmitRequest(Lines: lines, Date: req.Date, DocPrefix: "PCC", Narration: narration);
            // The call returns either a result or a ready-made error; an error is returned as is,
            // and no count row is written.
            var (result, fail) = await DocsApi.SubmitJournalForInternalAsync("EXP", submit, companyId, userId, db, posting, ct);
            if (fail is not null) return fail;
            // The null-forgiving operator relies on a null failure meaning a result is present.
            adjDocId = result!.DocId;
            docNo = result.DocNo;
        }

        // counted_by stores the float's custodian, not the caller; the caller goes into
        // updated_by, and a null date falls back to talroria_local_today().
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO petty_cash_count
              (company_id, float_id, count_date, system_amount, physical_amount, variance, adjustment_doc_id, counted_by, notes, updated_by)
            VALUES
              (@CompanyId, @FloatId, COALESCE(@Date::date, talroria_local_today()), @System, @Physical, @Variance, @AdjDocId, @CustodianId, @Notes, @UserId)
            """, new
        {
            companyId, fl.FloatId, req.Date, System = system, Physical = physical, Variance = variance,
            AdjDocId = adjDocId, CustodianId = fl.CustodianId,
            Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),
            UserId = userId,
        }, cancellationToken: ct));

        // The label follows the sign of the rounded variance: positive is OVER, negative is SHORT.
        return Results.Ok(new
        {
            floatCode, system, physical, variance,
            result = variance == 0 ? "BALANCED" : variance > 0 ? "OVER" : "SHORT",
            docNo, adjusted = adjDocId.HasValue,
        });
    }

    /// <summary>
    /// A null openOnly means false, which lists settled advances too.
    /// </summary>
    public static async Task<IResult> AdvancesAsync(
        bool? openOnly, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.MultiDimension) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Status comes from balance against amount, e.g. amount 300 with balance 120 is PARTIAL
        // and balance 0 is SETTLED; the inner join on employee drops advances whose employee is
        // deleted.
        var rows = (await conn.QueryAsync<PettyCashAdvanceDto>(new CommandDefinition(
            """
            SELECT pa.id AS Id,
                   f.code AS FloatCode, f.name AS FloatName,
                   e.code AS EmployeeCode, e.name AS EmployeeName,
                   to_char(pa.advance_date, 'YYYY-MM-DD') AS AdvanceDate,
                   pa.amount AS Amount, pa.balance AS Balance, pa.purpose AS Purpose,
                   d.doc_no AS DocNo,
                   CASE WHEN pa.balance <= 0 THEN 'SETTLED'
                        WHEN pa.balance < pa.amount THEN 'PARTIAL'
                        ELSE 'OUTSTANDING' END AS Status
            FROM petty_cash_advance pa
            JOIN petty_cash_float f ON f.id = pa.float_id
            JOIN employee e ON e.id = pa.employee_id AND NOT e.is_deleted
            LEFT JOIN doc d ON d.id = pa.issue_doc_id AND NOT d.is_deleted
            WHERE pa.company_id = @CompanyId AND NOT pa.is_deleted
              AND (@OpenOnly = false OR pa.balance > 0)
            ORDER BY pa.advance_date DESC, e.code
            LIMIT 300
            """, new { companyId, OpenOnly = openOnly ?? false }, cancellationToken: ct))).AsList();

        // Totals cover only the returned rows, so they follow the openOnly filter and the 300-row
        // cap rather than the whole ledger.
        var summary = new EmployeeAdvanceSummaryDto(
            Count: rows.Count,
            TotalIssued: rows.Sum(r => r.Amount),
            TotalOutstanding: rows.Sum(r => r.Balance));
        return Results.Ok(new PettyCashAdvanceListDto(summary, rows));
    }

    /// <summary>
    /// Issue an employee advance: balanced EXP journal Dr 1460 / Cr float, then an
    /// open <c>petty_cash_advance</c> subledger row.
    /// </summary>
    public static async Task<IResult> IssueAdvanceAsync(
        PettyCashAdvanceIssueRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        // All input checks come before any connection is opened, so a rejected request touches
        // nothing.
        if (ApiErrors.FeatureGate(ent, Feature.MultiDimension) is { } gate) return gate;
        var floatCode = req.FloatCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(floatCode)) return ApiErrors.Validation("floatCode is required.");
        var employeeCode = req.EmployeeCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(employeeCode)) return ApiErrors.Validation("employeeCode is required.");
        // The amount is rounded before the check so the check, the journal and the subledger row
        // all use the same two-decimal value.
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0m) return ApiErrors.Validation("amount must be greater than zero.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Reading into a nullable tuple makes a missing float come back as null instead of a
        // default tuple.
        var fl = await conn.QuerySingleOrDefaultAsync<(Guid Id, string AccountCode)?>(new CommandDefinition(
            """
            SELECT f.id, a.code
            FROM petty_cash_float f JOIN account a ON a.id = f.account_id
            WHERE f.company_id = @CompanyId AND UPPER(f.code) = @Code AND NOT f.is_deleted
            """, new { companyId, Code = floatCode }, cancellationToken: ct));
        if (fl is null) return ApiErrors.Validation($"petty cash float '{req.FloatCode}' not found.");

        // Inactive and deleted employees fail the same way, and the same message covers both
        // cases.
        var emp = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string Name)?>(new CommandDefinition(
            """
            SELECT id, code, name FROM employee
            WHERE company_id = @CompanyId AND UPPER(code) = @Code AND is_active AND NOT is_deleted
            """, new { companyId, Code = employeeCode }, cancellationToken: ct));
        if (emp is null) return ApiErrors.Validation($"employee '{req.EmployeeCode}' is not active.");

        // The purpose is appended after a dash only when given; without it the narration ends at
        // the employee name.
        var narration = $"Staff advance to {emp.Value.Code} {emp.Value.Name}"
                        + (string.IsNullOrWhiteSpace(req.Purpose) ? "" : $" — {req.Purpose.Trim()}");
        // Dr 1460 / Cr float account: the cash leaves the float and becomes a receivable from the
        // employee.
        var submit = new DocSubmitRequest(
            Lines:
            [
                new(AccountCode: EmployeeAdvanceAccount, Debit: amount, Credit: 0m, Narration: narration),
                new(AccountCode: fl.Value.AccountCode, Debit: 0m, Credit: amount, Narration: narration),
            ],
            Date: req.Date, DocPrefix: "PCA", Narration: narration);
        // If posting fails, no subledger row is created.
        var (result, fail) = await DocsApi.SubmitJournalForInternalAsync("EXP", submit, companyId, userId, db, posting, ct);
        if (fail is not null) return fail;

        // The balance starts equal to the amount, so the new advance lists as OUTSTANDING until a
        // settlement reduces it.
        var advanceId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO petty_cash_advance
              (company_id, float_id, employee_id, advance_date, amount, balance, purpose, issue_doc_id, updated_by)
            VALUES
              (@CompanyId, @FloatId, @EmployeeId, COALESCE(@Date::date, talroria_local_today()), @Amount, @Amount, @Purpose, @DocId, @UserId)
            RETURNING id
            """, new
        {
            companyId, FloatId = fl.Value.Id, EmployeeId = emp.Value.Id, req.Date, Amount = amount,
            Purpose = string.IsNullOrWhiteSpace(req.Purpose) ? null : req.Purpose.Trim(),
            DocId = result!.DocId, UserId = userId,
        }, cancellationToken: ct));
        // The response carries the new subledger id plus the journal's id and number.
        return Results.Ok(new PettyCashAdvanceIssueResult(advanceId, result.DocId, result.DocNo));
    }

    /// <summary>
    /// Settle (receipt/retire) an employee's advance: a balanced EXP journal Dr the actual expense
    /// accounts / Cr 1460, then the subledger per-advance balance reduces by the settled
    /// amount. A settlement total above the remaining balance is rejected.
    /// </summary>
    public static async Task<IResult> SettleAdvanceAsync(
        Guid id, PettyCashSettleRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        // Checks the gate and the line list before the advance is read.
        if (ApiErrors.FeatureGate(ent, Feature.MultiDimension) is { } gate) return gate;
        if (req.Lines is null || req.Lines.Count == 0) return ApiErrors.Validation("at least one settlement line is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The lookup is scoped by company as well as id, so another company's advance id returns
        // 404.
        var adv = await conn.QuerySingleOrDefaultAsync<(Guid Id, decimal Balance, string EmpName, string EmpCode)?>(new CommandDefinition(
            """
            SELECT pa.id, pa.balance, e.name, e.code
            FROM petty_cash_advance pa JOIN employee e ON e.id = pa.employee_id
            WHERE pa.id = @Id AND pa.company_id = @CompanyId AND NOT pa.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (adv is null) return ApiErrors.NotFound($"petty cash advance {id} not found.");
        // A zero or negative balance ends the call before any line is validated.
        if (adv.Value.Balance <= 0m) return ApiErrors.Validation("this advance is already fully settled.");

        // Nothing is written during the loop, so each early return leaves the ledger and the
        // advance untouched.
        var total = 0m;
        var jLines = new List<DocSubmitLine>();
        foreach (var l in req.Lines)
        {
            // Account codes are trimmed and uppercased; the loop only checks that they are not
            // blank.
            var lineAccount = l.AccountCode?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(lineAccount)) return ApiErrors.Validation("each settlement line needs an accountCode.");
            var amt = MoneyMath.Round2(l.Amount);
            if (amt <= 0m) return ApiErrors.Validation("each settlement line amount must be greater than zero.");
            total += amt;
            // The job center code is normalised before lookup, so the existence check and the
            // journal line use the same cleaned code.
            var jobCenterCode = NormalizeJobCenterCode(l.JobCenterCode);
            if (jobCenterCode is not null)
            {
                // The exact-match query compares against the cleaned code; a blank or
                // all-punctuation code skips this check and the line carries no job center.
                var jcExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    """
                    SELECT EXISTS (SELECT 1 FROM job_center
                                   WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted)
                    """, new { CompanyId = companyId, Code = jobCenterCode }, cancellationToken: ct));
                if (!jcExists) return ApiErrors.Validation($"jobCenterCode '{jobCenterCode}' is not an active job center.");
            }
            jLines.Add(new DocSubmitLine(AccountCode: lineAccount, Debit: amt, Credit: 0m,
                Narration: NullIfBlank(l.Narration), JobCenterCode: jobCenterCode));
        }
        // total is a sum of already rounded amounts, and it is rounded again before the
        // comparisons.
        total = MoneyMath.Round2(total);
        if (total > adv.Value.Balance)
            return ApiErrors.Validation($"settlement total {total:0.00} exceeds the advance's remaining balance {adv.Value.Balance:0.00}.");

        // The decrement is applied in SQL against the stored balance only while that balance still
        // covers the total, and the returned value is the balance after this settlement.
        var newBalance = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            """
            UPDATE petty_cash_advance
            SET balance = balance - @Total, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND balance >= @Total
            RETURNING balance
            """, new { Id = id, CompanyId = companyId, Total = total, UserId = userId }, cancellationToken: ct));
        // A null result means the conditional UPDATE matched no row because the stored balance no
        // longer covered the total when it ran.
        if (newBalance is null)
            return ApiErrors.Validation($"settlement total {total:0.00} exceeds the advance's remaining balance.");

        // Blank notes fall back to a generated narration naming the employee.
        var narration = NullIfBlank(req.Notes) ?? $"Settle advance — {adv.Value.EmpCode} {adv.Value.EmpName}";
        // One credit to 1460 equal to the debit total balances the journal, e.g. debits 80 + 30
        // give a credit of 110.
        jLines.Add(new DocSubmitLine(AccountCode: EmployeeAdvanceAccount, Debit: 0m, Credit: total,
            Narration: narration));
        // The advance id is passed as Partner, so the journal carries a reference to the advance
        // it settles.
        var submit = new DocSubmitRequest(Lines: jLines, Date: req.Date, DocPrefix: "PCA_SETTLE", Narration: narration, Partner: id.ToString());
        (DocSubmitResult? Result, IResult? Failure) submitted = default;
        // submitted starts as default, so if the call throws, its Result is still null when the
        // finally block runs.
        try
        {
            submitted = await DocsApi.SubmitJournalForInternalAsync("EXP", submit, companyId, userId, db, posting, ct);
        }
        finally
        {
            // Without a posted journal, whether refused or interrupted, the amount taken above is
            // given back to the advance.
            if (submitted.Result is null)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE petty_cash_advance SET balance = balance + @Total WHERE id = @Id AND company_id = @CompanyId",
                    new { Id = id, CompanyId = companyId, Total = total }, cancellationToken: CancellationToken.None));
        }
        // After the restore, a refused journal is returned unchanged to the caller.
        if (submitted.Failure is not null) return submitted.Failure;
        // Reaching here means the journal posted and the decrement stands.
        var result = submitted.Result!;

        // fullySettled is true when nothing remains, e.g. balance 120 settled with 120 leaves 0.
        return Results.Ok(new PettyCashSettleResult(
            id, result.DocId, result.DocNo, total, MoneyMath.Round2(newBalance.Value), newBalance.Value <= 0m));
    }

    /// <summary>
    /// Trims non-blank text and turns blank or whitespace-only text into null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Maps every character that is not a letter or digit to '-', trims dashes from the ends, and
    /// collapses runs of dashes, e.g. " ab_12 / x " becomes "AB-12---X" and then "AB-12-X".
    /// </summary>
    private static string? NormalizeJobCenterCode(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var clean = new string(s.Trim().ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-')
            .ToArray())
            .Trim('-');
        while (clean.Contains("--", StringComparison.Ordinal)) clean = clean.Replace("--", "-", StringComparison.Ordinal);
        // Input made only of punctuation ends up empty and is treated the same as no code.
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>
    /// The cast relies on each Dapper dynamic row exposing IDictionary&lt;string, object?&gt;, and
    /// the copy gives plain dictionaries for serialisation.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(IEnumerable<object> rows) =>
        rows.Select(r => ((IDictionary<string, object?>)r).ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
}
