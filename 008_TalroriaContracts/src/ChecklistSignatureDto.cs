/*
 * Immutable record describing one checklist signature: signer, time as text, attachment download
 * link.
 */
namespace Talroria.Contracts;

public record ChecklistSignatureDto(
    Guid AttachmentId,
    string SignerName,
    string SignedAt,
    string DownloadUrl
);
