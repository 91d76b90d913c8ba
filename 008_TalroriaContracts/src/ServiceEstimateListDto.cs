using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>A job's estimate revisions, the lines still to issue and the next revision number.</summary>
    public record ServiceEstimateListDto(Guid JobId, string JobDocNo, long JobRowVersion, string Currency, bool Billed,
        List<ServiceEstimateRevisionSummaryDto> Revisions, List<ServiceLineStateDto> ToIssue, int NextRevisionNo, string? CustomerWhatsApp = null);
}
