namespace Talroria.Contracts;

/// <summary>A section group of items.</summary>
public record ChecklistTemplateSectionDto(int Sort, string Name, string NameAr, List<ChecklistTemplateItemDto> Items);
