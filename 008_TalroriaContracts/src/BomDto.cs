// Filename: Contracts/BomDto.cs
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// BOM (Bill of Materials) response.
/// </summary>
public record BomDto(
    [property: JsonPropertyName("id")]          Guid                   Id,
    [property: JsonPropertyName("itemCode")]    string                 ItemCode,
    [property: JsonPropertyName("itemName")]    string                 ItemName,
    [property: JsonPropertyName("uomCode")]     string                 UomCode,
    [property: JsonPropertyName("qtyPerBatch")] decimal                QtyPerBatch,
    [property: JsonPropertyName("isActive")]    bool                   IsActive,
    [property: JsonPropertyName("notes")]       string?                Notes,
    [property: JsonPropertyName("components")]  List<BomComponentDto>  Components);
