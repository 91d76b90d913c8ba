/*
 * Serves the commission read endpoints and moves a statement between draft and submitted, always
 * scoped to the caller's company. Each public handler passes the entitlement Gate, resolves the
 * company (and the user where needed) from the RequestScope, and opens a pooled connection. Most
 * handlers then refuse when commission is disabled in the company settings. The reports build
 * their JSON inside PostgreSQL with jsonb_agg and hand back the text through Json. Submit and
 * reopen take a per-statement action lock, reload the statement and check its status, then update
 * it with the expected status in the WHERE clause; on success they write an audit entry and return
 * the statement's detail.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CommissionApi
{
    // ------------------------------------------------------------------- reads

    // A salesman's own statement(s) (self-service).
    public static async Task<IResult> MyAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null result from Gate means the entitlement check failed, and it is returned
        // unchanged before any database work.
        if (Gate(ent) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Only the settings half of the tuple is used here.
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        var employeeId = await MyEmployeeAsync(conn, companyId, userId, ct);
        // An unlinked login gets a conflict with an explanation rather than an empty list, so the
        // caller learns why nothing is shown.
        if (employeeId is null) return ApiErrors.Conflict("NO_EMPLOYEE", "Your login is not linked to an employee, so there is no commission statement to show. Ask the office to link it in Employees.");

        // ListSql gets no extra clause text; the company and this employee's id are bound, with 60
        // in L and the remaining optional parameters left null.
        var rows = await conn.ExecuteScalarAsync<string>(new CommandDefinition(ListSql(""),
            new { C = companyId, F = (string?)null, T = (string?)null, E = employeeId, L = 60, S = (Guid[]?)null }, cancellationToken: ct));
        return Json(rows);
    }

    // Exception report.
    public static async Task<IResult> ExceptionsAsync(string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();

        // When the period is missing or blank, it falls back to the current month in yyyy-MM form.
        var p = Blank(period) ?? DateTime.Today.ToString("yyyy-MM");
        // TryPeriod gives the first and last day of the month, which bound the plan and the
        // no-salesman query below.
        if (!TryPeriod(p, out var from, out var to)) return ApiErrors.Validation("period must be YYYY-MM.");
        // Only the base currency's decimal places are used here, for rounding inside PlanAsync;
        // the code is discarded.
        var (baseCode, basePlaces) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        // The plan is computed only for its Exceptions list, which becomes the facts section of
        // the report.
        var plan = await PlanAsync(conn, null, companyId, settings, from, to, null, null, basePlaces, ct);

        // Finds documents whose sales lines carry no salesman, skipping reversals and deleted
        // rows. BETWEEN includes both end dates. Lines are grouped per document, and a document
        // whose lines net to zero is dropped. Rows come newest first, up to 200.
        var noSalesman = await conn.QueryAsync<(string DocNo, string DocType, DateTime DocDate, decimal Amount)>(
            new CommandDefinition(commandText: "SELECT d.doc_no, f.doc_type, f.doc_date, SUM(f.net_amount) FROM fact_sales_line f JOIN doc d ON d.id = f.doc_id\r\n" +
            "WHERE f.company_id = @C AND NOT f.is_deleted AND f.salesman_id IS NULL AND NOT f.is_reversal AND f.doc_date BETWEEN @From::date AND @To::date\r\n" +
            "GROUP BY d.doc_no, f.doc_type, f.doc_date HAVING SUM(f.net_amount) <> 0 ORDER BY f.doc_date DESC LIMIT 200",
            new { C = companyId, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue) }, cancellationToken: ct));
        // Lists live lines on this period's statements that carry one of the four exception flags.
        // The match is on the period string p, so it must have the same yyyy-MM form as
        // commission_statement.period.
        var badDebt = await conn.QueryAsync<(string Code, string DocNo, string Flag, decimal Amount)>(
            new CommandDefinition(commandText: "SELECT e.code, COALESCE(l.doc_no_snapshot, ''), l.flag, l.amount FROM commission_line l JOIN commission_statement st ON st.id = l.statement_id JOIN employee e ON e.id = l.employee_id\r\n" +
            "WHERE l.company_id = @C AND l.is_live AND NOT l.is_deleted AND st.period = @P AND l.flag IN ('NO_ORIGIN','LATE','GUARD','BAD_DEBT') ORDER BY l.flag, e.code",
            new { C = companyId, P = p }, cancellationToken: ct));

        // Three sections are returned: plan exceptions, documents without a salesman, and flagged
        // commission lines.
        return Results.Ok(new
        {
            period = p,
            facts = plan.Exceptions.Select(x => new { employeeCode = x.EmployeeCode, kind = x.Kind, detail = x.Detail, docNo = x.DocNo, amount = x.Amount }),
            noSalesmanDocs = noSalesman.Select(x => new { docNo = x.DocNo, docType = x.DocType, docDate = x.DocDate.ToString("yyyy-MM-dd"), amount = x.Amount }),
            badDebtClawbacks = badDebt.Select(x => new { employeeCode = x.Code, docNo = x.DocNo, flag = x.Flag, amount = x.Amount }),
        });
    }

    // Summary report over the live, approved statements.
    public static async Task<IResult> SummaryReportAsync(string? from, string? to, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Unlike the other reports, this one does not check whether commission is enabled, so
        // existing statements still report.
        if (Gate(ent) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Rolls up APPROVED and PAID statements per period and employee. Sales sums base_amount of
        // live NET_SALES lines of kind LINE or CLAWBACK whose source_key starts with "F:".
        // effectivePct is accrual*100/sales, rounded to 4 places: accrual 150 on sales 3000 gives
        // 5.0000, and zero sales gives 0. From/To compare as text, which orders correctly only for
        // zero-padded yyyy-MM values. Blank bounds become null and drop that filter. No rows give
        // '[]'.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            commandText: "SELECT COALESCE(jsonb_agg(jsonb_build_object('period', x.period, 'employeeCode', x.code, 'employeeName', x.name, 'statements', x.n, 'earned', x.earned, 'clawback', x.clawback,\r\n  'adjustment', x.adj, 'net', x.net, 'paid', x.paid, 'sales', x.sales, 'tier', x.tier, 'target', x.target, 'override', x.override, 'badDebt', x.baddebt,\r\n  'effectivePct', CASE WHEN x.sales <> 0 THEN round(x.accrual * 100 / x.sales, 4) ELSE 0 END) ORDER BY x.period DESC, x.code), '[]'::jsonb)::text\r\n" +
                  "FROM (\r\n  SELECT s.period, e.code, e.name, count(*) AS n, sum(s.earned_amount) AS earned, sum(s.clawback_amount) AS clawback, sum(s.adjustment_amount) AS adj,\r\n         sum(s.net_amount) AS net, sum(s.paid_amount) AS paid, sum(s.accrual_amount) AS accrual,\r\n         COALESCE(sum((SELECT sum(l.base_amount) FROM commission_line l WHERE l.statement_id = s.id AND l.is_live AND NOT l.is_deleted AND l.base_kind = 'NET_SALES' AND l.kind IN ('LINE','CLAWBACK') AND l.source_key LIKE 'F:%')), 0) AS sales,\r\n         COALESCE(sum((SELECT sum(l.amount) FROM commission_line l WHERE l.statement_id = s.id AND l.is_live AND NOT l.is_deleted AND l.kind = 'TIER')), 0) AS tier,\r\n         COALESCE(sum((SELECT sum(l.amount) FROM commission_line l WHERE l.statement_id = s.id AND l.is_live AND NOT l.is_deleted AND l.kind = 'TARGET_BONUS')), 0) AS target,\r\n         COALESCE(sum((SELECT sum(l.amount) FROM commission_line l WHERE l.statement_id = s.id AND l.is_live AND NOT l.is_deleted AND l.kind = 'OVERRIDE')), 0) AS override,\r\n         COALESCE(sum((SELECT sum(l.amount) FROM commission_line l WHERE l.statement_id = s.id AND l.is_live AND NOT l.is_deleted AND l.flag = 'BAD_DEBT')), 0) AS baddebt\r\n  FROM commission_statement s JOIN employee e ON e.id = s.employee_id\r\n  WHERE s.company_id = @C AND s.status IN ('APPROVED','PAID') AND NOT s.is_deleted\r\n    AND (@From::text IS NULL OR s.period >= @From) AND (@To::text IS NULL OR s.period <= @To)\r\n  GROUP BY s.period, e.code, e.name) x",
            new { C = companyId, From = Blank(from), To = Blank(to) }, cancellationToken: ct));
        return Json(json);
    }

    // Approved-not-paid payable ageing.
    public static async Task<IResult> PayableReportAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Ages approved statements with a positive net by the days since their approval date,
        // oldest first. A statement approved 45 days ago lands in 31-60. ageDays is clamped at 0,
        // but the bucket uses the raw difference, so a negative age falls in 0-30.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            commandText: "SELECT COALESCE(jsonb_agg(jsonb_build_object('id', s.id, 'statementNo', s.statement_no, 'employeeCode', e.code, 'employeeName', e.name, 'period', s.period, 'net', s.net_amount,\r\n  'approvedAt', s.approved_at, 'ageDays', GREATEST(0, (current_date - s.approved_at::date)),\r\n  'bucket', CASE WHEN current_date - s.approved_at::date <= 30 THEN '0-30' WHEN current_date - s.approved_at::date <= 60 THEN '31-60' WHEN current_date - s.approved_at::date <= 90 THEN '61-90' ELSE '90+' END)\r\n  ORDER BY s.approved_at), '[]'::jsonb)::text\r\n" +
                  "FROM commission_statement s JOIN employee e ON e.id = s.employee_id\r\n" +
                  "WHERE s.company_id = @C AND s.status = 'APPROVED' AND s.net_amount > 0 AND NOT s.is_deleted",
            new { C = companyId }, cancellationToken: ct));
        return Json(json);
    }

    // Day-end check: drafts in finished periods, and the payable
    // account against the unpaid statements. Surfaces a fault rather than
    // hiding it.
    internal static async Task<List<DayEndCheckDto>> DayEndChecksAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // A company with commission disabled gets no commission checks at all, not OK entries.
        var checks = new List<DayEndCheckDto>();
        // The optional transaction is passed through so these reads see work the caller has not
        // yet committed.
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct, tx);
        if (!settings.Enabled) return checks;

        // A finished period is one whose period_to is before today. DRAFT and SUBMITTED statements
        // are counted alike.
        var drafts = await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(commandText: "SELECT count(*)::int FROM commission_statement WHERE company_id = @C AND status IN ('DRAFT','SUBMITTED') AND period_to < current_date AND NOT is_deleted",
                new { C = companyId }, transaction: tx, cancellationToken: ct));
        checks.Add(new DayEndCheckDto("commission-drafts", "Commission statements not approved",
            drafts == 0 ? "OK" : "WARN", drafts,
            drafts == 0 ? "Every finished period's commission is approved." : $"{drafts} commission statement(s) of finished periods are still drafts.", "/sales/commission"));

        // No row from PayableTiesSql leaves diff at 0, which reports OK.
        var payable = await conn.QuerySingleOrDefaultAsync<(string Code, decimal Live, decimal Balance)?>(
            new CommandDefinition(commandText: PayableTiesSql, new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // Live minus balance; for example 1200.00 against 1199.99 gives 0.01. That is above the
        // 0.004 tolerance, so the result is BLOCK with a count of 1. Differences under half a cent
        // pass as OK.
        var diff = payable is null ? 0m : payable.Value.Live - payable.Value.Balance;
        checks.Add(new DayEndCheckDto("commission-payable", "Commission payable balance",
            Math.Abs(diff) > 0.004m ? "BLOCK" : "OK", Math.Abs(diff) > 0.004m ? 1 : 0,
            Math.Abs(diff) > 0.004m ? $"The commission payable account differs from the approved, unpaid statements by {diff:0.00}. Do not close until it is explained." : "The commission payable account equals the unpaid statements.", "/sales/commission"));
        return checks;
    }

    // The run date must sit inside an open period (period discipline).
    private static async Task<DateOnly> FirstOpenDayAsync(NpgsqlConnection conn, Guid companyId, DateOnly wanted, CancellationToken ct)
    {
        // Posting controls are read outside any transaction.
        var posting = await AppSettingsApi.LoadPostingControlsAsync(conn, null, companyId, ct);
        // A run date on or before the locked-through date moves to the day after the lock: locked
        // through the 31st and wanted on the 15th gives the 1st. A lock value that does not parse
        // as yyyy-MM-dd is ignored, and the wanted date is kept.
        if (posting.BooksLockedUpTo is { } lockedThrough && DateOnly.TryParseExact(lockedThrough, "yyyy-MM-dd", out var locked) && wanted <= locked)
            return locked.AddDays(1);
        return wanted;
    }

    // -------------------------------------------------------- approve/reopen/pay

    private static async Task<IResult> DetailAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        // DetailSql returns the statement as JSON text, filtered by both id and company.
        var rows = await conn.ExecuteScalarAsync<string>(new CommandDefinition(DetailSql, new { Id = id, C = companyId }, cancellationToken: ct));
        return Json(rows);
    }

    public static async Task<IResult> SubmitAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        // BranchEdgeGuard can refuse the call based on configuration before the lock or the
        // database is touched.
        if (SystemJournal.BranchEdgeGuard(cfg) is { } edge) return edge;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // One submit at a time; the row-version fence on the UPDATE stays behind it.
        await using var held = await ActionLock.TryAcquireAsync(db, "commission-stmt", id, ct);
        // A null handle means another caller holds the lock; there is no wait or retry.
        if (held is null) return ApiErrors.Conflict("COMMISSION_BUSY", "This statement is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);

        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        // The statement is loaded by id within the company, so an id from another company, or a
        // deleted row, reads as not found.
        var st = await conn.QuerySingleOrDefaultAsync<StatementRow>(new CommandDefinition("SELECT id AS Id, employee_id AS EmployeeId, statement_no AS StatementNo, period AS Period, period_from AS PeriodFrom, period_to AS PeriodTo, status AS Status,\r\n       accrual_amount AS AccrualAmount, net_amount AS NetAmount, paid_amount AS PaidAmount, facts_hash AS FactsHash, accrual_doc_id AS AccrualDocId,\r\n       payout_id AS PayoutId, prepared_by AS PreparedBy, submitted_by AS SubmittedBy, branch_id AS BranchId\r\nFROM commission_statement WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        if (st is null) return ApiErrors.NotFound($"Commission statement {id} not found.");
        // Only a DRAFT statement may be submitted; the message separates an already-submitted
        // statement from any other status.
        if (st.Status != "DRAFT") return ApiErrors.Conflict("STATEMENT_STATE", st.Status == "SUBMITTED" ? "This statement is already submitted." : $"A {st.Status.ToLowerInvariant()} statement cannot be submitted.");
        // PeriodLocked compares the statement's period with LockedThroughPeriod in the settings.
        if (PeriodLocked(settings, st.Period)) return ApiErrors.Conflict("PERIOD_LOCKED", $"Commission is locked up to {settings.LockedThroughPeriod}.");

        // The status = 'DRAFT' condition makes the update a no-op if the row changed after it was
        // read, and the zero count below turns that into a conflict.
        var updated = await conn.ExecuteAsync(new CommandDefinition("UPDATE commission_statement SET status = 'SUBMITTED', submitted_by = @U, submitted_at = now(), updated_by = @U WHERE id = @Id AND status = 'DRAFT'",
            new { Id = id, U = userId }, cancellationToken: ct));
        if (updated == 0) return ApiErrors.Conflict("STATEMENT_STATE", "The statement changed while it was being submitted.");
        // The audit entry is written only after the update has affected a row.
        await audit.WriteAsync("commission.submitted", "commission_statement", id, new { statementNo = st.StatementNo }, ct);

        // The detail is re-read after the update, so the response shows the new status and
        // submitter.
        return await DetailAsync(conn, companyId, id, ct);
    }

    public static async Task<IResult> ReopenAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } edge) return edge;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // This is the same lock key as in SubmitAsync, with the same busy response when it is
        // already held.
        await using var held = await ActionLock.TryAcquireAsync(db, "commission-stmt", id, ct);
        if (held is null) return ApiErrors.Conflict("COMMISSION_BUSY", "This statement is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);

        var st = await conn.QuerySingleOrDefaultAsync<StatementRow>(new CommandDefinition("SELECT id AS Id, employee_id AS EmployeeId, statement_no AS StatementNo, period AS Period, period_from AS PeriodFrom, period_to AS PeriodTo, status AS Status,\r\n       accrual_amount AS AccrualAmount, net_amount AS NetAmount, paid_amount AS PaidAmount, facts_hash AS FactsHash, accrual_doc_id AS AccrualDocId,\r\n       payout_id AS PayoutId, prepared_by AS PreparedBy, submitted_by AS SubmittedBy, branch_id AS BranchId\r\nFROM commission_statement WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        if (st is null) return ApiErrors.NotFound($"Commission statement {id} not found.");
        // Unlike submit, no enabled-setting or period-lock check comes before this state check.
        if (st.Status != "SUBMITTED") return ApiErrors.Conflict("STATEMENT_STATE", "Only a submitted statement can be sent back to draft.");

        // Clearing submitted_by and submitted_at means a later submit records its own submitter
        // and time.
        var updated = await conn.ExecuteAsync(new CommandDefinition("UPDATE commission_statement SET status = 'DRAFT', submitted_by = NULL, submitted_at = NULL, updated_by = @U WHERE id = @Id AND status = 'SUBMITTED'",
            new { Id = id, U = userId }, cancellationToken: ct));
        if (updated == 0) return ApiErrors.Conflict("STATEMENT_STATE", "The statement changed while it was being reopened.");
        await audit.WriteAsync("commission.reopened", "commission_statement", id, new { statementNo = st.StatementNo }, ct);
        return await DetailAsync(conn, companyId, id, ct);
    }
}
