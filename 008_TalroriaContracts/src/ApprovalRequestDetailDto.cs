/*
 * Immutable record detailing one approval request, with read-only lists of current approver names
 * and action entries.
 */
namespace Talroria.Contracts;

public record ApprovalRequestDetailDto(
    Guid RequestId, Guid DocId, string DocType, string State, int Level, int TopLevel,
    string MatrixName, string RequestedBy, DateTime RequestedAt,
    IReadOnlyList<string> CurrentApprovers, IReadOnlyList<ApprovalActionDto> Actions);
