/*
 * Serves the books-health screen. One endpoint lists a fixed catalogue of diagnostic checks, and
 * another runs a single check by its key. Each check is a PostgreSQL query over the ledger, stock,
 * VAT, card and commission tables that returns the offending rows with an amount column. RunAsync
 * wraps that query so one round trip yields the row count, the sum of absolute amounts and the
 * largest rows as JSON. Both endpoints pass the BooksHealth feature gate first. Running also
 * withholds cost-reading checks, then binds the company and visible branch codes as parameters
 * shared by every query. Timeouts and database failures come back as an ERROR result for that one
 * check, not as a failed request.
 */
using System.Diagnostics;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// The accounts-health checks: a fixed catalogue of questions asked
/// of the books, each answered with a count, a total and the offending rows.
/// Every check is scoped to the caller's company in code, per-query timed out,
/// and withheld cut-down for a caller without cost visibility.
///
/// These are diagnostics, not statements: a check can lawfully find rows on a
/// healthy ERP (a draft quotation carries no ledger entry), so the screen
/// states what each check reads instead of turning a count into an alarm.
/// </summary>
internal static class BooksIntegrityApi
{
    /// <summary>
    /// Caps only the rows sent back, not the count or the total. For example, 250 findings give
    /// count 250, an amount summed over all 250, the 100 largest rows, and truncated set to true.
    /// </summary>
    private const int RowLimit = 100;
    /// <summary>
    /// Passed to Dapper as the per-command timeout for the wrapped query. The timeout message shown
    /// to the user quotes the same number, so changing it here changes both.
    /// </summary>
    private const int TimeoutSeconds = 45;
    private const string BranchOnDoc =
        "(@BranchCodes::text[] IS NULL OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))";

    /// <summary>
    /// One catalogue entry. Key is matched case-insensitively by RunAsync. Severity and Explain are
    /// passed through for the screen to show, and Sql is the query to wrap. NeedsCost makes
    /// RunAsync skip the check for a user who may not see cost. Money tells the screen whether
    /// amount is a sum of money. The checks whose amount is a count of documents or a quantity pass
    /// false for it.
    /// </summary>
    private sealed record Check(string Key, string Title, string Severity, string Explain, string Sql,
                                bool NeedsCost = false, bool Money = true);

