using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// The credit-note VAT repair behind admin/repair/credit-note-vat (RepairApi): posted credit notes (SR, PR)
/// whose lines are not subject to VAT (no tax on a non-reverse-charge code) but whose VAT book holds nothing
/// for that tax code — neither base nor tax, so the return never shows their base. The missing row is what
/// the VAT engine (VatPoster) writes for such a line group: the credit note's direction (SR OUTPUT in the sale
/// box, PR INPUT in the purchase box), the negative net in base currency, no tax. A document in a filed VAT
/// month (a FILED vat_return for its month, or a VAT row already swept into a return) is only reported, never
/// changed. Nothing is written unless apply is true; everything is written in one transaction.
/// </summary>
internal static class CreditNoteVatRepair
{
    /// <summary>One VAT row the repair adds (or would add): document, tax code and the base it carries.</summary>
    public sealed record Fix(Guid DocId, string DocNo, string DocType, string TaxCode, decimal Taxable);

    /// <summary>
    /// Applied: rows were written. CorrectedDocuments: the documents corrected (or, on a dry run, that would
    /// be). FiledDocuments: the documents left alone because their VAT month is filed.
    /// </summary>
    public sealed record Result(bool Applied, List<string> CorrectedDocuments, List<string> FiledDocuments, List<Fix> Rows);

    private sealed class Candidate
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public Guid TaxCodeId { get; set; }
        public string TaxCode { get; set; } = "";
        public short? BoxSale { get; set; }
        public short? BoxPurchase { get; set; }
        public decimal Net { get; set; }
        public bool Filed { get; set; }
    }

    public static async Task<Result> RunAsync(NpgsqlConnection conn, Guid companyId, Guid userId, bool apply, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(ct);
        var candidates = (await conn.QueryAsync<Candidate>(new CommandDefinition(
            """
            WITH groups AS (
              SELECT d.id AS doc_id, d.doc_no, d.doc_type, d.doc_date, l.tax_code_id,
                     round(SUM(l.line_total - l.vat_amt) * COALESCE(NULLIF(d.fx_rate, 0), 1), 2) AS net
              FROM doc d
              JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
              WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type IN ('SR', 'PR')
                AND d.status IN ('SUBMITTED', 'AMENDED') AND l.tax_code_id IS NOT NULL
              GROUP BY d.id, d.doc_no, d.doc_type, d.doc_date, d.fx_rate, l.tax_code_id
              HAVING SUM(l.vat_amt) = 0 AND SUM(l.line_total - l.vat_amt) <> 0
            )
            SELECT g.doc_id AS DocId, g.doc_no AS DocNo, g.doc_type AS DocType, g.tax_code_id AS TaxCodeId,
                   t.code AS TaxCode, t.vat_box_sale AS BoxSale, t.vat_box_purchase AS BoxPurchase, g.net AS Net,
                   (EXISTS (SELECT 1 FROM vat_return r
                            WHERE r.company_id = @CompanyId AND r.status = 'FILED' AND NOT r.is_deleted
                              AND r.period = to_char(g.doc_date, 'YYYY-MM'))
                    OR EXISTS (SELECT 1 FROM vat_entry v
                               WHERE v.doc_id = g.doc_id AND v.return_id IS NOT NULL AND NOT v.is_deleted)) AS Filed
            FROM groups g
            JOIN tax_code t ON t.id = g.tax_code_id
            WHERE t.kind IS DISTINCT FROM 'RCM'
              AND NOT EXISTS (SELECT 1 FROM vat_entry v
                              WHERE v.doc_id = g.doc_id AND v.tax_code_id = g.tax_code_id AND NOT v.is_deleted
                                AND (v.taxable <> 0 OR v.vat <> 0))
            ORDER BY g.doc_no, t.code
            """, new { CompanyId = companyId }, tx, cancellationToken: ct))).ToList();

        var open = candidates.Where(c => !c.Filed).ToList();
        var rows = open.Select(c => new Fix(c.DocId, c.DocNo, c.DocType, c.TaxCode, -c.Net)).ToList();
        if (apply)
        {
            foreach (var c in open)
            {
                var sale = c.DocType == "SR";
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO vat_entry
                      (company_id, doc_id, direction, tax_code_id, taxable, vat, vat201_box, rcm_category_id, emirate_code, posted_at, updated_by)
                    VALUES
                      (@CompanyId, @DocId, @Direction, @TaxCodeId, @Taxable, 0, @Box, NULL,
                       (SELECT v.emirate_code FROM vat_entry v WHERE v.doc_id = @DocId AND v.emirate_code IS NOT NULL LIMIT 1),
                       now(), @UserId)
                    """,
                    new
                    {
                        CompanyId = companyId, c.DocId, Direction = sale ? "OUTPUT" : "INPUT", c.TaxCodeId,
                        Taxable = -c.Net, Box = sale ? c.BoxSale : c.BoxPurchase, UserId = userId,
                    }, tx, cancellationToken: ct));
            }
            await tx.CommitAsync(ct);
        }
        return new Result(apply && open.Count > 0,
            open.Select(c => c.DocNo).Distinct().ToList(),
            candidates.Where(c => c.Filed).Select(c => c.DocNo).Distinct().ToList(),
            rows);
    }
}
