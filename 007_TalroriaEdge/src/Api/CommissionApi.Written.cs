/*
 * Reads, calculates and adjusts commission statements, with most JSON built inside PostgreSQL so
 * each read handler returns one text value. CalculateAsync holds a company-wide ActionLock and one
 * transaction: it locks the period's open statements, retires the drafts' planned lines, asks
 * PlanAsync for fresh lines and then rewrites or creates one draft per salesman, keeping manual
 * adjustments and bringing in a negative carry. AdjustAsync takes the same per-statement lock key
 * as VoidAsync, so an adjustment and a void of one statement can never overlap. HashLines gives
 * each draft the fingerprint stored in facts_hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// Pieces of CommissionApi that its partial files call or its route map names and no file declared,
// written from those callers: the statement list/detail/calculate/adjust handlers and the methods they share.
public static partial class CommissionApi
{
    /// <summary>The employee record linked to a login in this company, if any.</summary>
    private static Task<Guid?> MyEmployeeAsync(NpgsqlConnection conn, Guid companyId, Guid userId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM employee WHERE company_id = @C AND app_user_id = @U AND NOT is_deleted LIMIT 1",
            new { C = companyId, U = userId }, cancellationToken: ct));

    /// <summary>
    /// The statement list as one JSON array, newest period first. Binds @C, the period range @F..@T
    /// ("yyyy-MM", null = open), the employee @E, the employees @S the caller may see (null = all) and
    /// the row cap @L; <paramref name="extra"/> is a further fixed condition on the statement alias s.
    /// </summary>
    private static string ListSql(string extra) => $"""
        SELECT COALESCE(jsonb_agg(x.j ORDER BY x.period DESC, x.no DESC), '[]'::jsonb)::text FROM (
          SELECT s.period, s.statement_no AS no, jsonb_build_object(
                   'id', s.id, 'statementNo', s.statement_no, 'status', s.status, 'period', s.period,
                   'periodFrom', s.period_from, 'periodTo', s.period_to,
                   'employeeId', s.employee_id, 'employeeCode', e.code, 'employeeName', e.name,
                   'earned', s.earned_amount, 'clawback', s.clawback_amount, 'adjustment', s.adjustment_amount,
                   'accrual', s.accrual_amount, 'net', s.net_amount, 'paid', s.paid_amount,
                   'remaining', GREATEST(0, s.net_amount - s.paid_amount), 'preparedAt', s.prepared_at, 'approvedAt', s.approved_at) AS j
          FROM commission_statement s
          JOIN employee e ON e.id = s.employee_id
          WHERE s.company_id = @C AND NOT s.is_deleted
            AND (@F::text IS NULL OR s.period >= @F::text) AND (@T::text IS NULL OR s.period <= @T::text)
            AND (@E::uuid IS NULL OR s.employee_id = @E::uuid)
            AND (@S::uuid[] IS NULL OR s.employee_id = ANY(@S::uuid[]))
            {extra}
          ORDER BY s.period DESC, s.statement_no DESC
          LIMIT @L) x
        """;

    /// <summary>
    /// What is still open for one salesman and scheme in a group of origins: the base and amount of the
    /// origins that count (sales less what returns already took back) and the latest counting sale as
    /// the representative whose rate, share and timing a takeback reuses. Null when none counts.
    /// </summary>
    private static (decimal Base, decimal Amount, OriginRec Origin)? Clawback(IEnumerable<OriginRec> group,
        Func<OriginRec, bool> counts, Guid employeeId, string schemeId)
    {
        // Only this salesman's origins under this scheme that pass the caller's test are kept, in
        // the order the group supplies them.
        var mine = group.Where(o => o.EmployeeId == employeeId && o.SchemeId == schemeId && counts(o)).ToList();
        // The representative is the last SALE in that order, or the last kept origin of any kind
        // when there is no sale.
        var rep = mine.LastOrDefault(o => o.Kind == "SALE") ?? mine.LastOrDefault();
        if (rep is null) return null;
        // The sums are plain sums, so a counting origin with negative values lowers them. Example:
        // a sale of base 1000, amount 50 and an origin of base -400, amount -20 give (600, 30, the
        // sale).
        return (mine.Sum(o => o.Base), mine.Sum(o => o.Amount), rep);
    }

    /// <summary>A collection event that brings cash in; a write-off is bad debt, not cash.</summary>
    private static bool CountsAsCashCollection(CollectedRow e) => !e.WriteOff;

    /// <summary>
    /// A fingerprint of a statement's lines: SHA-256 over (source key, scheme, amount) sorted, so the
    /// order lines are stored or planned in does not matter and 12.5 equals 12.50.
    /// </summary>
    private static string HashLines(IEnumerable<(string SourceKey, string SchemeId, decimal Amount)> lines)
    {
        // Dividing by that one strips trailing zeros from the decimal's scale, so 12.50 prints as
        // 12.5. A null scheme becomes an empty field, and invariant culture keeps the point as the
        // separator.
        var text = string.Join("\n", lines
            .Select(l => $"{l.SourceKey}|{l.SchemeId ?? ""}|{(l.Amount / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture)}")
            .OrderBy(x => x, StringComparer.Ordinal));
        // Gives 64 uppercase hex characters. The sorted lines are joined with newlines first, so
        // the same set in any order hashes the same.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Statements of a period range, an employee or a status, newest first (at most 500).</summary>
    public static async Task<IResult> ListAsync(string? from, string? to, Guid? employeeId, string? status, int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        // from and to are each optional; a given value must parse as a period, but nothing here
        // checks that from is not after to.
        if ((Blank(from) is { } f && !TryPeriod(f, out _, out _)) || (Blank(to) is { } t && !TryPeriod(t, out _, out _)))
            return ApiErrors.Validation("from and to must be YYYY-MM.");
        var st = Blank(status)?.ToUpperInvariant();
        // The status is upper-cased before the check, so "paid" passes as PAID; any other word is
        // refused before the database is opened.
        if (st is not (null or "DRAFT" or "SUBMITTED" or "APPROVED" or "PAID" or "VOID"))
            return ApiErrors.Validation("status must be DRAFT, SUBMITTED, APPROVED, PAID or VOID.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        // Unlike GetOneAsync, the list answers NotEnabled when commission is switched off.
        if (!settings.Enabled) return NotEnabled();
        // S is passed as null, so this list is not restricted to the employees a caller may see.
        // The limit defaults to 200 and is clamped to 1..500, so 0 gives 1 row and 1000 gives 500.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(ListSql("AND (@St::text IS NULL OR s.status = @St::text)"),
            new { C = companyId, F = Blank(from), T = Blank(to), E = employeeId, S = (Guid[]?)null, St = st, L = Math.Clamp(limit ?? 200, 1, 500) },
            cancellationToken: ct));
        return Json(json);
    }

    /// <summary>One statement with its lines and payouts.</summary>
    public static async Task<IResult> GetOneAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // DetailSql yields null when no statement of this company matches, which becomes a 404; no
        // settings are read, so this answers even when commission is off.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(DetailSql, new { Id = id, C = companyId }, cancellationToken: ct));
        return json is null ? ApiErrors.NotFound($"Commission statement {id} not found.") : Json(json);
    }

    /// <summary>
    /// Calculates a period (optionally one salesman) into DRAFT statements, one per salesman with lines.
    /// A salesman's draft of the period is recalculated in place: its planned lines are replaced and its
    /// manual adjustments kept. A salesman whose statement of the period is submitted is left alone and
    /// listed as skipped. Nothing is posted; the accrual is booked when a statement is approved.
    /// </summary>
    public static async Task<IResult> CalculateAsync(CalculateRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } edge) return edge;
        var period = Blank(req?.Period);
        // TryPeriod also returns the period's first and last dates, used for the plan and for the
        // new statements' period_from and period_to.
        if (period is null || !TryPeriod(period, out var from, out var to)) return ApiErrors.Validation("period must be YYYY-MM.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Keyed by company, not period, so only one calculation per company runs at a time,
        // whatever period it is for.
        await using var held = await ActionLock.TryAcquireAsync(db, "commission-calc", companyId, ct);
        if (held is null) return ApiErrors.Conflict("COMMISSION_BUSY", "Commission is being calculated by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!s.Enabled) return NotEnabled();
        // Checked before any write, so a locked period changes nothing.
        if (PeriodLocked(s, period)) return ApiErrors.Conflict("PERIOD_LOCKED", $"Commission is locked up to {s.LockedThroughPeriod}.");
        // dec is the base currency's number of decimal places, used to round each accrual.
        var (_, dec) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        // req cannot be null here, because a null request leaves period null and has already
        // returned.
        var args = new { C = companyId, P = period, E = req!.EmployeeId, U = userId };
        // FOR UPDATE holds the period's open statements until commit, so an approve or adjust
        // cannot change them in the middle of the rewrite.
        var open = (await conn.QueryAsync<(Guid Id, Guid EmployeeId, string Status)>(new CommandDefinition("""
            SELECT id, employee_id, status FROM commission_statement
            WHERE company_id = @C AND period = @P AND status IN ('DRAFT','SUBMITTED') AND NOT is_deleted AND (@E::uuid IS NULL OR employee_id = @E::uuid)
            FOR UPDATE
            """, args, tx, cancellationToken: ct))).ToList();
        // This expects at most one open draft per employee and period; a second one makes
        // ToDictionary throw before anything commits.
        var drafts = open.Where(x => x.Status == "DRAFT").ToDictionary(x => x.EmployeeId, x => x.Id);
        var submitted = open.Where(x => x.Status == "SUBMITTED").Select(x => x.EmployeeId).ToHashSet();
        // The drafts' planned lines stop counting before planning, so the plan raises them again.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE commission_line SET is_live = false, is_deleted = true, updated_by = @U WHERE statement_id = ANY(@Ids) AND kind <> 'ADJUSTMENT'",
            new { Ids = drafts.Values.ToArray(), U = userId }, tx, cancellationToken: ct));

        // Planning runs inside the same transaction, after the drafts' planned lines were retired,
        // so those lines no longer hold their origins.
        var plan = await PlanAsync(conn, tx, companyId, s, from, to, req.EmployeeId, null, dec, ct);
        // Employees missing from this map get a null branch through GetValueOrDefault when a new
        // statement is inserted.
        var branches = (await conn.QueryAsync<(Guid Id, Guid? BranchId)>(new CommandDefinition(
            "SELECT id, branch_id FROM employee WHERE company_id = @C", args, tx, cancellationToken: ct))).ToDictionary(x => x.Id, x => x.BranchId);

        var made = new List<object>();
        // Employees with a draft are included even when the plan has nothing for them, so an
        // emptied draft can be withdrawn or can keep its adjustments. Anyone with a submitted
        // statement is left out.
        var employees = plan.Lines.Select(l => l.EmployeeId).Concat(drafts.Keys).Distinct().Where(e => !submitted.Contains(e)).ToList();
        foreach (var emp in employees)
        {
            // Ordering by event date and then by source key, compared ordinally, fixes the line
            // numbers assigned below.
            var lines = plan.Lines.Where(l => l.EmployeeId == emp).OrderBy(l => l.EventDate).ThenBy(l => l.SourceKey, StringComparer.Ordinal).ToList();
            // Only a reused draft has adjustments to keep; a new statement starts at zero.
            var adjustment = drafts.TryGetValue(emp, out var draftId)
                ? await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                    "SELECT COALESCE(SUM(amount), 0) FROM commission_line WHERE statement_id = @S AND kind = 'ADJUSTMENT' AND is_live AND NOT is_deleted",
                    new { S = draftId }, tx, cancellationToken: ct))
                : 0m;
            // Adjustments that cancel out, such as +50 and -50, also count as empty, so such a
            // draft is withdrawn.
            if (lines.Count == 0 && adjustment == 0m)
            {
                // A draft the recalculation leaves empty is withdrawn.
                if (drafts.ContainsKey(emp))
                    await conn.ExecuteAsync(new CommandDefinition("UPDATE commission_statement SET is_deleted = true, updated_by = @U WHERE id = @S",
                        new { S = draftId, U = userId }, tx, cancellationToken: ct));
                continue;
            }
            // Positive lines go to earned and negative ones to clawback; zero lines are in
            // neither.
            decimal earned = lines.Where(l => l.Calc.Amount > 0).Sum(l => l.Calc.Amount);
            decimal clawback = lines.Where(l => l.Calc.Amount < 0).Sum(l => l.Calc.Amount);
            // Only the total is rounded. Example: earned 100.004, clawback -0.003, adjustment 0
            // and dec 2 give 100.001, rounded to 100.00.
            decimal accrual = Math.Round(earned + clawback + adjustment, dec, MidpointRounding.AwayFromZero);
            // Only the planned lines are hashed; kept adjustments and the carry line are not part
            // of the fingerprint.
            string hash = HashLines(lines.Select(l => (l.SourceKey, l.Calc.SchemeId, l.Calc.Amount)));
            // A negative balance of an earlier approved statement not yet carried elsewhere comes into this one.
            var carry = s.NegativeCarryForward ? await conn.QuerySingleOrDefaultAsync<(Guid Id, string? No, decimal Amount)>(new CommandDefinition("""
                SELECT p.id, p.statement_no, p.net_amount - p.paid_amount FROM commission_statement p
                WHERE p.company_id = @C AND p.employee_id = @Emp AND p.period < @P AND p.status = 'APPROVED' AND p.net_amount - p.paid_amount < 0 AND NOT p.is_deleted
                  AND NOT EXISTS (SELECT 1 FROM commission_line l JOIN commission_statement t ON t.id = l.statement_id
                                  WHERE l.kind = 'CARRY' AND l.source_key = 'CARRY:' || p.id AND l.is_live AND NOT l.is_deleted AND t.status <> 'VOID' AND NOT t.is_deleted)
                ORDER BY p.period DESC LIMIT 1
                """, new { C = companyId, Emp = emp, P = period }, tx, cancellationToken: ct)) : default;
            // When carry forward is off or nothing qualifies, carry is default, so Carried is 0
            // and net equals the accrual.
            var sums = new { Earned = earned, Claw = clawback, Adj = adjustment, Accrual = accrual, Carried = carry.Amount, Hash = hash, U = userId };
            Guid statementId;
            if (drafts.ContainsKey(emp))
            {
                statementId = draftId;
                // Net is accrual plus the carried amount. Example: an accrual of 300 with -120
                // carried in gives a net of 180.
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE commission_statement SET earned_amount = @Earned, clawback_amount = @Claw, adjustment_amount = @Adj,
                           accrual_amount = @Accrual, carried_in_amount = @Carried, net_amount = @Accrual + @Carried, facts_hash = @Hash, prepared_by = @U, prepared_at = now(), updated_by = @U
                    WHERE id = @S
                    """, new { sums.Earned, sums.Claw, sums.Adj, sums.Accrual, sums.Carried, sums.Hash, sums.U, S = statementId }, tx, cancellationToken: ct));
            }
            else
            {
                // Without an employee code on any line, the first eight hex digits of the employee
                // id stand in for it in the statement number.
                var code = lines.Select(l => l.EmployeeCode).FirstOrDefault(c => !string.IsNullOrEmpty(c)) ?? emp.ToString("N")[..8];
                var no = StatementNo(period, code);
                // A new statement starts as DRAFT with nothing paid.
                statementId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                    INSERT INTO commission_statement (company_id, employee_id, statement_no, period, period_from, period_to, status,
                        earned_amount, clawback_amount, adjustment_amount, carried_in_amount, accrual_amount, net_amount, paid_amount,
                        facts_hash, prepared_by, prepared_at, branch_id, updated_by)
                    VALUES (@C, @Emp, @No, @P, @From::date, @To::date, 'DRAFT', @Earned, @Claw, @Adj, @Carried, @Accrual, @Accrual + @Carried, 0, @Hash, @U, now(), @Branch, @U)
                    RETURNING id
                    """, new { C = companyId, Emp = emp, No = no, P = period, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue),
                        sums.Earned, sums.Claw, sums.Adj, sums.Accrual, sums.Carried, sums.Hash, sums.U, Branch = branches.GetValueOrDefault(emp) }, tx, cancellationToken: ct));
            }
            // Planned lines are numbered from 1 upward; the update that follows moves kept
            // adjustments after them.
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // Every line is written live. The snapshot stores the reasoning, timing, factor
                // and split share the calculation used.
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO commission_line (company_id, statement_id, employee_id, line_no, kind, source_key, event_date, doc_id, doc_line_id,
                        doc_no_snapshot, party_id, item_id, base_kind, base_amount, qty, rate_pct, unit_amount, amount, scheme_id, rule_id,
                        rule_snapshot, flag, reverses_line_id, is_live, updated_by)
                    VALUES (@C, @S, @Emp, @No, @Kind, @Key, @Event::date, @Doc, @DocLine, @DocNo, @Party, @Item, @BaseKind, @Base, @Qty, @Rate, @Unit,
                        @Amount, @Scheme, @Rule, @Snapshot::jsonb, @Flag, @Reverses, true, @U)
                    """, new
                {
                    C = companyId, S = statementId, Emp = emp, No = i + 1, l.Kind, Key = l.SourceKey, Event = l.EventDate.ToDateTime(TimeOnly.MinValue),
                    Doc = l.DocId, DocLine = l.DocLineId, l.DocNo, Party = l.Fact?.PartyId, Item = l.Fact?.ItemId, l.Calc.BaseKind, l.Calc.Base,
                    l.Calc.Qty, Rate = l.Calc.RatePct, Unit = l.Calc.UnitAmount, l.Calc.Amount, Scheme = l.Calc.SchemeId, Rule = l.Calc.RuleId,
                    Snapshot = JsonSerializer.Serialize(new { why = l.Calc.Why, timing = l.Timing, extra = l.Extra, factor = l.Calc.Factor, splitPct = l.SplitPct }),
                    l.Flag, Reverses = l.ReversesLineId, U = userId,
                }, tx, cancellationToken: ct));
            }
            // Kept adjustments follow the planned lines.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE commission_line l SET line_no = @N + r.rn
                FROM (SELECT id, row_number() OVER (ORDER BY line_no, id) AS rn FROM commission_line
                      WHERE statement_id = @S AND kind = 'ADJUSTMENT' AND is_live AND NOT is_deleted) r
                WHERE l.id = r.id
                """, new { S = statementId, N = lines.Count }, tx, cancellationToken: ct));
            // The carry line goes last, numbered after the renumbered adjustments. Example: five
            // planned lines and two adjustments give 6 and 7, and then carry as 8. Because the
            // retiring update turns off every non-adjustment line, CARRY included, a recalculation
            // finds the same earlier statement uncarried and brings it in once more, not twice.
            if (carry.Amount < 0m)
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO commission_line (company_id, statement_id, employee_id, line_no, kind, source_key, event_date, base_kind, base_amount, qty,
                        amount, scheme_id, rule_id, rule_snapshot, reason, is_live, updated_by)
                    VALUES (@C, @S, @Emp, (SELECT COALESCE(MAX(line_no), 0) + 1 FROM commission_line WHERE statement_id = @S), 'CARRY', 'CARRY:' || @From, @Event::date, 'CARRY', 0, 0, @A, '', 'carry', '{}'::jsonb, @R, true, @U)
                    """, new { C = companyId, S = statementId, Emp = emp, From = carry.Id.ToString(), Event = from.ToDateTime(TimeOnly.MinValue),
                        A = carry.Amount, R = "Carried from " + carry.No, U = userId }, tx, cancellationToken: ct));
            // These summaries, one per statement written, form the reply's list; withdrawn drafts
            // are not in it.
            made.Add(new { id = statementId, employeeId = emp, lines = lines.Count, accrual });
        }
        // Statements, lines and withdrawals commit together; the audit entry is written only after
        // that.
        await tx.CommitAsync(ct);
        await audit.WriteAsync("commission.calculated", "commission_statement", null,
            new { period, employeeId = req.EmployeeId, statements = made.Count, exceptions = plan.Exceptions.Count }, ct);
        // Skipped employees and plan exceptions are returned so the caller sees what was not
        // turned into a statement.
        return Results.Ok(new
        {
            period,
            statements = made,
            skippedSubmitted = submitted.ToArray(),
            exceptions = plan.Exceptions.Select(e => new { employeeCode = e.EmployeeCode, kind = e.Kind, detail = e.Detail, docNo = e.DocNo, amount = e.Amount }),
        });
    }

    /// <summary>
    /// Adds a manual adjustment line to a draft statement; the amount moves the statement's adjustment,
    /// accrual and net, and the adjustments of one statement stay within the configured ceiling.
    /// </summary>
    public static async Task<IResult> AdjustAsync(Guid id, AdjustRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } g) return g;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } edge) return edge;
        var reason = Blank(req?.Reason);
        if (reason is null) return ApiErrors.Validation("Say why the statement is being adjusted.");
        // req cannot be null here, because a null request leaves the reason null and has already
        // returned.
        if (req!.Amount == 0m) return ApiErrors.Validation("amount must not be zero.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The same key VoidAsync uses, so an adjust and a void of this statement turn each other
        // away.
        await using var held = await ActionLock.TryAcquireAsync(db, "commission-stmt", id, ct);
        if (held is null) return ApiErrors.Conflict("COMMISSION_BUSY", "This statement is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!s.Enabled) return NotEnabled();
        var st = await conn.QuerySingleOrDefaultAsync<StatementRow>(new CommandDefinition(
            StatementSelect + " WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
        if (st is null) return ApiErrors.NotFound($"Commission statement {id} not found.");
        // Only drafts take adjustments; this is checked before the amount is rounded or any write
        // starts.
        if (st.Status != "DRAFT")
            return ApiErrors.Conflict("STATEMENT_STATE", "Only a draft statement can be adjusted. Correct an approved one in the next statement.");
        if (PeriodLocked(s, st.Period)) return ApiErrors.Conflict("PERIOD_LOCKED", $"Commission is locked up to {s.LockedThroughPeriod}.");
        var (_, dec) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        // Rounded to the base currency the same way as accruals. Example: 10.005 with two decimals
        // becomes 10.01.
        var amount = Math.Round(req.Amount, dec, MidpointRounding.AwayFromZero);

        await using var tx = await conn.BeginTransactionAsync(ct);
        var before = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM(amount), 0) FROM commission_line WHERE statement_id = @Id AND kind = 'ADJUSTMENT' AND is_live AND NOT is_deleted",
            new { Id = id }, tx, cancellationToken: ct));
        // The ceiling bounds the absolute running total. Example: cap 100 with 80 already adjusted
        // refuses +30 (110) and accepts -30 (50). Returning here disposes the transaction
        // uncommitted, so nothing is written.
        if (s.AdjustmentCeiling is { } cap && Math.Abs(before + amount) > cap)
            return ApiErrors.Conflict("ADJUSTMENT_CEILING", $"Adjustments on one statement may total at most {cap:0.00} either way; this would make {before + amount:0.00}.");
        // Each adjustment gets a fresh A:-prefixed key, dated at the period's end and numbered
        // after the last existing line.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO commission_line (company_id, statement_id, employee_id, line_no, kind, source_key, event_date, base_kind, base_amount, qty,
                amount, scheme_id, rule_id, rule_snapshot, reason, is_live, updated_by)
            VALUES (@C, @S, @Emp, (SELECT COALESCE(MAX(line_no), 0) + 1 FROM commission_line WHERE statement_id = @S), 'ADJUSTMENT', @Key, @Event::date,
                'MANUAL', 0, 0, @A, '', 'adjustment', @Snapshot::jsonb, @R, true, @U)
            """, new { C = companyId, S = id, Emp = st.EmployeeId, Key = "A:" + Guid.NewGuid(), Event = st.PeriodTo, A = amount,
                Snapshot = JsonSerializer.Serialize(new { why = reason }), R = reason, U = userId }, tx, cancellationToken: ct));
        // The DRAFT condition re-checks the status under the transaction; the three amounts move
        // by the same value, so net stays accrual plus carry.
        var n = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE commission_statement SET adjustment_amount = adjustment_amount + @A, accrual_amount = accrual_amount + @A,
                   net_amount = net_amount + @A, updated_by = @U
            WHERE id = @Id AND status = 'DRAFT'
            """, new { Id = id, A = amount, U = userId }, tx, cancellationToken: ct));
        // Zero rows means the statement left DRAFT after it was read, so the inserted line is
        // rolled back with it.
        if (n == 0) { await tx.RollbackAsync(ct); return ApiErrors.Conflict("STATEMENT_STATE", "The statement changed while it was being adjusted."); }
        await tx.CommitAsync(ct);
        await audit.WriteAsync("commission.adjusted", "commission_statement", id, new { st.StatementNo, amount, reason }, ct);
        // Read back on the same connection after commit, so the reply shows the new line and
        // totals.
        return await DetailAsync(conn, companyId, id, ct);
    }
}
