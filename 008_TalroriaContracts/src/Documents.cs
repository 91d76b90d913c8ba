/*
 * Immutable records holding document payment rows and attachment metadata, plus the attachment
 * list and upload shapes.
 */
namespace Talroria.Contracts;

/// <summary>Payment row within a doc.</summary>
public record DocPaymentDto(
    string Mode,
    decimal Amount,
    string RefNo,
    string? ModeCode = null,
    string? ModeName = null);

/// <summary>Attachment metadata for a doc.</summary>
public record DocAttachmentDto(
    Guid Id,
    string Filename,
    string Mime,
    long Size,
    string UploadedAt,
    string? UploadedBy = null,
    string? Kind = null,
    Guid? LineKey = null);

/// <summary>
/// Count is stored apart from Rows, so nothing here keeps it equal to Rows.Count.
/// </summary>
public record DocAttachmentListDto(
    int Count,
    List<DocAttachmentDto> Rows);

/// <summary>
/// File content arrives as a Base64 string; Kind and LineKey are optional, as on DocAttachmentDto.
/// </summary>
public record DocAttachmentUploadRequest(
    string Filename,
    string Mime,
    string Base64,
    string? Kind = null,
    Guid? LineKey = null);
