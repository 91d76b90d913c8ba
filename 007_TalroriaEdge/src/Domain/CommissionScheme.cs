/*
 * Immutable records describe a commission scheme: a dated, prioritised scheme scoped by employee,
 * team and branch lists, carrying rules, guards and optional tiers, target and override.
 */
namespace Talroria.Edge.Domain;

/// <summary>
/// To is nullable, so a scheme may have no end date.
/// </summary>
public sealed record CommissionScheme(
    string Id,
    string Name,
    System.DateOnly From,
    System.DateOnly? To,
    int Priority,
    string Timing,
    string Base,
    System.Collections.Generic.IReadOnlyList<string> EmployeeCodes,
    System.Collections.Generic.IReadOnlyList<string> TeamIds,
    System.Collections.Generic.IReadOnlyList<string> BranchCodes,
    System.Collections.Generic.IReadOnlyList<CommissionRule> Rules,
    CommissionGuards Guards,
    CommissionTiers? Tiers = null,
    CommissionTarget? Target = null,
    CommissionOverride? Override = null);

/// <summary>
/// A null To leaves the band without an upper bound.
/// </summary>
public sealed record TierBand(decimal From, decimal? To, decimal Pct, decimal PerUnit);

public sealed record CommissionTiers(string Measure, string Period, string Mode, System.Collections.Generic.IReadOnlyList<TierBand> Bands);
