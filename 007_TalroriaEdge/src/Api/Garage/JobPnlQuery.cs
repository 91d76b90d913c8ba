namespace Talroria.Edge.Api.Garage;

/// <summary>Query wire for the job P&amp;L read: date range, business-link and low-only filters.</summary>
internal sealed record JobPnlQuery(
    string? From = null, string? To = null, string? Basis = null, string? View = null,
    string? Payer = null, string? Branch = null, string? Party = null, string? Q = null,
    string? LowOnly = null, string? AsOf = null);
