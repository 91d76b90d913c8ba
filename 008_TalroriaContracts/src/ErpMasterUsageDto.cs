using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
///     Usage summary for a global master before changing its active flag.
/// </summary>
public record ErpMasterUsageDto(
    IReadOnlyList<MasterWarningDto> Warnings);
