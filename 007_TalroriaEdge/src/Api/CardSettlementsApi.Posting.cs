/*
 * Posts a matched card-acquirer settlement as a journal voucher and marks the settlement POSTED.
 * After the entitlement and branch checks, it takes a per-settlement action lock. It then locks
 * the settlement row inside a transaction on one connection and does its validation reads on a
 * second. The matched lines are re-checked against their current source documents, the statement
 * totals are tied, and the difference, fee and fee-VAT checks are applied before the JV lines are
 * composed. The JV is posted through SystemJournal, or an existing JV tagged with this settlement
 * id is reused. The MATCHED-to-POSTED update then runs in the locked transaction; if it hits no
 * row, the transaction is rolled back and the JV cancelled.
 */
using System.Data;
using Dapper;
using Npgsql;
using Microsoft.Extensions.Configuration;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The JV of a posted card-acquirer settlement.
/// </summary>
public static partial class CardSettlementsApi
{
    public static async ValueTask<IResult> PostAsync(
        Guid id, RequestScope scope, IEntitlements ent, IConfiguration cfg,
        NpgsqlDataSource db, IPostingEngine posting, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } branch) return branch;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // The lock is keyed on "cardsettle" plus the settlement id and is released when the method
        // returns, through await using. A null result means another request holds it.
        await using var guard = await ActionLock.TryAcquireAsync(db, "cardsettle", id, ct);
        if (guard is null)
            return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This settlement is being posted by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // txConn carries the transaction and the row lock taken below. The plain reads run on
        // conn, outside that transaction.
        await using var txConn = await db.OpenConnectionAsync(ct);
        await using var tx = await txConn.BeginTransactionAsync(ct);

        // FOR UPDATE holds this row until the transaction commits or rolls back. The company
        // filter means an id from another company reads as not found.
        var header = await txConn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(
            """
            SELECT id AS Id, status AS Status, source AS Source, payment_mode_id AS PaymentModeId, profile_id AS ProfileId, acquirer_party_id AS AcquirerPartyId,
                   branch_id AS BranchId, bank_gl_code AS BankGlCode, clearing_gl_code AS ClearingGlCode, statement_date AS StatementDate, value_date AS ValueDate,
                   gross_amount AS Gross, refund_amount AS Refund, fee_amount AS Fee, fee_vat_amount AS FeeVat, chargeback_amount AS Chargeback,
                   other_deduction_amount AS Other, net_amount AS Net, expected_fee AS ExpectedFee, fee_variance AS FeeVariance,
                   difference_reason AS DifferenceReason, variance_reason AS VarianceReason, doc_id AS DocId, settlement_no AS SettlementNo
            FROM card_settlement WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (header is null) return ApiErrors.NotFound($"Card settlement {id} not found.");
        if (header.Status == "POSTED") return ApiErrors.Conflict("ALREADY_POSTED", $"{header.SettlementNo} is already posted.");
        // Only MATCHED may post. Every other status except POSTED, which has its own error, is
        // rejected here.
        if (header.Status != "MATCHED")
            return ApiErrors.Conflict("NOT_MATCHED", "Every statement line must be matched to a card sale before the settlement can be posted.");

        var (ctx, ctxErr) = await ResolveAsync(conn, companyId, header.PaymentModeId, ct);
        if (ctxErr is not null) return ctxErr;

        // Reconciled itself, never trusted as it stands: a source document cancelled
        // or amended after matching leaves lines still matched to it. The booked
        // amount is the sale at the document's CURRENT rate, signed.
        var broken = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT COALESCE(l.doc_no_snapshot, '?') FROM card_settlement_line l
            LEFT JOIN doc_payment dp ON dp.id = l.doc_payment_id AND NOT dp.is_deleted
            LEFT JOIN doc d ON d.id = dp.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED')
            WHERE l.settlement_id = @Id AND l.is_live AND l.kind IN ('SALE','REFUND')
              AND (d.id IS NULL OR round(dp.amount * d.fx_rate, @Dec) * CASE WHEN d.doc_type = 'SR' THEN -1 ELSE 1 END <> l.booked_amount)
            """, new { Id = id, Dec = ctx.Decimals }, cancellationToken: ct))).AsList();
        // A line is broken when its payment or document is missing, deleted, or not
        // SUBMITTED/AMENDED, or when its stored booked_amount no longer equals the recomputed
        // signed amount.
        if (broken.Count > 0)
            return ApiErrors.Conflict("SOURCE_CHANGED",
                $"These documents were cancelled or amended after they were matched: {string.Join(", ", broken)}. Unmatch or discard the lines and match again.");

        // This is the sum of booked amounts over live, matched lines, and it is 0 when there are
        // none.
        var netSales = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(sum(booked_amount), 0) FROM card_settlement_line WHERE settlement_id = @Id AND is_live AND match_status IN ('MATCHED_AUTO','MATCHED_MANUAL')",
            new { Id = id }, cancellationToken: ct));
        // A TalroriaPostingException from the tie check becomes an API error instead of escaping.
        try { MerchantFee.AssertTies(header.Gross, header.Refund, header.Fee, header.FeeVat, header.Chargeback, header.Other, header.Net); }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        // For example, with netSales 1000, gross 1050 and refund 60, the difference is 1000 - 990
        // = 10.
        var difference = netSales - (header.Gross - header.Refund);

        // The inner joins mean only lines linked to a payment and document count. A document
        // currency is compared trimmed and upper-cased against the upper-cased base currency.
        var foreign = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM card_settlement_line l JOIN doc_payment dp ON dp.id = l.doc_payment_id JOIN doc d ON d.id = dp.doc_id
                WHERE l.settlement_id = @Id AND l.is_live AND upper(trim(d.currency)) <> @Base)
            """, new { Id = id, Base = ctx.Currency.ToUpperInvariant() }, cancellationToken: ct));
        // The with-expression gives a copy of the account set whose SettlementDifference points at
        // the FX gain/loss account. The configured settings are left as they were.
        var accounts = foreign ? ctx.Settings.Accounts with { SettlementDifference = ctx.Settings.Accounts.FxGainLoss } : ctx.Settings.Accounts;
        var diffReason = header.DifferenceReason;
        // The default reason is supplied only for foreign settlements, so the check below stops a
        // domestic difference that has no reason.
        if (foreign && difference != 0 && string.IsNullOrWhiteSpace(diffReason))
            diffReason = "Foreign-currency settlement: exchange difference against the sale-day rate";
        if (difference != 0 && string.IsNullOrWhiteSpace(diffReason))
            return ApiErrors.Validation($"The acquirer's statement differs from what was booked by {difference:0.00}. Enter the reason for accepting the difference.");
        if (!MerchantFee.FeeWithinTolerance(header.Fee, header.ExpectedFee, ctx.Settings.Tolerance)
            && string.IsNullOrWhiteSpace(header.VarianceReason))
            return ApiErrors.Validation($"The fee {header.Fee:0.00} is outside the expected {header.ExpectedFee:0.00} (variance {header.FeeVariance:0.00}). Enter the reason to accept it.");

        // A missing or deleted tax code yields null, which is rejected below.
        var vatRate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT rate FROM tax_code WHERE code = @Code AND NOT is_deleted", new { Code = ctx.Settings.VatTaxCode }, cancellationToken: ct));
        if (vatRate is null)
            return ApiErrors.Validation($"Tax code {ctx.Settings.VatTaxCode} does not exist.");
        // This counts live lines with a nonzero fee, floored at 1 by GREATEST, so a settlement
        // with no fee lines still passes 1 to the VAT tolerance check.
        var feeLines = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT GREATEST(1, count(*) FILTER (WHERE fee <> 0)) FROM card_settlement_line WHERE settlement_id = @Id AND is_live", new { Id = id }, cancellationToken: ct));
        // The VAT check is skipped when no fee VAT was stated.
        if (header.FeeVat != 0 && !MerchantFee.VatWithinTolerance(
                header.Fee, header.FeeVat, vatRate.Value, ctx.Decimals, ctx.Settings.Tolerance.VatAbs, feeLines))
            return ApiErrors.Validation($"The VAT on the fee ({header.FeeVat:0.00}) does not agree with the {ctx.Settings.VatTaxCode} rate of {vatRate:0.##}% on a fee of {header.Fee:0.00} (expected {MerchantFee.VatOnFee(header.Fee, vatRate.Value, ctx.Decimals):0.00}).");

        // This is false when the settlement has no acquirer party. Otherwise it is true only when
        // the party's trn is non-blank after trimming.
        var feeTaxable = header.AcquirerPartyId is { } acq &&
            await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT COALESCE(NULLIF(trim(trn), '') IS NOT NULL, false) FROM party WHERE id = @Id",
                new { Id = acq }, cancellationToken: ct));
        var (reclaim, irrecoverable) = MerchantFee.SplitVat(
            header.FeeVat, ctx.Settings.VatRecoverable, ctx.Settings.VatPartialPct, feeTaxable, ctx.Settings.RequireAcquirerTrn, ctx.Decimals);
        // The fee expense is 0 when nothing is reclaimed and the whole fee when all VAT is
        // reclaimed. Otherwise the fee is pro-rated by reclaim/FeeVat: with fee 100, FeeVat 5 and
        // reclaim 3, it is 60. The order of the cases means the division is reached only when
        // reclaim is nonzero.
        var feeExpense = reclaim == 0 ? 0 : reclaim == header.FeeVat ? header.Fee : MoneyMath.Round(header.Fee * reclaim / header.FeeVat, ctx.Decimals);
        IReadOnlyList<MerchantFee.JvLine> entries;
        try { entries = MerchantFee.ComposeJournal(accounts, header.BankGlCode, header.ClearingGlCode, netSales, header.Net, header.Fee, reclaim, irrecoverable, header.Chargeback, header.Other, difference, feeExpense); }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }

        // The JV is dated on the value date when present, else on the statement date, and the
        // books-lock check uses that same date.
        var docDate = DateOnly.FromDateTime(header.ValueDate ?? header.StatementDate);
        if (await SystemJournal.BooksLockMessageAsync(conn, companyId, docDate, ct) is { } locked)
            return ApiErrors.Conflict("BOOKS_LOCKED", locked);

        // Already posted, maybe untracked — a clerk who hit Retry after a dropped
        // connection must land on the existing document rather than double-book.
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo)?>(new CommandDefinition(
            "SELECT id, doc_no FROM doc WHERE company_id = @CompanyId AND doc_type = 'JV' AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted\r\n  AND extra->>'source' = 'CARD_SETTLEMENT' AND extra->>'settlementId' = @Id::text", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        // A reused JV carries zeros for the trailing fields. The null! is replaced in the branch
        // below, because every path there either assigns posted or returns.
        SubmitResult posted = existing is not null ? new SubmitResult(existing.Value.Id, existing.Value.DocNo, 0, 0) : null!;
        if (existing is null)
        {
            try
            {
                // Posting goes through the data source rather than tx, so the JV is saved apart
                // from the settlement transaction. That is why a failed status update must cancel
                // it explicitly. The settlementId tag is what the existing-JV lookup above
                // searches for.
                posted = await SystemJournal.PostAsync(db, posting, companyId, userId, docDate,
                    header.BranchId, [.. entries.Select(e => new SystemJournal.Line(e.AccountCode, e.Debit, e.Credit, e.Narration, Taxable: e.Taxable, Vat: e.Vat))],
                    Source, new Dictionary<string, object?> { ["settlementId"] = id.ToString(), ["settlementNo"] = header.SettlementNo },
                    $"Card settlement {header.SettlementNo}", ct, ("settlementId", id.ToString()));
            }
            catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        }

        // The status = 'MATCHED' condition re-checks the state at write time. COALESCE keeps any
        // reason already stored on the row. Both the reason and the account are stored as null
        // when there is no difference.
        var rows = await txConn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE card_settlement SET status = 'POSTED', doc_id = @DocId, posted_at = now(), posted_by = @UserId, vat_claimed = @Claimed,
              difference_amount = @Difference, difference_reason = COALESCE(difference_reason, @DiffReason), difference_account = @DiffAccount, updated_by = @UserId
            WHERE id = @Id AND status = 'MATCHED'
            """,
            new { Id = id, posted.DocId, UserId = userId, Claimed = reclaim > 0, Difference = difference,
                DiffReason = difference != 0 ? diffReason : null, DiffAccount = difference != 0 ? accounts.SettlementDifference : null }, tx, cancellationToken: ct));
        // Zero rows means another transition moved the settlement off MATCHED while
        // this request was doing its reads. The JV is voided, not committed.
        if (rows == 0)
        {
            await tx.RollbackAsync(ct);
            // A TalroriaPostingException from the cancel is ignored, and the conflict is returned
            // either way.
            try { await posting.CancelAsync(posted.DocId, userId, ct); } catch (TalroriaPostingException) { }
            return ApiErrors.Conflict("SETTLEMENT_STATE", "The settlement changed while it was being posted; nothing was posted.");
        }

        // Committing releases the row lock. The action lock is still held until the method exits.
        await tx.CommitAsync(ct);

        // The audit entry is written only after the commit, so a rolled-back attempt leaves no
        // posted event.
        await audit.WriteAsync("card.settlement.posted", "card_settlement", id,
            new { header.SettlementNo, JvNo = posted.DocNo, header.Net, header.Fee, reclaim, difference, netSales }, ct);
        // The detail is reloaded on the non-transaction connection, after the commit, so it shows
        // the POSTED state.
        return Json(await LoadDetailJsonAsync(conn, companyId, id, ct));
    }
}
