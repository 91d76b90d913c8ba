// CUSTOM FIELDS -

namespace Talroria.Contracts;

/// <summary>
/// The read shape of a custom field, in which every member must be given positionally, with no
/// defaults.
/// </summary>
public record CustomFieldDto(
    Guid Id,
    string Scope,
    string ScopeKey,
    string FieldKey,
    string Label,
    string LabelAr,
    string DataType,
    IReadOnlyList<string> Options,
    string HelpText,
    bool IsRequired,
    bool ShowOnForm,
    int SortOrder,
    bool IsActive);

/// <summary>
/// Only Scope, ScopeKey, FieldKey and Label must be given; the rest default to a text type that is
/// shown, active and sorted at 0.
/// </summary>
public record CreateCustomFieldRequest(
    string Scope,
    string ScopeKey,
    string FieldKey,
    string Label,
    string LabelAr = null,
    string DataType = "text",
    IReadOnlyList<string> Options = null,
    string HelpText = null,
    bool IsRequired = false,
    bool ShowOnForm = true,
    int SortOrder = 0,
    bool IsActive = true);

/// <summary>
/// Carries no Scope, ScopeKey or FieldKey. An argument that is left out gets the same default as on
/// create, and can't be told apart from one passed explicitly.
/// </summary>
public record UpdateCustomFieldRequest(
    string Label,
    string LabelAr = null,
    string DataType = "text",
    IReadOnlyList<string> Options = null,
    string HelpText = null,
    bool IsRequired = false,
    bool ShowOnForm = true,
    int SortOrder = 0,
    bool IsActive = true);
