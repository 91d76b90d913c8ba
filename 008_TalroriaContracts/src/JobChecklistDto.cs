/*
 * Defines a positional record that carries one job checklist, with its template, people,
 * timestamps, signature, summary and sections, as a single value.
 */
namespace Talroria.Contracts;

/// <summary>
/// Timestamps are typed as strings, not DateTime. Sections is a List, so record equality compares
/// it by reference, not by its contents.
/// </summary>
public record JobChecklistDto(
    Guid Id, Guid JobId, string JobNo, string ChecklistNo,
    string Type, string Status,
    Guid? TemplateId, string TemplateCode, string TemplateName, string TemplateNameAr, int? VersionNo,
    string Outcome, Guid? DoneByEmployeeId, string? DoneByName,
    Guid? CheckedByEmployeeId, string? CheckedByName, string? CheckedAt,
    string StartedAt, string StartedBy, string LastActivityAt, string LastActivityBy,
    string? CompletedAt, string? CompletedBy, string? SkippedAt, string? SkippedBy, string? SkipReason,
    int ReopenCount, ChecklistSignatureDto? Signature, bool CustomerSawPhotos, string Note,
    JobChecklistSummaryDto Summary, List<JobChecklistSectionDto> Sections, long RowVersion);
