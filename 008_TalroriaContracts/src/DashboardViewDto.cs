namespace Talroria.Contracts;

/// <summary>A dashboard view the caller can see: just an id and a name (Tier 2, plan A.4).</summary>
public sealed record DashboardViewDto(string Id, string Name);
