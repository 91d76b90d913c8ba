/*
 * Immutable records for job data: a coded response listing blocking linked documents, a lock
 * state, and reopen and note requests.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record JobHasDocsResponse(string Code, string Message, List<JobLinkedDocDto> Blocking);

public record JobLockDto(
    bool Locked,
    string? Reason,
    string StateCode,
    bool Reopened,
    string? ReopenNote,
    string? ReopenedBy,
    string? ReopenedAt);

/// <summary>
/// ApprovalPin is optional and defaults to null when omitted.
/// </summary>
public record JobReopenRequest(string Reason, string? ApprovalPin = null);

public record JobNoteRequest(string Text, bool NeedsApproval = false);
