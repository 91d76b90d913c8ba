using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Mis-entries a document may not be submitted with: a tax or credit document dated too far ahead,
/// and an invoice that totals 0.00 without being marked as a free service.
/// </summary>
internal static class GarageDocSanity
{
    /// <summary>How far ahead a tax or credit document may be dated at submit.</summary>
    public const int MaxDaysAhead = 31;

    public static async Task<SubmitWarningDto?> BlockAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        // DaysAhead is a date difference in days against the local today, so a date 32 days after
        // today is blocked and 31 days is allowed.
        var d = await conn.QuerySingleOrDefaultAsync<(string DocType, decimal GrandTotal, int DaysAhead, bool FreeService, string DocDate)?>(
            new CommandDefinition(
                """
                SELECT d.doc_type AS DocType, d.grand_total AS GrandTotal, (d.doc_date - talroria_local_today()) AS DaysAhead,
                       COALESCE(d.extra->>'freeService', '') = 'true' AS FreeService, d.doc_date::text AS DocDate
                FROM doc d WHERE d.id = @DocId AND d.company_id = @CompanyId
                """,
                new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A document not found in this company returns no warning, which lets the submit go on.
        if (d is null) return null;

        if (d.Value.DocType is "SI" or "SR" or "CN" && d.Value.DaysAhead > MaxDaysAhead)
            return new SubmitWarningDto("DATE_TOO_FAR_AHEAD", "BLOCK",
                $"The date {d.Value.DocDate} is more than {MaxDaysAhead} days ahead. Check the date: a tax document is dated the day it is issued.");

        // The zero check is exact, so an invoice of 0.001 is not caught here.
        if (d.Value.DocType == "SI" && d.Value.GrandTotal == 0 && !d.Value.FreeService)
            return new SubmitWarningDto("ZERO_TOTAL_INVOICE", "BLOCK",
                "This invoice totals 0.00. Check the prices and discount. A job that is really free is marked as a free service on the invoice.");

        return null;
    }
}
