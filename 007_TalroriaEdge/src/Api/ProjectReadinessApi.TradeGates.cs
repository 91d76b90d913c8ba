/*
 * Builds the readiness items for the controlled pilot slice: inventory items, purchase, sales/POS
 * and day end. Each async gate runs company-scoped SQL through Dapper and reads one result row of
 * evidence counts. It then lists the missing evidence and picks a status: RED when core documents
 * are absent, AMBER when anything else is missing, GREEN otherwise. A matching synchronous builder
 * wraps the status, notes, next action and timestamps into a ProjectReadinessItemDto with fixed
 * catalogue fields. Only GREEN results set the verified timestamp. ItemsGate runs no query and
 * takes its status from the caller.
 */
using System.Security.Cryptography;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Runs no evidence check of its own: status, notes, next action and both timestamps come from
    /// the caller, and only the key, labels, route, owner and acceptance text are fixed here.
    /// </summary>
    private static ProjectReadinessItemDto ItemsGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt)
        => new(
            PilotItemsKey,
            "0. Controlled pilot slice",
            "Inventory",
            "Items",
            "Item setup and lookup",
            "/inventory/items",
            "BACKEND",
            status,
            1,
            "Item master supports group/category/brand, units and conversions, barcodes, VAT code, sales price and purchase cost defaults for the pilot item set.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Derives the purchase gate from submitted PO, GRN and PI documents for one company, plus
    /// their line links, stock ledger, GL, input VAT and label-print audit rows.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> PurchaseGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // The submitted_docs CTE keeps only submitted, non-deleted PO/GRN/PI rows of the company,
        // and every later count reads from it, so draft or deleted documents never count as
        // evidence. pi_gl left-joins GL rows per PI, so a PI with no postings gets gl_rows 0 and
        // delta 0; that is why balanced also needs gl_rows > 0. Link counts join a child line's
        // ref_line_id to its parent line, and both documents must be submitted. LastEvidenceAt
        // takes the newest of five maxima, with -infinity standing in for empty sets. NULLIF turns
        // the all-empty case back into NULL.
        const string sql = """
WITH submitted_docs AS (
  SELECT d.*
  FROM doc d
  WHERE d.company_id = @CompanyId
    AND d.doc_type IN ('PO','GRN','PI')
    AND d.status = 'SUBMITTED'
    AND NOT d.is_deleted
),
pi_gl AS (
  SELECT d.id,
         COUNT(g.id)::int AS gl_rows,
         ROUND(COALESCE(SUM(g.debit - g.credit), 0), 2) AS delta
  FROM submitted_docs d
  LEFT JOIN gl_entry g ON g.doc_id = d.id AND NOT g.is_deleted
  WHERE d.doc_type = 'PI'
  GROUP BY d.id
)
SELECT
  COALESCE((SELECT COUNT(*)::int FROM submitted_docs WHERE doc_type = 'PO'), 0) AS SubmittedPo,
  COALESCE((SELECT COUNT(*)::int FROM submitted_docs WHERE doc_type = 'GRN'), 0) AS SubmittedGrn,
  COALESCE((SELECT COUNT(*)::int FROM submitted_docs WHERE doc_type = 'PI'), 0) AS SubmittedPi,
  COALESCE((
    SELECT COUNT(*)::int
    FROM doc_line child
    JOIN doc child_doc ON child_doc.id = child.doc_id
    JOIN doc_line parent ON parent.id = child.ref_line_id
    JOIN doc parent_doc ON parent_doc.id = parent.doc_id
    WHERE child_doc.company_id = @CompanyId
      AND child_doc.doc_type = 'GRN'
      AND child_doc.status = 'SUBMITTED'
      AND parent_doc.doc_type = 'PO'
      AND parent_doc.status = 'SUBMITTED'
      AND NOT child.is_deleted
      AND NOT parent.is_deleted
      AND NOT child_doc.is_deleted
      AND NOT parent_doc.is_deleted
  ), 0) AS PoToGrnLinks,
  COALESCE((
    SELECT COUNT(*)::int
    FROM doc_line child
    JOIN doc child_doc ON child_doc.id = child.doc_id
    JOIN doc_line parent ON parent.id = child.ref_line_id
    JOIN doc parent_doc ON parent_doc.id = parent.doc_id
    WHERE child_doc.company_id = @CompanyId
      AND child_doc.doc_type = 'PI'
      AND child_doc.status = 'SUBMITTED'
      AND parent_doc.doc_type = 'GRN'
      AND parent_doc.status = 'SUBMITTED'
      AND NOT child.is_deleted
      AND NOT parent.is_deleted
      AND NOT child_doc.is_deleted
      AND NOT parent_doc.is_deleted
  ), 0) AS GrnToPiLinks,
  COALESCE((
    SELECT COUNT(DISTINCT s.doc_id)::int
    FROM stock_ledger s
    JOIN submitted_docs d ON d.id = s.doc_id
    WHERE d.doc_type IN ('GRN','PI')
      AND s.qty_in > 0
      AND s.value_delta > 0
      AND NOT s.is_reversal
      AND NOT s.is_deleted
  ), 0) AS StockReceiptDocs,
  COALESCE((
    SELECT COUNT(*)::int
    FROM pi_gl
    WHERE gl_rows > 0 AND abs(delta) <= 0.01
  ), 0) AS BalancedPiGlDocs,
  COALESCE((
    SELECT COUNT(DISTINCT v.doc_id)::int
    FROM vat_entry v
    JOIN submitted_docs d ON d.id = v.doc_id
    WHERE d.doc_type = 'PI'
      AND v.direction = 'INPUT'
      AND v.vat > 0
      AND NOT v.is_deleted
  ), 0) AS InputVatDocs,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log a
    WHERE a.company_id = @CompanyId
      AND (a.event LIKE 'label.%'
           OR a.event LIKE 'print.label%'
           OR a.event = 'admin.readiness.purchase-label-evidence')
      AND NOT a.is_deleted
  ), 0) AS LabelPrintEvidenceRows,
  NULLIF(GREATEST(
      COALESCE((SELECT MAX(updated_at) FROM submitted_docs), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(s.posted_at)
        FROM stock_ledger s JOIN submitted_docs d ON d.id = s.doc_id
        WHERE NOT s.is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(g.posted_at)
        FROM gl_entry g JOIN submitted_docs d ON d.id = g.doc_id
        WHERE NOT g.is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(v.posted_at)
        FROM vat_entry v JOIN submitted_docs d ON d.id = v.doc_id
        WHERE NOT v.is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(a.at)
        FROM audit_log a
        WHERE a.company_id = @CompanyId
          AND (a.event LIKE 'label.%'
               OR a.event LIKE 'print.label%'
               OR a.event = 'admin.readiness.purchase-label-evidence')
          AND NOT a.is_deleted
      ), '-infinity'::timestamptz)
    ), '-infinity'::timestamptz) AS LastEvidenceAt
""";

        // The query is a bare aggregate SELECT with no outer FROM, so it yields exactly one row
        // even for a company with no documents, and QuerySingleAsync suits it.
        var row = await conn.QuerySingleAsync<PurchaseGateRow>(
            new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        // Labels are added in a fixed order and joined into the notes and next action, so their
        // wording shows up directly in the readiness output.
        var missing = new List<string>();
        if (row.SubmittedPo <= 0) missing.Add("submitted PO");
        if (row.SubmittedGrn <= 0) missing.Add("submitted GRN");
        if (row.SubmittedPi <= 0) missing.Add("submitted PI");
        if (row.PoToGrnLinks <= 0) missing.Add("PO->GRN source link");
        if (row.GrnToPiLinks <= 0) missing.Add("GRN->PI source link");
        if (row.StockReceiptDocs <= 0) missing.Add("stock receipt ledger");
        if (row.BalancedPiGlDocs <= 0) missing.Add("balanced PI GL posting");
        if (row.InputVatDocs <= 0) missing.Add("input VAT posting");
        if (row.LabelPrintEvidenceRows <= 0) missing.Add("barcode-label print evidence");

        var lastEvidenceAt = ToOffset(row.LastEvidenceAt);
        // Only a missing GRN or PI forces RED. A company with PO 0, GRN 1 and PI 1 reaches the
        // AMBER branch, with "submitted PO" listed as missing.
        if (row.SubmittedPi <= 0 || row.SubmittedGrn <= 0)
        {
            // RED leaves verifiedAt null but still reports the latest evidence time as updatedAt,
            // which may be null when nothing was found.
            return PurchaseGate(
                "RED",
                "Derived from purchase evidence: missing " + string.Join(", ", missing) + ".",
                "Post the pilot purchase flow: PO -> GRN -> PI, then print barcode labels from the PI.",
                null,
                lastEvidenceAt);
        }

        // Reached with at least one GRN and one PI. Any other gap, such as no label-print audit
        // row, keeps the gate at AMBER and echoes the document counts.
        if (missing.Count > 0)
        {
            return PurchaseGate(
                "AMBER",
                $"Derived from purchase evidence: PO {row.SubmittedPo}, GRN {row.SubmittedGrn}, PI {row.SubmittedPi}; missing {string.Join(", ", missing)}.",
                "Complete purchase pilot evidence: " + string.Join(", ", missing) + ".",
                null,
                lastEvidenceAt);
        }

        // GREEN is the only outcome that stamps verifiedAt, and it uses the same latest evidence
        // time as updatedAt.
        return PurchaseGate(
            "GREEN",
            $"Derived from purchase evidence: PO/GRN/PI chain posted, {row.StockReceiptDocs} stock receipt doc(s), {row.BalancedPiGlDocs} balanced PI GL doc(s), VAT and label evidence present.",
            "Keep purchase source-chain, stock/GL/VAT and barcode-label print evidence current during the pilot.",
            lastEvidenceAt,
            lastEvidenceAt);
    }

    /// <summary>
    /// Fixed catalogue fields for the purchase item. Only status, notes, next action and the two
    /// timestamps vary between RED, AMBER and GREEN.
    /// </summary>
    private static ProjectReadinessItemDto PurchaseGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt)
        => new(
            PilotPurchaseKey,
            "0. Controlled pilot slice",
            "Purchase",
            "PO/GRN/PI",
            "Purchase receiving to stock/cost",
            "/purchase/invoices",
            "BACKEND",
            status,
            1,
            "PO -> GRN -> PI source chain posts stock/cost, PI GL and input VAT correctly, and barcode labels can be printed after purchase entry.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Derives the sales/POS gate from submitted sales invoices, POS receipts and POS returns,
    /// checking split tenders, return approval, refunds, stock movement, GL balance and VAT.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> SalesPosGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // doc_gl groups GL rows for every submitted SI/POS/SR. split_tender inner-joins positive,
        // non-deleted payments, so documents without payments drop out, and two or more rows mean
        // a split tender. pos_returns keeps SR documents whose ref_doc_id points at a non-deleted
        // POS of the same company and whose extra JSON has posAction RETURN. Approval needs both
        // managerApprovedBy and reasonCode non-blank after trimming. VatDocs uses abs(vat), so
        // negative return VAT still counts. Unlike the purchase query, LastEvidenceAt here reads
        // no audit log.
        const string sql = """
WITH submitted_docs AS (
  SELECT d.*
  FROM doc d
  WHERE d.company_id = @CompanyId
    AND d.doc_type IN ('SI','POS','SR')
    AND d.status = 'SUBMITTED'
    AND NOT d.is_deleted
),
doc_gl AS (
  SELECT d.id,
         d.doc_type,
         COUNT(g.id)::int AS gl_rows,
         ROUND(COALESCE(SUM(g.debit - g.credit), 0), 2) AS delta
  FROM submitted_docs d
  LEFT JOIN gl_entry g ON g.doc_id = d.id AND NOT g.is_deleted
  GROUP BY d.id, d.doc_type
),
split_tender AS (
  SELECT d.id, d.doc_type, COUNT(p.id)::int AS tender_rows
  FROM submitted_docs d
  JOIN doc_payment p ON p.doc_id = d.id AND p.amount > 0 AND NOT p.is_deleted
  WHERE d.doc_type IN ('SI','POS')
  GROUP BY d.id, d.doc_type
),
pos_returns AS (
  SELECT sr.*
  FROM submitted_docs sr
  JOIN doc original
       ON original.id = sr.ref_doc_id
      AND original.company_id = sr.company_id
      AND original.doc_type = 'POS'
      AND NOT original.is_deleted
  WHERE sr.doc_type = 'SR'
    AND COALESCE(sr.extra->>'posAction', '') = 'RETURN'
)
SELECT
  COALESCE((SELECT COUNT(*)::int FROM submitted_docs WHERE doc_type = 'SI'), 0) AS SubmittedSi,
  COALESCE((SELECT COUNT(*)::int FROM submitted_docs WHERE doc_type = 'POS'), 0) AS SubmittedPos,
  COALESCE((SELECT COUNT(*)::int FROM pos_returns), 0) AS SubmittedPosReturns,
  COALESCE((
    SELECT COUNT(*)::int FROM split_tender
    WHERE doc_type = 'SI' AND tender_rows >= 2
  ), 0) AS SiSplitTenderDocs,
  COALESCE((
    SELECT COUNT(*)::int FROM split_tender
    WHERE doc_type = 'POS' AND tender_rows >= 2
  ), 0) AS PosSplitTenderDocs,
  COALESCE((
    SELECT COUNT(*)::int
    FROM pos_returns
    WHERE length(trim(COALESCE(extra->>'managerApprovedBy', ''))) > 0
      AND length(trim(COALESCE(extra->>'reasonCode', ''))) > 0
  ), 0) AS ReturnApprovalDocs,
  COALESCE((
    SELECT COUNT(DISTINCT d.id)::int
    FROM pos_returns d
    JOIN doc_payment p ON p.doc_id = d.id AND p.amount > 0 AND NOT p.is_deleted
  ), 0) AS ReturnRefundDocs,
  COALESCE((
    SELECT COUNT(DISTINCT s.doc_id)::int
    FROM stock_ledger s
    JOIN submitted_docs d ON d.id = s.doc_id
    WHERE d.doc_type IN ('SI','POS')
      AND s.qty_out > 0
      AND s.value_delta < 0
      AND NOT s.is_reversal
      AND NOT s.is_deleted
  ), 0) AS StockOutDocs,
  COALESCE((
    SELECT COUNT(DISTINCT s.doc_id)::int
    FROM stock_ledger s
    JOIN pos_returns d ON d.id = s.doc_id
    WHERE s.qty_in > 0
      AND s.value_delta > 0
      AND NOT s.is_reversal
      AND NOT s.is_deleted
  ), 0) AS ReturnStockDocs,
  COALESCE((
    SELECT COUNT(*)::int
    FROM doc_gl
    WHERE gl_rows > 0 AND abs(delta) <= 0.01
  ), 0) AS BalancedGlDocs,
  COALESCE((
    SELECT COUNT(DISTINCT v.doc_id)::int
    FROM vat_entry v
    JOIN submitted_docs d ON d.id = v.doc_id
    WHERE abs(v.vat) > 0 AND NOT v.is_deleted
  ), 0) AS VatDocs,
  NULLIF(GREATEST(
      COALESCE((SELECT MAX(updated_at) FROM submitted_docs), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(s.posted_at)
        FROM stock_ledger s JOIN submitted_docs d ON d.id = s.doc_id
        WHERE NOT s.is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(g.posted_at)
        FROM gl_entry g JOIN submitted_docs d ON d.id = g.doc_id
        WHERE NOT g.is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(v.posted_at)
        FROM vat_entry v JOIN submitted_docs d ON d.id = v.doc_id
        WHERE NOT v.is_deleted
      ), '-infinity'::timestamptz)
    ), '-infinity'::timestamptz) AS LastEvidenceAt
""";

        // Like the purchase query, this aggregate always returns one row.
        var row = await conn.QuerySingleAsync<SalesPosGateRow>(
            new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        var missing = new List<string>();
        if (row.SubmittedSi <= 0) missing.Add("submitted sales invoice");
        if (row.SubmittedPos <= 0) missing.Add("submitted POS receipt");
        if (row.SubmittedPosReturns <= 0) missing.Add("POS return/refund");
        if (row.SiSplitTenderDocs <= 0) missing.Add("sales invoice payment grid/split tender");
        if (row.PosSplitTenderDocs <= 0) missing.Add("POS split tender");
        if (row.ReturnApprovalDocs <= 0) missing.Add("manager approval and reason");
        if (row.ReturnRefundDocs <= 0) missing.Add("refund payment row");
        // These thresholds count distinct documents regardless of type. For example, two POS
        // receipts with stock-out rows give StockOutDocs 2 and satisfy the check without any
        // invoice stock-out.
        if (row.StockOutDocs < 2) missing.Add("SI/POS stock-out ledgers");
        if (row.ReturnStockDocs <= 0) missing.Add("return stock-in ledger");
        // Three balanced GL documents and three VAT documents are needed. Any three submitted SI,
        // POS or SR documents meet each count.
        if (row.BalancedGlDocs < 3) missing.Add("balanced SI/POS/SR GL postings");
        if (row.VatDocs < 3) missing.Add("SI/POS/SR VAT postings");

        var lastEvidenceAt = ToOffset(row.LastEvidenceAt);
        // RED only when the invoice or the POS receipt is absent. A company with both but no POS
        // return lands in AMBER, with the return, approval and refund labels missing.
        if (row.SubmittedSi <= 0 || row.SubmittedPos <= 0)
        {
            return SalesPosGate(
                "RED",
                "Derived from sales/POS evidence: missing " + string.Join(", ", missing) + ".",
                "Post a pilot sales invoice and POS receipt with split tenders, then process a supervised POS return/refund.",
                null,
                lastEvidenceAt);
        }

        if (missing.Count > 0)
        {
            return SalesPosGate(
                "AMBER",
                $"Derived from sales/POS evidence: SI {row.SubmittedSi}, POS {row.SubmittedPos}, POS returns {row.SubmittedPosReturns}; missing {string.Join(", ", missing)}.",
                "Complete sales/POS pilot evidence: " + string.Join(", ", missing) + ".",
                null,
                lastEvidenceAt);
        }

        return SalesPosGate(
            "GREEN",
            "Derived from sales/POS evidence: SI and POS split tenders posted, POS return/refund approved with reason, stock/GL/VAT evidence complete.",
            "Keep sales invoice, POS checkout, return/refund approval and posting evidence current during the pilot.",
            lastEvidenceAt,
            lastEvidenceAt);
    }

    /// <summary>
    /// Fixed catalogue fields for the sales/POS item, routed to /pos. The callers above supply the
    /// evidence-derived parts.
    /// </summary>
    private static ProjectReadinessItemDto SalesPosGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt)
        => new(
            PilotSalesPosKey,
            "0. Controlled pilot slice",
            "Sales/POS",
            "Invoice/POS",
            "Sales and POS checkout",
            "/pos",
            "BACKEND",
            status,
            1,
            "Sales invoice and POS receipt post with split payment grids; POS return/refund requires manager approval and reason; stock, GL and VAT postings are correct.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Judges day end from the latest locked day close only, with one extra query to tell "no close
    /// at all" apart from "closes exist but none locked".
    /// </summary>
    private static async Task<ProjectReadinessItemDto> DayEndGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // Counts any non-deleted day_close, locked or not. It only picks between RED and AMBER
        // when no locked close is found.
        const string hasAnySql = """
SELECT EXISTS (
  SELECT 1 FROM day_close WHERE company_id = @CompanyId AND NOT is_deleted
)
""";
        var hasAny = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(hasAnySql, new { CompanyId = companyId }, cancellationToken: ct));

        // Picks the single latest locked close by close_date, then closed_at. Shift and sales
        // totals come from dbs_snapshot JSON, where missing keys become 0. Closed-shift and
        // denomination counts look at real pos_shift rows of the same branch opened on the close
        // date. Denomination evidence needs z_report denominations to be a non-empty JSON array.
        // Share evidence counts DAY_CLOSE share_log rows that are QUEUED or SENT.
        const string sql = """
SELECT dc.id AS Id,
       dc.close_date AS CloseDate,
       dc.closed_at AS ClosedAt,
       dc.locked AS Locked,
       ROUND(dc.cash_counted, 2) AS CashCounted,
       ROUND(dc.expected_cash, 2) AS ExpectedCash,
       ROUND(dc.variance, 2) AS Variance,
       COALESCE((dc.dbs_snapshot->'totals'->>'shiftCount')::int, 0) AS ShiftCount,
       COALESCE((dc.dbs_snapshot->'totals'->>'salesCount')::int, 0) AS SalesCount,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'posOverShort')::numeric, 0), 2) AS PosOverShort,
       COALESCE((
         SELECT COUNT(*)::int
         FROM pos_shift s
         WHERE s.company_id = dc.company_id AND s.branch_id = dc.branch_id
           AND s.opened_at::date = dc.close_date AND s.closed_at IS NOT NULL
           AND NOT s.is_deleted
       ), 0) AS ClosedShiftCount,
       COALESCE((
         SELECT COUNT(*)::int
         FROM pos_shift s
         WHERE s.company_id = dc.company_id AND s.branch_id = dc.branch_id
           AND s.opened_at::date = dc.close_date AND s.closed_at IS NOT NULL
           AND jsonb_typeof(s.z_report->'denominations') = 'array'
           AND jsonb_array_length(s.z_report->'denominations') > 0
           AND NOT s.is_deleted
       ), 0) AS DenominationShiftCount,
       COALESCE((
         SELECT COUNT(*)::int
         FROM share_log sl
         WHERE sl.company_id = dc.company_id AND sl.entity_type = 'DAY_CLOSE'
           AND sl.entity_id = dc.id AND sl.status IN ('QUEUED','SENT')
           AND NOT sl.is_deleted
       ), 0) AS ShareEvidenceCount
FROM day_close dc
WHERE dc.company_id = @CompanyId AND dc.locked AND NOT dc.is_deleted
ORDER BY dc.close_date DESC, dc.closed_at DESC
LIMIT 1
""";
        // Returns null when the company has no locked, non-deleted close, which the next branch
        // handles.
        var row = await conn.QuerySingleOrDefaultAsync<DayEndGateRow>(
            new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        // Without a locked close, the status is RED if no day close exists and AMBER if only
        // unlocked ones do. Both timestamps are left null either way.
        if (row is null)
        {
            return DayEndGate(
                hasAny ? "AMBER" : "RED",
                hasAny
                    ? "Latest day-end evidence exists, but no locked branch/day close is available."
                    : "Derived from day_close: no locked day close exists yet.",
                hasAny
                    ? "Lock a branch day close after closing all POS shifts."
                    : "Run POS sale, close shift with denominations, run day-end, and queue DBS sharing evidence.",
                null,
                null);
        }

        // Checks that counted minus expected equals the stored variance within 0.01. For example,
        // counted 100.00, expected 98.50 and variance 1.50 leave 0 and reconcile, while variance
        // 1.00 leaves 0.50 and is flagged.
        var cashReconciles = Math.Abs(row.CashCounted - row.ExpectedCash - row.Variance) <= 0.01m;
        var missing = new List<string>();
        // A shift counts only when the snapshot reports one and a closed pos_shift row also exists
        // for that branch and date.
        if (row.ShiftCount <= 0 || row.ClosedShiftCount <= 0) missing.Add("no closed POS shift");
        if (row.SalesCount <= 0) missing.Add("no POS sale");
        if (row.DenominationShiftCount <= 0) missing.Add("no denomination count");
        if (!cashReconciles) missing.Add("cash variance arithmetic mismatch");
        if (row.ShareEvidenceCount <= 0) missing.Add("no DBS share evidence");

        // Once a locked close exists, the gate is never RED. Any gap gives AMBER, dated by the
        // close's closed_at time.
        if (missing.Count > 0)
        {
            return DayEndGate(
                "AMBER",
                $"Derived from day_close {row.CloseDate:yyyy-MM-dd}: partial evidence; {string.Join(", ", missing)}.",
                $"Complete day-end evidence for {row.CloseDate:yyyy-MM-dd}: {string.Join(", ", missing)}.",
                null,
                ToOffset(row.ClosedAt));
        }

        // GREEN stamps both timestamps with the close's closed_at time and reports the stored
        // variance to two decimals.
        return DayEndGate(
            "GREEN",
            $"Derived from day_close {row.CloseDate:yyyy-MM-dd}: {row.ShiftCount} shift(s), {row.SalesCount} sale(s), cash variance {row.Variance:0.00}, DBS share evidence {row.ShareEvidenceCount}.",
            "Keep daily close, Z-report, DBS sharing and over/short evidence current during the pilot.",
            ToOffset(row.ClosedAt),
            ToOffset(row.ClosedAt));
    }

    /// <summary>
    /// Fixed catalogue fields for the day-end item, routed to /pos/day-close. The acceptance text
    /// is descriptive only, and DayEndGateAsync checks its evidence separately.
    /// </summary>
    private static ProjectReadinessItemDto DayEndGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt)
        => new(
            PilotDayEndKey,
            "0. Controlled pilot slice",
            "POS",
            "Day end",
            "Cash close and day-end lock",
            "/pos/day-close",
            "BACKEND",
            status,
            1,
            "Shift close denominations, day-end DBS, cash variance posting and cash-in-hand/contra deposit reconcile to GL cash.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);
}
