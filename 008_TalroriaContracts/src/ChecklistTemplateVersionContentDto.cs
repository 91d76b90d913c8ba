/*
 * Positional record carrying one saved template version's content: metadata, content hash, item
 * count and its sections.
 */
namespace Talroria.Contracts;

public record ChecklistTemplateVersionContentDto(
    Guid VersionId,
    int VersionNo,
    string Name,
    string NameAr,
    string Type,
    string SavedAt,
    string SavedBy,
    string ChangeNote,
    string ContentHash,
    int ItemCount,
    List<ChecklistTemplateSectionDto> Sections
);
