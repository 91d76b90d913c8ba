/*
 * Scorecard query parameters; only From and To are required, the rest have defaults.
 */
namespace Talroria.Contracts;

public sealed record SalesmanScorecardRequest(
    string From,
    string To,
    string? Branch = null,
    bool IncludeReturns = true,
    decimal LeakageFlagAed = 0m);
