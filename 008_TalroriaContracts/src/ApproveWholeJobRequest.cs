/*
 * Immutable request record for approving a whole job in one call.
 */
using System;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Only the row version, approver name and channel are required; MoveWorkflow defaults to true,
/// other options to null.
/// </summary>
public record ApproveWholeJobRequest(
    long JobRowVersion,
    string ApproverName,
    string Channel,
    string? ApproverPhone = null,
    Guid? EvidenceAttachmentId = null,
    string? DecidedAt = null,
    string? Note = null,
    bool? AutoIssue = null,
    bool MoveWorkflow = true,
    string? IdempotencyKey = null,
    ApprovalProofInput? Proof = null);
