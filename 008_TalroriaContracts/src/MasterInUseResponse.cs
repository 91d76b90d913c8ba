using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
///     Response returned when a master is still in use.
/// </summary>
public record MasterInUseResponse(
    string Code,
    string Message,
    IReadOnlyList<MasterWarningDto> Warnings);
