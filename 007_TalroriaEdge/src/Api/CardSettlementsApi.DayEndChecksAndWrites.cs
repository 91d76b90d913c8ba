/*
 * Builds the card-settlement rows for the day-end checklist and holds the helpers that number,
 * insert and recompute settlement drafts. The day-end path reads the settings, then runs four
 * counts and a clearing comparison, each turned into one check row. All of these use the caller's
 * connection and optional transaction. The write helpers need an open transaction: numbering takes
 * a lock held until that transaction ends, so it must share a transaction with the header insert.
 * RecomputeAsync totals the live lines, so it should run after lines are inserted or changed.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using static Talroria.Edge.Domain.MerchantFee;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// Card settlements: the acquirer's statement, keyed or imported, reconciled
/// against the card payments it covers, with the day-end checks that keep the
/// card clearing account tied.
public static partial class CardSettlementsApi
{
    /// <summary>
    /// Returns the check rows in a fixed order: drafts, unmatched lines, chargebacks, overdue
    /// payments, clearing. The list is empty when the feature is disabled.
    /// </summary>
    internal static async Task<List<DayEndCheckDto>> DayEndChecksAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly day, CancellationToken ct)
    {
        const string src = "Accounting · Card settlements";
        var checks = new List<DayEndCheckDto>();
        // Only the settings half of the tuple is used here.
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct, tx);
        // Returning early yields no rows at all, rather than rows that pass.
        if (!s.Enabled) return checks;   // nothing to check until the organiser switches it on

        // MATCHED settlements are still unposted, so they count alongside DRAFT; soft-deleted ones
        // are ignored.
        int drafts = await conn.ExecuteScalarAsync<int>(
            @"SELECT count(*)::int FROM card_settlement WHERE company_id = @CompanyId AND status IN ('DRAFT','MATCHED') AND NOT is_deleted",
            new { CompanyId = companyId }, tx);
        checks.Add(CheckRow("card-drafts", "Card settlements not posted", drafts, src,
            "No card settlement is waiting to be posted.", $"{drafts} card settlement(s) are drafted or matched but not posted.", "WARN",
            "/accounting/card-settlements"));

        // Counts only live SALE and REFUND lines on unposted, undeleted settlements. Any other
        // line kind never counts, and lines on posted settlements drop out even if unmatched.
        int unmatched = await conn.ExecuteScalarAsync<int>(
            @"SELECT count(*)::int FROM card_settlement_line l JOIN card_settlement cs ON cs.id = l.settlement_id
WHERE cs.company_id = @CompanyId AND cs.status IN ('DRAFT','MATCHED') AND NOT cs.is_deleted AND l.is_live AND l.kind IN ('SALE','REFUND')
  AND l.match_status NOT IN ('MATCHED_AUTO','MATCHED_MANUAL')",
            new { CompanyId = companyId }, tx);
        checks.Add(CheckRow("card-unmatched", "Unmatched card statement lines", unmatched, src,
            "Every imported statement line is matched.", $"{unmatched} imported statement line(s) are not matched to a card sale yet.", "WARN",
            "/accounting/card-settlements"));

        // The comparison is strict, so a case whose response date equals the checked day is not
        // yet counted. Cases with no response date are never counted. The day is passed as
        // midnight and cast back to a date in SQL.
        int chargebacks = await conn.ExecuteScalarAsync<int>(
            @"SELECT count(*)::int FROM card_chargeback WHERE company_id = @CompanyId AND status = 'OPEN' AND respond_by IS NOT NULL AND respond_by < @Day::date AND NOT is_deleted",
            new { CompanyId = companyId, Day = day.ToDateTime(TimeOnly.MinValue) }, tx);
        checks.Add(CheckRow("card-chargebacks", "Chargebacks past their response date", chargebacks, src,
            "No chargeback is past its response date.", $"{chargebacks} chargeback case(s) are still open after the date the acquirer wanted an answer by.", "WARN",
            "/accounting/card-settlements?tab=chargebacks"));

        // Card payments older than their acquirer's usual lag, counted per profiled mode.
        var (cur, dec) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        // Every undeleted payment mode is read, and the profile lookup below filters them.
        var modeRows = await conn.QueryAsync<(Guid Id, string Code)>(
            "SELECT id, code FROM payment_mode WHERE company_id = @CompanyId AND NOT is_deleted", new { CompanyId = companyId }, tx);
        // Running total across all profiled modes, reported as a single row.
        int overdue = 0;
        foreach (var (modeId, code) in modeRows)
        {
            // The lookup is by mode code; modes without an acquirer profile have no expected lag
            // and are skipped.
            var profile = s.ProfileForMode(code);
            if (profile == null) continue;
            // The pool is limited to this mode, starts from the settings' cutover date and runs up
            // to the checked day, using the scope that treats a payment as settled only by a
            // posted settlement.
            var (pool, _) = await PoolAsync(conn, companyId, modeId, s.CutoverDate, PoolScope.UnsettledByPostedSettlement, cur, dec, ct, tx: tx, upTo: day);
            // Age is a whole-day difference. With LagDays 3, a payment dated 5 days before the
            // checked day counts (5 > 3), while one dated exactly 3 days before does not.
            overdue += pool.Count(p => day.DayNumber - p.Date.DayNumber > profile.LagDays);
        }
        checks.Add(CheckRow("card-overdue", "Card payments not yet settled", overdue, src,
            "No card payment is overdue for settlement.", $"{overdue} card payment(s) are older than the acquirer's usual lag and not settled.", "WARN",
            "/accounting/card-settlements?tab=ageing"));

        // One row per mode from ClearingTiesSql, each carrying a signed difference.
        var clearing = await ClearingTiesAsync(conn, companyId, ct, tx);
        // A difference of 0.004 or less in either direction counts as tied. For example, 0.003
        // passes and 0.01 fails.
        var bad = clearing.Where(r => Math.Abs(r.Difference) > 0.004m).ToList();
        // The row's count is the number of modes out of tie, and the message lists their codes.
        // The amount shown is the signed sum, so differences of opposite sign offset each other in
        // the text. This row is BLOCK while the others are WARN.
        checks.Add(CheckRow("card-clearing", "Card clearing balance", bad.Count, src,
            "The card clearing account equals the unsettled card sales.",
            $"Card clearing differs from the unsettled card sales by {bad.Sum(r => r.Difference):0.00} ({string.Join(", ", bad.Select(r => r.ModeCode))}). Do not close until it is explained.",
            "BLOCK", "/accounting/card-settlements?tab=clearing"));
        return checks;
    }

    /// <summary>
    /// Materialises the rows into a list. The transaction is optional so the query can also run
    /// outside a write.
    /// </summary>
    internal static async Task<List<ClearingRow>> ClearingTiesAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct, NpgsqlTransaction? tx = null)
        => (await conn.QueryAsync<ClearingRow>(ClearingTiesSql, new { CompanyId = companyId }, tx)).AsList();

    // ------------------------------------------------------------------ helpers

    private static bool TryDate(string? s, out DateOnly d)
        => DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// True when v has at most the currency's decimal places. A fee reported to
    /// six decimal places has no business in minor units that carry two.
    private static bool FitsDecimals(decimal v, int decimals)
        => MoneyMath.Round(v, decimals) == v;

    /// <summary>
    /// Whitespace-only or null input becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Produces the next company-wide settlement number. It needs a transaction because the lock
    /// below is released only when that transaction ends.
    /// </summary>
    private static async Task<string> NextNumberAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // The lock key is hashed per company, so concurrent creators in the same company queue
        // here and cannot both read the same maximum. Other companies are not blocked.
        await conn.ExecuteAsync("SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0))",
            new { Key = "card_settlement_no:" + companyId }, tx);
        // Only numbers of the exact form CS- followed by digits are considered. substring from 4
        // drops the three-character prefix. If the highest is CS-000041, the result is 42; with
        // none, it is 1.
        int next = await conn.ExecuteScalarAsync<int>(
            @"SELECT COALESCE(max(substring(settlement_no from 4)::int), 0) + 1 FROM card_settlement
WHERE company_id = @CompanyId AND settlement_no ~ '^CS-[0-9]+$'",
            new { CompanyId = companyId }, tx);
        // Pads to six digits, so 42 becomes CS-000042. Past 999999 it simply grows longer and
        // still matches the pattern above.
        return "CS-" + next.ToString("D6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Inserts the header as DRAFT and returns its new id. Mode, profile, acquirer, bank and
    /// clearing accounts and currency all come from the context c. The rules snapshot serialises
    /// the profile, tolerance and VAT settings with web (camelCase) options, so the row keeps the
    /// terms in force when it was created.
    /// </summary>
    private static async Task<Guid> InsertHeaderAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Ctx c,
        string source, string? importHash, string no, DateOnly statementDate, DateOnly? valueDate, string? statementRef, string? invoiceNo,
        string? notes, DateOnly? periodFrom, DateOnly? periodTo, decimal gross, decimal refund, decimal fee, decimal feeVat, decimal chargeback,
        decimal other, decimal net, string? differenceReason, string? varianceReason, Guid? branchId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<Guid>(
            @"INSERT INTO card_settlement
  (company_id, branch_id, settlement_no, payment_mode_id, profile_id, acquirer_party_id, bank_account_id, bank_gl_code, clearing_gl_code,
   statement_ref, statement_date, value_date, period_from, period_to, currency, gross_amount, refund_amount, fee_amount, fee_vat_amount,
   chargeback_amount, other_deduction_amount, net_amount, difference_reason, variance_reason, acquirer_invoice_no, status, source, import_hash,
   rules_snapshot, notes, updated_by)
VALUES
  (@CompanyId, @BranchId, @No, @ModeId, @ProfileId, @Acquirer, @BankId, @BankGl, @ClearingGl,
   @Ref, @StatementDate::date, @ValueDate::date, @PeriodFrom::date, @PeriodTo::date, @Currency, @Gross, @Refund, @Fee, @FeeVat,
   @Chargeback, @Other, @Net, @DiffReason, @VarReason, @InvoiceNo, 'DRAFT', @Source, @Hash,
   @Snapshot::jsonb, @Notes, @UserId)
RETURNING id",
            new { CompanyId = companyId, BranchId = branchId, No = no, ModeId = c.ModeId, ProfileId = c.Profile.Id,
                Acquirer = c.AcquirerId, BankId = c.BankAccountId, BankGl = c.BankGlCode, ClearingGl = c.ModeAccount,
                Ref = statementRef, StatementDate = statementDate.ToDateTime(TimeOnly.MinValue),
                ValueDate = valueDate?.ToDateTime(TimeOnly.MinValue), PeriodFrom = periodFrom?.ToDateTime(TimeOnly.MinValue),
                PeriodTo = periodTo?.ToDateTime(TimeOnly.MinValue), Currency = c.Currency, Gross = gross, Refund = refund,
                Fee = fee, FeeVat = feeVat, Chargeback = chargeback, Other = other, Net = net, DiffReason = differenceReason,
                VarReason = varianceReason, InvoiceNo = invoiceNo, Source = source, Hash = importHash,
                Snapshot = System.Text.Json.JsonSerializer.Serialize(new { Profile = c.Profile, Tolerance = c.Settings.Tolerance, Tax = new { CodeId = c.Settings.VatTaxCode, Recoverable = c.Settings.VatRecoverable, c.Settings.VatPartialPct } }, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                Notes = notes, UserId = userId }, tx);

    /// <summary>
    /// Writes one statement line. A null csv leaves auth, batch, terminal, scheme, card type and
    /// origin null. A null pay leaves the payment, document, booked amount and matched_by columns
    /// null. matched_by is set to the user only when a payment is attached.
    /// </summary>
    private static async Task InsertLineAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid settlementId, int lineNo,
        string kind, DateOnly? txnDate, CsvLine? csv, decimal gross, decimal fee, decimal feeVat, decimal net, decimal expectedFee,
        PoolRow? pay, string status, string? rule, Guid userId, string? rawJson, CancellationToken ct)
        => await conn.ExecuteAsync(
            @"INSERT INTO card_settlement_line
  (company_id, settlement_id, line_no, kind, txn_date, auth_code, batch_no, terminal_id, card_scheme, card_type, origin, gross, fee, fee_vat, net, expected_fee,
   doc_payment_id, doc_id, doc_no_snapshot, booked_amount, match_status, match_rule, matched_by, raw, updated_by)
VALUES
  (@CompanyId, @SettlementId, @LineNo, @Kind, @TxnDate::date, @Auth, @Batch, @Terminal, @Scheme, @CardType, @Origin, @Gross, @Fee, @FeeVat, @Net, @Expected,
   @PaymentId, @DocId, @DocNo, @Booked, @Status, @Rule, @MatchedBy, @Raw::jsonb, @UserId)",
            new { CompanyId = companyId, SettlementId = settlementId, LineNo = lineNo, Kind = kind,
                TxnDate = txnDate?.ToDateTime(TimeOnly.MinValue), Auth = csv?.Auth, Batch = csv?.Batch, Terminal = csv?.Terminal,
                Scheme = csv?.Scheme, CardType = csv?.CardType, Origin = csv?.Origin, Gross = gross, Fee = fee, FeeVat = feeVat,
                Net = net, Expected = expectedFee, PaymentId = pay?.PaymentId, DocId = pay?.DocId, DocNo = pay?.DocNo, Booked = pay?.Booked,
                Status = status, Rule = rule, MatchedBy = pay != null ? (Guid?)userId : null, Raw = rawJson, UserId = userId }, tx);

    /// Recompute the header's derived figures from its live lines: the fee the
    /// commercial terms say, the variance against it, the difference between
    /// what was booked and the statement's sales less refunds, and whether the
    /// draft is fully matched.
    private static async Task RecomputeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid id, CancellationToken ct)
        => await conn.ExecuteAsync(
            @"UPDATE card_settlement cs SET
  expected_fee = COALESCE(x.expected, 0),
  fee_variance = cs.fee_amount - COALESCE(x.expected, 0),
  difference_amount = CASE WHEN x.unmatched = 0 AND x.live > 0 THEN x.booked - (cs.gross_amount - cs.refund_amount) ELSE 0 END,
  status = CASE WHEN cs.status IN ('DRAFT','MATCHED') THEN (CASE WHEN x.live > 0 AND x.unmatched = 0 THEN 'MATCHED' ELSE 'DRAFT' END) ELSE cs.status END
FROM (
  SELECT COALESCE(sum(expected_fee) FILTER (WHERE kind = 'SALE'), 0) AS expected,
         COALESCE(sum(booked_amount) FILTER (WHERE match_status IN ('MATCHED_AUTO','MATCHED_MANUAL')), 0) AS booked,
         count(*) FILTER (WHERE kind IN ('SALE','REFUND')) AS live,
         count(*) FILTER (WHERE kind IN ('SALE','REFUND') AND match_status NOT IN ('MATCHED_AUTO','MATCHED_MANUAL')) AS unmatched
  FROM card_settlement_line WHERE settlement_id = @Id AND is_live AND NOT is_deleted) x
WHERE cs.id = @Id", new { Id = id }, tx);
}
