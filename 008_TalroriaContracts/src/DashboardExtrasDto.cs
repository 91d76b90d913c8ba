namespace Talroria.Contracts;

/// <summary>Supplements / extras over a period.</summary>
public sealed record DashboardExtrasDto(
    int Days,
    decimal? OriginalApproved,
    decimal? SupplementsQuoted,
    decimal? ApprovedSupplements,
    decimal? DeclinedSupplements,
    decimal? PendingSupplements,
    decimal? DirectAdditions,
    decimal? VariancePct);
