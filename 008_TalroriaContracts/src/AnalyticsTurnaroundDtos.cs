using System;

namespace Talroria.Contracts;

/// <summary>Job production &amp; turnaround.</summary>
public sealed record AnalyticsTurnaroundDto(
    int Jobs, int JobsInvoiced, decimal? AvgJobValue,
    int Completed, decimal? AvgHoursToComplete, decimal? MedianHoursToComplete,
    int Delivered, decimal? AvgHoursToDeliver, decimal? MedianHoursToDeliver);

/// <summary>Estimates &amp; quoting.</summary>
public sealed record AnalyticsApprovalDto(
    int Estimates, int Answered, int LinesApproved, int LinesDeclined,
    decimal? ApprovalRatePct, decimal? AvgHoursToAnswer, decimal? MedianHoursToAnswer,
    int JobsOpened, int Comebacks, decimal? ComebackRatePct);

/// <summary>Debtor ageing.</summary>
public sealed record AnalyticsAgeingDto(
    Guid? PartyId, string? Customer, int Invoices,
    decimal? Days0To30, decimal? Days31To60, decimal? Days61To90,
    decimal? DaysOver90, decimal? Total);
