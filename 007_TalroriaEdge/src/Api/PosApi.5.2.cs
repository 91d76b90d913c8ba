/*
 * Handles a point-of-sale return end to end. It checks the POS entitlement, resolves the shift,
 * validates lines and refund tenders, and requires a supervisor PIN. It then checks the shift,
 * branch, locked-day, original-receipt, warehouse and item master data and prices each line. The
 * SR draft, its lines and payments are written in one transaction and committed. The committed
 * draft is then posted through DocumentService in a separate step. When a client reference is
 * supplied, an earlier posted return is replayed and the idempotency record tracks the draft and
 * then the posted result, so retries do not create duplicate credit notes.
 */
using System.Text.Json;

using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using Talroria.Edge.Sync;
using Talroria.Edge.Team;

using static Talroria.Edge.Api.ApiErrors;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// POS return/refund of an in-house receipt: validated like a sale,
    /// approved with a supervisor PIN and posted as an SR credit note.
    /// </summary>
    private static async Task<IResult> SubmitReturnAsync(
        PosReturnRequest req,
        NpgsqlDataSource db,
        TalroriaScope scope,
        DocumentService posting,
        Entitlements entitlements,
        CancellationToken ct)
    {
        // The entitlement gate runs before any database work, so an unlicensed tenant gets the
        // gate result without a shift lookup.
        if (ApiErrors.FeatureGate(entitlements, Feature.Pos) is { } gate) return gate;

        // The resolver can supply the shift from the terminal when no id is sent; req is rebuilt
        // with the resolved id so every later use of req.ShiftId sees it.
        var shiftResolution = await ResolveShiftAsync(db, scope, req.ShiftId, req.Terminal, ct);
        if (shiftResolution.Error is { } resolutionError) return resolutionError;
        req = req with { ShiftId = shiftResolution.ShiftId };
        if (req.Lines == null || req.Lines.Count == 0)
            return Validation("at least one return line is required.");
        if (req.Payments == null || req.Payments.Count == 0)
            return Validation("at least one refund payment is required.");

        // The normalized code is reused in the header extra, each line's extra and the notes
        // fallback; a null result means no usable code was sent.
        var reasonCode = NormalizeCode(req.ReasonCode);
        if (reasonCode == null)
            return Validation("reasonCode is required.");

        var returnAction = NormalizeReturnAction(req.ReturnAction);
        if (returnAction == null)
            return Validation("returnAction must be RESTOCK or SCRAP.");

        // Each line is checked in order and the first failure is returned with its zero-based
        // index. Rate and DiscPct are nullable, so the pattern tests only fail when a value is
        // present: a missing rate later falls back to the default sales rate, and a missing
        // discount becomes 0.
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var line = req.Lines[i];
            if (string.IsNullOrWhiteSpace(line.ItemCode))
                return Validation($"lines[{i}].itemCode is required.");
            if (line.Qty <= 0)
                return Validation($"lines[{i}].qty must be greater than zero.");
            if (line.Rate is < 0)
                return Validation($"lines[{i}].rate cannot be negative.");
            if (line.DiscPct is < 0 or > 100)
                return Validation($"lines[{i}].discPct must be between 0 and 100.");
        }

        // Each tender needs either a mode or a payment-mode master code, plus a strictly positive
        // amount; zero-value tenders are rejected rather than skipped.
        for (var i = 0; i < req.Payments.Count; i++)
        {
            var p = req.Payments[i];
            if (string.IsNullOrWhiteSpace(p.Mode) && string.IsNullOrWhiteSpace(p.ModeCode))
                return Validation($"payments[{i}]: modeCode (payment-mode master) or mode is required.");
            if (p.Amount <= 0)
                return Validation($"payments[{i}].amount must be greater than zero.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var u = await scope.UserAsync(ct);
        // The shift id is kept as a string because it is stored in, and matched against, the JSON
        // extra column.
        var subId = req.ShiftId.ToString();
        // A blank client reference becomes null, which switches off both the replay lookup and the
        // idempotency reservation below.
        var clientRef = string.IsNullOrWhiteSpace(req.ClientRef) ? null : req.ClientRef.Trim();

        await using var conn = await db.OpenConnectionAsync(ct);
        // The company money settings supply the rounding, the currency written on the header and
        // the decimal count passed to tender resolution.
        var money = await CompanyMoneyAsync(conn, companyId, ct);

        // A refund needs a supervisor's PIN approval.
        var (managerId, pinError) = await VerifySupervisorPinAsync(
            conn, companyId, req.ManagerUsername, req.ManagerPin, "pos.refund", ct);
        // managerId is later read with a null-forgiving operator; that relies on the verifier
        // giving a manager id whenever it gives no error.
        if (pinError != null) return pinError;

        // Replay lookup: a submitted or amended SR with the same shift, RETURN action and client
        // reference is reported again instead of being created twice. It runs before the
        // shift-closed and day-close checks, so a retry after the shift closes still gets the
        // earlier result.
        if (clientRef != null &&
            await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo, decimal GrandTotal)?>(
                new CommandDefinition(
                    """
                    SELECT id, doc_no, grand_total FROM doc
                    WHERE company_id = @CompanyId AND doc_type = 'SR'
                      AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
                      AND extra->>'shiftId' = @ShiftId
                      AND extra->>'posAction' = 'RETURN'
                      AND extra->>'clientRef' = @ClientRef
                    LIMIT 1
                    """,
                    new { CompanyId = companyId, ShiftId = subId, ClientRef = clientRef },
                    cancellationToken: ct)) is { } existingReturn)
        {
            // The debit and credit totals come from the ledger rows of that document; COALESCE
            // turns a document with no ledger rows into 0 and 0 rather than nulls.
            var totals = await conn.QuerySingleAsync<(decimal Debit, decimal Credit)>(
                new CommandDefinition(
                    "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
                    new { Id = existingReturn.Id }, cancellationToken: ct));
            return Results.Ok(new PosSaleResult(
                existingReturn.DocNo,
                existingReturn.Id,
                money.Round(existingReturn.GrandTotal),
                totals.Debit,
                totals.Credit));
        }

        var shift = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId, DateTime OpenedAt, DateTime? ClosedAt)?>(
            new CommandDefinition(
                "SELECT id, branch_id, opened_at, closed_at FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = req.ShiftId, CompanyId = companyId },
                cancellationToken: ct));
        if (shift is null)
            return Validation($"shiftId '{req.ShiftId}' not found.");
        if (shift.Value.ClosedAt is not null)
            return Conflict("SHIFT_CLOSED", $"shift {req.ShiftId} is closed; open a new shift.");
        // The branch restriction applies only when the shift has a branch and the current user
        // record was found.
        if (shift.Value.BranchId is Guid posBranch
            && u is not null && !u.CanUseBranch(posBranch))
            return PermissionDenied("This user is not assigned to this POS shift branch.");
        // A shift without a branch falls back to the company's first branch, which may itself be
        // null; the warehouse lookup below handles that case.
        var branchId = shift.Value.BranchId ?? await FirstBranchIdAsync(conn, companyId, ct);

        // The business day is taken from when the shift opened, not from the current time. A shift
        // opened at 22:00 on the 3rd dates a return made at 01:00 on the 4th as the 3rd, both for
        // the day-close lock and for doc_date.
        var businessDate = DateOnly.FromDateTime(shift.Value.OpenedAt);
        if (await RejectLockedDayCloseAsync(conn, companyId, branchId,
                businessDate, ct) is { } lockedDayConflict)
            return lockedDayConflict;

        // Linking to an original receipt is optional, but a receipt number that is given must
        // match a submitted or amended POS document, or the request fails.
        Guid? originalDocId = null;
        if (!string.IsNullOrWhiteSpace(req.OriginalDocNo))
        {
            originalDocId = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition(
                    """
                    SELECT id
                    FROM doc
                    WHERE company_id = @CompanyId AND doc_type = 'POS'
                      AND doc_no = @DocNo AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
                    LIMIT 1
                    """,
                    new { CompanyId = companyId, DocNo = req.OriginalDocNo.Trim() },
                    cancellationToken: ct));

            if (originalDocId is null)
                return Validation($"originalDocNo '{req.OriginalDocNo.Trim()}' was not found as a submitted POS receipt.");
        }

        // Tenders are resolved before the transaction exists, so null is passed in the transaction
        // position.
        var (payModes, modeErr) = await PaymentModesApi.ResolveTendersAsync(
            conn, null, companyId,
            req.Payments.Select(p => (p.Mode, p.ModeCode, p.Amount, p.Ref)).ToList(),
            PaymentModesApi.PosLegacyModes, ct, money.Decimals);
        if (modeErr != null) return modeErr;

        // The warehouse is the branch default when there is one; otherwise it is the active
        // warehouse with the lowest code.
        Guid? warehouseId = null;
        if (branchId is not null)
            warehouseId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT default_warehouse_id FROM branch WHERE id = @Id", new { Id = branchId.Value }, cancellationToken: ct));
        warehouseId ??= await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM warehouse WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct));
        if (warehouseId is null)
            return Validation("no active warehouse exists in this company.");

        // Codes are trimmed and compared ordinally, so matching is case-sensitive. Because of the
        // inner join on tax_code, an item whose VAT code has no tax_code row is reported as
        // unknown.
        var codes = req.Lines.Select(l => l.ItemCode.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition(
                """
                SELECT i.id AS Id, i.code AS Code, i.base_uom AS BaseUomId,
                       COALESCE(i.standard_cost, 0) AS StandardCost, i.vat_code_id AS VatCodeId,
                       t.rate AS TaxRate
                FROM item i
                JOIN tax_code t ON t.id = i.vat_code_id
                WHERE i.company_id = @CompanyId AND i.code = ANY(@Codes) AND i.is_active AND NOT i.is_deleted
                """,
                new { CompanyId = companyId, Codes = codes }, cancellationToken: ct)))
            .ToDictionary(r => r.Code, StringComparer.Ordinal);
        var missing = codes.Where(c => !items.ContainsKey(c)).ToList();
        if (missing.Count > 0)
            return Validation("unknown item code(s): " + string.Join(", ", missing) + ".");

        decimal subtotal = 0, tax = 0;
        var lines = new List<(int LineNo, ItemRow Item, decimal Qty, Guid UomId, decimal Factor, decimal Rate, decimal DiscPct, (decimal VatAmt, decimal LineTotal, string Extra) R)>();
        var lineNo = 0;
        foreach (var src in req.Lines)
        {
            var item = items[src.ItemCode.Trim()];
            // A UoM error on any line aborts the whole return before anything is written.
            var (uomId, factor, uomErr) = await ResolvePosUomAsync(conn, item, src.UomCode, ct);
            if (uomErr is not null)
                return uomErr;

            // A client-sent rate overrides the default rate. lineNo + 1 gives the policy check the
            // one-based number the line will receive.
            var baseRate = await DefaultSalesRateAsync(conn, companyId, item, uomId, src.Qty, ct);
            var rate = src.Rate ?? baseRate;
            var discPct = src.DiscPct ?? 0m;
            if (EnforceLineFieldPolicy(u, lineNo + 1, src.Rate, baseRate, discPct) is { } returnRateError)
                return returnRateError;

            // Worked example: qty 2, rate 10, discPct 5, tax rate 15. Gross is 20, the discount is
            // Round4(1) = 1 and net is 19. VAT is 2.85 and lineTotal is 19 after money rounding,
            // and the stored line total including VAT is 21.85.
            var gross = src.Qty * rate;
            var net = gross - MoneyMath.Round4(gross * discPct / 100m);
            var vat = money.Round(net * item.TaxRate / 100m);
            var lineTotal = money.Round(net);
            subtotal += lineTotal;
            tax += vat;
            // Every line carries the same reason and action; the reason text falls back to the
            // reason code when none is sent.
            var lineExtra = JsonSerializer.Serialize(
                new Dictionary<string, string>
                {
                    ["returnReasonCode"] = reasonCode,
                    ["returnAction"] = returnAction,
                    ["posReturnReasonText"] = req.ReasonText?.Trim() ?? reasonCode
                },
                WebJson);
            lines.Add((++lineNo, item, src.Qty, uomId, factor, rate, discPct, (vat, lineTotal + vat, lineExtra)));
        }

        // The tenders must match the grand total exactly. With a grand total of 21.85, tenders of
        // 20 and 1.85 pass, while a single tender of 21.80 is rejected.
        var grand = subtotal + tax;
        var tendered = payModes.Sum(t => t.Amount);
        if (tendered != grand)
            return Validation($"refund payments total {tendered} must equal the return grand total {grand}.");

        // shiftId, posAction and clientRef are the keys the replay query above filters on, so they
        // must be written under these exact names.
        var extraMap = new Dictionary<string, string>
        {
            ["shiftId"] = subId,
            ["posAction"] = "RETURN",
            ["reasonCode"] = reasonCode,
            ["returnAction"] = returnAction,
            ["managerApprovedBy"] = managerId!.Value.ToString()
        };
        if (clientRef != null)
            extraMap["clientRef"] = clientRef;
        if (!string.IsNullOrWhiteSpace(req.OriginalDocNo))
            extraMap["originalDocNo"] = req.OriginalDocNo.Trim();
        if (!string.IsNullOrWhiteSpace(req.ReasonText))
            extraMap["reasonText"] = req.ReasonText.Trim();

        var extra = JsonSerializer.Serialize(extraMap, WebJson);

        // Every early return inside this block leaves without committing, and the finally block
        // disposes the transaction.
        var tx = await conn.BeginTransactionAsync(ct);
        Guid docId;
        try
        {
            Guid? draftDocId = null;
            if (clientRef is not null)
            {
                // The reservation gives one of three outcomes: an error, a stored result to
                // replay, or the id of a draft left by an earlier attempt. A replay commits the
                // transaction before returning.
                var (reservedDocId, replay, posError) = await ReservePosSubmitIdempotencyAsync(
                    conn, tx, money, companyId, userId,
                    PosReturnSubmitEndpoint, clientRef, ct);
                if (posError is not null) return posError;
                if (replay is not null)
                {
                    await tx.CommitAsync(ct);
                    return Results.Ok(replay);
                }
                draftDocId = reservedDocId;
            }

            if (draftDocId is Guid restoredDocId)
            {
                // A draft left by an earlier attempt with the same client
                // reference is committed and posted instead of a new one.
                docId = restoredDocId;
            }
            else
            {
                // The original-receipt balance is checked only when a new draft is built, and it
                // runs inside the transaction with the lines priced above.
                if (originalDocId is Guid originalId &&
                    await ValidateOriginalReturnBalanceAsync(conn, tx, companyId, originalId, req.OriginalDocNo!.Trim(), lines, ct) is { } balanceError)
                    return balanceError;

                // The header is inserted as a DRAFT with a unique placeholder number and a NULL
                // party. Its fx_rate is fixed at 1, and taxable equals subtotal because every line
                // is taxed through its item VAT code.
                docId = await conn.ExecuteScalarAsync<Guid>(
                    new CommandDefinition(
                        """
                        INSERT INTO doc
                          (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id,
                           currency, fx_rate, ref_doc_id, subtotal, taxable, vat_total, grand_total,
                           notes, extra, updated_by, approved_by)
                        VALUES
                          (@CompanyId, @BranchId, 'SR', @DocNo, @DocDate::date, 'DRAFT', NULL, @WarehouseId,
                           @Currency, 1, @RefDocId, @Subtotal, @Taxable, @VatTotal, @GrandTotal,
                           @Notes, @Extra::jsonb, @UserId, @ManagerId)
                        RETURNING id
                        """,
                        new
                        {
                            CompanyId = companyId,
                            BranchId = branchId,
                            DocNo = $"DRAFT-{Guid.NewGuid():N}",
                            WarehouseId = warehouseId,
                            // The credit note is dated on the shift's business day.
                            DocDate = businessDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                            Currency = money.Currency,
                            RefDocId = originalDocId,
                            Subtotal = subtotal,
                            Taxable = subtotal,
                            VatTotal = tax,
                            GrandTotal = grand,
                            Notes = req.ReasonText ?? reasonCode,
                            Extra = extra,
                            UserId = userId,
                            ManagerId = managerId.Value
                        },
                        transaction: tx,
                        cancellationToken: ct));

                // Each line is inserted with its one-based number; the stored line_total includes
                // VAT.
                foreach (var (no, item, qty, uomId, factor, rate, discPct, row) in lines)
                {
                    await conn.ExecuteAsync(
                        new CommandDefinition(
                            """
                            INSERT INTO doc_line
                              (doc_id, line_no, item_id, qty, uom_id, factor, rate, disc_pct, tax_code_id,
                               vat_amt, line_total, warehouse_id, extra, updated_by)
                            VALUES
                              (@DocId, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Rate, @DiscPct, @TaxCodeId,
                               @VatAmt, @LineTotal, @WarehouseId, @Extra::jsonb, @UserId)
                            """,
                            new
                            {
                                DocId = docId,
                                LineNo = no,
                                ItemId = item.Id,
                                qty,
                                UomId = uomId,
                                factor,
                                rate,
                                discPct,
                                TaxCodeId = item.VatCodeId,
                                row.VatAmt,
                                row.LineTotal,
                                WarehouseId = warehouseId,
                                row.Extra,
                                UserId = userId
                            },
                            transaction: tx,
                            cancellationToken: ct));
                }

                // The resolved tenders are stored as the refund payments of the draft.
                foreach (var t in payModes)
                {
                    await conn.ExecuteAsync(
                        new CommandDefinition(
                            """
                            INSERT INTO doc_payment (doc_id, mode, amount, ref_no, mode_id, updated_by)
                            VALUES (@DocId, @Mode, @Amount, @RefNo, @ModeId, @UserId)
                            """,
                            new
                            {
                                DocId = docId,
                                t.Mode,
                                t.Amount,
                                RefNo = t.RefNo,
                                t.ModeId,
                                UserId = userId
                            },
                            transaction: tx,
                            cancellationToken: ct));
                }

                // Linking the draft id to the client reference in the same transaction means the
                // draft and its idempotency marker are committed together.
                if (clientRef is not null)
                {
                    await MarkPosSubmitIdempotencyDraftAsync(
                        conn, tx, companyId,
                        PosReturnSubmitEndpoint, clientRef, docId, userId, ct);
                }
            }

            // The draft is committed before posting, so a posting failure leaves it stored.
            await tx.CommitAsync(ct);
        }
        finally
        {
            if (tx is not null)
                await tx.DisposeAsync();
        }

        // Posting runs outside the draft transaction through the document service, which returns
        // the final number and ledger totals.
        try
        {
            var submitted = await posting.SubmitAsync(docId, userId, ct);
            if (clientRef is not null)
            {
                // The posted outcome is recorded through the data source rather than the open
                // connection, so a later retry with the same client reference can be answered from
                // it.
                await MarkPosSubmitIdempotencyPostedAsync(
                    db, companyId,
                    PosReturnSubmitEndpoint, clientRef,
                    submitted.DocNo, submitted.TotalDebit, submitted.TotalCredit,
                    userId, ct);
            }

            // The reported amount is the grand_total as stored after posting, rounded with the
            // company money settings, rather than the total computed above.
            var posted = await conn.ExecuteScalarAsync<decimal>(
                new CommandDefinition("SELECT grand_total FROM doc WHERE id = @Id", new { Id = docId }, cancellationToken: ct));
            return Results.Ok(new PosSaleResult(submitted.DocNo, submitted.DocId, money.Round(posted), submitted.TotalDebit, submitted.TotalCredit));
        }
        catch (TalroriaPostingException ex)
        {
            // Posting failures are mapped to an API error; the draft committed above is not
            // removed here.
            return ApiErrors.FromPosting(ex);
        }
    }
}
