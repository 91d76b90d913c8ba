/*
 * Manages amortization schedules stored in PostgreSQL through Dapper, exposed as HTTP handlers
 * plus one entry point for unattended runs. Creation validates the request, resolves the accounts,
 * cost centre, source document and branch, numbers the schedule, and inserts it with the period
 * lines from BuildLines, all in one transaction. Due periods are read by LoadDueRowsAsync and
 * drained by PostDueCoreAsync, which writes a DRAFT JV for each line and passes it to the posting
 * engine for submit. Posting, reversal, cancel and suspend/resume each take a per-schedule
 * advisory lock on their connection before they read a status, so for any one schedule these flows
 * run one at a time. Every read and write is filtered by the caller's company id.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Amortization schedules — spreading a prepaid expense (or deferred income)
/// over its periods. Each due period posts as a journal voucher through the
/// posting engine, which keeps the final say over whether it may post.
/// Every endpoint is gated by the amortization feature entitlement.
/// </summary>
internal static class AmortizationApi
{
    /// <summary>
    /// Web defaults serialise with camelCase names, so the anonymous payloads keep keys such as
    /// source and lineId. The adoption query in PostDueCoreAsync reads the same keys back with
    /// extra-&gt;&gt;'source' and extra-&gt;&gt;'lineId'.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The outcome of one drain: the lines posted or adopted, the lines skipped with a reason, and
    /// the first posting refusal. PostDueCoreAsync fills FirstRefusal only when continueOnRefusal
    /// is false.
    /// </summary>
    private sealed record PostRun(List<AmortizationPostedDto> Posted,
        List<AmortizationSkippedDto> Skipped, TalroriaPostingException? FirstRefusal);

    /// <summary>List schedules. GET /api/amortization?status=&kind=</summary>
    public static async Task<IResult> ListAsync(
        string? status, string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every handler begins with this gate. A non-null result is returned unchanged and nothing
        // after it runs.
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        // An unrecognised or blank kind becomes null, which the query below treats as no filter
        // rather than as an error.
        var kindFilter = NormalizeKind(kind);
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Ids are selected first: the 200 most recently updated schedules, with schedule_no
        // breaking ties. LoadSchedulesAsync then expands them. The status value is only trimmed
        // and upper-cased, so a blank value or ALL disables that filter and an unknown status
        // simply matches nothing.
        var ids = (await conn.QueryAsync<Guid>(new CommandDefinition("""
            SELECT s.id
            FROM amortization_schedule s
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted
              AND (@Status IS NULL OR s.status = @Status)
              AND (@Kind IS NULL OR s.kind = @Kind)
            ORDER BY s.updated_at DESC, s.schedule_no DESC
            LIMIT 200
            """, new { CompanyId = companyId, Status = NormalizeStatus(status), Kind = kindFilter }, cancellationToken: ct))).AsList();

        // LoadSchedulesAsync orders its result by schedule_no, so the response is not in the
        // updated_at order that picked the 200 rows.
        var list = await LoadSchedulesAsync(conn, null, companyId, ids, ct);

        return Results.Ok(list);
    }

    /// <summary>
    /// Create a schedule, ACTIVE or DRAFT, together with its full period series
    /// in one transaction.
    /// POST /api/amortization
    /// </summary>
    public static async Task<IResult> CreateAsync(
        AmortizationScheduleCreateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        var kind = NormalizeKind(req.Kind);
        if (kind is null) return ApiErrors.Validation("kind must be PREPAID or DEFERRED_INCOME.");
        if (string.IsNullOrWhiteSpace(req.Description)) return ApiErrors.Validation("description is required.");

        // The total is rounded to two places before the check, so an amount of 0.004 rounds to 0
        // and is refused.
        var total = MoneyMath.Round2(req.TotalAmount);
        if (total <= 0m) return ApiErrors.Validation("totalAmount must be greater than zero.");

        if (!TryDate(req.StartDate, out var start)) return ApiErrors.Validation("startDate must be YYYY-MM-DD.");
        if (!TryDate(req.EndDate, out var end)) return ApiErrors.Validation("endDate must be YYYY-MM-DD.");
        // An end date equal to the start date passes this check.
        if (end < start) return ApiErrors.Validation("endDate cannot be before startDate.");
        if (req.Periods <= 0) return ApiErrors.Validation("periods must be greater than zero.");

        // A blank frequency becomes MONTHLY, the first allowed value. The same NormalizeEnum rule
        // gives STRAIGHT_PERIOD for a blank method and AUTO for a blank posting mode.
        var frequency = NormalizeEnum(req.Frequency, "MONTHLY", "QUARTERLY", "CUSTOM");
        if (frequency is null) return ApiErrors.Validation("frequency must be MONTHLY, QUARTERLY or CUSTOM.");

        var method = NormalizeEnum(req.Method, "STRAIGHT_PERIOD", "STRAIGHT_DAYS", "CUSTOM");
        if (method is null) return ApiErrors.Validation("method must be STRAIGHT_PERIOD, STRAIGHT_DAYS or CUSTOM.");
        // CUSTOM is a valid value for NormalizeEnum, but this line rejects it before any database
        // work.
        if (method == "CUSTOM") return ApiErrors.Validation("custom amortization lines are not enabled in this API yet.");

        var postingMode = NormalizeEnum(req.PostingMode, "AUTO", "MANUAL");
        if (postingMode is null) return ApiErrors.Validation("postingMode must be AUTO or MANUAL.");

        // QUARTERLY steps three months per period; MONTHLY and CUSTOM step one.
        var stepMonths = frequency == "QUARTERLY" ? 3 : 1;

        // The end date must reach the last period, so a short end date cannot
        // silently produce fewer postings than the plan says.
        var requiredEnd = start.AddMonths((req.Periods - 1) * stepMonths);
        // For example, 4 monthly periods starting on the 15th need an end date no earlier than the
        // 15th three months later, and 4 quarterly periods need one nine months later. A later end
        // date is accepted, and BuildLines then stretches the last period to reach it.
        if (requiredEnd > end)
            return ApiErrors.Validation(
                $"{req.Periods} {(stepMonths == 3 ? "quarterly" : "monthly")} periods do not fit between {Date(start)} and {Date(end)}; " +
                $"reduce the periods or move the end date.");

        // branchId starts as the caller's scope branch. It is replaced below only when a branch
        // code is given or when the source document carries a branch.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        Guid? branchId = await scope.BranchIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The account, cost-centre and branch lookups, the number allocation and every insert
        // share this transaction. An early validation return disposes it without a commit, so
        // nothing is written.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Each resolver returns either an id or a finished error result. The error is checked
        // first because a failed account lookup comes back as Guid.Empty.
        var bs = await ResolveAccountAsync(conn, tx, companyId, req.BalanceSheetAccountCode, "balanceSheetAccountCode", ct);
        if (bs.Error is { } badBs) return badBs;
        var pl = await ResolveAccountAsync(conn, tx, companyId, req.PlAccountCode, "plAccountCode", ct);
        if (pl.Error is { } badPl) return badPl;
        var cc = await ResolveCostCenterAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (cc.Error is { } badCc) return badCc;
        // An unknown source document number gives null rather than an error, and the schedule is
        // then stored without a source link.
        Guid? sourceDocId = await ResolveSourceDocAsync(conn, tx, companyId, req.SourceDocNo, ct);

        if (!string.IsNullOrWhiteSpace(req.BranchCode))
        {
            var wanted = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM branch WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
                """, new { CompanyId = companyId, Code = req.BranchCode.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
            if (wanted is not { } wantedBranch)
                return ApiErrors.Validation($"branchCode '{req.BranchCode.Trim()}' not found.");
            // RequireBranchAsync rules on whether the caller may use this branch, and the value it
            // returns becomes the schedule's branch.
            branchId = await scope.RequireBranchAsync(wantedBranch, ct);
        }
        else if (sourceDocId is { } adoptedDocId)
        {
            // Without an explicit branch the schedule follows the branch of
            //  its source document.
            var docBranch = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT branch_id FROM doc WHERE id = @Id
                """, new { Id = adoptedDocId }, tx, cancellationToken: ct));
            // A source document without a branch leaves the scope branch in place.
            if (docBranch is { } inheritedBranch) branchId = await scope.RequireBranchAsync(inheritedBranch, ct);
        }

        // The number uses the year of the start date, not the year the schedule is created.
        var scheduleNo = await NextScheduleNoAsync(conn, tx, companyId, start.Year, ct);

        // Activate chooses ACTIVE, otherwise DRAFT. A DRAFT schedule never appears in the due list
        // or in any drain, because those read only ACTIVE schedules.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO amortization_schedule
              (company_id, branch_id, schedule_no, kind, description, source_doc_id,
               total_amount, bs_account_id, pl_account_id, cost_center_id, start_date, end_date,
               periods, frequency, method, posting_mode, narration_template, status, updated_by)
            VALUES
              (@CompanyId, @BranchId, @ScheduleNo, @Kind, @Description, @SourceDocId,
               @Total, @BsAccountId, @PlAccountId, @CostCenterId, @Start::date, @End::date,
               @Periods, @Frequency, @Method, @PostingMode, @Narration, @Status, @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId,
            BranchId = branchId,
            ScheduleNo = scheduleNo,
            Kind = kind,
            Description = req.Description.Trim(),
            SourceDocId = sourceDocId,
            Total = total,
            BsAccountId = bs.AccountId,
            PlAccountId = pl.AccountId,
            CostCenterId = cc.CostCenterId,
            Start = Date(start),
            End = Date(end),
            Periods = req.Periods,
            Frequency = frequency,
            Method = method,
            PostingMode = postingMode,
            Narration = NullIfBlank(req.NarrationTemplate),
            Status = req.Activate ? "ACTIVE" : "DRAFT",
            UserId = userId,
        }, tx, cancellationToken: ct));

        // even months, remainder in the last, so the lines sum to the total exactly
        var lineRows = BuildLines(start, end, req.Periods, total, method, stepMonths);
        // One insert runs per period inside the same transaction. An exception from any insert
        // disposes the transaction uncommitted, so neither the schedule nor its lines remain.
        foreach (var line in lineRows)
        {
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO amortization_line
                  (company_id, schedule_id, period_no, period_label, period_date, amount, updated_by)
                VALUES
                  (@CompanyId, @ScheduleId, @PeriodNo, @PeriodLabel, @PeriodDate::date, @Amount, @UserId)
                """, new { CompanyId = companyId, ScheduleId = id, line.PeriodNo, line.PeriodLabel,
                          PeriodDate = Date(line.PeriodDate), line.Amount, UserId = userId }, tx, cancellationToken: ct));
        }

        // After the commit, the schedule is reloaded on the same connection without a transaction,
        // which returns the stored row with its account names and lines.
        await tx.CommitAsync(ct);
        var schedule = (await LoadSchedulesAsync(conn, null, companyId, [id], ct)).Single();
        return Results.Ok(schedule);
    }

    /// <summary>
    /// Due amortization. GET /api/amortization/due?asOf=YYYY-MM-DD
    /// </summary>
    public static async Task<IResult> DueAsync(
        string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        // Without asOf the server's local date is used. It is formatted and then parsed again, so
        // it goes through the same validation as a supplied value.
        var raw = asOf ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        if (!TryDate(raw, out var date)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // With autoOnly false this lists PENDING lines of ACTIVE schedules dated on or before the
        // date, for MANUAL and AUTO schedules alike.
        var due = await LoadDueAsync(conn, null, companyId, date, null, ct);
        return Results.Ok(due);
    }

    /// <summary>
    /// Post due schedule periods into the ordinary submitted-JV ledger.
    /// POST /api/amortization/post-due
    /// </summary>
    public static async Task<IResult> PostDueAsync(
        AmortizationPostDueRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        var rawAsOf = req.AsOf ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        if (!TryDate(rawAsOf, out var asOf)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        Guid? branchId = await scope.BranchIdAsync(ct);
        // When LineIds is non-empty only those lines are considered, otherwise every due line.
        // MANUAL and AUTO schedules are both included, and everything posts as the logged-in user
        // from the request scope.
        var run = await PostDueCoreAsync(db, posting, companyId, userId, branchId, asOf, req.LineIds,
            autoOnly: false, continueOnRefusal: false, ct: ct);

        // Lines posted before the refusal stay posted, but the response carries only the refusal.
        if (run.FirstRefusal is { } refusal)
            return ApiErrors.FromPosting(refusal);
        // The count and the sum include JVs that were adopted, because PostDueCoreAsync lists
        // those as posted too.
        return Results.Ok(new AmortizationPostDueResult(
            run.Posted.Count, run.Posted.Sum(r => r.Amount), run.Posted));
    }

    /// <summary>
    /// The unattended tick: posts every DUE period of every ACTIVE AUTO
    /// schedule, as the schedule's recorded user. Continues past a refused
    /// period (one refusal must not stall the rest) and SKIPS anything behind
    /// a still-blocked earlier period of the same schedule. Writes an audit
    /// entry only when something was posted or skipped.
    /// </summary>
    public static async Task<AmortizationAutoRunResult> RunAutoAsync(
        NpgsqlDataSource db, IPostingEngine posting, Guid companyId, DateOnly asOf,
        Guid? actingUserId, CancellationToken ct)
    {
        // No acting branch is passed, so each JV takes its schedule's branch, or the company's
        // first active branch when the schedule has none.
        var run = await PostDueCoreAsync(db, posting, companyId, actingUserId, null, asOf,
            lineIds: null, autoOnly: true, continueOnRefusal: true, ct: ct);

        // PostedAmount is a plain sum of the posted line amounts. The audit row below reuses these
        // same values.
        var result = new AmortizationAutoRunResult(
            asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            run.Posted.Count,
            run.Posted.Sum(r => r.Amount),
            run.Posted, run.Skipped);

        // A run where nothing was due writes no audit row. entity_id is NULL because one run can
        // touch many schedules.
        if (run.Posted.Count > 0 || run.Skipped.Count > 0)
        {
            // The audit insert opens its own connection, separate from the one the drain used, and
            // runs outside any transaction.
            await using var conn = await db.OpenConnectionAsync(ct);
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
                VALUES (@CompanyId, @UserId, 'amortization.auto.run', 'amortization_schedule', NULL, @Data::jsonb)
                """, new
            {
                CompanyId = companyId,
                UserId = actingUserId,
                Data = JsonSerializer.Serialize(new
                {
                    asOf = result.AsOf,
                    posted = result.PostedCount,
                    amount = result.PostedAmount,
                    docs = run.Posted.Select(p => p.DocNo),
                    skipped = run.Skipped.Select(k => new { k.ScheduleNo, k.PeriodLabel, k.Reason }),
                }, WebJson),
            }, cancellationToken: ct));
        }

        return result;
    }

    /// <summary>Posts DUE schedule lines. For the explicit endpoint a refusal
    /// stops the batch (the operator gets the reason); for the auto tick it is
    /// recorded and the batch continues.</summary>
    private static async Task<PostRun> PostDueCoreAsync(
        NpgsqlDataSource db, IPostingEngine posting, Guid companyId, Guid? actingUserId, Guid? actingBranchId,
        DateOnly asOf, List<Guid>? lineIds, bool autoOnly, bool continueOnRefusal, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // The base currency is trimmed and upper-cased because it is stamped on every JV draft
        // this run creates.
        var currency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT base_currency FROM company WHERE id = @CompanyId
            """, new { CompanyId = companyId }, cancellationToken: ct)))?.Trim().ToUpperInvariant();
        // A missing base currency, or one that is not three letters long, falls back to a fixed
        // three-letter code.
        if (string.IsNullOrWhiteSpace(currency) || currency.Length != 3) currency = "AED";
        // A branch-login operator's period posts into their own location;
        //  otherwise into the company's first active branch.
        var branchId = actingBranchId ?? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM branch WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1
            """, new { CompanyId = companyId }, cancellationToken: ct));
        // Rows arrive ordered by period date, then schedule number, then period number. Within one
        // schedule an earlier period is therefore always met before a later one, and the
        // blockedSchedules check relies on that order.
        var allRows = await LoadDueRowsAsync(conn, null, companyId, asOf, lineIds, autoOnly, ct);
        var posted = new List<AmortizationPostedDto>();
        var skipped = new List<AmortizationSkippedDto>();
        // schedules already skipped this run — nothing behind a blocked
        //  period may post before it
        var blockedSchedules = new HashSet<Guid>();
        // Set once and never overwritten. It is returned only in stop-on-refusal mode.
        TalroriaPostingException? firstRefusal = null;
        foreach (var row in allRows)
        {
            // Later lines of a blocked schedule are recorded as skipped and are not attempted.
            if (blockedSchedules.Contains(row.ScheduleId))
            {
                skipped.Add(new AmortizationSkippedDto(
                    row.LineId, row.ScheduleNo, row.PeriodLabel, Date(row.PeriodDate),
                    "An earlier period of this schedule is not posted yet; it posts first."));
                continue;
            }
            // The posting user. The auto-run acts in the name of the user
            //  recorded on the schedule, falling back to the acting user when
            //  none is recorded. The explicit drain posts as the logged-in user.
            var postUserId = autoOnly ? (row.OwnerUserId ?? actingUserId) : actingUserId;
            // With no user to post as, the line is skipped and its schedule is blocked, so every
            // later period of that schedule in this run is skipped too.
            if (postUserId is not { } pu)
            {
                skipped.Add(new AmortizationSkippedDto(
                    row.LineId, row.ScheduleNo, row.PeriodLabel, Date(row.PeriodDate),
                    "No user is recorded on this schedule."));
                blockedSchedules.Add(row.ScheduleId);
                continue;
            }
            // The schedule's own mutex. A reversal takes the same lock, so a
            // concurrent reverse cannot interleave between the status check
            // and the post. The re-check under the lock
            // also catches a second drain re-attempting a line just posted.
            await using var schedLock = await ScheduleLockAsync(conn, row.ScheduleId, ct);
            // Company-scoped so a drain can never post another company's line.
            await using var lockTx = await conn.BeginTransactionAsync(ct);
            // The advisory lock and lockTx are declared with await using inside the loop body, so
            // both are released at the end of each iteration, including on continue and break.
            // This re-read catches anything that changed after the due query ran.
            var locked = await conn.QuerySingleOrDefaultAsync<PostGate>(new CommandDefinition("""
                SELECT l.status AS LineStatus, s.status AS ScheduleStatus, s.branch_id AS BranchId
                FROM amortization_line l
                JOIN amortization_schedule s ON s.id = l.schedule_id AND s.company_id = l.company_id
                WHERE l.id = @LineId AND l.company_id = @CompanyId AND NOT l.is_deleted
                FOR UPDATE OF l
                """, new { LineId = row.LineId, CompanyId = companyId }, lockTx, cancellationToken: ct));
            // A line that in the meantime became POSTED, REVERSED or deleted, or whose schedule is
            // no longer ACTIVE, is dropped silently and listed neither as posted nor as skipped.
            if (locked is null || locked.LineStatus != "PENDING" || locked.ScheduleStatus != "ACTIVE")
            {
                await lockTx.RollbackAsync(ct);
                continue;
            }

            // A submitted JV that already carries this line id is adopted
            // instead of posting the period a second time.
            var adoptedDoc = await conn.QuerySingleOrDefaultAsync<AdoptedDoc>(new CommandDefinition("""
                SELECT id AS Id, doc_no AS DocNo FROM doc
                WHERE company_id = @CompanyId AND doc_type = 'JV' AND status = 'SUBMITTED' AND NOT is_deleted
                  AND extra->>'source' = 'AMORTIZATION' AND extra->>'lineId' = @LineKey
                LIMIT 1
                """, new { CompanyId = companyId, LineKey = row.LineId.ToString() }, lockTx, cancellationToken: ct));
            if (adoptedDoc is not null)
            {
                // The rollback releases the row lock first. MarkLinePostedAsync then runs outside
                // any transaction while the advisory lock is still held, and its status =
                // 'PENDING' filter keeps it from marking a line twice.
                await lockTx.RollbackAsync(ct);
                await MarkLinePostedAsync(conn, companyId, pu, row.ScheduleId, row.LineId, adoptedDoc.Id, ct);
                posted.Add(new AmortizationPostedDto(row.LineId, adoptedDoc.Id, adoptedDoc.DocNo, row.Amount));
                continue;
            }

            // The label serves as the JV notes and as the narration on both ledger lines.
            var label = row.ScheduleNo + " " + row.PeriodLabel + " amortization";
            // PREPAID debits the P&L account and credits the balance sheet account;
            // DEFERRED_INCOME does the reverse. For example, a prepaid period of 100.00 posts Dr
            // expense 100.00 and Cr prepaid 100.00.
            var debitAccountCode = row.Kind == "PREPAID" ? row.PlAccountCode : row.BsAccountCode;
            var creditAccountCode = row.Kind == "PREPAID" ? row.BsAccountCode : row.PlAccountCode;
            // The two ledger lines travel in extra. The doc row itself holds only the header and
            // the grand total.
            var postExtra = JsonSerializer.Serialize(new
            {
                source = "AMORTIZATION",
                scheduleId = row.ScheduleId,
                lineId = row.LineId,
                periodLabel = row.PeriodLabel,
                lines = new[]
                {
                    new { accountCode = debitAccountCode, debit = row.Amount, credit = 0m, narration = label },
                    new { accountCode = creditAccountCode, debit = 0m, credit = row.Amount, narration = label },
                },
            }, WebJson);

            // The DRAFT is created inside the transaction that holds the row
            // lock, so its id is known for submit or discard.
            var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status,
                   currency, fx_rate, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT',
                   @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """, new { CompanyId = companyId, BranchId = locked.BranchId ?? branchId,
                          DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"), DocDate = row.PeriodDate,
                          Currency = currency, Amount = row.Amount, Notes = label, Extra = postExtra, UserId = pu }, lockTx, cancellationToken: ct));
            // Committing here releases the row lock before the engine call, so the submit runs
            // outside lockTx. The schedule's advisory lock still keeps the other lifecycle flows
            // for this schedule out. The DRAFT- doc number is a unique placeholder, and the posted
            // number comes back in SubmitResult.
            await lockTx.CommitAsync(ct);

            SubmitResult result;
            try
            {
                // SubmitAsync decides whether the JV may post. On success the line is pointed at
                // result.DocId and counted as posted.
                result = await posting.SubmitAsync(docId, pu, ct);
                await MarkLinePostedAsync(conn, companyId, pu, row.ScheduleId, row.LineId, result.DocId, ct);
                posted.Add(new AmortizationPostedDto(row.LineId, result.DocId, result.DocNo, row.Amount));
            }
            catch (TalroriaPostingException ex)
            {
                // Only TalroriaPostingException is caught here. The refused draft is discarded
                // through the shared helper so that no DRAFT JV is left behind for this line.
                await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
                firstRefusal ??= ex;
                // In stop-on-refusal mode, break ends the loop, and await using still releases the
                // lock and the transaction for this iteration.
                if (!continueOnRefusal) break;
                skipped.Add(new AmortizationSkippedDto(
                    row.LineId, row.ScheduleNo, row.PeriodLabel, Date(row.PeriodDate), ex.Message));
                // Blocking the schedule makes the check at the top of the loop skip this
                // schedule's later due periods.
                blockedSchedules.Add(row.ScheduleId);
            }
        }

        // The auto run never returns a refusal; its refusals appear only in Skipped.
        return new PostRun(posted, skipped, continueOnRefusal ? null : firstRefusal);
    }

    /// <summary>
    /// Marks one line POSTED and then refreshes its schedule. The two updates run without a
    /// transaction, each committing on its own.
    /// </summary>
    private static async Task MarkLinePostedAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, Guid scheduleId, Guid lineId, Guid docId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE amortization_line
            SET status = 'POSTED', posted_doc_id = @DocId, posted_at = now(), updated_by = @UserId
            WHERE id = @LineId AND company_id = @CompanyId AND status = 'PENDING'
            """, new { LineId = lineId, DocId = docId, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        // amortized_amount is recomputed from all POSTED lines rather than incremented, so a
        // repeated call cannot count a line twice. For example, with 12 lines and 11 already
        // posted, posting the 12th leaves no non-POSTED line and the schedule becomes COMPLETED. A
        // REVERSED line counts as not posted and keeps the schedule open.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE amortization_schedule s
            SET amortized_amount = COALESCE((
                    SELECT SUM(amount) FROM amortization_line l
                    WHERE l.schedule_id = s.id AND l.status = 'POSTED' AND NOT l.is_deleted), 0),
                status = CASE
                  WHEN COALESCE((SELECT COUNT(*) FROM amortization_line l WHERE l.schedule_id = s.id AND l.status <> 'POSTED' AND NOT l.is_deleted), 0) = 0
                  THEN 'COMPLETED' ELSE s.status END,
                updated_by = @UserId
            WHERE s.id = @ScheduleId AND s.company_id = @CompanyId
            """, new { ScheduleId = scheduleId, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
    }

    /// <summary>
    /// Run the auto-drain on demand, without waiting for the unattended tick.
    /// Same contract as the tick: AUTO schedules only. An empty body means
    /// "post due as of today".
    /// POST /api/amortization/auto-run
    /// </summary>
    public static async Task<IResult> AutoRunAsync(
        AmortizationPostDueRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        // Same gate as the other handlers; a non-null result means the feature is not available to
        // this caller.
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        // A null body, or one without AsOf, means today's server-local date.
        var rawAsOf = req?.AsOf ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        if (!TryDate(rawAsOf, out var asOf)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The logged-in user is used only for schedules with no recorded user and for the audit
        // row.
        var result = await RunAutoAsync(db, posting, companyId, asOf, userId, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// The prepaid register as of a date: every started ACTIVE, SUSPENDED or
    /// COMPLETED schedule, with totals for prepaid and deferred-income
    /// schedules.
    /// GET /api/amortization/register?asOf=YYYY-MM-DD
    /// </summary>
    public static async Task<IResult> RegisterAsync(
        string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        var raw = asOf ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        if (!TryDate(raw, out var date)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Includes every schedule that started on or before asOf, whatever its end date, and
        // leaves out DRAFT and CANCELLED. The amortized amounts are read from each schedule row as
        // it stands now; they are not recomputed as of the date.
        var ids = (await conn.QueryAsync<Guid>(new CommandDefinition("""
            SELECT id
            FROM amortization_schedule
            WHERE company_id = @CompanyId AND NOT is_deleted
              AND start_date <= @AsOf::date AND status IN ('ACTIVE','SUSPENDED','COMPLETED')
            ORDER BY schedule_no
            """, new { CompanyId = companyId, AsOf = Date(date) }, cancellationToken: ct))).AsList();

        var schedules = await LoadSchedulesAsync(conn, null, companyId, ids, ct);

        // Kinds are compared exactly as stored. A schedule of any other kind counts toward the
        // total count but toward neither set of sums.
        var current = schedules.Where(r => r.Kind == "PREPAID").ToList();
        var deferred = schedules.Where(r => r.Kind == "DEFERRED_INCOME").ToList();

        // Each Balance is TotalAmount minus AmortizedAmount, rounded to two places. For example, a
        // total of 1200.00 with 300.00 amortized gives 900.00.
        var summary = new PrepaidRegisterSummaryDto(
            current.Sum(r => r.TotalAmount),
            current.Sum(r => r.AmortizedAmount),
            current.Sum(r => r.Balance),
            deferred.Sum(r => r.TotalAmount),
            deferred.Sum(r => r.AmortizedAmount),
            deferred.Sum(r => r.Balance),
            schedules.Count);
        return Results.Ok(new PrepaidRegisterDto(Date(date), summary, schedules));
    }

    /// <summary>
    /// Cancel a schedule. Posted periods are reversed only when the request
    /// asks for it (reversePosted).
    /// POST /api/amortization/{id}/cancel
    /// </summary>
    public static async Task<IResult> CancelAsync(
        Guid id, AmortizationCancelRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Serialised with the due-drain and the single-line reversal.
        await using var scheduleLock = await ScheduleLockAsync(conn, id, ct);
        // The status is read after the lock is taken, so a drain or a reversal that finished just
        // before is already visible.
        var currentStatus = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT status FROM amortization_schedule WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (currentStatus is null) return ApiErrors.NotFound($"Amortization schedule {id} not found.");
        // Any other status, including DRAFT, SUSPENDED and COMPLETED, can be cancelled.
        if (currentStatus == "CANCELLED")
            return ApiErrors.Conflict("ALREADY_CANCELLED", "This schedule is already cancelled.");

        if (req?.ReversePosted == true)
        {
            // Each posted period goes through the same reversal as a
            //  single-line reverse; the first refusal stops the cancel.
            var postedLines = (await conn.QueryAsync<PostedLine>(new CommandDefinition("""
                SELECT id AS LineId, posted_doc_id AS PostedDocId
                FROM amortization_line
                WHERE schedule_id = @Id AND company_id = @CompanyId AND status = 'POSTED' AND NOT is_deleted
                ORDER BY period_no
                """, new { Id = id, CompanyId = companyId }, cancellationToken: ct))).AsList();
            foreach (var line in postedLines)
            {
                // Each reversal commits on its own. On a refusal the posting error is returned,
                // earlier periods stay reversed, and the schedule keeps its previous status.
                var onLine = await ReversePostedLineAsync(conn, companyId, userId, id, line, posting, ct);
                if (onLine != null) return onLine;
            }
        }

        // terminated_on comes from the database's company-local today. amortized_amount is
        // recomputed, so after reversePosted it falls to the sum of the lines still POSTED, which
        // is 0 when all were reversed. PENDING lines stay PENDING but never post again, because
        // the due queries require an ACTIVE schedule.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE amortization_schedule s
            SET status = 'CANCELLED', terminated_on = talroria_local_today(@CompanyId), terminate_reason = @Reason,
                amortized_amount = COALESCE((
                    SELECT SUM(amount) FROM amortization_line l
                    WHERE l.schedule_id = s.id AND l.status = 'POSTED' AND NOT l.is_deleted), 0),
                updated_by = @UserId
            WHERE s.id = @Id AND s.company_id = @CompanyId
            """, new { Id = id, CompanyId = companyId, Reason = NullIfBlank(req?.Reason), UserId = userId }, cancellationToken: ct));

        var refreshed = (await LoadSchedulesAsync(conn, null, companyId, [id], ct)).Single();
        return Results.Ok(refreshed);
    }

    /// <summary>
    /// Park an ACTIVE schedule. Suspended schedules post nothing, but their
    /// posted periods stay untouched.
    /// POST /api/amortization/{id}/suspend
    /// </summary>
    public static Task<IResult> SuspendAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => SetLifecycleAsync(id, fromStatus: "ACTIVE", toStatus: "SUSPENDED", message: "Only an ACTIVE schedule can be suspended.",
            ent, db, scope, ct);

    /// <summary>
    /// Reactivate a SUSPENDED schedule.
    /// POST /api/amortization/{id}/resume
    /// </summary>
    public static Task<IResult> ResumeAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => SetLifecycleAsync(id, fromStatus: "SUSPENDED", toStatus: "ACTIVE", message: "Only a SUSPENDED schedule can be resumed.",
            ent, db, scope, ct);

    /// <summary>
    /// Reverse one POSTED amortization period. A SUBMITTED or AMENDED JV is
    /// cancelled through the posting engine (its refusals are returned as
    /// they are); the line is marked REVERSED, the schedule's running total is
    /// recomputed, and a COMPLETED schedule reopens to ACTIVE.
    /// POST /api/amortization/{id}/lines/{lineId}/reverse
    /// </summary>
    public static async Task<IResult> ReverseLineAsync(
        Guid id, Guid lineId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Serialised with the due-drain's status check and post, so a reverse
        // cannot slip in between them.
        await using var scheduleLock = await ScheduleLockAsync(conn, id, ct);
        // The line must belong both to the schedule in the route and to the company, so a line id
        // from another schedule is reported as not found.
        var line = await conn.QuerySingleOrDefaultAsync<PostedLine>(new CommandDefinition("""
            SELECT id AS LineId, posted_doc_id AS PostedDocId, status AS Status
            FROM amortization_line
            WHERE id = @LineId AND schedule_id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { LineId = lineId, Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (line is null) return ApiErrors.NotFound("That amortization period is not on this schedule.");
        // PENDING and already REVERSED lines are refused with their current status in the message.
        if (line.Status != "POSTED")
            return ApiErrors.Validation($"Only a POSTED period can be reversed (this one is {line.Status}).");

        // A null result means the reversal committed; otherwise it is the posting engine's error
        // result.
        var refusal = await ReversePostedLineAsync(conn, companyId, userId, id, line, posting, ct);
        if (refusal != null) return refusal;

        var refreshed = (await LoadSchedulesAsync(conn, null, companyId, [id], ct)).Single();
        return Results.Ok(refreshed);
    }

    /// <summary>
    /// Shared by ReverseLineAsync and CancelAsync, and both callers hold the schedule lock. The
    /// ledger cancel runs first, so when the engine refuses it the line and the schedule are left
    /// untouched.
    /// </summary>
    private static async Task<IResult?> ReversePostedLineAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, Guid scheduleId, PostedLine line,
        IPostingEngine posting, CancellationToken ct)
    {
        // 1) cancel the ledger JV the posting created
        if (line.PostedDocId is { } docId)
        {
            // The doc is looked up within the company; a missing or deleted doc gives null and
            // skips the engine call.
            var docStatus = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
                SELECT status FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
            // Only SUBMITTED or AMENDED JVs go to CancelAsync; the line is still marked REVERSED
            // for a JV in any other status.
            if (docStatus is "SUBMITTED" or "AMENDED")
            {
                try
                {
                    // The engine decides whether the cancel may happen and does its own ledger
                    // work.
                    await posting.CancelAsync(docId, userId, ct);
                }
                catch (TalroriaPostingException ex)
                {
                    return ApiErrors.FromPosting(ex);
                }
            }
            // a JV in any other status is left as it is
        }

        // 2) flip the line, recompute the running total, reopen a COMPLETED schedule
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The status = 'POSTED' filter makes a second reversal of the same line change nothing.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE amortization_line SET status = 'REVERSED', updated_by = @UserId
            WHERE id = @LineId AND company_id = @CompanyId AND status = 'POSTED'
            """, new { LineId = line.LineId, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));
        // Runs in the same transaction as the line update, so the new total and the reopened
        // status commit together with the REVERSED flag.
        await RecomputeScheduleAsync(conn, tx, companyId, userId, scheduleId, ct);
        await tx.CommitAsync(ct);
        return null;
    }

    /// <summary>Recomputes a schedule's running total from its POSTED lines and
    /// reopens a COMPLETED schedule that has unposted lines again.</summary>
    private static Task RecomputeScheduleAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid scheduleId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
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
            """, new { ScheduleId = scheduleId, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));

    /// <summary>
    /// A session advisory lock on the given connection, held until disposed.
    /// The flows that move a period through its lifecycle (post-due drain,
    /// per-line reverse, schedule cancel, suspend/resume) read a status, act,
    /// then write the next status; the lock serialises them per schedule so
    /// the second caller re-reads the fresh status instead of acting on a
    /// stale one.
    /// </summary>
    private sealed class ScheduleLock : IAsyncDisposable
    {
        /// <summary>
        /// An advisory lock belongs to a database session, so the unlock must run on the same
        /// connection that took the lock.
        /// </summary>
        private readonly NpgsqlConnection _conn;
        private readonly Guid _scheduleId;

        /// <summary>
        /// Only ScheduleLockAsync creates this object, and it does so after the lock is held.
        /// </summary>
        public ScheduleLock(NpgsqlConnection conn, Guid scheduleId)
        {
            _conn = conn;
            _scheduleId = scheduleId;
        }

        /// <summary>
        /// Any error from the unlock is caught and ignored, so disposal cannot throw over an
        /// exception already leaving the using block. No cancellation token is passed, so the
        /// unlock is attempted even after ct is cancelled.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await _conn.ExecuteAsync(new CommandDefinition(
                    "SELECT pg_advisory_unlock(hashtext(@Key))", new { Key = LockKey(_scheduleId) }));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// pg_advisory_lock waits until no other session holds the same key. Session-level advisory
    /// locks are not tied to transactions, which is why the lockTx commits inside the drain do not
    /// release this lock.
    /// </summary>
    private static async Task<ScheduleLock> ScheduleLockAsync(NpgsqlConnection conn, Guid scheduleId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_lock(hashtext(@Key))", new { Key = LockKey(scheduleId) }, cancellationToken: ct));
        return new ScheduleLock(conn, scheduleId);
    }

    /// <summary>
    /// Lock and unlock build the same string from the schedule id, and hashtext turns it into the
    /// integer key that the advisory functions take.
    /// </summary>
    private static string LockKey(Guid scheduleId) => "talroria.amort.sched." + scheduleId.ToString("N");

    private static async Task<List<AmortizationScheduleDto>> LoadSchedulesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // An empty id list returns at once without querying.
        if (ids.Count == 0) return [];

        // NextPostDate is the earliest PENDING line date, or null when no pending line remains.
        // The inner joins to account mean a schedule whose account rows are missing does not
        // appear.
        var rows = (await conn.QueryAsync<ScheduleRow>(new CommandDefinition("""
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
            """, new { CompanyId = companyId, Ids = ids.ToArray() }, tx, cancellationToken: ct))).AsList();

        // All lines of all requested schedules come back in one query and are grouped in memory,
        // which avoids one query per schedule.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition("""
            SELECT l.id AS Id, l.schedule_id AS ScheduleId, l.period_no AS PeriodNo,
                   l.period_label AS PeriodLabel, l.period_date AS PeriodDate, l.amount AS Amount,
                   l.status AS Status, l.posted_doc_id AS PostedDocId, d.doc_no AS PostedDocNo,
                   l.posted_at AS PostedAt
            FROM amortization_line l
            LEFT JOIN doc d ON d.id = l.posted_doc_id
            WHERE l.company_id = @CompanyId AND l.schedule_id = ANY(@Ids) AND NOT l.is_deleted
            ORDER BY l.period_no
            """, new { CompanyId = companyId, Ids = ids.ToArray() }, tx, cancellationToken: ct))).AsList();

        var lineRows = lines.GroupBy(l => l.ScheduleId).ToDictionary(g => g.Key, g => g.ToList());
        return rows.Select(r =>
        {
            // A schedule with no lines gets an empty line list.
            var detail = (lineRows.GetValueOrDefault(r.Id, []))
                .Select(l => new AmortizationLineDto(
                    l.Id, l.PeriodNo, l.PeriodLabel, Date(l.PeriodDate), l.Amount, l.Status,
                    l.PostedDocId, l.PostedDocNo, l.PostedAt?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
                .ToList();
            // Balance is derived here from the stored total and amortized amount rather than read
            // from the database.
            return new AmortizationScheduleDto(
                r.Id, r.ScheduleNo, r.Kind, r.Description, r.Status, r.TotalAmount, r.AmortizedAmount,
                MoneyMath.Round2(r.TotalAmount - r.AmortizedAmount), Date(r.StartDate), Date(r.EndDate),
                r.Periods, r.Frequency, r.Method, r.PostingMode,
                r.BalanceSheetAccountCode, r.BalanceSheetAccountName, r.PlAccountCode, r.PlAccountName,
                r.CostCenterCode, r.SourceDocNo, r.NextPostDate is null ? null : Date(r.NextPostDate.Value), detail);
        }).ToList();
    }

    private static async Task<List<AmortizationDueDto>> LoadDueAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly asOf, List<Guid>? lineIds, CancellationToken ct)
    {
        var rows = await LoadDueRowsAsync(conn, tx, companyId, asOf, lineIds, autoOnly: false, ct);
        return rows.Select(r => new AmortizationDueDto(
            r.LineId, r.ScheduleId, r.ScheduleNo, r.Kind, r.Description, r.PeriodLabel, Date(r.PeriodDate),
            r.Amount, r.BalanceAfter, r.PlAccountCode, r.PlAccountName, r.BsAccountCode, r.BsAccountName, r.Status)).ToList();
    }

    private static async Task<List<DueRow>> LoadDueRowsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly asOf, List<Guid>? lineIds, bool autoOnly, CancellationToken ct)
    {
        // BalanceAfter is the total minus the amounts already POSTED minus this line, floored at
        // 0. For example, 1200.00 total with 300.00 posted and a line of 100.00 gives 800.00. Each
        // row is computed on its own, so two due lines of one schedule each subtract only their
        // own amount.
        var rows = await conn.QueryAsync<DueRow>(new CommandDefinition("""
            SELECT l.id AS LineId, s.id AS ScheduleId, s.schedule_no AS ScheduleNo, s.kind AS Kind,
                   s.description AS Description, l.period_label AS PeriodLabel, l.period_date AS PeriodDate,
                   l.amount AS Amount,
                   GREATEST(s.total_amount - COALESCE((
                       SELECT SUM(x.amount) FROM amortization_line x
                       WHERE x.schedule_id = s.id AND x.status = 'POSTED' AND NOT x.is_deleted), 0) - l.amount, 0) AS BalanceAfter,
                   pl.code AS PlAccountCode, pl.name AS PlAccountName,
                   bs.code AS BsAccountCode, bs.name AS BsAccountName, l.status AS Status, s.updated_by AS OwnerUserId
            FROM amortization_line l
            JOIN amortization_schedule s ON s.id = l.schedule_id AND s.company_id = l.company_id
            JOIN account pl ON pl.id = s.pl_account_id
            JOIN account bs ON bs.id = s.bs_account_id
            WHERE l.company_id = @CompanyId AND NOT l.is_deleted AND NOT s.is_deleted
              AND s.status = 'ACTIVE' AND l.status = 'PENDING'
              AND l.period_date <= @AsOf::date
              AND (@HasLineIds = false OR l.id = ANY(@LineIds))
              AND (@AutoOnly = false OR s.posting_mode = 'AUTO')
            ORDER BY l.period_date, s.schedule_no, l.period_no
            """, new
        {
            CompanyId = companyId,
            AsOf = Date(asOf),
            AutoOnly = autoOnly,
            HasLineIds = lineIds is { Count: > 0 },
            LineIds = lineIds is { Count: > 0 } ? lineIds.ToArray() : Array.Empty<Guid>(),
        }, tx, cancellationToken: ct));

        return rows.AsList();
    }

    /// <summary>
    /// Period dates are the ends of the periods. For example, a total of 100.00 over 3
    /// STRAIGHT_PERIOD periods gives 33.33, 33.33 and a remainder of 33.34, so the lines always add
    /// up to the total.
    /// </summary>
    private static List<(int PeriodNo, string PeriodLabel, DateOnly PeriodDate, decimal Amount)> BuildLines(
        DateOnly start, DateOnly end, int periods, decimal total, string method, int stepMonths = 1)
    {
        var list = new List<(int PeriodNo, string PeriodLabel, DateOnly PeriodDate, decimal Amount)>(periods);
        var remaining = total;
        // An inclusive day count, never below 1. A single-day schedule counts as 1 day.
        var totalDays = Math.Max(1, (end.DayNumber - start.DayNumber) + 1);

        for (var i = 1; i <= periods; i++)
        {
            var periodStart = start.AddMonths((i - 1) * stepMonths);
            // A period other than the last ends the day before the next one starts. The last
            // period always ends on the end date and absorbs any extra days.
            var periodEnd = i == periods ? end : start.AddMonths(i * stepMonths).AddDays(-1);
            var periodDate = periodEnd;
            // The last period takes whatever remains. STRAIGHT_DAYS example: 300.00 over 90 days
            // with a first period of 31 days gives 300 × 31 / 90 = 103.333…, rounded to 103.33.
            var amount = i == periods
                ? remaining
                : method == "STRAIGHT_DAYS"
                    ? MoneyMath.Round2(total * Math.Max(1, (periodEnd.DayNumber - periodStart.DayNumber) + 1) / (decimal)totalDays)
                    : MoneyMath.Round2(total / periods);
            // Rounding the running remainder keeps the last amount at exactly two places.
            remaining = MoneyMath.Round2(remaining - amount);
            // The label is the month and year of the period end in invariant culture, a
            // three-letter month followed by the four-digit year.
            var label = periodDate.ToString("MMM yyyy", CultureInfo.InvariantCulture);
            list.Add(new(i, label, periodDate, amount));
        }

        return list;
    }

    /// <summary>
    /// Returns the account id, or Guid.Empty paired with a validation result that names the request
    /// field.
    /// </summary>
    private static async Task<(Guid AccountId, IResult? Error)> ResolveAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, string field, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
            return (Guid.Empty, ApiErrors.Validation($"{field} is required."));
        // The code is upper-cased before lookup. Only active, non-deleted, non-group accounts of
        // the company can match.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM account
            WHERE company_id = @CompanyId AND code = @Code AND NOT is_group AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
        return id is { } accountId
            ? (accountId, null)
            : (Guid.Empty, ApiErrors.Validation($"{field} '{code.Trim()}' is not an active posting account."));
    }

    private static async Task<(Guid? CostCenterId, IResult? Error)> ResolveCostCenterAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        // A blank cost-centre code means no cost centre and is not an error.
        if (string.IsNullOrWhiteSpace(code))
            return (null, null);
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM cost_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
        return id is { } costCenterId
            ? (costCenterId, null)
            : (null, ApiErrors.Validation($"costCenterCode '{code.Trim()}' is not active."));
    }

    private static async Task<Guid?> ResolveSourceDocAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? docNo, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(docNo))
            return null;
        // When several docs share a number, the most recently updated one is used.
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM doc WHERE company_id = @CompanyId AND doc_no = @DocNo AND NOT is_deleted
            ORDER BY updated_at DESC LIMIT 1
            """, new { CompanyId = companyId, DocNo = docNo.Trim() }, tx, cancellationToken: ct));
    }

    private static async Task<string> NextScheduleNoAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, int year, CancellationToken ct)
    {
        var prefix = $"AMS-{year}-";
        // A lock keyed on the company and year, held until the transaction ends, keeps two
        // concurrent creates from reading the same maximum.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtext(@Key))",
            new { Key = "talroria.amort.no." + companyId.ToString("N") + "." + year.ToString(CultureInfo.InvariantCulture) }, tx, cancellationToken: ct));
        // Takes the trailing four digits of every schedule number with this year's prefix and adds
        // one. For example, an existing number ending 0007 gives 0008, and with no schedules for
        // the year the result is 1.
        var next = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
            SELECT COALESCE(MAX(NULLIF(substring(schedule_no from '[0-9]{4}$'), '')::int), 0) + 1
            FROM amortization_schedule
            WHERE company_id = @CompanyId AND schedule_no LIKE @Prefix || '%'
            """, new { CompanyId = companyId, Prefix = prefix }, tx, cancellationToken: ct));
        // Padded to four digits, so the first number of a year ends in 0001.
        return $"{prefix}{next:0000}";
    }

    /// <summary>
    /// The date is trimmed and must match yyyy-MM-dd exactly. Callers substitute today's date
    /// before calling when the value is missing.
    /// </summary>
    private static bool TryDate(string raw, out DateOnly date) =>
        DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Formats a date as yyyy-MM-dd for SQL parameters and response fields.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dapper returns date columns as DateTime, so row values are formatted through this overload.
    /// </summary>
    private static string Date(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only PREPAID and DEFERRED_INCOME survive, regardless of case or surrounding spaces; anything
    /// else gives null.
    /// </summary>
    private static string? NormalizeKind(string? kind)
    {
        var value = kind?.Trim().ToUpperInvariant();
        return value is "PREPAID" or "DEFERRED_INCOME" ? value : null;
    }

    /// <summary>
    /// A blank value or ALL means no filter. Other values pass through unchecked against the known
    /// statuses.
    /// </summary>
    private static string? NormalizeStatus(string? status)
    {
        var value = status?.Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(value) || value == "ALL" ? null : value;
    }

    /// <summary>
    /// A blank input takes the first allowed value as the default. For example, " quarterly "
    /// becomes QUARTERLY, and an unknown word gives null.
    /// </summary>
    private static string? NormalizeEnum(string? raw, params string[] allowed)
    {
        var value = string.IsNullOrWhiteSpace(raw) ? allowed[0] : raw.Trim().ToUpperInvariant();
        return allowed.Contains(value, StringComparer.OrdinalIgnoreCase) ? value : null;
    }

    /// <summary>
    /// Trims the value and turns a blank into null, so optional text columns store NULL rather than
    /// whitespace.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Set a schedule's lifecycle status, refusing moves from any other status
    /// so a stale button makes no change rather than silently flipping state.
    /// </summary>
    private static async Task<IResult> SetLifecycleAsync(
        Guid id, string fromStatus, string toStatus, string message,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Amortization);
        if (gate != null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The lock is taken before the update, so suspend and resume cannot interleave with a
        // drain, a reversal or a cancel on the same schedule.
        await using var scheduleLock = await ScheduleLockAsync(conn, id, ct);

        // Putting the status in the WHERE clause makes the check and the change a single
        // statement. Zero rows means either the status was wrong or the schedule does not exist.
        var updated = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE amortization_schedule
            SET status = @To, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND status = @From AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, From = fromStatus, To = toStatus, UserId = userId }, cancellationToken: ct));

        if (updated == 0)
        {
            // The existence check separates a wrong status, answered with the caller's message,
            // from a missing schedule, answered with not found.
            var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM amortization_schedule WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            return exists
                ? ApiErrors.Validation(message)
                : ApiErrors.NotFound($"Amortization schedule {id} not found.");
        }

        // Returns the refreshed schedule so the caller sees its new status.
        var refreshed = (await LoadSchedulesAsync(conn, null, companyId, [id], ct)).Single();
        return Results.Ok(refreshed);
    }

    /// <summary>A submitted JV that already carries a period's line id.</summary>
    private sealed class AdoptedDoc
    {
        /// <summary>
        /// Id is the JV that the adopted line is pointed at.
        /// </summary>
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
    }

    /// <summary>A line's and its schedule's status, read under the
    /// `FOR UPDATE OF l` lock so the post-due drain can refuse a row that is
    /// no longer pending. BranchId is the schedule's branch for the JV draft.</summary>
    private sealed class PostGate
    {
        /// <summary>
        /// Null when the schedule has no branch, in which case the drain posts into its fallback
        /// branch.
        /// </summary>
        public Guid? BranchId { get; set; }
        public string LineStatus { get; set; } = "";
        public string ScheduleStatus { get; set; } = "";
    }

    // --- Dapper row shapes ---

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
        /// Date columns arrive as DateTime and are formatted through Date(DateTime).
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
        /// Null when the schedule has no PENDING line left.
        /// </summary>
        public DateTime? NextPostDate { get; set; }
    }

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
        public string? PostedDocNo { get; set; }
        /// <summary>
        /// Formatted to minutes in invariant culture when present, null while the line is unposted.
        /// </summary>
        public DateTime? PostedAt { get; set; }
    }

    /// <summary>A period with its POSTED ledger JV, for per-line reversal.</summary>
    private sealed class PostedLine
    {
        public Guid LineId { get; set; }
        public Guid? PostedDocId { get; set; }
        /// <summary>
        /// Left empty when the row comes from CancelAsync, whose query selects no status column.
        /// </summary>
        public string Status { get; set; } = "";
    }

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
        /// Total minus posted amounts minus this line, floored at 0, as computed in
        /// LoadDueRowsAsync.
        /// </summary>
        public decimal BalanceAfter { get; set; }
        public string PlAccountCode { get; set; } = "";
        public string PlAccountName { get; set; } = "";
        public string BsAccountCode { get; set; } = "";
        public string BsAccountName { get; set; } = "";
        /// <summary>
        /// Always PENDING, since the due query selects only pending lines.
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>The user who last updated the schedule — who an unattended
        /// auto-post is recorded against.</summary>
        public Guid? OwnerUserId { get; set; }
    }
}
