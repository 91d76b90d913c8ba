/*
 * Reports what one document posted. It resolves the document by number or id within the caller's
 * company, then reads its ledger lines, stock movements and VAT entries in sequence on one
 * connection. It gathers garage job, plate and VIN references for the document and for each ledger
 * line. It sums debits and credits to check that they balance, and folds everything into one DTO.
 * Every query after the head lookup keys only on the resolved document id.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

internal static class PostingTrailApi
{
    /// <summary>
    /// Both inputs are optional, but at least one must be present. When both are given, the SQL
    /// accepts a row that matches either the id or the number.
    /// </summary>
    public static async Task<IResult> TrailAsync(string? docNo, Guid? docId,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(docNo) && docId is null)
            return ApiErrors.Validation("Give a document number to see what it posted.");

        var companyId = await scope.CompanyIdAsync(ct);
        // The head lookup has to run first. The later queries filter by head.id and not by
        // company, so company scoping rests entirely on that lookup.
        await using var conn = await db.OpenConnectionAsync(ct);

        // The document as it stands now — the latest revision. Match on either the printed number
        // or the internal id.
        var head = await conn.QuerySingleOrDefaultAsync<DocHeadRow>(new CommandDefinition("""
            SELECT d.id, d.doc_no, d.doc_type, d.doc_date, d.status, d.grand_total,
                   d.taxable, d.vat_total, d.currency, d.fx_rate, d.posted_at, d.amend_seq,
                   p.name AS party_name, p.code AS party_code
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId
              AND NOT d.is_deleted
              AND (@DocId::uuid IS NOT NULL AND d.id = @DocId::uuid
                   OR @DocNo::text IS NOT NULL AND upper(d.doc_no) = upper(@DocNo::text))
            ORDER BY d.amend_seq DESC
            LIMIT 1
            """,
            new { CompanyId = companyId, DocId = docId, DocNo = docNo },
            cancellationToken: ct));

        // Numbers are compared upper-cased on both sides, so 'inv-1' finds 'INV-1'. The ::uuid and
        // ::text casts give the parameters a type even when they are null. The message shows docNo
        // when it was given, and the id otherwise.
        if (head is null) return ApiErrors.NotFound($"No document '{docNo ?? docId?.ToString()}' in this company.");

        // The narration expression is spliced into the SQL text. The " " and the leading space
        // before AS keep it apart from "g.credit," and the alias. The account join is inner, so
        // only entries with a matching account come back. Rows follow entry_no order.
        var gl = (await conn.QueryAsync<GlRow>(new CommandDefinition("""
            SELECT g.id AS gl_id, g.entry_no, a.code AS account_code, a.name AS account_name, a.root,
                   a.account_type, g.debit, g.credit,
            """ + " " + DocTypeNames.NarrationSql("g.narration") + """
             AS narration, g.is_reversal,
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
            ORDER BY g.entry_no
            """, new { DocId = head.id }, cancellationToken: ct))).ToList();

        // The item join is inner and the warehouse join is left, so a movement without a warehouse
        // still appears, with null warehouse fields. Rows sort by item code.
        var stock = (await conn.QueryAsync<StockRow>(new CommandDefinition("""
            SELECT i.code AS item_code, i.name AS item_name,
                   w.code AS warehouse_code, w.name AS warehouse_name,
                   s.qty_in, s.qty_out, s.rate, s.value_delta,
                   s.balance_qty, s.balance_value, s.mavg_after, s.is_reversal
            FROM stock_ledger s
            JOIN item i          ON i.id = s.item_id
            LEFT JOIN warehouse w ON w.id = s.warehouse_id
            WHERE s.doc_id = @DocId AND NOT s.is_deleted
            ORDER BY i.code
            """, new { DocId = head.id }, cancellationToken: ct))).ToList();

        // filed is true once the entry carries a return id. Rows are grouped by direction, then
        // ordered by tax code.
        var vat = (await conn.QueryAsync<VatRow>(new CommandDefinition("""
            SELECT v.direction, t.code AS tax_code, t.name AS tax_name,
                   v.taxable, v.vat, v.vat201_box,
                   (v.return_id IS NOT NULL) AS filed
            FROM vat_entry v
            LEFT JOIN tax_code t ON t.id = v.tax_code_id
            WHERE v.doc_id = @DocId AND NOT v.is_deleted
            ORDER BY v.direction, t.code
            """, new { DocId = head.id }, cancellationToken: ct))).ToList();

        // The garage references: the document's own job/plate/VIN, and the same for each of its postings.
        var docRef = GarageDocRefs.Of(await GarageDocRefs.AggregateForDocsAsync(conn, companyId, new[] { head.id }, ct), head.id);
        // References are fetched in one call for all ledger line ids. Each line then looks up its
        // own references by gl_id when the DTO is built.
        var glRefs = await GarageDocRefs.ForEntriesAsync(conn, companyId, gl.Select(g => g.gl_id), ct);

        // Totals include reversal rows. The balance test is exact decimal equality: entries of 100
        // debit and 100 credit give true, while 100.00 against 99.99 gives false. A document with
        // no ledger lines sums to 0 on both sides and counts as balanced.
        var debit = gl.Sum(g => g.debit);
        var credit = gl.Sum(g => g.credit);

        // doc_date keeps only the date part. SpecifyKind relabels posted_at as UTC without
        // shifting the clock value, so the round-trip "O" format ends in Z.
        return Results.Ok(new PostingTrailDto(
            head.id, head.doc_no, head.doc_type, head.doc_date.ToString("yyyy-MM-dd"),
            head.status, head.party_code, head.party_name, head.currency, head.fx_rate,
            head.taxable, head.vat_total, head.grand_total,
            head.posted_at is null ? null : DateTime.SpecifyKind(head.posted_at.Value, DateTimeKind.Utc).ToString("O"),
            head.amend_seq,
            debit, credit, debit == credit,
            gl.Select(g => new PostingTrailGlDto(g.entry_no, g.account_code, g.account_name, g.root, g.account_type,
                g.debit, g.credit, g.party_name, g.cost_center_name, g.against_doc_no, g.narration, g.is_reversal,
                g.job_center_name, g.project_center_name, GarageDocRefs.Of(glRefs, g.gl_id).JobNo, GarageDocRefs.Of(glRefs, g.gl_id).Plate, GarageDocRefs.Of(glRefs, g.gl_id).Vin)).ToList(),
            stock.Select(s => new PostingTrailStockDto(s.item_code, s.item_name, s.warehouse_code, s.warehouse_name,
                s.qty_in, s.qty_out, s.rate, s.value_delta, s.balance_qty, s.balance_value, s.mavg_after,
                s.is_reversal)).ToList(),
            vat.Select(v => new PostingTrailVatDto(v.direction, v.tax_code, v.tax_name,
                v.taxable, v.vat, v.vat201_box, v.filed)).ToList(),
            docRef.JobNo, docRef.Plate, docRef.Vin));
    }

    /// <summary>
    /// Property names follow the column names in snake case, so Dapper maps them by name. Only the
    /// joined party columns need aliases.
    /// </summary>
    private sealed class DocHeadRow
    {
        public Guid   id { get; set; }
        public string doc_no { get; set; } = "";
        public string doc_type { get; set; } = "";
        public DateTime doc_date { get; set; }
        public string status { get; set; } = "";
        public string currency { get; set; } = "";
        public decimal fx_rate { get; set; }
        public decimal grand_total { get; set; }
        public decimal taxable { get; set; }
        public decimal vat_total { get; set; }
        public DateTime? posted_at { get; set; }
        public int    amend_seq { get; set; }
        public string? party_name { get; set; }
        public string? party_code { get; set; }
    }

    /// <summary>
    /// gl_id is read only to key the garage reference lookup and is not copied into the output.
    /// </summary>
    private sealed class GlRow
    {
        public Guid   gl_id { get; set; }
        public int    entry_no { get; set; }
        public string account_code { get; set; } = "";
        public string account_name { get; set; } = "";
        public string root { get; set; } = "";
        public string account_type { get; set; } = "";
        public decimal debit { get; set; }
        public decimal credit { get; set; }
        public string? narration { get; set; }
        public bool    is_reversal { get; set; }
        public string? party_name { get; set; }
        public string? cost_center_name { get; set; }
        public string? job_center_name { get; set; }
        public string? project_center_name { get; set; }
        public string? against_doc_no { get; set; }
    }

    /// <summary>
    /// mavg_after is nullable because the column can be null. The other numeric fields are plain
    /// decimals.
    /// </summary>
    private sealed class StockRow
    {
        public string item_code { get; set; } = "";
        public string item_name { get; set; } = "";
        public string? warehouse_code { get; set; }
        public string? warehouse_name { get; set; }
        public decimal qty_in { get; set; }
        public decimal qty_out { get; set; }
        public decimal rate { get; set; }
        public decimal value_delta { get; set; }
        public decimal balance_qty { get; set; }
        public decimal balance_value { get; set; }
        public decimal? mavg_after { get; set; }
        public bool    is_reversal { get; set; }
    }

    /// <summary>
    /// filed is computed in the query, not stored. vat201_box is nullable for entries that carry no
    /// box.
    /// </summary>
    private sealed class VatRow
    {
        public string direction { get; set; } = "";
        public string? tax_code { get; set; }
        public string? tax_name { get; set; }
        public decimal taxable { get; set; }
        public decimal vat { get; set; }
        public short?  vat201_box { get; set; }
        public bool    filed { get; set; }
    }
}
