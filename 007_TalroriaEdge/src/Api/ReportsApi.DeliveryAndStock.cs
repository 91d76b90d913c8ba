/*
 * Serves five read-only report endpoints that all follow the same steps: check the licence
 * feature, validate and normalise the query-string inputs, get the company from the request scope,
 * open one pooled connection, resolve the effective branch codes, then run parameterised SQL
 * through Dapper and return it in an OK response. Every query applies the branch codes the same
 * way: a null list leaves the branch filter off, and otherwise it matches branch ids of the same
 * company. Ledger figures count only SUBMITTED or AMENDED documents and skip soft-deleted rows.
 * Each method opens its own connection and disposes it on return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{

    /// <summary>GET /api/reports/delivery-note-status?from=&amp;to=&amp;status=INVOICED|PENDING|blank&amp;party=&amp;branch=
    /// — submitted delivery notes in a date range with their invoiced/pending flag and the SI
    /// numbers that consumed them. A DN counts as invoiced when the consumption chain has
    /// consumed all of its qty (remaining_qty = 0 and something consumed); a cancelled DN
    /// does not appear at all (only SUBMITTED/AMENDED rows are listed).</summary>
    public static async Task<IResult> DeliveryNoteStatusAsync(string from, string to, string? status, string? party, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // This report is gated by the purchase-and-sales feature, not the accounting one.
        if (ApiErrors.FeatureGate(ent, Feature.PurchaseAndSales) is { } gated) return gated;
        // From and to have no default date, unlike asOf elsewhere, so both must be given.
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var statusFilter = status?.Trim().ToUpperInvariant();
        // Hyphenated or unseparated spellings are folded into NOT_INVOICED after upper-casing, so
        // "not-invoiced" and "NotInvoiced" both match.
        if (statusFilter is "NOTINVOICED" or "NOT-INVOICED") statusFilter = "NOT_INVOICED";
        if (statusFilter is not (null or "" or "INVOICED" or "PARTIAL" or "NOT_INVOICED" or "PENDING"))
            return ApiErrors.Validation("status must be 'INVOICED', 'PARTIAL', 'NOT_INVOICED', 'PENDING' or blank.");
        // Whitespace-only input is trimmed to empty, passes validation and is then turned into
        // null, which switches the status filter off.
        if (statusFilter == "") statusFilter = null;
        // The party code is upper-cased here and compared with UPPER(p.code) in SQL, so matching
        // ignores case.
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, scopeError) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (scopeError is not null) return scopeError;

        // The q lateral totals each note's lines. invoiced_qty caps consumption at the line qty
        // and remaining_qty never goes below zero. For a line of 10 with 4 consumed, that gives 4
        // invoiced, 6 remaining and "Partly Invoiced". With 12 consumed it gives 10, 0 and
        // "Invoiced". The inv lateral keeps each invoice once through DISTINCT, even when it
        // consumed several lines. Both string_agg calls use the same ORDER BY, so the nth number
        // lines up with the nth date. In the final ordering false sorts before true, so notes
        // still to be invoiced come first, largest remaining quantity first.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT dn.doc_no AS "docNo", dn.doc_date::text AS "date",
                   p.name AS "partyName", COALESCE(p.code,'') AS "partyCode",
                   COALESCE(br.code,'') AS "branchCode",
                   dn.grand_total AS "grandTotal", COALESCE(dn.lpo_no,'') AS "lpoNo",
                   dn.lpo_date::text AS "lpoDate", dn.notes AS "remarks",
                   q.delivered_qty AS "deliveredQty",
                   q.invoiced_qty AS "invoicedQty",
                   q.remaining_qty AS "remainingQty",
                   CASE WHEN q.delivered_qty <= 0 THEN 'Not Invoiced'
                        WHEN q.remaining_qty <= 0 THEN 'Invoiced'
                        WHEN q.invoiced_qty > 0 THEN 'Partly Invoiced'
                        ELSE 'Not Invoiced' END AS "invoiceStatus",
                   inv.invoice_nos AS "invoiceNo", inv.invoice_dates AS "invoiceDate"
            FROM doc dn
            JOIN party p ON p.id = dn.party_id
            LEFT JOIN branch br ON br.id = dn.branch_id
            -- Delivered vs invoiced, straight off the line counters the posting engine maintains.
            CROSS JOIN LATERAL (
                SELECT COALESCE(SUM(l.qty), 0) AS delivered_qty,
                       COALESCE(SUM(LEAST(l.consumed_qty, l.qty)), 0) AS invoiced_qty,
                       COALESCE(SUM(GREATEST(l.qty - l.consumed_qty, 0)), 0) AS remaining_qty
                FROM doc_line l
                WHERE l.doc_id = dn.id AND NOT l.is_deleted
            ) q
            -- Which invoices drew from it: the consumption rows themselves (each carries the
            -- target SI), so every number above drills to the invoice that consumed it.
            -- Reached through source_LINE_id, not source_doc_id: 0022 indexes the line
            -- (ix_doc_line_consumption_source) and the DN's own lines are indexed by doc_id, so
            -- this stays two index lookups per row instead of a scan of the consumption table.
            LEFT JOIN LATERAL (
                SELECT string_agg(si.doc_no, ', ' ORDER BY si.doc_date, si.doc_no) AS invoice_nos,
                       string_agg(si.doc_date::text, ', ' ORDER BY si.doc_date, si.doc_no) AS invoice_dates
                FROM (
                    SELECT DISTINCT c.target_doc_id AS doc_id
                    FROM doc_line sl
                    JOIN doc_line_consumption c
                      ON c.source_line_id = sl.id AND NOT c.is_deleted
                    WHERE sl.doc_id = dn.id AND NOT sl.is_deleted
                ) t
                JOIN doc si ON si.id = t.doc_id AND si.doc_type = 'SI' AND NOT si.is_deleted
                            AND si.status IN ('SUBMITTED','AMENDED')
            ) inv ON TRUE
            WHERE dn.company_id = @CompanyId AND dn.doc_type = 'DN' AND dn.party_id IS NOT NULL
              AND dn.status IN ('SUBMITTED','AMENDED') AND NOT dn.is_deleted
              -- closed short / auto-closed (Document Workflow): the rest will never be invoiced, so it is not work to do
              AND NOT COALESCE((dn.extra->'wf'->>'closed')::boolean, false)
              AND dn.doc_date BETWEEN @From::date AND @To::date
              AND (@Party IS NULL OR UPPER(p.code) = @Party)
              AND (@BranchCodes::text[] IS NULL
                   OR dn.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@Status IS NULL
                   OR (@Status = 'INVOICED' AND q.delivered_qty > 0 AND q.remaining_qty <= 0)
                   OR (@Status = 'PENDING' AND (q.delivered_qty <= 0 OR q.remaining_qty > 0))
                   OR (@Status = 'PARTIAL' AND q.invoiced_qty > 0 AND q.remaining_qty > 0)
                   OR (@Status = 'NOT_INVOICED' AND q.invoiced_qty <= 0))
            ORDER BY (q.delivered_qty > 0 AND q.remaining_qty <= 0), q.remaining_qty DESC,
                     dn.doc_date DESC, dn.doc_no
            """,
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Party = partyFilter, Status = statusFilter, BranchCodes = branchCodes },
            cancellationToken: ct));

        // The rows are wrapped under "rows" in the same way as the other reports.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>GET /api/reports/batch-expiry?asOf=&amp;days=&amp;warehouse= — batch/expiry pipeline.
    /// Per (item, warehouse, batch) with positive balance at <paramref name="asOf"/>; rows whose
    /// expiry date falls inside the horizon (days_to_expire &lt;= <paramref name="days"/>, which
    /// default 90, may be negative — already expired) are returned. Batch/expiry are populated
    /// only on expiry-tracked items, so the INNER JOIN scopes the result naturally.</summary>
    public static async Task<IResult> BatchExpiryAsync(string? asOf, string? days, string? warehouse,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.InventoryReports) is { } gated) return gated;
        if (!TryDate(asOf, await LocalTodayAsync(db, scope, ct), out var asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // Only plain digits parse, so the window cannot be negative. Empty, signed or overflowing
        // input gives 90. With 90, a batch expiring 30 days after asOf shows daysToExpire 30, and
        // one that expired 5 days earlier shows −5. Both are returned.
        if (!int.TryParse(days, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var windowDays))
            windowDays = 90;
        // The warehouse code is upper-cased and compared with UPPER(w.code), so matching ignores case.
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // No branch argument is passed here, so scoping comes only from the request scope and is
        // applied through the warehouse's branch.
        var (branchCodes, scopeError) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeError is not null) return scopeError;

        // The inner join to doc_line keeps only rows that carry a batch and an expiry, so reversal
        // rows never enter the sums, and the NOT EXISTS drops the rows those reversals undid. For
        // example, a receipt at row_version 1 that is cancelled at row_version 2 no longer counts.
        // HAVING keeps only batches whose net quantity is above 0.0005, so fully issued batches
        // disappear. The horizon is built as the day count concatenated with ' days' and cast to
        // an interval.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT i.code AS "itemCode", i.name AS "itemName", b.batch_no AS "batchNo",
                   b.expiry_date::text AS "expiryDate", (b.expiry_date - @AsOf::date) AS "daysToExpire",
                   w.code AS "warehouseCode", b.balance_qty AS "balanceQty", b.balance_value AS "balanceValue"
            FROM (
                SELECT s.item_id, s.warehouse_id, l.batch_no, l.expiry_date,
                       SUM(s.qty_in - s.qty_out) AS balance_qty, SUM(s.value_delta) AS balance_value
                FROM stock_ledger s
                JOIN doc_line l ON l.id = s.doc_line_id
                JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                  AND l.batch_no IS NOT NULL AND l.expiry_date IS NOT NULL
                  AND d.doc_date <= @AsOf::date
                  -- a cancel / amend writes reversal rows that carry no doc_line (so no batch): every row posted BEFORE the document's
                  -- last reversal has been reversed (a reversal always undoes the whole document), so it is not on hand any more
                  AND NOT EXISTS (SELECT 1 FROM stock_ledger r
                                  WHERE r.doc_id = s.doc_id AND r.is_reversal AND NOT r.is_deleted AND r.row_version > s.row_version)
                GROUP BY s.item_id, s.warehouse_id, l.batch_no, l.expiry_date
                HAVING SUM(s.qty_in - s.qty_out) > 0.0005
            ) b
            JOIN item i ON i.id = b.item_id AND i.item_type = 'STOCK'
            JOIN warehouse w ON w.id = b.warehouse_id
            WHERE b.expiry_date <= @AsOf::date + (@Days || ' days')::interval
              AND (@Warehouse IS NULL OR UPPER(w.code) = @Warehouse)
              AND (@BranchCodes::text[] IS NULL
                   OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ORDER BY b.expiry_date, i.code
            """,
            new { CompanyId = companyId, AsOf = Iso(asOfDate), Days = windowDays, Warehouse = warehouseFilter, BranchCodes = branchCodes },
            cancellationToken: ct));

        // The result uses the same "rows" wrapper as the other reports.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>GET /api/reports/stock-status — per item: current balance (Sigma in-out, NULLs
    /// excluded, company-wide or branch-filtered) against its own
    /// minimum/maximum/reorder levels. Only rows carrying at least one level or a live balance
    /// are considered — a pure catalogue item with no movements and no levels is not a
    /// "status" row. <c>status</c> (optional): NEGATIVE | LOW | OVER MAX | OK. LOW spans both
    /// the below-minimum flag and the negative-balance flag (a negative balance is below any
    /// minimum too, and a caller asking for "low stock" wants to see it).</summary>
    public static async Task<IResult> StockStatusAsync(string? status, string? search,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.InventoryReports) is { } gated) return gated;
        // The operator's items / report filter box: WordQuery.WordsParam, one definition.
        var searchFilter = WordQuery.WordsParam(search);

        // Status is upper-cased but not checked against a list. LOW matches both NEGATIVE and
        // BELOW MIN, BELOW MIN, OVER MAX, NEGATIVE and OK match exactly, and any other value
        // matches no rows.
        var statusFilter = string.IsNullOrWhiteSpace(status)
            ? null
            : status.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // As in the batch report, the branch comes only from the request scope, and it is applied
        // through each ledger row's warehouse.
        var (branchCodes, scopeError) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeError is not null) return scopeError;

        // The balance has no date and no document-status filter, so it sums every non-deleted
        // ledger row for the item. An item with no rows gets 0 through the LEFT JOIN. The CASE is
        // checked in order, so a balance of −3 against a minimum of 10 is reported as NEGATIVE,
        // not BELOW MIN. The reorder level only decides whether the item is listed and is never
        // used in the status. Each search word must occur somewhere in the lower-cased "code name"
        // text, because a row is dropped as soon as one word has strpos 0.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            WITH bal AS (
                SELECT s.item_id, SUM(s.qty_in - s.qty_out) AS total_qty
                FROM stock_ledger s
                JOIN warehouse w ON w.id = s.warehouse_id
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                  AND (@BranchCodes::text[] IS NULL
                       OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                GROUP BY s.item_id
            ),
            flagged AS (
                SELECT i.code AS item_code, i.name AS item_name,
                       COALESCE(bal.total_qty, 0) AS balance_qty,
                       i.minimum_stock, i.maximum_stock, i.reorder_level,
                       CASE
                         WHEN COALESCE(bal.total_qty, 0) < 0 THEN 'NEGATIVE'
                         WHEN i.minimum_stock IS NOT NULL AND COALESCE(bal.total_qty, 0) < i.minimum_stock THEN 'BELOW MIN'
                         WHEN i.maximum_stock IS NOT NULL AND COALESCE(bal.total_qty, 0) > i.maximum_stock THEN 'OVER MAX'
                         ELSE 'OK'
                       END AS status
                FROM item i
                LEFT JOIN bal ON bal.item_id = i.id
                WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.item_type = 'STOCK'
                  AND (i.minimum_stock IS NOT NULL OR i.maximum_stock IS NOT NULL
                       OR i.reorder_level IS NOT NULL OR bal.total_qty IS NOT NULL)
                  AND (@Search::text[] IS NULL OR NOT EXISTS (SELECT 1 FROM unnest(@Search::text[]) AS ws(w) WHERE strpos(lower(concat_ws(' ', i.code, i.name)), ws.w) = 0))
            )
            SELECT item_code AS "itemCode", item_name AS "itemName", balance_qty AS "balanceQty",
                   minimum_stock AS "minimumStock", maximum_stock AS "maximumStock",
                   reorder_level AS "reorderLevel", status AS "status"
            FROM flagged
            WHERE (@Status IS NULL OR status = @Status OR (@Status = 'LOW' AND status IN ('NEGATIVE', 'BELOW MIN')))
            ORDER BY CASE status WHEN 'NEGATIVE' THEN 0 WHEN 'BELOW MIN' THEN 1 WHEN 'OVER MAX' THEN 2 ELSE 3 END,
                     item_code
            """,
            new { CompanyId = companyId, Search = searchFilter, Status = statusFilter, BranchCodes = branchCodes },
            cancellationToken: ct));

        // The rows are returned under "rows", ordered by severity and then by item code.
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
