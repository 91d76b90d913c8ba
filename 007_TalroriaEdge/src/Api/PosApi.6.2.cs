/*
 * Takes a point-of-sale receipt through validation, context lookup, duplicate detection, draft
 * writing and posting, returning the first error met or the posted sale's totals. Request fields
 * are checked in order before any database work, then shift, branch, customer, tenders, warehouse
 * and items are resolved on one open connection. A non-blank clientRef drives three replay checks:
 * a lookup before shift resolution, a lookup by the resolved shift, and a reservation inside the
 * write transaction. The draft document, lines and payments are committed before the posting
 * engine runs, so a failed posting leaves a draft that a retry with the same clientRef reuses.
 */
using Dapper;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Engine;
using Talroria.Edge.Posting;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// Closes a POS receipt: validates the lines and tenders, resolves the shift,
    /// branch, customer and warehouse, writes the sale as a DRAFT document with
    /// its lines and payments, then posts it. A repeated clientRef replays the
    /// already-posted sale instead of writing a second one.
    /// </summary>
    private static async Task<IResult> PosSubmitAsync(
        PosSaleRequest req, RequestScope scope, NpgsqlDataSource db,
        DocPostingEngine posting, Entitlements ent, CancellationToken ct)
    {
        // The entitlement check comes first, so a company without the POS feature gets no
        // validation messages and causes no database work.
        var gate = ApiErrors.FeatureGate(ent, Feature.Pos);
        if (gate != null)
            return gate;

        // Validation stops at the first bad line, and the message uses the zero-based index, so
        // the third line is reported as lines[2].
        if (req.Lines == null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one line is required.");
        for (int n = 0; n < req.Lines.Count; n++)
        {
            var line = req.Lines[n];
            if (string.IsNullOrWhiteSpace(line.ItemCode))
                return ApiErrors.Validation($"lines[{n}].itemCode is required.");
            if (line.Qty <= 0m)
                return ApiErrors.Validation($"lines[{n}].qty must be greater than zero.");
            // The property pattern on a nullable is false for null, so an omitted rate passes here
            // and is replaced later by the item's default sales rate.
            if (line.Rate is < 0m)
                return ApiErrors.Validation($"lines[{n}].rate cannot be negative.");
            // Both bounds are inclusive, so 0 and 100 are accepted; a null discount passes and
            // later counts as 0.
            if (line.DiscPct is < 0m or > 100m)
                return ApiErrors.Validation($"lines[{n}].discPct must be between 0 and 100.");
        }

        if (req.Payments == null || req.Payments.Count == 0)
            return ApiErrors.Validation("at least one payment is required.");
        for (int v = 0; v < req.Payments.Count; v++)
        {
            var payment = req.Payments[v];
            // Either a payment-mode code or a legacy mode name is enough here; whether it names a
            // real mode is checked later by ResolveTendersAsync.
            if (string.IsNullOrWhiteSpace(payment.Mode) && string.IsNullOrWhiteSpace(payment.ModeCode))
                return ApiErrors.Validation($"payments[{v}]: modeCode (payment-mode master) or mode is required.");
            if (payment.Amount <= 0m)
                return ApiErrors.Validation($"payments[{v}].amount must be greater than zero.");
        }

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A blank or whitespace-only clientRef counts as absent, which turns off every replay and
        // reservation path below.
        string? clientRef = string.IsNullOrWhiteSpace(req.ClientRef) ? null : req.ClientRef.Trim();
        string? terminal = string.IsNullOrWhiteSpace(req.Terminal) ? null : req.Terminal.Trim();

        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);

        // A replayed receipt that already posted answers with its stored result.
        string? requestedShift = req.ShiftId == Guid.Empty ? null : req.ShiftId.ToString();
        // This lookup runs before ResolveShiftAsync and the closed-shift check, so a retried
        // receipt that already posted can still answer even when those later checks would reject
        // it.
        if (clientRef != null && (requestedShift != null || terminal != null))
        {
            var posted = await TryLoadPostedPosSaleAsync(
                conn, companyId, money, requestedShift, terminal, clientRef, ct);
            if (posted is not null)
                return Results.Ok(posted);
        }

        var (resolvedShiftId, shiftError) = await ResolveShiftAsync(db, scope, req.ShiftId, terminal, ct);
        if (shiftError != null)
            return shiftError;
        // From here on the resolved shift replaces the requested one, so an empty ShiftId in the
        // request never reaches the queries or the stored extra data.
        req = req with { ShiftId = resolvedShiftId };
        string shiftIdText = req.ShiftId.ToString();

        if (clientRef != null)
        {
            // Matches on the shiftId and clientRef keys written into doc.extra further down. Only
            // SUBMITTED or AMENDED documents count, so a DRAFT left by a failed posting is not
            // returned here and goes on to the reservation path.
            var prior = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo, decimal GrandTotal)?>(
                new CommandDefinition(
                    "SELECT id, doc_no, grand_total FROM doc " +
                    "WHERE company_id = @CompanyId AND doc_type = 'POS' " +
                    "  AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted " +
                    "  AND extra->>'shiftId' = @ShiftId AND extra->>'clientRef' = @ClientRef " +
                    "LIMIT 1",
                    new { CompanyId = companyId, ShiftId = shiftIdText, ClientRef = clientRef },
                    cancellationToken: ct));
            if (prior.HasValue)
            {
                // The replayed debit and credit totals are summed again from the prior document's
                // live GL entries; COALESCE makes them 0 when no entries exist.
                var (debit, credit) = await conn.QuerySingleAsync<(decimal, decimal)>(
                    new CommandDefinition(
                        "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) " +
                        "FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
                        new { Id = prior.Value.Id }, cancellationToken: ct));
                return Results.Ok(new PosSaleResult(prior.Value.DocNo, prior.Value.Id,
                    money.Round(prior.Value.GrandTotal), debit, credit));
            }
        }

        var shift = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId, DateTime OpenedAt, DateTime? ClosedAt)?>(
            new CommandDefinition(
                "SELECT id, branch_id, opened_at, closed_at FROM pos_shift " +
                "WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = req.ShiftId, CompanyId = companyId }, cancellationToken: ct));
        // A shift that is missing or belongs to another company gets the same not-found message.
        if (!shift.HasValue)
            return ApiErrors.Validation($"shiftId '{req.ShiftId}' not found.");
        if (shift.Value.ClosedAt.HasValue)
            return ApiErrors.Conflict("SHIFT_CLOSED", $"shift {req.ShiftId} is closed; open a new shift.");
        // The branch permission check runs only when the shift has a branch and the user record
        // was loaded; a null user skips it.
        if (shift.Value.BranchId is Guid shiftBranch && user is not null && !user.CanUseBranch(shiftBranch))
            return PermissionDenied("This user is not assigned to this POS shift branch.");

        // A shift without a branch falls back to the company's first branch, which may itself be
        // null.
        Guid? branchId = shift.Value.BranchId ?? await FirstBranchIdAsync(conn, companyId, ct);
        // The sale is dated by the shift's opening time, not the current time, so sales made after
        // midnight on a shift opened the evening before get the opening day's date and face that
        // day's lock check.
        DateOnly docDate = DateOnly.FromDateTime(shift.Value.OpenedAt);
        var locked = await RejectLockedDayCloseAsync(conn, companyId, branchId, docDate, ct);
        if (locked != null)
            return locked;

        Guid? partyId = null;
        // The customer is optional. The code match ignores case, and any kind except SUPPLIER is
        // accepted.
        if (!string.IsNullOrWhiteSpace(req.PartyCode))
        {
            string partyCode = req.PartyCode.Trim();
            var party = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Kind, bool IsActive)?>(
                new CommandDefinition(
                    "SELECT id, kind, is_active " +
                    "FROM party " +
                    "WHERE company_id = @CompanyId " +
                    "  AND upper(code) = upper(@PartyCode) " +
                    "  AND NOT is_deleted " +
                    "LIMIT 1",
                    new { CompanyId = companyId, PartyCode = partyCode }, cancellationToken: ct));
            if (!party.HasValue)
                return ApiErrors.Validation($"partyCode '{partyCode}' not found in this company.");
            if (party.Value.Kind == "SUPPLIER")
                return ApiErrors.Validation("party is a SUPPLIER; POS needs a CUSTOMER (or BOTH) party.");
            if (!party.Value.IsActive)
                return ApiErrors.Validation($"customer '{partyCode}' is inactive.");
            partyId = party.Value.Id;
        }

        // Tenders are rounded to the company's currency decimals, so the payment total compared
        // further down is in the same precision as the grand total.
        var (tenders, tenderError) = await PaymentModesApi.ResolveTendersAsync(
            conn, null, companyId,
            req.Payments.Select(p => (p.Mode, p.ModeCode, p.Amount, p.Ref)).ToList(),
            PaymentModesApi.PosLegacyModes, ct, money.Decimals);
        if (tenderError != null)
            return tenderError;

        // The branch's default warehouse, else the company's first active one.
        Guid? warehouseId = null;
        // The branch's default warehouse is tried first; a null there, or no branch at all, falls
        // through to the company's first active warehouse by code.
        if (branchId is Guid branch)
            warehouseId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT default_warehouse_id FROM branch WHERE id = @Id",
                new { Id = branch }, cancellationToken: ct));
        warehouseId ??= await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM warehouse WHERE company_id = @CompanyId AND is_active AND NOT is_deleted " +
            "ORDER BY code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct));
        if (!warehouseId.HasValue)
            return ApiErrors.Validation("no active warehouse exists in this company.");

        // Codes are trimmed and deduplicated ordinally, and the SQL compares codes exactly, so a
        // code that differs only in case is reported as unknown.
        string[] codes = req.Lines.Select(l => l.ItemCode.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        // The inner join to tax_code drops any item without a VAT code, so such an item is also
        // reported as unknown.
        var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition(
                "SELECT i.id AS Id, i.code AS Code, i.base_uom AS BaseUomId, " +
                "       COALESCE(i.standard_cost, 0) AS StandardCost, i.vat_code_id AS VatCodeId, " +
                "       t.rate AS TaxRate " +
                "FROM item i " +
                "JOIN tax_code t ON t.id = i.vat_code_id " +
                "WHERE i.company_id = @CompanyId AND i.code = ANY(@Codes) AND i.is_active AND NOT i.is_deleted",
                new { CompanyId = companyId, Codes = codes }, cancellationToken: ct)))
            .ToDictionary(r => r.Code, StringComparer.Ordinal);
        var unknown = codes.Where(c => !items.ContainsKey(c)).ToList();
        if (unknown.Count > 0)
            return ApiErrors.Validation($"unknown item code(s): {string.Join(", ", unknown)}.");

        decimal taxable = 0m;
        decimal vatTotal = 0m;
        var rows = new List<(int LineNo, ItemRow Item, decimal Qty, Guid UomId, decimal Factor,
            decimal Rate, decimal DiscPct, decimal VatAmt, decimal LineTotal)>();
        int lineNo = 0;
        foreach (var line in req.Lines)
        {
            // The same trimming as in the codes array, so this lookup cannot miss after the
            // unknown-code check passed.
            var item = items[line.ItemCode.Trim()];
            var (uomId, factor, uomError) = await ResolvePosUomAsync(conn, item, line.UomCode, ct);
            if (uomError != null)
                return uomError;

            // The default rate is looked up even when the line has its own rate, because the field
            // policy compares the two.
            decimal defaultRate = await DefaultSalesRateAsync(conn, companyId, item, uomId, line.Qty, ct);
            decimal rate = line.Rate ?? defaultRate;
            decimal discPct = line.DiscPct ?? 0m;
            // lineNo + 1 is the one-based number of the current line, since lineNo only increases
            // after the line is accepted.
            var policy = EnforceLineFieldPolicy(user, lineNo + 1, line.Rate, defaultRate, discPct);
            if (policy != null)
                return policy;

            // Example: qty 2 at rate 10.50 with 10% discount gives gross 21.00, discount
            // Round4(2.10) = 2.10 and net 18.90; at a 10% tax rate VAT is 1.89 and the line total
            // is 20.79.
            decimal gross = line.Qty * rate;
            decimal net = gross - MoneyMath.Round4(gross * discPct / 100m);
            decimal vat = money.Round(net * item.TaxRate / 100m);
            // VAT is taken from the unrounded net, and each line is rounded before being added, so
            // the document totals are sums of rounded line values.
            decimal lineTaxable = money.Round(net);
            taxable += lineTaxable;
            vatTotal += vat;
            lineNo++;
            rows.Add((lineNo, item, line.Qty, uomId, factor, rate, discPct, vat, lineTaxable + vat));
        }

        decimal grandTotal = taxable + vatTotal;
        decimal paid = tenders.Sum(t => t.Amount);
        // Exact equality, with no tolerance and no change given: a tender above the total is
        // rejected just like one below it.
        if (paid != grandTotal)
            return ApiErrors.Validation($"payments total {paid} must equal the sale grand total {grandTotal}.");

        // These keys are what the replay query above reads back from doc.extra, so renaming them
        // breaks replay.
        var extra = new Dictionary<string, string> { ["shiftId"] = shiftIdText };
        if (terminal != null)
            extra["terminal"] = terminal;
        if (clientRef != null)
            extra["clientRef"] = clientRef;
        string extraJson = JsonSerializer.Serialize(extra, WebJson);

        Guid docId;
        // If the method returns before CommitAsync, disposing the transaction rolls back the
        // reservation and any inserts.
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            Guid? reservedDocId = null;
            if (clientRef != null)
            {
                var (priorDocId, priorResult, reserveError) = await ReservePosSubmitIdempotencyAsync(
                    conn, tx, money, companyId, userId, PosSaleSubmitEndpoint, clientRef, ct);
                if (reserveError != null)
                    return reserveError;
                // Another attempt already posted under this clientRef; the commit keeps the
                // reservation state and that stored result is returned unchanged.
                if (priorResult is not null)
                {
                    await tx.CommitAsync(ct);
                    return Results.Ok(priorResult);
                }
                reservedDocId = priorDocId;
            }

            // A reserved document id means an earlier attempt committed its draft but did not
            // finish posting, so no new rows are written.
            if (reservedDocId is Guid reserved)
            {
                // A draft from an earlier attempt is reused and only posted.
                docId = reserved;
            }
            else
            {
                // The DRAFT- prefix plus a random GUID gives each draft a unique temporary number.
                // The currency is the company's own at fx_rate 1, and subtotal is stored equal to
                // taxable.
                docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    "INSERT INTO doc " +
                    "  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, " +
                    "   currency, fx_rate, subtotal, taxable, vat_total, grand_total, extra, updated_by) " +
                    "VALUES " +
                    "  (@CompanyId, @BranchId, 'POS', @DocNo, @DocDate::date, 'DRAFT', @PartyId, @WarehouseId, " +
                    "   @Currency, 1, @Subtotal, @Taxable, @VatTotal, @GrandTotal, @Extra::jsonb, @UserId) " +
                    "RETURNING id",
                    new
                    {
                        CompanyId = companyId,
                        BranchId = branchId,
                        DocNo = $"DRAFT-{Guid.NewGuid():N}",
                        PartyId = partyId,
                        WarehouseId = warehouseId,
                        DocDate = docDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        Currency = money.Currency,
                        Subtotal = taxable,
                        Taxable = taxable,
                        VatTotal = vatTotal,
                        GrandTotal = grandTotal,
                        Extra = extraJson,
                        UserId = userId
                    },
                    tx, cancellationToken: ct));

                // Every line is stored with the document's single warehouse.
                foreach (var row in rows)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO doc_line " +
                        "  (doc_id, line_no, item_id, qty, uom_id, factor, rate, disc_pct, tax_code_id, " +
                        "   vat_amt, line_total, warehouse_id, updated_by) " +
                        "VALUES " +
                        "  (@DocId, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Rate, @DiscPct, @TaxCodeId, " +
                        "   @VatAmt, @LineTotal, @WarehouseId, @UserId)",
                        new
                        {
                            DocId = docId,
                            LineNo = row.LineNo,
                            ItemId = row.Item.Id,
                            Qty = row.Qty,
                            UomId = row.UomId,
                            Factor = row.Factor,
                            Rate = row.Rate,
                            DiscPct = row.DiscPct,
                            TaxCodeId = row.Item.VatCodeId,
                            VatAmt = row.VatAmt,
                            LineTotal = row.LineTotal,
                            WarehouseId = warehouseId,
                            UserId = userId
                        },
                        tx, cancellationToken: ct));
                }

                foreach (var tender in tenders)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO doc_payment (doc_id, mode, amount, ref_no, mode_id, updated_by) " +
                        "VALUES (@DocId, @Mode, @Amount, @RefNo, @ModeId, @UserId)",
                        new
                        {
                            DocId = docId,
                            Mode = tender.Mode,
                            Amount = tender.Amount,
                            RefNo = tender.RefNo,
                            ModeId = tender.ModeId,
                            UserId = userId
                        },
                        tx, cancellationToken: ct));
                }

                // Recording the draft id against the clientRef lets a retry after a failed posting
                // find this draft and go straight to posting.
                if (clientRef != null)
                    await MarkPosSubmitIdempotencyDraftAsync(
                        conn, tx, companyId, PosSaleSubmitEndpoint, clientRef, docId, userId, ct);
            }

            // The draft must be committed before posting, because the posting engine runs outside
            // this transaction.
            await tx.CommitAsync(ct);
        }

        try
        {
            // A TalroriaPostingException leaves the committed draft in place and is turned into an
            // API error; any other exception propagates.
            var result = await posting.SubmitAsync(docId, userId, ct);
            // Marking the result as posted lets later repeats of this clientRef be answered from
            // the stored result.
            if (clientRef != null)
                await MarkPosSubmitIdempotencyPostedAsync(db, companyId, PosSaleSubmitEndpoint, clientRef,
                    result.DocNo, result.TotalDebit, result.TotalCredit, userId, ct);

            // The returned total is read back from the document row after posting, not taken from
            // the locally computed grandTotal.
            decimal postedTotal = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT grand_total FROM doc WHERE id = @Id",
                new { Id = docId }, cancellationToken: ct));
            return Results.Ok(new PosSaleResult(result.DocNo, result.DocId,
                money.Round(postedTotal), result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }
}
