/*
 * Immutable per-bay totals for one period; UtilisationPct is nullable, so it may hold no value.
 */
namespace Talroria.Contracts;

public sealed record BayUtilisationRowDto(string Bay, string PeriodStart, string PeriodEnd, decimal OccupiedHours, decimal OpenHours, decimal? UtilisationPct, int Jobs);
