/*
 * Holds a vehicle's details as text fields, plus optional typed fields that default to null.
 */
namespace Talroria.Contracts;

public record DocVehicleDto(
    string Plate,
    string MakeModel,
    string Vin,
    string Display,
    string Km,
    string JobNo,
    Guid? Id = null,
    string? Make = null,
    string? Model = null,
    int? Year = null,
    decimal? KmValue = null);
