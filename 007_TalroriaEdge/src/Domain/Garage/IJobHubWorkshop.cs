/*
 * Declares workshop lookups run on a caller-supplied Npgsql connection and optional transaction:
 * facts for many jobs in one call, keyed by job id, and the assignees of one job.
 */
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

public interface IJobHubWorkshop
{
    Task<IReadOnlyDictionary<Guid, JobHubWorkshopFacts>> LoadAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        IReadOnlyCollection<Guid> jobIds,
        CancellationToken ct);

    Task<IReadOnlyDictionary<Guid, string>> AssigneesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        Guid jobId,
        CancellationToken ct);
}
