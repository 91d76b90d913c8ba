namespace Talroria.Edge.Api.Garage;

/// <summary>Query wire for the job sub-work read: date range, job / supplier / branch
/// filters and free-text search.</summary>
internal sealed record JobSubworkQuery(
    string? From = null, string? To = null, string? Job = null, string? Supplier = null,
    string? Branch = null, string? Q = null, string? AsOf = null);
