/*
 * Carries one corporate tax history row as an immutable sealed record, with period bounds and
 * computation time as strings and amounts as decimals.
 */
using System.Runtime.CompilerServices;

namespace Talroria.Contracts;

public sealed record CorporateTaxHistoryRowDto(
    Guid Id,
    string PeriodFrom,
    string PeriodTo,
    decimal Revenue,
    decimal TaxableIncome,
    bool ReliefElected,
    bool ReliefEligible,
    decimal ReliefApplied,
    decimal TaxPayable,
    string ComputedAt,
    string Note
);
