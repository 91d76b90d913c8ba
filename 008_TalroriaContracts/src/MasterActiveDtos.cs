/*
 * Records carrying a requested active state with an optional reason, and its outcome.
 */
namespace Talroria.Contracts;

public record SetMasterActiveRequest(bool IsActive, string? Reason = null);

public record MasterActiveResultDto(
    string Kind,
    Guid Id,
    string Name,
    bool IsActive,
    int OpenUses,
    string? Warning);
