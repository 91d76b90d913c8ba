/*
 * Loads insurance details for a batch of jobs, keyed by job id, with a canSeePrices flag passed
 * through. It also finds job ids matching an optional text query and a nullable claim filter. Both
 * calls run on the caller's connection and optional transaction.
 */
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

public interface IJobHubInsurance
{
    Task<IReadOnlyDictionary<Guid, JobHubInsuranceDto>> LoadAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        IReadOnlyCollection<Guid> jobIds,
        bool canSeePrices,
        CancellationToken ct);

    Task<IReadOnlyCollection<Guid>> JobIdsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        string? query,
        bool? hasClaim,
        CancellationToken ct);

    bool Available { get; }
}
