/*
 * Takes a till sale through validation, pricing and checks, writes it as a draft, and then posts
 * it. The request shape is checked first. A repeated client reference returns the sale that was
 * already posted. Next the shift, branch, customer, tenders, warehouse and server-side prices are
 * resolved, and the promotion, approval, discount, credit-policy, line-event and provisional-cost
 * checks run before anything is written. The doc, its lines, payments, line-events, serial claims
 * and the client reference's draft mark are written in one transaction. Only after that commit
 * does the posting engine submit the draft, and the reference is then marked as posted on a
 * separate connection. If posting fails, the claimed serials are released.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// Returns the result of the first failed check, in the order below. Credit-policy warnings and
    /// provisional-cost warnings are skipped when the request either confirms warnings or is
    /// flagged as queued.
    /// </summary>
    internal static async Task<IResult> SubmitSaleAsync(
        PosSaleRequest req, RequestScope scope, NpgsqlDataSource db, IPostingEngine posting,
        JwtKeys jwtKeys, CancellationToken ct,
        IEntitlements ent)
    {
        // The feature gate runs before input validation, so a tenant without the feature gets the
        // gate result even for a malformed sale.
        if (ApiErrors.FeatureGate(ent, Feature.PosRetail) is { } gate) return gate;   // a POS/retail sale
        if (req.Lines is null || req.Lines.Count == 0) return ApiErrors.Validation("at least one line is required.");
        // Per-line sanity, so bad input fails fast as a validation error before any DB work.
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var l = req.Lines[i];
            if (string.IsNullOrWhiteSpace(l.ItemCode)) return ApiErrors.Validation($"lines[{i}].itemCode is required.");
            if (l.Qty <= 0) return ApiErrors.Validation($"lines[{i}].qty must be greater than zero.");
            // A null rate passes here and later means the server's default sales rate is used.
            if (l.Rate is < 0) return ApiErrors.Validation($"lines[{i}].rate cannot be negative.");
            // A null discount passes and is treated as 0 below, so both 0 and 100 are accepted
            // bounds.
            if (l.DiscPct is < 0 or > 100) return ApiErrors.Validation($"lines[{i}].discPct must be between 0 and 100.");
        }
        if (req.Payments is null || req.Payments.Count == 0) return ApiErrors.Validation("at least one payment is required.");
        for (var i = 0; i < req.Payments.Count; i++)
        {
            var p = req.Payments[i];
            // A payment fails only when both the master code and the legacy mode are blank; either
            // one alone is enough.
            if (string.IsNullOrWhiteSpace(p.Mode) && string.IsNullOrWhiteSpace(p.ModeCode))
                return ApiErrors.Validation($"payments[{i}]: modeCode (payment-mode master) or mode is required.");
            if (p.Amount <= 0) return ApiErrors.Validation($"payments[{i}].amount must be greater than zero.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);   // branch scoping and per-line policy checks
        // Blank references and terminals become null so that later code tests only for null, and
        // trimming makes " R1 " and "R1" the same reference.
        var posApiClientRef = string.IsNullOrWhiteSpace(req.ClientRef) ? null : req.ClientRef.Trim();
        var posApiTerminal = string.IsNullOrWhiteSpace(req.Terminal) ? null : req.Terminal.Trim();

        await using var conn = await db.OpenConnectionAsync(ct);
        // The company's money settings supply the rounding, decimal places and currency used for
        // every total and tender below.
        var money = await CompanyMoneyAsync(conn, companyId, ct);

        // A retry with the same client reference gets the already-posted sale back, checked before the shift is resolved.
        if (posApiClientRef is not null && (req.ShiftId != Guid.Empty || posApiTerminal is not null))
        {
            // This early replay can only use the shift id the client sent (or none) plus the
            // terminal, because the shift has not been resolved yet.
            var posReplay = await TryLoadPostedPosSaleAsync(conn, companyId, money, req.ShiftId != Guid.Empty ? req.ShiftId.ToString() : null, posApiTerminal, posApiClientRef, ct);
            if (posReplay is not null) return Results.Ok(posReplay);
        }

        // Either a usable shift id or an error result comes back; an error is returned unchanged.
        var (resolvedShiftId, shiftError) = await ResolveShiftAsync(db, scope, req.ShiftId, posApiTerminal, ct);
        if (shiftError is not null) return shiftError;
        req = req with { ShiftId = resolvedShiftId };   // everything below sees the resolved shift
        var shift = req.ShiftId.ToString();

        if (posApiClientRef is not null)   // not ShiftId != Empty: the shift may have just been resolved from a terminal
        {
            // The match uses the shiftId and clientRef keys that this method writes into the doc's
            // extra JSON. Only SUBMITTED or AMENDED POS docs match, so a draft whose posting
            // failed is not returned here.
            var replay = await conn.QuerySingleOrDefaultAsync<(Guid id, string docNo, decimal total)?>(new CommandDefinition(
                """
                SELECT id, doc_no, grand_total FROM doc
                WHERE company_id = @CompanyId AND doc_type = 'POS'
                  AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
                  AND extra->>'shiftId' = @ShiftId AND extra->>'clientRef' = @ClientRef
                LIMIT 1
                """, new { CompanyId = companyId, ShiftId = shift, ClientRef = posApiClientRef }, cancellationToken: ct));
            if (replay is { } rr)
            {
                // Ledger totals for the posted doc; COALESCE yields 0 and 0 when it has no live
                // entries.
                var rt = await conn.QuerySingleAsync<(decimal dr, decimal cr)>(new CommandDefinition(
                    "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted", new { Id = rr.id }, cancellationToken: ct));
                // A replayed sale carries no provisional-cost line.
                return Results.Ok(new PosSaleResult(rr.docNo, rr.id, money.Round(rr.total), rt.dr, rt.cr, null));
            }
        }

        // The shift must belong to this company and not be deleted; open or closed is judged next.
        var shiftRow = await conn.QuerySingleOrDefaultAsync<(Guid id, Guid? branchId, DateTime openedAt, DateTime? closedAt)?>(new CommandDefinition(
            "SELECT id, branch_id, opened_at, closed_at FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = req.ShiftId, CompanyId = companyId }, cancellationToken: ct));
        if (shiftRow is null) return ApiErrors.Validation($"shiftId '{req.ShiftId}' not found.");
        if (shiftRow.Value.closedAt is not null) return ApiErrors.Conflict("SHIFT_CLOSED", $"shift {req.ShiftId} is closed; open a new shift.");
        // The branch check applies only when the shift has a branch and a user record was loaded.
        if (shiftRow.Value.branchId is Guid sb && user is not null && !user.CanUseBranch(sb))
            return PermissionDenied("This user is not assigned to this POS shift branch.");
        // A shift without a branch falls back to the company's first branch, and that branch
        // drives the day-close check and the doc's branch.
        var branchId = shiftRow.Value.branchId ?? await FirstBranchIdAsync(conn, companyId, ct);
        // The doc is dated by the shift's opening time, so a sale rung after midnight on a shift
        // opened the evening before takes the earlier date.
        var docDate = EdgeClock.LocalDate(shiftRow.Value.openedAt);
        // Refuse to save a sale into a day that has already been closed.
        if (await RejectLockedDayCloseAsync(conn, companyId, branchId, docDate, ct) is { } locked)
            return locked;

        // Optional customer — by code, resolved against this company's party master; a deactivated customer is refused.
        Guid? partyId = null;
        if (!string.IsNullOrWhiteSpace(req.PartyCode))
        {
            var partyCode = req.PartyCode!.Trim();
            // The code match ignores case, so "cust01" finds "CUST01".
            var party = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Kind, bool IsActive)?>(new CommandDefinition(
                """
                SELECT id, kind, is_active
                FROM party
                WHERE company_id = @CompanyId
                  AND upper(code) = upper(@PartyCode)
                  AND NOT is_deleted
                LIMIT 1
                """,
                new { CompanyId = companyId, PartyCode = partyCode }, cancellationToken: ct));
            if (party is null) return ApiErrors.Validation($"partyCode '{partyCode}' not found in this company.");
            // Only the SUPPLIER kind is refused; any other kind passes.
            if (party.Value.Kind == "SUPPLIER") return ApiErrors.Validation("party is a SUPPLIER; POS needs a CUSTOMER (or BOTH) party.");
            if (!party.Value.IsActive) return MasterActiveGuard.Refuse("customer", partyCode);
            partyId = party.Value.Id;
        }

        // A credit-mode tender puts the sale on the customer's account, so it needs a named customer.
        var requestedPaymentCodes = req.Payments.Select(p => (p.Mode, p.ModeCode, p.Amount, p.Ref)).ToList();
        // Credit is detected here only from a legacy mode with a blank mode code. For example,
        // Mode " credit " with no ModeCode counts, while a master mode code does not.
        var isCreditMode = requestedPaymentCodes.Any(p =>
            string.IsNullOrWhiteSpace(p.ModeCode) && string.Equals(p.Mode?.Trim(), "CREDIT", StringComparison.OrdinalIgnoreCase));
        if (isCreditMode && partyId is null)
            return Results.Json(new ApiError("CUSTOMER_REQUIRED", "a sale on credit (on account) needs a customer: pick or create one first.", null, null),
                statusCode: StatusCodes.Status422UnprocessableEntity);

        // Payments, resolved against the payment-mode master.
        var (tenders, tenderError) = await PaymentModesApi.ResolveTendersAsync(conn, null, companyId, requestedPaymentCodes,
            isCreditMode ? PosLegacyModesWithCredit : PaymentModesApi.PosLegacyModes, ct, money.Decimals);
        // Resolved tenders carry the final Mode, Amount, RefNo and ModeId that are summed and
        // inserted below.
        if (tenderError is { } merr) return merr;

        // The warehouse — the shift branch's default warehouse, or the company's first active one.
        Guid? warehouseId = null;
        if (branchId is Guid shiftBranchId)
        {
            // The branch's default warehouse may be null, and then the fallback below applies.
            warehouseId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT default_warehouse_id FROM branch WHERE id = @Id", new { Id = shiftBranchId }, cancellationToken: ct));
        }
        // The fallback is the active warehouse with the lowest code.
        warehouseId ??= await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM warehouse WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct));
        if (warehouseId is null) return ApiErrors.Validation("no active warehouse exists in this company.");

        // The server prices every line — the client only supplies item/qty/discount.
        var codes = req.Lines.Select(l => l.ItemCode.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        // The inner join to tax_code drops items without a matching tax code. The latest
        // moving-average cost from the stock ledger is read only for items with a minimum margin,
        // and it is NULL otherwise.
        var itemRows = await conn.QueryAsync<ItemRow>(new CommandDefinition(
            """
            SELECT i.id AS Id, i.code AS Code, i.base_uom AS BaseUomId,
                   COALESCE(i.standard_cost, 0) AS StandardCost, i.vat_code_id AS VatCodeId,
                   t.rate AS TaxRate, i.name AS Name,
                   i.max_discount_pct AS MaxDiscountPct, i.min_margin_pct AS MinMarginPct, i.min_selling_price AS MinSellingPrice,
                   CASE WHEN i.min_margin_pct IS NOT NULL THEN (SELECT s.mavg_after FROM stock_ledger s
                        WHERE s.company_id = i.company_id AND s.item_id = i.id AND NOT s.is_deleted
                        ORDER BY s.posted_at DESC, s.row_version DESC LIMIT 1) END AS LastAvgCost
            FROM item i
            JOIN tax_code t ON t.id = i.vat_code_id
            WHERE i.company_id = @CompanyId AND i.code = ANY(@Codes) AND i.is_active AND NOT i.is_deleted
            """,
            new { CompanyId = companyId, Codes = codes }, cancellationToken: ct));
        // Keys are compared ordinally, matching the distinct codes and the case-sensitive SQL
        // match, so "a1" and "A1" are different items.
        var items = itemRows.ToDictionary(r => r.Code, StringComparer.Ordinal);

        // Every code must resolve, or `items[code]` below would throw.
        var missingCodes = codes.Where(c => !items.ContainsKey(c)).ToList();
        if (missingCodes.Count > 0)
        {
            // A deactivated item gets the named refusal; a genuinely unknown code gets the generic message.
            var inactive = await conn.QueryFirstOrDefaultAsync<(string code, string name)?>(new CommandDefinition(
                "SELECT code, name FROM item WHERE company_id = @CompanyId AND code = ANY(@Codes) AND NOT is_active AND NOT is_deleted LIMIT 1",
                new { CompanyId = companyId, Codes = missingCodes.ToArray() }, cancellationToken: ct));
            // Only one inactive item is named even when several are missing.
            if (inactive is { } off) return MasterActiveGuard.Refuse("item", $"{off.code} - {off.name}");
            return ApiErrors.Validation($"unknown item code(s): {string.Join(", ", missingCodes)}.");
        }

        // The promotion amounts come back keyed by the zero-based position of each line in the
        // request.
        var (promoByLineId, promoApprovalRequired, promoError) = await PosPromotionsApi.ValidateClaimsAsync(
            conn,
            companyId,
            req.Lines,
            req.PartyCode,
            req.Coupons,
            req.ShiftId,
            req.PromoAt,
            ct);
        if (promoError is not null) return promoError;

        if (promoApprovalRequired)
        {
            // A queued sale lacking either the approver name or the PIN gets a distinct error code
            // instead of a failed PIN check.
            if (req.Extras?.Queued == true && (string.IsNullOrWhiteSpace(req.ApproverUsername) || string.IsNullOrEmpty(req.ApproverPin)))
                return Results.Json(new ApiError(
                        "PROMO_APPROVAL_OFFLINE",
                        "This sale used a promotion that needs a manager's approval, and the manager's PIN is not kept while the till is offline. It is set aside: a manager must review it in Queue conflicts (re-ring it without the promotion, or approve it online).",
                        null, null),
                    statusCode: StatusCodes.Status422UnprocessableEntity);
            // The PIN is verified for the "pos.discount" right; a missing name or PIN is passed as
            // an empty string and left to that check.
            var (_, approvalError) = await VerifySupervisorPinAsync(conn, companyId, req.ApproverUsername ?? "", req.ApproverPin ?? "", "pos.discount", ct);
            if (approvalError is not null) return approvalError;
        }

        decimal net = 0, tax = 0;
        // Each built entry keeps the one-based line number, the resolved item, unit and factor,
        // the final rate and discount, and the line's tax and tax-inclusive total for the inserts.
        var built = new List<(int lineNo, ItemRow item, decimal qty, Guid uomId, decimal factor, decimal rate, decimal discPct, (decimal taxAmt, decimal lineTotal) tot)>();
        var lineChecks = new List<PosEventsApi.SaleLineCheck>();   // per-line figures checked against the signed line-events
        var lineNo = 0;
        foreach (var line in req.Lines)
        {
            var item = items[line.ItemCode.Trim()];
            var (uomId, factor, uomError) = await ResolvePosUomAsync(conn, item, line.UomCode, ct);
            if (uomError is not null) return uomError;
            var defRate = await DefaultSalesRateAsync(conn, companyId, item, uomId, line.Qty, ct);
            var rate = line.Rate ?? defRate;
            var discPct = line.DiscPct ?? 0m;
            // lineNo is still zero-based at this point because it is incremented only when the
            // line is added, so key 0 is the first line.
            var lineDiscAmt = promoByLineId.TryGetValue(lineNo, out var pAmt) ? pAmt : 0m;   // server-computed promotion discount for this line

            // Field policy on manually entered rate/discount.
            if (EnforceLineFieldPolicy(user, lineNo + 1, line.Rate, defRate, Math.Max(0m, discPct - lineDiscAmt)) is { } polErr) return polErr;

            // Per-item profit limit — going beyond it needs discount approval.
            if (await EnforceItemLimitsAsync(conn, companyId, user, item, rate, Math.Max(0m, discPct - lineDiscAmt), factor, req.ApproverUsername, req.ApproverPin, ct) is { } limitErr) return limitErr;

            // Worked example: qty 2 at rate 50 with 10% discount gives gross 100 and a discount of
            // 10 rounded to 4 places, so 90 after discount. At a 5% tax rate the tax is 4.50 and
            // the stored line total is 94.50.
            var gross = line.Qty * rate;
            decimal grossAfterDisc = gross - MoneyMath.Round4(gross * discPct / 100m);
            var taxAmt = money.Round(grossAfterDisc * item.TaxRate / 100m);
            var lineTotal = money.Round(grossAfterDisc);
            // Net sums the rounded pre-tax amounts and tax sums the rounded per-line tax, so the
            // grand total is a sum of already-rounded parts.
            net += lineTotal;
            tax += taxAmt;
            lineChecks.Add(new PosEventsApi.SaleLineCheck(item.Code, rate, defRate, Math.Max(0m, discPct - lineDiscAmt)));
            // The pre-increment makes stored line numbers start at 1.
            built.Add((++lineNo, item, line.Qty, uomId, factor, rate, discPct, (taxAmt, lineTotal + taxAmt)));
        }

        var grandTotal = net + tax;
        var paidTotal = tenders.Sum(t => t.Amount);
        // The comparison is exact with no tolerance, so tenders of 94.49 against a total of 94.50
        // are refused.
        if (paidTotal != grandTotal)
            return ApiErrors.Validation($"payments total {paidTotal} must equal the sale grand total {grandTotal}.");
        // This uses the resolved tender mode, so it also catches master payment modes that resolve
        // to CREDIT, not only the legacy text.
        var creditPortion = tenders.Where(t => string.Equals(t.Mode, "CREDIT", StringComparison.OrdinalIgnoreCase)).Sum(t => t.Amount);

        // A blocked customer can't take a sale on account without an approver.
        if (creditPortion > 0 && partyId is Guid creditPartyId
            && await PosCounterApi.TillCustomerCreditRefusalAsync(conn, companyId, creditPartyId, req.ApproverUsername, req.ApproverPin, ct) is { } blockedSale)
            return blockedSale;

        // Sale-policy limits on the on-account amount (settings) — the shared guard.
        if (creditPortion > 0 && partyId.HasValue)
        {
            var cc = await AppSettingsApi.LoadCreditControlAsync(conn, companyId, ct);
            cc = cc.Normalized();
            var p = await conn.QuerySingleAsync<(string name, decimal credit_limit, int credit_days)>(
                new CommandDefinition("SELECT name, COALESCE(credit_limit, 0), COALESCE(credit_days, 0) FROM party WHERE id = @Id", new { Id = partyId.Value }, cancellationToken: ct));
            // The limit check is on only when the limit policy is not IGNORE and the customer has
            // a positive limit. The overdue check is on whenever the overdue policy is not IGNORE.
            var pos = await SubmitPolicyGuard.PositionAsync(conn, null, companyId, partyId.Value, p.credit_limit, p.credit_days,
                !string.Equals(cc.CreditLimitPolicy, "IGNORE", StringComparison.OrdinalIgnoreCase) && p.credit_limit > 0,
                !string.Equals(cc.OverduePolicy, "IGNORE", StringComparison.OrdinalIgnoreCase), ct);
            // A null position means there is nothing to judge, and the sale continues.
            if (pos is not null)
            {
                var findings = SubmitPolicyGuard.Judge(p.name, pos, creditPortion, cc, user);
                var blocks = findings.Where(f => f.Severity == "BLOCK").ToList();
                // Blocking findings always stop the sale; the confirm and queued flags do not
                // bypass them.
                if (blocks.Count > 0) return ApiErrors.SubmitBlocked(blocks);
                var warns = findings.Where(f => f.Severity == "WARN").ToList();
                if (warns.Count > 0 && req.Extras?.ConfirmWarnings != true && req.Extras?.Queued != true)
                    return ApiErrors.SubmitWarning(warns);
            }
        }

        // Check every line against the sale's signed line-events.
        if (await PosEventsApi.CheckSaleEventsAsync(conn, companyId, userId, req.LineEvents, lineChecks, ct) is { } eventErr) return eventErr;

        // Serials, salesman and warranty extras for the sale.
        var (extras, extrasError) = await PosSaleExtrasApi.PrepareAsync(conn, companyId, req, posApiClientRef, warehouseId, built.Select(b => new PosSaleExtrasApi.PosExtrasLine(b.lineNo, b.item.Id, b.item.Code, b.qty * b.factor)).ToList(),
            net, money.Decimals, ct, userId, jwtKeys);
        // Serial, salesman and warranty problems are reported before any write; quantities were
        // passed in base units (qty × factor).
        if (extrasError is not null) return extrasError;

        // Provisional line costing — lines without a good cost signal warn unless confirmed or queued.
        var (provisional, provisionalWarn) = await SubmitPolicyGuard.PreviewProvisionalSaleAsync(conn, companyId, built.Select(b => (b.lineNo, b.item.Id, b.qty * b.factor, warehouseId)).ToList(), ct);
        // When every line has a good cost, costLine stays null; otherwise the provisional texts,
        // joined by spaces, travel back in the result.
        string? costLine = null;
        if (provisional.Count > 0)
        {
            if (provisionalWarn && req.Extras?.ConfirmWarnings != true && req.Extras?.Queued != true)
                return ApiErrors.SubmitWarning(provisional.Select(s => new SubmitWarningDto("PROVISIONAL_COST", "WARN", SubmitPolicyGuard.ProvisionalLineText(s))).ToList());
            costLine = string.Join(" ", provisional.Select(SubmitPolicyGuard.ProvisionalLineText));
        }

        // The sale doc, saved as a draft with a unique placeholder number, then submitted.
        var extra = new Dictionary<string, string?> { ["shiftId"] = shift };
        // The extra JSON keys written here (shiftId, clientRef and others) are the ones the replay
        // query above matches on.
        if (req.Extras?.Queued == true) extra["queuedSale"] = "true";
        if (posApiTerminal is not null) extra["terminal"] = posApiTerminal;
        // The submitted promotion codes — trimmed, uppercased and de-duplicated, as one comma list.
        var submittedPromoCodes = req.Lines
            .SelectMany(l => l.PromoCodes ?? new List<string>())
            .Select(c => c.Trim().ToUpperInvariant())
            .Where(c => c.Length > 0)
            .Distinct()
            .ToList();
        // Codes are trimmed, uppercased and de-duplicated in first-seen order, so " b1", "B1" and
        // "c2" become "B1,C2".
        if (submittedPromoCodes.Count > 0) extra["promotions"] = string.Join(",", submittedPromoCodes);
        if (!string.IsNullOrWhiteSpace(req.CustomerName))
            // Free-text customer label, capped at 80 characters.
            extra["customerName"] = req.CustomerName!.Trim()[..Math.Min(req.CustomerName!.Trim().Length, 80)];
        if (posApiClientRef is not null) extra["clientRef"] = posApiClientRef;
        extras.AddTo(extra);   // serials + salesman + warranty
        // The extra dictionary is serialized with WebJson.
        var extJson = JsonSerializer.Serialize(extra, WebJson);

        Guid docId;
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            Guid? replayDoc = null;
            if (posApiClientRef is not null)
            {
                // The reservation returns one of three outcomes: an already-posted sale, the id of
                // a draft left by an earlier attempt, or an error.
                var (reservedDoc, postedSale, reserveError) = await ReservePosSubmitIdempotencyAsync(conn, tx, money, companyId, userId, PosSaleSubmitEndpoint, posApiClientRef, ct);
                if (reserveError is not null) return reserveError;
                if (postedSale is not null)
                {
                    // The transaction is committed before the earlier posted sale is returned, so
                    // the reservation's work is kept.
                    await tx.CommitAsync(ct);
                    return Results.Ok(postedSale);
                }
                replayDoc = reservedDoc;
            }

            // A reused draft skips the doc, line, payment and event inserts entirely. A new doc
            // gets the shift's date, fx_rate 1, subtotal and taxable both equal to net, and a
            // "DRAFT-" number made from a fresh GUID so the number stays unique.
            if (replayDoc is { } existing)
            {
                docId = existing;
            }
            else
            {
                // The doc date is the shift's own local date, never the database's CURRENT_DATE.
                docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    """
                    INSERT INTO doc
                      (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, salesman_id,
                       currency, fx_rate, subtotal, taxable, vat_total, grand_total, extra, updated_by)
                    VALUES
                      (@CompanyId, @BranchId, 'POS', @DocNo, @DocDate::date, 'DRAFT', @PartyId, @WarehouseId, @SalesmanId,
                       @Currency, 1, @Subtotal, @Taxable, @VatTotal, @GrandTotal, @Extra::jsonb, @UserId)
                    RETURNING id
                    """,
                    new
                    {
                        CompanyId = companyId,
                        BranchId = branchId,
                        DocNo = $"DRAFT-{Guid.NewGuid():N}",
                        PartyId = partyId,
                        WarehouseId = warehouseId,
                        SalesmanId = extras.SalesmanId,
                        DocDate = docDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        Currency = money.Currency,
                        Subtotal = net,
                        Taxable = net,
                        VatTotal = tax,
                        GrandTotal = grandTotal,
                        Extra = extJson,
                        UserId = userId,
                    }, tx, cancellationToken: ct));

                // Serial numbers and line extras are looked up by the one-based line number, the
                // same number the extras were prepared with.
                foreach (var b in built)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO doc_line
                          (doc_id, line_no, item_id, qty, uom_id, factor, rate, disc_pct, tax_code_id,
                           vat_amt, line_total, warehouse_id, serial_nos, extra, updated_by)
                        VALUES
                          (@DocId, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Rate, @DiscPct, @TaxCodeId,
                           @VatAmt, @LineTotal, @WarehouseId, @SerialNos, COALESCE(@LineExtra::jsonb, '{}'::jsonb), @UserId)
                        """,
                        new
                        {
                            DocId = docId,
                            LineNo = b.lineNo,
                            ItemId = b.item.Id,
                            Qty = b.qty,
                            UomId = b.uomId,
                            Factor = b.factor,
                            Rate = b.rate,
                            DiscPct = b.discPct,
                            TaxCodeId = b.item.VatCodeId,
                            VatAmt = b.tot.taxAmt,
                            LineTotal = b.tot.lineTotal,
                            WarehouseId = warehouseId,
                            SerialNos = extras.LineSerials(b.lineNo),
                            UserId = userId,
                            LineExtra = extras.LineExtraJson(b.lineNo),
                        }, tx, cancellationToken: ct));
                }

                // One payment row is written per resolved tender, carrying its master mode id.
                foreach (var tender in tenders)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO doc_payment (doc_id, mode, amount, ref_no, mode_id, updated_by)
                        VALUES (@DocId, @Mode, @Amount, @RefNo, @ModeId, @UserId)
                        """,
                        new { DocId = docId, Mode = tender.Mode, Amount = tender.Amount, RefNo = tender.RefNo, ModeId = tender.ModeId, UserId = userId },
                        tx, cancellationToken: ct));
                }

                // Line-events are stored against the shift, terminal, client reference and the new
                // doc.
                await PosEventsApi.InsertSaleEventsAsync(conn, tx, companyId, branchId, shiftRow.Value.id, posApiTerminal, userId, docId, posApiClientRef, req.LineEvents, ct);
                // Marks the client reference with this draft's doc id in the same transaction.
                if (posApiClientRef is not null) await MarkPosSubmitIdempotencyDraftAsync(conn, tx, companyId, PosSaleSubmitEndpoint, posApiClientRef, docId, userId, ct);
            }
            // Serials are claimed for new and reused drafts alike. Returning here skips the
            // commit, and disposing the uncommitted transaction rolls back everything written in
            // this call.
            if (await PosSaleExtrasApi.ClaimSerialsAsync(conn, tx, companyId, docId, userId, extras, ct) is { } serialErr) return serialErr;
            await tx.CommitAsync(ct);
        }

        // Submit via the shared posting engine.
        try
        {
            // Posting runs after the draft's transaction has committed, so a posting failure
            // leaves the draft saved.
            var result = await posting.SubmitAsync(docId, userId, ct);   // atomic doc_submit
            // The posted mark uses a separate connection from the data source, outside the draft
            // transaction.
            if (posApiClientRef is not null) await MarkPosSubmitIdempotencyPostedAsync(db, companyId, PosSaleSubmitEndpoint, posApiClientRef, result.DocNo, result.TotalDebit, result.TotalCredit, userId, ct);
            await PosSaleExtrasApi.FinalizeAsync(conn, posting, companyId, userId, branchId, docDate, money.Currency, result.DocId, result.DocNo, extras, ct);
            // The grand total is read back from the doc after posting instead of reusing the value
            // computed above.
            return Results.Ok(new PosSaleResult(result.DocNo, result.DocId, money.Round((await conn.ExecuteScalarAsync<decimal>(
                    new CommandDefinition("SELECT grand_total FROM doc WHERE id = @Id", new { Id = docId }, cancellationToken: ct)))),
                result.TotalDebit, result.TotalCredit, costLine));
        }
        catch (TalroriaPostingException ex)
        {
            // The sale did not post: release the serials it claimed and report the posting error.
            await PosSaleExtrasApi.ReleaseSerialsAsync(conn, companyId, docId, warehouseId, userId, CancellationToken.None);
            // The release above runs with CancellationToken.None so that cancelling the request
            // does not stop it.
            return ApiErrors.FromPosting(ex);
        }
    }
}
