/*
 * Carries a job's money totals as nullable decimals, with an optional per-revision breakdown list.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// ExtraApproved and ByRevision default to null, so callers may leave them out.
/// </summary>
public record JobHubTotalsDto(
    decimal? Estimated, decimal? Approved, decimal? DirectAdds,
    decimal? JobValue, decimal? Insurer, decimal? Customer,
    decimal? Advance, decimal? CustomerToPay,
    decimal? ExtraApproved = null, List<JobHubRevisionTotalDto> ByRevision = null);
