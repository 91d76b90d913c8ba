// Filename: Contracts/UpsertBomRequest.cs
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// BOM (Bill of Materials) upsert request.
/// </summary>
public record UpsertBomRequest(
    [property: JsonPropertyName("itemCode")]      string              ItemCode,
    [property: JsonPropertyName("components")]    List<BomComponentRequest> Components,
    [property: JsonPropertyName("uomCode")]       string?             UomCode      = null,
    [property: JsonPropertyName("qtyPerBatch")]   decimal             QtyPerBatch  = 1m,
    [property: JsonPropertyName("notes")]         string?             Notes        = null,
    [property: JsonPropertyName("isActive")]      bool                IsActive     = true);
