namespace Talroria.Contracts;

/// <summary>
/// Hold details of a job: reason, code, since when and by whom.
/// </summary>
public record JobHoldDto(string Reason, string Code, string Since, string By);
