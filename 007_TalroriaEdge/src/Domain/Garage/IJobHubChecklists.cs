/*
 * Loads checklist steps for a batch of jobs, keyed by job id, on the caller's connection and
 * optional transaction, and exposes an Available flag.
 */
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

public interface IJobHubChecklists
{
    Task<IReadOnlyDictionary<Guid, JobHubChecklistsDto>> StepsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        IReadOnlyCollection<Guid> jobIds,
        CancellationToken ct);

    bool Available { get; }
}
