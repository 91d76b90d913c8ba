using System.Text.Json;

namespace Talroria.Contracts;

// Template contracts.
//   TemplateDto / TemplateRowDto: template listing & lookup.
//   TemplateSampleDto / TemplateSampleDocDto: previewing a template.

/// <summary>
/// Listing shape of a template: the same fields as TemplateDto, minus Layout, so keep the two in
/// step. C# requires optional parameters after required ones, and an insertion would shift
/// positional arguments. Any new field therefore goes after UpdatedAt with a default.
/// </summary>
public record TemplateRowDto(
    Guid      Id,
    string    Kind,
    string    DocType,
    string    Name,
    bool      IsDefault,
    int       Version,
    //  * IsSystem: a "Not editable" system template.
    //  * OverridesStandard: this template replaces a built-in one of the same type.
    //  Defaulted so existing positional constructions keep compiling.
    bool IsSystem          = false,
    bool OverridesStandard = false,
    // When this template row was last saved; null for rows without that fact.
    DateTimeOffset? UpdatedAt = null);

/// <summary>A template row + its layout.</summary>
public record TemplateDto(
    Guid Id,
    string Kind,
    string DocType,
    string Name,
    JsonElement Layout,
    bool IsDefault,
    int Version,
    bool IsSystem          = false,
    bool OverridesStandard = false,
    DateTimeOffset? UpdatedAt = null);   // same meaning as TemplateRowDto.UpdatedAt
