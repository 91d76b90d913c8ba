/*
 * Declares positional records exchanged by the billing service: a preview request of job lines
 * with its per-line result, billed lines, and a job's payer breakdown. Money fields are nullable
 * decimals alongside an AmountsHidden flag.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record JobPartPreviewRequest(List<JobConvertLineInput> Lines);

public record JobPartPreviewResult(List<JobPartPreviewLineDto> Lines, decimal? Total, bool AmountsHidden);

public record JobPartPreviewLineDto(Guid LineId, decimal Qty, decimal? LineTotal);

/// <summary>
/// SourceLineId is nullable, so a billed line need not point back to a job line.
/// </summary>
public record JobBilledLineDto(Guid? SourceLineId, string ItemCode, string Description, decimal Qty, decimal? LineTotal);

public record JobPayersDto(
    Guid JobId,
    string JobNo,
    Guid? CustomerPartyId,
    string CustomerCode,
    string CustomerName,
    bool Insured,
    List<JobPayerLineDto> Lines,
    List<JobPayerSummaryDto> Payers,
    bool AmountsHidden);
