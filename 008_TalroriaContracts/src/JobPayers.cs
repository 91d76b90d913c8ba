/*
 * Positional records carry job payer data: lines with quantities, optional totals and payers,
 * per-party open-line summaries, and a request pairing line ids with optional parties.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    public record JobPayerLineDto(
        Guid LineId,
        string SourceDocType,
        string SourceDocNo,
        int LineNo,
        string ItemCode,
        string Description,
        decimal Qty,
        decimal ConsumedQty,
        decimal? LineTotal,
        Guid? PayerPartyId,
        string PayerCode,
        string PayerName,
        bool Locked);
    public record JobPayerSummaryDto(
        Guid PartyId,
        string Code,
        string Name,
        bool IsCustomer,
        int OpenLineCount,
        decimal? OpenTotal);
    /// <summary>
    /// Record equality compares the List by reference, so two requests holding equal lines are
    /// still unequal.
    /// </summary>
    public record JobPayersRequest(List<JobPayerInput> Lines);
    public record JobPayerInput(Guid LineId, Guid? PartyId);
}
