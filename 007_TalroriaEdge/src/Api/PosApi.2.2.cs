/*
 * Handles three retail endpoints for a POS shift: voiding a posted receipt with a supervisor PIN,
 * reading a shift's Z report, and closing a shift against counted cash. Each endpoint checks the
 * Retail feature gate, resolves the company from the request scope and opens a pooled PostgreSQL
 * connection. Cancelling and closing both pass the shift's branch and opening date to
 * RejectLockedDayCloseAsync, and both leave ledger effects to the posting engine. Expected cash is
 * computed the same way in ZReportAsync and CloseShiftAsync, from AggregateShiftAsync totals
 * rounded to the precision that CompanyMoneyAsync loads.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// Runs every check (shift, inputs, supervisor PIN, shift still open, day not locked, receipt
    /// found in this shift and posted) before asking the posting engine to cancel. Only after that
    /// succeeds does it merge the audit fields into the receipt's extra JSON.
    /// </summary>
    public static async Task<IResult> CancelReceiptAsync(
        PosCancelRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Retail) is { } gate) return gate;
        var (shiftId, shiftError) = await ResolveShiftAsync(db, scope, req.ShiftId, req.Terminal, ct);
        if (shiftError is not null) return shiftError;
        // Later steps read req.ShiftId, so the resolved id replaces whatever the client sent.
        req = req with { ShiftId = shiftId };
        var docNo = req.OriginalDocNo?.Trim();
        if (string.IsNullOrWhiteSpace(docNo)) return ApiErrors.Validation("originalDocNo is required.");
        var reasonCode = NormalizeCode(req.ReasonCode);
        if (reasonCode is null) return ApiErrors.Validation("reasonCode is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Compared ordinally with the text stored under extra->>'shiftId', so the match holds only
        // when the stored text has the same lowercase hyphenated form that Guid.ToString()
        // produces.
        var shiftIdText = req.ShiftId.ToString();
        // Serves as an idempotency key: a repeated cancel carrying the same clientRef returns
        // success instead of ALREADY_CANCELLED.
        var clientRef = string.IsNullOrWhiteSpace(req.ClientRef) ? null : req.ClientRef.Trim();

        await using var conn = await db.OpenConnectionAsync(ct);
        // managerId is dereferenced with ! further down, so this call must return a manager id
        // whenever it returns no error.
        var (managerId, managerError) = await VerifySupervisorPinAsync(
            conn, companyId, req.ManagerUsername, req.ManagerPin, "pos.cancel", ct);
        if (managerError is not null) return managerError;

        var shift = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId, DateTime OpenedAt, DateTime? ClosedAt)?>(
            new CommandDefinition("""
SELECT id, branch_id, opened_at, closed_at FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""", new { Id = req.ShiftId, CompanyId = companyId }, cancellationToken: ct));
        if (shift is null) return ApiErrors.Validation($"shiftId '{req.ShiftId}' not found.");
        // Void cancellation is only allowed while the shift is open, because a closed shift's cash
        // has already been counted and stored.
        if (shift.Value.ClosedAt is not null)
            return ApiErrors.Conflict("SHIFT_CLOSED",
                $"shift {req.ShiftId} is closed; use POS return/refund instead of void cancellation.");
        // A shift with no branch falls back to the company's first branch, and the day tested is
        // the date the shift was opened, so a shift running past midnight is checked against its
        // opening day.
        if (await RejectLockedDayCloseAsync(
                conn, companyId,
                shift.Value.BranchId ?? await FirstBranchIdAsync(conn, companyId, ct),
                DateOnly.FromDateTime(shift.Value.OpenedAt), ct) is { } locked)
            return locked;

        // Receipts are matched by doc_no within the company and doc_type POS; the shift id and any
        // earlier cancel key are read as text from the extra JSON.
        var doc = await conn.QuerySingleOrDefaultAsync<PosCancelDocRow>(new CommandDefinition("""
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
        if (doc is null) return ApiErrors.Validation($"originalDocNo '{docNo}' was not found as a POS receipt.");
        if (!string.Equals(doc.ShiftId, shiftIdText, StringComparison.Ordinal))
            return ApiErrors.Validation($"POS receipt {doc.DocNo} does not belong to shift {req.ShiftId}.");
        // Retry example: a first call with clientRef "A" cancels the receipt and stores "A"; a
        // second call with "A" gets the same OK body, while a call with no ref or with "B" gets
        // ALREADY_CANCELLED.
        if (string.Equals(doc.Status, "CANCELLED", StringComparison.Ordinal))
        {
            if (clientRef is not null && string.Equals(doc.CancelClientRef, clientRef, StringComparison.Ordinal))
                return Results.Ok(new PosCancelResult(doc.DocNo, doc.Id, "CANCELLED"));
            return ApiErrors.Conflict("ALREADY_CANCELLED", $"POS receipt {doc.DocNo} is already cancelled.");
        }
        // Any status besides SUBMITTED or AMENDED, such as DRAFT, is refused here before the
        // posting engine sees it.
        if (doc.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"POS receipt {doc.DocNo} is {doc.Status}; only posted receipts can be cancelled.");
        try { await posting.CancelAsync(doc.Id, userId, ct); }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }

        // The jsonb || in the update below overwrites top-level keys of the same name, so a later
        // write of posCancelClientRef replaces the earlier one, and that stored value is what the
        // retry check above compares.
        var audit = new Dictionary<string, string>
        {
            ["posAction"] = "CANCEL",
            ["cancelReasonCode"] = reasonCode,
            ["managerApprovedBy"] = managerId!.Value.ToString(),
            ["cancelledBy"] = userId.ToString(),
            ["cancelledFromShiftId"] = shiftIdText
        };
        if (clientRef is not null) audit["posCancelClientRef"] = clientRef;
        if (!string.IsNullOrWhiteSpace(req.ReasonText)) audit["cancelReasonText"] = req.ReasonText.Trim();
        var extra = JsonSerializer.Serialize(audit, WebJson);
        // COALESCE(NULLIF(notes, ''), ...) keeps notes that already have text; only null or empty
        // notes get the reason text, or the reason code when no text was sent.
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
            Extra = extra,
            ManagerId = managerId.Value,
            UserId = userId,
            ReasonText = string.IsNullOrWhiteSpace(req.ReasonText) ? reasonCode : req.ReasonText.Trim()
        }, cancellationToken: ct));
        return Results.Ok(new PosCancelResult(doc.DocNo, doc.Id, "CANCELLED"));
    }

    /// <summary>
    /// Sales figures are recomputed live from the shift's receipts, counted cash and over/short
    /// come from the shift columns, and the over/short document number and denominations are read
    /// from the saved Z report JSON.
    /// </summary>
    public static async Task<IResult> ZReportAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Retail) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var shift = await LoadShiftAsync(conn, companyId, id, ct);
        if (shift is null) return ApiErrors.NotFound($"POS shift {id} not found.");
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        var sales = await AggregateShiftAsync(conn, companyId, money, id, ct);
        // A declared cash amount takes precedence over the opening float; for example, a float of
        // 200 with cash net 1350.50 gives expected cash 1550.50.
        var expectedCash = money.Round((shift.DeclaredCash ?? shift.OpeningFloat) + sales.CashNet);
        string? overShortDocNo = null;
        List<PosDenominationDto>? denominations = null;
        // CloseShiftAsync stores the serialized Z report in this column; while it is empty, both
        // values stay null in the response.
        if (!string.IsNullOrWhiteSpace(shift.ZReport))
        {
            // TryGetProperty matches names exactly, so these keys must match the property names
            // WebJson wrote when CloseShiftAsync serialized PosZReportDto.
            using var saved = JsonDocument.Parse(shift.ZReport);
            if (saved.RootElement.TryGetProperty("overShortDocNo", out var doc) &&
                doc.ValueKind == JsonValueKind.String)
                overShortDocNo = doc.GetString();
            if (saved.RootElement.TryGetProperty("denominations", out var denoms) &&
                denoms.ValueKind == JsonValueKind.Array)
                denominations = JsonSerializer.Deserialize<List<PosDenominationDto>>(denoms.GetRawText(), WebJson);
        }
        return Results.Ok(new PosZReportDto(
            shift.Id, shift.Terminal, shift.OpenedAt, shift.ClosedAt,
            sales.ReceiptCount, sales.GrossSales, sales.Discount, sales.NetSales, sales.ModeTotals,
            sales.TaxCode, sales.TaxRegNo,
            money.Round(shift.OpeningFloat), expectedCash,
            shift.CountedCash is null ? null : money.Round(shift.CountedCash.Value),
            shift.OverShort is null ? null : money.Round(shift.OverShort.Value),
            overShortDocNo, denominations));
    }

    /// <summary>
    /// Order: validate the count and denominations, take the per-shift lock, reload and recheck the
    /// shift, check the day lock, compute over/short, post a journal if it is nonzero, and finally
    /// mark the shift closed only if it is still open.
    /// </summary>
    public static async Task<IResult> CloseShiftAsync(Guid id, PosShiftCloseRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Retail) is { } gate) return gate;
        // Rejected before rounding, so a negative amount that rounds to zero is still refused.
        if (req.CountedCash < 0) return ApiErrors.Validation("countedCash cannot be negative.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        var counted = money.Round(req.CountedCash);
        // Denominations are checked against the rounded count, the same value that is stored and
        // reported.
        var (denominations, denomError) = NormalizeDenominations(req.Denominations, counted, money);
        if (denomError is not null) return denomError;
        // Serializes closes of the same shift until this request returns, so the open check below
        // and any over/short journal are handled by one request at a time.
        await using var lockConn = await db.OpenConnectionAsync(ct);
        // The lock is taken on a separate connection so that conn can commit its own transactions
        // underneath it; disposing lockTx on return ends the transaction and releases the lock.
        await using var lockTx = await lockConn.BeginTransactionAsync(ct);
        await lockConn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@Key))",
            new { Key = "pos_shift_close:" + id }, transaction: lockTx, cancellationToken: ct));
        var shift = await LoadShiftAsync(conn, companyId, id, ct);
        if (shift is null) return ApiErrors.NotFound($"POS shift {id} not found.");
        // Read after the lock is held, so a close that finished while this request waited is seen
        // here.
        if (shift.ClosedAt is not null) return ApiErrors.Conflict("ALREADY_CLOSED", $"shift {id} is already closed.");
        var branchId = shift.BranchId ?? await FirstBranchIdAsync(conn, companyId, ct);
        var shiftDate = DateOnly.FromDateTime(shift.OpenedAt);
        if (await RejectLockedDayCloseAsync(conn, companyId, branchId, shiftDate, ct) is { } locked)
            return locked;
        var sales = await AggregateShiftAsync(conn, companyId, money, id, ct);
        var expected = money.Round((shift.DeclaredCash ?? shift.OpeningFloat) + sales.CashNet);
        // With expected 1550.50 and counted 1540, over/short is -10.50: a shortage that books
        // 10.50 to the shortage account.
        var overShort = money.Round(counted - expected);
        string? overShortDocNo = null;
        if (overShort != 0)
        {
            var narration = "POS shift over/short " + shift.Terminal;
            var amount = Math.Abs(overShort);
            var cashAccountCode = await ResolvePosCashAccountCodeAsync(conn, companyId, ct);
            if (cashAccountCode is null)
                return ApiErrors.Validation("POS shift close needs an active cash GL account: " +
                                            "map one account to account_type 'Cash' or keep code 1000 active.");
            var bookAccountCode = overShort < 0
                ? await ResolvePosShortageAccountCodeAsync(conn, companyId, ct)
                : await ResolvePosOverageAccountCodeAsync(conn, companyId, ct);
            if (bookAccountCode is null)
            {
                var expenseSide = overShort < 0;
                var param = expenseSide
                    ? "shortage expense account: map account_type 'CashShortage', keep code 6900 active, "
                      + "or keep an active Expense account."
                    : "overage income account: map account_type 'CashOverage' or 'OtherIncome', "
                      + "or keep code 4900 active.";
                return ApiErrors.Validation("POS shift close needs an active cash " + param);
            }
            // A shortage debits the shortage expense account and credits cash; an overage debits
            // cash and credits the overage income account, so each journal balances at amount.
            var lines = overShort < 0
                ? new object[]
                {
                    new { AccountCode = bookAccountCode, Debit = amount, Credit = 0m, Narration = narration },
                    new { AccountCode = cashAccountCode, Debit = 0m, Credit = amount, Narration = narration }
                }
                : new object[]
                {
                    new { AccountCode = cashAccountCode, Debit = amount, Credit = 0m, Narration = narration },
                    new { AccountCode = bookAccountCode, Debit = 0m, Credit = amount, Narration = narration }
                };
            var jvExtra = JsonSerializer.Serialize(new { lines }, WebJson);
            Guid jvId;
            // The draft JV is committed on its own before posting. If SubmitAsync then fails, the
            // unposted draft is soft-deleted and the shift stays open, so a retry starts afresh.
            await using (var tx = await conn.BeginTransactionAsync(ct))
            {
                // The placeholder doc_no is unique for each call; the document number reported
                // afterwards is the one SubmitAsync returns. The journal is dated on the shift's
                // opening day, in the company base currency with fx_rate 1.
                jvId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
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
                    DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"),
                    Notes = narration,
                    Extra = jvExtra,
                    DocDate = shiftDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    UserId = userId
                }, transaction: tx, cancellationToken: ct));
                await tx.CommitAsync(ct);
            }
            try
            {
                var posted = await posting.SubmitAsync(jvId, userId, ct);
                overShortDocNo = posted.DocNo;
            }
            catch (TalroriaPostingException ex)
            {
                // CancellationToken.None lets the cleanup run even when the request was cancelled,
                // and the status = 'DRAFT' condition leaves the document alone if it is no longer
                // a draft.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc SET is_deleted = true, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND status = 'DRAFT'",
                    new { Id = jvId, CompanyId = companyId, UserId = userId },
                    cancellationToken: CancellationToken.None));
                return ApiErrors.FromPosting(ex);
            }
        }
        // Stored in UTC and echoed in the response; the report returned here is the same object
        // that is serialized into z_report.
        var closedAt = DateTime.UtcNow;
        var result = new PosZReportDto(
            shift.Id, shift.Terminal, shift.OpenedAt, closedAt,
            sales.ReceiptCount, sales.GrossSales, sales.Discount, sales.NetSales, sales.ModeTotals,
            sales.TaxCode, sales.TaxRegNo,
            money.Round(shift.OpeningFloat), expected, counted, overShort,
            overShortDocNo, denominations);
        var zJson = JsonSerializer.Serialize(result, WebJson);
        // The closed_at IS NULL condition makes the close apply at most once; zero rows updated
        // means the shift was already closed and is reported as a conflict.
        var rows = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE pos_shift
SET counted_cash = @Counted, over_short = @OverShort, closed_by = @UserId,
    closed_at = @ClosedAt, z_report = @Z::jsonb, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND closed_at IS NULL
""", new { Id = id, CompanyId = companyId, Counted = counted, OverShort = overShort,
            ClosedAt = closedAt, Z = zJson, UserId = userId }, cancellationToken: ct));
        if (rows == 0) return ApiErrors.Conflict("ALREADY_CLOSED", $"shift {id} was closed concurrently.");
        return Results.Ok(result);
    }

    /// <summary>
    /// Falls back to AED with 2 decimals when the company row is missing, to AED when base_currency
    /// is blank, and to 2 decimals when no matching currency row exists; stored decimals pass
    /// through MoneyMath.NormalizeDecimals.
    /// </summary>
    private static async Task<PosMoney> CompanyMoneyAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<CompanyMoneyRow>(new CommandDefinition("""
SELECT COALESCE(NULLIF(UPPER(TRIM(c.base_currency)), ''), 'AED') AS Currency,
       COALESCE(cur.decimals, @DefaultDecimals)::int AS Decimals
FROM company c
LEFT JOIN currency cur
       ON UPPER(cur.code) = UPPER(TRIM(c.base_currency)) AND NOT cur.is_deleted
WHERE c.id = @CompanyId
""", new { CompanyId = companyId, DefaultDecimals = 2 }, cancellationToken: ct));
        return row is null
            ? new PosMoney("AED", 2)
            : new PosMoney(row.Currency, MoneyMath.NormalizeDecimals(row.Decimals));
    }

    /// <summary>
    /// Returns either the cleaned rows or a validation error, never both. A null or empty list
    /// means no breakdown was sent and skips the total check against counted cash.
    /// </summary>
    private static (List<PosDenominationDto>? Denominations, IResult? Error) NormalizeDenominations(
        List<PosDenominationDto>? raw, decimal countedCash, PosMoney money)
    {
        if (raw is null || raw.Count == 0) return (null, null);
        var rows = new List<PosDenominationDto>();
        for (var i = 0; i < raw.Count; i++)
        {
            var row = raw[i];
            if (row.Value <= 0) return (null, ApiErrors.Validation($"denominations[{i}].value must be greater than zero."));
            if (row.Count < 0) return (null, ApiErrors.Validation($"denominations[{i}].count cannot be negative."));
            // Both sides are rounded before comparing, so value 50, count 3 needs an amount that
            // rounds to 150.
            var expected = money.Round(row.Value * row.Count);
            var amount = money.Round(row.Amount);
            if (amount != expected)
                return (null, ApiErrors.Validation($"denominations[{i}].amount must equal value * count ({expected})."));
            // Rows with count zero pass validation but are dropped, so they add nothing to the
            // total and are not stored.
            if (row.Count > 0) rows.Add(new PosDenominationDto(money.Round(row.Value), row.Count, amount));
        }
        var total = money.Round(rows.Sum(d => d.Amount));
        // countedCash arrives already rounded, and the total is rounded too, so the totals are
        // compared at the same precision.
        if (total != countedCash)
            return (null, ApiErrors.Validation($"denomination total {total} must equal countedCash {countedCash}."));
        return (rows, null);
    }
}
