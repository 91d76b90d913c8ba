/*
 * Records petty-cash paid-in and paid-out movements against a POS shift, and serves the
 * per-company settings, the counter-account picker and the mid-shift x-report. RecordMovementAsync
 * validates the request, resolves the shift and both ledger legs, then writes the movement row and
 * a DRAFT JV doc in one transaction before handing the doc to the posting engine and stamping the
 * movement POSTED. A clientRef makes this retryable: a POSTED match is returned as is, and a
 * still-pending match resumes at the posting step. Settings live as JSON in app_setting under
 * 'pos.cash-control' and are read through ParseSettings, which falls back to defaults. Reads and
 * totals count only POSTED, non-deleted movements.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The petty-cash drawer: paid in / paid out against the POS shift, the x-report and the
/// per-company counter-account setting — premium-gated via Feature.Pos.
///
/// Each movement is posted as its own JV doc: kind='PAID_OUT' debits the counter account and
/// credits the drawer's cash account (kind='PAID_IN' is the mirror), pinned to the shift,
/// created DRAFT and submitted through the posting engine.
/// </summary>
public static class PosCashApi
{
    /// <summary>Approve a paid out above the company threshold without a manager PIN.</summary>
    public const string ApprovePerm = "pos.cash.approve";

    /// <summary>
    /// Applied to the trimmed reason in RecordMovementAsync; a reason of exactly 200 characters
    /// passes and 201 is rejected.
    /// </summary>
    private const int MaxReason = 200;
    /// <summary>
    /// Applied to the trimmed clientRef; a whitespace-only clientRef counts as none and skips this
    /// check entirely.
    /// </summary>
    private const int MaxClientRef = 80;

    // The built-in counter-account list, used when the company has configured none in
    // app_setting 'pos.cash-control'.
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Consulted only through EffectiveCodes, when the stored list is null or empty; codes here
    /// that do not match an active posting account are dropped from the picker rather than
    /// reported.
    /// </summary>
    private static readonly string[] DefaultCounterCodes = ["6900", "1010", "4900", "3100"];

    // The movement read (counter account name / who made it / who approved it) — shared by
    // the single-movement read, the per-shift list and the x-report.
    private const string MovementSelect = """
        SELECT m.id AS Id, m.shift_id AS ShiftId, m.terminal AS Terminal, m.kind AS Kind, m.amount AS Amount, m.reason AS Reason,
               m.counter_account_code AS CounterAccountCode, a.name AS CounterAccountName, m.doc_no AS DocNo, m.doc_id AS DocId,
               m.occurred_at AS OccurredAt, u.full_name AS CashierName, ap.full_name AS ApprovedByName
        FROM pos_cash_movement m
        LEFT JOIN account a ON a.company_id = m.company_id AND a.code = m.counter_account_code AND NOT a.is_deleted
        LEFT JOIN app_user u ON u.id = m.updated_by
        LEFT JOIN app_user ap ON ap.id = m.approved_by
        """;

    // -- wiring ------------------------------------------------------------

    public static void MapTalroriaPosCash(this IEndpointRouteBuilder api)
    {
        // The settings pair, the picker and the movement routes share one path prefix; each
        // handler applies its own Feature.Pos gate, so the mapping itself does no authorization.
        api.MapGet("pos/cash/settings", GetSettingsAsync);
        api.MapPut("pos/cash/settings", SaveSettingsAsync);
        api.MapGet("pos/cash/counter-accounts", CounterAccountsAsync);
        api.MapPost("pos/cash/movements", RecordMovementAsync);
        api.MapGet("pos/cash/movements", ListMovementsAsync);
        // The guid route constraint means a malformed id never reaches XReportAsync.
        api.MapGet("pos/shifts/{id:guid}/x", XReportAsync);
    }

    // -- GET/PUT /v1/api/pos/cash/settings ---------------------------------

    public static async Task<IResult> GetSettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // FeatureGate yields an IResult only when blocked; returning it first keeps every handler
        // from touching the database for companies without the feature.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A company with no stored row still gets a full settings object, because
        // LoadSettingsAsync falls back to defaults.
        return Results.Ok(await LoadSettingsAsync(conn, companyId, ct));
    }

    public static async Task<IResult> SaveSettingsAsync(
        PosCashSettingsDto? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked) return blocked;
        // A missing body saves the defaults; normalizing happens before validation, so the checks
        // below see the same codes that get stored.
        var settings = (req ?? PosCashSettingsDto.Defaults).Normalized();
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // A counter account cannot be the drawer's own cash account (that would be a
        // self-offset), and every listed code must be an active posting account.
        var cashCode = await PosApi.ResolvePosCashAccountCodeAsync(conn, companyId, ct);
        // The first bad code returns a validation error and nothing is written; when no cash
        // account resolves, cashCode is null and the self-offset test never matches.
        foreach (var code in settings.CounterAccountCodes ?? [])
        {
            if (string.Equals(code, cashCode, StringComparison.OrdinalIgnoreCase))
                return ApiErrors.Validation($"account {code} is the drawer's own cash account; pick the other side of the movement.");
            // Matching is case-insensitive and excludes group, inactive and deleted accounts, so a
            // code that exists but is a group account is rejected here.
            var acc = await LoadAccountAsync(conn, companyId, code, ct);
            if (acc is null)
                return ApiErrors.Validation($"account {code} is not an active posting account.");
        }

        // Serialized with the same web options ParseSettings reads with, so the stored property
        // names round-trip.
        var json = JsonSerializer.Serialize(settings, WebJson);
        // The upsert also clears is_deleted, so saving revives a soft-deleted row instead of
        // failing on the unique key.
        const string upsert = """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            RETURNING value::text
            """;
        var stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(upsert,
            new { CompanyId = companyId, Key = "pos.cash-control", Value = json, UserId = userId }, cancellationToken: ct));
        // The response is re-parsed from what PostgreSQL returned, so the caller sees the stored
        // jsonb form rather than the request echo.
        return Results.Ok(ParseSettings(stored));
    }

    // -- helpers shared with the POS close + the Z report ------------------

    // Reads the per-company petty-cash settings off app_setting 'pos.cash-control'.
    internal static async Task<PosCashSettingsDto> LoadSettingsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // A deleted or absent row yields a null scalar, which ParseSettings turns into the
        // defaults.
        const string sql = """
            SELECT value::text FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """;
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql,
            new { CompanyId = companyId, Key = "pos.cash-control" }, cancellationToken: ct));
        return ParseSettings(json);
    }

    /// <summary>
    /// Never throws for bad content: blank text, a JSON null and malformed JSON all come back as
    /// PosCashSettingsDto.Defaults.
    /// </summary>
    private static PosCashSettingsDto ParseSettings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return PosCashSettingsDto.Defaults;
        try
        {
            // A literal "null" deserializes to null, which is caught by the coalesce; only parsed
            // values pass through Normalized.
            return (JsonSerializer.Deserialize<PosCashSettingsDto>(json, WebJson) ?? PosCashSettingsDto.Defaults).Normalized();
        }
        catch (JsonException) { return PosCashSettingsDto.Defaults; }
    }

    // The blind-close read rule in one place (the POS close + the x-report): when on and the
    // caller lacks the approve permission, Expected never leaves the server.
    internal static async Task<bool> HideExpectedAsync(NpgsqlConnection conn, Guid companyId, RequestScope scope, CancellationToken ct)
    {
        // Example: blind close off returns false for everyone; on, a user holding pos.cash.approve
        // gets false and a user without it gets true.
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.BlindClose) return false;
        var user = await scope.UserAsync(ct);
        // No TalroriaUser: masked, conservatively.
        return user is null || !user.Has(ApprovePerm);
    }

    // Blind close: drop Expected from every still-open shift row; closed rows keep theirs
    // (a finished shift's variance is a settled figure, the Z report itself stays full).
    internal static List<PosShiftListRowDto> MaskOpenExpected(List<PosShiftListRowDto> rows, bool hide)
        => hide
            ? rows.Select(r => r.ClosedAt is null ? r with { ExpectedCash = 0m } : r).ToList()
            : rows;

    // The 4xx the cashier client keys its supervisor prompt off: "count is short/over by
    // more than tolerance" with the computed signed variance and the threshold echoed back.
    internal static IResult VarianceApprovalRequired(decimal variance, decimal expected, decimal threshold)
        => Results.Json(new
        {
            code = "VARIANCE_APPROVAL_REQUIRED",
            message = $"The count is {(variance < 0 ? "short" : "over")} by {Math.Abs(variance).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}, " +
                      $"above the {threshold.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} a cashier may close with; a manager must approve.",
            variance, expected, threshold
        }, statusCode: 409);

    // Posted-movement totals for a shift, rounded to the company's money scale.
    internal static async Task<(decimal paidIn, decimal paidOut)> MovementTotalsAsync(
        NpgsqlConnection conn, Guid companyId, PosApi.PosMoney money, Guid shiftId, CancellationToken ct)
    {
        // FILTER splits one scan into both sums, and COALESCE turns an empty shift into (0, 0);
        // pending or soft-deleted movements are not counted.
        const string sql = """
            SELECT COALESCE(SUM(amount) FILTER (WHERE kind = 'PAID_IN'), 0),
                   COALESCE(SUM(amount) FILTER (WHERE kind = 'PAID_OUT'), 0)
            FROM pos_cash_movement
            WHERE company_id = @CompanyId AND shift_id = @ShiftId AND status = 'POSTED' AND NOT is_deleted
            """;
        // An aggregate query without GROUP BY always returns exactly one row, so QuerySingleAsync
        // is safe even for a shift with no movements.
        var (paidIn, paidOut) = await conn.QuerySingleAsync<(decimal paidIn, decimal paidOut)>(new CommandDefinition(sql,
            new { CompanyId = companyId, ShiftId = shiftId }, cancellationToken: ct));
        // Rounded to the company scale so these totals match the rounded per-movement amounts
        // shown alongside them.
        return (money.Round(paidIn), money.Round(paidOut));
    }

    /// <summary>The Settings dropdown: the configured codes (or the built-in defaults),
    /// each resolved to its account name + root, plus the resolved POS shortage/overage account.</summary>
    public static async Task<IResult> CounterAccountsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same feature gate as the other handlers, applied before any database access.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var settings = await LoadSettingsAsync(conn, companyId, ct);
        var cashCode = await PosApi.ResolvePosCashAccountCodeAsync(conn, companyId, ct);
        // A company with a configured list sees only that list; otherwise the built-in codes are
        // offered.
        var codes = EffectiveCodes(settings);

        var accounts = new List<PosCashCounterAccountDto>();
        foreach (var code in codes)
        {
            if (string.Equals(code, cashCode, StringComparison.OrdinalIgnoreCase)) continue; // the own account is never pickable
            // Codes that do not resolve to an active posting account are silently left out, so the
            // dropdown lists only accounts a movement could post to.
            if (await LoadAccountAsync(conn, companyId, code, ct) is { } acc)
                accounts.Add(new PosCashCounterAccountDto(acc.Code, acc.Name, acc.Root));
        }

        // The shortage and overage accounts are the fallback counters ResolveCounterAsync uses for
        // PAID_OUT and PAID_IN when no code is requested.
        var outCode = await PosApi.ResolvePosShortageAccountCodeAsync(conn, companyId, ct);
        var inCode = await PosApi.ResolvePosOverageAccountCodeAsync(conn, companyId, ct);
        // Either slot comes back null when no code resolves or the resolved code is not an active
        // posting account.
        var outAcc = outCode is null ? null : await LoadAccountAsync(conn, companyId, outCode, ct);
        var inAcc = inCode is null ? null : await LoadAccountAsync(conn, companyId, inCode, ct);
        // Unlike the list entries, the two fallback accounts are not checked against the drawer's
        // cash code here.
        return Results.Ok(new PosCashCounterAccountsDto(
            accounts,
            outAcc is null ? null : new PosCashCounterAccountDto(outAcc.Code, outAcc.Name, outAcc.Root),
            inAcc is null ? null : new PosCashCounterAccountDto(inAcc.Code, inAcc.Name, inAcc.Root)));
    }

    // The configured counter-account codes, or the built-in defaults when none are set.
    private static IReadOnlyList<string> EffectiveCodes(PosCashSettingsDto s)
        => s.CounterAccountCodes is { Count: > 0 } list ? list : DefaultCounterCodes;

    /// <summary>
    /// Returns null for unknown, group, inactive or deleted codes; callers treat null as "not an
    /// active posting account".
    /// </summary>
    private static Task<AccountRow?> LoadAccountAsync(NpgsqlConnection conn, Guid companyId, string code, CancellationToken ct)
    {
        // UPPER on both sides gives a case-insensitive match, and LIMIT 1 keeps
        // QuerySingleOrDefaultAsync from throwing if two codes differ only by case; the stored
        // spelling of the code is returned.
        const string sql = """
            SELECT code AS Code, name AS Name, root AS Root
            FROM account
            WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Code)
              AND NOT is_group AND is_active AND NOT is_deleted
            LIMIT 1
            """;
        return conn.QuerySingleOrDefaultAsync<AccountRow>(new CommandDefinition(sql,
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
    }

    // -- POST /v1/api/pos/cash/movements ------------------------------------

    public static async Task<IResult> RecordMovementAsync(
        PosCashMovementRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        // Every validation below runs before any database connection is opened.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked) return blocked;

        // Example: " paid_out " becomes "PAID_OUT"; a null kind becomes empty and is rejected.
        var kind = (req.Kind ?? "").Trim().ToUpperInvariant();
        if (kind != "PAID_IN" && kind != "PAID_OUT")
            return ApiErrors.Validation("kind must be PAID_IN or PAID_OUT.");
        // Checks run in order (kind, reason, amount, clientRef), so only the first failure is
        // reported.
        var reason = (req.Reason ?? "").Trim();
        if (reason.Length == 0)
            return ApiErrors.Validation("a reason is required for every paid in / paid out.");
        if (reason.Length > MaxReason)
            return ApiErrors.Validation($"reason is limited to {MaxReason} characters.");
        // This checks the raw request amount; the check after rounding catches positive amounts
        // too small for the currency.
        if (req.Amount <= 0)
            return ApiErrors.Validation("amount must be greater than zero.");
        var clientRef = string.IsNullOrWhiteSpace(req.ClientRef) ? null : req.ClientRef.Trim();
        if (clientRef is not null && clientRef.Length > MaxClientRef)
            return ApiErrors.Validation($"clientRef is limited to {MaxClientRef} characters.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The company money settings give both the rounding used for the stored amount and the
        // currency written on the doc.
        var money = await PosApi.CompanyMoneyAsync(conn, companyId, ct);
        var amount = money.Round(req.Amount);
        // An amount that rounds to zero or below at the company scale is refused rather than
        // posting an empty journal.
        if (amount <= 0)
            return ApiErrors.Validation("amount is below the smallest unit of the company currency.");

        // The shift is resolved before the clientRef lookup, so even a retry must still name a
        // resolvable shift.
        var shiftOrErr = await ResolveShiftAsync(conn, companyId, req.ShiftId, req.Terminal, ct);
        if (shiftOrErr.Error is not null) return shiftOrErr.Error;
        // ResolveShiftAsync returns a shift whenever it returns no error, so the null-forgiving
        // access holds.
        var shift = shiftOrErr.Shift!;

        // A retried request with the same clientRef returns the recorded movement instead.
        MoveRow? existingRef = null;
        // The clientRef is matched company-wide, not per shift, and deleted rows are ignored.
        if (clientRef is not null)
        {
            existingRef = await FindByClientRefAsync(conn, companyId, clientRef, ct);
            // A POSTED match is returned before the lock and the closed-shift check, so retrying
            // after the shift closed still returns 200 with the original movement.
            if (existingRef is { Status: "POSTED" })
            {
                var recorded = await LoadMovementAsync(conn, companyId, money, existingRef.Id, ct);
                return Results.Ok(recorded);
            }
        }

        // One shift's movements and its close are serialized against each other — a
        // movement cannot land behind an in-flight close.
        await using var shiftLock = await ActionLock.TryAcquireAsync(db, "posclose", shift.Id, ct);
        // The lock key is the same "posclose" key the shift close uses; when it cannot be acquired
        // the caller gets a 409 to retry, and await using releases it when the method returns.
        if (shiftLock is null)
            return ApiErrors.Conflict("DOC_SUBMIT_IN_PROGRESS", "this shift is being closed or is busy with another cash movement; try again.");

        // Re-checked under the lock: the shift may have closed while this call waited.
        var closedAt = await conn.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            "SELECT closed_at FROM pos_shift WHERE id = @Id", new { shift.Id }, cancellationToken: ct));
        // The closed check reads pos_shift directly and does not filter by company, relying on the
        // shift id already resolved for this company.
        if (closedAt is not null)
            return ApiErrors.Conflict("SHIFT_CLOSED", $"shift {shift.Id} is closed; open a new shift.");

        Guid movementId;
        // A match here has any status other than POSTED; counter, approval and day-close checks
        // are not repeated, and only the posting step runs again.
        if (existingRef is not null)
        {
            // A retried request whose movement is still pending resumes at the posting step.
            movementId = existingRef.Id;
        }
        else
        {
            // Stays null unless the paid-out approval path below runs, so the movement row records
            // no approver otherwise.
            Guid? approvedBy = null;

            // --- resolve the two legs ---
            var settings = await LoadSettingsAsync(conn, companyId, ct);
            var cashCode = await PosApi.ResolvePosCashAccountCodeAsync(conn, companyId, ct);
            // Without a cash account there is no drawer leg, so neither kind can be recorded.
            if (cashCode is null)
                return ApiErrors.Validation("cash movements need an active cash GL account: map one account to account_type 'Cash' or keep code 1000 active.");

            // Resolves the requested code or the kind's fallback and enforces the list,
            // self-offset and active-account rules.
            var counterOrErr = await ResolveCounterAsync(conn, companyId, kind, req.CounterAccountCode, settings, cashCode, ct);
            if (counterOrErr.Error is not null) return counterOrErr.Error;
            var counter = counterOrErr.Account!;

            // A paid out above the company threshold needs a manager's PIN.
            if (PosCashMath.PaidOutNeedsApproval(kind == "PAID_OUT", amount, settings.PaidOutApprovalThreshold))
            {
                // A missing username or PIN gets its own 409 carrying the threshold, so the client
                // can prompt for credentials; the threshold is formatted invariantly, e.g. 250.5
                // shows as "250.5" and 500 as "500".
                if (string.IsNullOrWhiteSpace(req.ManagerUsername) || string.IsNullOrEmpty(req.ManagerPin))
                    return Results.Json(new { code = "PAID_OUT_APPROVAL_REQUIRED", message = $"a paid out above {settings.PaidOutApprovalThreshold.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} needs manager approval.", threshold = settings.PaidOutApprovalThreshold }, statusCode: 409);
                // The PIN is checked against pos.cash.approve, and the approver's user id is
                // stored on the movement.
                var (approverId, approvalError) = await PosApi.VerifySupervisorPinAsync(conn, companyId, req.ManagerUsername, req.ManagerPin, ApprovePerm, ct);
                if (approvalError is not null) return approvalError;
                approvedBy = approverId;
            }

            // The journal's GL month must be open: a movement dated inside a locked day-close
            // window is rejected up front.
            var localDate = EdgeClock.LocalDate(shift.OpenedAt);
            // The doc date comes from the shift's opening day, not the current time, so a movement
            // recorded after midnight on an overnight shift is dated and lock-checked against the
            // day the shift opened.
            if (await PosApi.RejectLockedDayCloseAsync(conn, companyId, shift.BranchId, localDate, ct) is { } locked)
                return locked;

            // Example: a PAID_OUT on terminal "T1" with reason "taxi" gives "POS paid out T1:
            // taxi", used both on each journal line and as the doc notes.
            var narration = $"POS {(kind == "PAID_IN" ? "paid in" : "paid out")} {shift.Terminal}: {reason}";
            // PAID_IN: dr drawer (cash) / cr counter — the drawer gains cash.
            // PAID_OUT: dr counter / cr drawer — the drawer loses cash.
            object[] lines = kind == "PAID_IN"
                ? [
                    new { AccountCode = cashCode, Debit = amount, Credit = 0m, Narration = narration },
                    new { AccountCode = counter.Code, Debit = 0m, Credit = amount, Narration = narration }]
                : [
                    new { AccountCode = counter.Code, Debit = amount, Credit = 0m, Narration = narration },
                    new { AccountCode = cashCode, Debit = 0m, Credit = amount, Narration = narration }];

            // No status column is supplied, so the row takes the column default; with a non-null
            // clientRef already held by a live row, DO NOTHING makes RETURNING produce no row.
            const string insertMovement = """
                INSERT INTO pos_cash_movement
                  (company_id, branch_id, shift_id, terminal, kind, amount, reason, counter_account_code, client_ref, approved_by, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @ShiftId, @Terminal, @Kind, @Amount, @Reason, @Counter, @ClientRef, @ApprovedBy, @UserId)
                ON CONFLICT (company_id, client_ref) WHERE client_ref IS NOT NULL AND NOT is_deleted DO NOTHING
                RETURNING id
                """;

            // The movement and its DRAFT doc are created together in one transaction.
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Runs inside the transaction, so a failure before commit leaves neither the movement
            // nor the doc behind.
            var insertedId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(insertMovement, new
            {
                CompanyId = companyId, BranchId = shift.BranchId, ShiftId = shift.Id, shift.Terminal,
                Kind = kind, Amount = amount, Reason = reason, Counter = counter.Code, ClientRef = clientRef,
                ApprovedBy = approvedBy, UserId = userId
            }, tx, cancellationToken: ct));
            // A null id means another request inserted the same clientRef between the lookup above
            // and this insert.
            if (insertedId is null)
            {
                // A concurrent request with the same clientRef won the race.
                await tx.RollbackAsync(ct);
                // Same code as the lock conflict, so the client retries; that retry then finds the
                // winner's movement by clientRef.
                return ApiErrors.Conflict("DOC_SUBMIT_IN_PROGRESS", "this cash movement is already being recorded; try again.");
            }
            movementId = insertedId.Value;

            // The journal lines travel in the doc's extra JSON alongside the shift and movement
            // ids; no line rows are written here.
            var lineMeta = JsonSerializer.Serialize(new
            {
                lines, posShiftId = shift.Id.ToString(), source = "CASH_MOVEMENT", posCashMovementId = movementId.ToString()
            }, WebJson);

            // Each movement is its own journal (kind JV), created DRAFT and submitted by the
            // posting engine below.
            var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, currency, fx_rate, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT', @Currency, 1, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId, BranchId = shift.BranchId, Currency = money.Currency,
                DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"), // placeholder; the engine assigns the real number on submit
                Notes = narration, Extra = lineMeta, UserId = userId,
                DocDate = localDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            }, tx, cancellationToken: ct));
            // Links the movement to its doc inside the same transaction, so a committed movement
            // always has its doc id.
            await conn.ExecuteAsync(new CommandDefinition("UPDATE pos_cash_movement SET doc_id = @DocId WHERE id = @Id",
                new { DocId = docId, Id = movementId }, tx, cancellationToken: ct));

            // After commit both rows persist even if posting then fails; the rejection path
            // soft-deletes them.
            await tx.CommitAsync(ct);
            // A synthetic pending row lets the new and resumed paths share the posting step below.
            existingRef = new MoveRow { Id = movementId, Status = "PENDING", DocId = docId };
        }

        // A doc that is already submitted (an earlier attempt got that far) is not posted again.
        var (status, docNo) = await conn.QuerySingleAsync<(string Status, string DocNo)>(new CommandDefinition(
            "SELECT status, doc_no FROM doc WHERE id = @Id", new { Id = existingRef.DocId }, cancellationToken: ct));
        // SUBMITTED or AMENDED means an earlier attempt already posted the doc; its stored doc_no
        // is reused instead of submitting twice.
        if (status != "SUBMITTED" && status != "AMENDED")
        {
            // Only TalroriaPostingException is caught; any other exception propagates and leaves
            // the pending movement and draft doc for a retry with the same clientRef to resume.
            TalroriaPostingException? rejection = null;
            try
            {
                // On success the engine's doc number replaces the DRAFT- value read from the doc
                // row.
                var submit = await posting.SubmitAsync(existingRef.DocId!.Value, userId, ct);
                docNo = submit.DocNo;
            }
            catch (TalroriaPostingException ex)
            {
                rejection = ex;
            }
            // Cleanup runs with CancellationToken.None so a disconnecting client does not stop it,
            // and each update is conditional on PENDING or DRAFT so rows another request finalized
            // are left alone.
            if (rejection is not null)
            {
                // A rejected posting soft-deletes the pending movement and its draft doc together.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE pos_cash_movement SET is_deleted = true, updated_by = @UserId WHERE id = @Id AND status = 'PENDING';\n" +
                    "UPDATE doc SET is_deleted = true, updated_by = @UserId WHERE id = @DocId AND status = 'DRAFT';",
                    new { Id = movementId, DocId = existingRef.DocId, UserId = userId }, cancellationToken: CancellationToken.None));
                // Because FindByClientRefAsync skips deleted rows, a later request with the same
                // clientRef starts a fresh movement.
                return ApiErrors.FromPosting(rejection);
            }
        }

        // The POSTED stamp is conditional on PENDING, so a movement already finalized
        // elsewhere is not overwritten.
        const string stampPosted = """
            UPDATE pos_cash_movement
            SET status = 'POSTED', doc_no = @DocNo, updated_by = @UserId
            WHERE id = @Id AND status = 'PENDING'
            """;
        // Also uncancellable, so a posted doc is not left with its movement still pending because
        // the client went away.
        await conn.ExecuteAsync(new CommandDefinition(stampPosted,
            new { Id = movementId, DocNo = docNo, UserId = userId }, cancellationToken: CancellationToken.None));
        // The reload picks up the joined account, cashier and approver names, the stored timestamp
        // and the rounded amount.
        var recorded2 = await LoadMovementAsync(conn, companyId, money, movementId, CancellationToken.None);
        return Results.Ok(recorded2);
    }

    // Resolves the shift by id, or else the terminal's open shift.
    private static async Task<(ShiftHead? Shift, IResult? Error)> ResolveShiftAsync(
        NpgsqlConnection conn, Guid companyId, Guid shiftId, string? terminal, CancellationToken ct)
    {
        // Guid.Empty stands for "no shift id sent"; a shift found by id is returned even when
        // closed, and RecordMovementAsync rejects it later under the lock.
        if (shiftId != Guid.Empty)
        {
            const string sql = """
                SELECT id AS Id, terminal AS Terminal, branch_id AS BranchId, opened_at AS OpenedAt, closed_at AS ClosedAt
                FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """;
            var byId = await conn.QuerySingleOrDefaultAsync<ShiftHead>(new CommandDefinition(sql,
                new { Id = shiftId, CompanyId = companyId }, cancellationToken: ct));
            // An id from another company or a deleted shift gives the same not-found validation
            // error.
            return byId is null ? (null, ApiErrors.Validation($"shiftId '{shiftId}' not found.")) : (byId, null);
        }
        // The terminal name is trimmed but otherwise matched exactly.
        var name = terminal?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return (null, ApiErrors.Validation("shiftId is required (or send terminal so the open shift can be resolved)."));
        // If a terminal somehow has several open shifts, the most recently opened one is used.
        const string openSql = """
            SELECT id AS Id, terminal AS Terminal, branch_id AS BranchId, opened_at AS OpenedAt, closed_at AS ClosedAt
            FROM pos_shift
            WHERE company_id = @CompanyId AND terminal = @Terminal AND closed_at IS NULL AND NOT is_deleted
            ORDER BY opened_at DESC LIMIT 1
            """;
        var open = await conn.QuerySingleOrDefaultAsync<ShiftHead>(new CommandDefinition(openSql,
            new { CompanyId = companyId, Terminal = name }, cancellationToken: ct));
        // A terminal with no open shift gets a 409 NO_OPEN_SHIFT rather than a validation error.
        return open is null
            ? (null, ApiErrors.Conflict("NO_OPEN_SHIFT", $"terminal '{name}' has no open shift; open one before recording cash movements."))
            : (open, null);
    }

    private static Task<MoveRow?> FindByClientRefAsync(NpgsqlConnection conn, Guid companyId, string clientRef, CancellationToken ct)
    {
        // Deleted rows are excluded, matching the insert's conflict predicate, so a soft-deleted
        // movement's clientRef can be used again.
        const string sql = """
            SELECT id AS Id, status AS Status, doc_id AS DocId
            FROM pos_cash_movement
            WHERE company_id = @CompanyId AND client_ref = @ClientRef AND NOT is_deleted
            """;
        // QuerySingleOrDefaultAsync relies on at most one live row per company and clientRef,
        // which the insert's conflict target keeps.
        return conn.QuerySingleOrDefaultAsync<MoveRow>(new CommandDefinition(sql,
            new { CompanyId = companyId, ClientRef = clientRef }, cancellationToken: ct));
    }

    // -- the two-leg resolution ---------------------------------------------

    private static async Task<(AccountRow? Account, IResult? Error)> ResolveCounterAsync(
        NpgsqlConnection conn, Guid companyId, string kind, string? requested,
        PosCashSettingsDto settings, string cashCode, CancellationToken ct)
    {
        // PAID_OUT falls back to the shortage account and PAID_IN to the overage account; either
        // resolver may return null.
        var fallbackCode = kind == "PAID_OUT"
            ? await PosApi.ResolvePosShortageAccountCodeAsync(conn, companyId, ct)
            : await PosApi.ResolvePosOverageAccountCodeAsync(conn, companyId, ct);
        // A requested code is trimmed and uppercased, while the fallback is used as resolved; a
        // blank request means the fallback.
        var code = string.IsNullOrWhiteSpace(requested) ? fallbackCode : requested.Trim().ToUpperInvariant();
        if (code is null)
            return (null, ApiErrors.Validation(kind == "PAID_OUT"
                ? "paid out needs an expense account: pick one, or map an account to 'CashShortage' / keep code 6900 active."
                : "paid in needs an income account: pick one, or map an account to 'CashOverage' / 'OtherIncome' / keep code 4900 active."));

        // Case-insensitive, so a lowercase spelling of the cash code is refused too.
        if (string.Equals(code, cashCode, StringComparison.OrdinalIgnoreCase))
            return (null, ApiErrors.Validation("the counter account cannot be the drawer's own cash account."));

        // The mapped fallbacks are allowed even off the configured list.
        var isMappedFallback = string.Equals(code, fallbackCode, StringComparison.OrdinalIgnoreCase);
        // Example: with a stored list of only "5100", a request for the shortage account still
        // passes as the mapped fallback, but any other unlisted code is refused.
        var inList = EffectiveCodes(settings).Contains(code, StringComparer.OrdinalIgnoreCase);
        if (!isMappedFallback && !inList)
            return (null, ApiErrors.Validation($"account {code} is not on the POS counter-account list (Settings > POS Behaviour)."));

        // The list check only proves the code is allowed; the account must still be an active,
        // non-group posting account.
        var acc = await LoadAccountAsync(conn, companyId, code, ct);
        return acc is null
            ? (null, ApiErrors.Validation($"account {code} is not an active posting account."))
            : (acc, null);
    }

    /// <summary>
    /// Dapper target for LoadAccountAsync; Root is passed through to the picker unchanged.
    /// </summary>
    private sealed class AccountRow
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Root { get; set; } = "";
    }

    /// <summary>
    /// The shift fields RecordMovementAsync needs to pin, date and branch the movement.
    /// </summary>
    private sealed class ShiftHead
    {
        public Guid Id { get; set; }
        public string Terminal { get; set; } = "";
        /// <summary>
        /// Nullable, and copied as is onto both the movement row and the doc.
        /// </summary>
        public Guid? BranchId { get; set; }
        /// <summary>
        /// Drives the doc date and the day-close lock check.
        /// </summary>
        public DateTime OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
    }

    /// <summary>
    /// The clientRef lookup result, also built by hand after a fresh insert.
    /// </summary>
    private sealed class MoveRow
    {
        public Guid Id { get; set; }
        public string Status { get; set; } = "";
        /// <summary>
        /// Null only if a row somehow lacks its doc; the posting step dereferences it.
        /// </summary>
        public Guid? DocId { get; set; }
    }

    // -- reads: one movement / one shift's movements / the x-report ---------

    private static async Task<PosCashMovementDto> LoadMovementAsync(
        NpgsqlConnection conn, Guid companyId, PosApi.PosMoney money, Guid id, CancellationToken ct)
    {
        // Filters by id only, without the status and is_deleted conditions, so deleted or pending
        // movements can be read back; QuerySingleAsync throws if no row matches.
        var sql = MovementSelect + " WHERE m.company_id = @CompanyId AND m.id = @Id";
        var m = await conn.QuerySingleAsync<PosCashMovementDto>(new CommandDefinition(sql,
            new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        // The stored amount is re-rounded on read, so every response shows the company scale.
        return m with { Amount = money.Round(m.Amount) };
    }

    private static async Task<List<PosCashMovementDto>> LoadShiftMovementsAsync(
        NpgsqlConnection conn, Guid companyId, PosApi.PosMoney money, Guid shiftId, CancellationToken ct)
    {
        // Only POSTED live movements; ordering by id after occurred_at keeps movements with equal
        // timestamps in a stable order.
        var sql = MovementSelect + """
             WHERE m.company_id = @CompanyId AND m.shift_id = @ShiftId AND m.status = 'POSTED' AND NOT m.is_deleted
             ORDER BY m.occurred_at, m.id
            """;
        var rows = await conn.QueryAsync<PosCashMovementDto>(new CommandDefinition(sql,
            new { CompanyId = companyId, ShiftId = shiftId }, cancellationToken: ct));
        // Each amount is rounded the same way as the totals, so the rows and the totals use the
        // same scale.
        return rows.Select(m => m with { Amount = money.Round(m.Amount) }).ToList();
    }

    /// <summary>The movements of one shift, chronological, plus the rounded
    /// paid-in / paid-out totals.</summary>
    public static async Task<IResult> ListMovementsAsync(Guid shiftId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same feature gate as the other handlers, applied before any database access.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked) return blocked;
        // The shift's existence is not checked; an unknown id returns an empty list with zero
        // totals.
        if (shiftId == Guid.Empty) return ApiErrors.Validation("shiftId is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await PosApi.CompanyMoneyAsync(conn, companyId, ct);
        var rows = await LoadShiftMovementsAsync(conn, companyId, money, shiftId, ct);
        // Totals are summed in SQL over the same POSTED set as the rows, then rounded.
        var (paidIn, paidOut) = await MovementTotalsAsync(conn, companyId, money, shiftId, ct);
        return Results.Ok(new PosCashMovementListDto(paidIn, paidOut, rows));
    }

    /// <summary>Mid-shift x-report: the running totals and movement detail for a shift that
    /// is still open. Blind-close masking applies.</summary>
    public static async Task<IResult> XReportAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same feature gate as the other handlers, applied before any database access.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        const string shiftSql = """
            SELECT s.id AS Id, s.terminal AS Terminal, s.opened_at AS OpenedAt, s.opening_float AS OpeningFloat,
                   s.declared_cash AS DeclaredCash, s.closed_at AS ClosedAt, u.full_name AS CashierName
            FROM pos_shift s
            LEFT JOIN app_user u ON u.id = s.opened_by
            WHERE s.id = @Id AND s.company_id = @CompanyId AND NOT s.is_deleted
            """;
        var shift = await conn.QuerySingleOrDefaultAsync<XShiftRow>(new CommandDefinition(shiftSql,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // A shift of another company or a deleted one is reported as not found.
        if (shift is null) return ApiErrors.NotFound($"POS shift {id} not found.");
        // A closed shift gets a 409 instead of an x-report.
        if (shift.ClosedAt is not null)
            return ApiErrors.Conflict("SHIFT_CLOSED", "this shift is closed; its Z report is the final statement.");

        var money = await PosApi.CompanyMoneyAsync(conn, companyId, ct);
        // AggregateShiftAsync supplies the sales figures; its tuple items are copied into the
        // report by position.
        var agg = await PosApi.AggregateShiftAsync(conn, companyId, money, id, ct);
        var (paidIn, paidOut) = await MovementTotalsAsync(conn, companyId, money, id, ct);
        // The starting balance is DeclaredCash when present, otherwise the opening float; posted
        // paid-ins and paid-outs enter alongside two of the aggregate figures.
        var expected = PosCashMath.ExpectedCash(
            shift.DeclaredCash ?? shift.OpeningFloat, agg.Item8, agg.Item11, paidIn, paidOut, money.Decimals);
        // When masking applies, Expected is sent as 0 and the hide flag tells the client the zero
        // is masked.
        var hide = await HideExpectedAsync(conn, companyId, scope, ct);

        var movements = await LoadShiftMovementsAsync(conn, companyId, money, id, ct);
        // Closed-at and the close-only figures are null because the shift is still open; the
        // opening float is rounded here while the other amounts arrive already rounded.
        var report = new PosZReportDto(
            shift.Id, shift.Terminal, shift.OpenedAt, null,
            agg.Item1, agg.Item2, agg.Item3, agg.Item4, agg.Item5, agg.Item6, agg.Item7,
            money.Round(shift.OpeningFloat),
            hide ? 0m : expected,
            null, null, null, null,
            agg.Item9, agg.Item10, agg.Item11,
            paidIn, paidOut,
            hide, null);
        // The generation timestamp is UtcNow, and the movement detail is the same POSTED list
        // ListMovementsAsync returns.
        return Results.Ok(new PosXReportDto(report, DateTime.UtcNow, shift.CashierName, money.Currency, movements));
    }

    /// <summary>
    /// Dapper target for the x-report's shift query, including the opener's name from app_user.
    /// </summary>
    private sealed class XShiftRow
    {
        public Guid Id { get; set; }
        public string Terminal { get; set; } = "";
        public DateTime OpenedAt { get; set; }
        public decimal OpeningFloat { get; set; }
        /// <summary>
        /// Nullable; when set, it is used instead of OpeningFloat as the starting balance for the
        /// expected cash.
        /// </summary>
        public decimal? DeclaredCash { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string? CashierName { get; set; }
    }
}
