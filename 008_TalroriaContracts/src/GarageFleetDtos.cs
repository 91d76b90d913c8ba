using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Running totals across cars / LPOs / fleet.</summary>
public sealed record GarageFleetTotalsDto(
    int    Count,
    decimal Amount,
    decimal Vat,
    decimal Total,
    decimal Received,
    decimal Outstanding);

/// <summary>One car's slice of a fleet report — the invoices for this plate, with the per-car totals.</summary>
public sealed record GarageFleetCarDto(
    string Plate,
    GarageFleetTotalsDto Totals,
    IReadOnlyList<GarageFleetInvoiceDto> Invoices);

/// <summary>One LPO's slice of the fleet report — its cars, with the per-LPO totals.</summary>
public sealed record GarageFleetLpoDto(
    string Lpo,
    GarageFleetTotalsDto Totals,
    IReadOnlyList<GarageFleetCarDto> Cars);

/// <summary>One age bucket on the fleet outstanding-aging report.</summary>
public sealed record GarageFleetAgeDto(string Bucket, int Count, decimal Amount);
