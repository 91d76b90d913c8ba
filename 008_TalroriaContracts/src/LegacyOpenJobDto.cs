/*
 * Positional record with value equality holding one job row's display fields; the estimated amount
 * is nullable and the visit date is a string.
 */
namespace Talroria.Contracts;

public record LegacyOpenJobDto(
    string LegacyNo,
    string VisitDate,
    string PlateDisplay,
    string PartyName,
    string Complaints,
    decimal? EstimatedAmount,
    string OldStatus,
    string DisplayStatus,
    bool VehicleInGarage,
    bool AmountsHidden);
