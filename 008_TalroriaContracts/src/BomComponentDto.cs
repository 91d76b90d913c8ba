// Filename: Contracts/BomComponentDto.cs
using System;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// BOM component line in response.
/// </summary>
public record BomComponentDto(
    [property: JsonPropertyName("id")]        Guid    Id,
    [property: JsonPropertyName("lineNo")]    int     LineNo,
    [property: JsonPropertyName("itemCode")]  string  ItemCode,
    [property: JsonPropertyName("itemName")]  string  ItemName,
    [property: JsonPropertyName("qty")]       decimal Qty,
    [property: JsonPropertyName("uomCode")]   string  UomCode);
