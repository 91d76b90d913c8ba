namespace Talroria.Contracts;

/// <summary>
/// Request body for changing a Satış Akışı record status.
/// </summary>
public record SaStatusRequest(
    string Status,
    string? ReasonCode = null,
    string? Note = null
);
