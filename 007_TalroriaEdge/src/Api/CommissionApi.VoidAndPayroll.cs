using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Npgsql;
using Microsoft.AspNetCore.Http.HttpResults;
using Talroria.Contracts;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The commission engine: traced per-document origins and built-once monthly
/// statements. The engine never writes a journal line — statements and payouts post the
/// same balanced journals the books already know.
///
/// Every mutation is an <see cref="ActionLock"/> plus a DB transaction, because a running
/// app is two processes on one database — the same race DocsApi and PayrollApi guard
/// against — and locking (SelectForUpdate) the statement before any of its origins is what
/// keeps the one-origin-one-statement rule true under that race. Posting happens OUTSIDE
/// those transactions, the repo's two-phase rule: if the post fails the work is already
/// rolled back and the call answers with nothing half-done.
/// </summary>
public static partial class CommissionApi
{
    /// <summary>Void before release accrues — which is what a void IS: the
    /// accrual is credited straight back, the statement stops being a payable, every
    /// origin in it is released to close again, and the numbers are quoted back.</summary>
    public static async Task<IResult> VoidAsync(Guid id, ReasonRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IConfiguration cfg, IAuditWriter audit,
        IPostingEngine posting, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } lockout) return lockout;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var reason = Blank(req?.Reason);
        if (reason is null) return ApiErrors.Validation("Say why the statement is being voided.");

        // Keyed by the statement id, so two voids of the same statement are turned away here,
        // before either one can reach the accrual.
        await using var held = await ActionLock.TryAcquireAsync(db, "commission-stmt", id, ct);
        if (held is null)
            return ApiErrors.Conflict("COMMISSION_BUSY",
                "This statement is being changed by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct);

        var st = await conn.QuerySingleOrDefaultAsync<StatementRow>(new CommandDefinition(
            """
            SELECT id AS Id, employee_id AS EmployeeId, statement_no AS StatementNo, period AS Period, period_from AS PeriodFrom, period_to AS PeriodTo, status AS Status,
                   accrual_amount AS AccrualAmount, net_amount AS NetAmount, paid_amount AS PaidAmount, facts_hash AS FactsHash, accrual_doc_id AS AccrualDocId,
                   payout_id AS PayoutId, prepared_by AS PreparedBy, submitted_by AS SubmittedBy, branch_id AS BranchId
            FROM commission_statement WHERE id = @Id AND company_id = @C AND NOT is_deleted
            """, new { Id = id, C = companyId }, cancellationToken: ct));
        if (st is null) return ApiErrors.NotFound($"Commission statement {id} not found.");
        if (st.Status == "PAID")
            return ApiErrors.Conflict("STATEMENT_STATE",
                "A paid statement cannot be voided. Reverse the payout first, or correct it " +
                "with a negative adjustment in the next statement.");
        if (st.Status != "APPROVED")
            return ApiErrors.Conflict("STATEMENT_STATE",
                "Only an approved, unpaid statement can be voided (a draft is simply recalculated).");
        // A statement still marked APPROVED can carry a partial payroll payout (see
        // PayrollMarkPaidAsync), so the status check alone is not enough to know it is unpaid.
        if (st.PaidAmount > 0)
            return ApiErrors.Conflict("STATEMENT_STATE",
                "Part of this statement has been paid. Reverse the payouts first, then void it.");
        // Checked after the status rules, so a paid or draft statement reports its state rather
        // than the lock.
        if (PeriodLocked(s, st.Period))
            return ApiErrors.Conflict("PERIOD_LOCKED",
                $"Commission is locked up to {s.LockedThroughPeriod}.");

        // The accrual is put back exactly — and the books have to be open at its date, the
        // same guard PostingRulesApi applies before any reversal goes out.
        if (st.AccrualDocId is { } jv && !await SystemJournal.IsCancelledAsync(conn, jv, ct))
        {
            // The reversal has to land on the accrual's own document date, so the books-lock check
            // below is run against that date and not against today.
            var on = await conn.ExecuteScalarAsync<DateTime>(
                "SELECT doc_date FROM doc WHERE id = @Id",
                new { Id = jv }, cancellationToken: ct);
            if (await SystemJournal.BooksLockMessageAsync(conn, companyId, DateOnly.FromDateTime(on), ct)
                is { } locked) return ApiErrors.Conflict("BOOKS_LOCKED", locked);
            // This cancel posts outside the transaction opened below. A refused cancel (a closed
            // period, say) returns here before any statement, line or origin row has changed.
            try { await posting.CancelAsync(jv, userId, ct); }
            catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        }

        // The three updates commit together. Without that, a statement could read VOID while its
        // origins still count as settled, or the other way round.
        await using var tx = await conn.BeginTransactionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE commission_statement SET status = 'VOID', void_reason = @R, voided_by = @U, voided_at = now(), updated_by = @U WHERE id = @Id
            """, new { Id = id, R = reason, U = userId }, tx, cancellationToken: ct));
        // Released whole — close and re-settle build a fresh statement, so a voided one
        // can never chase a retained slice. Every one of its origins can be settled again.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE commission_line SET is_live = false WHERE statement_id = @Id",
            new { Id = id }, tx, cancellationToken: ct));
        // Origins are released by the statement they were frozen into, not by employee or period,
        // so only this statement's origins become free to settle again.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE commission_origin SET is_live = false WHERE frozen_statement_id = @Id",
            new { Id = id }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        await audit.WriteAsync("commission.voided", "commission_statement", id,
            new { st.StatementNo, Reason = reason }, ct);
        // Reads back on the same connection after the commit, so the reply shows VOID and the
        // released lines.
        return await DetailAsync(conn, companyId, id, ct);
    }

    // -------------------------------------------------- advances ------

    /// <summary>Advance register. The outstanding balance is computed, never stored.</summary>
    public static async Task<IResult> ListAdvancesAsync(Guid? employeeId, string? status, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // COALESCE returns '[]' when nothing matches, so the client always gets an array.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition("""
            SELECT COALESCE(jsonb_agg(jsonb_build_object('id', a.id, 'employeeId', a.employee_id, 'employeeCode', e.code, 'employeeName', e.name, 'date', a.advance_date,
              'amount', a.amount, 'recovered', a.recovered_amount, 'outstanding', a.amount - a.recovered_amount, 'status', a.status, 'account', a.pay_account_code,
              'journalNo', d.doc_no, 'reference', a.reference, 'notes', a.notes,
              'createdByName', (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM app_user u WHERE u.id = a.updated_by)) ORDER BY a.advance_date DESC, a.id DESC), '[]'::jsonb)::text
            FROM commission_advance a JOIN employee e ON e.id = a.employee_id LEFT JOIN doc d ON d.id = a.doc_id
            WHERE a.company_id = @C AND NOT a.is_deleted AND a.status <> 'PENDING' AND (@E::uuid IS NULL OR a.employee_id = @E) AND (@S::text IS NULL OR a.status = @S)
            """, new { C = companyId, E = employeeId, S = Blank(status)?.ToUpperInvariant() }, cancellationToken: ct));
        return Json(json);
    }


    // -------------------------------------------------- payroll channel ------

    /// <summary>What payroll owes each partner, per employee: the total still due and the
    /// approved statements it comes from, oldest first. Empty unless commission is enabled
    /// and paid through payroll.</summary>
    internal static async Task<Dictionary<Guid, (decimal, List<(Guid, decimal)>)>> PayrollDueAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        var result = new Dictionary<Guid, (decimal, List<(Guid, decimal)>)>();
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct, tx);
        // Any other channel, or commission switched off, returns an empty map, so payroll adds no
        // commission at all.
        if (!s.Enabled || s.PayoutChannel != "PAYROLL") return result;

        // Ordered by period and then statement number, so each employee's list runs oldest first.
        // The WHERE clause also leaves out statements already fully paid.
        var due = await conn.QueryAsync<(Guid StatementId, Guid EmployeeId, decimal Due)>(new CommandDefinition("""
            SELECT id, employee_id, net_amount - paid_amount FROM commission_statement
            WHERE company_id = @C AND status = 'APPROVED' AND net_amount > paid_amount AND NOT is_deleted ORDER BY period, statement_no
            """, new { C = companyId }, tx, cancellationToken: ct));
        foreach (var row in due)
        {
            if (!result.TryGetValue(row.EmployeeId, out var entry))
            {
                entry = (0m, new List<(Guid, decimal)>());
                result[row.EmployeeId] = entry;
            }
            entry.Item2.Add((row.StatementId, row.Due));
            // A value tuple read out of the dictionary is a copy. The list inside it is shared, so
            // Add is seen, but the running total has to be written back. Example: dues of 300 then
            // 200 for one employee leave (500, [s1, s2]).
            result[row.EmployeeId] = (entry.Item1 + row.Due, entry.Item2);
        }
        return result;
    }

    /// <summary>The commission statements a payslip pays, read from its lines JSON.</summary>
    private static IEnumerable<(Guid StatementId, decimal Amount)> ParseAllocations(string? json)
    {
        // Empty or blank JSON, or a root that is not an array, yields nothing and so pays no
        // statements.
        if (string.IsNullOrWhiteSpace(json)) yield break;
        var root = JsonSerializer.Deserialize<JsonElement>(json);
        if (root.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in root.EnumerateArray())
            yield return (item.GetProperty("statementId").GetGuid(), item.GetProperty("amount").GetDecimal());
    }

    /// <summary>True when another generated payroll run has posted its approval journal for
    /// a slip that pays this statement but has not finished.</summary>
    internal static async Task<bool> PayrollApprovalPendingAsync(NpgsqlConnection conn, Guid companyId, Guid statementId, Guid? exceptRunId, CancellationToken ct)
    {
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1 FROM payroll_run r
              JOIN payslip p ON p.run_id = r.id AND NOT p.is_deleted
              JOIN doc d ON d.company_id = r.company_id AND d.doc_type = 'JV' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
                        AND d.extra->>'source' = 'PAYROLL_APPROVAL' AND d.extra->>'runId' = r.id::text
              WHERE r.company_id = @C AND r.status = 'GENERATED' AND NOT r.is_deleted AND (@Except::uuid IS NULL OR r.id <> @Except::uuid)
                AND jsonb_typeof(p.lines->'commissionStatements') = 'array'
                AND p.lines->'commissionStatements' @> jsonb_build_array(jsonb_build_object('statementId', @S::text)))
            """, new { C = companyId, S = statementId, Except = exceptRunId }, cancellationToken: ct));
    }

    /// <summary>Re-checks every statement a payroll run's slips pay before the run posts:
    /// still approved and still owing at least what the slip pays. Null when all hold.</summary>
    internal static async Task<string?> PayrollCheckAsync(NpgsqlConnection conn, Guid companyId, List<(string Lines, Guid EmployeeId)> slips, CancellationToken ct, Guid? runId = null)
    {
        foreach (var (lines, _) in slips)
        {
            foreach (var (stmt, amount) in ParseAllocations(lines))
            {
                // Checked first, because a statement paid by a half-finished run can still look
                // approved and owing here.
                if (await PayrollApprovalPendingAsync(conn, companyId, stmt, runId, ct))
                    return "Another payroll run posted its approval for a commission statement on this slip but did not finish. Finish that run first, then generate this one again.";

                var row = await conn.QuerySingleOrDefaultAsync<(string StatementNo, string Status, decimal Owed)?>(new CommandDefinition(
                    "SELECT statement_no, status, net_amount - paid_amount FROM commission_statement WHERE id = @Id AND company_id = @C AND NOT is_deleted",
                    new { Id = stmt, C = companyId }, cancellationToken: ct));
                // A slip may pay less than what is owed but never more. A missing row, or any
                // status other than APPROVED, fails the whole run.
                if (row is null || row.Value.Status != "APPROVED" || row.Value.Owed < amount)
                    return $"Commission statement {row?.StatementNo ?? stmt.ToString()} changed after this payroll run was generated " +
                           $"(it is {row?.Status.ToLowerInvariant() ?? "missing"}, {(row?.Owed ?? 0m):0.00} still owed, the slip pays {amount:0.00}). " +
                           "Generate the payroll run again.";
            }
        }
        // Null means every allocation on every slip still holds, and slips with no allocations
        // pass.
        return null;
    }

    internal static async Task<string?> PayableAccountAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => (await LoadSettingsAsync(conn, companyId, ct)).Item1.PayableAccount;

    /// <summary>Records a payroll payout for every statement the run's slips pay and moves
    /// each statement's paid amount on, inside the run's posting transaction.</summary>
    internal static async Task PayrollMarkPaidAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid runId, Guid docId,
        string payAccount, List<(string Lines, Guid EmployeeId)> slips, Guid userId, CancellationToken ct)
    {
        // Payouts take the journal's document date, not the run date or today.
        var date = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition(
            "SELECT doc_date FROM doc WHERE id = @Id",
            new { Id = docId }, tx, cancellationToken: ct));
        // Runs inside the caller's transaction, so payout rows and paid amounts commit or roll
        // back together with the run's posting.
        foreach (var (lines, emp) in slips)
        {
            foreach (var (stmt, amount) in ParseAllocations(lines))
            {
                // One payout row is written per statement per slip, all pointing at the run's
                // journal. The statement keeps only the newest payout id.
                var payoutId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                    INSERT INTO commission_payout (company_id, statement_id, employee_id, payout_date, channel, amount, pay_account_code, doc_id, status, payroll_run_id, notes, updated_by)
                    VALUES (@C, @S, @Emp, @Date::date, 'PAYROLL', @Amount, @Acc, @Doc, 'POSTED', @Run, 'Paid through payroll', @U) RETURNING id
                    """, new { C = companyId, S = stmt, Emp = emp, Date = date, Amount = amount, Acc = payAccount, Doc = docId, Run = runId, U = userId },
                    tx, cancellationToken: ct));
                // In PostgreSQL, every SET expression reads the row as it was before the update,
                // so both uses of paid_amount see the old value. Example: net 1000, paid 600, A
                // 400 gives 1000 >= 1000, so the statement becomes PAID. With A 300 it stays
                // APPROVED at 900 paid.
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE commission_statement SET paid_amount = paid_amount + @A, status = CASE WHEN paid_amount + @A >= net_amount THEN 'PAID' ELSE 'APPROVED' END, payout_id = @P, updated_by = @U
                    WHERE id = @S
                    """, new { S = stmt, A = amount, P = payoutId, U = userId }, tx, cancellationToken: ct));
            }
        }
    }

    /// <summary>
    /// Invariant culture with a fixed pattern gives the same date text, for example 2024-03-05,
    /// whatever the server's culture is.
    /// </summary>
    private static string DateKey(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Resolves a document's commission split to employees. No split gives no
    /// shares and no error; a bad split gives the reason.</summary>
    private static (List<(Guid, string, decimal)>?, string?) ResolveShares(FactRow row, Dictionary<string, (Guid, Guid?, string)> byCode)
    {
        if (string.IsNullOrWhiteSpace(row.SplitJson)) return (null, null);
        List<SplitShare>? split;
        try
        {
            split = JsonSerializer.Deserialize<List<SplitShare>>(row.SplitJson, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            return (null, "The commission split on this document is not readable.");
        }
        // An empty list is treated like no split at all: no shares and no error.
        if (split is null || split.Count == 0) return (null, null);
        // Percentages are checked before any employee lookup, so a bad total is reported ahead of
        // an unknown code.
        if (CommissionMath.ValidateSplit(split.Select(x => x.Pct).ToList()) is { } invalid) return (null, invalid);

        var shares = new List<(Guid, string, decimal)>();
        foreach (var share in split)
        {
            // Codes are trimmed and upper-cased, both for the lookup and for the stored code, so a
            // split written in another case still matches.
            if (!byCode.TryGetValue(share.EmployeeCode.Trim().ToUpperInvariant(), out var who))
                return (null, $"The split names an unknown employee '{share.EmployeeCode}'.");
            shares.Add((who.Item1, share.EmployeeCode.Trim().ToUpperInvariant(), share.Pct));
        }
        // Compared by employee id, not by code, so the same person named twice is refused either
        // way.
        if (shares.Select(x => x.Item1).Distinct().Count() != shares.Count)
            return (null, "The split names the same person twice.");
        return (shares, null);
    }

    private static OriginRec ToRec(OriginRow r) => new()
    {
        FactId = r.FactId, EmployeeId = r.EmployeeId, EmployeeCode = r.EmployeeCode, Kind = r.Kind, Timing = r.Timing,
        DocId = r.DocId, DocLineId = r.DocLineId, ItemId = r.ItemId, SchemeId = r.SchemeId ?? "", RuleId = r.RuleId ?? "",
        BaseKind = r.BaseKind, Base = r.Base, Qty = r.Qty, Amount = r.Amount, Factor = r.Factor, SplitPct = r.Split,
        Net = r.Net, Gp = r.Gp, Rate = r.Rate, Unit = r.Unit, EventDate = DateOnly.FromDateTime(r.EventDate), FromDb = true
    };
}
