/*
 * Immutable record describing a job's service approval board: its lines, totals, billing and
 * workflow state.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// The trailing members default to null or false, so callers may omit them.
/// </summary>
public record ServiceApprovalBoardDto(
    Guid JobId,
    string JobDocNo,
    long JobRowVersion,
    string WorkflowState,
    bool Billed,
    List<ServiceLineStateDto> Lines,
    ServiceApprovalTotalsDto Totals,
    bool AmountsHidden,
    Guid? BatchId = null,
    int? RevisionIssued = null,
    bool WorkflowMoved = false,
    string? WorkflowNote = null,
    bool JobClosed = false);
