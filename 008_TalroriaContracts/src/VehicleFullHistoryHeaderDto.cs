/*
 * Immutable positional record holding the history header; being a record, two instances with
 * identical fields compare equal.
 */
namespace Talroria.Contracts;

/// <summary>
/// Dates are strings; year, owner, odometer and totals may be null instead of zero.
/// </summary>
public record VehicleFullHistoryHeaderDto(
    System.Guid VehicleId,
    string PlateRegion,
    string PlateShort,
    string PlateCode,
    string PlateNumber,
    string PlateDisplay,
    string Make,
    string Model,
    int? Year,
    string Colour,
    string Vin,
    System.Guid? OwnerPartyId,
    string OwnerName,
    decimal? LastOdometer,
    string LastOdometerDate,
    int VisitCount,
    int FilteredCount,
    string FirstVisitDate,
    string LastVisitDate,
    string Currency,
    decimal? BilledTotal,
    decimal? CostTotal,
    bool HasForeignCurrency,
    bool IsActive);
