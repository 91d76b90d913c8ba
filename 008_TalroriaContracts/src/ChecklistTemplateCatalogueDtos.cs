/*
 * Immutable positional records describe a checklist template, which nests one version's full
 * content, and summarise each saved version by its counts.
 */
namespace Talroria.Contracts;

public record ChecklistTemplateDto(
    Guid Id,
    string Code,
    string Name,
    string NameAr,
    string Type,
    string AppliesTo,
    List<string> VehicleTypes,
    string OfferMode,
    int SortOrder,
    bool IsActive,
    int CurrentVersionNo,
    ChecklistTemplateVersionContentDto Version,
    int JobCount,
    bool VersionCreated,
    long RowVersion,
    string UpdatedAt
);

/// <summary>
/// Times are carried as strings here, and the IsCurrent flag sits alongside each version row.
/// </summary>
public record ChecklistTemplateVersionDto(
    int VersionNo,
    string SavedAt,
    string SavedBy,
    int SectionCount,
    int ItemCount,
    int JobCount,
    string ChangeNote,
    bool IsCurrent
);
