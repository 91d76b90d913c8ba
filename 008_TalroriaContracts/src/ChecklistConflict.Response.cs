namespace Talroria.Contracts;

/// <summary>
/// Structured body for HTTP 409 Conflict responses when a checklist cannot be saved because
/// specific line items have been linked to service documents since the checklist was loaded.
/// </summary>
public record ChecklistConflictResponse(
    string Code,
    string Message,
    ChecklistConflictDetails Details
);
