using System.Text.Json.Serialization;

namespace Talroria.Contracts;

// Moved here from Finance.2.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

public record LabelEncodedItemDto(string ItemCode, string Code);

/// <summary>
/// Serializes as an object with an Items property, not a bare array; each entry pairs an ItemCode
/// with its short Code.
/// </summary>
public record LabelEncodeItemsResult(List<LabelEncodedItemDto> Items);