    /// <summary>
    /// List returns the checks in the order they appear here. Every query must expose a column
    /// named amount, because the wrapper counts, sums and sorts on it. All other columns pass
    /// through to the JSON unchanged, so quoted aliases such as "docNo" are the keys the screen
    /// reads. Each query drops differences below its own tolerance in SQL, so a check with nothing
    /// material returns no rows and passes. PostgreSQL folds unquoted aliases to lower case, which
    /// is why the card-clearing query reads t.modecode for ModeCode.
    /// </summary>
    private static readonly Check[] Checks =
    {
        new("unbalanced", "Documents where debit does not equal credit", "critical",
            "A document whose ledger entries do not net to zero leaves the trial balance out. Posting refuses to write one, so any row here points at a data fault outside the normal screens.",
            $"""
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_type AS "docType", d.doc_date::text AS "date", d.status AS "status",
                   t.dr AS "debit", t.cr AS "credit", (t.dr - t.cr) AS amount
            FROM (SELECT g.doc_id, SUM(g.debit) AS dr, SUM(g.credit) AS cr
                  FROM gl_entry g WHERE g.company_id = @CompanyId AND NOT g.is_deleted
                  GROUP BY g.doc_id HAVING ABS(SUM(g.debit) - SUM(g.credit)) > 0.004) t
            JOIN doc d ON d.id = t.doc_id
            WHERE {BranchOnDoc}
            """),

        new("trialBalance", "Trial balance difference", "critical",
            "Total debits must equal total credits across the whole ledger. Any difference means the books do not balance, whichever report you read.",
            $"""
            SELECT 'All ledger entries' AS "scope", SUM(g.debit) AS "debit", SUM(g.credit) AS "credit",
                   (SUM(g.debit) - SUM(g.credit)) AS amount
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}
            HAVING ABS(SUM(g.debit) - SUM(g.credit)) > 0.004
            """),

        new("glOrphans", "Ledger entries whose account or document is deleted", "critical",
            "Entries pointing at a deleted account, a deleted document, or a group header. Reports that join to the account or the document silently drop them, so the money exists in the table but not in the statements.",
            $"""
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_type AS "docType", a.code AS "accountCode", a.name AS "accountName",
                   CASE WHEN d.is_deleted THEN 'Document is deleted'
                        WHEN a.is_deleted THEN 'Account is deleted'
                        ELSE 'Posted to a group account' END AS "problem",
                   g.debit AS "debit", g.credit AS "credit", (g.debit - g.credit) AS amount
            FROM gl_entry g
            JOIN doc d ON d.id = g.doc_id
            JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              AND (d.is_deleted OR a.is_deleted OR a.is_group) AND {BranchOnDoc}
            """),

        new("orphanPostings", "Postings on documents that are not posted", "critical",
            "Ledger rows left on a draft document, or a cancelled document whose reversal does not cancel the original (per account, item or tax direction). They still count in reports while the document says it does not exist.",
            $"""
            WITH x AS (
                SELECT g.doc_id, 'General ledger' AS ledger, a.code AS detail, COUNT(*) AS n,
                       SUM(g.debit - g.credit) AS net, SUM(g.debit + g.credit) AS gross
                FROM gl_entry g JOIN account a ON a.id = g.account_id
                WHERE g.company_id = @CompanyId AND NOT g.is_deleted GROUP BY g.doc_id, a.code
                UNION ALL
                SELECT s.doc_id, 'Stock ledger', i.code, COUNT(*), SUM(s.qty_in - s.qty_out), SUM(ABS(s.value_delta))
                FROM stock_ledger s JOIN item i ON i.id = s.item_id
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted GROUP BY s.doc_id, i.code, s.warehouse_id
                UNION ALL
                SELECT v.doc_id, 'VAT ledger', v.direction, COUNT(*), SUM(v.vat), SUM(ABS(v.vat))
                FROM vat_entry v WHERE v.company_id = @CompanyId AND NOT v.is_deleted GROUP BY v.doc_id, v.direction
            )
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_type AS "docType", d.status AS "status",
                   x.ledger AS "ledger", x.detail AS "detail", x.n AS "rows", x.net AS "net", x.gross AS amount
            FROM x JOIN doc d ON d.id = x.doc_id
            WHERE (d.status = 'DRAFT' OR (d.status = 'CANCELLED' AND ABS(x.net) > 0.004)) AND {BranchOnDoc}
            """),

        new("docTotals", "Document totals that disagree with their lines", "warning",
            "The stored total must equal taxable + VAT + rounding, and the header VAT must equal the VAT on the lines. A difference means the document was edited outside the posting screens or a total was written by an old build.",
            $"""
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_type AS "docType", d.doc_date::text AS "date",
                   'Total is not taxable + VAT + rounding' AS "problem",
                   d.grand_total AS "stored", (d.taxable + d.vat_total + d.rounding) AS "expected",
                   (d.grand_total - (d.taxable + d.vat_total + d.rounding)) AS amount
            FROM doc d
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_type IN ('SQ','SO','DN','PFI','SI','SR','PO','GRN','PI','PR','POS')
              AND EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted)
              AND ABS(d.grand_total - (d.taxable + d.vat_total + d.rounding)) > 0.01 AND {BranchOnDoc}
            UNION ALL
            SELECT d.id, d.doc_no, d.doc_type, d.doc_date::text,
                   'Header VAT differs from the VAT on the lines', d.vat_total, lv.vat, (d.vat_total - lv.vat)
            FROM doc d
            CROSS JOIN LATERAL (SELECT COALESCE(SUM(l.vat_amt), 0) AS vat FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted) lv
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_type IN ('SQ','SO','DN','PFI','SI','SR','PO','GRN','PI','PR','POS')
              AND EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted)
              AND ABS(d.vat_total - lv.vat) > 0.01 AND {BranchOnDoc}
            """),

        new("partyVsControl", "Party sub-ledger against the control account", "critical",
            "Receivables and payables sit in one control account; every entry on it must carry a party so the party list can add up to it. Entries with no party make the party balances disagree with the Balance Sheet.",
            $"""
            SELECT t.side AS "side", t.control AS "controlAccount", t.tagged AS "partyBalances",
                   (t.control - t.tagged) AS "withoutParty", (t.control - t.tagged) AS amount
            FROM (
                SELECT CASE WHEN a.account_type = 'Receivable' THEN 'Receivables (AR)' ELSE 'Payables (AP)' END AS side,
                       SUM(g.debit - g.credit) AS control,
                       SUM(CASE WHEN g.party_id IS NOT NULL THEN g.debit - g.credit ELSE 0 END) AS tagged
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId AND a.account_type IN ('Receivable', 'Payable')
                  AND NOT g.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND {BranchOnDoc}
                GROUP BY CASE WHEN a.account_type = 'Receivable' THEN 'Receivables (AR)' ELSE 'Payables (AP)' END
            ) t
            WHERE ABS(t.control - t.tagged) > 0.004
            """),

        new("partyVsOpenItems", "Party balances not tied to a bill", "info",
            "Each party's balance on the control account against what its open bills add up to. A difference is money that is on the books but was never set against a bill: an opening balance, a journal, a credit note or a receipt on account. (A purchase invoice, an asset purchase and an expense booked on credit count as bills.) It is not an error - it is the list to clear when you reconcile.",
            $"""
            WITH {PartyLedgerSql.OpenItemsCte(true, "oi_ar")},
            {PartyLedgerSql.OpenItemsCte(false, "oi_ap")},
            -- bills = invoices AND opening bills (an opening bill is the invoice it stands for), net of what was set against them.
            -- On the payable side a supplier's bill also arrives as an asset purchase (AP) or an expense booked on credit (EXP): both are
            -- the supplier's own bill and sit open until paid, so they are bills here (tour A-11b listed 26,985.00 + 672.00 of them).
            bills AS (
                SELECT oi.party_id, 'SI' AS doc_type, SUM(oi.balance) AS open_items
                FROM oi_ar oi JOIN doc d ON d.id = oi.item_id WHERE {PartyLedgerSql.IsBill(true, "d")} AND {BranchOnDoc} GROUP BY oi.party_id
                UNION ALL
                SELECT oi.party_id, 'PI', SUM(oi.balance)
                FROM oi_ap oi JOIN doc d ON d.id = oi.item_id WHERE ({PartyLedgerSql.IsBill(false, "d")} OR d.doc_type IN ('AP', 'EXP')) AND {BranchOnDoc} GROUP BY oi.party_id
            ),
            ctl AS (
                SELECT g.party_id,
                       CASE WHEN a.account_type = 'Receivable' THEN 'SI' ELSE 'PI' END AS doc_type,
                       SUM(CASE WHEN a.account_type = 'Receivable' THEN g.debit - g.credit ELSE g.credit - g.debit END) AS balance
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId AND a.account_type IN ('Receivable', 'Payable') AND g.party_id IS NOT NULL
                  AND NOT g.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND {BranchOnDoc}
                GROUP BY g.party_id, CASE WHEN a.account_type = 'Receivable' THEN 'SI' ELSE 'PI' END
            )
            SELECT p.code AS "partyCode", p.name AS "partyName",
                   CASE WHEN c.doc_type = 'SI' THEN 'Receivable' ELSE 'Payable' END AS "side",
                   c.balance AS "controlBalance", COALESCE(b.open_items, 0) AS "openBills",
                   (c.balance - COALESCE(b.open_items, 0)) AS "notTiedToBill",
                   (c.balance - COALESCE(b.open_items, 0)) AS amount
            FROM ctl c
            LEFT JOIN bills b ON b.party_id = c.party_id AND b.doc_type = c.doc_type
            JOIN party p ON p.id = c.party_id
            WHERE ABS(c.balance - COALESCE(b.open_items, 0)) > 0.005
            """),

        new("overAllocated", "Bills settled for more than they were worth", "warning",
            "A bill that has more receipts or payments set against it than its own amount. The party balance is wrong until the extra is moved to another bill or refunded. (A credit note or a return is not counted here: goods sent back after the bill was paid leave the party a credit, which the over-received / over-paid reports list.)",
            $"""
            WITH inv AS (
                SELECT d.id, d.doc_no, d.doc_type, d.doc_date, d.party_id,
                       COALESCE((SELECT SUM(CASE WHEN d.doc_type = 'SI' THEN og.debit - og.credit ELSE og.credit - og.debit END)
                                 FROM gl_entry og JOIN account oa ON oa.id = og.account_id
                                 WHERE og.doc_id = d.id AND NOT og.is_deleted
                                   AND oa.account_type = CASE WHEN d.doc_type = 'SI' THEN 'Receivable' ELSE 'Payable' END), 0) AS own,
                       COALESCE((SELECT SUM(CASE WHEN d.doc_type = 'SI' THEN g.credit - g.debit ELSE g.debit - g.credit END)
                                 FROM gl_entry g JOIN account a ON a.id = g.account_id
                                 JOIN doc sd ON sd.id = g.doc_id
                                 WHERE g.against_doc_id = d.id AND NOT g.is_deleted AND sd.doc_type NOT IN ('SR', 'PR')
                                   AND a.account_type = CASE WHEN d.doc_type = 'SI' THEN 'Receivable' ELSE 'Payable' END), 0) AS settled
                FROM doc d
                WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI', 'PI') AND d.party_id IS NOT NULL
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted AND {BranchOnDoc}
            )
            SELECT i.id AS "docId", i.doc_no AS "docNo", i.doc_type AS "docType", i.doc_date::text AS "date",
                   p.code AS "partyCode", p.name AS "partyName",
                   i.own AS "billAmount", i.settled AS "settled", (i.settled - i.own) AS amount
            FROM inv i JOIN party p ON p.id = i.party_id
            WHERE i.own - i.settled < -0.005
            """),

        new("openingBalances", "Opening balances missing or one-sided", "critical",
            "An opening-balance document that is posted but has no ledger entries, opening stock whose value is not in the Inventory account, or an Opening Balance account that still holds a balance AFTER the financial opening was posted (one side of the opening was never posted). While only opening stock is posted, that balance is expected and is shown as information instead.",
            $"""
            WITH claim AS (
                SELECT k.doc_id, k.endpoint
                FROM doc_submit_idempotency k
                WHERE k.company_id = @CompanyId AND NOT k.is_deleted AND k.status = 'POSTED'
                  AND (k.endpoint LIKE '%/opening-balances/financial' OR k.endpoint LIKE '%/opening-balances/stock')
            )
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_date::text AS "date",
                   'Opening document is posted but has no ledger entries' AS "problem",
                   0::numeric AS "stockValue", 0::numeric AS "ledgerValue", d.grand_total AS amount
            FROM claim c JOIN doc d ON d.id = c.doc_id
            WHERE d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted AND {BranchOnDoc}
              AND NOT EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_deleted)
            UNION ALL
            SELECT d.id, d.doc_no, d.doc_date::text, 'Opening stock value is not in the Inventory account',
                   sv.v, COALESCE(gv.v, 0), (sv.v - COALESCE(gv.v, 0))
            FROM claim c
            JOIN doc d ON d.id = c.doc_id AND c.endpoint LIKE '%/opening-balances/stock'
            CROSS JOIN LATERAL (SELECT COALESCE(SUM(s.value_delta), 0) AS v FROM stock_ledger s WHERE s.doc_id = d.id AND NOT s.is_deleted) sv
            LEFT JOIN LATERAL (SELECT SUM(g.debit - g.credit) AS v FROM gl_entry g JOIN account a ON a.id = g.account_id
                               WHERE g.doc_id = d.id AND NOT g.is_deleted AND a.account_type = 'Inventory') gv ON TRUE
            WHERE d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted AND {BranchOnDoc}
              AND ABS(sv.v - COALESCE(gv.v, 0)) > 0.01
            UNION ALL
            SELECT NULL::uuid, a.code, NULL::text, 'Opening Balance account (' || a.name || ') still holds a balance after the financial opening was posted',
                   0, 0, SUM(g.debit - g.credit)
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND a.account_type = 'OpeningBalance' AND NOT g.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}
              AND EXISTS (SELECT 1 FROM doc_submit_idempotency k JOIN doc fd ON fd.id = k.doc_id
                          WHERE k.company_id = @CompanyId AND NOT k.is_deleted AND k.status = 'POSTED'
                            AND (k.endpoint LIKE '%/opening-balances/financial' OR k.endpoint LIKE '%/opening-balances/bill')
                            AND fd.status IN ('SUBMITTED', 'AMENDED') AND NOT fd.is_deleted)
            GROUP BY a.code, a.name
            HAVING ABS(SUM(g.debit - g.credit)) > 0.004
            """, false, true),

        new("openingEquityPending", "Opening stock waiting for the financial opening balances", "info",
            "Opening stock is posted against the Opening Balance account (3900, the opening-balance equity): inventory on one side, this account on the other. It reaches zero when the opening balances of your accounts, customers and suppliers are posted (Accounting > Opening balances), because those entries carry the other half. Until then the balance here is the value of your opening stock - nothing is wrong. If you never enter other opening balances, move it to Owner's Capital with a journal.",
            $"""
            SELECT a.code AS "accountCode", a.name AS "accountName",
                   'Opening stock posted; the financial opening balances are not posted yet' AS "problem",
                   SUM(g.debit - g.credit) AS "balance", SUM(g.debit - g.credit) AS amount
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND a.account_type = 'OpeningBalance' AND NOT g.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}
              AND NOT EXISTS (SELECT 1 FROM doc_submit_idempotency k JOIN doc fd ON fd.id = k.doc_id
                              WHERE k.company_id = @CompanyId AND NOT k.is_deleted AND k.status = 'POSTED'
                                AND (k.endpoint LIKE '%/opening-balances/financial' OR k.endpoint LIKE '%/opening-balances/bill')
                                AND fd.status IN ('SUBMITTED', 'AMENDED') AND NOT fd.is_deleted)
            GROUP BY a.code, a.name
            HAVING ABS(SUM(g.debit - g.credit)) > 0.004
            """, false, true),

        new("duplicateNumbers", "The same document number used twice", "critical",
            "Two live documents of one type sharing a number once case and spaces are ignored. A tax invoice number must be unique and gapless; the database blocks exact duplicates, so this catches the look-alikes.",
            $"""
            SELECT d.doc_type AS "docType", UPPER(BTRIM(d.doc_no)) AS "docNo", COUNT(*) AS "documents",
                   MIN(d.doc_date)::text AS "firstDate", (array_agg(d.id ORDER BY d.doc_date))[1] AS "docId", COUNT(*) AS amount
            FROM doc d
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED') AND {BranchOnDoc}
            GROUP BY d.doc_type, UPPER(BTRIM(d.doc_no))
            HAVING COUNT(*) > 1
            """, false, false),

        new("orphanStock", "Stock movements whose document or item no longer exists", "critical",
            "Stock-ledger rows pointing at a deleted document or a deleted item. Stock reports that join to the document or the item silently drop them, so the quantity exists in the table but not in the stock report.",
            $"""
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_type AS "docType", i.code AS "itemCode", i.name AS "itemName",
                   CASE WHEN d.is_deleted THEN 'Document is deleted' ELSE 'Item is deleted' END AS "problem",
                   (s.qty_in - s.qty_out) AS "quantity", s.value_delta AS amount
            FROM stock_ledger s
            JOIN doc d ON d.id = s.doc_id
            JOIN item i ON i.id = s.item_id
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND (d.is_deleted OR i.is_deleted) AND {BranchOnDoc}
            """),

        new("missingTaxLedger", "VAT recorded with no VAT account to hold it", "critical",
            "VAT entries exist for a direction (output or input) but the chart of accounts has no VAT Output / VAT Input account. The VAT 201 return reads the VAT entries; the books would have nowhere to show the same figure.",
            $"""
            SELECT t.direction AS "direction", t.entries AS "vatEntries", t.vat AS "vat", t.vat AS amount
            FROM (
                SELECT v.direction, COUNT(*) AS entries, SUM(v.vat) AS vat
                FROM vat_entry v JOIN doc d ON d.id = v.doc_id
                WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}
                GROUP BY v.direction
            ) t
            WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND NOT a.is_group
                              AND a.account_type = CASE t.direction WHEN 'OUTPUT' THEN 'VatOutput' ELSE 'VatInput' END)
            """, false, true),

        new("openingStockNoLedger", "Opening stock with no ledger entry", "critical",
            "Inventory value with nothing behind it in the books: an opening-stock document has stock-ledger rows but no general-ledger entry, so the stock report and the balance sheet disagree.",
            $"""
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_type AS "docType", d.doc_date::text AS "date",
                   COUNT(*) AS "items", SUM(s.value_delta) AS amount
            FROM stock_ledger s JOIN doc d ON d.id = s.doc_id
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND (d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND {BranchOnDoc}
              AND NOT EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_deleted)
            GROUP BY d.id, d.doc_no, d.doc_type, d.doc_date
            HAVING ABS(SUM(s.value_delta)) > 0.004
            """),

        new("lockedPeriod", "Entries posted into a locked period", "warning",
            "Documents dated inside a locked period but posted after the lock was set: either the books lock date, or a closed fiscal year. Posting refuses this, so a row means the lock was bypassed or lifted and re-set around it.",
            $"""
            WITH lk AS (
                SELECT (value->>'booksLockedUpTo')::date AS lock_date, updated_at AS lock_set
                FROM app_setting
                WHERE company_id = @CompanyId AND key = 'posting.controls' AND NOT is_deleted
                  AND COALESCE(value->>'booksLockedUpTo', '') <> ''
            )
            SELECT d.id AS "docId", d.doc_no AS "docNo", d.doc_type AS "docType", d.doc_date::text AS "date",
                   'Books locked up to ' || lk.lock_date::text AS "lock", d.posted_at::text AS "postedAt", d.grand_total AS amount
            FROM doc d CROSS JOIN lk
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_date <= lk.lock_date AND d.posted_at > lk.lock_set + interval '1 minute' AND {BranchOnDoc}
            UNION ALL
            SELECT d.id, d.doc_no, d.doc_type, d.doc_date::text, 'Fiscal year ' || fy.name || ' is closed', d.posted_at::text, d.grand_total
            FROM doc d
            JOIN fiscal_year fy ON fy.company_id = d.company_id AND fy.is_closed AND NOT fy.is_deleted
                               AND d.doc_date BETWEEN fy.starts AND fy.ends
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.posted_at > fy.updated_at + interval '1 minute' AND {BranchOnDoc}
            """),

        new("negativeStock", "Items with negative stock", "warning",
            "More was issued than was ever received, so the quantity on hand is below zero. Usually a purchase or opening stock that was never entered. If you invoice before you buy, switch on Settings > Costing > Selling Before Buying: those sales are costed provisionally and corrected when the purchase is entered (see Sales Waiting For A Purchase).",
            $"""
            SELECT i.code AS "itemCode", i.name AS "itemName", w.code AS "warehouseCode",
                   SUM(s.qty_in - s.qty_out) AS "onHand", SUM(s.value_delta) AS amount
            FROM stock_ledger s
            JOIN item i ON i.id = s.item_id
            JOIN warehouse w ON w.id = s.warehouse_id
            JOIN doc d ON d.id = s.doc_id
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}
            GROUP BY i.code, i.name, w.code, s.item_id, s.warehouse_id
            HAVING SUM(s.qty_in - s.qty_out) < -0.0005
            """, true),

        new("costTrueUpOverSettled", "Cost true-ups matched to more than was sold", "critical",
            "A sale line was given its real cost for more units than it sold (for example the same sale was settled on two branches before they synced). Press \"Show how to fix it\": the older cost true-up is kept, the others are cancelled (nothing is edited; the cancel is a reversal) and the freed purchase quantity is matched again.",
            $"""
            SELECT d.id AS "docId", d.doc_no AS "docNo", i.code AS "itemCode", SUM(t.qty_delta) AS "openQty", SUM(t.qty_delta) AS amount
            FROM cost_trueup_ledger t
            JOIN doc d ON d.id = t.sale_doc_id
            JOIN item i ON i.id = t.item_id
            WHERE t.company_id = @CompanyId AND NOT t.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND {BranchOnDoc}
            GROUP BY d.id, d.doc_no, i.code, t.sale_doc_line_id
            HAVING SUM(t.qty_delta) < -0.0005
            """, false, false),

        new("stockVsGl", "Stock ledger value against the Inventory account", "critical",
            "What the stock ledger says the goods are worth must equal the Inventory accounts on the Balance Sheet. A difference means stock moved without its ledger entry, or the other way round, or an entry was posted at a rounded figure instead of the stock ledger's own. Any difference above half a fils is reported.",
            $"""
            SELECT 'Stock ledger vs Inventory accounts' AS "scope", sl.v AS "stockLedgerValue", gl.v AS "inventoryAccounts",
                   (sl.v - gl.v) AS amount
            FROM (SELECT COALESCE(SUM(s.value_delta), 0) AS v
                  FROM stock_ledger s JOIN doc d ON d.id = s.doc_id
                  WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}) sl,
                 (SELECT COALESCE(SUM(g.debit - g.credit), 0) AS v
                  FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                  WHERE g.company_id = @CompanyId AND a.account_type = 'Inventory' AND NOT g.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}) gl
            WHERE ABS(sl.v - gl.v) > 0.0005
            """, true),

        new("vatVsLedger", "VAT ledger against the VAT accounts", "critical",
            "The VAT entries behind the VAT 201 return must equal the VAT Output and VAT Input accounts in the general ledger. A difference means a return would be filed on figures the books do not show.",
            $"""
            SELECT t.direction AS "direction", t.vat_entries AS "vatEntries", t.ledger AS "generalLedger", (t.vat_entries - t.ledger) AS amount
            FROM (
                SELECT 'OUTPUT' AS direction,
                       COALESCE((SELECT SUM(v.vat) FROM vat_entry v JOIN doc d ON d.id = v.doc_id
                                 WHERE v.company_id = @CompanyId AND v.direction = 'OUTPUT' AND NOT v.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}), 0) AS vat_entries,
                       COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                                 WHERE g.company_id = @CompanyId AND a.account_type = 'VatOutput' AND NOT g.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}), 0) AS ledger
                UNION ALL
                SELECT 'INPUT',
                       COALESCE((SELECT SUM(v.vat) FROM vat_entry v JOIN doc d ON d.id = v.doc_id
                                 WHERE v.company_id = @CompanyId AND v.direction = 'INPUT' AND NOT v.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}), 0),
                       COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                                 WHERE g.company_id = @CompanyId AND a.account_type = 'VatInput' AND NOT g.is_deleted AND NOT d.is_deleted AND {BranchOnDoc}), 0)
            ) t
            WHERE ABS(t.vat_entries - t.ledger) > 0.05
            """),

        // Card clearing is a ledger account; a gap between
        // the ledger balance and its drivers is a fault to investigate, not to plug with a journal.

        new("cardClearingTies", "Card clearing against unsettled card sales", "critical",
            "With card settlement switched on, the balance of each card clearing account (for documents dated on or after the cut-over date) must equal the card sales that have not been settled by a posted settlement. A difference means a manual entry touched the clearing account, or a sale and its settlement disagree.",
            """
            SELECT t.modecode AS "modeCode", t.clearingaccountcode AS "clearingAccount", t.glbalance AS "glBalance", t.unsettled AS "unsettledSales",
                   (t.glbalance - t.unsettled) AS "difference", (t.glbalance - t.unsettled) AS amount
            FROM (WITH s AS (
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
            ORDER BY m.code) t
            WHERE ABS(t.glbalance - t.unsettled) > 0.004
            """),

        new("cardSettlementJournal", "Posted card settlements whose journal does not match", "critical",
            "The journal of a posted settlement must debit exactly the card sales it cleared. A difference means the journal or the settlement was changed outside the screen.",
            $"""
            SELECT cs.id AS "settlementId", cs.settlement_no AS "settlementNo", d.id AS "docId", d.doc_no AS "docNo",
                   j.dr AS "journalDebit", l.booked AS "clearedSales", (j.dr - l.booked) AS amount
            FROM card_settlement cs
            JOIN doc d ON d.id = cs.doc_id
            CROSS JOIN LATERAL (SELECT COALESCE(SUM(g.debit), 0) AS dr FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_reversal AND NOT g.is_deleted) j
            CROSS JOIN LATERAL (SELECT COALESCE(SUM(x.booked_amount), 0) AS booked FROM card_settlement_line x WHERE x.settlement_id = cs.id AND x.is_live) l
            WHERE cs.company_id = @CompanyId AND cs.status = 'POSTED' AND NOT cs.is_deleted AND cs.bank_gl_code <> cs.clearing_gl_code
              AND ABS(j.dr - l.booked) > 0.004 AND {BranchOnDoc}
            """),

        // The sales commissions are a ledger account too.

        new("commissionPayableTies", "Commission payable against the unpaid statements", "critical",
            "With sales commission switched on, the commission payable account must equal the accruals of the approved and paid statements less what was paid out. A difference means a manual entry touched the account or a statement and its journal disagree.",
            """
            SELECT t."payableAccount" AS "payableAccount", t."glBalance" AS "glBalance", t."statementsSide" AS "statements", (t."glBalance" - t."statementsSide") AS amount
            FROM (WITH cfg AS (SELECT COALESCE(value->'accounts'->>'payable', '2410') AS payable FROM app_setting
             WHERE company_id = @CompanyId AND key = 'commission.config' AND NOT is_deleted AND (value->>'enabled') = 'true')
            SELECT cfg.payable AS "payableAccount",
                   COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                              WHERE g.company_id = @CompanyId AND a.code = cfg.payable AND NOT g.is_deleted), 0) AS "glBalance",
                   COALESCE((SELECT SUM(s.accrual_amount) FROM commission_statement s WHERE s.company_id = @CompanyId AND s.status IN ('APPROVED','PAID') AND NOT s.is_deleted), 0)
                     - COALESCE((SELECT SUM(s.paid_amount) FROM commission_statement s WHERE s.company_id = @CompanyId AND s.status IN ('APPROVED','PAID') AND NOT s.is_deleted), 0) AS "statementsSide"
            FROM cfg) t
            WHERE ABS(t."glBalance" - t."statementsSide") > 0.004
            """),

        new("commissionAccrualJournal", "Approved commission statements whose journal does not match", "critical",
            "The accrual journal of an approved statement must book exactly the statement's accrual, and the statement's lines must add up to it.",
            """
            SELECT s.id AS "statementId", s.statement_no AS "statementNo", d.id AS "docId", d.doc_no AS "docNo", s.accrual_amount AS "accrual",
                   COALESCE(j.dr, 0) AS "journalDebit", COALESCE(l.total, 0) AS "linesTotal",
                   (s.accrual_amount - COALESCE(l.total, 0)) AS amount
            FROM commission_statement s
            LEFT JOIN doc d ON d.id = s.accrual_doc_id
            LEFT JOIN LATERAL (SELECT SUM(g.debit) AS dr FROM gl_entry g JOIN account a ON a.id = g.account_id
                               WHERE g.doc_id = s.accrual_doc_id AND NOT g.is_reversal AND NOT g.is_deleted) j ON true
            LEFT JOIN LATERAL (SELECT SUM(x.amount) AS total FROM commission_line x WHERE x.statement_id = s.id AND x.is_live AND NOT x.is_deleted AND x.kind <> 'CARRY') l ON true
            WHERE s.company_id = @CompanyId AND s.status IN ('APPROVED','PAID') AND NOT s.is_deleted
              AND (ABS(s.accrual_amount - COALESCE(l.total, 0)) > 0.004 OR (s.accrual_amount <> 0 AND ABS(ABS(s.accrual_amount) - COALESCE(j.dr, 0)) > 0.004))
            """),

        new("cardDoubleSettled", "Card payments settled twice", "critical",
            "A card payment can be part of one posted settlement only.",
            $"""
            SELECT dp.doc_id AS "docId", d.doc_no AS "docNo", count(*)::int AS "settlements", SUM(l.booked_amount) AS amount
            FROM card_settlement_line l
            JOIN card_settlement cs ON cs.id = l.settlement_id
            JOIN doc_payment dp ON dp.id = l.doc_payment_id
            JOIN doc d ON d.id = dp.doc_id
            WHERE cs.company_id = @CompanyId AND cs.status = 'POSTED' AND l.is_live AND NOT cs.is_deleted AND {BranchOnDoc}
            GROUP BY dp.doc_id, d.doc_no, dp.id HAVING count(*) > 1
            """),
    };

