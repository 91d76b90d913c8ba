namespace Talroria.Contracts;

using System;

// ── Analytics DTOs ──
// Read-only report shapes over the operational data.

/// <summary>Item/part consumption over the period.</summary>
public sealed record AnalyticsItemDto(
    Guid? ItemId,
    string Code,
    string Name,
    decimal Qty,
    int Jobs,
    decimal? Revenue);

/// <summary>Per-technician productivity over the period.</summary>
public sealed record AnalyticsTechnicianDto(
    Guid TechnicianId,
    string Name,
    decimal SoldHours,
    decimal ClockedHours,
    decimal? EfficiencyPct,
    int Jobs);

/// <summary>Per-advisor performance over the period.</summary>
public sealed record AnalyticsAdvisorDto(
    Guid? AdvisorId,
    string Name,
    int CheckIns,
    decimal? ApprovalRatePct,
    decimal? JobValue,
    decimal? AvgJobValue,
    decimal? Invoiced);

/// <summary>Per-bay occupancy over the period.</summary>
public sealed record AnalyticsBayDto(
    string Bay,
    decimal OccupiedHours,
    decimal OpenHours,
    decimal? UtilisationPct,
    int Jobs);

/// <summary>Customer-retention summary for the period.</summary>
public sealed record AnalyticsRepeatDto(
    int Customers,
    int ReturningCustomers,
    decimal? RepeatRatePct,
    int Visits,
    decimal? AvgDaysBetweenVisits);
