namespace Talroria.Edge.Api.Garage;

/// <summary>Query wire for the job parts read: date range with <c>basis</c>, job, payer,
/// branch and free-text filters.</summary>
internal sealed record JobPartsQuery(
    string? From = null, string? To = null, string? Basis = null, string? Job = null,
    string? Payer = null, string? Branch = null, string? Q = null, string? AsOf = null);
