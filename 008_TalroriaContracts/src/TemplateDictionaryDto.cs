/*
 * Immutable records describing a template dictionary: versioned sources that list their fields,
 * the available functions, and a JSON sample.
 */
namespace Talroria.Contracts;

/// <summary>
/// Optional members have defaults, so a field is applicable and not deprecated, with null Element
/// and LabelAr, unless these are given.
/// </summary>
public record DictionaryFieldDto(
    string Path,
    string Label,
    string Description,
    string Type,
    string Format,
    string Example,
    string? Element = null,
    bool Applicable = true,
    bool Deprecated = false,
    string? LabelAr = null);

public record DictionarySourceDto(
    string Id,
    string Label,
    string Description,
    string Kind,
    string TableBinding,
    bool Applicable,
    IReadOnlyList<DictionaryFieldDto> Fields);

/// <summary>
/// Sample is a non-nullable JsonElement struct, while SampleSource, SampleDocId and SampleDocNo are
/// nullable.
/// </summary>
public record TemplateDictionaryDto(
    int Version,
    string Kind,
    string DocType,
    string DocTypeTitle,
    IReadOnlyList<DictionarySourceDto> Sources,
    IReadOnlyList<DictionaryFunctionDto> Functions,
    string? SampleSource,
    Guid? SampleDocId,
    string? SampleDocNo,
    System.Text.Json.JsonElement Sample);

public record DictionaryFunctionDto(string Name, string Signature, string Description, string Example);
