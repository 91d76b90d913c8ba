using System;

namespace Talroria.Contracts;

/// <summary>
///     Master usage summary.
/// </summary>
public record MasterUsageDto(
    string Kind,
    Guid Id,
    string Name,
    bool IsActive,
    int OpenUses,
    string Warning,
    string Blocker);
