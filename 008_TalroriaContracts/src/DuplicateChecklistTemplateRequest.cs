namespace Talroria.Contracts;

/// <summary>Optional overrides when duplicating a template.</summary>
public record DuplicateChecklistTemplateRequest(
    string? Name = null, string? NameAr = null, int? VersionNo = null, string? Type = null);
