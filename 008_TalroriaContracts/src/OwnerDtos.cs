using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>A configured exception owner.</summary>
public sealed record ExceptionOwnerDto(
    [property: JsonPropertyName("category")]       string Category,
    [property: JsonPropertyName("ownerUserId")]    string OwnerUserId,
    [property: JsonPropertyName("ownerName")]      string OwnerName,
    [property: JsonPropertyName("routeToSalesman")] bool RouteToSalesman);

/// <summary>Save body for an exception owner.</summary>
public sealed record ExceptionOwnerSaveRequest(
    [property: JsonPropertyName("category")]       string  Category,
    [property: JsonPropertyName("ownerUserId")]    string  OwnerUserId,
    [property: JsonPropertyName("routeToSalesman")] bool   RouteToSalesman = false);
