/*
 * Holds the filter, paging and sort settings for a job listing as one immutable record.
 */
namespace Talroria.Edge.Domain.Garage;
/// <summary>
/// Only the last five parameters have defaults, so callers may leave them out; From is required,
/// while To may be null.
/// </summary>
public sealed record JobListQuery(DateOnly From,
    DateOnly? To,
    IReadOnlyList<string> States,
    string? Q,
    bool InsuranceOnly,
    Guid? AdvisorId,
    bool Drafts,
    int Page,
    int Size,
    string? Sort,
    bool Descending,
    IReadOnlyCollection<Guid>? OnlyJobIds = null,
    int? DeliveredDays = null,
    bool? Invoiced = null,
    bool Estimates = false,
    bool All = false);
