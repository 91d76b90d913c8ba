using System.Text.Json.Serialization;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Cloud vehicle lookup view.
/// </summary>
public sealed record CloudVehicle(string Make, string Model, int? Year, string PlateMasked);
