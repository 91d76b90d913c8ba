namespace Talroria.Contracts;

/// <summary>
/// Request body for uploading a checklist photo as a base64 payload with an
/// optional mime type, caption and client-supplied idempotency key.
/// </summary>
public record UploadChecklistPhotoRequest(
    string Filename,
    string Base64,
    string? Mime = null,
    string? Caption = null,
    string? IdempotencyKey = null
);
