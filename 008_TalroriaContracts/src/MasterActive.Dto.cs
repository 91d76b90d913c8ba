/*
 * Immutable records for switching an active flag: the request, its outcome with a Changed flag,
 * and lists of code-and-message warnings.
 */
namespace Talroria.Contracts;

/// <summary>
/// Confirm may be left out, in which case it stays null.
/// </summary>
public record MasterActiveRequest(bool IsActive, bool? Confirm = null);

public record MasterActiveResultDto(Guid Id, string Code, string Name, bool IsActive, bool Changed);

public record MasterWarningDto(string Code, string Message);

public record MasterUsageDto(IReadOnlyList<MasterWarningDto> Warnings);

public record MasterInUseResponse(string Code, string Message, IReadOnlyList<MasterWarningDto> Warnings);
