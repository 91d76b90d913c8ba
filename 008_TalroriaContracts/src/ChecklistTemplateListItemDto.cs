namespace Talroria.Contracts;

/// <summary>Checklist-template list item shape.</summary>
public record ChecklistTemplateListItemDto(
    Guid Id, string Code, string Name, string NameAr, string Type, string AppliesTo,
    List<string> VehicleTypes, string OfferMode, int CurrentVersionNo, int ItemCount, int SectionCount,
    int SortOrder, bool IsActive, string UpdatedAt, long RowVersion);
