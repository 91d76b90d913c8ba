/*
 * Handles bank reconciliation over GL entries. It lists movements on bank-linked accounts with
 * their tick state and totals, ticks chosen entries against a statement, unticks them, and
 * provides a guard that document-editing code runs inside its own transaction. Listing and ticking
 * share the BankReconWhere filter, so the rows a user sees are the rows that can be ticked; the
 * list widens that filter by text replacement. Ticks live in bank_recon_entry, one row per
 * gl_entry_id: unticking soft-deletes the row and ticking again revives it through an upsert.
 * Every query is scoped to the caller's company id from RequestScope.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class AccountingTransactionsApi
{
    /// <summary>
    /// Read-only: returns the capped, newest-first rows plus a summary computed over every row that
    /// matches the filters.
    /// </summary>
    public static async Task<IResult> ListBankReconAsync(
        string? bankAccountCode, string? status, string? from, string? to, int? limit,
        bool? includeCash, string? accountCode, string? accountType,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;

        // A null result means the status was not recognised. Later steps test only for CLEARED and
        // UNCLEARED, so any other normalised value lists both states.
        var st = NormalizeReconStatus(status);
        if (st is null) return ApiErrors.Validation("status must be ALL, CLEARED or UNCLEARED.");

        // Dates stay strings and are cast with ::date in SQL. A parse failure returns its
        // ready-made error result directly.
        var (fromDate, fromErr) = ParseOptionalDate(from, "from");
        if (fromErr is not null) return fromErr;
        var (toDate, toErr) = ParseOptionalDate(to, "to");
        if (toErr is not null) return toErr;

        // Cash-type accounts are listed only when includeCash is set; otherwise the set stays Bank-only.
        // The account filter narrows by account code and by account type (Cash / Bank / PdcReceivable);
        // any other account type is ignored.
        var take = Math.Clamp(limit ?? 200, 1, 1000);
        // The same company id is bound into every statement below, including the bank existence
        // check, so rows from other companies never match.
        var companyId = await scope.CompanyIdAsync(ct);
        var bankCode = NormalizeCodeOrNull(bankAccountCode);
        var acctCode = NormalizeCodeOrNull(accountCode);
        // The match is exact and case-sensitive after trimming, so "cash" becomes null and adds no
        // type filter. Null is later sent as "" so the SQL test @AccountType = 'PdcReceivable'
        // evaluates to false rather than NULL.
        var acctType = accountType?.Trim() switch { "Cash" => "Cash", "Bank" => "Bank", "PdcReceivable" => "PdcReceivable", _ => null };

        await using var conn = await db.OpenConnectionAsync(ct);

        // Without this check, a mistyped bank code would quietly produce an empty list instead of
        // a validation error.
        if (bankCode is not null)
        {
            var bankOk = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
SELECT EXISTS (
  SELECT 1 FROM bank_account
  WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)
""", new { CompanyId = companyId, Code = bankCode }, cancellationToken: ct));
            if (!bankOk) return ApiErrors.Validation($"bankAccountCode '{bankCode}' was not found.");
        }

        // Each doc yields ONE payment row (the first linked bank_account) so the query stays one-row-per-GL-entry.
        // doc_payment amounts are in the tender's own currency; gl_entry amounts are in company base currency,
        // so the per-line tender match multiplies by the doc's fx_rate before comparing.
        var baseSql = new StringBuilder("""
WITH pay AS (
    SELECT doc_id,
           (array_agg(bank_account_id) FILTER (WHERE bank_account_id IS NOT NULL))[1] AS bank_account_id,
           string_agg(DISTINCT NULLIF(ref_no, ''), ', ') AS ref_no,
           string_agg(DISTINCT NULLIF(mode, ''), ', ') AS pay_mode
    FROM doc_payment
    WHERE NOT is_deleted
    GROUP BY doc_id
)
SELECT g.id AS GlEntryId,
       d.id AS DocId,
       d.doc_no AS DocNo,
       d.doc_type AS Type,
       to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       a.code AS AccountCode,
       a.name AS AccountName,
       COALESCE(bk.code, unlinked.code) AS BankAccountCode,
       p.code AS PartyCode,
       p.name AS PartyName,
       CASE WHEN line.modes IS NOT NULL THEN line.refs ELSE pay.ref_no END AS RefNo,
       g.narration AS Narration,
       g.debit AS Debit,
       g.credit AS Credit,
       g.debit - g.credit AS Amount,
       (br.id IS NOT NULL) AS IsCleared,
       to_char(br.statement_date, 'YYYY-MM-DD') AS StatementDate,
       br.statement_ref AS StatementRef,
       br.notes AS Notes,
       g.is_reversal AS IsReversal,
       d.status AS DocStatus,
       a.account_type AS AccountType,
       COALESCE(line.modes, pay.pay_mode) AS PaymentMode
FROM gl_entry g
JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
LEFT JOIN pay ON pay.doc_id = d.id
LEFT JOIN LATERAL (
    SELECT ba.id, ba.code
    FROM bank_account ba
    WHERE ba.company_id = g.company_id AND ba.gl_account_id = g.account_id AND NOT ba.is_deleted
    ORDER BY (ba.id = pay.bank_account_id) DESC NULLS LAST, ba.code
    LIMIT 1) bk ON true
LEFT JOIN bank_account unlinked ON unlinked.id = pay.bank_account_id AND unlinked.company_id = g.company_id
                               AND unlinked.gl_account_id IS NULL AND NOT unlinked.is_deleted
LEFT JOIN party p ON p.id = COALESCE(g.party_id, d.party_id) AND NOT p.is_deleted
-- Garage Pro (owner 2026-10-21, split tender): a split invoice posts one line per tender, so each line names ITS tender - the master
-- modes whose account this line is on, narrowed to the tender of the same amount when there is one (Card 60.00 and Payment link
-- 20.00 both land in Card clearing). Nothing matches (a legacy mode-only payment, a receipt) = the document's modes, as before.
LEFT JOIN LATERAL (
    WITH s AS (SELECT pm.code AS code, NULLIF(dpay.ref_no, '') AS ref_no,
                      (round(dpay.amount * d.fx_rate, 3) = round(abs(g.debit - g.credit), 3)) AS hit
               FROM doc_payment dpay JOIN payment_mode pm ON pm.id = dpay.mode_id
               WHERE dpay.doc_id = d.id AND NOT dpay.is_deleted AND pm.account_id = g.account_id)
    SELECT string_agg(DISTINCT code, ', ') AS modes, string_agg(DISTINCT ref_no, ', ') AS refs
    FROM s WHERE hit OR NOT EXISTS (SELECT 1 FROM s WHERE hit)
) line ON true
LEFT JOIN bank_recon_entry br ON br.gl_entry_id = g.id AND br.company_id = g.company_id AND NOT br.is_deleted

""");
        // Same movement set as ClearBankReconAsync, widened to Cash / PdcReceivable accounts when asked for.
        var baseline = BankReconWhere.Replace("(a.account_type = 'Bank' OR bk.id IS NOT NULL)",
            "(a.account_type = 'Bank' OR bk.id IS NOT NULL OR (@IncludeCash AND a.account_type = 'Cash') OR (@AccountType = 'PdcReceivable' AND a.account_type = 'PdcReceivable'))");
        // The WHERE clause is appended after the joins because it refers to the bk, unlinked and
        // br aliases. The Replace depends on the exact condition text inside BankReconWhere; if
        // that text changes, the list silently stays Bank-only.
        baseSql.Append(baseline);

        if (acctCode is not null) baseSql.Append("\n  AND a.code = @AccountCode");
        if (acctType is not null) baseSql.Append("\n  AND a.account_type = @AccountType");

        // This reuses the code validated above, so here it only decides which of the three links
        // must point at that bank.
        if (bankCode is not null)
        {
            // The bank filter matches the bank account stored on the recon tick as well as the inferred
            // account↔bank link and the payment's unlinked bank account.
            baseSql.Append("""

  AND EXISTS (
    SELECT 1
    FROM bank_account fb
    WHERE fb.company_id = @CompanyId AND fb.code = @BankAccountCode AND NOT fb.is_deleted
      AND (fb.id = bk.id OR fb.id = unlinked.id OR fb.id = br.bank_account_id))
""");
        }

        // A row counts as cleared when a non-deleted bank_recon_entry row exists for its GL entry.
        if (st == "CLEARED") baseSql.Append("\n  AND br.id IS NOT NULL");
        if (st == "UNCLEARED") baseSql.Append("\n  AND br.id IS NULL");
        // Both bounds are inclusive and apply to the document date, not the posting time.
        if (fromDate is not null) baseSql.Append("\n  AND d.doc_date >= @FromDate::date");
        if (toDate is not null) baseSql.Append("\n  AND d.doc_date <= @ToDate::date");
        // This is captured before ORDER BY and LIMIT, so the summary query has neither and needs
        // no @Limit parameter.
        var allSql = baseSql.ToString();
        // entry_no is the final tie-breaker, so lines of the same document keep a stable order
        // across calls.
        baseSql.Append("\nORDER BY d.doc_date DESC, g.posted_at DESC, d.doc_no DESC, g.entry_no\nLIMIT @Limit");

        // The take value is limit clamped to 1..1000 with a default of 200, so 0 becomes 1 and
        // 5000 becomes 1000. For each line, the line lateral picks the tenders whose payment mode
        // posts to this account and keeps those whose amount times fx_rate equals the line's
        // absolute net, rounded to 3 places. For example, Card 60.00 and Payment link 20.00 both
        // post to Card clearing, so the 60.00 line shows only Card. When no amount matches, all
        // tenders on the account are shown. When no tender is on the account, RefNo and
        // PaymentMode fall back to the document-level pay values.
        var rows = (await conn.QueryAsync<BankReconRowDto>(new CommandDefinition(baseSql.ToString(),
            new { CompanyId = companyId, BankAccountCode = bankCode, IncludeCash = includeCash == true, AccountCode = acctCode, AccountType = acctType ?? "", FromDate = fromDate, ToDate = toDate, Limit = take },
            cancellationToken: ct))).AsList();

        // The summary describes the WHOLE filtered set, not just the capped rows, so when the row list
        // reaches the cap the same filters are run again without a limit.
        var summaryScope = new { CompanyId = companyId, BankAccountCode = bankCode, IncludeCash = includeCash == true, AccountCode = acctCode, AccountType = acctType ?? "", FromDate = fromDate, ToDate = toDate };
        // With take 200, getting 150 rows means that is the whole set, so it is reused. Getting
        // 200 may hide more rows, so the unlimited query runs. A set of exactly 200 causes a
        // harmless second query.
        var allRows = rows.Count >= take
            ? (await conn.QueryAsync<BankReconRowDto>(new CommandDefinition(allSql, summaryScope, cancellationToken: ct))).AsList()
            : rows;

        // Amount is Debit minus Credit on each row, so each total amount equals its debit total
        // minus its credit total. The cleared and uncleared figures add up to the overall ones.
        // Count can exceed the number of rows returned.
        var summary = new BankReconSummaryDto(
            allRows.Sum(r => r.Debit),
            allRows.Sum(r => r.Credit),
            allRows.Sum(r => r.Amount),
            allRows.Where(r => r.IsCleared).Sum(r => r.Debit),
            allRows.Where(r => r.IsCleared).Sum(r => r.Credit),
            allRows.Where(r => r.IsCleared).Sum(r => r.Amount),
            allRows.Where(r => !r.IsCleared).Sum(r => r.Debit),
            allRows.Where(r => !r.IsCleared).Sum(r => r.Credit),
            allRows.Where(r => !r.IsCleared).Sum(r => r.Amount),
            allRows.Count);

        return Results.Ok(new BankReconListDto(summary, rows));
    }

    /// <summary>
    /// All or nothing: either every distinct requested id is ticked, or the transaction is rolled
    /// back and nothing is written.
    /// </summary>
    public static async Task<IResult> ClearBankReconAsync(
        BankReconClearRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;
        if (req.GlEntryIds is null || req.GlEntryIds.Count == 0)
            return ApiErrors.Validation("glEntryIds is required.");

        // Deduplicating matters for the count check below. For example, [a, a, b] gives 2 ids, and
        // 2 written rows then count as success.
        var ids = req.GlEntryIds.Distinct().ToArray();
        var (statementDateRaw, dateErr) = ParseOptionalDate(req.StatementDate, "statementDate");
        if (dateErr is not null) return dateErr;
        // The default is the server's local date, written in invariant yyyy-MM-dd format so the
        // SQL ::date cast reads it reliably.
        var statementDate = statementDateRaw ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var bankCode = NormalizeCodeOrNull(req.BankAccountCode);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The pair check, the upsert and the count check share one transaction, so a rejection at
        // either check leaves nothing behind.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // When bank.BankAccountId is null, the candidate filter imposes no bank restriction and the tick
        // stores no bank account.
        var bank = await ResolveBankAccountAsync(conn, tx, companyId, bankCode, false, ct);
        if (bank.Error is not null) return bank.Error;

        // Pair rule: a cancelled doc and its reversal must be cleared together. Reject (no partial write)
        // when a selected line of a cancelled doc has another not-deleted, unticked line on the same
        // account that this tick does not cover.
        var halfPairs = (await conn.QueryAsync<string>(new CommandDefinition("""
SELECT DISTINCT d.doc_no
FROM gl_entry g
JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id
WHERE g.company_id = @CompanyId AND g.id = ANY(@Ids) AND d.status = 'CANCELLED'
  AND EXISTS (
        SELECT 1 FROM gl_entry o
        WHERE o.doc_id = g.doc_id AND o.account_id = g.account_id AND NOT o.is_deleted
          AND o.id <> ALL(@Ids)
          AND NOT EXISTS (SELECT 1 FROM bank_recon_entry r WHERE r.gl_entry_id = o.id AND NOT r.is_deleted))
ORDER BY d.doc_no
""", new { CompanyId = companyId, Ids = ids }, transaction: tx, cancellationToken: ct))).AsList();
        // Example: a cancelled document has a 100.00 debit line and a 100.00 credit reversal on
        // the same bank account. Selecting only the debit fails here and names the document.
        // Selecting both passes, and so does selecting one when the other is already ticked.
        if (halfPairs.Count > 0)
        {
            await tx.RollbackAsync(ct);
            return ApiErrors.Validation(string.Join(", ", halfPairs) +
                " was cancelled: tick its bank row and its reversal row together (they cancel each other out).");
        }

        // The pay CTE and the bk and unlinked joins repeat the list query, so BankReconWhere sees
        // the same aliases. The upsert depends on gl_entry_id being unique in bank_recon_entry; a
        // previously unticked row is revived with the new statement details.
        var sql = """
WITH pay AS (
    SELECT doc_id,
           (array_agg(bank_account_id) FILTER (WHERE bank_account_id IS NOT NULL))[1] AS bank_account_id,
           string_agg(DISTINCT NULLIF(ref_no, ''), ', ') AS ref_no,
           string_agg(DISTINCT NULLIF(mode, ''), ', ') AS pay_mode
    FROM doc_payment
    WHERE NOT is_deleted
    GROUP BY doc_id
),
candidates AS (
    SELECT g.id
FROM gl_entry g
JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
LEFT JOIN pay ON pay.doc_id = d.id
LEFT JOIN LATERAL (
    SELECT ba.id, ba.code
    FROM bank_account ba
    WHERE ba.company_id = g.company_id AND ba.gl_account_id = g.account_id AND NOT ba.is_deleted
    ORDER BY (ba.id = pay.bank_account_id) DESC NULLS LAST, ba.code
    LIMIT 1) bk ON true
LEFT JOIN bank_account unlinked ON unlinked.id = pay.bank_account_id AND unlinked.company_id = g.company_id
                               AND unlinked.gl_account_id IS NULL AND NOT unlinked.is_deleted
""" + "\n" + BankReconWhere + """

      AND g.id = ANY(@Ids)
      AND (@BankAccountId IS NULL OR @BankAccountId = bk.id OR @BankAccountId = unlinked.id)
)
INSERT INTO bank_recon_entry
  (company_id, gl_entry_id, bank_account_id, statement_date, statement_ref, notes, updated_by, is_deleted)
SELECT @CompanyId, id, @BankAccountId, @StatementDate::date, @StatementRef, @Notes, @UserId, false
FROM candidates
ON CONFLICT (gl_entry_id) DO UPDATE
SET bank_account_id = EXCLUDED.bank_account_id,
    statement_date = EXCLUDED.statement_date,
    statement_ref = EXCLUDED.statement_ref,
    notes = EXCLUDED.notes,
    updated_by = EXCLUDED.updated_by,
    is_deleted = false
""";

        // count is the number of rows inserted or updated, one per candidate id that passed the
        // filters.
        var count = await conn.ExecuteAsync(new CommandDefinition(sql,
            new
            {
                CompanyId = companyId,
                Ids = ids,
                BankAccountId = bank.BankAccountId,
                StatementDate = statementDate,
                StatementRef = NullIfBlank(req.StatementRef),
                Notes = NullIfBlank(req.Notes),
                UserId = userId
            }, transaction: tx, cancellationToken: ct));

        // Any id that is absent, belongs to another company, is not a listed bank movement or
        // points at a different bank drops out of candidates. For example, 3 ids with one on a
        // sales account give count 2, so the whole request is rolled back.
        if (count != ids.Length)
        {
            await tx.RollbackAsync(ct);
            return ApiErrors.Validation("one or more glEntryIds are not unreconciled bank movements for this company/filter.");
        }

        await tx.CommitAsync(ct);
        return Results.Ok(new BankReconActionResult(count));
    }

    /// <summary>
    /// Runs as a single statement without a transaction. Ids that are not ticked or belong to
    /// another company are skipped, and the returned count reports only the rows actually unticked.
    /// </summary>
    public static async Task<IResult> UnreconcileBankAsync(
        BankReconClearRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;
        if (req.GlEntryIds is null || req.GlEntryIds.Count == 0)
            return ApiErrors.Validation("glEntryIds is required.");

        // Duplicates are removed for consistency with the tick endpoint; ANY(@Ids) would match
        // each row once anyway.
        var ids = req.GlEntryIds.Distinct().ToArray();
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var count = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE bank_recon_entry
SET is_deleted = true, updated_by = @UserId
WHERE company_id = @CompanyId AND gl_entry_id = ANY(@Ids) AND NOT is_deleted
""", new { CompanyId = companyId, Ids = ids, UserId = userId }, cancellationToken: ct));

        return Results.Ok(new BankReconActionResult(count));
    }

    /// <summary>
    /// Guard for edits of a single document: when any of its GL lines with a non-zero net per account is
    /// ticked in Bank Reconciliation, returns a conflict asking to unreconcile it first; otherwise null.
    /// </summary>
    internal static async Task<IResult?> RejectIfBankReconciledAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string action, CancellationToken ct)
    {
        // Only ticked, non-deleted lines are summed for each account. A cancelled line and its
        // reversal that are both ticked net to zero and do not block the edit, while ticking just
        // one leaves a non-zero sum that does. The latest statement date is reported in DD/MM/YYYY
        // format.
        var ticked = (await conn.QueryAsync<(string DocNo, string Account, string? Statement)>(new CommandDefinition("""
SELECT d.doc_no, a.code, to_char(MAX(r.statement_date), 'DD/MM/YYYY')
FROM bank_recon_entry r
JOIN gl_entry g ON g.id = r.gl_entry_id AND NOT g.is_deleted
JOIN account a ON a.id = g.account_id
JOIN doc d ON d.id = g.doc_id
WHERE r.company_id = @CompanyId AND NOT r.is_deleted AND g.doc_id = @DocId
GROUP BY d.doc_no, a.code
HAVING SUM(g.debit - g.credit) <> 0
ORDER BY a.code
""", new { CompanyId = companyId, DocId = docId }, transaction: tx, cancellationToken: ct))).AsList();
        // Null tells the caller to go ahead with its change inside the same transaction.
        if (ticked.Count == 0) return null;
        // Only the first blocking account, the lowest code, is named, even when several are
        // ticked.
        var (docNo, account, statement) = ticked[0];
        // When no statement date is available, the statement part is left out of the message.
        var stmt = statement is null ? "" : $" (statement {statement})";
        // The action string is inserted as a verb into the message, so callers pass something like
        // "edit" or "cancel".
        return ApiErrors.Conflict("BANK_RECONCILED",
            $"{docNo} is ticked in Bank Reconciliation on account {account}{stmt}. Unreconcile it in Bank Reconciliation first, then {action} it.");
    }
}
