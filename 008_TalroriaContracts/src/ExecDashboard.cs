namespace Talroria.Contracts;

/// <summary>Request for the executive dashboard over a date window, optionally limited to one branch.</summary>
public sealed record ExecDashboardRequest(string From, string To, string? Branch = null);

/// <summary>One KPI tile. <see cref="Delta"/> is the human-readable change vs the prior window;
/// <see cref="Trend"/> is the direction of that change.</summary>
public sealed record ExecTile(string Key, string Label, decimal Value, string Delta, string Trend);

/// <summary>A leaderboard row: a name and its KPI value.</summary>
public sealed record RankRow(string Label, decimal Value);
