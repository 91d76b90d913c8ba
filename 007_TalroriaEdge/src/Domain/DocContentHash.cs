/*
 * Builds a SHA256 fingerprint of a document's header and line fields, so two reads of the same
 * document give the same hash. Both queries run on the caller's connection and transaction. The
 * header row is read first, and the lines are only read once it exists. All fields are joined into
 * one text block with '|' between fields and a newline before each line. Decimals go through N, so
 * formatting does not depend on the server's culture.
 */
using Dapper;
using Npgsql;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Talroria.Edge.Domain;

/// <summary>
/// Computes a SHA256 hash over the posting-significant fields of a document and its lines.
/// Decimals are formatted invariantly with four decimal places.
/// </summary>
public static class DocContentHash
{
    public static async Task<string> ComputeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        // Nullable totals are turned into zero here, so a NULL subtotal hashes the same as 0. Both
        // a missing and an empty 'discountAfterTax' key in the JSON extra column become 0.
        const string headSql = """
SELECT doc_type AS DocType, doc_date AS DocDate, party_id AS PartyId,
       warehouse_id AS WarehouseId, branch_id AS BranchId, currency AS Currency,
       fx_rate AS FxRate, payment_terms_days AS PaymentTermsDays,
       COALESCE(subtotal,0) AS Subtotal, COALESCE(doc_discount,0) AS DocDiscount,
       COALESCE(taxable,0) AS Taxable, COALESCE(vat_total,0) AS VatTotal,
       COALESCE(rounding,0) AS Rounding, COALESCE(grand_total,0) AS GrandTotal,
       COALESCE(NULLIF(extra->>'discountAfterTax', ''), '0')::numeric AS DiscountAfterTax
FROM doc
WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
""";
        var head = await conn.QuerySingleOrDefaultAsync<HeadRow>(new CommandDefinition(
            headSql, new { DocId = docId, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // An empty string means no matching, non-deleted document exists for this company.
        if (head is null) return "";

        // Sorting by id keeps the line order, and therefore the hash, the same on every read.
        const string lineSql = """
SELECT id AS Id, item_id AS ItemId, COALESCE(qty,0) AS Qty, COALESCE(rate,0) AS Rate,
       COALESCE(disc_pct,0) AS DiscPct, COALESCE(disc_amt,0) AS DiscAmt,
       COALESCE(line_total,0) AS LineTotal
FROM doc_line
WHERE doc_id = @DocId AND NOT is_deleted
ORDER BY id
""";
        var lines = await conn.QueryAsync<LineRow>(new CommandDefinition(
            lineSql, new { DocId = docId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        var sb = new StringBuilder(512);
        // A null PartyId, WarehouseId or BranchId adds nothing, leaving two '|' side by side.
        sb.Append(head.DocType).Append('|')
          .Append(head.DocDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('|')
          .Append(head.PartyId).Append('|')
          .Append(head.WarehouseId).Append('|')
          .Append(head.BranchId).Append('|')
          .Append(head.Currency).Append('|')
          .Append(N(head.FxRate)).Append('|')
          .Append(head.PaymentTermsDays.ToString(CultureInfo.InvariantCulture)).Append('|')
          .Append(N(head.Subtotal)).Append('|')
          .Append(N(head.DocDiscount)).Append('|')
          .Append(N(head.Taxable)).Append('|')
          .Append(N(head.VatTotal)).Append('|')
          .Append(N(head.Rounding)).Append('|')
          .Append(N(head.GrandTotal));
        // The marker is added only when the value is nonzero, so documents without it keep the
        // header text they had before.
        if (head.DiscountAfterTax != 0m) sb.Append("|ATD:").Append(N(head.DiscountAfterTax));

        foreach (var row in lines)
        {
            // The line id itself is not hashed and only sets the order, so two lines with the same
            // values in swapped ids give the same text.
            sb.Append("\nL|").Append(row.ItemId).Append('|').Append(N(row.Qty)).Append('|').Append(N(row.Rate))
              .Append('|').Append(N(row.DiscPct)).Append('|').Append(N(row.DiscAmt)).Append('|').Append(N(row.LineTotal));
        }

        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// For example, 1.5m becomes "1.5000" and 2.34567m becomes "2.3457". Values that differ only
    /// past the fourth decimal therefore hash the same.
    /// </summary>
    private static string N(decimal value) => value.ToString("F4", CultureInfo.InvariantCulture);

    private sealed record HeadRow(
        string DocType,
        DateTime DocDate,
        Guid? PartyId,
        Guid? WarehouseId,
        Guid? BranchId,
        string Currency,
        decimal FxRate,
        int PaymentTermsDays,
        decimal Subtotal,
        decimal DocDiscount,
        decimal Taxable,
        decimal VatTotal,
        decimal Rounding,
        decimal GrandTotal,
        decimal DiscountAfterTax);

    private sealed record LineRow(
        Guid Id,
        Guid? ItemId,
        decimal Qty,
        decimal Rate,
        decimal DiscPct,
        decimal DiscAmt,
        decimal LineTotal);
}
