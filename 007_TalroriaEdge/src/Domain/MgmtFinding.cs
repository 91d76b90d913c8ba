namespace Talroria.Edge.Domain;

// Management Insights.
public sealed record MgmtFinding(string Severity, string Text, string? Route = null);
