using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Read-only projection of one photo submitted against a checklist
/// item, for the admin print/PDF view. Stays in parity with the mobile
/// <c>PhotoReferenceDto</c> (AttachmentId/Caption/DownloadUrl): the server
/// resolves <c>DownloadUrl</c> from the same <c>PhotoEvidenceStore</c> +
/// <c>LinkGenerator</c> mechanism the mobile flow already uses, so this DTO
/// does not depend on a live Blazor service to build an absolute link.
/// </summary>
public record ChecklistPrintPhotoDto(
    Guid AttachmentId,
    string? Caption,
    string? DownloadUrl);

/// <summary>
/// Read-only projection of one checklist line item and its
/// currently recorded answer (if any), for the admin print/PDF view. Values
/// are formatted server-side to match the on-screen admin presentation, so
/// the print template does no value interpretation beyond picking the right
/// non-null column for <c>AnswerType</c>. No new workflow/state fields — this
/// is purely a render shape over the existing <c>ChecklistItem</c>/
/// <c>ChecklistItemAnswer</c> rows.
/// </summary>
public record ChecklistPrintItemDto(
    int LineNo,
    string Text,
    string? TextAr,
    string AnswerType,
    string? AnswerCode,
    string? AnswerText,
    decimal? AnswerNumber,
    string? NumberUnit,
    string? Remarks,
    string? AnsweredBy,
    string? AnsweredAt,
    List<ChecklistPrintPhotoDto> Photos);
