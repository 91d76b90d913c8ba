/*
 * Records the customer's decision, with a required row version and idempotency key; the per-line
 * decisions go in Lines.
 */
using System;
using System.Collections.Generic;
namespace Talroria.Contracts;
/// <summary>
/// Proof and JobRowVersion may be omitted and then default to null.
/// </summary>
public sealed record ApproveEstimateRequest(
    long RowVersion,
    string Scope,
    IReadOnlyList<EstimateLineDecision> Lines,
    string? ApproverName,
    string? ApproverPhone,
    string? Channel,
    Guid? EvidenceAttachmentId,
    string? LpoNo,
    string? LpoDate,
    string? DecidedAt,
    string? Note,
    string IdempotencyKey,
    ApprovalProofInput? Proof = null,
    long? JobRowVersion = null
);
