/*
 * Immutable records describing a migration source, where a descriptor groups its connection
 * fields, scope items and capability notes.
 */
namespace Talroria.Migrate;

/// <summary>
/// What the migration tool does with a given source area.
/// </summary>
public sealed record SourceCapability(string Area, Support Support, string Note);

/// <summary>
/// Only Key, Label and Kind must be given; Required defaults to true and the other extras to null.
/// </summary>
public sealed record ConnectionField(
    string Key,
    string Label,
    FieldKind Kind,
    bool Required = true,
    string? Default = null,
    string? Help = null,
    IReadOnlyList<string>? Choices = null,
    string? ShowWhen = null);

/// <summary>
/// Items count as built and default unless told otherwise.
/// </summary>
public sealed record ScopeItem(string Code, string Label, string Group, bool Built = true, bool Default = true);

public sealed record SourceDescriptor(
    string Id,
    string DisplayName,
    string Description,
    IReadOnlyList<ConnectionField> ConnectionFields,
    IReadOnlyList<ScopeItem> Scopes,
    IReadOnlyList<SourceCapability> Capabilities);
