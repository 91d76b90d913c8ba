namespace Talroria.Contracts;

/// <summary>Body of the decision-gateway 202 (CoreOpsSpec.md §8.2, §8.5).</summary>
public record ApprovalGateResponse(
    string Code, string Message, Guid? RequestId, int Level,
    IReadOnlyList<string> Approvers);
