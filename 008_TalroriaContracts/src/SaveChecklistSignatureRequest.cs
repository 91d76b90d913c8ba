namespace Talroria.Contracts;

/// <summary>
/// Request body for saving the inspector's signature as a base64 payload.
/// </summary>
public record SaveChecklistSignatureRequest(
    long RowVersion,
    string Base64,
    string? SignerName = null
);
