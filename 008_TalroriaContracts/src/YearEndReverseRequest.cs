namespace Talroria.Contracts;

/// <summary>Request to reverse year-end closing document.</summary>
public record YearEndReverseRequest(string? Reason = null);
