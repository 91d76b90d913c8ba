/*
 * Records employee salary advances and takes monthly payroll runs through generate, approve and
 * pay, then builds a salary transfer file for a run. An advance starts with a balance equal to its
 * amount. Generating a run reads each active employee's pay and the advance recovery due for the
 * period, then rewrites the run's payslips. Approving reduces advance balances by the slip
 * deductions and sets the run to APPROVED; paying requires APPROVED and sets PAID, so the status
 * order is GENERATED, APPROVED, PAID. Each money movement first becomes a draft JV document,
 * committed on its own connection by PostJournalAsync and then handed to the posting engine.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Payroll API. Advances, approval and payment post through a draft JV document
/// plus posting engine submission.
/// </summary>
internal static class PayrollApi
{
    /// <summary>
    /// Ledger account codes for the JV lines. The advance account is debited when an advance is
    /// paid out and credited when approval recovers it. Salary expense and payable are used by
    /// approval and payment. Cash is used for CASH advances, and the bank code is the fallback when
    /// no bank account code is given.
    /// </summary>
    private const string EmployeeAdvanceAccount = "1460";
    private const string SalaryExpenseAccount = "6100";
    private const string SalaryPayableAccount = "2500";
    private const string CashAccount = "1000";
    private const string BankAccount = "1100";

    /// <summary>
    /// Returns at most 300 advances of the caller's company, newest advance date first and then by
    /// employee code. The summary is computed from the returned rows only, so with more than 300
    /// advances it covers just those rows.
    /// </summary>
    public static async Task<IResult> ListAdvancesAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every endpoint applies this same entitlement gate first and returns its result unchanged
        // when access is blocked.
        if (ApiErrors.FeatureGate(ent, Feature.TaxEngine) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The inner join leaves out advances whose employee is deleted. The left join keeps
        // advances whose document is missing or deleted, and those rows get a null DocNo.
        var rows = (await conn.QueryAsync<EmployeeAdvanceDto>(
            new CommandDefinition("""
                SELECT ea.id AS Id,
                       e.code AS EmployeeCode,
                       e.name AS EmployeeName,
                       to_char(ea.advance_date, 'YYYY-MM-DD') AS AdvanceDate,
                       ea.amount AS Amount,
                       ea.paid_via AS PaidVia,
                       ea.reason AS Reason,
                       ea.recovery_start AS RecoveryStart,
                       ea.monthly_recovery AS MonthlyRecovery,
                       ea.installments AS Installments,
                       ea.balance AS Balance,
                       d.doc_no AS DocNo
                FROM employee_advance ea
                JOIN employee e ON e.id = ea.employee_id AND NOT e.is_deleted
                LEFT JOIN doc d ON d.id = ea.doc_id AND NOT d.is_deleted
                WHERE ea.company_id = @CompanyId AND NOT ea.is_deleted
                ORDER BY ea.advance_date DESC, e.code
                LIMIT 300
                """, new { CompanyId = companyId }, cancellationToken: ct)))
            .AsList();

        // The summary holds total amount, total remaining balance and row count. For example,
        // amounts 1000 and 500 with balances 400 and 500 give 1500, 900 and 2.
        return Results.Ok(new EmployeeAdvanceListDto(
            new EmployeeAdvanceSummaryDto(
                rows.Sum(r => r.Amount),
                rows.Sum(r => r.Balance),
                rows.Count),
            rows));
    }

    /// <summary>
    /// Validates the request, posts a two-line JV that pays the advance out, and then stores the
    /// advance row with the JV's document id so it can be listed with its document number.
    /// </summary>
    public static async Task<IResult> PostAdvanceAsync(
        EmployeeAdvancePostRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TaxEngine) is { } blocked) return blocked;
        if (string.IsNullOrWhiteSpace(req.EmployeeCode))
            return ApiErrors.Validation("employeeCode is required.");

        // The positive-amount check is applied to the rounded value, which is the same value used
        // for the journal and the stored row.
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0)
            return ApiErrors.Validation("amount must be greater than zero.");

        var paidVia = NormalizePaidVia(req.PaidVia);
        if (paidVia is null)
            return ApiErrors.Validation("paidVia must be CASH or BANK.");

        // A malformed date returns the validation error at once. An absent or blank date defaults
        // to today's local date in invariant yyyy-MM-dd form.
        var (date, dateEx) = ParseOptionalDate(req.Date, "date");
        if (dateEx is not null) return dateEx;
        date ??= DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // A null recoveryStart is allowed and means recovery can begin in any period. A non-null
        // value that fails normalization is rejected, and that includes a whitespace-only string.
        var recoveryStart = NormalizePeriodOrNull(req.RecoveryStart);
        if (req.RecoveryStart is not null && recoveryStart is null)
            return ApiErrors.Validation("recoveryStart must be YYYY-MM.");
        if (req.Installments < 0)
            return ApiErrors.Validation("installments cannot be negative.");
        if (req.MonthlyRecovery < 0)
            return ApiErrors.Validation("monthlyRecovery cannot be negative.");

        // A zero monthly recovery is derived from the request. With installments it is the amount
        // divided by the installment count, so 1000 over 3 gives 333.33 after Round2. Without
        // installments it is the whole amount, which recovers the advance in one period.
        var monthlyRecovery = MoneyMath.Round2(req.MonthlyRecovery);
        if (monthlyRecovery == 0)
        {
            monthlyRecovery = req.Installments > 0
                ? MoneyMath.Round2(amount / req.Installments)
                : amount;
        }

        // Company and user are resolved only after all request checks pass, so invalid input fails
        // before any scope lookup.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var employee = await ResolveEmployeeAsync(conn, companyId, req.EmployeeCode, ct);
        if (employee.Error is not null) return employee.Error;

        // CASH credits the cash account. BANK resolves a GL code from the bank account code, and
        // because required is false, a blank code falls back to the BankAccount constant. The cast
        // to IResult? gives both branches of the conditional the same tuple type.
        var bankGl = paidVia == "CASH"
            ? (Code: CashAccount, Error: (IResult?)null)
            : await ResolveBankGlCodeAsync(conn, companyId, req.BankAccountCode, required: false, ct);
        if (bankGl.Error is not null) return bankGl.Error;

        // A balanced pair of lines: the advance account is debited and the cash or bank account is
        // credited with the same amount.
        var lines = new[]
        {
            JvLine(EmployeeAdvanceAccount, amount, 0, $"Employee advance {employee.Row!.Code}"),
            JvLine(bankGl.Code, 0, amount, $"Advance paid via {paidVia}")
        };
        // The journal is created and submitted before the advance row exists, and PostJournalAsync
        // uses its own connection and transaction. The returned document id is what links the two.
        var doc = await PostJournalAsync(db, posting, companyId, userId, date, lines,
            $"Employee advance {employee.Row.Code}", req.Reason, ct);

        // Amount is bound twice, so a new advance's balance equals its amount. RecoverAdvanceAsync
        // later lowers that balance during approval.
        var advId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO employee_advance
              (company_id, employee_id, advance_date, amount, paid_via, reason,
               recovery_start, monthly_recovery, installments, balance, doc_id, updated_by)
            VALUES
              (@CompanyId, @EmployeeId, @Date::date, @Amount, @PaidVia, @Reason,
               @RecoveryStart, @MonthlyRecovery, @Installments, @Amount, @DocId, @UserId)
            RETURNING id
            """, new
            {
                CompanyId = companyId,
                EmployeeId = employee.Row.Id,
                Date = date,
                Amount = amount,
                PaidVia = paidVia,
                Reason = NullIfBlank(req.Reason),
                RecoveryStart = recoveryStart,
                MonthlyRecovery = monthlyRecovery,
                req.Installments,
                DocId = doc.DocId,
                UserId = userId
            }, cancellationToken: ct));

        return Results.Ok(new EmployeeAdvancePostResult(advId, doc.DocId, doc.DocNo));
    }

    /// <summary>
    /// A period that is given but not YYYY-MM is rejected. With no period, LoadRunsAsync returns
    /// the latest 50 runs across all periods.
    /// </summary>
    public static async Task<IResult> ListRunsAsync(
        string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TaxEngine) is { } blocked) return blocked;
        var normalizedPeriod = NormalizePeriodOrNull(period);
        if (period is not null && normalizedPeriod is null)
            return ApiErrors.Validation("period must be YYYY-MM.");

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var runs = await LoadRunsAsync(conn, companyId, normalizedPeriod, ct);
        return Results.Ok(new PayrollRunListDto(runs));
    }

    /// <summary>
    /// Builds or rebuilds the run for a period and an optional branch inside one transaction. It
    /// locks any existing run, computes the slips, inserts or resets the run row, replaces its
    /// payslips and commits. It then reloads the run so the response has the same shape as
    /// ListRunsAsync.
    /// </summary>
    public static async Task<IResult> GenerateRunAsync(
        GeneratePayrollRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TaxEngine) is { } blocked) return blocked;
        var period = NormalizePeriodOrNull(req.Period);
        if (period is null)
            return ApiErrors.Validation("period must be YYYY-MM.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // A null branch id means a company-wide run over every active employee. A branch code that
        // is given but inactive or unknown is rejected. Returning here disposes the uncommitted
        // transaction, which rolls it back.
        var branchId = (Guid?)null;
        if (!string.IsNullOrWhiteSpace(req.BranchCode))
        {
            branchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM branch
                WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
                """, new { CompanyId = companyId, Code = NormalizeCode(req.BranchCode) }, transaction: tx, cancellationToken: ct));
            if (branchId is null)
                return ApiErrors.Validation($"branchCode '{req.BranchCode.Trim()}' is not active.");
        }

        // One run per company, period and branch. IS NOT DISTINCT FROM lets a null branch (a
        // company-wide run) match an existing null branch. FOR UPDATE holds an existing run until
        // commit, so an approval or payment of it cannot interleave with the rebuild, and the
        // status checked below is the one current once the lock is held.
        var existing = await conn.QuerySingleOrDefaultAsync<RunState>(new CommandDefinition("""
            SELECT id AS Id, status AS Status
            FROM payroll_run
            WHERE company_id = @CompanyId AND period = @Period AND branch_id IS NOT DISTINCT FROM @BranchId AND NOT is_deleted
            FOR UPDATE
            """, new { CompanyId = companyId, Period = period, BranchId = branchId }, transaction: tx, cancellationToken: ct));
        // Runs in GENERATED or any other status can be rebuilt. APPROVED and PAID runs cannot,
        // because approval has already posted a journal and reduced advance balances from their
        // payslips.
        if (existing?.Status is "APPROVED" or "PAID")
            return ApiErrors.Conflict("PAYROLL_STATUS", $"Payroll run {period} is {existing.Status}; it cannot be regenerated.");

        // Allowances are read from the employee's allowances JSON under the keys housing,
        // transport and other, and a missing key counts as 0. Ordering by code makes the payslips
        // go in employee-code order.
        var employees = (await conn.QueryAsync<EmployeePayRow>(new CommandDefinition("""
            SELECT id AS Id, code AS Code, name AS Name, mohre_person_code AS MohrePersonCode, iban AS Iban,
                   basic AS Basic,
                   COALESCE((allowances->>'housing')::numeric, 0) AS Housing,
                   COALESCE((allowances->>'transport')::numeric, 0) AS Transport,
                   COALESCE((allowances->>'other')::numeric, 0) AS Other
            FROM employee
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
              AND (@BranchId IS NULL OR branch_id = @BranchId)
            ORDER BY code
            """, new { CompanyId = companyId, BranchId = branchId }, transaction: tx, cancellationToken: ct))).AsList();
        // Returning here rolls back the transaction, which releases the lock on any existing run
        // and leaves that run and its slips unchanged.
        if (employees.Count == 0)
            return ApiErrors.Validation("no active employees found for this payroll run.");

        // For each employee, sums the recovery due this period across their advances that still
        // have a balance and whose recovery start is absent or not after the period. Both values
        // are YYYY-MM strings, so the string comparison follows month order. Each advance
        // contributes the lesser of its balance and its instalment. The instalment is
        // monthly_recovery if set, else amount divided by installments, else the whole balance.
        // Example: balance 200 with monthly 300 gives 200, and amount 800, balance 500,
        // installments 4 gives 200, for a total of 400. Balances are not changed here.
        var advanceRows = (await conn.QueryAsync<(Guid EmployeeId, decimal Recovery)>(new CommandDefinition("""
            SELECT employee_id AS EmployeeId,
                   SUM(LEAST(balance,
                       CASE
                         WHEN monthly_recovery > 0 THEN monthly_recovery
                         WHEN installments > 0 THEN amount / installments
                         ELSE balance
                       END)) AS Recovery
            FROM employee_advance
            WHERE company_id = @CompanyId AND balance > 0 AND NOT is_deleted
              AND (recovery_start IS NULL OR recovery_start <= @Period)
            GROUP BY employee_id
            """, new { CompanyId = companyId, Period = period }, transaction: tx, cancellationToken: ct))).ToDictionary(
                r => r.EmployeeId, r => MoneyMath.Round2(r.Recovery));

        // Gross is the sum of basic and the three allowances. The deduction is the due recovery
        // capped at gross, so recovery cannot exceed pay. Example: gross 3000 and recovery 3500
        // give deductions 3000, net 0, and WpsReady false.
        var slips = employees.Select(e =>
        {
            var gross = MoneyMath.Round2(e.Basic + e.Housing + e.Transport + e.Other);
            var deductions = Math.Min(gross, advanceRows.TryGetValue(e.Id, out var r) ? r : 0);
            var net = MoneyMath.Round2(gross - deductions);
            return new SlipDraft(e, gross, deductions, net, WpsReady(e, net));
        }).ToList();

        // Run totals are stored as JSON using the web defaults, giving the keys gross, deductions,
        // net and headcount. LoadRunsAsync reads the totals back by exactly those keys.
        var totalsJson = JsonSerializer.Serialize(new
        {
            gross = slips.Sum(s => s.Gross),
            deductions = slips.Sum(s => s.Deductions),
            net = slips.Sum(s => s.Net),
            headcount = slips.Count
        }, WebJson);

        // A new run is inserted as GENERATED. An existing run is reset to GENERATED and has all
        // its payslips deleted before reinsertion, so after regeneration it holds exactly the
        // currently active employees.
        Guid runId;
        if (existing is null)
        {
            runId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO payroll_run (company_id, branch_id, period, status, totals, updated_by)
                VALUES (@CompanyId, @BranchId, @Period, 'GENERATED', @Totals::jsonb, @UserId)
                RETURNING id
                """, new { CompanyId = companyId, BranchId = branchId, Period = period, Totals = totalsJson, UserId = userId }, transaction: tx, cancellationToken: ct));
        }
        else
        {
            runId = existing.Id;
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE payroll_run
                SET status = 'GENERATED', totals = @Totals::jsonb, updated_by = @UserId
                WHERE id = @RunId
                """, new { RunId = runId, Totals = totalsJson, UserId = userId }, transaction: tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM payslip WHERE run_id = @RunId", new { RunId = runId }, transaction: tx, cancellationToken: ct));
        }

        foreach (var s in slips)
        {
            // Each payslip keeps its pay components and its advance recovery as JSON, alongside
            // the gross, deductions and net columns.
            var linesJson = JsonSerializer.Serialize(new
            {
                basic = s.Employee.Basic,
                housing = s.Employee.Housing,
                transport = s.Employee.Transport,
                other = s.Employee.Other,
                advanceRecovery = s.Deductions
            }, WebJson);
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO payslip
                  (run_id, employee_id, gross, deductions, net, lines, wps_included, updated_by)
                VALUES
                  (@RunId, @EmployeeId, @Gross, @Deductions, @Net, @Lines::jsonb, @WpsIncluded, @UserId)
                """, new
            {
                RunId = runId,
                EmployeeId = s.Employee.Id,
                s.Gross,
                s.Deductions,
                s.Net,
                Lines = linesJson,
                s.WpsIncluded,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));
        }

        // The commit makes the run and its slips visible and releases the row lock taken on an
        // existing run.
        await tx.CommitAsync(ct);

        // Reads the result back on a new connection after commit through LoadRunsAsync, filtered
        // to this period, and then picks the run by id.
        await using var fresh = await db.OpenConnectionAsync(ct);
        var result = await LoadRunsAsync(fresh, companyId, period, ct);
        return Results.Ok(result.Single(r => r.Id == runId));
    }

    /// <summary>
    /// Approves a GENERATED run. Two connections are used: conn for reads, and txConn for the lock,
    /// the advance reductions and the status change, which all commit together.
    /// </summary>
    public static async Task<IResult> ApproveRunAsync(
        Guid id, PayrollActionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TaxEngine) is { } blocked) return blocked;
        var (date, dateEx) = ParseOptionalDate(req.Date, "date");
        if (dateEx is not null) return dateEx;
        date ??= DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var txConn = await db.OpenConnectionAsync(ct);
        await using var tx = await txConn.BeginTransactionAsync(ct);
        // The run row stays locked until commit, so requests for the same run are handled one at a time.
        await txConn.ExecuteAsync(new CommandDefinition(
            "SELECT 1 FROM payroll_run WHERE id = @RunId AND company_id = @CompanyId FOR UPDATE",
            new { RunId = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // Run state and slips are read on the connection that has no transaction. This happens
        // after the lock is taken, so a concurrent approval of the same run waits until this one
        // commits.
        var run = await LoadRunStateAsync(conn, companyId, id, ct);
        if (run is null)
            return ApiErrors.NotFound($"Payroll run {id} not found.");
        // An APPROVED or PAID run returns a conflict. Any other status that is not GENERATED
        // returns a validation error.
        if (run.Status is "APPROVED" or "PAID")
            return ApiErrors.Conflict("PAYROLL_STATUS", $"Payroll run is already {run.Status}.");
        if (run.Status != "GENERATED")
            return ApiErrors.Validation("payroll run must be GENERATED before approval.");

        var slips = await LoadSlipRowsAsync(conn, id, ct);
        if (slips.Count == 0)
            return ApiErrors.Validation("payroll run has no payslips.");

        // Totals are recomputed from the payslip rows rather than taken from the run's totals
        // JSON.
        var gross = MoneyMath.Round2(slips.Sum(s => s.Gross));
        var deductions = MoneyMath.Round2(slips.Sum(s => s.Deductions));
        var net = MoneyMath.Round2(slips.Sum(s => s.Net));

        // Gross is debited to salary expense and credited to payable and advance recovery. Since
        // each slip's net is gross minus deductions, the credits match the debit. Example: gross
        // 10000, deductions 1500 and net 8500. A zero credit line is left out, so a run whose pay
        // is fully recovered has no payable line.
        var lines = new List<object>
        {
            JvLine(SalaryExpenseAccount, gross, 0, $"Payroll {run.Period}")
        };
        if (net > 0)
            lines.Add(JvLine(SalaryPayableAccount, 0, net, $"Payroll payable {run.Period}"));
        if (deductions > 0)
            lines.Add(JvLine(EmployeeAdvanceAccount, 0, deductions, $"Employee advance recovery {run.Period}"));

        // The journal is created and submitted on its own connection before the advance balances
        // and run status change in the locked transaction.
        var doc = await PostJournalAsync(db, posting, companyId, userId, date, lines,
            $"Approve payroll {run.Period}", req.Notes, ct);

        // Only slips with deductions reduce advances, one employee at a time. The reductions use
        // tx, so they commit together with the APPROVED status.
        foreach (var s in slips.Where(s => s.Deductions > 0))
            await RecoverAdvanceAsync(txConn, tx, companyId, s.EmployeeId, s.Deductions, userId, ct);

        // The stored approval document id lets LoadRunsAsync show the approval document number.
        await txConn.ExecuteAsync(new CommandDefinition("""
            UPDATE payroll_run
            SET status = 'APPROVED',
                approved_by = @UserId,
                approved_at = now(),
                approval_doc_id = @DocId,
                updated_by = @UserId
            WHERE id = @RunId AND company_id = @CompanyId
            """, new { RunId = id, CompanyId = companyId, UserId = userId, DocId = doc.DocId }, transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        return Results.Ok(new PayrollActionResult(id, "APPROVED", doc.DocId, doc.DocNo));
    }

    /// <summary>
    /// Pays an APPROVED run. It uses the same lock-then-read pattern as approval and posts a
    /// journal that debits salary payable and credits a bank GL account with the run's total net.
    /// </summary>
    public static async Task<IResult> PayRunAsync(
        Guid id, PayrollActionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TaxEngine) is { } blocked) return blocked;
        var (date, dateEx) = ParseOptionalDate(req.Date, "date");
        if (dateEx is not null) return dateEx;
        date ??= DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var txConn = await db.OpenConnectionAsync(ct);
        await using var tx = await txConn.BeginTransactionAsync(ct);
        // The run row stays locked until commit, so requests for the same run are handled one at a time.
        await txConn.ExecuteAsync(new CommandDefinition(
            "SELECT 1 FROM payroll_run WHERE id = @RunId AND company_id = @CompanyId FOR UPDATE",
            new { RunId = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        var run = await LoadRunStateAsync(conn, companyId, id, ct);
        if (run is null)
            return ApiErrors.NotFound($"Payroll run {id} not found.");
        // A PAID run returns a conflict. Any other status that is not APPROVED returns a
        // validation error.
        if (run.Status == "PAID")
            return ApiErrors.Conflict("PAYROLL_STATUS", "Payroll run is already PAID.");
        if (run.Status != "APPROVED")
            return ApiErrors.Validation("payroll run must be APPROVED before payment.");

        // Net is summed from the current payslips, and a run with no slips or zero net is
        // rejected.
        var slips = await LoadSlipRowsAsync(conn, id, ct);
        var net = MoneyMath.Round2(slips.Sum(s => s.Net));
        if (net <= 0)
            return ApiErrors.Validation("payroll net amount must be greater than zero.");

        // Payment always goes through a bank GL code. A blank code falls back to the BankAccount
        // constant, while an unknown code is rejected.
        var bankGl = await ResolveBankGlCodeAsync(conn, companyId, req.BankAccountCode, required: false, ct);
        if (bankGl.Error is not null) return bankGl.Error;

        var doc = await PostJournalAsync(db, posting, companyId, userId, date, new[]
        {
            JvLine(SalaryPayableAccount, net, 0, $"Payroll paid {run.Period}"),
            JvLine(bankGl.Code, 0, net, $"Payroll bank payment {run.Period}")
        }, $"Pay payroll {run.Period}", req.Notes, ct);

        await txConn.ExecuteAsync(new CommandDefinition("""
            UPDATE payroll_run
            SET status = 'PAID',
                payment_doc_id = @DocId,
                paid_by = @UserId,
                paid_at = now(),
                updated_by = @UserId
            WHERE id = @RunId AND company_id = @CompanyId
            """, new { RunId = id, CompanyId = companyId, UserId = userId, DocId = doc.DocId }, transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        return Results.Ok(new PayrollActionResult(id, "PAID", doc.DocId, doc.DocNo));
    }

    /// <summary>
    /// Builds the salary transfer file text for a run in any status. It only reads data and changes
    /// nothing.
    /// </summary>
    public static async Task<IResult> WpsAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TaxEngine) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var run = await LoadRunStateAsync(conn, companyId, id, ct);
        if (run is null)
            return ApiErrors.NotFound($"Payroll run {id} not found.");

        // A slip is included when it was flagged at generation, has positive net, and the
        // employee's current person code and IBAN are not blank. These fields are rechecked
        // because employee data read now can differ from what it was at generation.
        var payrollRun = (await LoadRunsAsync(conn, companyId, run.Period, ct)).Single(r => r.Id == id);
        var includedSlips = payrollRun.Payslips
            .Where(s => s.WpsIncluded && s.Net > 0 &&
                        !string.IsNullOrWhiteSpace(s.MohrePersonCode) &&
                        !string.IsNullOrWhiteSpace(s.Iban))
            .ToList();

        // The company code read here is written into the header line.
        var companyCode = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT code FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));

        // The period end is the first day of the next month minus one day, which gives the correct
        // last day for months of any length. Its Day value is written as the day count on each
        // slip line.
        var start = DateOnly.ParseExact($"{run.Period}-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var end = start.AddMonths(1).AddDays(-1);
        var totalNet = includedSlips.Sum(s => s.Net);
        // The header line is the literal SCR followed by the company code, the period, the UTC
        // creation timestamp, the included slip count, the total net to two decimals, and AED.
        // Invariant formatting keeps the decimal separator a dot whatever the server culture.
        var lines = new List<string>
        {
            FormattableString.Invariant($"SCR,{companyCode},{run.Period},{DateTime.UtcNow:yyyyMMddHHmmss},{includedSlips.Count},{totalNet:0.00},AED")
        };
        // One EDR line per included slip, carrying the person code, IBAN, period start and end,
        // day count, net pay and two zero amounts.
        lines.AddRange(includedSlips.Select(s =>
            FormattableString.Invariant($"EDR,{s.MohrePersonCode},{s.Iban},{start:yyyy-MM-dd},{end:yyyy-MM-dd},{end.Day},{s.Net:0.00},0.00,0.00")));

        // A fixed list of text describing the gaps in the file. HasCompleteFile is derived from
        // whether this list is empty.
        var warnings = new List<string>
        {
            "Employer MOL/MOHRE establishment ID — the file currently sends this company's internal code instead",
            "Employer bank routing code — not captured anywhere in Talroria",
            "Fixed and variable salary split — the whole net pay is sent as a single amount",
            "Employee labour card number — not captured anywhere in Talroria",
            "Days on payroll — the file sends the number of days in the month, not days actually worked"
        };

        // Lines are joined with CRLF and end with a trailing CRLF. The file name is built from the
        // period.
        return Results.Ok(new WpsExportDto(
            id,
            run.Period,
            $"WPS-{run.Period}.sif",
            includedSlips.Count,
            totalNet,
            string.Join("\r\n", lines) + "\r\n",
            includedSlips,
            warnings,
            HasCompleteFile: warnings.Count == 0));
    }

    /// <summary>
    /// Runs two queries. The first gets up to 50 runs, newest period first and optionally filtered
    /// to one period. The second gets all their payslips at once through ANY over the run ids.
    /// Slips are grouped in memory, and a run with no slips gets an empty list. Totals missing from
    /// the JSON read as 0.
    /// </summary>
    private static async Task<List<PayrollRunDto>> LoadRunsAsync(
        NpgsqlConnection conn, Guid companyId, string? period, CancellationToken ct)
    {
        var runs = await conn.QueryAsync<RunListRow>(new CommandDefinition("""
            SELECT r.id AS Id,
                   r.period AS Period,
                   r.status AS Status,
                   COALESCE((r.totals->>'gross')::numeric, 0) AS Gross,
                   COALESCE((r.totals->>'deductions')::numeric, 0) AS Deductions,
                   COALESCE((r.totals->>'net')::numeric, 0) AS Net,
                   COALESCE((r.totals->>'headcount')::int, 0) AS Headcount,
                   r.approval_doc_id AS ApprovalDocId,
                   ad.doc_no AS ApprovalDocNo,
                   r.payment_doc_id AS PaymentDocId,
                   pd.doc_no AS PaymentDocNo
            FROM payroll_run r
            LEFT JOIN doc ad ON ad.id = r.approval_doc_id
            LEFT JOIN doc pd ON pd.id = r.payment_doc_id
            WHERE r.company_id = @CompanyId AND NOT r.is_deleted
              AND (@Period IS NULL OR r.period = @Period)
            ORDER BY r.period DESC, r.updated_at DESC
            LIMIT 50
            """, new { CompanyId = companyId, Period = period }, cancellationToken: ct));

        var runList = runs.AsList();
        // Returning early skips the payslip query when no runs match, so that query never receives
        // an empty id array.
        if (runList.Count == 0) return new List<PayrollRunDto>();

        // The inner join leaves out payslips of deleted employees, so a run's listed slips can be
        // fewer than its stored headcount.
        var slips = (await conn.QueryAsync<PayslipListRow>(new CommandDefinition("""
            SELECT p.id AS Id,
                   p.run_id AS RunId,
                   e.code AS EmployeeCode,
                   e.name AS EmployeeName,
                   p.gross AS Gross,
                   p.deductions AS Deductions,
                   p.net AS Net,
                   p.wps_included AS WpsIncluded,
                   e.mohre_person_code AS MohrePersonCode,
                   e.iban AS Iban
            FROM payslip p
            JOIN employee e ON e.id = p.employee_id AND NOT e.is_deleted
            WHERE p.run_id = ANY(@RunIds) AND NOT p.is_deleted
            ORDER BY e.code
            """, new { RunIds = runList.Select(r => r.Id).ToArray() }, cancellationToken: ct))).AsList();

        var byRun = slips.GroupBy(s => s.RunId).ToDictionary(g => g.Key, g => g
            .Select(s => new PayslipDto(s.Id, s.EmployeeCode, s.EmployeeName, s.Gross, s.Deductions,
                s.Net, s.WpsIncluded, s.MohrePersonCode, s.Iban))
            .ToList());

        return runList.Select(r => new PayrollRunDto(
            r.Id,
            r.Period,
            r.Status,
            r.Gross,
            r.Deductions,
            r.Net,
            r.Headcount,
            r.ApprovalDocId,
            r.ApprovalDocNo,
            r.PaymentDocId,
            r.PaymentDocNo,
            byRun.TryGetValue(r.Id, out var ps) ? ps : new List<PayslipDto>())).ToList();
    }

    /// <summary>
    /// Returns null when the id is deleted or belongs to another company. The company filter keeps
    /// every caller scoped to the current company.
    /// </summary>
    private static async Task<RunState?> LoadRunStateAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<RunState>(new CommandDefinition("""
            SELECT id AS Id, period AS Period, status AS Status
            FROM payroll_run
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Reads the payslips used for approval and payment totals. Ordering by id gives approval a
    /// stable order in which to recover advances.
    /// </summary>
    private static async Task<List<PayslipRow>> LoadSlipRowsAsync(
        NpgsqlConnection conn, Guid runId, CancellationToken ct)
        => (await conn.QueryAsync<PayslipRow>(new CommandDefinition("""
            SELECT p.id AS Id, p.employee_id AS EmployeeId, p.gross AS Gross,
                   p.deductions AS Deductions, p.net AS Net
            FROM payslip p
            WHERE p.run_id = @RunId AND NOT p.is_deleted
            ORDER BY p.id
            """, new { RunId = runId }, cancellationToken: ct))).AsList();

    /// <summary>
    /// Takes a slip's deduction and lowers this employee's advance balances with the caller's
    /// connection and transaction. The reductions therefore commit or roll back together with the
    /// run status.
    /// </summary>
    private static async Task RecoverAdvanceAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid employeeId, decimal amount,
        Guid userId, CancellationToken ct)
    {
        // Rows are locked and consumed by recovery start (advances without one first), then advance
        // date and row_version, so advances already due are reduced before ones not yet due and one
        // recovery amount is spread across several advances in a stable order.
        var rows = (await conn.QueryAsync<(Guid Id, decimal Balance)>(new CommandDefinition("""
            SELECT id AS Id, balance AS Balance
            FROM employee_advance
            WHERE company_id = @CompanyId AND employee_id = @EmployeeId AND balance > 0 AND NOT is_deleted
            ORDER BY recovery_start NULLS FIRST, advance_date, row_version
            FOR UPDATE
            """, new { CompanyId = companyId, EmployeeId = employeeId }, transaction: tx, cancellationToken: ct))).AsList();

        // Consumes balances in order. Example: an amount of 500 against balances 300 and 400
        // leaves 0 and 200. Any amount beyond the employee's total balance is not stored anywhere.
        var remaining = amount;
        foreach (var row in rows)
        {
            if (remaining <= 0) break;
            var take = Math.Min(row.Balance, remaining);
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE employee_advance
                SET balance = balance - @Take, updated_by = @UserId
                WHERE id = @Id
                """, new { Id = row.Id, Take = take, UserId = userId }, transaction: tx, cancellationToken: ct));
            remaining -= take;
        }
    }

    /// <summary>
    /// Inserts a draft JV document and commits it on its own connection before submitting it. The
    /// posting engine receives only the document id, so it has to be able to read a committed row.
    /// The lines are stored under a lines key in the extra JSON. The caller's notes are used,
    /// falling back to the narration. The SubmitResult from the engine supplies the document id and
    /// number that callers return.
    /// </summary>
    private static async Task<SubmitResult> PostJournalAsync(
        NpgsqlDataSource db, IPostingEngine posting, Guid companyId, Guid userId, string date,
        IEnumerable<object> lines, string narration, string? notes, CancellationToken ct)
    {
        var extra = JsonSerializer.Serialize(new { lines }, WebJson);
        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // The document goes to the company's first active branch by code, or to no branch when
            // the company has none.
            var branchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM branch
                WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
                ORDER BY code LIMIT 1
                """, new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));

            var currency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            // The base currency is trimmed and upper-cased, and AED is used when it is blank or
            // not three characters. For example, " usd " becomes USD, while a four-letter value
            // falls back to AED.
            currency = string.IsNullOrWhiteSpace(currency) ? "AED" : currency.Trim().ToUpperInvariant();
            if (currency.Length != 3) currency = "AED";

            // The DRAFT prefix with a fresh GUID gives each draft a unique placeholder number. The
            // fx rate is 1 because the document is in base currency.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status,
                   currency, fx_rate, extra, notes, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT',
                   @Currency, 1, @Extra::jsonb, @Notes, @UserId)
                RETURNING id
                """, new
                {
                    CompanyId = companyId,
                    BranchId = branchId,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}",
                    DocDate = date,
                    Currency = currency,
                    Extra = extra,
                    Notes = NullIfBlank(notes) ?? narration,
                    UserId = userId
                }, transaction: tx, cancellationToken: ct));

            await tx.CommitAsync(ct);
        }

        return await posting.SubmitAsync(docId, userId, ct);
    }

    /// <summary>
    /// Builds one journal line as an anonymous object that serializes to account, debit, credit and
    /// narration. Every caller here sets exactly one of debit and credit to a non-zero value.
    /// </summary>
    private static object JvLine(string accountCode, decimal debit, decimal credit, string narration)
        => new
        {
            account = accountCode,
            debit,
            credit,
            narration
        };

    /// <summary>
    /// Looks up an active employee by normalized code. It returns either the row or a validation
    /// error, never both, and the error message echoes the trimmed code as the caller sent it.
    /// </summary>
    private static async Task<(EmployeeRow? Row, IResult? Error)> ResolveEmployeeAsync(
        NpgsqlConnection conn, Guid companyId, string code, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<EmployeeRow>(new CommandDefinition("""
            SELECT id AS Id, code AS Code, name AS Name
            FROM employee
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct));
        return row is null
            ? (null, ApiErrors.Validation($"employeeCode '{code.Trim()}' is not active."))
            : (row, null);
    }

    /// <summary>
    /// A blank code either fails or falls back to the BankAccount constant, depending on required.
    /// Otherwise it finds the active bank account by code and returns its GL account code. An
    /// unknown bank account, or a GL account that is missing or deleted, yields null and a
    /// validation error.
    /// </summary>
    private static async Task<(string Code, IResult? Error)> ResolveBankGlCodeAsync(
        NpgsqlConnection conn, Guid companyId, string? bankAccountCode, bool required, CancellationToken ct)
    {
        var code = string.IsNullOrWhiteSpace(bankAccountCode) ? null : NormalizeCode(bankAccountCode);
        if (code is null)
            return required ? (null!, ApiErrors.Validation("bankAccountCode is required."))
                            : (BankAccount, null);

        var gl = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT a.code
            FROM bank_account b
            LEFT JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id AND NOT a.is_deleted
            WHERE b.company_id = @CompanyId AND b.code = @Code AND b.is_active AND NOT b.is_deleted
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        return gl is null
            ? (null!, ApiErrors.Validation($"bankAccountCode '{code}' needs an active GL account."))
            : (gl, null);
    }

    /// <summary>
    /// Sets the payslip's WPS flag at generation, using the same rule that WpsAsync applies again
    /// at export.
    /// </summary>
    private static bool WpsReady(EmployeePayRow e, decimal net)
        => net > 0 && !string.IsNullOrWhiteSpace(e.MohrePersonCode) && !string.IsNullOrWhiteSpace(e.Iban);

    /// <summary>
    /// A blank value defaults to CASH, and other values are trimmed and upper-cased. For example, "
    /// bank " becomes BANK and "cheque" becomes null.
    /// </summary>
    private static string? NormalizePaidVia(string? value)
    {
        var v = string.IsNullOrWhiteSpace(value) ? "CASH" : value.Trim().ToUpperInvariant();
        return v is "CASH" or "BANK" ? v : null;
    }

    /// <summary>
    /// Codes are matched in trimmed upper case. Callers pass only non-blank values, since a null
    /// would throw on Trim.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();

    /// <summary>
    /// Shared web serializer options that produce camelCase property names for all stored and
    /// returned JSON here.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Appends -01 and parses strictly, so text, a month of 13, or extra characters return null. A
    /// valid value is re-formatted as a four-digit year and two-digit month, which keeps the string
    /// comparisons in SQL in month order.
    /// </summary>
    private static string? NormalizePeriodOrNull(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateOnly.TryParseExact(value.Trim() + "-01", "yyyy-MM-dd",
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Returns no value and no error for a blank input, so callers can apply their default. A
    /// malformed date returns an error naming the field, and a valid one is re-formatted to
    /// yyyy-MM-dd.
    /// </summary>
    private static (string? Value, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        return DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd",
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? (d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null)
            : (null, ApiErrors.Validation($"{field} must be YYYY-MM-DD."));
    }

    /// <summary>
    /// Turns blank reason and notes into null and trims the rest before they are stored.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// One computed payslip held in memory between the employee query and the payslip insert.
    /// </summary>
    private sealed record SlipDraft(
        EmployeePayRow Employee,
        decimal Gross,
        decimal Deductions,
        decimal Net,
        bool WpsIncluded);

    private sealed class EmployeeRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
    }

    /// <summary>
    /// Pay data for one employee in a run. An allowance is 0 when its JSON key is missing.
    /// </summary>
    private sealed class EmployeePayRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string? MohrePersonCode { get; init; }
        public string? Iban { get; init; }
        public decimal Basic { get; init; }
        public decimal Housing { get; init; }
        public decimal Transport { get; init; }
        public decimal Other { get; init; }
    }

    /// <summary>
    /// Holds a run's id, period and status. The lock query in GenerateRunAsync selects no period,
    /// so there Period stays empty.
    /// </summary>
    private sealed class RunState
    {
        public Guid Id { get; init; }
        public string Period { get; init; } = "";
        public string Status { get; init; } = "";
    }

    /// <summary>
    /// One run row for listing, with totals unpacked from the JSON and document numbers from the
    /// two left joins.
    /// </summary>
    private sealed class RunListRow
    {
        public Guid Id { get; init; }
        public string Period { get; init; } = "";
        public string Status { get; init; } = "";
        public decimal Gross { get; init; }
        public decimal Deductions { get; init; }
        public decimal Net { get; init; }
        public int Headcount { get; init; }
        public Guid? ApprovalDocId { get; init; }
        public string? ApprovalDocNo { get; init; }
        public Guid? PaymentDocId { get; init; }
        public string? PaymentDocNo { get; init; }
    }

    /// <summary>
    /// The minimal payslip data that approval and payment need for their totals and advance
    /// recovery.
    /// </summary>
    private sealed class PayslipRow
    {
        public Guid Id { get; init; }
        public Guid EmployeeId { get; init; }
        public decimal Gross { get; init; }
        public decimal Deductions { get; init; }
        public decimal Net { get; init; }
    }

    /// <summary>
    /// A payslip joined with the employee fields needed for listing and for the WPS filter.
    /// </summary>
    private sealed class PayslipListRow
    {
        public Guid Id { get; init; }
        public Guid RunId { get; init; }
        public string EmployeeCode { get; init; } = "";
        public string EmployeeName { get; init; } = "";
        public decimal Gross { get; init; }
        public decimal Deductions { get; init; }
        public decimal Net { get; init; }
        public bool WpsIncluded { get; init; }
        public string? MohrePersonCode { get; init; }
        public string? Iban { get; init; }
    }
}
