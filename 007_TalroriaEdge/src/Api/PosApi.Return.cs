/*
 * Validates a refund request and gathers everything it needs before writing anything: the shift,
 * the branch, the warehouse, the items, the units, the rates and the tenders. All of this runs on
 * one open connection. Only the client-reference reservation and the balance check against the
 * original sale run inside the transaction. That transaction writes a draft SR document with its
 * lines and payments. The posting engine submits the draft only after commit, so the draft is
 * already stored when posting runs. The trimmed client reference links the early lookup, the
 * reservation and the two marker calls, so a retry reaches the same document.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// Each check returns its own error result as soon as it fails, so the caller sees only the
    /// first problem, in the order the checks appear below.
    /// </summary>
    internal static async Task<IResult> ReturnAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, PosReturnRequest req,
        CancellationToken ct, IPostingEngine posting)
    {
        // The licence gate runs before anything else, so an unlicensed company gets this error
        // even when the request is malformed.
        var lic = ApiErrors.FeatureGate(ent, Feature.PointOfSale);
        if (lic is not null) return lic;
        var resolved = await ResolveShiftAsync(db, scope, req.ShiftId, req.Terminal, ct);
        if (resolved.Error is not null) return resolved.Error;
        // The resolved shift id replaces the one in the request. Every later query, and the stored
        // shiftId, therefore use the resolved value, even when the caller sent only a terminal.
        req = req with { ShiftId = resolved.ShiftId };
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one return line is required.");
        if (req.Payments is null || req.Payments.Count == 0)
            return ApiErrors.Validation("at least one refund payment is required.");
        var reason = NormalizeCode(req.ReasonCode);
        if (reason is null) return ApiErrors.Validation("reasonCode is required.");
        var returnAction = NormalizeReturnAction(req.ReturnAction);
        if (returnAction is null) return ApiErrors.Validation("returnAction must be RESTOCK or SCRAP.");
        // Rate and DiscPct may be null. `is < 0m` and `is < 0m or > 100m` are false for null, so
        // missing values pass here and get defaults later.
        for (int i = 0; i < req.Lines.Count; i++)
        {
            var l = req.Lines[i];
            if (string.IsNullOrWhiteSpace(l.ItemCode)) return ApiErrors.Validation($"lines[{i}].itemCode is required.");
            if (l.Qty <= 0m) return ApiErrors.Validation($"lines[{i}].qty must be greater than zero.");
            if (l.Rate is < 0m) return ApiErrors.Validation($"lines[{i}].rate cannot be negative.");
            if (l.DiscPct is < 0m or > 100m) return ApiErrors.Validation($"lines[{i}].discPct must be between 0 and 100.");
        }
        for (int i = 0; i < req.Payments.Count; i++)
        {
            var p = req.Payments[i];
            // One of mode or modeCode is enough. Only a payment with both blank is rejected.
            if (string.IsNullOrWhiteSpace(p.Mode) && string.IsNullOrWhiteSpace(p.ModeCode))
                return ApiErrors.Validation($"payments[{i}]: modeCode (payment-mode master) or mode is required.");
            if (p.Amount <= 0m) return ApiErrors.Validation($"payments[{i}].amount must be greater than zero.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var shiftText = req.ShiftId.ToString();
        // A blank reference counts as none, which turns off both replay checks and both
        // idempotency markers.
        var clientRef = string.IsNullOrWhiteSpace(req.ClientRef) ? null : req.ClientRef.Trim();

        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        // The supervisor PIN is checked before the replay lookup, so even a repeated request needs
        // a valid approval.
        var approval = await VerifySupervisorPinAsync(conn, companyId,
            req.ManagerUsername, req.ManagerPin, "pos.refund", ct);
        if (approval.Error is not null) return approval.Error;
        // This first replay check finds a return that was already submitted for this shift with
        // the same reference. It answers with that document's stored totals and writes nothing.
        if (clientRef is not null)
        {
            var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo, decimal GrandTotal)?>(
                new CommandDefinition("""
SELECT id, doc_no, grand_total FROM doc
WHERE company_id = @CompanyId AND doc_type = 'SR'
  AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
  AND extra->>'shiftId' = @ShiftId
  AND extra->>'posAction' = 'RETURN'
  AND extra->>'clientRef' = @ClientRef
LIMIT 1
""",
                    new { CompanyId = companyId, ShiftId = shiftText, ClientRef = clientRef }, cancellationToken: ct));
            if (existing is not null)
            {
                // The debit and credit totals come from summing the live ledger rows. COALESCE
                // turns "no rows" into 0 and 0 instead of null.
                var en = await conn.QuerySingleAsync<(decimal Debit, decimal Credit)>(new CommandDefinition(
                    "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
                    new { Id = existing.Value.Id }, cancellationToken: ct));
                return Results.Ok(new PosSaleResult(existing.Value.DocNo, existing.Value.Id,
                    money.Round(existing.Value.GrandTotal), en.Debit, en.Credit, null));
            }
        }

        // The day-close guard and the date the return posts to use the branch-local
        // date on which the shift was opened, never a UTC calendar date.
        var shift = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId, DateTime OpenedAt, DateTime? ClosedAt)?>(new CommandDefinition(
            "SELECT id, branch_id, opened_at, closed_at FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = req.ShiftId, CompanyId = companyId }, cancellationToken: ct));
        if (shift is null) return ApiErrors.Validation($"shiftId '{req.ShiftId}' not found.");
        if (shift.Value.ClosedAt is not null)
            return ApiErrors.Conflict("SHIFT_CLOSED",
                $"shift {req.ShiftId} is closed; open a new shift.");
        // The branch restriction applies only when the shift has a branch and a user record was
        // loaded. A null user skips the check.
        if (shift.Value.BranchId is { } shiftBranch && user is not null &&
            !user.CanUseBranch(shiftBranch))
            return PermissionDenied("This user is not assigned to this POS shift branch.");

        // A shift without a branch falls back to the company's first branch. branchId can still be
        // null here, and the warehouse lookup below handles that case.
        var branchId = shift.Value.BranchId ?? await FirstBranchIdAsync(conn, companyId, ct);
        var returnDate = EdgeClock.LocalDate(shift.Value.OpenedAt);
        var lockGuard = await RejectLockedDayCloseAsync(conn, companyId, branchId, returnDate, ct);
        if (lockGuard is not null) return lockGuard;
        Guid? originalSaleId = null;
        // The original receipt is optional. When it is given, it must match a submitted or amended
        // POS document by its trimmed number, or the request fails.
        if (!string.IsNullOrWhiteSpace(req.OriginalDocNo))
        {
            originalSaleId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
SELECT id
FROM doc
WHERE company_id = @CompanyId AND doc_type = 'POS'
  AND doc_no = @DocNo AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
LIMIT 1
""",
                new { CompanyId = companyId, DocNo = req.OriginalDocNo.Trim() }, cancellationToken: ct));
            if (originalSaleId is null)
                return ApiErrors.Validation(
                    $"originalDocNo '{req.OriginalDocNo.Trim()}' was not found as a submitted POS receipt.");
        }

        // Payment amounts are resolved using the company's money decimal places, and the
        // grand-total comparison below relies on those amounts.
        var tenders = await PaymentModesApi.ResolveTendersAsync(conn, null, companyId,
            req.Payments.Select(p => (p.Mode, p.ModeCode, p.Amount, p.Ref)).ToList(),
            PaymentModesApi.PosLegacyModes, ct, decimals: money.Decimals);
        if (tenders.Error is not null) return tenders.Error;
        // The null-forgiving operator relies on Tenders being set whenever Error is null.
        var tenderList = tenders.Tenders!;

        // The warehouse comes from the branch default when there is a branch. Otherwise it is the
        // active warehouse with the lowest code. Every line uses this same warehouse.
        var warehouseId = branchId is Guid b
            ? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT default_warehouse_id FROM branch WHERE id = @Id",
                new { Id = b }, cancellationToken: ct))
            : null;
        warehouseId ??= await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM warehouse WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct));
        if (warehouseId is null) return ApiErrors.Validation("no active warehouse exists in this company.");

        // One batch item query, one sales-rate query per line. POS rows use the item's configured tax code.
        var codes = req.Lines.Select(l => l.ItemCode.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        // The inner join on tax_code drops items whose VAT code has no tax_code row. Such items
        // then show up as unknown codes below.
        var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition("""
SELECT i.id AS Id, i.code AS Code, i.base_uom AS BaseUomId,
       COALESCE(i.standard_cost, 0) AS StandardCost, i.vat_code_id AS VatCodeId,
       t.rate AS TaxRate
FROM item i
JOIN tax_code t ON t.id = i.vat_code_id
WHERE i.company_id = @CompanyId AND i.code = ANY(@Codes) AND NOT i.is_deleted
""", new { CompanyId = companyId, Codes = codes }, cancellationToken: ct)))
            .ToDictionary(r => r.Code, StringComparer.Ordinal);
        var missingCodes = codes.Where(c => !items.ContainsKey(c)).ToList();
        if (missingCodes.Count > 0)
            return ApiErrors.Validation("unknown item code(s): " + string.Join(", ", missingCodes) + ".");

        // Both running totals add up values already rounded per line. So the grand total is a sum
        // of rounded lines, not one rounded sum.
        decimal subtotal = 0m, vatTotal = 0m;
        var resolvedLines = new List<(int Line, ItemRow Item, decimal Qty, Guid UomId, decimal Factor,
            decimal Rate, decimal Disc, decimal Vat, decimal Total, string Extra)>();
        int lineNo = 0;
        foreach (var l in req.Lines)
        {
            var item = items[l.ItemCode.Trim()];
            var uom = await ResolvePosUomAsync(conn, item, l.UomCode, ct);
            if (uom.Error is not null) return uom.Error;
            // The default rate is looked up for the item, unit and quantity. A rate sent in the
            // request overrides it.
            var rate = await DefaultSalesRateAsync(conn, companyId, item, uom.UomId, l.Qty, ct);
            var rateUsed = l.Rate ?? rate;
            var discPct = l.DiscPct ?? 0m;
            // The policy check gets the 1-based line number, the requested rate (possibly null)
            // and the default rate, and can reject the whole return.
            var rateDiscountRejection = EnforceLineFieldPolicy(user,
                lineNo + 1, l.Rate, rate, discPct);
            if (rateDiscountRejection is not null) return rateDiscountRejection;
            var qty = l.Qty;
            // Worked example: qty 2 at rate 10 with 15% discount gives gross 20 and discount
            // 3.0000, so taxable is 17. At a 5% tax rate with two money places, VAT is 0.85, total
            // is 17.00 and the stored line total is 17.85.
            var gross = qty * rateUsed;
            var discAmt = MoneyMath.Round4(gross * discPct / 100m);
            var taxable = gross - discAmt;
            var vatAmt = money.Round(taxable * item.TaxRate / 100m);
            var total = money.Round(taxable);
            subtotal += total;
            vatTotal += vatAmt;
            // The line's extra JSON repeats the header reason. When no reason text was sent, the
            // reason code is used instead.
            var extra = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> {
                ["returnReasonCode"] = reason,
                ["returnAction"] = returnAction,
                ["posReturnReasonText"] = req.ReasonText?.Trim() ?? reason
            }, WebJson);
            // The pre-increment numbers lines from 1 in request order, matching the number passed
            // to the policy check.
            resolvedLines.Add((++lineNo, item, qty, uom.UomId, uom.Factor, rateUsed, discPct,
                vatAmt, total + vatAmt, extra));
        }

        var grand = subtotal + vatTotal;
        var tenderTotal = tenderList.Sum(t => t.Amount);
        // The comparison is exact. Against a grand total of 17.85, tenders of 10 and 7.85 pass,
        // while 17.80 is rejected.
        if (tenderTotal != grand)
            return ApiErrors.Validation($"refund payments total {tenderTotal} must equal the return grand total {grand}.");

        // The null-forgiving ManagerUserId relies on approval having succeeded, because an approval
        // error already returned above.
        var extraFields = new Dictionary<string, string>
        {
            ["shiftId"] = shiftText, ["posAction"] = "RETURN", ["reasonCode"] = reason,
            ["returnAction"] = returnAction, ["managerApprovedBy"] = approval.ManagerUserId!.Value.ToString()
        };
        // The stored reference is what the replay query at the top matches on through
        // extra->>'clientRef'.
        if (clientRef is not null) extraFields["clientRef"] = clientRef;
        if (!string.IsNullOrWhiteSpace(req.OriginalDocNo)) extraFields["originalDocNo"] = req.OriginalDocNo.Trim();
        if (!string.IsNullOrWhiteSpace(req.ReasonText)) extraFields["reasonText"] = req.ReasonText.Trim();
        var extraJson = System.Text.Json.JsonSerializer.Serialize(extraFields, WebJson);

        // docId is assigned on both paths, the reused draft and the new insert, before the
        // transaction commits.
        Guid docId;
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            Guid? replayDocId = null;
            if (clientRef is not null)
            {
                // The reservation has three outcomes: an error, a finished result that is returned
                // after commit, or the id of a draft an earlier attempt created.
                var reservation = await ReservePosSubmitIdempotencyAsync(conn, tx, money, companyId, userId,
                    PosReturnSubmitEndpoint, clientRef, ct);
                if (reservation.Error is not null) return reservation.Error;
                // Committing before returning keeps whatever the reservation wrote in this
                // transaction.
                if (reservation.Existing is not null) { await tx.CommitAsync(ct); return Results.Ok(reservation.Existing); }
                replayDocId = reservation.DocId;
            }

            // A reused draft skips the balance check and all inserts and goes straight to posting.
            if (replayDocId is Guid priorDocId)
            {
                docId = priorDocId;
            }
            else
            {
                if (originalSaleId is Guid saleId)
                {
                    // The balance against the original sale is checked inside the transaction,
                    // using the resolved lines.
                    var balanceRejection = await ValidateOriginalReturnBalanceAsync(conn, tx, companyId,
                        saleId, req.OriginalDocNo.Trim(), resolvedLines.Select(r => (r.Line, r.Item, r.Qty, r.UomId, r.Factor, r.Rate, r.Disc, (r.Qty * r.Rate, r.Total, (string?)null))).ToList(), ct);
                    if (balanceRejection is not null) return balanceRejection;
                }

                // The header is inserted as DRAFT with a unique placeholder number built from a
                // new GUID, an exchange rate of 1 and no party. Taxable equals the subtotal
                // because every line is taxed through its item's code.
                docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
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
                        CompanyId = companyId, BranchId = branchId, DocNo = $"DRAFT-{Guid.NewGuid():N}",
                        WarehouseId = warehouseId, DocDate = returnDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        Currency = money.Currency, RefDocId = originalSaleId, Subtotal = subtotal,
                        Taxable = subtotal, VatTotal = vatTotal, GrandTotal = grand,
                        Notes = req.ReasonText ?? reason, Extra = extraJson, UserId = userId,
                        ManagerId = approval.ManagerUserId.Value
                    }, transaction: tx, cancellationToken: ct));

                // Each line stores its VAT-inclusive total, the item's VAT code and the shared
                // warehouse.
                foreach (var r in resolvedLines)
                {
                    await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO doc_line
  (doc_id, line_no, item_id, qty, uom_id, factor, rate, disc_pct, tax_code_id,
   vat_amt, line_total, warehouse_id, extra, updated_by)
VALUES
  (@DocId, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Rate, @DiscPct, @TaxCodeId,
   @VatAmt, @LineTotal, @WarehouseId, @Extra::jsonb, @UserId)
""", new { DocId = docId, LineNo = r.Line, ItemId = r.Item.Id, Qty = r.Qty, UomId = r.UomId,
                        Factor = r.Factor, Rate = r.Rate, DiscPct = r.Disc, TaxCodeId = r.Item.VatCodeId,
                        VatAmt = r.Vat, LineTotal = r.Total, WarehouseId = warehouseId, Extra = r.Extra,
                        UserId = userId }, transaction: tx, cancellationToken: ct));
                }

                // One payment row is written for each resolved tender, with its mode id and
                // reference.
                foreach (var tender in tenderList)
                {
                    await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO doc_payment (doc_id, mode, amount, ref_no, mode_id, updated_by)
VALUES (@DocId, @Mode, @Amount, @RefNo, @ModeId, @UserId)
""", new { DocId = docId, Mode = tender.Mode, Amount = tender.Amount, RefNo = tender.RefNo,
                        ModeId = tender.ModeId, UserId = userId }, transaction: tx, cancellationToken: ct));
                }
                // Linking the reference to the draft id lets a retry after a posting failure reuse
                // this draft instead of creating another.
                if (clientRef is not null)
                    await MarkPosSubmitIdempotencyDraftAsync(conn, tx, companyId, PosReturnSubmitEndpoint,
                        clientRef, docId, userId, ct);
            }
            await tx.CommitAsync(ct);
        }
        // Posting runs after the commit. A posting exception becomes an error result, and the
        // committed draft stays behind for a retry.
        try
        {
            var result = await posting.SubmitAsync(docId, userId, ct);
            // The posted marker is written through the data source rather than the already-open
            // connection.
            if (clientRef is not null)
                await MarkPosSubmitIdempotencyPostedAsync(db, companyId, PosReturnSubmitEndpoint, clientRef,
                    result.DocNo, result.TotalDebit, result.TotalCredit, userId, ct);
            // The grand total is read back from the document after posting instead of using the
            // locally computed value.
            var grandTotal = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT grand_total FROM doc WHERE id = @Id", new { Id = docId }, cancellationToken: ct));
            return Results.Ok(new PosSaleResult(result.DocNo, result.DocId, money.Round(grandTotal),
                result.TotalDebit, result.TotalCredit, null));
        }
        catch (TalroriaPostingException e)
        {
            return ApiErrors.FromPosting(e);
        }
    }
}
