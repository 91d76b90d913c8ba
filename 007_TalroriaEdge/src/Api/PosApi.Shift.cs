// ============================================================================
//  PosApi — the offline POS edge endpoints after the receipt intake:
//  receipt cancellation before shift close, the shift Z-report and the
//  counted-cash shift close.
// ============================================================================

using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    // ---- POST /api/pos/cancel (cashier void / receipt cancellation) --------

    public static async Task<IResult> CancelReceiptAsync(
        PosCancelRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        // Every endpoint here runs the POS entitlement gate first, so a company without the
        // feature gets the gate's error before any database work.
        var gate = ApiErrors.FeatureGate(ent, Feature.Pos);
        if (gate is not null) return gate;

        // The shift is resolved from the request's shift id or terminal. The record is then copied
        // with the resolved id, so every later use of req.ShiftId refers to the real shift.
        var shiftResolved = await ResolveShiftAsync(db, scope, req.ShiftId, req.Terminal, ct);
        if (shiftResolved.Error is not null) return shiftResolved.Error;
        req = req with { ShiftId = shiftResolved.ShiftId };

        var docNo = req.OriginalDocNo?.Trim();
        if (string.IsNullOrWhiteSpace(docNo)) return ApiErrors.Validation("originalDocNo is required.");
        // NormalizeCode returning null is treated as a missing reason code, so a blank code is
        // rejected just like an absent one.
        var reasonCode = NormalizeCode(req.ReasonCode);
        if (reasonCode is null) return ApiErrors.Validation("reasonCode is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // This text is compared ordinally with the JSON string extra->>'shiftId' on the receipt.
        // The stored value must therefore be in exactly the format Guid.ToString() produces, or
        // every receipt fails the shift check.
        var shiftIdText = req.ShiftId.ToString();
        // The client reference is the retry key for a cancel. It is trimmed here and stored on the
        // receipt at the end, so a repeated request with the same reference is answered with
        // success instead of ALREADY_CANCELLED.
        var clientRef = string.IsNullOrWhiteSpace(req.ClientRef) ? null : req.ClientRef.Trim();

        await using var conn = await db.OpenConnectionAsync(ct);
        // The manager PIN is checked for the "pos.cancel" action before the shift or receipt is
        // read. A bad or missing PIN ends the request with the verifier's own error.
        var manager = await VerifySupervisorPinAsync(
            conn, companyId, req.ManagerUsername, req.ManagerPin, "pos.cancel", ct);
        if (manager.Error is not null) return manager.Error;

        // The shift must belong to the caller's company and not be soft-deleted. The nullable
        // tuple lets a missing row be told apart from a found one.
        var shift = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId, DateTime OpenedAt, DateTime? ClosedAt)?>(
            new CommandDefinition(
                "SELECT id, branch_id, opened_at, closed_at FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = req.ShiftId, CompanyId = companyId }, cancellationToken: ct));
        if (shift is null)
            return ApiErrors.Validation($"shiftId '{req.ShiftId}' not found.");
        // Voids are allowed only while the shift is open. Once closed_at is set, the counted cash
        // has already been booked, so the caller is sent to the return/refund flow.
        if (shift.Value.ClosedAt is not null)
            return ApiErrors.Conflict("SHIFT_CLOSED", $"shift {req.ShiftId} is closed; use POS return/refund instead of void cancellation.");

        // The day lock is keyed on the shift's branch, or the company's first branch when the
        // shift has none, and on the local date the shift opened. It is not keyed on the receipt's
        // own date.
        var dayLocked = await RejectLockedDayCloseAsync(
            conn, companyId, shift.Value.BranchId ?? await FirstBranchIdAsync(conn, companyId, ct),
            EdgeClock.LocalDate(shift.Value.OpenedAt), ct);
        if (dayLocked is not null) return dayLocked;

        // The receipt is looked up by document number within the company's POS documents. LIMIT 1
        // means that, if numbers repeat, one arbitrary matching row is used.
        var doc = await conn.QuerySingleOrDefaultAsync<PosCancelDocRow?>(
            new CommandDefinition("""
SELECT id AS Id,
       doc_no AS DocNo,
       status AS Status,
       extra->>'shiftId' AS ShiftId,
       extra->>'posCancelClientRef' AS CancelClientRef
FROM doc
WHERE company_id = @CompanyId AND doc_type = 'POS'
  AND doc_no = @DocNo AND NOT is_deleted
LIMIT 1
""", new { CompanyId = companyId, DocNo = docNo }, cancellationToken: ct));
        if (doc is null)
            return ApiErrors.Validation("originalDocNo '" + docNo + "' was not found as a POS receipt.");
        if (!string.Equals(doc.ShiftId, shiftIdText, StringComparison.Ordinal))
            return ApiErrors.Validation($"POS receipt {doc.DocNo} does not belong to shift {req.ShiftId}.");
        // Replay rule. If the first cancel stored posCancelClientRef "A", a retry carrying "A"
        // gets the same 200 result. A retry with another reference, or with none, gets
        // ALREADY_CANCELLED.
        if (string.Equals(doc.Status, "CANCELLED", StringComparison.Ordinal))
        {
            if (clientRef is not null && string.Equals(doc.CancelClientRef, clientRef, StringComparison.Ordinal))
                return Results.Ok(new PosCancelResult(doc.DocNo, doc.Id, "CANCELLED"));
            return ApiErrors.Conflict("ALREADY_CANCELLED", "POS receipt " + doc.DocNo + " is already cancelled.");
        }
        // Only posted receipts, SUBMITTED or AMENDED, can be voided. DRAFT and any other status
        // are rejected with their status named.
        if (doc.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"POS receipt {doc.DocNo} is {doc.Status}; only posted receipts can be cancelled.");

        // A non-null result from the card settlement check stops the void before anything is
        // posted or changed.
        var settled = await CardSettlementsApi.CheckDocNotSettledAsync(
            conn, tx: null, companyId, doc.Id, ct);
        if (settled is not null) return settled;

        // doc_date is read separately for the books-lock check. When it is null the check is
        // skipped and cancellation proceeds.
        var docDate = await conn.ExecuteScalarAsync<DateTime?>(
            new CommandDefinition("SELECT doc_date FROM doc WHERE id = @Id", new { Id = doc.Id }, cancellationToken: ct));
        if (docDate is not null)
        {
            var booksLocked = await DocsApi.CheckBooksLockAsync(
                conn, tx: null, companyId, DateOnly.FromDateTime(docDate.Value), ct);
            if (booksLocked is not null) return booksLocked;
        }

        try
        {
            // The posting engine performs the cancellation itself. Only TalroriaPostingException
            // is turned into an API error; any other exception propagates out of the endpoint.
            await posting.CancelAsync(doc.Id, userId, ct);
        }
        catch (TalroriaPostingException pex)
        {
            return ApiErrors.FromPosting(pex);
        }
        // The sale-extras follow-up runs only after a successful cancel. It shares this connection
        // and the posting engine.
        await PosSaleExtrasApi.OnReceiptCancelledAsync(conn, posting, companyId, doc.Id, userId, ct);

        // These audit keys are merged into the receipt's extra JSON. InternalUserId is taken as
        // non-null because the verifier returned no error.
        var extra = new Dictionary<string, string>
        {
            ["posAction"] = "CANCEL",
            ["cancelReasonCode"] = reasonCode,
            ["managerApprovedBy"] = manager.ManagerUserId!.Value.ToString(),
            ["cancelledBy"] = userId.ToString(),
            ["cancelledFromShiftId"] = shiftIdText,
        };
        // Storing the client reference is what makes the replay branch above match on a retry.
        if (clientRef is not null)
            extra["posCancelClientRef"] = clientRef;
        if (!string.IsNullOrWhiteSpace(req.ReasonText))
            extra["cancelReasonText"] = req.ReasonText.Trim();
        var extraJson = JsonSerializer.Serialize(extra, WebJson);

        // jsonb || keeps existing keys and overwrites any with the same name, and COALESCE covers
        // a null extra. Existing non-empty notes are kept. Otherwise notes become the trimmed
        // reason text or, failing that, the reason code. For example, '' becomes "PRICE_ERR" when
        // no text was sent.
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc
SET extra = COALESCE(extra, '{}'::jsonb) || @Extra::jsonb,
    approved_by = @ManagerId,
    notes = COALESCE(NULLIF(notes, ''), @ReasonText),
    updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId
""", new
        {
            Id = doc.Id,
            CompanyId = companyId,
            Extra = extraJson,
            ManagerId = manager.ManagerUserId!.Value,
            UserId = userId,
            ReasonText = string.IsNullOrWhiteSpace(req.ReasonText) ? reasonCode : req.ReasonText.Trim(),
        }, cancellationToken: ct));

        // The response has the same shape as the replay response, so a client sees identical
        // results for the first call and its retries.
        return Results.Ok(new PosCancelResult(doc.DocNo, doc.Id, "CANCELLED"));
    }

    // ---- GET /api/pos/shifts/{id}/z-report ---------------------------------

    public static async Task<IResult> ZReportAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Pos);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The builder returns either a report or an error result. The error wins when present.
        var (report, err) = await BuildZReportAsync(conn, companyId, id, ct, scope);
        return err ?? Results.Ok(report);
    }

    // ---- POST /api/pos/shifts/{id}/close (counted-cash close) ---------------

    public static async Task<IResult> CloseShiftAsync(Guid id, PosShiftCloseRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Pos);
        if (gate is not null) return gate;
        // A negative count is rejected before rounding. Zero is allowed.
        if (req.CountedCash < 0m) return ApiErrors.Validation("countedCash cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // One concurrent close of a shift: the loser sees the shift closed.
        await using var closeClaim = await ActionLock.TryAcquireAsync(db, "posclose", id, ct);
        // A null claim means another request holds the "posclose" lock for this shift id. The
        // claim is disposed when the method returns, which releases it.
        if (closeClaim is null) return ApiErrors.Conflict("ALREADY_CLOSED", $"shift {id} is being closed by another request.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        // Counted cash is rounded to the company currency's decimals before the breakdown check,
        // so the denominations are compared against the rounded figure.
        var counted = money.Round(req.CountedCash);
        var (denominations, denomErr) = NormalizeDenominations(req.Denominations, counted, money);
        if (denomErr is not null) return denomErr;
        var shift = await LoadShiftAsync(conn, companyId, id, ct);
        if (shift is null) return ApiErrors.NotFound($"POS shift {id} not found.");
        // Checked again after the lock, since an earlier request may have finished the close.
        if (shift.ClosedAt is not null) return ApiErrors.Conflict("ALREADY_CLOSED", $"shift {id} is already closed.");
        var branchId = shift.BranchId ?? await FirstBranchIdAsync(conn, companyId, ct);
        var shiftDate = EdgeClock.LocalDate(shift.OpenedAt);
        var dayLocked = await RejectLockedDayCloseAsync(conn, companyId, branchId, shiftDate, ct);
        if (dayLocked is not null) return dayLocked;

        var totals = await AggregateShiftAsync(conn, companyId, money, id, ct);
        var (cashInTotal, cashOutTotal) = await PosCashApi.MovementTotalsAsync(conn, companyId, money, id, ct);
        // The starting cash is the declared cash when present, otherwise the opening float. Two
        // shift totals and the cash-in and cash-out movements are combined with it at the
        // currency's precision.
        var expected = PosCashMath.ExpectedCash(
            shift.DeclaredCash ?? shift.OpeningFloat, totals.Item8, totals.Item11, cashInTotal, cashOutTotal, money.Decimals);
        // The sign of the variance picks the booking below: a negative value is treated as a
        // shortage, a positive one as an overage.
        var overShort = PosCashMath.Variance(counted, expected, money.Decimals);
        string? varianceApprovedBy = null;
        var settings = await PosCashApi.LoadSettingsAsync(conn, companyId, ct);
        // Above the company threshold, a manager must approve. Missing credentials return the
        // approval-required response, with the variance, expected cash and threshold, instead of
        // closing.
        if (PosCashMath.VarianceNeedsApproval(overShort, settings.VarianceApprovalThreshold))
        {
            if (string.IsNullOrWhiteSpace(req.ManagerUsername) || string.IsNullOrEmpty(req.ManagerPin))
                return PosCashApi.VarianceApprovalRequired(overShort, expected, settings.VarianceApprovalThreshold);
            var manager = await VerifySupervisorPinAsync(
                conn, companyId, req.ManagerUsername, req.ManagerPin, "pos.cash.approve", ct);
            if (manager.Error is not null) return manager.Error;
            // The approver is recorded as the trimmed username. The cancel path records the
            // internal user id instead.
            varianceApprovedBy = req.ManagerUsername.Trim();
        }
        // This stays null when there is no variance, and the Z-report then carries no journal
        // number.
        string? jvDocNo = null;

        // The over/short is posted as a JV.
        if (overShort != 0m)
        {
            var narration = "POS shift over/short " + shift.Terminal;
            var amount = Math.Abs(overShort);
            // The cash account is required for any variance. Without one, the close fails before a
            // journal is created.
            var cashAccountCode = await ResolvePosCashAccountCodeAsync(conn, companyId, ct);
            if (cashAccountCode is null)
            {
                return ApiErrors.Validation(
                    "POS shift close needs an active cash GL account: map one account to account_type 'Cash' or keep code 1000 active.");
            }

            // A shortage needs an expense-side account and an overage needs an income-side
            // account. The error hint differs to match.
            string? offsetAccount;
            if (overShort < 0m)
            {
                var shortageAccount = await ResolvePosShortageAccountCodeAsync(conn, companyId, ct);
                offsetAccount = shortageAccount;
            }
            else
            {
                var overageAccount = await ResolvePosOverageAccountCodeAsync(conn, companyId, ct);
                offsetAccount = overageAccount;
            }
            if (offsetAccount is null)
            {
                var offsetHint = overShort < 0m
                    ? "shortage expense account: map account_type 'CashShortage', keep code 6900 active, or keep an active Expense account."
                    : "overage income account: map account_type 'CashOverage' or 'OtherIncome', or keep code 4900 active.";
                return ApiErrors.Validation("POS shift close needs an active cash " + offsetHint);
            }
            // Both sides use the absolute variance, so the entry balances. For example, an
            // overShort of -2.50 debits the shortage account 2.50 and credits cash 2.50. An
            // overShort of +2.50 debits cash and credits the overage account.
            var lines = overShort < 0m
                ? new object[]
                {
                    new { accountCode = offsetAccount, debit = amount, credit = 0m, narration },
                    new { accountCode = cashAccountCode, debit = 0m, credit = amount, narration },
                }
                : new object[]
                {
                    new { accountCode = cashAccountCode, debit = amount, credit = 0m, narration },
                    new { accountCode = offsetAccount, debit = 0m, credit = amount, narration },
                };
            // The lines are stored in the draft's extra JSON under "lines", using the shared
            // WebJson options.
            var jvExtra = JsonSerializer.Serialize(new
            {
                lines,
            }, WebJson);
            await using var tx = await conn.BeginTransactionAsync(ct);
            // The journal is inserted as a DRAFT with a unique placeholder number, DRAFT plus 32
            // hex digits. Its date is the shift's local open date in invariant yyyy-MM-dd form,
            // and fx_rate is 1 because it is in the base currency.
            var jvId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, currency, fx_rate,
   notes, extra, updated_by)
VALUES
  (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT', @Currency, 1,
   @Notes, @Extra::jsonb, @UserId)
RETURNING id
""", new
            {
                CompanyId = companyId,
                BranchId = branchId,
                Currency = money.Currency,
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                Notes = narration,
                Extra = jvExtra,
                DocDate = shiftDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                UserId = userId,
            }, transaction: tx, cancellationToken: ct));
            // The insert is committed before submission, so the draft row is stored when
            // SubmitAsync runs.
            await tx.CommitAsync(ct);
            try
            {
                var posted = await posting.SubmitAsync(jvId, userId, ct);
                // The number assigned on posting replaces the placeholder in the report.
                jvDocNo = posted.DocNo;
            }
            catch (TalroriaPostingException vex)
            {
                // On a posting error the unposted draft is soft-deleted and the method returns
                // here, so the shift update below never runs and the shift stays open.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc SET is_deleted = true, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND status = 'DRAFT'",
                    new { Id = jvId, CompanyId = companyId, UserId = userId },
                    cancellationToken: CancellationToken.None));
                return ApiErrors.FromPosting(vex);
            }
        }

        var closedAt = DateTime.UtcNow;
        // The report is built from the same rounded counted, expected and variance figures that
        // are stored on the shift row.
        var report = new PosZReportDto(
            shift.Id, shift.Terminal,
            shift.OpenedAt, closedAt,
            totals.Item1, totals.Item2, totals.Item3, totals.Item4,
            totals.Item5, totals.Item6, totals.Item7,
            money.Round(shift.OpeningFloat),
            expected, counted, overShort, jvDocNo,
            denominations,
            totals.Item9, totals.Item10, totals.Item11,
            cashInTotal,
            cashOutTotal,
            false,
            varianceApprovedBy);
        // The full report is stored on the shift as z_report JSON.
        var reportJson = JsonSerializer.Serialize(report, WebJson);

        // The closed_at IS NULL guard makes the close happen once. CancellationToken.None keeps a
        // client disconnect from abandoning the update after a journal may already have been
        // posted.
        var closed = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE pos_shift
