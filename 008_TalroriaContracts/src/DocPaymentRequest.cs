namespace Talroria.Contracts;

/// <summary>
/// Payment details for a document
/// </summary>
public record DocPaymentRequest(
    decimal Amount,
    string? Mode = null,
    string? ModeCode = null,
    string? Ref = null
);
