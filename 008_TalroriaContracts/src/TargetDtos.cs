using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>A configured sales target row.</summary>
public sealed record SalesTargetDto(
    [property: JsonPropertyName("salesmanId")]    string  SalesmanId,
    [property: JsonPropertyName("salesmanName")]  string  SalesmanName,
    [property: JsonPropertyName("periodMonth")]   string  PeriodMonth,
    [property: JsonPropertyName("revenueTarget")] decimal RevenueTarget,
    [property: JsonPropertyName("gpTarget")]      decimal GpTarget);

/// <summary>Save body for a sales target.</summary>
public sealed record SalesTargetSaveRequest(
    [property: JsonPropertyName("salesmanId")]    string  SalesmanId,
    [property: JsonPropertyName("periodMonth")]   string  PeriodMonth,
    [property: JsonPropertyName("revenueTarget")] decimal RevenueTarget,
    [property: JsonPropertyName("gpTarget")]      decimal GpTarget);
