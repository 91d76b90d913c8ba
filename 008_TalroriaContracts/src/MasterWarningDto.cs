namespace Talroria.Contracts;

/// <summary>
///     Advisory or blocker code plus displayable message.
/// </summary>
public record MasterWarningDto(string Code, string Message);
