namespace Talroria.Contracts;

/// <summary>A decision alert: what is at stake, what to do, and where to go.</summary>
public sealed record DecisionAlert(string Key, string Severity, string Message, decimal AmountAtStake, string Action, string Route);

/// <summary>Execution-dashboard result: the tiles, the GP bridge data, top contributors
/// and profit drains, and the decision alerts.</summary>
public sealed record ExecDashboardResult(string Title, string Crumb, ExecTile[] Tiles, GpBridgeResult Bridge, RankRow[] TopContributors, RankRow[] ProfitDrains, DecisionAlert[] Decisions, long Ms, string Note);

/// <summary>General-profit bridge request. From..To is the period being explained;
/// PriorFrom..PriorTo the comparison. Branch is an optional filter.</summary>
public sealed record GpBridgeRequest(string From, string To, string? PriorFrom = null, string? PriorTo = null, string? Branch = null);

/// <summary>One bar of the bridge, with an explanation of its amount.</summary>
public sealed record GpBridgeBar(string Key, string Label, decimal Amount, string Explain);