    /// <summary>
    /// Returns the catalogue without running anything. The SQL text and the NeedsCost flag are left
    /// out of the response, and rowLimit tells the screen how many rows a run can return at most.
    /// </summary>
    public static IResult List(IEntitlements ent)
    {
        // The feature gate returns a ready error result when the entitlement is missing and null
        // when access is allowed. Only a null result lets the code continue.
        var guard = ApiErrors.FeatureGate(ent, Feature.BooksHealth);
        // Returns before any catalogue data is built, so an unentitled caller learns neither the
        // keys nor the explanations.
        if (guard is not null) return guard;
        // Projects each check to key, title, severity, explain and money. The screen can use the
        // keys from this list for later calls to RunAsync.
        return Results.Ok(new
        {
            checks = Checks.Select(c => new { key = c.Key, title = c.Title, severity = c.Severity, explain = c.Explain, money = c.Money }),
            rowLimit = RowLimit,
        });
    }

    /// <summary>
    /// Runs one check and always answers with a shell carrying the catalogue fields, plus status,
    /// count, amount, rows and seconds. Status is PASS, FAIL, SKIPPED or ERROR. Order of work:
    /// feature gate, key lookup, cost gate, company lookup, connection, branch resolution, wrapped
    /// query. The gate and lookup failures return their own error results instead of a shell.
    /// </summary>
    public static async Task<IResult> RunAsync(string key, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The same gate as List, repeated because a client can call this endpoint directly without
        // listing first.
        var guard = ApiErrors.FeatureGate(ent, Feature.BooksHealth);
        // Returns the gate's error unchanged, before the key is even looked up.
        if (guard is not null) return guard;
        // The lookup ignores case, so "TrialBalance" finds the trialBalance check. Keys are unique
        // in the catalogue, so FirstOrDefault returns at most the one match.
        var check = Checks.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
        // An unknown key is a not-found error rather than a shell, so the screen can tell a bad
        // key apart from a check that ran and failed.
        if (check is null) return ApiErrors.NotFound($"Unknown integrity check '{key}'.");

        // The fields filled in here appear in every shell that is returned. The skipped, passing,
        // failing and error branches add only their own results.
        var shell = new Dictionary<string, object?>
        {
            ["key"] = check.Key, ["title"] = check.Title, ["severity"] = check.Severity,
            ["explain"] = check.Explain, ["rowLimit"] = RowLimit, ["money"] = check.Money,
        };
        // Checked before any connection is opened. The permission lookup runs only when NeedsCost
        // is set, which in this catalogue is negativeStock and stockVsGl, the two checks that
        // total stock value_delta.
        if (check.NeedsCost && !await ReportSecurity.CanSeeCostAsync(scope, ct))
        {
            // A skipped check reports zero and an empty row list so the screen can read every
            // shell the same way. SKIPPED keeps it apart from PASS, because nothing was actually
            // checked.
            shell["status"] = "SKIPPED"; shell["count"] = 0; shell["amount"] = 0m;
            // The seconds field is fixed at zero because no query ran. The early return below also
            // bypasses the shared timing at the end.
            shell["rows"] = Array.Empty<object>(); shell["seconds"] = 0d;
            // The message names the reason without giving the check's result in any form.
            shell["message"] = "This check reads stock values. This user is not allowed to see cost.";
            // Returned with HTTP 200 like every other outcome, so the screen reads the status
            // field rather than the response code.
            return Results.Ok(shell);
        }
        // This id is bound as @CompanyId, the only company filter in every query, so it must be
        // resolved before anything runs.
        var companyId = await scope.CompanyIdAsync(ct);
        // Started before the connection opens, so the reported seconds include connecting and
        // resolving branches as well as the query itself.
        var sw = Stopwatch.StartNew();
        // The try wraps the connection, the branch resolution and the query, so database trouble
        // in any of them can end as an ERROR shell.
        try
        {
            // The connection is disposed when the try block ends, on success and on failure alike.
            await using var conn = await db.OpenConnectionAsync(ct);
            // Each check scopes itself to the company; the branch codes narrow it
            // to the branches this caller may see.
            var branches = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
            // A branch-resolution error is returned as is. This path comes back without a shell or
            // timing.
            if (branches.Error is not null) return branches.Error;
            // Places the check's SQL in a CTE f and reads it three times. Together the three reads
            // give the total row count, the sum of absolute amounts, and up to RowLimit rows
            // ordered by absolute amount, largest first, with NULLs last, as a JSON array. For
            // example, amounts -5, 3 and NULL give n 3, amt 8 (SUM ignores the NULL) and rows in
            // that order. json_agg over no rows yields NULL, so COALESCE turns it into '[]'. The
            // ::text cast lets the array arrive as a plain string.
            var wrapped = $"WITH f AS ({check.Sql})\n"
                        + $"SELECT (SELECT COUNT(*) FROM f) AS n,\n"
                        + $"       (SELECT COALESCE(SUM(ABS(amount)), 0) FROM f) AS amt,\n"
                        + $"       COALESCE((SELECT json_agg(to_json(x) ORDER BY ABS(x.amount) DESC NULLS LAST)\n"
                        + $"                 FROM (SELECT * FROM f ORDER BY ABS(amount) DESC NULLS LAST LIMIT {RowLimit}) x), '[]'::json)::text AS rows";
            // BranchCodes is null when the caller is not narrowed to branches, and BranchOnDoc
            // then passes every document. BranchCode is bound as null alongside it for any SQL
            // that still names that parameter; AsOf is bound as null so the open-items checks read
            // every date. CompanyId is the only company filter, and every check relies on it.
            var (n, amt, payload) = await conn.QuerySingleAsync<(long n, decimal amt, string rows)>(
                new CommandDefinition(wrapped, new { CompanyId = companyId, BranchCode = (string?)null, BranchCodes = branches.Codes, AsOf = (string?)null },
                    commandTimeout: TimeoutSeconds, cancellationToken: ct));
            // The JSON text is parsed here so the rows can go out as real JSON values, not as an
            // escaped string.
            using var rows = System.Text.Json.JsonDocument.Parse(payload);
            // Any row at all means FAIL, whatever the severity. An info check such as
            // partyVsOpenItems also reports FAIL when it finds rows, and the screen is left to
            // read the severity.
            shell["status"] = n == 0 ? "PASS" : "FAIL";
            // This is the full count from the CTE, not the number of rows returned, so it can
            // exceed RowLimit.
            shell["count"] = n;
            // The sum of absolute amounts over every row, so positive and negative differences add
            // up instead of cancelling. For example, +10 and -10 give 20, not 0.
            shell["amount"] = amt;
            // Clone copies the element out of the JsonDocument, which the using statement disposes
            // when the try block ends. Without the copy, the shell would hold an element that
            // becomes unusable once the document is disposed.
            shell["rows"] = rows.RootElement.Clone();
            // True only when more rows exist than were returned. For example, n of 100 is not
            // truncated, but 101 is. Skipped and error shells never set this field.
            shell["truncated"] = n > RowLimit;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is TimeoutException or NpgsqlException or InvalidOperationException)
        {
            // Three shapes count as a timeout: a TimeoutException, an exception whose inner
            // exception is one, and a PostgreSQL error with SQLSTATE 57014, query_canceled. Any
            // other caught exception gets the general could-not-run message.
            var timedOut = ex is TimeoutException
                        || ex.InnerException is TimeoutException
                        || ex is Npgsql.PostgresException { SqlState: "57014" };
            // The ERROR shell is zeroed like the SKIPPED one. Cancellation of the request is
            // rethrown by the first catch, so it never reaches this point. Exceptions outside the
            // three listed types are not caught and leave the method.
            shell["status"] = "ERROR";
            shell["count"] = 0;
            shell["amount"] = 0m;
            shell["rows"] = Array.Empty<object>();
            // Neither message includes the exception text. Both say that the other checks are
            // unaffected, since each check is its own request.
            shell["message"] = timedOut
                ? $"This check took longer than {TimeoutSeconds} seconds and was stopped. The other checks are not affected."
                : "This check could not run. The other checks are not affected.";
        }
        // Rounded to two decimals, so 1.23456 seconds becomes 1.23. This line runs after both the
        // success path and the ERROR path.
        shell["seconds"] = Math.Round(sw.Elapsed.TotalSeconds, 2);
        // Passing, failing and error results all return HTTP 200 with the shell. The status field
        // carries the outcome.
        return Results.Ok(shell);
    }
}
