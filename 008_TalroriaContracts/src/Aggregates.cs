/*
 * Declares two positional records whose trailing optional parameters default to null, so callers
 * need only supply the leading values: six for the vehicle record and four for the allocation
 * record.
 */
namespace Talroria.Contracts;

// --- Aggregate / Linked docs -----------------------------------------------
public record DocVehicleDto(
    string? Plate,
    string? MakeModel,
    string? Vin,
    string? Display,
    string? Km,
    string? JobNo,
    Guid? Id = null,
    string? Make = null,
    string? Model = null,
    int? Year = null,
    decimal? KmValue = null,
    string? Driver = null,
    string? DriverName = null,
    string? DriverMobile = null,
    string? JobNos = null,
    string? Plates = null,
    string? Vins = null
);

/// <summary>
/// Date is kept as text, so two records for the same day written in different formats compare
/// unequal, while Amount uses decimal equality, where 1.0 equals 1.00.
/// </summary>
public record DocAllocationDto(
    Guid DocId,
    string DocNo,
    string Date,
    decimal Amount,
    string? JobNo = null,
    string? Plate = null,
    string? Vin = null
);
