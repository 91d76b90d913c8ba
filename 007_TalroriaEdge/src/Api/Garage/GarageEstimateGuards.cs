using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

// Nothing that was quoted to the customer or decided about may vanish without a recorded decision. Deleting
// such a line hides a quoted item, so it must be recorded as declined or withdrawn instead.
internal static class GarageEstimateGuards
{
    // A keyed line in the head that the submitted lines no longer carry, for AWV / JC. The estimate may be
    // amended, so a row is not locked by being issued once; what is frozen is a row the customer has seen
    // quoted or has decided about, because dropping it is a silent edit to history.
    internal static async Task<IResult?> RejectIssuedLineRemovalAsync(
        NpgsqlConnection conn
      , NpgsqlTransaction tx
      , Guid companyId
      , Guid docId
      , string docType
      , DocSubmitRequest req
      , CancellationToken ct)
    {
        // Other document types carry no protected lines here, so they pass without a query.
        if (docType is not ("JC" or "AWV")) return null;

        const string sql = """
            WITH keys AS (
              SELECT rl.garage_line_key AS k FROM garage_estimate_revision_line rl
              WHERE @DocType = 'JC' AND rl.garage_job_id = @DocId AND rl.company_id = @CompanyId
              UNION
              SELECT a.garage_line_key FROM garage_line_approval a
              WHERE a.doc_id = @DocId AND a.company_id = @CompanyId
            )
            SELECT k.k AS LineKey,
                   (SELECT min(r.revision_no) FROM garage_estimate_revision_line rl
                    JOIN garage_estimate_revision r ON r.id = rl.revision_id
                    WHERE rl.garage_job_id = @DocId AND rl.garage_line_key = k.k) AS RevisionNo,
                   live.description AS Description
            FROM keys k
            -- Only a key that is a live line now can be dropped by this amend.
            JOIN LATERAL (SELECT COALESCE(NULLIF(btrim(l.description), ''), i.name, '') AS description
                          FROM doc_line l LEFT JOIN item i ON i.id = l.item_id
                          WHERE l.doc_id = @DocId AND NOT l.is_deleted AND COALESCE(l.garage_line_key, l.id) = k.k
                          LIMIT 1) live ON TRUE
            """;
        // A key appears once per row because the union removes duplicates between revision lines
        // and approvals.
        IReadOnlyList<ProtectedRow> protectedRows = (await conn.QueryAsync<ProtectedRow>(
            new CommandDefinition(sql, new { CompanyId = companyId, DocId = docId, DocType = docType },
                                  tx, cancellationToken: ct))).AsList();
        if (protectedRows.Count == 0) return null;

        // The keys the submitted lines still carry; a protected key missing from them is being dropped.
        HashSet<Guid> kept = (req.Lines ?? [])
            .Where(l => l.LineKey is not null)
            .Select(l => l.LineKey!.Value)
            .ToHashSet();
        // Only the first dropped line is reported; once it is kept, a second submit reports the
        // next one.
        ProtectedRow? dropped = protectedRows.FirstOrDefault(p => !kept.Contains(p.LineKey));
        if (dropped is null) return null;

        // RevisionNo is null when the key comes only from an approval, for example an AWV with no
        // revision lines, so the message mentions only the decision.
        string and = dropped.RevisionNo is { } r
            ? $"was quoted in S{r} or has a recorded decision"
            : "has a recorded decision";
        return GarageErrors.Validation("ISSUED_LINE_REMOVED",
            $"Line '{dropped.Description}' {and}. Record it as declined or withdrawn instead of deleting it.");
    }

    // LineKey is the protected line's key, RevisionNo the first revision that quoted it, Description the
    // text of the live line that is about to be dropped.
    private sealed class ProtectedRow
    {
        public Guid LineKey { get; set; }
        public int? RevisionNo { get; set; }
        public string Description { get; set; } = "";
    }
}
