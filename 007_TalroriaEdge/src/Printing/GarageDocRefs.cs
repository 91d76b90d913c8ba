/*
 * Declared in Api.Garage, where its callers (TemplatePayload, PartyStatementApi) name it.
 * The garage references of documents a receipt or payment settles: the job card each invoice belongs to
 * (itself when it is a job card) and the car's plate and VIN, read once for a set of document ids.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageDocRefs
{
    public sealed partial record Refs(string? JobNo, string? Plate, string? Vin);

    static readonly Refs None = new(null, null, null);

    /// <summary>Job number, plate and VIN per document id; documents of another company or deleted ones are left out.</summary>
    public static async Task<IReadOnlyDictionary<Guid, Refs>> ForDocsAsync(NpgsqlConnection conn, Guid companyId,
        IEnumerable<Guid> docIds, CancellationToken ct)
    {
        var ids = docIds.Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<Guid, Refs>();
        var rows = await conn.QueryAsync<(Guid Id, string? JobNo, string? Plate, string? Vin)>(new CommandDefinition("""
            SELECT d.id, j.doc_no, v.plate_display, v.secondary_ref
            FROM doc d
            LEFT JOIN doc j ON j.id = CASE WHEN d.doc_type = 'JC' THEN d.id ELSE d.garage_job_id END AND NOT j.is_deleted
            LEFT JOIN garage_vehicle v ON v.id = COALESCE(d.garage_vehicle_id, j.garage_vehicle_id) AND NOT v.is_deleted
            WHERE d.company_id = @CompanyId AND d.id = ANY(@Ids) AND NOT d.is_deleted
            """, new { CompanyId = companyId, Ids = ids }, cancellationToken: ct));
        return rows.ToDictionary(r => r.Id, r => new Refs(r.JobNo, r.Plate, r.Vin));
    }

    /// <summary>The references of one document; all blank when it has none.</summary>
    public static Refs Of(IReadOnlyDictionary<Guid, Refs> refs, Guid docId) =>
        refs.TryGetValue(docId, out var r) ? r : None;

    /// <summary>The references of a document given by its id as text (the report rows carry it so).</summary>
    public static Refs Of(IReadOnlyDictionary<Guid, Refs> refs, string? docId) =>
        Guid.TryParse(docId, out var id) ? Of(refs, id) : None;

    /// <summary>A vehicle filter as typed (plate, VIN or job number): null when blank, else compared without spaces or dashes.</summary>
    public static string? Term(string? vehicle) =>
        string.IsNullOrWhiteSpace(vehicle) ? null : Squash(vehicle);

    /// <summary>No term matches everything; otherwise the plate, VIN or job number must contain the term, ignoring case.</summary>
    public static bool Matches(Refs refs, string? term) =>
        term is null || new[] { refs.Plate, refs.Vin, refs.JobNo }.Any(v => v is not null && Squash(v).Contains(term, StringComparison.OrdinalIgnoreCase));

    static string Squash(string v) => new(v.Where(c => c != ' ' && c != '-').ToArray());
}
