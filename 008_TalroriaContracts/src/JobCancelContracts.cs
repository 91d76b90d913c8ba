using System.ComponentModel.DataAnnotations;

namespace Talroria.Contracts;

/// <summary>
/// RowVersion is required so the cancel applies to the expected version; Reason is optional, capped
/// at 500 characters.
/// </summary>
public record JobCancelRequest(
    [property: Required] long RowVersion,
    [property: MaxLength(500)] string? Reason);

/// <summary>Outcome of a Job cancel — workflow and/or cascaded doc cancel.</summary>
public record JobCancelResult(
    bool WorkflowCancelled,
    bool DocCancelled,
    string WorkflowState,
    string? Note = null);
