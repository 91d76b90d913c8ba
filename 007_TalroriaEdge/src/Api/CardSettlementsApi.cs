/*
 * Serves the card-settlement and bank-statement reconciliation endpoints. It keeps Dapper SQL for
 * settlement headers, lines, chargebacks and bank statement lines, plus queries that build JSON on
 * the PostgreSQL side so handlers can return it unchanged. Each endpoint first checks
 * entitlements, then resolves the company from the request scope and opens its own connection;
 * every query filters on that company and skips soft-deleted rows. TickAsync links posted
 * settlements to bank reconciliation entries inside a transaction the caller supplies.
 * ReconLockedAsync is a check that returns a conflict when any affected statement date falls in
 * locked books.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    /// <summary>
    /// Source tag for settlements built from acquirer statements; it is matched against the
    /// settlement's source column, which HeaderSelect returns.
    /// </summary>
    internal const string Source = "CARD_SETTLEMENT";
    /// <summary>
    /// Source tag for chargeback-driven records, kept apart from ordinary settlements so both kinds
    /// can share the card_settlement table.
    /// </summary>
    internal const string ChargebackSource = "CARD_CHARGEBACK";
    /// <summary>
    /// Aliases match the Dapper property names, so renaming a column or property breaks mapping
    /// silently and leaves default values. The query has no filter or ordering of its own, so each
    /// use adds its own conditions.
    /// </summary>
    private const string HeaderSelect = """
        SELECT id AS Id, status AS Status, source AS Source, payment_mode_id AS PaymentModeId, profile_id AS ProfileId, acquirer_party_id AS AcquirerPartyId,
               branch_id AS BranchId, bank_gl_code AS BankGlCode, clearing_gl_code AS ClearingGlCode, statement_date AS StatementDate, value_date AS ValueDate,
               gross_amount AS Gross, refund_amount AS Refund, fee_amount AS Fee, fee_vat_amount AS FeeVat, chargeback_amount AS Chargeback,
               other_deduction_amount AS Other, net_amount AS Net, expected_fee AS ExpectedFee, fee_variance AS FeeVariance,
               difference_reason AS DifferenceReason, variance_reason AS VarianceReason, doc_id AS DocId, settlement_no AS SettlementNo
        FROM card_settlement
        """;
    /// <summary>
    /// Suggested is the 'suggested' key of the raw JSON column cast to text. It comes back as JSON
    /// text, or null when the key is absent.
    /// </summary>
    private const string LineSelect = """
        SELECT id AS Id, line_no AS LineNo, kind AS Kind, txn_date AS TxnDate, gross AS Gross, fee AS Fee, fee_vat AS FeeVat, net AS Net, expected_fee AS ExpectedFee,
               doc_payment_id AS DocPaymentId, match_status AS MatchStatus, (raw->'suggested')::text AS Suggested,
               card_scheme AS CardScheme, card_type AS CardType, origin AS Origin, auth_code AS Auth, batch_no AS Batch, terminal_id AS Terminal
        FROM card_settlement_line
        """;
    private const string BankLineSelect = """
        SELECT l.id AS Id, l.import_id AS ImportId, l.value_date AS ValueDate, l.booking_date AS BookingDate, l.amount AS Amount, l.match_status AS MatchStatus,
               l.suggested_settlement_ids AS Suggested, l.matched_settlement_ids AS Matched, l.recon_entry_ids AS ReconIds,
               i.bank_account_id AS BankAccountId, i.statement_ref AS StatementRef, i.file_name AS FileName, i.to_date AS ToDate
        FROM bank_statement_line l JOIN bank_statement_import i ON i.id = l.import_id
        WHERE l.id = @Id AND l.company_id = @C AND NOT l.is_deleted
        """;
    /// <summary>
    /// Chargeback columns used in deduction and resolution; DeductSource and the two doc ids show
    /// whether journals were already raised. The query has no filter of its own.
    /// </summary>
    private const string CbSelect = """
        SELECT id AS Id, case_no AS CaseNo, payment_mode_id AS PaymentModeId, doc_payment_id AS DocPaymentId, doc_id AS DocId, settlement_id AS SettlementId, amount AS Amount,
               fee_amount AS FeeAmount, fee_vat_amount AS FeeVatAmount, status AS Status, deduct_source AS DeductSource, bank_gl_code AS BankGlCode, deducted_on AS DeductedOn,
               deduct_doc_id AS DeductDocId, resolve_doc_id AS ResolveDocId
        FROM card_chargeback
        """;
    private const string CbListSql = """
        SELECT COALESCE(jsonb_agg(jsonb_build_object(
          'id', cb.id, 'caseNo', cb.case_no, 'status', cb.status, 'paymentModeId', cb.payment_mode_id, 'paymentModeCode', pm.code, 'docId', cb.doc_id, 'docNo', cb.doc_no_snapshot,
          'amount', cb.amount, 'feeAmount', cb.fee_amount, 'feeVatAmount', cb.fee_vat_amount, 'reasonCode', cb.reason_code, 'openedOn', cb.opened_on, 'respondBy', cb.respond_by,
          'deductSource', cb.deduct_source, 'deductedOn', cb.deducted_on, 'resolvedOn', cb.resolved_on, 'settlementNo', cs.settlement_no,
          'deductJournalNo', dd.doc_no, 'resolveJournalNo', rd.doc_no, 'notes', cb.notes,
          'ageDays', GREATEST(0, current_date - cb.opened_on),
          'overdue', (cb.status = 'OPEN' AND cb.respond_by IS NOT NULL AND cb.respond_by < current_date))
          ORDER BY cb.opened_on DESC, cb.case_no DESC), '[]'::jsonb)::text
        FROM card_chargeback cb
        JOIN payment_mode pm ON pm.id = cb.payment_mode_id
        LEFT JOIN card_settlement cs ON cs.id = cb.settlement_id
        LEFT JOIN doc dd ON dd.id = cb.deduct_doc_id
        LEFT JOIN doc rd ON rd.id = cb.resolve_doc_id
        WHERE cb.company_id = @C AND NOT cb.is_deleted AND (@S::text IS NULL OR cb.status = @S)
        """;
    /// <summary>
    /// bankReconciled is true when any live recon entry points at any live GL entry of the
    /// settlement's journal. bankGlEntryId uses the same rule as TickAsync: the first debit,
    /// non-reversal entry on the bank GL code, ordered by entry_no. unmatchedLines counts only live
    /// SALE and REFUND lines outside the two MATCHED statuses. The statement has no WHERE clause,
    /// so it needs one added before use.
    /// </summary>
    private const string DetailSelect = """
        SELECT jsonb_build_object(
          'id', cs.id, 'settlementNo', cs.settlement_no, 'status', cs.status, 'source', cs.source,
          'paymentModeId', cs.payment_mode_id, 'paymentModeCode', pm.code, 'paymentModeName', pm.name, 'profileId', cs.profile_id,
          'acquirerPartyId', cs.acquirer_party_id, 'bankGlCode', cs.bank_gl_code, 'clearingGlCode', cs.clearing_gl_code,
          'statementRef', cs.statement_ref, 'statementDate', cs.statement_date, 'valueDate', cs.value_date,
          'periodFrom', cs.period_from, 'periodTo', cs.period_to, 'currency', cs.currency,
          'gross', cs.gross_amount, 'refund', cs.refund_amount, 'fee', cs.fee_amount, 'feeVat', cs.fee_vat_amount,
          'chargeback', cs.chargeback_amount, 'otherDeduction', cs.other_deduction_amount, 'net', cs.net_amount,
          'expectedFee', cs.expected_fee, 'feeVariance', cs.fee_variance, 'differenceAmount', cs.difference_amount,
          'differenceAccount', cs.difference_account, 'differenceReason', cs.difference_reason, 'varianceReason', cs.variance_reason, 'acquirerInvoiceNo', cs.acquirer_invoice_no,
          'vatClaimed', cs.vat_claimed, 'docId', cs.doc_id, 'journalNo', jd.doc_no, 'postedAt', cs.posted_at,
          'cancelledAt', cs.cancelled_at, 'cancelReason', cs.cancel_reason, 'notes', cs.notes, 'createdAt', cs.created_at,
          'bankReconciled', EXISTS (SELECT 1 FROM bank_recon_entry b JOIN gl_entry g ON g.id = b.gl_entry_id
                                     WHERE g.doc_id = cs.doc_id AND NOT b.is_deleted AND NOT g.is_deleted),
          'bankGlEntryId', (SELECT g.id FROM gl_entry g JOIN account a ON a.id = g.account_id
                             WHERE g.doc_id = cs.doc_id AND a.code = cs.bank_gl_code AND g.debit > 0 AND NOT g.is_reversal AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1),
          'unmatchedLines', (SELECT count(*) FROM card_settlement_line l WHERE l.settlement_id = cs.id AND l.is_live AND NOT l.is_deleted AND l.kind IN ('SALE','REFUND')
                              AND l.match_status NOT IN ('MATCHED_AUTO','MATCHED_MANUAL')),
          'lines', (SELECT COALESCE(jsonb_agg(jsonb_build_object(
              'id', l.id, 'lineNo', l.line_no, 'kind', l.kind, 'txnDate', l.txn_date, 'authCode', l.auth_code, 'batchNo', l.batch_no,
              'terminalId', l.terminal_id, 'scheme', l.card_scheme, 'cardType', l.card_type, 'origin', l.origin,
              'gross', l.gross, 'fee', l.fee, 'feeVat', l.fee_vat, 'net', l.net, 'expectedFee', l.expected_fee,
              'docPaymentId', l.doc_payment_id, 'docId', l.doc_id, 'docNo', l.doc_no_snapshot, 'bookedAmount', l.booked_amount,
              'matchStatus', l.match_status, 'matchRule', l.match_rule, 'suggested', l.raw->'suggested') ORDER BY l.line_no), '[]'::jsonb)
              FROM card_settlement_line l WHERE l.settlement_id = cs.id AND l.is_live AND NOT l.is_deleted)
        )::text
        FROM card_settlement cs
        JOIN payment_mode pm ON pm.id = cs.payment_mode_id
        LEFT JOIN doc jd ON jd.id = cs.doc_id
        """;

    /// <summary>Acquirer-side books ties. GL clearing-account balance per clearing mode vs the unsettled balance of its receipts
    /// (doc date >= cutover, outside any live posted card-settlement line and outside a clearing chargeback) -- the two halves of the daily app↔bank tie.</summary>
    internal const string ClearingTiesSql = """
        WITH s AS (
          SELECT value, COALESCE(NULLIF(value->>'cutoverDate', '')::date, DATE '1900-01-01') AS cutover
          FROM app_setting WHERE company_id = @CompanyId AND key = 'payments.merchantFees' AND NOT is_deleted AND (value->>'enabled') = 'true'
        ),
        modes AS (
          SELECT DISTINCT pm.id, pm.code, pm.account_id, s.cutover
          FROM s
          CROSS JOIN LATERAL jsonb_array_elements(COALESCE(s.value->'profiles', '[]'::jsonb)) pr
          CROSS JOIN LATERAL jsonb_array_elements_text(COALESCE(pr->'modeCodes', '[]'::jsonb)) mc
          JOIN payment_mode pm ON pm.company_id = @CompanyId AND upper(pm.code) = upper(mc) AND NOT pm.is_deleted
          WHERE COALESCE(pr->>'clearing', 'CLEARING') = 'CLEARING'
        )
        SELECT m.code AS ModeCode, a.code AS ClearingAccountCode,
               COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN doc d ON d.id = g.doc_id
                          WHERE g.company_id = @CompanyId AND g.account_id = m.account_id AND NOT g.is_deleted AND d.doc_date >= m.cutover), 0) AS GlBalance,
               COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN doc d ON d.id = g.doc_id
                          WHERE g.company_id = @CompanyId AND g.account_id = m.account_id AND NOT g.is_deleted AND d.doc_date < m.cutover), 0) AS LegacyBalance,
               COALESCE((SELECT SUM(CASE WHEN d.doc_type = 'SR' THEN -dp.amount * d.fx_rate ELSE dp.amount * d.fx_rate END)
                          FROM doc_payment dp JOIN doc d ON d.id = dp.doc_id
                          WHERE d.company_id = @CompanyId AND dp.mode_id = m.id AND NOT dp.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED')
                            AND d.doc_type IN ('SI','POS','RV','ADR','SR') AND d.doc_date >= m.cutover
                            AND NOT EXISTS (SELECT 1 FROM card_settlement_line l JOIN card_settlement cs ON cs.id = l.settlement_id
                                             WHERE l.doc_payment_id = dp.id AND l.is_live AND NOT l.is_deleted AND cs.status = 'POSTED')
                            AND NOT EXISTS (SELECT 1 FROM card_chargeback cb WHERE cb.doc_payment_id = dp.id AND cb.deduct_source = 'CLEARING'
                                             AND cb.status IN ('DEDUCTED','WON','LOST') AND NOT cb.is_deleted)), 0) AS Unsettled
        FROM modes m JOIN account a ON a.id = m.account_id
        ORDER BY m.code
        """;

    /// <summary>
    /// Lists the company's bank statement imports, newest first by updated_at, with counts of
    /// matched and suggested lines worked out per import. Returns "[]" when there are no imports.
    /// </summary>
    public static async Task<IResult> ListBankImportsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Any result from the entitlement gate is returned as-is, before any database work.
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only the settings half of the tuple is used. When the feature is disabled, the endpoint
        // answers NotEnabled instead of returning an empty list.
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        // importedByName falls back to the username when full_name is empty or null.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            """
                SELECT COALESCE(jsonb_agg(jsonb_build_object('id', i.id, 'format', i.format, 'fileName', i.file_name, 'statementRef', i.statement_ref, 'bankAccountCode', b.code, 'bankAccountName', b.name,
                  'fromDate', i.from_date, 'toDate', i.to_date, 'opening', i.opening_balance, 'closing', i.closing_balance, 'lines', i.line_count, 'status', i.status,
                  'matched', (SELECT count(*) FROM bank_statement_line l WHERE l.import_id = i.id AND l.match_status IN ('MATCHED_AUTO','MATCHED_MANUAL') AND NOT l.is_deleted),
                  'suggested', (SELECT count(*) FROM bank_statement_line l WHERE l.import_id = i.id AND l.match_status = 'SUGGESTED' AND NOT l.is_deleted),
                  'importedAt', i.updated_at,
                  'importedByName', (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM app_user u WHERE u.id = i.updated_by)) ORDER BY i.updated_at DESC), '[]'::jsonb)::text
                FROM bank_statement_import i JOIN bank_account b ON b.id = i.bank_account_id
                WHERE i.company_id = @C AND NOT i.is_deleted
                """, new { C = companyId }, cancellationToken: ct));
        return Json(json);
    }

    /// <summary>
    /// Builds one import as JSON, with its lines and the settlements each line suggests or matches.
    /// Returns null when the id does not exist, belongs to another company or is deleted. The proof
    /// block is null unless both closing_balance and to_date are set. Its difference is closing -
    /// (GL balance - uncleared debits + uncleared credits), where cleared means having a live recon
    /// entry dated on or before to_date. Example: closing 1000, GL balance 1200, uncleared receipts
    /// 300 and uncleared payments 100 give 1200 - 300 + 100 = 1000, so the difference is 0.
    /// </summary>
    private static async Task<string?> BankImportJsonAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                """
                    SELECT jsonb_build_object('id', i.id, 'format', i.format, 'fileName', i.file_name, 'statementRef', i.statement_ref, 'currency', i.currency,
                      'bankAccountId', i.bank_account_id, 'bankAccountCode', b.code, 'bankAccountName', b.name, 'fromDate', i.from_date, 'toDate', i.to_date,
                      'opening', i.opening_balance, 'closing', i.closing_balance, 'status', i.status, 'notes', i.notes,
                      'lines', (SELECT COALESCE(jsonb_agg(jsonb_build_object('id', l.id, 'lineNo', l.line_no, 'valueDate', l.value_date, 'bookingDate', l.booking_date, 'amount', l.amount,
                          'reference', l.reference, 'description', l.description, 'balance', l.balance, 'matchStatus', l.match_status, 'matchRule', l.match_rule,
                          'suggested', (SELECT COALESCE(jsonb_agg(jsonb_build_object('id', cs.id, 'settlementNo', cs.settlement_no, 'net', cs.net_amount, 'date', COALESCE(cs.value_date, cs.statement_date))), '[]'::jsonb)
                                         FROM card_settlement cs WHERE cs.id = ANY(COALESCE(l.suggested_settlement_ids, ARRAY[]::uuid[]))),
                          'matched', (SELECT COALESCE(jsonb_agg(jsonb_build_object('id', cs.id, 'settlementNo', cs.settlement_no, 'net', cs.net_amount, 'date', COALESCE(cs.value_date, cs.statement_date))), '[]'::jsonb)
                                       FROM card_settlement cs WHERE cs.id = ANY(COALESCE(l.matched_settlement_ids, ARRAY[]::uuid[])))) ORDER BY l.line_no), '[]'::jsonb)
                        FROM bank_statement_line l WHERE l.import_id = i.id AND NOT l.is_deleted),
                      'proof', CASE WHEN i.closing_balance IS NULL OR i.to_date IS NULL THEN NULL ELSE (
                        SELECT jsonb_build_object('statementClosing', i.closing_balance, 'glBalance', gl.bal, 'unclearedReceipts', gl.rec, 'unclearedPayments', gl.pay,
                               'difference', i.closing_balance - (gl.bal - gl.rec + gl.pay))
                        FROM (
                          SELECT COALESCE(sum(g.debit - g.credit), 0) AS bal,
                                 COALESCE(sum(g.debit) FILTER (WHERE r.id IS NULL), 0) AS rec,
                                 COALESCE(sum(g.credit) FILTER (WHERE r.id IS NULL), 0) AS pay
                          FROM gl_entry g JOIN doc d ON d.id = g.doc_id
                          LEFT JOIN bank_recon_entry r ON r.gl_entry_id = g.id AND NOT r.is_deleted AND r.statement_date <= i.to_date
                          WHERE g.company_id = i.company_id AND g.account_id = b.gl_account_id AND NOT g.is_deleted AND d.doc_date <= i.to_date) gl) END
                    )::text
                    FROM bank_statement_import i JOIN bank_account b ON b.id = i.bank_account_id
                    WHERE i.id = @Id AND i.company_id = @C AND NOT i.is_deleted
                    """, new { Id = id, C = companyId }, cancellationToken: ct));

    /// <summary>
    /// Unlike the list endpoint, this handler checks only the entitlement gate before querying and
    /// does not read the settings.
    /// </summary>
    public static async Task<IResult> GetBankImportAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var json = await BankImportJsonAsync(conn, companyId, id, ct);
        // A null JSON result covers the unknown, foreign and deleted cases alike, and each maps to
        // NotFound.
        return json is null ? ApiErrors.NotFound($"Bank statement import {id} not found.") : Json(json);
    }

    /// <summary>
    /// Runs on the caller's transaction, so the recon rows it writes commit or roll back with the
    /// caller's other work. It returns only the ids of recon entries written in this call; skipped
    /// settlements add nothing, so the result can be shorter than the input.
    /// </summary>
    private static async Task<List<Guid>> TickAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid bankAccountId, DateOnly statementDate,
        string? statementRef, string? notes, IEnumerable<Guid> settlementIds, CancellationToken ct)
    {
        var created = new List<Guid>();
        foreach (var settlementId in settlementIds)
        {
            // Finds the bank-side debit of the settlement's posted journal: the first non-reversal
            // debit on bank_gl_code by entry_no. Nothing is found when the settlement has no
            // journal, belongs to another company or lacks such a line.
            var glId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                    SELECT g.id FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN card_settlement cs ON cs.doc_id = g.doc_id
                    WHERE cs.id = @S AND cs.company_id = @C AND a.code = cs.bank_gl_code AND g.debit > 0 AND NOT g.is_reversal AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1
                    """, new { S = settlementId, C = companyId }, transaction: tx, cancellationToken: ct));
            // A settlement without a bank debit entry is skipped silently and causes no error.
            if (glId is null) continue;
            // Only live recon entries count here. A repeated settlement id in the input is
            // therefore skipped on its second pass, because the first pass just created its entry
            // in the same transaction.
            var alreadyTicked = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM bank_recon_entry WHERE gl_entry_id = @G AND NOT is_deleted)",
                new { G = glId }, transaction: tx, cancellationToken: ct));
            if (alreadyTicked) continue;
            // A soft-deleted recon row for the same GL entry passes the check above, then hits the
            // gl_entry_id conflict. The upsert revives it with the new bank account, date,
            // reference, notes and user, and its existing id is returned. The statement date goes
            // in as midnight DateTime and is cast back to date in SQL.
            var reconId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                    INSERT INTO bank_recon_entry (company_id, gl_entry_id, bank_account_id, statement_date, statement_ref, notes, updated_by, is_deleted)
                    VALUES (@C, @G, @B, @D::date, @Ref, @Notes, @U, false)
                    ON CONFLICT (gl_entry_id) DO UPDATE SET bank_account_id = EXCLUDED.bank_account_id, statement_date = EXCLUDED.statement_date, statement_ref = EXCLUDED.statement_ref,
                      notes = EXCLUDED.notes, updated_by = EXCLUDED.updated_by, is_deleted = false
                    RETURNING id
                    """, new { C = companyId, G = glId, B = bankAccountId, D = statementDate.ToDateTime(TimeOnly.MinValue), Ref = statementRef, Notes = notes, U = userId },
                    transaction: tx, cancellationToken: ct));
            // Both new and revived entries are reported, since either one was written in this
            // call.
            created.Add(reconId);
        }
        return created;
    }

    /// <summary>
    /// Returns a RECONCILIATION_LOCKED conflict when the tick date, or the statement date of any
    /// given recon entry, falls in a period that SystemJournal reports as locked. Returns null when
    /// none is locked, including when no ids and no date are given. It runs outside any
    /// transaction.
    /// </summary>
    private static async Task<IResult?> ReconLockedAsync(NpgsqlConnection conn, Guid companyId, Guid[]? reconIds, DateOnly? tickDate, CancellationToken ct)
    {
        var dates = new List<DateOnly>();
        // The proposed tick date is checked first, before the dates of existing entries.
        if (tickDate is { } d) dates.Add(d);
        if (reconIds is { Length: > 0 })
        {
            // Deleted recon entries and unknown ids add no dates, so they are never checked for
            // locks.
            var fromDb = await conn.QueryAsync<DateTime>(new CommandDefinition(
                "SELECT statement_date FROM bank_recon_entry WHERE id = ANY(@Ids) AND NOT is_deleted",
                new { Ids = reconIds }, cancellationToken: ct));
            // Statement dates come back as DateTime and only their date part is compared.
            dates.AddRange(fromDb.Select(DateOnly.FromDateTime));
        }
        // Distinct keeps the order in which dates first appear, so several entries on one date
        // cost a single lock lookup.
        foreach (var bd in dates.Distinct())
        {
            var locked = await SystemJournal.BooksLockMessageAsync(conn, companyId, bd, ct);
            // The first locked date found ends the loop, and its lock message is appended to the
            // fixed prefix.
            if (locked is not null) return ApiErrors.Conflict("RECONCILIATION_LOCKED", "This reconciliation is final. " + locked);
        }
        return null;
    }
}
