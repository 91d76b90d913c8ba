/*
 * Immutable record pairing an approval id with the approver's id and name.
 */
namespace Talroria.Contracts;

public record PosApprovalResult(
  Guid ApprovalId,
  Guid ApproverId,
  string ApproverName
);
