/*
 * The garage references the ledger views and the documents list ask for: per posting (the document a leg is tagged
 * against, else its own) and per document aggregated over the documents its postings settle (a receipt against
 * two job invoices names both jobs). Written from the callers (PartyStatementApi, PostingTrailApi, ReportsApi.7,
 * DocsApi.ListAsync).
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageDocRefs
{
    public sealed partial record Refs
    {
        /// <summary>No job, plate or VIN.</summary>
        public bool IsEmpty => string.IsNullOrEmpty(JobNo) && string.IsNullOrEmpty(Plate) && string.IsNullOrEmpty(Vin);
    }

    /// <summary>References per ledger entry id: those of the document the entry is tagged against, else of its own
    /// document. Entries of another company or deleted ones are left out.</summary>
    public static async Task<IReadOnlyDictionary<Guid, Refs>> ForEntriesAsync(NpgsqlConnection conn, Guid companyId,
        IEnumerable<Guid> entryIds, CancellationToken ct)
    {
        var ids = entryIds.Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<Guid, Refs>();
        var legs = (await conn.QueryAsync<(Guid Id, Guid DocId)>(new CommandDefinition("""
            SELECT g.id, COALESCE(g.against_doc_id, g.doc_id)
            FROM gl_entry g
            WHERE g.company_id = @CompanyId AND g.id = ANY(@Ids) AND NOT g.is_deleted
            """, new { CompanyId = companyId, Ids = ids }, cancellationToken: ct))).ToList();
        var docs = await ForDocsAsync(conn, companyId, legs.Select(l => l.DocId), ct);
        return legs.ToDictionary(l => l.Id, l => Of(docs, l.DocId));
    }

    /// <summary>References per document: its own when it has any, else the distinct references of the documents its
    /// postings are tagged against, each joined with ", ".</summary>
    public static async Task<IReadOnlyDictionary<Guid, Refs>> AggregateForDocsAsync(NpgsqlConnection conn, Guid companyId,
        IEnumerable<Guid> docIds, CancellationToken ct)
    {
        var ids = docIds.Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<Guid, Refs>();
        var own = await ForDocsAsync(conn, companyId, ids, ct);
        var tagged = (await conn.QueryAsync<(Guid DocId, Guid Against)>(new CommandDefinition("""
            SELECT DISTINCT g.doc_id, g.against_doc_id
            FROM gl_entry g
            WHERE g.company_id = @CompanyId AND g.doc_id = ANY(@Ids) AND g.against_doc_id IS NOT NULL
              AND g.against_doc_id <> g.doc_id AND NOT g.is_deleted
            """, new { CompanyId = companyId, Ids = ids }, cancellationToken: ct))).ToList();
        var settled = await ForDocsAsync(conn, companyId, tagged.Select(t => t.Against), ct);
        static string? Join(IEnumerable<string?> values)
        {
            var list = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return list.Count == 0 ? null : string.Join(", ", list);
        }
        var result = new Dictionary<Guid, Refs>();
        foreach (var id in ids)
        {
            var r = Of(own, id);
            if (r.IsEmpty)
            {
                var others = tagged.Where(t => t.DocId == id).Select(t => Of(settled, t.Against)).ToList();
                r = new Refs(Join(others.Select(o => o.JobNo)), Join(others.Select(o => o.Plate)), Join(others.Select(o => o.Vin)));
            }
            if (!r.IsEmpty) result[id] = r;
        }
        return result;
    }
}
