/*
 * Immutable request records that carry one approval matrix, with its criteria and levels, for
 * saving.
 */
namespace Talroria.Contracts;

/// <summary>
/// Holds the same strings as ApprovalCriterionDto but has no Id.
/// </summary>
public record ApprovalCriterionSaveDto(string CriterionKey, string Op, string Value);
public record ApprovalMatrixSaveRequest(string Code, string Name, string DocType,
    Guid? BranchId, int Priority, bool ForbidSelfApproval, string OnNoApprover,
    bool IsActive,
    IReadOnlyList<ApprovalCriterionSaveDto> Criteria,
    IReadOnlyList<ApprovalLevelSaveDto> Levels);
