namespace Talroria.Contracts;

/// <summary>Result of removing a template.</summary>
public record DeleteTemplateResultDto(
    Guid Id,
    bool RestoredStandard,
    Guid? StandardId);
