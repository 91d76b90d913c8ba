using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>One reviewed line in a recording request.</summary>
    public record LineDecisionInput(Guid LineKey, string Decision, string? ExpectedLineHash = null);

    /// <summary>One round's per-line decisions with approver details, evidence and an optional proof.</summary>
    public record RecordLineDecisionsRequest(long JobRowVersion, List<LineDecisionInput> Decisions,
        string? ApproverName = null, string? ApproverPhone = null, string? Channel = null,
        Guid? EvidenceAttachmentId = null, string? DecidedAt = null, string? Note = null,
        bool AutoIssue = false, bool MoveWorkflow = true, string? IdempotencyKey = null,
        ApprovalProofInput? Proof = null);

    /// <summary>Proof of an approval: its kind, an optional attachment and an optional code.</summary>
    public record ApprovalProofInput(string Kind, Guid? AttachmentId = null, string? Code = null);
}
