namespace Talroria.Contracts;

/// <summary>
/// Warranty status entry for the Full History page.
/// </summary>
/// <param name="Name">Warranty type label.</param>
/// <param name="JobNo">Job number of the warranty entry.</param>
/// <param name="StartDate">Warranty start date.</param>
/// <param name="EndsOn">Warranty end date.</param>
/// <param name="Text">Human-readable status string.</param>
/// <param name="DaysLeft">Days remaining until expiry, or null.</param>
public record FullHistoryWarrantyDto(
    string Name,
    string JobNo,
    string StartDate,
    string EndsOn,
    string Text,
    int?   DaysLeft);
