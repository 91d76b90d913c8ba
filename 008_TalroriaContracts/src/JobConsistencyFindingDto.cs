namespace Talroria.Contracts;

/// <summary>
/// One consistency-gate finding. Advisory only.
/// </summary>
/// <param name="Code">The stable code string.</param>
/// <param name="Severity">The finding's severity.</param>
/// <param name="Message">
/// Pre-composed sentence the client shows verbatim.
/// </param>
/// <param name="DocNo">Offending doc for the finding; null when the finding is not doc-scoped.</param>
/// <param name="Args">The rule's raw inputs, informational.</param>
public record JobConsistencyFindingDto(
    string Code,
    string Severity,
    string Message,
    string? DocNo = null,
    List<string>? Args = null);
