/*
 * Exposes the endpoints that create, list, post, reverse, suspend, resume and cancel amortization
 * schedules and their period lines, using one PostgreSQL connection per request through Dapper.
 * Creation validates the request, resolves account, cost-center and source-document codes, numbers
 * the schedule under a company-and-year transaction lock, and inserts the schedule together with
 * the lines from BuildLines in one transaction. Posting reads the due worklist from LoadDueAsync.
 * For each line it takes a session advisory lock on the schedule, re-checks the line under FOR
 * UPDATE, commits a draft JV doc and submits it through IPostingEngine, then marks the line POSTED
 * and recomputes the schedule. Cancel, reverse and lifecycle changes take the same schedule lock,
 * and every endpoint that returns schedules rebuilds them through LoadSchedulesAsync.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Prepaid expenses &amp; deferred / unearned revenue over time (IFRS 15 / IAS 1): the HTTP surface, the register read
/// projection and the period-post engine.
///
/// Two domain invariants are asserted server-side:
///  - a schedule total equals the SUM of its posting lines (the schedule creates every line in ONE transaction);
///  - only a PENDING line whose schedule is ACTIVE posts, and each line posts exactly once (posted_doc_id is set).
/// </summary>
internal static class AmortizationApi
{
    /// <summary>List schedules for the tenant (the register grid).</summary>
    public static async Task<IResult> ListAsync(
        string? status, string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every public endpoint starts with this gate; a non-null result is returned as-is before
        // any scope lookup or database work.
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        // An unrecognised kind normalises to null, which the query below treats as no filter
        // rather than as an error.
        var kindFilter = NormalizeKind(kind);
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Picks at most 200 schedules, most recently updated first. The status filter accepts any
        // upper-cased value, and null (blank or ALL) disables it.
        const string ids = """
            SELECT s.id
            FROM amortization_schedule s
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted
              AND (@Status IS NULL OR s.status = @Status)
              AND (@Kind IS NULL OR s.kind = @Kind)
            ORDER BY s.updated_at DESC, s.schedule_no DESC
            LIMIT 200
            """;
        var idRows = (await conn.QueryAsync<Guid>(new CommandDefinition(ids, new
        {
            CompanyId = companyId,
            Status = NormalizeStatus(status),
            Kind = kindFilter
        }, cancellationToken: ct))).AsList();

        // LoadSchedulesAsync re-orders the picked schedules by schedule_no, so the recency order
        // only decides which 200 are returned, not their order in the response.
        var list = await LoadSchedulesAsync(conn, null, companyId, idRows, ct);
        return Results.Ok(list);
    }

    /// <summary>
    /// Create a schedule and pre-compute its lines (the last period takes the rounding remainder so they total the
    /// gross exactly); when <c>activate</c> is set the schedule is created ACTIVE so it can be posted right away.
    /// </summary>
    public static async Task<IResult> CreateAsync(
        AmortizationScheduleCreateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        var kind = NormalizeKind(req.Kind);
        if (kind is null) return ApiErrors.Validation("kind must be PREPAID or DEFERRED_INCOME.");
        if (string.IsNullOrWhiteSpace(req.Description)) return ApiErrors.Validation("description is required.");

        // The amount is rounded before the positive check, so the check and every line amount work
        // on the same rounded total.
        var total = MoneyMath.Round2(req.TotalAmount);
        if (total <= 0) return ApiErrors.Validation("totalAmount must be greater than zero.");

        if (!TryDate(req.StartDate, out var start)) return ApiErrors.Validation("startDate must be YYYY-MM-DD.");
        if (!TryDate(req.EndDate, out var end)) return ApiErrors.Validation("endDate must be YYYY-MM-DD.");
        if (end < start) return ApiErrors.Validation("endDate cannot be before startDate.");
        if (req.Periods <= 0) return ApiErrors.Validation("periods must be greater than zero.");
        // A blank frequency defaults to MONTHLY, the first allowed value handed to NormalizeEnum.
        var frequency = NormalizeEnum(req.Frequency, "MONTHLY", "QUARTERLY", "CUSTOM");
        if (frequency is null) return ApiErrors.Validation("frequency must be MONTHLY, QUARTERLY or CUSTOM.");
        // QUARTERLY steps three months per period; MONTHLY and CUSTOM step one.
        var stepMonths = frequency == "QUARTERLY" ? 3 : 1;
        // Whole months between the two dates; it is reduced by one when the end day falls before
        // start's day-of-month. Example: 2024-01-15 to 2024-03-10 gives 2 months, reduced to 1, so
        // at most 2 monthly periods are allowed.
        var spanMonths = (end.Year - start.Year) * 12 + end.Month - start.Month;
        if (start.AddMonths(spanMonths) > end) spanMonths--;
        // The limit keeps every non-final period end, start.AddMonths(i * stepMonths)-1 day, on or
        // before endDate, so period dates stay inside the schedule span.
        if ((req.Periods - 1) * stepMonths > spanMonths)
            return ApiErrors.Validation("periods cannot exceed the number of months (quarters for QUARTERLY) from startDate to endDate.");

        // A blank method defaults to STRAIGHT_PERIOD; CUSTOM passes NormalizeEnum but is refused
        // on the next line, so BuildLines only ever sees STRAIGHT_PERIOD or STRAIGHT_DAYS.
        var method = NormalizeEnum(req.Method, "STRAIGHT_PERIOD", "STRAIGHT_DAYS", "CUSTOM");
        if (method is null) return ApiErrors.Validation("method must be STRAIGHT_PERIOD, STRAIGHT_DAYS or CUSTOM.");
        if (method == "CUSTOM") return ApiErrors.Validation("custom amortization lines are not enabled in this API yet.");

        // A blank posting mode defaults to AUTO; the value is stored on the schedule, and the due
        // query in this file does not filter on it.
        var postingMode = NormalizeEnum(req.PostingMode, "AUTO", "MANUAL");
        if (postingMode is null) return ApiErrors.Validation("postingMode must be AUTO or MANUAL.");

        // Company, user and branch come from the request scope, never from the request body.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Every insert below runs in this one transaction; any early return before the commit
        // disposes it uncommitted, so a failed account or cost-center lookup leaves no schedule or
        // line behind.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Both account codes are required and must name an active, non-group, non-deleted account
        // of this company; each code is trimmed and upper-cased before the lookup.
        var (bsId, bsErr) = await ResolveAccountAsync(conn, tx, companyId, req.BalanceSheetAccountCode, "balanceSheetAccountCode", ct);
        if (bsErr is not null) return bsErr;
        var (plId, plErr) = await ResolveAccountAsync(conn, tx, companyId, req.PlAccountCode, "plAccountCode", ct);
        if (plErr is not null) return plErr;
        // A blank cost-center code is allowed and stored as null; a non-blank code that matches no
        // active cost center is a validation error.
        var (ccId, ccErr) = await ResolveCostCenterAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (ccErr is not null) return ccErr;
        // Unlike the lookups above, an unknown source document number is not an error: the
        // schedule is simply stored without a source link.
        var sourceDocId = await ResolveSourceDocAsync(conn, tx, companyId, req.SourceDocNo, ct);

        // The number is derived from the current maximum inside this transaction, under a lock
        // keyed on the company and year that is held until the transaction ends.
        var scheduleNo = await NextScheduleNoAsync(conn, tx, companyId, start.Year, ct);
        // amortized_amount is not set by this insert. The status is ACTIVE only when activate is
        // set, otherwise DRAFT, which the due worklist never picks up.
        const string insert = """
            INSERT INTO amortization_schedule
              (company_id, branch_id, schedule_no, kind, description, source_doc_id,
               total_amount, bs_account_id, pl_account_id, cost_center_id, start_date, end_date,
               periods, frequency, method, posting_mode, narration_template, status, updated_by)
            VALUES
              (@CompanyId, @BranchId, @ScheduleNo, @Kind, @Description, @SourceDocId,
               @Total, @BsAccountId, @PlAccountId, @CostCenterId, @Start::date, @End::date,
               @Periods, @Frequency, @Method, @PostingMode, @Narration, @Status, @UserId)
            RETURNING id
            """;
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(insert, new
        {
            CompanyId = companyId,
            BranchId = branchId,
            ScheduleNo = scheduleNo,
            Kind = kind,
            Description = req.Description.Trim(),
            SourceDocId = sourceDocId,
            Total = total,
            BsAccountId = bsId,
            PlAccountId = plId,
            CostCenterId = ccId,
            Start = Date(start),
            End = Date(end),
            Periods = req.Periods,
            Frequency = frequency,
            Method = method,
            PostingMode = postingMode,
            Narration = NullIfBlank(req.NarrationTemplate),
            Status = req.Activate ? "ACTIVE" : "DRAFT",
            UserId = userId
        }, transaction: tx, cancellationToken: ct));

        // BuildLines returns exactly req.Periods entries whose amounts add up to the rounded
        // total; each one is inserted as its own row, and the line status is left to the table.
        var lines = BuildLines(start, end, req.Periods, total, method, stepMonths);
        foreach (var line in lines)
        {
            const string lineInsert = """
                INSERT INTO amortization_line
                  (company_id, schedule_id, period_no, period_label, period_date, amount, updated_by)
                VALUES
                  (@CompanyId, @ScheduleId, @PeriodNo, @PeriodLabel, @PeriodDate::date, @Amount, @UserId)
                """;
            // PeriodDate is the period's last day, bound as a yyyy-MM-dd string and cast to date
            // in SQL.
            await conn.ExecuteAsync(new CommandDefinition(lineInsert, new
            {
                CompanyId = companyId,
                ScheduleId = id,
                PeriodNo = line.PeriodNo,
                PeriodLabel = line.Label,
                PeriodDate = Date(line.Date),
                Amount = line.Amount,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));
        }

        // The response is read after the commit on the same connection, outside the transaction,
        // through the shared schedule projection.
        await tx.CommitAsync(ct);
        var list = await LoadSchedulesAsync(conn, null, companyId, new[] { id }, ct);
        // Single() relies on the just-committed row matching the company filter in
        // LoadSchedulesAsync.
        return Results.Ok(list.Single());
    }

    /// <summary>The period lines that are due and not yet posted — the auto-post worklist.</summary>
    public static async Task<IResult> DueAsync(
        string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        // Without asOf the default is the server's local today, formatted and then parsed back so
        // both paths go through the same validation.
        var date = asOf ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        if (!TryDate(date, out var asOfDate)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This read takes no transaction or lock, so the list it returns can change before
        // PostDueAsync actually posts.
        var due = await LoadDueAsync(conn, null, companyId, asOfDate, null, ct);
        return Results.Ok(due);
    }

    /// <summary>
    /// Auto-post the due period lines. Each line gets a draft JV (sign-flipped for deferred income), which
    /// <see cref="IPostingEngine"/> submits; the line then flips PENDING→POSTED with the doc id — the status gate makes a
    /// retry a no-op. A posting failure stops the run and leaves the line PENDING.
    /// </summary>
    public static async Task<IResult> PostDueAsync(
        AmortizationPostDueRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        var asOfStr = req.AsOf ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        if (!TryDate(asOfStr, out var asOf)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The company's base currency becomes the JV currency. A missing or blank value, or one
        // that is not three characters after trimming, falls back to AED, and fx_rate is written
        // as 1 regardless.
        var baseCurrency = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        var currency = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED";

        // When LineIds is non-empty it narrows the worklist to those lines, but they must still be
        // due, PENDING and on an ACTIVE schedule; null or empty takes every due line in
        // period-date order.
        var due = await LoadDueAsync(conn, null, companyId, asOf, req.LineIds, ct);
        // Only lines whose submission and flip complete are collected; the count and total in the
        // response come from this list.
        var posted = new List<AmortizationPostedDto>();
        foreach (var item in due)
        {
            // The schedule lock plus `FOR UPDATE` on the line row means two workers that see the same PENDING ACTIVE
            // line cannot both build and post its JV.
            await using var schedLock = await ScheduleLockAsync(conn, item.ScheduleId, ct);
            // docId is assigned inside the transaction block and read after it commits; the skip
            // path continues before any read.
            Guid docId;
            // This short transaction only checks the gate and inserts the draft doc. It commits
            // before SubmitAsync is called, so the draft row exists in the database whether or not
            // submission then succeeds.
            await using (var tx = await conn.BeginTransactionAsync(ct))
            {
                const string lineGate = """
                    SELECT l.status AS LineStatus, s.status AS ScheduleStatus
                    FROM amortization_line l
                    JOIN amortization_schedule s ON s.id = l.schedule_id AND s.company_id = l.company_id
                    WHERE l.id = @LineId AND l.company_id = @CompanyId AND NOT l.is_deleted
                    FOR UPDATE OF l
                    """;
                // Both statuses are re-read under the row lock because the worklist was read
                // earlier without one. A line deleted since then yields null; one posted since
                // then, or whose schedule was suspended or cancelled, fails the status check.
                var gate2 = await conn.QuerySingleOrDefaultAsync<PostGate>(new CommandDefinition(lineGate,
                    new { LineId = item.LineId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
                if (gate2 is null || gate2.LineStatus != "PENDING" || gate2.ScheduleStatus != "ACTIVE")
                {
                    // Rolling back releases the row lock; the loop moves on, and the schedule
                    // advisory lock is released when this iteration's scope ends.
                    await tx.RollbackAsync(ct);
                    continue;
                }

                // Example: schedule AMS-2024-0001 with a period labelled Jan 2024 gives
                // "AMS-2024-0001 Jan 2024 amortization", which is used as the doc notes and as
                // both line narrations.
                var title = $"{item.ScheduleNo} {item.PeriodLabel} amortization";
                // Prepaid: DR expense (P&L) / CR prepaid asset (BS); deferred income: DR liability (BS) / CR revenue (P&L).
                var expenseIsPl = item.Kind == "PREPAID";
                var drAccount = expenseIsPl ? item.PlAccountCode : item.BsAccountCode;
                var crAccount = expenseIsPl ? item.BsAccountCode : item.PlAccountCode;
                // The journal lines travel in the doc's extra JSON, serialised with web defaults
                // (camelCase names). Both lines carry the same amount, so the JV balances by
                // construction.
                var extra = JsonSerializer.Serialize(new
                {
                    Source = "AMORTIZATION",
                    item.ScheduleId,
                    item.LineId,
                    item.PeriodLabel,
                    Lines = new[]
                    {
                        new { AccountCode = drAccount, Debit = item.Amount, Credit = 0m, Narration = title },
                        new { AccountCode = crAccount, Debit = 0m, Credit = item.Amount, Narration = title }
                    }
                }, WebJson);

                // The doc is a DRAFT JV dated on the period's end date, with grand_total equal to
                // the line amount and a random GUID-based placeholder number.
                const string docInsert = """
                    INSERT INTO doc
                      (company_id, branch_id, doc_type, doc_no, doc_date, status,
                       currency, fx_rate, grand_total, notes, extra, updated_by)
                    VALUES
                      (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT',
                       @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
                    RETURNING id
                    """;
                docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(docInsert, new
                {
                    CompanyId = companyId,
                    BranchId = branchId,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}",
                    DocDate = item.PeriodDate,
                    Currency = currency,
                    Amount = item.Amount,
                    Notes = title,
                    Extra = extra,
                    UserId = userId
                }, transaction: tx, cancellationToken: ct));
                await tx.CommitAsync(ct);
            }

            try
            {
                // SubmitAsync posts the draft. The returned DocId and DocNo, not the local docId,
                // are what the line flip and the response record.
                var result = await posting.SubmitAsync(docId, userId, ct);

                // The flip runs outside any transaction and is conditioned on PENDING, so if the
                // line's status has already changed the update touches nothing.
                const string flip = """
                    UPDATE amortization_line
                    SET status = 'POSTED', posted_doc_id = @DocId, posted_at = now(), updated_by = @UserId
                    WHERE id = @LineId AND company_id = @CompanyId AND status = 'PENDING'
                    """;
                await conn.ExecuteAsync(new CommandDefinition(flip,
                    new { LineId = item.LineId, DocId = result.DocId, CompanyId = companyId, UserId = userId }, cancellationToken: ct));

                // amortized_amount is recomputed from all POSTED lines rather than incremented.
                // The schedule becomes COMPLETED once no live line has another status, so a
                // REVERSED line also keeps it from completing here. Example: 12 lines with 11
                // posted stays ACTIVE; after the 12th flips it becomes COMPLETED.
                const string recompute = """
                    UPDATE amortization_schedule s
                    SET amortized_amount = COALESCE((
                            SELECT SUM(amount) FROM amortization_line l
                            WHERE l.schedule_id = s.id AND l.status = 'POSTED' AND NOT l.is_deleted), 0),
                        status = CASE
                          WHEN COALESCE((SELECT COUNT(*) FROM amortization_line l WHERE l.schedule_id = s.id AND l.status <> 'POSTED' AND NOT l.is_deleted), 0) = 0
                          THEN 'COMPLETED' ELSE s.status END,
                        updated_by = @UserId
                    WHERE s.id = @ScheduleId AND s.company_id = @CompanyId
                    """;
                await conn.ExecuteAsync(new CommandDefinition(recompute,
                    new { ScheduleId = item.ScheduleId, CompanyId = companyId, UserId = userId }, cancellationToken: ct));

                posted.Add(new AmortizationPostedDto(item.LineId, result.DocId, result.DocNo, item.Amount));
            }
            catch (TalroriaPostingException ex)
            {
                // Lines posted earlier in this run keep their POSTED state, because each flip and
                // recompute was already executed on its own.
                return ApiErrors.FromPosting(ex);
            }
        }

        // Count and amount total cover only the lines posted in this run; lines skipped at the
        // gate are not counted.
        return Results.Ok(new AmortizationPostDueResult(posted.Count, posted.Sum(r => r.Amount), posted));
    }

    /// <summary>
    /// Prepaid &amp; Deferred Register — as-of position report (IFRS 15 / IAS 1 balance-sheet-vs-P&amp;L view).
    /// Splits the schedule book into the Prepaid Expense (BS asset) and Deferred Income (BS liability) groups, each with
    /// its own ORIGINAL / AMORTISED / BALANCE totals plus an overall count, and returns only the ACTIVE / SUSPENDED /
    /// COMPLETED schedules whose start_date is on or before asOf. asOf defaults to today when omitted; CANCELLED /
    /// DRAFT schedules are excluded. Per-row fields come from the same projection the schedule grid uses.
    /// </summary>
    public static async Task<IResult> RegisterAsync(
        string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        var date = asOf ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        if (!TryDate(date, out var asOfDate)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Picks schedules that started on or before asOf, whatever their end date, so a COMPLETED
        // schedule stays listed.
        const string ids = """
            SELECT id
            FROM amortization_schedule
            WHERE company_id = @CompanyId AND NOT is_deleted
              AND start_date <= @AsOf::date AND status IN ('ACTIVE','SUSPENDED','COMPLETED')
            ORDER BY schedule_no
            """;
        var idRows = (await conn.QueryAsync<Guid>(new CommandDefinition(ids, new
        {
            CompanyId = companyId,
            AsOf = Date(asOfDate)
        }, cancellationToken: ct))).AsList();

        // asOf only decides which schedules are included; each row's total, amortized amount and
        // balance are the schedule's stored figures as read now.
        var rows = await LoadSchedulesAsync(conn, null, companyId, idRows, ct);
        // Rows are split by kind after loading; a kind other than these two would count in
        // rows.Count but in neither group's sums.
        var prepaidRows = rows.Where(r => r.Kind == "PREPAID").ToList();
        var deferredRows = rows.Where(r => r.Kind == "DEFERRED_INCOME").ToList();

        var summary = new PrepaidRegisterSummaryDto(
            prepaidRows.Sum(r => r.TotalAmount),
            prepaidRows.Sum(r => r.AmortizedAmount),
            prepaidRows.Sum(r => r.Balance),
            deferredRows.Sum(r => r.TotalAmount),
            deferredRows.Sum(r => r.AmortizedAmount),
            deferredRows.Sum(r => r.Balance),
            rows.Count);

        // asOf is echoed as yyyy-MM-dd, and rows of both kinds are returned together in
        // schedule-number order.
        return Results.Ok(new PrepaidRegisterDto(Date(asOfDate), summary, rows));
    }

    /// <summary>Cancel a schedule, optionally reversing its posted periods first. An already CANCELLED schedule is rejected.</summary>
    public static async Task<IResult> CancelAsync(
        Guid id, AmortizationCancelRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // The lock is taken before the status read, so the check and the later update cannot
        // interleave with another holder of this schedule's lock, such as the post-due loop.
        await using var schedLock = await ScheduleLockAsync(conn, id, ct);

        const string lookup = "SELECT status FROM amortization_schedule WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted";
        var current = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(lookup, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (current is null) return ApiErrors.NotFound($"Amortization schedule {id} not found.");
        // Any other status, including DRAFT, SUSPENDED and COMPLETED, may be cancelled.
        if (current == "CANCELLED") return ApiErrors.Conflict("ALREADY_CANCELLED", "This schedule is already cancelled.");

        // Reversal is opt-in; without it, POSTED lines stay POSTED and their journals stand.
        if (req?.ReversePosted == true)
        {
            // Posted lines are reversed in period order, each through the same helper that
            // ReverseLineAsync uses.
            const string postedLines = """
                SELECT id AS LineId, posted_doc_id AS PostedDocId
                FROM amortization_line
                WHERE schedule_id = @Id AND company_id = @CompanyId AND status = 'POSTED' AND NOT is_deleted
                ORDER BY period_no
                """;
            var linesToReverse = (await conn.QueryAsync<PostedLine>(new CommandDefinition(postedLines,
                new { Id = id, CompanyId = companyId }, cancellationToken: ct))).AsList();
            foreach (var line in linesToReverse)
            {
                var outcome = await ReversePostedLineAsync(conn, companyId, userId, id, line, posting, ct);
                // A failed reversal returns at once and the schedule is not cancelled. Lines
                // reversed before it stay REVERSED, because each reversal was committed in its own
                // transaction.
                if (outcome is not null) return outcome;
            }
        }

        // Stamps the status and termination fields and recomputes amortized_amount from the lines
        // still POSTED. Without reversal it keeps the posted total; with a full reversal it drops
        // to zero.
        const string cancel = """
            UPDATE amortization_schedule s
            SET status = 'CANCELLED', terminated_on = talroria_local_today(), terminate_reason = @Reason,
                amortized_amount = COALESCE((
                    SELECT SUM(amount) FROM amortization_line l
                    WHERE l.schedule_id = s.id AND l.status = 'POSTED' AND NOT l.is_deleted), 0),
                updated_by = @UserId
            WHERE s.id = @Id AND s.company_id = @CompanyId
            """;
        // PENDING lines are not touched here; they leave the due worklist because LoadDueAsync
        // requires an ACTIVE schedule.
        await conn.ExecuteAsync(new CommandDefinition(cancel, new
        {
            Id = id,
            CompanyId = companyId,
            Reason = NullIfBlank(req?.Reason),
            UserId = userId
        }, cancellationToken: ct));

        var list = await LoadSchedulesAsync(conn, null, companyId, new[] { id }, ct);
        return Results.Ok(list.Single());
    }

    /// <summary>Suspend an ACTIVE schedule (auto-post skips suspended schedules).</summary>
    public static Task<IResult> SuspendAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => SetLifecycleAsync(id, "ACTIVE", "SUSPENDED",
            "Only an ACTIVE schedule can be suspended.", ent, db, scope, ct);

    /// <summary>Resume a SUSPENDED schedule (the worklist picks it up again).</summary>
    public static Task<IResult> ResumeAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => SetLifecycleAsync(id, "SUSPENDED", "ACTIVE",
            "Only a SUSPENDED schedule can be resumed.", ent, db, scope, ct);

    /// <summary>
    /// Reverse one POSTED period line: cancel its JV, flip POSTED→REVERSED, restore COMPLETED→ACTIVE and recompute the
    /// amortized amount.
    /// </summary>
    public static async Task<IResult> ReverseLineAsync(
        Guid id, Guid lineId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Same per-schedule advisory lock as cancel and post, so a reversal cannot run while this
        // schedule's lines are being posted or cancelled.
        await using var schedLock = await ScheduleLockAsync(conn, id, ct);

        // The lookup also requires schedule_id to match, so a line id from another schedule is
        // reported as not found.
        const string lookup = """
            SELECT id AS LineId, posted_doc_id AS PostedDocId, status AS Status
            FROM amortization_line
            WHERE id = @LineId AND schedule_id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """;
        var line = await conn.QuerySingleOrDefaultAsync<PostedLine>(new CommandDefinition(lookup,
            new { LineId = lineId, Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (line is null) return ApiErrors.NotFound("That amortization period is not on this schedule.");
        // PENDING and REVERSED lines are refused here, so reversing the same line twice is
        // rejected before the helper runs.
        if (line.Status != "POSTED")
        {
            return ApiErrors.Validation($"Only a POSTED period can be reversed (this one is {line.Status}).");
        }

        // The helper cancels the JV when its status requires it, then commits the REVERSED flip
        // together with a schedule recompute.
        var outcome = await ReversePostedLineAsync(conn, companyId, userId, id, line, posting, ct);
        if (outcome is not null) return outcome;

        var list = await LoadSchedulesAsync(conn, null, companyId, new[] { id }, ct);
        return Results.Ok(list.Single());
    }

    /// <summary>
    /// Moves a schedule between two statuses with a single conditional UPDATE under the schedule
    /// lock; suspend and resume differ only in the from/to pair and the message.
    /// </summary>
    private static async Task<IResult> SetLifecycleAsync(
        Guid id, string from, string to, string message,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        await using var schedLock = await ScheduleLockAsync(conn, id, ct);

        const string flip = """
            UPDATE amortization_schedule
            SET status = @To, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND status = @From AND NOT is_deleted
            """;
        // The condition on @From makes the transition atomic: zero rows means the schedule is
        // missing, deleted or in another status.
        var updated = await conn.ExecuteAsync(new CommandDefinition(flip, new
        {
            Id = id, CompanyId = companyId, From = from, To = to, UserId = userId
        }, cancellationToken: ct));
        // The extra existence query only chooses between not-found and validation. Example:
        // resuming an ACTIVE schedule finds it, so the caller gets "Only a SUSPENDED schedule can
        // be resumed."
        if (updated == 0)
        {
            const string exists = "SELECT EXISTS (SELECT 1 FROM amortization_schedule WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)";
            var found = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(exists, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            return found
                ? ApiErrors.Validation(message)
                : ApiErrors.NotFound($"Amortization schedule {id} not found.");
        }

        var list = await LoadSchedulesAsync(conn, null, companyId, new[] { id }, ct);
        return Results.Ok(list.Single());
    }

    /// <summary>
    /// Reverse one POSTED period line's underlying JV and flip the line REVERSED. Caller holds the schedule lock.
    /// Returns null on success, or the posting error when the JV cannot be cancelled; the line then stays POSTED.
    /// </summary>
    private static async Task<IResult?> ReversePostedLineAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, Guid scheduleId, PostedLine line, IPostingEngine posting, CancellationToken ct)
    {
        // The journal is cancelled only when the doc is SUBMITTED or AMENDED; a null doc id, a
        // missing doc row or any other status goes straight to the flip.
        if (line.PostedDocId is { } docId)
        {
            const string docStatus = "SELECT status FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted";
            var status = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(docStatus,
                new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
            if (status is "SUBMITTED" or "AMENDED")
            {
                try
                {
                    // CancelAsync runs outside the local transaction; if it throws, nothing below
                    // runs.
                    await posting.CancelAsync(docId, userId, ct);
                }
                catch (TalroriaPostingException ex)
                {
                    return ApiErrors.FromPosting(ex);
                }
            }
        }

        // The flip and the recompute share one transaction, so the line status and
        // amortized_amount commit together.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Conditioned on POSTED, so a line whose status has already changed is left alone while
        // the recompute still runs.
        const string flip = "UPDATE amortization_line SET status = 'REVERSED', updated_by = @UserId " +
            "WHERE id = @LineId AND company_id = @CompanyId AND status = 'POSTED'";
        await conn.ExecuteAsync(new CommandDefinition(flip, new { LineId = line.LineId, CompanyId = companyId, UserId = userId }, transaction: tx, cancellationToken: ct));

        await RecomputeScheduleAsync(conn, tx, companyId, userId, scheduleId, ct);
        await tx.CommitAsync(ct);
        return null;
    }

    /// <summary>
    /// Re-derive the schedule's amortized_amount from its live (not-deleted) POSTED lines and step a prematurely COMPLETED
    /// status back to ACTIVE when any line is no longer posted (a period was reversed out of a completed schedule), so a
    /// reversal can never leave a schedule COMPLETED-with-a-gap.
    /// </summary>
    private static Task RecomputeScheduleAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid scheduleId, CancellationToken ct)
    {
        // Only COMPLETED moves back to ACTIVE; SUSPENDED, CANCELLED and other statuses are kept.
        // Example: total 1200 over 12 lines of 100 with one reversed gives amortized_amount 1100,
        // and COMPLETED becomes ACTIVE.
        const string sql = """
            UPDATE amortization_schedule s
            SET amortized_amount = COALESCE((
                    SELECT SUM(amount) FROM amortization_line l
                    WHERE l.schedule_id = s.id AND l.status = 'POSTED' AND NOT l.is_deleted), 0),
                status = CASE
                    WHEN s.status = 'COMPLETED' AND EXISTS (
                        SELECT 1 FROM amortization_line l
                        WHERE l.schedule_id = s.id AND l.status <> 'POSTED' AND NOT l.is_deleted)
                    THEN 'ACTIVE' ELSE s.status END,
                updated_by = @UserId
            WHERE s.id = @ScheduleId AND s.company_id = @CompanyId
            """;
        return conn.ExecuteAsync(new CommandDefinition(sql, new { ScheduleId = scheduleId, CompanyId = companyId, UserId = userId }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Serialise amortization-schedule mutations ACROSS concurrent connections with a session-level advisory lock
    /// keyed on the schedule, held until the returned handle is disposed.
    /// </summary>
    private static async Task<ScheduleLock> ScheduleLockAsync(NpgsqlConnection conn, Guid scheduleId, CancellationToken ct)
    {
        // pg_advisory_lock blocks until the key is free and belongs to the session rather than to
        // a transaction, so it outlasts commits and rollbacks until the matching
        // pg_advisory_unlock in DisposeAsync.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_lock(hashtext(@Key))", new { Key = LockKey(scheduleId) }, cancellationToken: ct));
        return new ScheduleLock(conn, scheduleId);
    }

    /// <summary>
    /// Lock and unlock both hash this string, so they must build it identically; the N format
    /// writes the GUID as 32 hex digits without hyphens.
    /// </summary>
    private static string LockKey(Guid scheduleId) => "talroria.amort.sched." + scheduleId.ToString("N");

    /// <summary>Held for the lifetime of one mutation; disposing releases the connection-scoped session lock even when the inner transaction rolls back.</summary>
    private sealed class ScheduleLock : IAsyncDisposable
    {
        /// <summary>
        /// The connection that took the lock; the unlock has to run on it because a session
        /// advisory lock belongs to that session.
        /// </summary>
        private readonly NpgsqlConnection _conn;
        private readonly Guid _scheduleId;

        public ScheduleLock(NpgsqlConnection conn, Guid scheduleId) { _conn = conn; _scheduleId = scheduleId; }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // No cancellation token is passed, so a cancelled request still sends the unlock.
                await _conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_unlock(hashtext(@Key))", new { Key = LockKey(_scheduleId) }, cancellationToken: default));
            }
            catch
            {
                // Releasing the lock must never mask the mutation's own outcome; the session lock is connection-scoped anyway.
            }
        }
    }

    // ----- internals -----

    /// <summary>A POSTED period line and the journal that booked it (null only on a defensive never-posted row).</summary>
    private sealed class PostedLine
    {
        public Guid LineId { get; set; }
        public Guid? PostedDocId { get; set; }
        /// <summary>
        /// Only the ReverseLineAsync lookup selects a status; the posted-lines query in CancelAsync
        /// leaves this at the empty default.
        /// </summary>
        public string Status { get; set; } = "";
    }

    /// <summary>Serialises the journal's extra payload to JSONB.</summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>The pessimistic line+schedule gate that serialises one period's build/post.</summary>
    private sealed class PostGate
    {
        /// <summary>
        /// Both statuses are mapped by the aliases in the post gate query.
        /// </summary>
        public string LineStatus { get; set; } = "";
        public string ScheduleStatus { get; set; } = "";
    }

    /// <summary>Full schedule row for the list / response shapes.</summary>
    private sealed class ScheduleRow
    {
        public Guid Id { get; set; }
        public string ScheduleNo { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Description { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal TotalAmount { get; set; }
        public decimal AmortizedAmount { get; set; }
        /// <summary>
        /// Date columns map to DateTime here and are formatted back to yyyy-MM-dd by
        /// Date(DateTime).
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Periods { get; set; }
        public string Frequency { get; set; } = "";
        public string Method { get; set; } = "";
        public string PostingMode { get; set; } = "";
        public string BalanceSheetAccountCode { get; set; } = "";
        public string BalanceSheetAccountName { get; set; } = "";
        public string PlAccountCode { get; set; } = "";
        public string PlAccountName { get; set; } = "";
        public string? CostCenterCode { get; set; }
        public string? SourceDocNo { get; set; }
        /// <summary>
        /// Earliest PENDING line date, or null when nothing is pending.
        /// </summary>
        public DateTime? NextPostDate { get; set; }
    }

    /// <summary>One period line grouped under its schedule.</summary>
    private sealed class LineRow
    {
        public Guid Id { get; set; }
        public Guid ScheduleId { get; set; }
        public int PeriodNo { get; set; }
        public string PeriodLabel { get; set; } = "";
        public DateTime PeriodDate { get; set; }
        public decimal Amount { get; set; }
        public string Status { get; set; } = "";
        public Guid? PostedDocId { get; set; }
        /// <summary>
        /// Comes from a LEFT JOIN on doc, so it is null when the line has no posted doc id or no
        /// doc row matches it.
        /// </summary>
        public string? PostedDocNo { get; set; }
        public DateTime? PostedAt { get; set; }
    }

    /// <summary>Due-line projection shape directly into <see cref="AmortizationDueDto"/>.</summary>
    private sealed class DueRow
    {
        public Guid LineId { get; set; }
        public Guid ScheduleId { get; set; }
        public string ScheduleNo { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Description { get; set; } = "";
        public string PeriodLabel { get; set; } = "";
        public DateTime PeriodDate { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Balance left after posting this line, never below zero; see the query in LoadDueAsync.
        /// </summary>
        public decimal BalanceAfter { get; set; }
        public string PlAccountCode { get; set; } = "";
        public string PlAccountName { get; set; } = "";
        public string BsAccountCode { get; set; } = "";
        public string BsAccountName { get; set; } = "";
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Builds schedule DTOs for a set of ids with two queries, one for the schedule heads and one
    /// for all their lines, then attaches lines to schedules in memory. Ids that are deleted or
    /// belong to another company simply drop out.
    /// </summary>
    private static async Task<List<AmortizationScheduleDto>> LoadSchedulesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // An empty id list returns an empty result without querying, for example a register with
        // no qualifying schedules.
        if (ids.Count == 0) return new List<AmortizationScheduleDto>();

        // The account joins are inner joins, so a schedule whose account row does not match is not
        // returned; cost center and source doc are optional left joins.
        const string head = """
            SELECT s.id AS Id, s.schedule_no AS ScheduleNo, s.kind AS Kind, s.description AS Description,
                   s.status AS Status, s.total_amount AS TotalAmount, s.amortized_amount AS AmortizedAmount,
                   s.start_date AS StartDate, s.end_date AS EndDate, s.periods AS Periods,
                   s.frequency AS Frequency, s.method AS Method, s.posting_mode AS PostingMode,
                   bs.code AS BalanceSheetAccountCode, bs.name AS BalanceSheetAccountName,
                   pl.code AS PlAccountCode, pl.name AS PlAccountName,
                   cc.code AS CostCenterCode, d.doc_no AS SourceDocNo,
                   (SELECT MIN(l.period_date) FROM amortization_line l
                    WHERE l.schedule_id = s.id AND l.status = 'PENDING' AND NOT l.is_deleted) AS NextPostDate
            FROM amortization_schedule s
            JOIN account bs ON bs.id = s.bs_account_id
            JOIN account pl ON pl.id = s.pl_account_id
            LEFT JOIN cost_center cc ON cc.id = s.cost_center_id
            LEFT JOIN doc d ON d.id = s.source_doc_id
            WHERE s.company_id = @CompanyId AND s.id = ANY(@Ids) AND NOT s.is_deleted
            ORDER BY s.schedule_no
            """;
        const string lines = """
            SELECT l.id AS Id, l.schedule_id AS ScheduleId, l.period_no AS PeriodNo,
                   l.period_label AS PeriodLabel, l.period_date AS PeriodDate, l.amount AS Amount,
                   l.status AS Status, l.posted_doc_id AS PostedDocId, d.doc_no AS PostedDocNo,
                   l.posted_at AS PostedAt
            FROM amortization_line l
            LEFT JOIN doc d ON d.id = l.posted_doc_id
            WHERE l.company_id = @CompanyId AND l.schedule_id = ANY(@Ids) AND NOT l.is_deleted
            ORDER BY l.period_no
            """;

        var rows = (await conn.QueryAsync<ScheduleRow>(new CommandDefinition(head, new
        {
            CompanyId = companyId,
            Ids = ids.ToArray()
        }, transaction: tx, cancellationToken: ct))).AsList();
        var lineRows = (await conn.QueryAsync<LineRow>(new CommandDefinition(lines, new
        {
            CompanyId = companyId,
            Ids = ids.ToArray()
        }, transaction: tx, cancellationToken: ct))).AsList();
        // Lines arrive sorted by period_no, and GroupBy keeps that order inside each group, so
        // every schedule's lines stay in period order.
        var lineGroups = lineRows.GroupBy(l => l.ScheduleId)
            .ToDictionary(g => g.Key, g => g.ToList());

        return rows.Select(r =>
        {
            // A schedule with no live lines gets an empty line list rather than being dropped.
            var pr = lineGroups.GetValueOrDefault(r.Id, new List<LineRow>());
            // Balance is total minus amortized, rounded: total 1200 with 300 amortized gives 900.
            // Posted times are formatted as yyyy-MM-dd HH:mm.
            return new AmortizationScheduleDto(r.Id, r.ScheduleNo, r.Kind, r.Description, r.Status,
                r.TotalAmount, r.AmortizedAmount, MoneyMath.Round2(r.TotalAmount - r.AmortizedAmount),
                Date(r.StartDate), Date(r.EndDate), r.Periods, r.Frequency, r.Method, r.PostingMode,
                r.BalanceSheetAccountCode, r.BalanceSheetAccountName, r.PlAccountCode, r.PlAccountName,
                r.CostCenterCode, r.SourceDocNo,
                r.NextPostDate is null ? null : Date(r.NextPostDate.Value),
                pr.Select(l => new AmortizationLineDto(l.Id, l.PeriodNo, l.PeriodLabel, Date(l.PeriodDate),
                    l.Amount, l.Status, l.PostedDocId, l.PostedDocNo,
                    l.PostedAt?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).ToList());
        }).ToList();
    }

    /// <summary>
    /// Returns PENDING lines of ACTIVE schedules dated on or before asOf, optionally limited to
    /// given line ids, ordered by date, then schedule number, then period.
    /// </summary>
    private static async Task<List<AmortizationDueDto>> LoadDueAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly asOf, List<Guid>? lineIds, CancellationToken ct)
    {
        // BalanceAfter subtracts the posted lines and this line from the total, clamped at zero:
        // total 1200 with 300 posted and a line of 100 gives 800. Each row counts only
        // already-posted lines, so two due rows of one schedule subtract from the same posted sum.
        const string sql = """
            SELECT l.id AS LineId, s.id AS ScheduleId, s.schedule_no AS ScheduleNo, s.kind AS Kind,
                   s.description AS Description, l.period_label AS PeriodLabel, l.period_date AS PeriodDate,
                   l.amount AS Amount,
                   GREATEST(s.total_amount - COALESCE((
                       SELECT SUM(x.amount) FROM amortization_line x
                       WHERE x.schedule_id = s.id AND x.status = 'POSTED' AND NOT x.is_deleted), 0) - l.amount, 0) AS BalanceAfter,
                   pl.code AS PlAccountCode, pl.name AS PlAccountName,
                   bs.code AS BsAccountCode, bs.name AS BsAccountName, l.status AS Status
            FROM amortization_line l
            JOIN amortization_schedule s ON s.id = l.schedule_id AND s.company_id = l.company_id
            JOIN account pl ON pl.id = s.pl_account_id
            JOIN account bs ON bs.id = s.bs_account_id
            WHERE l.company_id = @CompanyId AND NOT l.is_deleted AND NOT s.is_deleted
              AND s.status = 'ACTIVE' AND l.status = 'PENDING'
              AND l.period_date <= @AsOf::date
              AND (@HasLineIds = false OR l.id = ANY(@LineIds))
            ORDER BY l.period_date, s.schedule_no, l.period_no
            """;
        // The boolean flag decides whether the id filter applies; an empty array is still bound,
        // so the LineIds parameter always carries an array value.
        var rows = (await conn.QueryAsync<DueRow>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            AsOf = Date(asOf),
            HasLineIds = lineIds is { Count: > 0 },
            LineIds = lineIds is { Count: > 0 } ? lineIds.ToArray() : Array.Empty<Guid>()
        }, transaction: tx, cancellationToken: ct))).AsList();

        return rows.Select(r => new AmortizationDueDto(r.LineId, r.ScheduleId, r.ScheduleNo, r.Kind, r.Description,
            r.PeriodLabel, Date(r.PeriodDate), r.Amount, r.BalanceAfter, r.PlAccountCode, r.PlAccountName,
            r.BsAccountCode, r.BsAccountName, r.Status)).ToList();
    }

    /// <summary>
    /// Splits the total into one amount per period, ending each period on a calendar boundary
    /// stepped from start; the final period absorbs both leftover days and the rounding remainder.
    /// </summary>
    private static List<(int PeriodNo, string Label, DateOnly Date, decimal Amount)> BuildLines(
        DateOnly start, DateOnly end, int periods, decimal total, string method, int stepMonths)
    {
        var result = new List<(int PeriodNo, string Label, DateOnly Date, decimal Amount)>(periods);
        var remaining = total;
        // Inclusive day count of the whole span, at least 1; for example, 2024-01-01 to 2024-03-31
        // is 91 days.
        var totalDays = Math.Max(1, end.DayNumber - start.DayNumber + 1);
        for (var i = 1; i <= periods; i++)
        {
            // Periods step by stepMonths calendar months from start: one for MONTHLY, three for
            // QUARTERLY.
            var startOfPeriod = start.AddMonths((i - 1) * stepMonths);
            // Every period but the last ends the day before the next period starts; the last one
            // always ends on the schedule end date, so any leftover days fall into it.
            var endOfPeriod = i == periods ? end : start.AddMonths(i * stepMonths).AddDays(-1);
            // The label is the month and year of the period's end date, such as "Mar 2024",
            // formatted with the invariant culture.
            var label = endOfPeriod.ToString("MMM yyyy", CultureInfo.InvariantCulture);
            decimal amount;
            if (i == periods)
            {
                // The last period takes whatever remains, so the lines sum to the total exactly.
                amount = remaining;
            }
            else if (method == "STRAIGHT_DAYS")
            {
                var days = Math.Max(1, endOfPeriod.DayNumber - startOfPeriod.DayNumber + 1);
                // Example: total 100 from 2024-01-01 to 2024-03-31 in three monthly periods.
                // January gets 31/91, or 34.07; February gets 29/91, or 31.87; March takes the
                // remaining 34.06.
                amount = MoneyMath.Round2(total * days / totalDays);
            }
            else
            {
                // Each non-final period gets the same rounded share: 100 over 3 periods gives
                // 33.33 and 33.33, then the last period gets 33.34.
                amount = MoneyMath.Round2(total / periods);
            }
            // remaining is re-rounded with MoneyMath.Round2 at each step, so the last period
            // receives a value that has already been rounded.
            remaining = MoneyMath.Round2(remaining - amount);
            // The stored period date is the period's end, not its start.
            result.Add((i, label, endOfPeriod, amount));
        }

        return result;
    }

    /// <summary>
    /// Returns either an id or a validation error, never both; Guid.Empty goes with every error,
    /// and the callers return before using it.
    /// </summary>
    private static async Task<(Guid Id, IResult? Error)> ResolveAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, string field, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
            return (Guid.Empty, ApiErrors.Validation($"{field} is required."));

        const string sql = """
            SELECT id FROM account
            WHERE company_id = @CompanyId AND code = @Code AND NOT is_group AND is_active AND NOT is_deleted
            """;
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Code = code.Trim().ToUpperInvariant()
        }, transaction: tx, cancellationToken: ct));
        // The error echoes the trimmed code as the client sent it, not the upper-cased lookup key.
        return id is { } found ? (found, null) : (Guid.Empty, ApiErrors.Validation($"{field} '{code.Trim()}' is not an active posting account."));
    }

    /// <summary>
    /// Returns (null, null) for a blank code, which is what makes the cost center optional.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveCostCenterAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (null, null);
        const string sql = """
            SELECT id FROM cost_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """;
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Code = code.Trim().ToUpperInvariant()
        }, transaction: tx, cancellationToken: ct));
        return id is { } found ? ((Guid?)found, null) : (null, ApiErrors.Validation($"costCenterCode '{code.Trim()}' is not active."));
    }

    /// <summary>
    /// Matches doc_no exactly after trimming, with no upper-casing unlike account and cost-center
    /// codes; when several live docs share the number, the most recently updated one wins.
    /// </summary>
    private static async Task<Guid?> ResolveSourceDocAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? docNo, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(docNo)) return null;
        const string sql = """
            SELECT id FROM doc WHERE company_id = @CompanyId AND doc_no = @DocNo AND NOT is_deleted
            ORDER BY updated_at DESC LIMIT 1
            """;
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            DocNo = docNo.Trim()
        }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Numbers schedules per company and start year in the form AMS-year-NNNN.
    /// </summary>
    private static async Task<string> NextScheduleNoAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, int year, CancellationToken ct)
    {
        var prefix = $"AMS-{year}-";
        // pg_advisory_xact_lock is released automatically at commit or rollback, so concurrent
        // creates for the same company and year wait here until the earlier insert is committed
        // and visible.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtext(@Key))", new
        {
            Key = "talroria.amort.no." + companyId.ToString("N") + "." + year.ToString(CultureInfo.InvariantCulture)
        }, transaction: tx, cancellationToken: ct));
        // Reads the trailing four digits of each matching number and adds one to the highest,
        // giving 1 when none exist. Example: a highest of AMS-2024-0007 gives 8, formatted as
        // AMS-2024-0008.
        const string sql = """
            SELECT COALESCE(MAX(NULLIF(substring(schedule_no from '[0-9]{4}$'), '')::int), 0) + 1
            FROM amortization_schedule
            WHERE company_id = @CompanyId AND schedule_no LIKE @Prefix || '%'
            """;
        var next = await conn.ExecuteScalarAsync<int>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Prefix = prefix
        }, transaction: tx, cancellationToken: ct));
        return $"{prefix}{next:0000}";
    }

    /// <summary>
    /// Accepts only an exact yyyy-MM-dd after trimming; null or any other shape returns false.
    /// </summary>
    private static bool TryDate(string? raw, out DateOnly date)
        => DateOnly.TryParseExact(raw?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Both overloads produce invariant yyyy-MM-dd strings, the form the SQL ::date casts and the
    /// DTOs use.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string Date(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the upper-cased kind only for the two supported values; anything else, including
    /// null, becomes null.
    /// </summary>
    private static string? NormalizeKind(string? kind)
    {
        var value = kind?.Trim().ToUpperInvariant();
        return value is "PREPAID" or "DEFERRED_INCOME" ? value : null;
    }

    /// <summary>
    /// Blank or ALL means no filter; any other text is passed on upper-cased without being checked
    /// against known statuses.
    /// </summary>
    private static string? NormalizeStatus(string? status)
    {
        var value = status?.Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(value) || value == "ALL" ? null : value;
    }

    /// <summary>
    /// A blank input yields allowed[0] as the default; otherwise the trimmed, upper-cased value
    /// must be one of the allowed values, or the result is null.
    /// </summary>
    private static string? NormalizeEnum(string? raw, params string[] allowed)
    {
        var value = string.IsNullOrWhiteSpace(raw) ? allowed[0] : raw.Trim().ToUpperInvariant();
        return allowed.Contains(value, StringComparer.OrdinalIgnoreCase) ? value : null;
    }

    /// <summary>
    /// Trims non-blank text; blank or null becomes null, so optional text columns store NULL rather
    /// than whitespace.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
