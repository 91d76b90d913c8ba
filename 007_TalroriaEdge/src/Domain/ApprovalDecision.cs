namespace Talroria.Edge.Domain;

/// <summary>
/// The outcome of asking Edge whether a document needs approval.
/// </summary>
public sealed record ApprovalDecision(
    ApprovalOutcome Outcome,
    string Message,
    Guid? RequestId = null,
    string? MatrixName = null,
    int Level = 0,
    IReadOnlyList<string>? Approvers = null);
