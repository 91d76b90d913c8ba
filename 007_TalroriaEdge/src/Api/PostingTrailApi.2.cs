using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// The posting trail of a document. Given a document number or a document
/// id, return its header, every gl_entry line resolved to account
/// code/name/root/type and to party, cost center, job center, project
/// center and against-doc; the stock_ledger qty/value columns; the
/// vat_entry rows with VAT-201 box and filed status; and the debit and
/// credit totals with whether they balance.
/// </summary>
internal static class PostingTrailApi
{
    /// <summary>Head row only (pure projection).</summary>
    private sealed class DocHeadRow
    {
        public Guid    id          { get; set; }
        public string  doc_no      { get; set; } = "";
        public string  doc_type    { get; set; } = "";
        /// <summary>
        /// Only the date part reaches the response, formatted as yyyy-MM-dd.
        /// </summary>
        public DateTime doc_date   { get; set; }
        public string  status      { get; set; } = "";
        public decimal grand_total { get; set; }
        public decimal taxable     { get; set; }
        public decimal vat_total   { get; set; }
        public string  currency    { get; set; } = "";
        public decimal fx_rate     { get; set; }
        public DateTime? posted_at { get; set; }
        /// <summary>
        /// The lookup orders by this descending, so a higher value is a later amendment and the one
        /// returned.
        /// </summary>
        public int     amend_seq   { get; set; }
        public string? party_name  { get; set; }
        public string? party_code  { get; set; }
    }

    /// <summary>GL-entry-level pure projection.</summary>
    private sealed class GlRow
    {
        /// <summary>
        /// GL lines come back ordered by this number.
        /// </summary>
        public int     entry_no          { get; set; }
        public string  account_code      { get; set; } = "";
        public string  account_name      { get; set; } = "";
        /// <summary>
        /// root and account_type come straight from the account row, joined with an inner join, so
        /// they are never null here.
        /// </summary>
        public string  root              { get; set; } = "";
        public string  account_type      { get; set; } = "";
        public decimal debit             { get; set; }
        public decimal credit            { get; set; }
        public string? narration         { get; set; }
        public bool    is_reversal       { get; set; }
        /// <summary>
        /// These names are null when the entry has no party or centre, because each is a left join.
        /// </summary>
        public string? party_name        { get; set; }
        public string? cost_center_name  { get; set; }
        public string? job_center_name   { get; set; }
        public string? project_center_name { get; set; }
        /// <summary>
        /// Null when the entry has no against-doc or that doc id does not resolve.
        /// </summary>
        public string? against_doc_no    { get; set; }
    }

    /// <summary>Stock-ledger line-level pure projection.</summary>
    private sealed class StockRow
    {
        /// <summary>
        /// Item code and name come from an inner join, so a stock row whose item is missing is left
        /// out.
        /// </summary>
        public string  item_code       { get; set; } = "";
        public string  item_name       { get; set; } = "";
        /// <summary>
        /// Warehouse code and name are null when the row has no warehouse.
        /// </summary>
        public string? warehouse_code  { get; set; }
        public string? warehouse_name  { get; set; }
        public decimal qty_in          { get; set; }
        public decimal qty_out         { get; set; }
        public decimal rate            { get; set; }
        public decimal value_delta     { get; set; }
        public decimal balance_qty     { get; set; }
        public decimal balance_value   { get; set; }
        /// <summary>
        /// Nullable, because the column may carry no moving average after the movement.
        /// </summary>
        public decimal? mavg_after     { get; set; }
        public bool    is_reversal     { get; set; }
    }

    /// <summary>VAT-entry line-level pure projection.</summary>
    private sealed class VatRow
    {
        /// <summary>
        /// VAT rows sort by direction, then tax code. Rows without a tax code get a null code and
        /// name from the left join.
        /// </summary>
        public string  direction   { get; set; } = "";
        public string? tax_code    { get; set; }
        public string? tax_name    { get; set; }
        public decimal taxable     { get; set; }
        public decimal vat         { get; set; }
        /// <summary>
        /// Null when the entry carries no VAT-201 box.
        /// </summary>
        public short?  vat201_box  { get; set; }
        /// <summary>
        /// Computed in SQL as return_id IS NOT NULL. It is never read from a stored flag.
        /// </summary>
        public bool    filed       { get; set; }
    }

