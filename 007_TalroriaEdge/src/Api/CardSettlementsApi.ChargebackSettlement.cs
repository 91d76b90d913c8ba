/*
 * Records what happened to a card chargeback case. A case can be deducted from an open state, or
 * it can be won or lost. Every entry point runs the same sequence: check entitlements and the
 * branch-edge guard, take a per-case action lock, load the case, check its status, and compose
 * journal lines through CardChargeback. The journal is posted at most once per idempotency key
 * through SystemJournal. After that, an UPDATE guarded by the expected prior status moves the case
 * on, and an audit entry is written. The status path is OPEN to DEDUCTED to WON or LOST, or OPEN
 * straight to WON. The settlement route of a deduction posts no journal and only links the case to
 * a posted settlement.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using static Talroria.Edge.Api.ApiErrors;
using static Talroria.Edge.Domain.MerchantFee;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    // -------- deduct -----------------------------------------------------------------------------------

    /// <summary>
    /// Marks an open chargeback as deducted: netted in a posted settlement, debited from the bank, or
    /// held back from card clearing. The bank and clearing routes post a journal.
    /// </summary>
    public static async Task<IResult> DeductChargebackAsync(
        Guid id, DeductChargebackRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, IPostingEngine posting,
        CancellationToken ct)
    {
        // Both guards run before any database work, and either one ends the request with its own
        // result.
        if (Gate(ent) is { } fail) { return fail; }
        if (SystemJournal.BranchEdgeGuard(cfg) is { } offline) { return offline; }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // The lock is keyed on "cardchargeback" and the case id and held until the method returns,
        // because of await using. ResolveCaseAsync takes the same key, so a deduction and a
        // verdict on one case cannot interleave; the second caller gets CARD_SETTLEMENT_BUSY.
        await using var held = await ActionLock.TryAcquireAsync(db, "cardchargeback", id, ct);
        if (held is null)
        {
            return Conflict("CARD_SETTLEMENT_BUSY", "This case is being changed by someone else right now.");
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        // LoadCaseAsync returns either the case or a denial result, and cb is used only when no
        // denial came back.
        var (cb, denied) = await LoadCaseAsync(conn, companyId, id, ct);
        if (denied is not null) { return denied; }
        if (cb.Status != "OPEN")
        {
            return Conflict("CHARGEBACK_STATE", "Only an open case can be marked as deducted.");
        }

        // The payment-mode context is loaded before the source is checked. It supplies the
        // settings, accounts, profile, currency decimals and mode account that the bank and
        // clearing routes need.
        var (ctx, ctxErr) = await ResolveAsync(conn, companyId, cb.PaymentModeId, ct);
        if (ctxErr is not null) { return ctxErr; }

        // A missing or blank source becomes an empty string, which reaches the error at the SOURCE
        // check below. Matching ignores case because the value is upper-cased.
        var source = (Blank(req.Source) ?? "").ToUpperInvariant();
        // The date defaults to the server's local today. A supplied date must parse through
        // TryDate. The settlement route replaces it with the settlement's own date anyway.
        var date = DateOnly.FromDateTime(DateTime.Today);
        if (Blank(req.Date) is { } maybeDate && !TryDate(maybeDate, out date))
        {
            return ApiErrors.Validation("date must be a yyyy-MM-dd date.");
        }

        // ---- route 1: against the settlement that netted the chargeback -------------------------------
        if (source == "SETTLEMENT")
        {
            if (req.SettlementId is not { } sid) { return ApiErrors.Validation("Choose the settlement that netted the chargeback."); }

            // The query reads into a nullable tuple, so a missing, deleted or other-company
            // settlement comes back as null.
            var stl = await conn.QuerySingleOrDefaultAsync<(string Status, Guid ModeId, decimal ChargebackAmount, DateTime? ValueDate, DateTime StatementDate)?>(
                new CommandDefinition(
                    "SELECT status, payment_mode_id, chargeback_amount, value_date, statement_date FROM card_settlement WHERE id = @Id AND company_id = @C AND NOT is_deleted",
                    new { Id = sid, C = companyId }, cancellationToken: ct));
            // The property pattern rejects both a null result and any status other than POSTED.
            // The settlement must also belong to the case's payment mode.
            if (stl is not { Status: "POSTED" } || stl.Value.ModeId != cb.PaymentModeId)
            {
                return ApiErrors.Validation("Choose a POSTED settlement of the same payment mode.");
            }

            // A settlement nets each chargeback once, so it cannot carry more cases than it netted.
            var committed = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                """
                SELECT COALESCE(sum(amount), 0) FROM card_chargeback
                 WHERE settlement_id = @S AND id <> @Id AND status <> 'CANCELLED' AND NOT is_deleted
                """, new { S = sid, Id = id }, cancellationToken: ct));
            // This case is excluded from the sum by id, and cancelled cases are not counted. For
            // example, if the settlement netted 500.00, other cases hold 350.00 and this case is
            // 200.00, then 550.00 is more than 500.00 and the link is rejected. A case of 150.00
            // fits exactly and is accepted.
            if (committed + cb.Amount > stl.Value.ChargebackAmount)
            {
                return ApiErrors.Validation(
                    $"That settlement netted {stl.Value.ChargebackAmount:0.00} of chargebacks and {committed:0.00} is already linked to other cases.");
            }
            // deducted_on follows the settlement's value date, or its statement date when there is
            // none. Any date in the request is ignored on this route.
            date = DateOnly.FromDateTime(stl!.Value.ValueDate ?? stl.Value.StatementDate);

            // No journal is posted here; the case is only linked to the settlement. The status =
            // 'OPEN' condition keeps an already-moved case from being overwritten.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE card_chargeback SET status = 'DEDUCTED', deduct_source = 'SETTLEMENT', settlement_id = @S, deducted_on = @D::date, updated_by = @U WHERE id = @Id AND status = 'OPEN'",
                new { Id = id, S = sid, D = date.ToDateTime(TimeOnly.MinValue), U = userId }, cancellationToken: ct));

            await audit.WriteAsync("card.chargeback.deducted", "card_chargeback", id,
                new { caseNo = cb.CaseNo, source, settlementId = sid }, ct);
            return await CaseJsonAsync(conn, companyId, id, ct);
        }

        // ---- route 2: charge it back out of the card-clearing pool ------------------------------------
        if (source is not ("BANK" or "CLEARING"))
        {
            return ApiErrors.Validation("source must be SETTLEMENT, BANK or CLEARING.");
        }

        // The books lock is checked against the deduction date, and only the routes that post a
        // journal reach this check.
        if (await SystemJournal.BooksLockMessageAsync(conn, companyId, date, ct) is { } locked)
        {
            return Conflict("BOOKS_LOCKED", locked);
        }

        var accounts = ctx.Settings.Accounts;
        // On the clearing route fee, feeVat and claimed stay zero, and those zeros are what get
        // stored and audited.
        decimal fee = 0, feeVat = 0, claimed = 0, feeExVat;
        List<MerchantFee.JvLine> jv;
        string? bankGl;
        try
        {
            if (source == "CLEARING")
            {
                // A mode that clears straight to the bank has no clearing pool to hold money back
                // from.
                if (ctx.Profile.Clearing == "DIRECT_BANK")
                {
                    return ApiErrors.Validation(
                        "This payment mode posts straight to the bank, so there is no clearing balance to hold back.");
                }
                if (cb.DocPaymentId is not { } pid)
                {
                    return ApiErrors.Validation(
                        "Only a case that names the card payment can be held back from clearing.");
                }
                // The pool query is limited to this one payment and to entries free for a new
                // settlement. An empty result means the payment has left clearing or falls before
                // the cut-over date.
                var eligible = await PoolAsync(conn, companyId, ctx.ModeId, ctx.Settings.CutoverDate,
                    PoolScope.FreeForNewSettlement, ctx.Currency, ctx.Decimals, ct, new[] { pid });
                var rows = eligible.Item1;
                if (rows.Count == 0)
                {
                    return Conflict("NOT_IN_CLEARING",
                        "This payment is no longer waiting in card clearing (it is in a settlement or before the "
                        + "cut-over). Use BANK or SETTLEMENT instead.");
                }
                // Only the whole payment can be held back. For example, a payment booked at 120.00
                // with an 80.00 case gives PARTIAL_CLEARING.
                if (rows[0].Booked != cb.Amount)
                {
                    return Conflict("PARTIAL_CLEARING",
                        $"A chargeback held back from clearing must be the whole payment ({rows[0].Booked:0.00}); "
                        + $"this case is {cb.Amount:0.00}.");
                }
                // The whole amount comes off clearing; no fee is taken on this route.
                bankGl = ctx.ModeAccount;
                // The fee, claimed VAT, ex-VAT fee and recovery share are passed as zero. The mode
                // account is stored as bank_gl_code for this route.
                jv = CardChargeback.ComposeDeduct(accounts, source, ctx.ModeAccount, cb.Amount, 0, 0, 0, 0);
            }
            else
            {
                // A bank code in the request takes precedence over the profile's default. If
                // neither resolves, the request fails validation.
                var bank = await SystemJournal.ResolveBankAsync(conn, companyId, Blank(req.BankAccountCode) ?? ctx.Profile.BankAccountCode, ct);
                if (bank is null) { return ApiErrors.Validation("Choose the bank account the chargeback was debited from (bankAccountCode)."); }
                bankGl = bank.Value.GlCode;
                // An omitted fee falls back to the profile's chargeback fee, and omitted VAT
                // defaults to zero.
                fee = req.Fee ?? ctx.Profile.ChargebackFee;
                feeVat = req.FeeVat ?? 0;
                // A zero fee is allowed. Negative values, or more decimal places than the currency
                // allows, are rejected.
                if (fee < 0 || feeVat < 0 || !FitsDecimals(fee, ctx.Decimals) || !FitsDecimals(feeVat, ctx.Decimals))
                {
                    return ApiErrors.Validation("The fee and its VAT must be positive with a valid number of decimals.");
                }
                if (fee == 0 && feeVat != 0)
                {
                    return ApiErrors.Validation("There is VAT but no fee.");
                }
                if (feeVat != 0)
                {
                    // The tax rate is looked up only when VAT is given, using the tax code from
                    // the mode settings.
                    var rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                        "SELECT rate FROM tax_code WHERE code = @Code AND NOT is_deleted",
                        new { Code = ctx.Settings.VatTaxCode }, cancellationToken: ct));
                    if (rate is null)
                    {
                        return ApiErrors.Validation("Tax code " + ctx.Settings.VatTaxCode + " does not exist.");
                    }
                    // The VAT must match VatWithinTolerance within the absolute VatAbs tolerance.
                    // The error message shows the VatOnFee amount for comparison.
                    if (!MerchantFee.VatWithinTolerance(fee, feeVat, rate.Value, ctx.Decimals, ctx.Settings.Tolerance.VatAbs, 1))
                    {
                        return ApiErrors.Validation(
                            $"The VAT on the fee ({feeVat:0.00}) does not agree with the {ctx.Settings.VatTaxCode} "
                            + $"rate on a fee of {fee:0.00} (expected {MerchantFee.VatOnFee(fee, rate.Value, ctx.Decimals):0.00}).");
                    }
                }

                // Whether the acquirer has a tax registration number decides how much input VAT is claimed.
                var invoiced = ctx.AcquirerId is { } aq
                    && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                        "SELECT COALESCE(NULLIF(trim(trn), '') IS NOT NULL, false) FROM party WHERE id = @Id", new { Id = aq }, cancellationToken: ct));
                (claimed, feeExVat) = SplitVat(feeVat, ctx.Settings.VatRecoverable,
                    ctx.Settings.VatPartialPct, invoiced, ctx.Settings.RequireAcquirerTrn, ctx.Decimals);
                // The recovery share is 0 when nothing is claimed and the whole fee when all the
                // VAT is claimed. Otherwise it is the fee scaled by claimed over feeVat and then
                // rounded. For example, a fee of 10.00 with VAT of 0.50 and 0.25 claimed gives
                // 5.00.
                decimal recoveryShare = claimed == 0 ? 0 : claimed == feeVat ? fee : MoneyMath.Round(fee * claimed / feeVat, ctx.Decimals);
                jv = CardChargeback.ComposeDeduct(accounts, source, bankGl, cb.Amount, fee, claimed, feeExVat, recoveryShare);
            }
        }
        catch (TalroriaPostingException ex)
        {
            // A posting exception raised while composing the lines is turned into an API error
            // before anything is written.
            return ApiErrors.FromPosting(ex);
        }

        // Idempotent on the case: a retried deduction must not post twice.
        var key = $"{id}:DEDUCT";
        // The key is looked up under ChargebackSource. If a journal with this key was already
        // posted, its document id and number are reused instead of posting again.
        var posted = await SystemJournal.FindPostedAsync(conn, companyId, ChargebackSource, "key", key, ct);
        Guid? docId;
        string? journalNo;
        if (posted is not null)
        {
            (docId, journalNo) = posted.Value;
        }
        else
        {
            try
            {
                // Lines that carry VAT get the settings tax code and the INPUT direction, and
                // other lines get nulls. Each narration ends with the case number. The key goes
                // into the metadata and is also passed as the final lookup pair.
                var result = await SystemJournal.PostAsync(
                    db, posting, companyId, userId, date, null,
                    jv.Select(l => new SystemJournal.Line(
                        l.AccountCode, l.Debit, l.Credit,
                        $"{l.Narration} {cb.CaseNo}",
                        null,
                        l.Vat is null ? null : ctx.Settings.VatTaxCode,
                        l.Vat is null ? null : "INPUT",
                        l.Taxable, l.Vat)).ToList(),
                    ChargebackSource,
                    new Dictionary<string, object?> { ["chargebackId"] = id.ToString(), ["caseNo"] = cb.CaseNo, ["role"] = "DEDUCT", ["key"] = key },
                    $"Chargeback {cb.CaseNo} deducted ({source.ToLowerInvariant()})", ct, ("key", key));
                docId = result.DocId;
                journalNo = result.DocNo;
            }
            catch (TalroriaPostingException ex)
            {
                return ApiErrors.FromPosting(ex);
            }
        }

        // The status = 'OPEN' condition means a case moved by another writer updates zero rows.
        // When that happens, the call returns a conflict instead of overwriting the case.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE card_chargeback
               SET status = 'DEDUCTED', deduct_source = @Src, deducted_on = @D::date,
                   deduct_doc_id = @Doc, bank_gl_code = @Bank, fee_amount = @Fee, fee_vat_amount = @FeeVat,
                   updated_by = @U
             WHERE id = @Id AND status = 'OPEN'
            """,
            new
            {
                Id = id, Src = source, D = date.ToDateTime(TimeOnly.MinValue),
                Doc = docId, Bank = bankGl ?? null, Fee = fee, FeeVat = feeVat, U = userId,
            }, cancellationToken: ct));
        if (updated == 0)
        {
            return Conflict("CHARGEBACK_STATE", "The case changed while it was being posted.");
        }

        // The audit entry records the fee split and claimed input VAT next to the journal number.
        await audit.WriteAsync("card.chargeback.deducted", "card_chargeback", id,
            new
            {
                caseNo = cb.CaseNo, source, gross = cb.Amount, fee, feeVat, claimedInputVat = claimed, doc = journalNo,
            }, ct);
        return await CaseJsonAsync(conn, companyId, id, ct);
    }

    // -------- won / lost: the final verdict -------------------------------------------------------------

    /// <summary>
    /// Marks a chargeback won: an open case is simply closed, a deducted one has its money returned
    /// to the bank.
    /// </summary>
    public static async Task<IResult> WinChargebackAsync(
        Guid id, ResolveChargebackRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit,
        IPostingEngine posting, CancellationToken ct)
    {
        // Delegates with won set to true.
        return await ResolveCaseAsync(id, req, true, ent, db, scope, cfg, audit, posting, ct);
    }

    // -------- lost: write off the chargeback --------------------------------------------------------------

    /// <summary>
    /// Marks a deducted chargeback lost, forfeiting what the deduction booked.
    /// </summary>
    public static async Task<IResult> LoseChargebackAsync(
        Guid id, ResolveChargebackRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit,
        IPostingEngine posting, CancellationToken ct)
    {
        // Delegates with won set to false. The shared path accepts only DEDUCTED cases for a loss.
        return await ResolveCaseAsync(id, req, false, ent, db, scope, cfg, audit, posting, ct);
    }

    // -------- common path --------------------------------------------------------------------------------

    private static async Task<IResult> ResolveCaseAsync(
        Guid id, ResolveChargebackRequest? req, bool won, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit,
        IPostingEngine posting, CancellationToken ct)
    {
        // These are the same guards and the same lock key as the deduction, so deductions and
        // verdicts on one case run one at a time.
        if (Gate(ent) is { } fail) { return fail; }
        if (SystemJournal.BranchEdgeGuard(cfg) is { } offline) { return offline; }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var held = await ActionLock.TryAcquireAsync(db, "cardchargeback", id, ct);
        if (held is null)
        {
            return Conflict("CARD_SETTLEMENT_BUSY", "This case is being changed by someone else right now.");
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        var (cb, denied) = await LoadCaseAsync(conn, companyId, id, ct);
        if (denied is not null) { return denied; }

        // The request may be null. In that case the date stays the server's local today.
        var date = DateOnly.FromDateTime(DateTime.Today);
        if (Blank(req?.Date) is { } rawDate && !TryDate(rawDate, out date))
        {
            return ApiErrors.Validation("date must be a yyyy-MM-dd date.");
        }

        // Won without ever being deducted: nothing was booked, so the case is simply closed.
        //
        // Only an OPEN case can be closed this way — a DEDUCTED chargeback has already identified its money,
        // and "won" on it has to MOVE that money, which is the full path below.
        if (won && cb.Status == "OPEN")
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE card_chargeback SET status = 'WON', resolved_on = @D::date, updated_by = @U WHERE id = @Id AND status = 'OPEN'",
                new { Id = id, D = date.ToDateTime(TimeOnly.MinValue), U = userId }, cancellationToken: ct));
            await audit.WriteAsync("card.chargeback.won", "card_chargeback", id,
                new { caseNo = cb.CaseNo, doc = (string?)null }, ct);
            return await CaseJsonAsync(conn, companyId, id, ct);
        }

        // Any status other than DEDUCTED reaches this check, so an already won or lost case, or a
        // lost verdict on an open case, is refused.
        if (cb.Status != "DEDUCTED")
        {
            return Conflict("CHARGEBACK_STATE",
                won ? "Only an open or deducted case can be marked won."
                    : "Record the deduction first (Deducted), then mark it lost.");
        }

        var (ctx, ctxErr) = await ResolveAsync(conn, companyId, cb.PaymentModeId, ct);
        if (ctxErr is not null) { return ctxErr; }

        // The books lock is checked against the verdict date. The closing of an open case above
        // posts nothing and so skips this check.
        if (await SystemJournal.BooksLockMessageAsync(conn, companyId, date, ct) is { } locked)
        {
            return Conflict("BOOKS_LOCKED", locked);
        }

        // The verdict moves only the chargeback amount; the fee recorded at deduction stays as it is.
        List<MerchantFee.JvLine> jv;
        try
        {
            if (won)
            {
                // The bank account comes from the request code first, then the GL code stored at
                // deduction, then the profile's bank account.
                var back = await SystemJournal.ResolveBankAsync(conn, companyId,
                    Blank(req?.BankAccountCode) ?? cb.BankGlCode ?? ctx.Profile.BankAccountCode, ct);
                if (back is null) { return ApiErrors.Validation("Choose the bank account the money came back to (bankAccountCode)."); }
                jv = CardChargeback.ComposeWon(ctx.Settings.Accounts, back.Value.GlCode, cb.Amount);
            }
            else
            {
                // A loss takes only the settings accounts and the case amount and names no bank.
                jv = CardChargeback.ComposeLost(ctx.Settings.Accounts, cb.Amount);
            }
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }

        // Each verdict posts once, under a distinct role: a case can be won or lost but not both. Paired with
        // the status guard below, this keeps a retried verdict idempotent.
        var role = won ? "WON" : "LOST";
        // The key is either id:WON or id:LOST, so each verdict has its own posting lookup.
        var key = $"{id}:{role}";
        var posted = await SystemJournal.FindPostedAsync(conn, companyId, ChargebackSource, "key", key, ct);
        Guid? docId;
        string journalNo;
        if (posted is not null)
        {
            (docId, journalNo) = posted.Value;
        }
        else
        {
            try
            {
                var result = await SystemJournal.PostAsync(
                    db, posting, companyId, userId, date, null,
                    jv.Select(l => new SystemJournal.Line(l.AccountCode, l.Debit, l.Credit, $"{l.Narration} {cb.CaseNo}")).ToList(),
                    ChargebackSource,
                    new Dictionary<string, object?> { ["chargebackId"] = id.ToString(), ["caseNo"] = cb.CaseNo, ["role"] = role, ["key"] = key },
                    $"Chargeback {cb.CaseNo} {(won ? "won" : "lost")}", ct, ("key", key));
                docId = result.DocId;
                journalNo = result.DocNo;
            }
            catch (TalroriaPostingException ex)
            {
                return ApiErrors.FromPosting(ex);
            }
        }

        // The role string WON or LOST becomes the new status. The DEDUCTED condition means a
        // concurrent change updates zero rows and returns a conflict.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE card_chargeback SET status = @St, resolved_on = @D::date, resolve_doc_id = @Doc, updated_by = @U WHERE id = @Id AND status = 'DEDUCTED'",
            new { Id = id, St = role, D = date.ToDateTime(TimeOnly.MinValue), Doc = docId, U = userId }, cancellationToken: ct));
        if (updated == 0)
        {
            return Conflict("CHARGEBACK_STATE", "The case changed while it was being posted.");
        }

        // The audit event name follows the verdict, and the entry records the amount and journal
        // number.
        await audit.WriteAsync(won ? "card.chargeback.won" : "card.chargeback.lost", "card_chargeback", id,
            new { caseNo = cb.CaseNo, amount = cb.Amount, doc = journalNo }, ct);
        return await CaseJsonAsync(conn, companyId, id, ct);
    }
}
