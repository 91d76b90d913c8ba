using System;

namespace Talroria.Contracts;

/// <summary>
///     Master status change result.
/// </summary>
public record ErpMasterActiveResultDto(
    Guid Id,
    string Code,
    string Name,
    bool IsActive,
    bool Changed);
