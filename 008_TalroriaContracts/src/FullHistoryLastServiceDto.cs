namespace Talroria.Contracts;

/// <summary>
/// Last service summary for the Full History page.
/// </summary>
/// <param name="Name">Service type label.</param>
/// <param name="Date">Date of the last service.</param>
/// <param name="Odometer">Odometer reading at the last service, or null.</param>
/// <param name="JobNo">Job number of the last service.</param>
public record FullHistoryLastServiceDto(
    string  Name,
    string  Date,
    decimal? Odometer,
    string  JobNo);
