namespace Talroria.Edge.Domain;

/// <summary>One rung of a commission target: at or above MinAttainmentPct, earn Pct (% rate) and/or Bonus (flat amount).</summary>
public sealed record TargetBand(decimal MinAttainmentPct, decimal? Pct, decimal? Bonus);

/// <summary>A period target for a measure, with its bands.</summary>
public sealed record CommissionTarget(string Measure, string Period, IReadOnlyList<TargetBand> Bands);

/// <summary>
/// A per-team override of the commission rule: the manager's cut of the team's selected attainment base.
/// ExcludeOwnSales keeps the manager's own deals out of that base.
/// </summary>
public sealed record CommissionOverride(string TeamId, string ManagerCode, decimal ManagerPct, string Base, bool ExcludeOwnSales);

/// <summary>A commission team: members plus an optional manager.</summary>
public sealed record CommissionTeam(string Id, string Name, IReadOnlyList<string> MemberCodes, string ManagerCode = null);