SET counted_cash = @Counted, over_short = @OverShort, closed_by = @UserId,
    closed_at = @ClosedAt, z_report = @Z::jsonb, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND closed_at IS NULL
""", new { Id = id, CompanyId = companyId, Counted = counted, OverShort = overShort,
              ClosedAt = closedAt, Z = reportJson, UserId = userId },
            cancellationToken: CancellationToken.None));
        // Zero rows means the shift was closed between the earlier check and this update.
        if (closed == 0) return ApiErrors.Conflict("ALREADY_CLOSED", $"shift {id} was closed concurrently.");
        return Results.Ok(report);
    }

    // ---- Aggregation shared by pos-sale validation and close ----------------

    internal static async Task<PosMoney> CompanyMoneyAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The currency is the company's base currency, trimmed and upper-cased, or 'AED' when it
        // is empty. Decimals come from a non-deleted currency row matched case-insensitively, or
        // default to 2.
        var row = await conn.QuerySingleOrDefaultAsync<CompanyMoneyRow?>(new CommandDefinition("""
SELECT COALESCE(NULLIF(UPPER(TRIM(c.base_currency)), ''), 'AED') AS Currency,
       COALESCE(cur.decimals, @DefaultDecimals)::int AS Decimals
FROM company c
LEFT JOIN currency cur
       ON UPPER(cur.code) = UPPER(TRIM(c.base_currency)) AND NOT cur.is_deleted
