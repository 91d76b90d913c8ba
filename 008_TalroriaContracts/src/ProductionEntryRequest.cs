// Filename: Contracts/ProductionEntryRequest.cs
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Production entry request (for preview and post).
/// </summary>
public record ProductionEntryRequest(
    [property: JsonPropertyName("itemCode")]     string  ItemCode,
    [property: JsonPropertyName("qty")]          decimal Qty,
    [property: JsonPropertyName("warehouseCode")] string WarehouseCode,
    [property: JsonPropertyName("date")]         string? Date    = null,
    [property: JsonPropertyName("notes")]        string? Notes   = null);

/// <summary>
/// Production entry preview line (consumed component).
/// </summary>
public record ProductionEntryPreviewLine(
    [property: JsonPropertyName("itemCode")]   string  ItemCode,
    [property: JsonPropertyName("itemName")]   string  ItemName,
    [property: JsonPropertyName("qty")]        decimal Qty,
    [property: JsonPropertyName("uomCode")]    string  UomCode);
