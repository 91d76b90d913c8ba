/*
 * Immutable records carrying a job's money totals, with per-revision approved amounts and
 * percentage-based advance options nested inside.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// The trailing lists default to null rather than empty, and record equality compares them by
    /// reference, not by content.
    /// </summary>
    public record JobHubTotalsDto(
        decimal? Estimated,
        decimal? Approved,
        decimal? DirectAdds,
        decimal? JobValue,
        decimal? Insurer,
        decimal? Customer,
        decimal? Advance,
        decimal? CustomerToPay,
        decimal? ExtraApproved = null,
        List<JobHubRevisionTotalDto> ByRevision = null,
        List<JobHubAdvanceOptionDto> AdvanceOptions=null);
    public record JobHubAdvanceOptionDto(int Percent, decimal Amount);
}
