/*
 * Exposes the payroll HTTP handlers: recording employee advances and loans, generating per-period
 * payslip runs, moving a run from GENERATED to APPROVED to PAID, and building a WPS salary file.
 * Every handler first passes the Payroll feature gate, then takes the company from the request
 * scope, and every query is filtered by that company. Every journal goes through PostJournalAsync,
 * which stores a draft JV document on its own connection and hands its id to the posting engine;
 * the run and advance tables are written only after that. Approve and pay each take a per-run
 * ActionLock so that two actions on the same run cannot overlap. Approval also draws down open
 * advances through RecoverAdvanceAsync.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Holds no instance state: each handler receives its dependencies as parameters, so the only
/// shared state is the constants and serializer options below.
/// </summary>
internal static class PayrollApi
{
    /// <summary>
    /// These are fixed GL account codes. Advances are debited to EmployeeAdvanceAccount, advance
    /// payments credit CashAccount or a bank GL, and paying a run debits SalaryPayableAccount.
    /// </summary>
    private const string EmployeeAdvanceAccount = "1460";
    private const string SalaryExpenseAccount = "6100";
    private const string SalaryPayableAccount = "2500";
    private const string CashAccount = "1000";
    /// <summary>
    /// This is the credit account when a BANK payment or a payroll payment names no bank account
    /// code; see ResolveBankGlCodeAsync.
    /// </summary>
    private const string BankAccount = "1100";
    /// <summary>
    /// Web defaults give camelCase names, so the totals JSON written by GenerateRunAsync has the
    /// keys gross, deductions, net and headcount, which LoadRunsAsync reads back by exactly those
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public static async Task<IResult> ListAdvancesAsync(
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // A non-null result is the error response for a company without the Payroll feature and is
        // returned as is; null means the handler continues.
        var gate = ApiErrors.FeatureGate(ent, Feature.Payroll);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Returns at most 300 advances, newest date first, then by employee code. The inner join
        // drops advances whose employee is deleted, while a missing or deleted journal doc only
        // leaves DocNo null.
        var rows = (await conn.QueryAsync<EmployeeAdvanceDto>(
            new CommandDefinition(
                """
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
                       d.doc_no AS DocNo,
                       ea.kind AS Kind,
                       ea.paused_until AS PausedUntil,
                       ea.employee_id::text AS EmployeeId
                FROM employee_advance ea
                JOIN employee e ON e.id = ea.employee_id AND NOT e.is_deleted
                LEFT JOIN doc d ON d.id = ea.doc_id AND NOT d.is_deleted
                WHERE ea.company_id = @CompanyId AND NOT ea.is_deleted
                ORDER BY ea.advance_date DESC, e.code
                LIMIT 300
                """,
                new { CompanyId = companyId },
                cancellationToken: ct))).AsList();

        // The summary totals are summed over the rows returned, so when there are more than 300
        // advances they cover only the latest 300.
        return Results.Ok(new EmployeeAdvanceListDto(
            new EmployeeAdvanceSummaryDto(
                rows.Sum(r => r.Amount),
                rows.Sum(r => r.Balance),
                rows.Count),
            rows));
    }

    public static async Task<IResult> PostAdvanceAsync(
        EmployeeAdvancePostRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Payroll);
        if (gate is not null) return gate;

        // All input checks run before any database work, so a rejected request opens no connection
        // and posts nothing.
        if (string.IsNullOrWhiteSpace(req.EmployeeCode))
            return ApiErrors.Validation("employeeCode is required.");
        // The amount is rounded before the positive check, so a value that rounds to zero is
        // rejected as well.
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0) return ApiErrors.Validation("amount must be greater than zero.");
        // A blank paidVia defaults to CASH. Any value that is not CASH or BANK after trimming and
        // upper-casing comes back null and is rejected.
        var paidVia = NormalizePaidVia(req.PaidVia);
        if (paidVia is null) return ApiErrors.Validation("paidVia must be CASH or BANK.");
        var (date, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;
        // When no date is supplied, the server's local current date is used, formatted invariantly
        // as yyyy-MM-dd.
        date ??= DateTime.Today.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        var normalizedRecoveryStart = NormalizePeriodOrNull(req.RecoveryStart);
        // A recoveryStart that is supplied but cannot be parsed is an error. A null one stores a
        // null recovery_start, which RecoverAdvanceAsync treats as recoverable in any period.
        if (req.RecoveryStart is not null && normalizedRecoveryStart is null)
            return ApiErrors.Validation("recoveryStart must be YYYY-MM.");
        if (req.Installments < 0) return ApiErrors.Validation("installments cannot be negative.");
        if (req.MonthlyRecovery < 0) return ApiErrors.Validation("monthlyRecovery cannot be negative.");
        var monthlyRecovery = MoneyMath.Round2(req.MonthlyRecovery);
        // A zero monthly recovery is derived from the amount. With positive installments it is the
        // amount divided by the installments, so 1200 over 4 gives 300; with zero installments it
        // is the whole amount.
        if (monthlyRecovery == 0) monthlyRecovery = req.Installments > 0
            ? MoneyMath.Round2(amount / req.Installments) : amount;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The lookup uses the trimmed, upper-cased code and matches only active, non-deleted
        // employees.
        var employee = await ResolveEmployeeAsync(conn, companyId, req.EmployeeCode, ct);
        if (employee.Error is not null) return employee.Error;

        string creditAccount;
        // CASH credits the fixed cash account. BANK resolves an optional bank account code to its
        // GL code, or uses BankAccount when no code is given.
        if (paidVia == "CASH")
        {
            creditAccount = CashAccount;
        }
        else
        {
            var (code, bankError) = await ResolveBankGlCodeAsync(
                conn, companyId, req.BankAccountCode, required: false, ct);
            if (bankError is not null) return bankError;
            // code is non-null here because ResolveBankGlCodeAsync returns either a GL code or an
            // error, and the error case has already returned.
            creditAccount = code!;
        }

        // The journal is submitted first, on its own connection, so that its DocId can be stored
        // on the advance row below.
        var doc = await PostJournalAsync(
            db,
            posting,
            companyId,
            userId,
            date,
            [
                JvLine(EmployeeAdvanceAccount, amount, 0m, $"Employee advance {employee.Row!.Code}"),
                JvLine(creditAccount, 0m, amount, $"Advance paid via {paidVia}")
            ],
            $"Employee advance {employee.Row.Code}",
            req.Reason,
            ct);

        // The balance starts equal to the amount and is reduced later by payroll recoveries. Kind
        // is stored as LOAN only for a case-insensitive LOAN; any other value, including null, is
        // stored as ADVANCE.
        var advanceId = await conn.ExecuteScalarAsync<Guid>(
            new CommandDefinition(
                """
                INSERT INTO employee_advance
                  (company_id, employee_id, advance_date, amount, paid_via, reason,
                   recovery_start, monthly_recovery, installments, balance, doc_id, kind, updated_by)
                VALUES
                  (@CompanyId, @EmployeeId, @Date::date, @Amount, @PaidVia, @Reason,
                   @RecoveryStart, @MonthlyRecovery, @Installments, @Amount, @DocId, @Kind, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    EmployeeId = employee.Row.Id,
                    Date = date,
                    Amount = amount,
                    PaidVia = paidVia,
                    Reason = NullIfBlank(req.Reason),
                    RecoveryStart = normalizedRecoveryStart,
                    MonthlyRecovery = monthlyRecovery,
                    req.Installments,
                    Kind = string.Equals(req.Kind, "LOAN", StringComparison.OrdinalIgnoreCase) ? "LOAN" : "ADVANCE",
                    DocId = doc.DocId,
                    UserId = userId
                },
                cancellationToken: ct));
        // The response carries the new advance id together with the journal's id and the number
        // assigned by the posting engine.
        return Results.Ok(new EmployeeAdvancePostResult(advanceId, doc.DocId, doc.DocNo));
    }

    public static async Task<IResult> ListRunsAsync(
        string? period,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Payroll);
        if (gate is not null) return gate;
        // An omitted period lists runs from all periods. A period that is supplied but does not
        // parse is rejected rather than ignored.
        var normalizedPeriod = NormalizePeriodOrNull(period);
        if (period is not null && normalizedPeriod is null)
            return ApiErrors.Validation("period must be YYYY-MM.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // LoadRunsAsync returns at most 50 runs, each with its payslips already attached.
        var runs = await LoadRunsAsync(conn, companyId, normalizedPeriod, ct);
        return Results.Ok(new PayrollRunListDto(runs));
    }

    public static async Task<IResult> GenerateRunAsync(
        GeneratePayrollRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Payroll);
        if (gate is not null) return gate;
        var period = NormalizePeriodOrNull(req.Period);
        // The period is required here, and its normalized yyyy-MM form is the value that is stored
        // and matched.
        if (period is null) return ApiErrors.Validation("period must be YYYY-MM.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        Guid? branchId = null;
        await using var conn = await db.OpenConnectionAsync(ct);
        // Every read and write below shares this transaction. An early return disposes it without
        // a commit, which rolls it back.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // A blank branch code means a company-wide run with a null branch_id. A named branch must
        // be active.
        if (!string.IsNullOrWhiteSpace(req.BranchCode))
        {
            branchId = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition(
                    """
                    SELECT id FROM branch
                    WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
                    """,
                    new { CompanyId = companyId, Code = NormalizeCode(req.BranchCode) },
                    transaction: tx,
                    cancellationToken: ct));
            if (!branchId.HasValue)
                return ApiErrors.Validation($"branchCode '{req.BranchCode.Trim()}' is not active.");
        }

        // IS NOT DISTINCT FROM lets a null BranchId match a company-wide run, where plain equality
        // would never match null. The query selects only Id and Status, so Period stays empty on
        // this RunState.
        var existing = await conn.QuerySingleOrDefaultAsync<RunState>(
            new CommandDefinition(
                """
                SELECT id AS Id, status AS Status
                FROM payroll_run
                WHERE company_id = @CompanyId AND period = @Period AND branch_id IS NOT DISTINCT FROM @BranchId AND NOT is_deleted
                """,
                new { CompanyId = companyId, Period = period, BranchId = branchId },
                transaction: tx,
                cancellationToken: ct));
        // An existing run is rebuilt only while holding its per-run ActionLock, so an approve or
        // pay action cannot overlap, and its status is read again once the lock is held.
        await using var claim = existing is null
            ? null
            : await ActionLock.TryAcquireAsync(db, "payroll", existing.Id, ct);
        if (existing is not null && claim is null)
            return ApiErrors.Conflict("PAYROLL_STATUS",
                "Another action on this payroll run is already in progress.");
        var currentStatus = existing is null ? null : await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(
                "SELECT status FROM payroll_run WHERE id = @Id",
                new { Id = existing.Id },
                transaction: tx,
                cancellationToken: ct));
        // Approved and paid runs are frozen. An existing run in any other status is rebuilt in
        // place and keeps its id.
        if (currentStatus is "APPROVED" or "PAID")
            return ApiErrors.Conflict("PAYROLL_STATUS", $"Payroll run {period} is {currentStatus}; it cannot be regenerated.");

        // Allowances come from the employee's JSON allowances column, and COALESCE turns a missing
        // key into 0. Employees are ordered by code.
        var employees = (await conn.QueryAsync<EmployeePayRow>(
            new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name, mohre_person_code AS MohrePersonCode, iban AS Iban,
                       basic AS Basic,
                       COALESCE((allowances->>'housing')::numeric, 0) AS Housing,
                       COALESCE((allowances->>'transport')::numeric, 0) AS Transport,
                       COALESCE((allowances->>'other')::numeric, 0) AS Other
                FROM employee
                WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
                  AND (@BranchId IS NULL OR branch_id = @BranchId)
                ORDER BY code
                """,
                new { CompanyId = companyId, BranchId = branchId },
                transaction: tx,
                cancellationToken: ct))).AsList();
        // With no matching employees the request is rejected, instead of creating a run that
        // approval would later refuse for having no payslips.
        if (employees.Count == 0)
            return ApiErrors.Validation("no active employees found for this payroll run.");

        // HrPayroll computes every slip inside the same transaction. It receives only the pay
        // components, so the other employee fields are joined back on by id below.
        var generated = await HrPayroll.BuildSlipsAsync(
            conn,
            tx,
            companyId,
            period,
            employees.Select(e => new HrPayroll.EmployeeInput(e.Id, e.Code, e.Basic, e.Housing, e.Transport, e.Other)).ToList(),
            ct);

        // The id lookup reattaches the MOHRE person code and IBAN to each computed slip. Every
        // EmployeeId that comes back must be one of the employees passed in, or the indexer
        // throws.
        var byId = employees.ToDictionary(e => e.Id);
        // wps_included is fixed at generation time from positive net pay and the presence of both
        // a MOHRE person code and an IBAN.
        var slips = generated.Select(b => new SlipDraft(
            byId[b.EmployeeId], b.Gross, b.Deductions, b.Net,
            WpsReady(byId[b.EmployeeId], b.Net), b.LinesJson)).ToList();

        // The run totals are stored as JSON so that listings can show them without summing the
        // payslips.
        var totalsJson = JsonSerializer.Serialize(new
        {
            gross = slips.Sum(s => s.Gross),
            deductions = slips.Sum(s => s.Deductions),
            net = slips.Sum(s => s.Net),
            headcount = slips.Count
        }, WebJson);

        Guid runId;
        // A first generation inserts the run as GENERATED. A regeneration reuses the existing row,
        // resets its status and totals, and deletes its old payslips before the new ones are
        // inserted.
        if (existing is null)
        {
            runId = await conn.ExecuteScalarAsync<Guid>(
                new CommandDefinition(
                    """
                    INSERT INTO payroll_run (company_id, branch_id, period, status, totals, updated_by)
                    VALUES (@CompanyId, @BranchId, @Period, 'GENERATED', @Totals::jsonb, @UserId)
                    RETURNING id
                    """,
                    new { CompanyId = companyId, BranchId = branchId, Period = period, Totals = totalsJson, UserId = userId },
                    transaction: tx,
                    cancellationToken: ct));
        }
        else
        {
            runId = existing.Id;
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    UPDATE payroll_run
                    SET status = 'GENERATED', totals = @Totals::jsonb, updated_by = @UserId
                    WHERE id = @RunId
                    """,
                    new { RunId = runId, Totals = totalsJson, UserId = userId },
                    transaction: tx,
                    cancellationToken: ct));
            // The old payslips are hard-deleted rather than flagged, so the new set replaces them
            // entirely within the transaction.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    "DELETE FROM payslip WHERE run_id = @RunId",
                    new { RunId = runId },
                    transaction: tx,
                    cancellationToken: ct));
        }

        // Each slip is inserted separately inside the transaction, so a run never commits with
        // only some of its payslips.
        foreach (var slip in slips)
        {
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    INSERT INTO payslip
                      (run_id, employee_id, gross, deductions, net, lines, wps_included, updated_by)
                    VALUES
                      (@RunId, @EmployeeId, @Gross, @Deductions, @Net, @Lines::jsonb, @WpsIncluded, @UserId)
                    """,
                    new
                    {
                        RunId = runId,
                        EmployeeId = slip.Employee.Id,
                        slip.Gross,
                        slip.Deductions,
                        slip.Net,
                        Lines = slip.LinesJson,
                        slip.WpsIncluded,
                        UserId = userId
                    },
                    transaction: tx,
                    cancellationToken: ct));
        }

        // The transaction is committed first, and the reread below runs on a second connection
        // after the writes are visible.
        await tx.CommitAsync(ct);
        await using var readConn = await db.OpenConnectionAsync(ct);
        // The period's runs are reloaded and the one just written is picked out, so the response
        // has the same shape as the listing, payslips included.
        var runs = await LoadRunsAsync(readConn, companyId, period, ct);
        return Results.Ok(runs.Single(r => r.Id == runId));
    }

    public static async Task<IResult> ApproveRunAsync(
        Guid id,
        PayrollActionRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Payroll);
        if (gate is not null) return gate;
        // The date is validated before the lock is taken, so invalid input never competes for the
        // lock.
        var (date, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;
        date ??= DateTime.Today.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The claim is held until the method returns through await using. A null claim means
        // another approve or pay action on this run already holds it.
        await using var claim = await ActionLock.TryAcquireAsync(db, "payroll", id, ct);
        if (claim is null)
            return ApiErrors.Conflict("PAYROLL_STATUS",
                "Another action on this payroll run is already in progress.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var run = await LoadRunStateAsync(conn, companyId, id, ct);
        if (run is null) return ApiErrors.NotFound($"Payroll run {id} not found.");
        // APPROVED and PAID are reported as conflicts, and any other status that is not GENERATED
        // is a validation error.
        if (run.Status is "APPROVED" or "PAID")
            return ApiErrors.Conflict("PAYROLL_STATUS", $"Payroll run is already {run.Status}.");
        if (run.Status != "GENERATED")
            return ApiErrors.Validation("payroll run must be GENERATED before approval.");

        // Slips are loaded in id order, so the journal lines and the recoveries follow the same
        // order on every attempt.
        var slips = await LoadSlipRowsAsync(conn, id, ct);
        if (slips.Count == 0) return ApiErrors.Validation("payroll run has no payslips.");

        // HrPayroll builds the journal from each slip's gross, net, lines JSON and deductions. A
        // null result is the unbalanced case, and it is reported before anything is posted.
        var lines = HrPayroll.JournalLines(run.Period,
            slips.Select(s => (s.Gross, s.Net, s.Lines, s.Deductions)));
        if (lines is null)
            return ApiErrors.Validation("the payroll journal does not balance; regenerate the run.");

        // The approval journal is submitted before the status changes, so its DocId can be stored
        // as approval_doc_id.
        var doc = await PostJournalAsync(
            db,
            posting,
            companyId,
            userId,
            date,
            lines,
            $"Approve payroll {run.Period}",
            req.Notes,
            ct);
        // Once the journal is submitted, the remaining writes ignore the request token, so a
        // client disconnect cannot stop the recoveries and the status change partway. They share
        // one transaction on a new connection.
        await using var txConn = await db.OpenConnectionAsync(CancellationToken.None);
        await using var tx = await txConn.BeginTransactionAsync(CancellationToken.None);
        foreach (var slip in slips)
        {
            // The loan recovery figure is read back from the slip's lines JSON, and only a
            // positive amount touches the employee's advances.
            var loanRecovery = HrPayroll.Parse(slip.Lines, slip.Deductions).LoanRecovery;
            if (loanRecovery > 0)
                await RecoverAdvanceAsync(txConn, tx, companyId, slip.EmployeeId,
                    loanRecovery, userId, id, run.Period, CancellationToken.None);
        }
        // Unapplied adjustments for this period are marked as applied to this run, but only for
        // employees who have a payslip in it.
        await txConn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE payroll_adjustment SET applied_run_id = @RunId, updated_by = @UserId
                WHERE company_id = @CompanyId AND period = @Period AND NOT is_deleted AND applied_run_id IS NULL
                  AND employee_id IN (SELECT employee_id FROM payslip WHERE run_id = @RunId AND NOT is_deleted)
                """,
                new { RunId = id, CompanyId = companyId, UserId = userId, Period = run.Period },
                transaction: tx,
                cancellationToken: CancellationToken.None));
        // Keeping company_id in the WHERE clause limits the update to the caller's company, even
        // though the run was already loaded with that filter.
        await txConn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE payroll_run
                SET status = 'APPROVED',
                    approved_by = @UserId,
                    approved_at = now(),
                    approval_doc_id = @DocId,
                    updated_by = @UserId
                WHERE id = @RunId AND company_id = @CompanyId
                """,
                new { RunId = id, CompanyId = companyId, UserId = userId, DocId = doc.DocId },
                transaction: tx,
                cancellationToken: CancellationToken.None));
        // A single commit makes the recoveries, the adjustment links and the APPROVED status
        // visible together.
        await tx.CommitAsync(CancellationToken.None);

        return Results.Ok(new PayrollActionResult(id, "APPROVED", doc.DocId, doc.DocNo));
    }

    public static async Task<IResult> PayRunAsync(
        Guid id,
        PayrollActionRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Payroll);
        if (gate is not null) return gate;
        var (date, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;
        date ??= DateTime.Today.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var claim = await ActionLock.TryAcquireAsync(db, "payroll", id, ct);
        if (claim is null)
            return ApiErrors.Conflict("PAYROLL_STATUS",
                "Another action on this payroll run is already in progress.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var run = await LoadRunStateAsync(conn, companyId, id, ct);
        if (run is null) return ApiErrors.NotFound($"Payroll run {id} not found.");
        // Only an APPROVED run can be paid. PAID is reported as a conflict, and GENERATED or any
        // other status as a validation error.
        if (run.Status == "PAID") return ApiErrors.Conflict("PAYROLL_STATUS", "Payroll run is already PAID.");
        if (run.Status != "APPROVED") return ApiErrors.Validation("payroll run must be APPROVED before payment.");

        var slips = await LoadSlipRowsAsync(conn, id, ct);
        // Net pay is the rounded sum of the slip nets. A zero or negative total is refused, and
        // that check also covers a run with no slips.
        var net = MoneyMath.Round2(slips.Sum(s => s.Net));
        if (net <= 0) return ApiErrors.Validation("payroll net amount must be greater than zero.");

        // When no bank code is given, the default BankAccount is credited. A named bank account
        // must map to an active GL account.
        var (bankGlCode, bankError) = await ResolveBankGlCodeAsync(
            conn, companyId, req.BankAccountCode, required: false, ct);
        if (bankError is not null) return bankError;

        // The liability is cleared by debiting SalaryPayableAccount and crediting the bank GL with
        // the same net total.
        var doc = await PostJournalAsync(
            db,
            posting,
            companyId,
            userId,
            date,
            [
                JvLine(SalaryPayableAccount, net, 0m, $"Payroll paid {run.Period}"),
                JvLine(bankGlCode!, 0m, net, $"Payroll bank payment {run.Period}")
            ],
            $"Pay payroll {run.Period}",
            req.Notes,
            ct);

        // The status update runs outside any transaction and ignores cancellation once the journal
        // is in. It records the payment doc and who paid.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE payroll_run
                SET status = 'PAID',
                    payment_doc_id = @DocId,
                    paid_by = @UserId,
                    paid_at = now(),
                    updated_by = @UserId
                WHERE id = @RunId AND company_id = @CompanyId
                """,
                new { RunId = id, CompanyId = companyId, UserId = userId, DocId = doc.DocId },
                cancellationToken: CancellationToken.None));

        return Results.Ok(new PayrollActionResult(id, "PAID", doc.DocId, doc.DocNo));
    }

    public static async Task<IResult> WpsAsync(
        Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Payroll);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // There is no status check, so a file can be built for a run in any status.
        var run = await LoadRunStateAsync(conn, companyId, id, ct);
        if (run is null) return ApiErrors.NotFound($"Payroll run {id} not found.");

        // The run is read through LoadRunsAsync for its period, which supplies payslips carrying
        // each employee's current MOHRE code and IBAN.
        var runs = await LoadRunsAsync(conn, companyId, run.Period, ct);
        // The filter repeats the readiness test because the MOHRE code and IBAN are read live and
        // may have been cleared since the run was generated.
        var slips = runs.Single(r => r.Id == id).Payslips
            .Where(p => p.WpsIncluded && p.Net > 0 && !string.IsNullOrWhiteSpace(p.MohrePersonCode) && !string.IsNullOrWhiteSpace(p.Iban))
            .ToList();
        // The company code is used as the employer identifier in the SCR header.
        string company = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition("SELECT code FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct))!;
        // The start is the first of the month, and the end is the day before the next month's
        // first. end.Day is therefore the month's length, for example 30 for a 30-day month.
        var start = DateOnly.ParseExact(run.Period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var end = start.AddMonths(1).AddDays(-1);
        var total = slips.Sum(s => s.Net);
        // The SCR header holds the company code, the period, a UTC creation timestamp, the record
        // count, the total net with two decimals and the AED currency code.
        var rows = new List<string>
        {
            FormattableString.Invariant($"SCR,{company},{run.Period},{DateTime.UtcNow:yyyyMMddHHmmss},{slips.Count},{total:0.00},AED")
        };
        // Each included slip produces one EDR line: person code, IBAN, period start and end, the
        // day count, net pay, then two zero amounts.
        rows.AddRange(slips.Select(s => FormattableString.Invariant($"EDR,{s.MohrePersonCode},{s.Iban},{start:yyyy-MM-dd},{end:yyyy-MM-dd},{end.Day},{s.Net:0.00},0.00,0.00")));
        // Records are joined with CRLF, and the file ends with a trailing CRLF.
        var sif = string.Join("\r\n", rows) + "\r\n";
        var known = new List<string>
        {
            "Employer MOL/MOHRE establishment ID — the file currently sends this company's internal code instead",
            "Employer bank routing code — not captured anywhere in Talroria",
            "Fixed and variable salary split — the whole net pay is sent as a single amount",
            "Employee labour card number — not captured anywhere in Talroria",
            "Days on payroll — the file sends the number of days in the month, not days actually worked"
        };
        // The file text is returned inline under the name WPS-<period>.sif, together with the
        // count, the total, the included slips and the notes list, plus a flag that is true only
        // when that list is empty.
        return Results.Ok(new WpsExportDto(
            id,
            run.Period,
            $"WPS-{run.Period}.sif",
            slips.Count,
            total,
            sif,
            slips,
            known,
            known.Count == 0));
    }

    private static async Task<List<PayrollRunDto>> LoadRunsAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string? period,
        CancellationToken ct)
    {
        // Returns at most 50 runs, newest period first and the most recently updated first within
        // a period. Totals come from the JSON, with 0 for a missing key, and the doc joins are
        // LEFT, so an unlinked doc gives a null number.
        var runs = (await conn.QueryAsync<RunListRow>(
            new CommandDefinition(
                """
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
                """,
                new { CompanyId = companyId, Period = period },
                cancellationToken: ct))).AsList();
        // When there are no runs, the payslip query is skipped entirely.
        if (runs.Count == 0) return [];

        // All payslips for the loaded runs are fetched in one query using ANY over the array of
        // run ids, rather than one query per run.
        var slips = (await conn.QueryAsync<PayslipListRow>(
            new CommandDefinition(
                """
                SELECT p.id AS Id,
                       p.run_id AS RunId,
                       e.code AS EmployeeCode,
                       e.name AS EmployeeName,
                       p.gross AS Gross,
                       p.deductions AS Deductions,
                       p.net AS Net,
                       p.wps_included AS WpsIncluded,
                       e.mohre_person_code AS MohrePersonCode,
                       e.iban AS Iban,
                       p.lines::text AS Lines
                FROM payslip p
                JOIN employee e ON e.id = p.employee_id AND NOT e.is_deleted
                WHERE p.run_id = ANY(@RunIds) AND NOT p.is_deleted
                ORDER BY e.code
                """,
                new { RunIds = runs.Select(r => r.Id).ToArray() },
                cancellationToken: ct))).AsList();

        // Payslips are grouped by run and turned into DTOs through SlipLines. A run with no
        // payslips gets an empty list below.
        var byRun = slips.GroupBy(s => s.RunId)
            .ToDictionary(g => g.Key, g => g.Select(s => new PayslipDto(
                s.Id, s.EmployeeCode, s.EmployeeName, s.Gross, s.Deductions, s.Net,
                s.WpsIncluded, s.MohrePersonCode, s.Iban, SlipLines(s))).ToList());

        return runs.Select(r => new PayrollRunDto(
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
            byRun.TryGetValue(r.Id, out var s) ? s : [])).ToList();
    }

    /// <summary>Payslip detail lines from the JSON: cash components first, then
    /// statutory deductions; loans cannot be re-parsed and are shown in aggregate.</summary>
    private static List<PayslipLineDto> SlipLines(PayslipListRow s)
    {
        // Parse splits the lines JSON into itemised deductions and an aggregate loan recovery,
        // using the slip's total deductions.
        var parsed = HrPayroll.Parse(s.Lines, s.Deductions);
        var lines = new List<PayslipLineDto>();
        // Reads a top-level numeric property from the lines JSON. Blank JSON, a non-object root, a
        // missing key or a non-decimal value all give 0, and the JSON is parsed again on every
        // call.
        decimal Get(string key)
        {
            if (string.IsNullOrWhiteSpace(s.Lines)) return 0;
            using var doc = JsonDocument.Parse(s.Lines);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(key, out var v) && v.TryGetDecimal(out var d) ? d : 0m;
        }
        void Earn(string code, string name, decimal amount)
        {
            // Earnings of zero are left off the payslip.
            if (amount != 0) lines.Add(new PayslipLineDto(code, name, "EARNING", amount, null));
        }
        Earn("BASIC", "Basic salary", Get("basic"));
        Earn("HOUSING", "Housing allowance", Get("housing"));
        Earn("TRANSPORT", "Transport allowance", Get("transport"));
        Earn("OTHER", "Other allowance", Get("other"));
        // The items from Parse follow the four earnings, in the order Parse returns them.
        lines.AddRange(parsed.Items.Select(i => new PayslipLineDto(i.Code, i.Name, i.Kind, i.Amount, i.Note)));
        // The loan recovery appears as a single DEDUCTION line, and only when it is positive.
        if (parsed.LoanRecovery > 0)
            lines.Add(new PayslipLineDto("LOAN", "Loan / advance recovery", "DEDUCTION", parsed.LoanRecovery, null));
        return lines;
    }

    private static async Task<RunState?> LoadRunStateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid id,
        CancellationToken ct)
    {
        // Because of the company filter, a run id that belongs to another company reads as not
        // found.
        return await conn.QuerySingleOrDefaultAsync<RunState>(
            new CommandDefinition(
                """
                SELECT id AS Id, period AS Period, status AS Status
                FROM payroll_run
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new { Id = id, CompanyId = companyId },
                cancellationToken: ct));
    }

    private static async Task<List<PayslipRow>> LoadSlipRowsAsync(
        NpgsqlConnection conn,
        Guid runId,
        CancellationToken ct)
    {
        // Unlike LoadRunsAsync, this query does not join employee, so slips whose employee has
        // since been deleted are still returned.
        var rows = await conn.QueryAsync<PayslipRow>(
            new CommandDefinition(
                """
                SELECT p.id AS Id, p.employee_id AS EmployeeId, p.gross AS Gross,
                       p.deductions AS Deductions, p.net AS Net, p.lines::text AS Lines
                FROM payslip p
                WHERE p.run_id = @RunId AND NOT p.is_deleted
                ORDER BY p.id
                """,
                new { RunId = runId },
                cancellationToken: ct));
        return rows.AsList();
    }

    // Apply a payroll recovery to the employee's open advances, oldest first,
    // recording each amount taken against the run.
    private static async Task RecoverAdvanceAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid employeeId,
        decimal amount,
        Guid userId,
        Guid runId,
        string period,
        CancellationToken ct)
    {
        // Only open advances whose recovery has started by this period and that are not paused
        // through it qualify. FOR UPDATE locks them until the caller commits, so concurrent
        // recoveries for the same employee run one after the other.
        var rows = (await conn.QueryAsync<(Guid Id, decimal Balance)>(
            new CommandDefinition(
                """
                SELECT id AS Id, balance AS Balance
                FROM employee_advance
                WHERE company_id = @CompanyId AND employee_id = @EmployeeId AND balance > 0 AND NOT is_deleted
                  AND (recovery_start IS NULL OR recovery_start <= @Period) AND (paused_until IS NULL OR paused_until < @Period)
                ORDER BY advance_date, row_version
                FOR UPDATE
                """,
                new { CompanyId = companyId, EmployeeId = employeeId, Period = period },
                transaction: tx,
                cancellationToken: ct))).AsList();
        // For example, recovering 500 against balances of 300 and then 400 takes 300 from the
        // first and 200 from the second, leaving 0 and 200.
        var remaining = amount;
        foreach (var row in rows)
        {
            // The loop stops when the amount is used up or when the qualifying advances run out.
            if (remaining <= 0) break;
            // take never exceeds the advance's balance, so this update cannot make a balance
            // negative.
            var take = Math.Min(row.Balance, remaining);
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    UPDATE employee_advance
                    SET balance = balance - @Take, updated_by = @UserId
                    WHERE id = @Id
                    """,
                    new { Id = row.Id, Take = take, UserId = userId },
                    transaction: tx,
                    cancellationToken: ct));
            // Each draw is logged with kind PAYROLL, the period and the run id, so it can be
            // traced back to the run.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    INSERT INTO employee_advance_recovery (company_id, advance_id, kind, period, run_id, amount, updated_by)
                    VALUES (@CompanyId, @Id, 'PAYROLL', @Period, @RunId, @Take, @UserId)
                    """,
                    new { CompanyId = companyId, Id = row.Id, Period = period, RunId = runId, Take = take, UserId = userId },
                    transaction: tx,
                    cancellationToken: ct));
            remaining -= take;
        }
    }

    internal static async Task<SubmitResult> PostJournalAsync(
        NpgsqlDataSource db,
        IPostingEngine posting,
        Guid companyId,
        Guid userId,
        string date,
        IEnumerable<object> lines,
        string narration,
        string? notes,
        CancellationToken ct)
    {
        // The lines are carried in the document's extra JSON under a lines property, with the
        // camelCase names that WebJson produces.
        var extra = JsonSerializer.Serialize(new { lines }, WebJson);
        await using var conn = await db.OpenConnectionAsync(ct);
        Guid docId;
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // The first active branch by code is used, and if there is none, branch_id is null.
            var branchId = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition(
                    """
                    SELECT id FROM branch
                    WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
                    ORDER BY code LIMIT 1
                    """,
                    new { CompanyId = companyId },
                    transaction: tx,
                    cancellationToken: ct));
            var baseCurrency = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(
                    "SELECT base_currency FROM company WHERE id = @CompanyId",
                    new { CompanyId = companyId },
                    transaction: tx,
                    cancellationToken: ct));
            // The currency is the company's base currency, trimmed and upper-cased. A blank value,
            // or one of any length other than three, falls back to AED.
            var currency = string.IsNullOrWhiteSpace(baseCurrency)
                ? "AED"
                : baseCurrency.Trim().ToUpperInvariant();
            if (currency.Length != 3)
                currency = "AED";

            // The doc is stored as a DRAFT JV with fx_rate 1 and a unique placeholder number built
            // from a new Guid. Blank notes fall back to the narration.
            docId = await conn.ExecuteScalarAsync<Guid>(
                new CommandDefinition(
                    """
                    INSERT INTO doc
                      (company_id, branch_id, doc_type, doc_no, doc_date, status,
                       currency, fx_rate, extra, notes, updated_by)
                    VALUES
                      (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT',
                       @Currency, 1, @Extra::jsonb, @Notes, @UserId)
                    RETURNING id
                    """,
                    new
                    {
                        CompanyId = companyId,
                        BranchId = branchId,
                        DocNo = $"DRAFT-{Guid.NewGuid():N}",
                        DocDate = date,
                        Currency = currency,
                        Extra = extra,
                        Notes = NullIfBlank(notes) ?? narration,
                        UserId = userId
                    },
                    transaction: tx,
                    cancellationToken: ct));
            // Committing before SubmitAsync means the engine, which receives only the id, works on
            // a row that is already stored.
            await tx.CommitAsync(ct);
        }

        // The engine's result is returned unchanged, and its DocId and DocNo are the values that
        // callers store and return.
        return await posting.SubmitAsync(docId, userId, ct);
    }

    /// <summary>
    /// Builds an anonymous line object whose property names become the JSON keys of each journal
    /// line.
    /// </summary>
    internal static object JvLine(string accountCode, decimal debit, decimal credit, string narration)
        => new { accountCode, debit, credit, narration };

    internal static async Task<(EmployeeRow? Row, IResult? Error)> ResolveEmployeeAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string code,
        CancellationToken ct)
    {
        // Returns either the row or a validation error, never both. The error message echoes the
        // trimmed code as it was sent.
        var row = await conn.QuerySingleOrDefaultAsync<EmployeeRow>(
            new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name
                FROM employee
                WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
                """,
                new { CompanyId = companyId, Code = NormalizeCode(code) },
                cancellationToken: ct));
        return row is null
            ? (null, ApiErrors.Validation($"employeeCode '{code.Trim()}' is not active."))
            : (row, null);
    }

    internal static async Task<(string? GlCode, IResult? Error)> ResolveBankGlCodeAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string? bankAccountCode,
        bool required,
        CancellationToken ct)
    {
        // A blank code counts as absent: it is an error when required, and otherwise gives the
        // default BankAccount GL code.
        var code = string.IsNullOrWhiteSpace(bankAccountCode) ? null : NormalizeCode(bankAccountCode);
        if (code is null)
            return required
                ? (null, ApiErrors.Validation("bankAccountCode is required."))
                : (BankAccount, null);

        // Because of the LEFT JOIN, an active bank account whose GL account is missing, deleted or
        // in another company yields null, just like an unknown code, so both cases give the same
        // error.
        var glCode = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(
                """
                SELECT a.code
                FROM bank_account b
                LEFT JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id AND NOT a.is_deleted
                WHERE b.company_id = @CompanyId AND b.code = @Code AND b.is_active AND NOT b.is_deleted
                """,
                new { CompanyId = companyId, Code = code },
                cancellationToken: ct));
        return glCode is null
            ? (null, ApiErrors.Validation($"bankAccountCode '{code}' needs an active GL account."))
            : (glCode, null);
    }

    /// <summary>MOHRE Wage Protection System readiness: the fields the SIF employee
    /// records (EDR) need. The <c>wps_included</c> toggle excludes staff on cash or
    /// other remittance from the bank file.</summary>
    private static bool WpsReady(EmployeePayRow e, decimal net)
        => net > 0 && !string.IsNullOrWhiteSpace(e.MohrePersonCode) && !string.IsNullOrWhiteSpace(e.Iban);

    internal static string? NormalizePaidVia(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "CASH" : value.Trim().ToUpperInvariant();
        return normalized is "CASH" or "BANK" ? normalized : null;
    }

    /// <summary>
    /// Codes are trimmed and upper-cased before matching throughout this class, so the case of the
    /// input never matters.
    /// </summary>
    internal static string NormalizeCode(string value)
        => value.Trim().ToUpperInvariant();

    internal static string? NormalizePeriodOrNull(string? value)
    {
        // Blank input gives null. Otherwise -01 is appended and the result must parse as an exact
        // yyyy-MM-dd date, so an out-of-range month fails.
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!DateOnly.TryParseExact(value.Trim() + "-01", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            return null;
        // Reformatting returns a canonical yyyy-MM value, free of surrounding whitespace.
        return parsed.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static (string? Value, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        // Blank input means no date and no error, which lets callers default to today. An
        // unparsable value gives an error that names the field.
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            return (null, ApiErrors.Validation($"{field} must be YYYY-MM-DD."));
        return (parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and any other value is trimmed.
    /// </summary>
    internal static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Holds the minimal employee identity returned by a lookup by code.
    /// </summary>
    internal sealed class EmployeeRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
    }

    /// <summary>
    /// Holds the employee pay data for one generation, with allowances flattened from the JSON
    /// allowances column and defaulting to 0.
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
    /// Holds a computed payslip before it is inserted, keeping the employee row so the insert can
    /// use its id.
    /// </summary>
    private sealed record SlipDraft(
        EmployeePayRow Employee,
        decimal Gross,
        decimal Deductions,
        decimal Net,
        bool WpsIncluded,
        string LinesJson);

    /// <summary>
    /// Holds a run's id, period and status, which are used for the status checks before each
    /// action.
    /// </summary>
    private sealed class RunState
    {
        public Guid Id { get; init; }
        public string Period { get; init; } = "";
        public string Status { get; init; } = "";
    }

    /// <summary>
    /// Holds a run header as listed, with totals unpacked from JSON and optional references to the
    /// approval and payment docs.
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
    /// Holds the slip fields needed to build the journal and to recover advances during approval.
    /// </summary>
    private sealed class PayslipRow
    {
        public Guid Id { get; init; }
        public Guid EmployeeId { get; init; }
        public decimal Gross { get; init; }
        public decimal Deductions { get; init; }
        public decimal Net { get; init; }
        public string? Lines { get; init; }
    }

    /// <summary>
    /// Holds a slip together with live employee fields, used for listings and the WPS file.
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
        public string? Lines { get; init; }
    }
}
