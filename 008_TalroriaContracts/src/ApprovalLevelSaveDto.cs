/*
 * One approval level to save; approver ids, SLA hours and escalation target are nullable.
 */
namespace Talroria.Contracts;

public record ApprovalLevelSaveDto(
    int LevelNo, string ApproverKind,
    Guid? ApproverUserId, Guid? ApproverRoleId,
    int MinApprovals, int? SlaHours, int? EscalateToLevel);
