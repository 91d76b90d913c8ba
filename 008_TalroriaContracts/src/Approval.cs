/*
 * Immutable records carrying an approval gate outcome and an approval matrix together with its
 * criteria and levels.
 */
namespace Talroria.Contracts;

public record ApprovalGateResponse(
    string Code,
    string Message,
    Guid? RequestId,
    int Level,
    IReadOnlyList<string> Approvers);


/// <summary>
/// OnNoApprover is a plain string, and no set of allowed values is checked here.
/// </summary>
public record ApprovalMatrixDto(
    Guid Id,
    string Code,
    string Name,
    string DocType,
    Guid? BranchId,
    int Priority,
    bool ForbidSelfApproval,
    string OnNoApprover,
    bool IsActive,
    IReadOnlyList<ApprovalCriterionDto> Criteria,
    IReadOnlyList<ApprovalLevelDto> Levels);
