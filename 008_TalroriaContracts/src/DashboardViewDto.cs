namespace Talroria.Contracts;

/// <summary>A dashboard view the caller can see: just an id and a name.</summary>
public sealed record DashboardViewDto(string Id, string Name);
