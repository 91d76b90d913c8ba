using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The warranty-parts gap. A warranty job is billed at zero (no charge line) with no documents,
/// so "saved" alone is not "finished": a mechanic can cost a job £150 of parts, mark it warranty, then
/// "save and finish" without ever issuing them — £150 handed over, never reaching the books. A zero-bill
/// comeback must either have its parts issued (exactly what the ADJ goods document ship through the normal
/// stock engine) or say, out loud, that none were needed. <c>warrantyNoPartsNeeded</c> is that sentence,
/// recorded where it is made and surfaced on the closed job's face; it is written only on the explicit
/// attestation and its explanation is stamped from the job's own state rather than the
/// caller's word.
/// </summary>
public static class JobWarrantyParts
{
    /// <summary>The key in the job's extra data that carries the explicit "no parts needed" attestation.</summary>
    public const string AckKey = "warrantyNoPartsNeeded";

    /// <summary>
    /// What is owed but never issued: every stock part (consumables again excluded, as on every board)
    /// with quantity against the job, offset by what the job holds on prevailing ADJ goods outs — the same
    /// empty-handed-close measure the part runs on.
    /// </summary>
    public static async Task<IReadOnlyList<Gap>> GapsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, CancellationToken ct)
    {
        // The job's own notes say whether the board runs on it at all. Parsed by the one wire type the job
        // already answers to — a second reader of "comeback" would be two answers to the same question.
        string? extraJson = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT extra::text FROM doc WHERE id = @JobId AND company_id = @CompanyId AND NOT is_deleted
            """, new { JobId = jobId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        JobComeback? cb = JobComeback.Parse(extraJson);
        // Only a zero-bill comeback is checked. A missing or deleted job, or one with no comeback,
        // has no gaps.
        if (cb is null || !cb.ZeroBill) return [];
        // Once the attestation is recorded, the job reports no gaps even if parts are later added.
        if (IsAcknowledged(extraJson)) return []; // "none were needed" — said once, says itself after.

        IReadOnlyList<JobLineState> states =
            await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        Guid[] ids = states.Where(s => s.Billable && s.ItemId is not null && s.Qty > 0)
            .Select(s => s.LineId).ToArray();
        // With no candidate lines, the database is not queried with an empty array.
        if (ids.Length == 0) return [];

        IEnumerable<LineRow> rowList = await conn.QueryAsync<LineRow>(new CommandDefinition("""
            SELECT l.id AS LineId, i.id AS ItemId, i.code AS Code, i.name AS Name, COALESCE(NULLIF(l.factor, 0), 1) AS Factor
            FROM doc_line l JOIN item i ON i.id = l.item_id
            WHERE l.id = ANY(@Ids) AND i.item_type = 'STOCK'
              AND NOT COALESCE(i.extra->'garage'->>'consumable' = 'true', false)
            """, new { Ids = ids }, transaction: tx, cancellationToken: ct));
        Dictionary<Guid, LineRow> rows = rowList.ToDictionary(r => r.LineId);

        var needed = new Dictionary<Guid, (string Code, string Name, decimal Qty)>();
        // Billable and positive quantity are checked again so that only the lines chosen above are
        // counted. Lines whose item is not a non-consumable stock part have no row and are
        // skipped.
        foreach (JobLineState s in states.Where(s => rows.ContainsKey(s.LineId) && s.Billable && s.Qty > 0))
        {
            LineRow r = rows[s.LineId];
            var (code, name, qty) = needed.GetValueOrDefault(r.ItemId, (r.Code, r.Name, 0m));
            // Quantities are summed per item, not per line, and each line's quantity is scaled by
            // its factor. For example, two lines of 2 and 3 at factor 4 give a need of 20.
            needed[r.ItemId] = (code, name, qty + s.Qty * r.Factor);
        }
        // Every candidate may be a service or consumable item. In that case there is nothing owed
        // and the ledger query is skipped.
        if (needed.Count == 0) return [];

        // Net issued per item on the job's prevailing ADJ documents: goods out less any goods back in.
        IEnumerable<(Guid ItemId, decimal Issued)> rows2 = await conn.QueryAsync<(Guid ItemId, decimal Issued)>(
            new CommandDefinition("""
            SELECT s.item_id, COALESCE(sum(s.qty_out - s.qty_in), 0)
            FROM stock_ledger s JOIN doc d ON d.id = s.doc_id
            WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'ADJ'
              AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT s.is_deleted AND s.item_id = ANY(@Items)
            GROUP BY s.item_id
            """, new { CompanyId = companyId, JobId = jobId, Items = needed.Keys.ToArray() }, transaction: tx,
                cancellationToken: ct));
        // Items with no ledger rows are absent from this map and read as 0 issued below, so a part
        // never issued shows its full need.
        Dictionary<Guid, decimal> issued = rows2.ToDictionary(r => r.ItemId, r => r.Issued);

        return needed
            .Where(kv => issued.GetValueOrDefault(kv.Key) < kv.Value.Qty)
            .Select(kv => new Gap(kv.Value.Code, kv.Value.Name, kv.Value.Qty, issued.GetValueOrDefault(kv.Key)))
            .OrderBy(g => g.ItemCode, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Whether the job carries the permitted answer (exactly <c>true</c>; anything else is not said).</summary>
    public static bool IsAcknowledged(string? extraJson)
    {
        if (string.IsNullOrWhiteSpace(extraJson)) return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extraJson);
            // Only a JSON object holding a literal true counts. The string "true", the number 1
            // and arrays are all refused.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty(AckKey, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed notes are treated as not attested rather than failing the check.
            return false;
        }
    }

    /// <summary>The reason shown to the user, naming up to three of the missing parts.</summary>
    public static string Sentence(IReadOnlyList<Gap> gaps) =>
        "This warranty job has parts that were never issued ("
        + string.Join(", ", gaps.Take(3).Select(g => g.ItemName))
        + (gaps.Count > 3 ? $" and {gaps.Count - 3} more" : "")
        + "). Issue them to the job (Parts, Issue parts) so their cost reaches the books, or finish with "
        + "\"no parts needed\".";

    /// <summary>An owed part the job has no issue against.</summary>
    public sealed record Gap(string ItemCode, string ItemName, decimal Needed, decimal Issued);

    /// <summary>
    /// Dapper maps the query's column aliases onto these properties by name, so renaming a property
    /// means renaming its alias too.
    /// </summary>
    private sealed class LineRow
    {
        public Guid LineId { get; set; }
        public Guid ItemId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Factor { get; set; }
    }
}
