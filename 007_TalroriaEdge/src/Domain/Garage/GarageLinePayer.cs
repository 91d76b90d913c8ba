/*
 * Decides which party pays each garage job line and blocks invoices that bill a line to anyone
 * else. Every query wraps one shared SQL base that finds live payer rows tied to the job card or
 * to its submitted or amended AWV documents. The read methods answer whether a split exists, which
 * parties pay, or who pays a line. EnsureOnePayerAsync uses LoadAsync and PayerOf to check a whole
 * invoice, all on the caller's transaction.
 */
using Dapper;
using Npgsql;
using static Talroria.Edge.Domain.PostingEngine;

namespace Talroria.Edge.Domain.Garage;

internal static class GarageLinePayer
{
    /// <summary>
    /// Error code carried by the posting exception when a line's payer differs from the invoice
    /// party.
    /// </summary>
    public const string LinePayerCode = "GARAGE_LINE_PAYER";

    /// <summary>
    /// Returns one row per payer row whose line is still live; a line matches when its
    /// garage_line_key, or its own id when that key is null, equals the payer row's line_key.
    /// </summary>
    internal const string LiveRowsSql =
        """
        SELECT l.id AS line_id, p.party_id, p.id AS payer_row_id
        FROM garage_job_line_payer p
        JOIN doc d ON d.company_id = p.company_id AND NOT d.is_deleted
              AND (   (d.doc_type = 'JC'  AND d.id = p.garage_job_id)
                   OR (d.doc_type = 'AWV' AND d.garage_job_id = p.garage_job_id AND d.status IN ('SUBMITTED','AMENDED')))
        JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted AND COALESCE(l.garage_line_key, l.id) = p.line_key
        WHERE p.company_id = @CompanyId AND p.garage_job_id = @JobId AND NOT p.is_deleted
        """;

    public static async Task<IReadOnlyDictionary<Guid, Guid>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<(Guid LineId, Guid PartyId)>(new CommandDefinition(
            $"SELECT r.line_id AS LineId, r.party_id AS PartyId FROM ({LiveRowsSql}) r",
            new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct));
        // A line matched by several rows still yields one party, so the map holds a single payer
        // per line id.
        return rows.GroupBy(r => r.LineId).ToDictionary(g => g.Key, g => g.First().PartyId);
    }

    /// <summary>
    /// Lines without a payer row fall back to the job customer, which may itself be null.
    /// </summary>
    public static Guid? PayerOf(IReadOnlyDictionary<Guid, Guid> payers, Guid lineId, Guid? jobCustomer)
        => payers.TryGetValue(lineId, out var p) ? p : jobCustomer;

    public static Task<bool> HasSplitAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"SELECT EXISTS ({LiveRowsSql})",
            new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct));

    public static async Task<IReadOnlySet<Guid>> PayerPartiesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<Guid>(new CommandDefinition(
            $"SELECT DISTINCT r.party_id FROM ({LiveRowsSql}) r",
            new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct));
        return rows.ToHashSet();
    }

    public static Task<bool> IsPayerOfJobAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, Guid partyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"SELECT EXISTS (SELECT 1 FROM ({LiveRowsSql}) r WHERE r.party_id = @PartyId)",
            new { CompanyId = companyId, JobId = jobId, PartyId = partyId }, transaction: tx, cancellationToken: ct));

    public static async Task<bool> AllowsPayerTargetAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, string sourceType, Guid sourceLineId, bool garageLicensed, CancellationToken ct)
    {
        if (!garageLicensed) return false;
        if (doc.DocType is not ("SI" or "PFI") || sourceType is not ("JC" or "AWV")) return false;
        // Without a job link or an invoice party there is no payer row to check, so the target is
        // refused.
        if (doc.ServiceOrderId is not { } joblike || doc.PartyId is not { } invoiceParty) return false;
        // FOR SHARE locks the matched payer rows until the transaction ends, so other transactions
        // cannot change or delete them while this invoice posts.
        var rows = await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT p.id
            FROM doc_line l
            JOIN doc d ON d.id = l.doc_id
            JOIN garage_job_line_payer p ON p.company_id = @CompanyId AND p.garage_job_id = @JobId
                                        AND p.line_key = COALESCE(l.garage_line_key, l.id) AND NOT p.is_deleted
            WHERE l.id = @LineId AND NOT l.is_deleted AND p.party_id = @PartyId
              AND ((d.doc_type = 'JC' AND d.id = @JobId) OR (d.doc_type = 'AWV' AND d.garage_job_id = @JobId))
            FOR SHARE OF p
            """,
            new { CompanyId = doc.CompanyId, JobId = joblike, LineId = sourceLineId, PartyId = invoiceParty },
            transaction: tx, cancellationToken: ct));
        return rows.Any();
    }

    public static async Task<bool> EnsureOnePayerAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        Guid? jobCustomer, Guid? invoiceParty, IReadOnlyList<(int No, Guid LineId)> jobLines, CancellationToken ct)
    {
        var payers = await LoadAsync(conn, tx, companyId, jobId, ct);
        // No payer rows means the job is not split, so no line is checked and false is returned.
        if (payers.Count == 0) return false;
        foreach (var (no, lineId) in jobLines)
        {
            var pick = PayerOf(payers, lineId, jobCustomer);
            if (pick != invoiceParty)
                throw new TalroriaPostingException(LinePayerCode,
                    $"Line {no} is paid by another customer. Put it on that customer's invoice (Who pays, on the job).");
        }
        return true;
    }
}
