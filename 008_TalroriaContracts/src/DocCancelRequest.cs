namespace Talroria.Contracts;

/// <summary>
/// Cancel a document, with an optional reason.
/// </summary>
public record DocCancelRequest(string? Reason = null);
