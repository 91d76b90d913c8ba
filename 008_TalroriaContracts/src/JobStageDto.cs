/*
 * Positional records with no logic of their own that only carry values between callers, where any
 * nullable member may be left unset.
 */
namespace Talroria.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Only How is required, and the other parameters default to null when a caller omits them.
/// </summary>
public record JobStageGiveBackRequest(
    string How,
    string ModeCode = null,
    string Date = null,
    Guid? TargetJobId = default,
    decimal? Amount = default
);

public record JobStagesDto(
    Guid JobId,
    string JobNo,
    string Currency,
    decimal? ApprovedNet,
    decimal? ApprovedVat,
    decimal? ApprovedGross,
    decimal VatRate,
    decimal BilledPercent,
    decimal? BilledNet,
    decimal? BilledGross,
    decimal? RemainingNet,
    List<JobStageDto> Stages,
    string BlockedCode,
    string BlockedReason,
    bool AmountsHidden
);

/// <summary>
/// Both parameters are optional and default to null.
/// </summary>
public record JobStageCreditRequest(
    string Date = null,
    string Reason = null
);

public record JobStageCreditResult(
    Guid DocId,
    string DocNo,
    decimal? Gross
);

public record JobExtraDraftResult(
    Guid DocId,
    bool Created
);
