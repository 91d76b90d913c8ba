using Dapper;
using Npgsql;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using static Talroria.Edge.Api.Garage.GarageRepairHelpers;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Garage bay/parking location change logging.
/// </summary>
internal static class GarageBayLog
{
    public const string Event = "garage.bay";

    /// <summary>Records the bay write when `extra.bay` actually changed relative to the latest prior bay log for
    /// this job, as an audit_log row. No-ops when there is no prior bay log and no bay is set.</summary>
    internal static async Task RecordIfChangedAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, Guid userId, CancellationToken ct)
    {
        // Reads the current bay and the most recent bay log in the same transaction as the write
        // that set the bay, so the comparison sees that write.
        var state = await conn.QuerySingleOrDefaultAsync<(string? Bay, bool HasLog, string? LastTo)?>(new CommandDefinition(
            """
            SELECT NULLIF(btrim(d.extra->>'bay'), '') AS bay,
                   l.id IS NOT NULL AS has_log, NULLIF(btrim(l.data->>'to'), '') AS last_to
            FROM doc d
            LEFT JOIN LATERAL (SELECT a.id, a.data FROM audit_log a
                               WHERE a.company_id = d.company_id AND a.event = 'garage.bay' AND a.entity = 'doc' AND a.entity_id = d.id
                                 AND NOT a.is_deleted
                               ORDER BY a.at DESC, a.id DESC LIMIT 1) l ON TRUE
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC'
            """,
            new { JobId = jobId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // The query matches only JC documents of this company.
        if (state is not { } s) return; // job not found in-company: nothing to log against
        if (!s.HasLog && s.Bay is null) return; // no prior bay and none set: no noise
        // an edit that did not move the bay writes no change-log row (case-sensitive change test)
        if (s.HasLog && string.Equals(s.LastTo, s.Bay, StringComparison.Ordinal)) return;

        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
            VALUES (@CompanyId, @UserId, 'garage.bay', 'doc', @JobId, jsonb_build_object('from', @From::text, 'to', @To::text), @UserId,
                    clock_timestamp())
            """,
            new { CompanyId = companyId, UserId = userId, JobId = jobId, From = s.HasLog ? s.LastTo : null, To = s.Bay },
            transaction: tx, cancellationToken: ct));
    }
}
