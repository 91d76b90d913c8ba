namespace Talroria.Edge.Api.Garage;

/// <summary>Query wire for a single-job Documents read.</summary>
internal sealed record JobDocumentsQuery(string? Job = null, string? AsOf = null);
