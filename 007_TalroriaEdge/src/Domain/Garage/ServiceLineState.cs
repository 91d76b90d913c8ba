namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Derived, read-time state of one job-card / worklist line.
/// </summary>
/// <param name="Decision">The latest customer decision, or null if none recorded.</param>
public sealed record ServiceLineState(
    JobLineRow Line,
    string CurrentHash,
    string IssueState,
    int? FirstRevisionNo,
    int? LatestRevisionNo,
    int? RevisionNo,
    string? Origin,
    string? Decision,
    bool Stale,
    string? StaleFromDecision,
    bool Billable,
    DecisionRow? Latest)
{
    /// <summary>Whether this line lives on a job card.</summary>
    public bool IsJobCardLine => Line.DocType == "JC";
}
