namespace Talroria.Contracts;

/// <summary>
/// Garage analytics — management reporting over a chosen period: work done, job mix, who
/// did it, turnaround and repeat work.
/// </summary>
public sealed record GarageAnalyticsDto(
    string From,
    string To,
    string Currency,
    bool AmountsHidden,
    bool CostHidden,
    string AsAt,
    IReadOnlyList<string> Notes,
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

/// <summary>One calendar month's work totals.</summary>
public sealed record AnalyticsMonthDto(int Year, int Month, int Invoices, decimal? Amount);

/// <summary>
/// A ranked bucket by name — a customer type, a vehicle make, a top customer or top car.
/// </summary>
public sealed record AnalyticsGroupDto(string Name, int Count, decimal? Work);

/// <summary>
/// A ranked service, repair or component.
/// </summary>
public sealed record AnalyticsItemDto(string Name, string Kind, int Count, decimal Quantity, decimal? Amount);

/// <summary>
/// A technician's productivity.
/// </summary>
public sealed record AnalyticsTechnicianDto(
    string Name,
    int Jobs,
    decimal VatExclusive,
    decimal? JobTime,
    decimal? Worked,
    decimal? Efficiency,
    decimal? Clock);

/// <summary>An advisor and the work they wrote.</summary>
public sealed record AnalyticsAdvisorDto(string Name, int Invoices, decimal? Amount);

/// <summary>A bay (workshop position) and the work it carried.</summary>
public sealed record AnalyticsBayDto(string Bay, int Tickets, decimal? Amount);

/// <summary>
/// Repeat jobs.
/// </summary>
public sealed record AnalyticsRepeatDto(int Tickets, int Jobs, decimal? Value);

/// <summary>How long work takes.</summary>
public sealed record AnalyticsTurnaroundDto(int Jobs, decimal MedianHours, decimal AverageHours, decimal Within24h);

/// <summary>How quoted work reaches acceptance.</summary>
public sealed record AnalyticsApprovalDto(int Approved, int Declined, int Quoted);

/// <summary>Unpaid tickets standing, by age.</summary>
public sealed record AnalyticsAgeingDto(string Age, int Tickets, decimal? Amount);
