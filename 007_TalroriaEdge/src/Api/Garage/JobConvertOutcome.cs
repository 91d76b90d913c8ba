using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>What GarageJobConvert.BuildDraftAsync made of a job: the draft, whether it was refreshed, the lines
/// taken and skipped, and the advances and stage bills knocked off (written from its callers).</summary>
internal sealed record JobConvertOutcome(Guid DocId, bool Refreshed, int LineCount, List<JobConvertSkippedLineDto> Skipped,
    List<JobAdvancePick> AdvancesApplied, List<JobAdvancePick> AdvancesNotApplied, List<JobAdvancePick>? StagesApplied);
