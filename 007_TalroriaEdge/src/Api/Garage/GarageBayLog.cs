/*
 * Writes a bay-move audit event for a job card only when its current bay differs from where the
 * last logged move ended. A single query reads the job's trimmed bay and its newest non-deleted
 * garage.bay event, and the insert follows. Both statements use the caller's connection and
 * optional transaction, so the audit row shares that transaction's fate.
 */
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace Talroria.Edge.Api.Garage;

/// <summary>The audit events recording a job moving between bays.</summary>
internal static class GarageBayLog
{
    public const string Event = "garage.bay";

    /// <summary>
    /// Logs a garage.bay event ({from,to}) when the job's current extra->>'bay' differs from the
    /// to-bay of the job's last garage.bay event, or when no event exists yet and a bay is set.
    /// No-op when the job can't be found.
    /// </summary>
    internal static async Task RecordIfChangedAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid jobId, Guid userId, CancellationToken ct)
    {
        // Blank or whitespace bays read as NULL. The lateral join picks the newest event by time,
        // with id as the tie-break, and only doc_type JC rows match.
        const string readSql = """
            SELECT NULLIF(btrim(d.extra->>'bay'), '') AS bay,
                   l.id IS NOT NULL AS has_log, NULLIF(btrim(l.data->>'to'), '') AS last_to
            FROM doc d
            LEFT JOIN LATERAL (SELECT a.id, a.data FROM audit_log a
                               WHERE a.company_id = d.company_id AND a.event = 'garage.bay' AND a.entity = 'doc' AND a.entity_id = d.id
                                 AND NOT a.is_deleted
                               ORDER BY a.at DESC, a.id DESC LIMIT 1) l ON TRUE
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC'
            """;
        var row = await conn.QuerySingleOrDefaultAsync<(string? Bay, bool HasLog, string? LastTo)?>(new CommandDefinition(
            readSql, new { JobId = jobId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // No row means no such job for this company, and a job with no history and no bay has
        // nothing to record.
        if (row is not { } r || (!r.HasLog && r.Bay == null)) return;
        // The comparison is ordinal and treats two NULLs as equal. A last move to C with the bay
        // now C writes nothing, but a bay now D logs a move from C to D.
        if (r.HasLog && string.Equals(r.LastTo, r.Bay, StringComparison.Ordinal)) return;

        // clock_timestamp() records the actual insert time rather than the transaction start, so
        // successive events in one transaction still order correctly.
        const string insertSql = """
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
            VALUES (@CompanyId, @UserId, 'garage.bay', 'doc', @JobId, jsonb_build_object('from', @From::text, 'to', @To::text), @UserId,
                    clock_timestamp())
            """;
        // The first event for a job has a null from.
        await conn.ExecuteAsync(new CommandDefinition(insertSql,
            new { CompanyId = companyId, UserId = userId, JobId = jobId, From = r.HasLog ? r.LastTo : null, To = r.Bay },
            transaction: tx, cancellationToken: ct));
    }
}
