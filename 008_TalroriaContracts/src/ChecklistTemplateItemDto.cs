namespace Talroria.Contracts;

/// <summary>A question row in a template/version.</summary>
public record ChecklistTemplateItemDto(
    Guid Id, Guid ItemKey, int Sort, string Text, string TextAr,
    string AnswerType,
    bool PhotosAllowed, string? Hint, string? HintAr, string? NumberUnit);
