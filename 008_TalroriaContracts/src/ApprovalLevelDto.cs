/*
 * Immutable record that describes one numbered approval level; the approver, SLA and escalation
 * fields may be null.
 */
namespace Talroria.Contracts;
public record ApprovalLevelDto(Guid Id, int LevelNo, string ApproverKind,
    Guid? ApproverUserId, Guid? ApproverRoleId, int MinApprovals,
    int? SlaHours, int? EscalateToLevel);
