using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Read-side projection of a checklist item + its (optional) answer + photos.
/// </summary>
public record JobChecklistItemDto(
    System.Guid Id,
    System.Guid? ItemKey,
    int LineNo,
    string? Text,
    string? TextAr,
    string AnswerType,
    bool PhotosAllowed,
    string? Hint,
    string? HintAr,
    string? NumberUnit,
    bool IsExtra,
    List<System.Guid> RelatedLineKeys,
    ChecklistAnswerDto? Answer,
    List<ChecklistPhotoDto> Photos,
    long RowVersion
);

/// <summary>
/// Answer recorded for an item.
/// </summary>
public record ChecklistAnswerDto(
    System.Guid AnswerId,
    string? Code,
    string? Text,
    decimal? Number,
    string? Remarks,
    bool IsAnswered,
    string RecordedBy,
    string RecordedAt
);

/// <summary>
/// One photo attached to a checklist item.
/// </summary>
public record ChecklistPhotoDto(
    System.Guid PhotoId,
    System.Guid AttachmentId,
    string? Filename,
    string? Mime,
    long Size,
    string? Caption,
    string UploadedBy,
    string UploadedAt,
    string? DownloadUrl
);