WHERE c.id = @CompanyId
""", new { CompanyId = companyId, DefaultDecimals = 2 }, cancellationToken: ct));
        // When no company row exists, the method falls back to AED with 2 decimals. Found decimals
        // pass through NormalizeDecimals.
        return row is null ? new PosMoney("AED", 2) : new PosMoney(row.Currency, MoneyMath.NormalizeDecimals(row.Decimals));
    }

    /// Validate and normalize a pieces-of-currency breakdown. Zero-count rows
    /// are ignored and the total must equal the counted cash. Null or empty =
    /// no breakdown sent = nothing stored.
    private static (List<PosDenominationDto>? items, IResult? error) NormalizeDenominations(
        List<PosDenominationDto>? raw, decimal countedCash, PosMoney money)
    {
        // No breakdown is not an error. The close then stores no denominations.
        if (raw is null || raw.Count == 0) return (null, null);
        var items = new List<PosDenominationDto>();
        for (var i = 0; i < raw.Count; i++)
        {
            var d = raw[i];
            // Error messages use the index in the raw list, so the client can locate the bad row
            // even though zero-count rows are dropped later.
            if (d.Value <= 0m)
                return (null, ApiErrors.Validation($"denominations[{i}].value must be greater than zero."));
            if (d.Count < 0)
                return (null, ApiErrors.Validation($"denominations[{i}].count cannot be negative."));
            // The amount must equal value × count after rounding. For example, value 50 and count
            // 3 need amount 150.00, and 149 is rejected. A zero-count row must still carry amount
            // 0.
            var expectedAmount = money.Round(d.Value * d.Count);
            var amount = money.Round(d.Amount);
            if (amount != expectedAmount)
                return (null, ApiErrors.Validation($"denominations[{i}].amount must equal value * count ({expectedAmount})."));
            if (d.Count > 0) items.Add(new PosDenominationDto(money.Round(d.Value), d.Count, amount));
        }
        // Kept rows must add up to the rounded counted cash. For example, 150.00 + 50.00 matches a
        // countedCash of 200.00, while 199.99 does not.
        var sum = money.Round(items.Sum(d => d.Amount));
        if (sum != countedCash)
            return (null, ApiErrors.Validation($"denomination total {sum} must equal countedCash {countedCash}."));
        return (items, null);
    }
}
