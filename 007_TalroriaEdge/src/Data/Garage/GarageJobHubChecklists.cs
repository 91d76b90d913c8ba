/*
 * Adapts checklist steps loaded by GarageChecklistReader into the job hub's DTO shape: one entry
 * per job, holding its pre-work, QC and delivery steps.
 */
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Data.Garage;

internal sealed class GarageJobHubChecklists : IJobHubChecklists
{
    /// <summary>
    /// Fixed at true, so callers always see checklists as available.
    /// </summary>
    public bool Available => true;

    public async Task<IReadOnlyDictionary<Guid, JobHubChecklistsDto>> StepsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        var map = await GarageChecklistReader.StepsAsync(conn, tx, companyId, jobIds, ct);
        // Keys come only from the reader's map, so a job the reader returns nothing for is missing
        // from the result.
        return map.ToDictionary(
            kv => kv.Key,
            kv => new JobHubChecklistsDto(Map(kv.Value.PreWork), Map(kv.Value.Qc), Map(kv.Value.Delivery)));
    }

    /// <summary>
    /// Copies each member across one by one, in the same order.
    /// </summary>
    private static JobHubChecklistStepDto Map(JobChecklistStepDto s) => new(
        s.Type, s.State, s.ChecklistId, s.ChecklistNo, s.TemplateName, s.VersionNo,
        s.ItemCount, s.AnsweredCount, s.AttentionCount, s.PhotoCount, s.Outcome,
        s.CompletedAt, s.SkippedAt, s.Tone);
}
