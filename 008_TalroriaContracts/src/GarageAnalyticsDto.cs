namespace Talroria.Contracts;

/// <summary>
/// Garage analytics payload.
/// </summary>
public sealed record GarageAnalyticsDto(
    string From, string To, string Currency, bool AmountsHidden, bool CostHidden,
    string? AsAt, IReadOnlyList<string> Notes,
    IReadOnlyList<AnalyticsMonthDto> Months,
    IReadOnlyList<AnalyticsGroupDto> CustomerTypes,
    IReadOnlyList<AnalyticsGroupDto> Makes,
    IReadOnlyList<AnalyticsItemDto> TopServices,
    IReadOnlyList<AnalyticsItemDto> TopParts,
    IReadOnlyList<AnalyticsTechnicianDto> Technicians,
    IReadOnlyList<AnalyticsAdvisorDto> Advisors,
    IReadOnlyList<AnalyticsBayDto> Bays,
    AnalyticsRepeatDto Repeat,
    AnalyticsTurnaroundDto Turnaround,
    AnalyticsApprovalDto Approval,
    IReadOnlyList<AnalyticsGroupDto> TopCustomers,
    IReadOnlyList<AnalyticsGroupDto> TopCars,
    IReadOnlyList<AnalyticsItemDto> TopItems,
    IReadOnlyList<AnalyticsAgeingDto> Ageing,
    AnalyticsMixDto Mix);
