/*
 * Carries one approval rule: document type, optional branch, priority, approver policies, criteria
 * and levels.
 */
namespace Talroria.Contracts;

public record ApprovalMatrixDto(
    Guid Id, string Code, string Name, string DocType, Guid? BranchId,
    int Priority, bool ForbidSelfApproval, string OnNoApprover, bool IsActive,
    IReadOnlyList<ApprovalCriterionDto> Criteria,
    IReadOnlyList<ApprovalLevelDto> Levels);
