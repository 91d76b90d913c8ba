/*
 * Reads print figures straight from PostgreSQL through Dapper on a connection the caller already
 * opened. StageAsync loads one document and, only for an STI document, builds a title in English
 * and Arabic plus its amounts. DeductedAsync reads the job's ledger entries after its latest
 * reversal and lists each deducted stage invoice with its share of reversed VAT. It also returns a
 * gross total. The two methods share no state and can run in either order.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Printing;

/// <summary>
/// Document-level data for the progress-invoice lifecycle rendering.
///
/// The print SQL (JobPayloads.Sql) rides inside PrintAssembler.AssemblePublicPayloadsAsync's
/// CLOSED column whitelist, which has no subquery/join support — so the staging figures and the
/// running "deducted" refs are fetched HERE, by DocEngine (outside the broker hash domain),
/// and handed to the template as extra context keys. The job document these parent rows get
/// printed under already carries the same approved-stage fields the app's
/// GarageLifecycleSection INFO collector prints alongside these parents today.
/// </summary>
public static class GarageStagePrint
{
    /// <summary>
    /// The STAGE parent's bilingual staging figures — title, the stage's approved net, its taxable
    /// share, and the running cumulative "billed so far" — from extra the same way
    /// doc-view/PreviewAsync and the prior renderer's HTML template already resolve
    /// it. Null for any non-STAGE doc.
    /// </summary>
    public static async Task<StageFigures?> StageAsync(NpgsqlConnection conn, Guid companyId, Guid docId,
        CancellationToken ct)
    {
        // NULLIF turns an empty extra value into NULL before the cast, so a blank entry reads as
        // missing rather than failing the cast. The job number falls back to extra's stageJobNo
        // when there is no linked job row.
        const string sql = """
SELECT d.doc_type, d.taxable, d.grand_total, COALESCE(j.doc_no, d.extra->>'stageJobNo'),
       NULLIF(d.extra->>'stageNo', '')::int, NULLIF(d.extra->>'stagePercent', '')::numeric,
       NULLIF(d.extra->>'stageApprovedNet', '')::numeric, NULLIF(d.extra->>'stageBilledGrossBefore', '')::numeric
FROM doc d LEFT JOIN doc j ON j.id = d.garage_job_id
WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
""";
        // The target is a nullable tuple, so when no row matches, found is null rather than a
        // default tuple.
        var found = await conn.QuerySingleOrDefaultAsync<(string Dt, decimal Tax, decimal Gross, string? JobNo,
            int? StageNo, decimal? Pct, decimal? ApprovedNet, decimal? BilledBefore)?>(new CommandDefinition(
            sql, new { Id = docId, CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // This single pattern returns null both when there is no row and when doc_type is anything
        // other than "STI".
        if (found is not { Dt: "STI" } r)
            return null;

        // A missing percent prints as "0". 33.333 prints as "33.33" and 50.00 as "50".
        string pct = (r.Pct ?? 0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        int stageNo = r.StageNo ?? 1;
        string jobNo = r.JobNo ?? "";
        // BilledSoFar adds this invoice's gross to the gross billed before it, so 1000 + 575 gives
        // 1575. Share is the document's own taxable column.
        return new StageFigures(
            $"TAX INVOICE - Stage {stageNo} of {jobNo} ({pct}%)",
            $"فاتورة ضريبية - المرحلة {stageNo} من {jobNo} ({pct}%)",
            r.ApprovedNet ?? 0,
            r.Tax,
            (r.BilledBefore ?? 0) + r.Gross);
    }

    /// <summary>
    /// The JOB parent's "- Deducted on Stage Invoices:" refs line, from the SAME cumulative
    /// "Stage invoice applied" gl_entry the v1 cumulative matcher reads — only
    /// since the job's LATEST active unstage/downgrade, so a recorded-refund line cannot print a
    /// once-reversed stage invoice's figure as still deducted. Empty (null → caller omits
    /// the line) when nothing was ever invoiced, or every prior stage has been reversed.
    /// </summary>
    public static async Task<Deducted?> DeductedAsync(NpgsqlConnection conn, Guid docId, CancellationToken ct)
    {
        // The cutoff keeps only entries whose entry_no is above the job's highest reversal
        // entry_no, or above 0 if there is none. Total reversed VAT is split across the stage
        // invoices in proportion to their applied net. With nets of 600 and 400 and VAT of 150,
        // that gives 90 and 60. A zero net total yields 0 instead of dividing by zero.
        const string sql = """
WITH cur AS (
    SELECT g.against_doc_id, g.narration, g.debit - g.credit AS amt
    FROM gl_entry g
    WHERE g.doc_id = @Id AND NOT g.is_deleted AND NOT g.is_reversal
      AND g.narration IN ('Stage invoice applied', 'Stage VAT reversed')
      AND g.entry_no > COALESCE((SELECT MAX(r.entry_no) FROM gl_entry r WHERE r.doc_id = @Id AND r.is_reversal AND NOT r.is_deleted), 0)
), net AS (SELECT against_doc_id AS id, SUM(amt) AS net FROM cur WHERE narration = 'Stage invoice applied' GROUP BY against_doc_id)
SELECT s.doc_no, to_char(s.doc_date, 'YYYY-MM-DD'), n.net,
       CASE WHEN tot.net = 0 THEN 0 ELSE round(tot.vat * n.net / tot.net, 2) END
FROM net n JOIN doc s ON s.id = n.id
CROSS JOIN (SELECT COALESCE(SUM(amt) FILTER (WHERE narration = 'Stage invoice applied'), 0) AS net,
                   COALESCE(SUM(amt) FILTER (WHERE narration = 'Stage VAT reversed'), 0) AS vat FROM cur) tot
ORDER BY s.doc_date, s.doc_no
""";
        // This uses the same cutoff as the first query but returns the unrounded total of reversed
        // VAT. That total does not depend on the per-row two-place rounding.
        const string reversedVatSql = """
SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g
WHERE g.doc_id = @Id AND NOT g.is_deleted AND NOT g.is_reversal AND g.narration = 'Stage VAT reversed'
  AND g.entry_no > COALESCE((SELECT MAX(r.entry_no) FROM gl_entry r WHERE r.doc_id = @Id AND r.is_reversal AND NOT r.is_deleted), 0)
""";
        // The inner join to doc drops any applied group whose against_doc_id has no doc row. Rows
        // come back ordered by date, then by number.
        var rows = (await conn.QueryAsync<(string No, string Date, decimal Net, decimal Vat)>(
            new CommandDefinition(sql, new { Id = docId }, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .AsList();
        // When there are no applied rows, the method returns before running the VAT query.
        if (rows.Count == 0)
            return null;
        decimal reversedVat = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            reversedVatSql, new { Id = docId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Each reference is printed as number, date and net plus allocated VAT, for example "S-1
        // (2024-01-05) 690.00".
        string refs = string.Join(", ", rows.Select(x => $"{x.No} ({x.Date}) {Money(x.Net + x.Vat)}"));
        // Total gross, net residual + reversed-never-applied VAT — the amount the
        // printed net-residual line (TotalDue) reconciles against.
        return new Deducted(refs, rows.Sum(x => x.Net) + reversedVat);
    }

    /// <summary>
    /// The amount uses thousands separators and at least two decimals, up to four. 1234.5 becomes
    /// "1,234.50" and 12.3456 stays "12.3456".
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,##0.00##", System.Globalization.CultureInfo.InvariantCulture);

    public sealed record StageFigures(string Title, string TitleAr, decimal ApprovedNet, decimal Share, decimal BilledSoFar);

    public sealed record Deducted(string Refs, decimal Gross);
}
