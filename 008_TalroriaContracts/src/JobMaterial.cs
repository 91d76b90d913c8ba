/*
 * Immutable positional records form a nested response: JobMaterialsDto holds the job's picking
 * slips as JobMaterialDocDto entries, each holding its JobMaterialLineDto lines, plus optional
 * warnings and JobBilledPartDto markers. Costs are nullable decimals, while quantities and dates
 * stay strings.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{

    /// <summary>
    /// StockWarnings and BilledParts default to null when omitted, so readers must handle null
    /// separately from an empty list.
    /// </summary>
    public record JobMaterialsDto(Guid JobId, string JobNo, string AccountCode,
        string WarehouseCode, List<JobMaterialDocDto> Docs, bool AmountsHidden,
        IReadOnlyList<string>? StockWarnings = null, List<JobBilledPartDto>? BilledParts = null);

    // Analyze tab — label markers: lines already batched onto a sales invoice for
    // this job. Same connector join as the batch check (PHMR_ADDONDATA MRConT0401
    // = MRConT0102 PHMR_CONNECTOR.Code = ar_doc docid hex) + the docline's own
    // SYS_JOBDETAILS grid refs to this job's 4-char JobDetailsID. InvoiceNos =
    // comma-joined non-cancelled invoice numbers carrying them.
    public record JobBilledPartDto(string ItemCode, string Description, string Qty,
        string Uom, decimal? Cost, string InvoiceNos, Guid InvoiceId, string Date);
}