    /// <summary>
    /// Looks the document up by id or by number within the caller's
    /// company (latest amendment first), then reads its GL entries, stock
    /// ledger rows and VAT entries, one query each, and sums debit and
    /// credit. The view is pure read.
    /// </summary>
    public static async Task<IResult> TrailAsync(string? docNo, Guid? docId,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Client-input guard first: with neither a number nor an id there is
        // nothing to look up, so this is a validation error.
        if (string.IsNullOrWhiteSpace(docNo) && docId is null)
            return ApiErrors.Validation("Give a document number to see what it posted.");

        // ── 1. The caller's company.
        var companyId = await scope.CompanyIdAsync(ct);

        // ── 2. One connection for every query below.
        await using var conn = await db.OpenConnectionAsync(ct);

        // ── 3. Head first — everything else resolves against doc.id. By id
        // or by doc no within the company, the latest amendment wins.
        var head = await conn.QuerySingleOrDefaultAsync<DocHeadRow>(
            new CommandDefinition(@"SELECT d.id, d.doc_no, d.doc_type, d.doc_date, d.status, d.grand_total,
       d.taxable, d.vat_total, d.currency, d.fx_rate, d.posted_at, d.amend_seq,
       p.name AS party_name, p.code AS party_code
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId
  AND NOT d.is_deleted
  AND (@DocId::uuid IS NOT NULL AND d.id = @DocId::uuid
       OR @DocNo::text IS NOT NULL AND upper(d.doc_no) = upper(@DocNo::text))
ORDER BY d.amend_seq DESC
LIMIT 1",
                new { CompanyId = companyId, DocId = docId, DocNo = docNo },
                cancellationToken: ct));

        // Null when nothing matches in this company or every match is soft-deleted. When both an
        // id and a number are given, a row matching either one counts, and the highest amend_seq
        // among them is returned.
        if (head is null)
        {
            // The message echoes the number when one was given, else the id.
            return ApiErrors.NotFound("No document '" + (docNo ?? docId?.ToString()) + "' in this company.");
        }

        // ── 4. GL entries by doc_id — not doc_no, in case two docs share a no.
        var gl = (await conn.QueryAsync<GlRow>(
            new CommandDefinition(@"SELECT g.entry_no, a.code AS account_code, a.name AS account_name, a.root,
       a.account_type, g.debit, g.credit, g.narration, g.is_reversal,
       p.name AS party_name, cc.name AS cost_center_name, jc.name AS job_center_name,
       pc.name AS project_center_name,
       ad.doc_no AS against_doc_no
FROM gl_entry g
JOIN account a       ON a.id = g.account_id
LEFT JOIN party p    ON p.id = g.party_id
LEFT JOIN cost_center cc ON cc.id = g.cost_center_id
LEFT JOIN job_center jc ON jc.id = g.job_center_id
LEFT JOIN project_center pc ON pc.id = g.project_center_id
LEFT JOIN doc ad     ON ad.id = g.against_doc_id
WHERE g.doc_id = @DocId AND NOT g.is_deleted
ORDER BY g.entry_no",
                new { DocId = head.id }, cancellationToken: ct))).ToList();

        // ── 5. Stock ledger rows for this doc (qty + value per item), joined
        // to item and warehouse — warehouse is optional.
        var stock = (await conn.QueryAsync<StockRow>(
            new CommandDefinition(@"SELECT i.code AS item_code, i.name AS item_name,
       w.code AS warehouse_code, w.name AS warehouse_name,
       s.qty_in, s.qty_out, s.rate, s.value_delta,
       s.balance_qty, s.balance_value, s.mavg_after, s.is_reversal
FROM stock_ledger s
JOIN item i          ON i.id = s.item_id
LEFT JOIN warehouse w ON w.id = s.warehouse_id
WHERE s.doc_id = @DocId AND NOT s.is_deleted
ORDER BY i.code",
                new { DocId = head.id }, cancellationToken: ct))).ToList();

        // ── 6. VAT entries — the tax code name, and whether the entry has
        // been swept into a return (return_id is set).
        var vat = (await conn.QueryAsync<VatRow>(
            new CommandDefinition(@"SELECT v.direction, t.code AS tax_code, t.name AS tax_name,
       v.taxable, v.vat, v.vat201_box,
       (v.return_id IS NOT NULL) AS filed
FROM vat_entry v
LEFT JOIN tax_code t ON t.id = v.tax_code_id
WHERE v.doc_id = @DocId AND NOT v.is_deleted
ORDER BY v.direction, t.code",
                new { DocId = head.id }, cancellationToken: ct))).ToList();

        // ── 7. Dr/Cr totals over every GL entry.
        decimal dr = gl.Sum(g => g.debit);
        // The balance check compares the decimals exactly, so a 0.01 gap reports unbalanced. For
        // example, debits of 100.00 and 15.00 against one credit of 115.00 balance. A document
        // with no GL entries sums to 0 and 0, so it reports balanced.
        decimal cr = gl.Sum(g => g.credit);

        // posted_at is stamped as UTC without converting it, so the "O" string ends in Z. If the
        // column stops holding UTC, the shown instant will be off by the offset. doc_date keeps
        // only its date part, so any time of day is dropped.
        return TypedResults.Ok(new PostingTrailDto(
            head.id, head.doc_no, head.doc_type,
            head.doc_date.ToString("yyyy-MM-dd"), head.status,
            head.party_code, head.party_name,
            head.currency, head.fx_rate,
            head.taxable, head.vat_total, head.grand_total,
            head.posted_at is null ? null : DateTime.SpecifyKind(head.posted_at.Value, DateTimeKind.Utc).ToString("O"),
            head.amend_seq,                                  // which rev this is
            dr, cr, dr == cr,                                // the Dr==Cr check
            gl.Select(g => new PostingTrailGlDto(
                g.entry_no, g.account_code, g.account_name, g.root,
                g.account_type, g.debit, g.credit, g.party_name,
                g.cost_center_name, g.against_doc_no, g.narration,
                g.is_reversal, g.job_center_name, g.project_center_name)).ToList(),
            stock.Select(s => new PostingTrailStockDto(
                s.item_code, s.item_name, s.warehouse_code, s.warehouse_name,
                s.qty_in, s.qty_out, s.rate, s.value_delta,
                s.balance_qty, s.balance_value, s.mavg_after,
                s.is_reversal)).ToList(),
            vat.Select(v => new PostingTrailVatDto(
                v.direction, v.tax_code, v.tax_name,
                v.taxable, v.vat, v.vat201_box, v.filed)).ToList()));
    }
}
