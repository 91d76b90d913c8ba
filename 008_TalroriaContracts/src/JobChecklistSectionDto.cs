/*
 * Immutable record summarising one checklist section; its counts are stored separately from Items.
 */
namespace Talroria.Contracts;

public record JobChecklistSectionDto(
    int Sort,
    string Name,
    string NameAr,
    int ItemCount,
    int AnsweredCount,
    int PhotoCount,
    List<JobChecklistItemDto> Items
);
