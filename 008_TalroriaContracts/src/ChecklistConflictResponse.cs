/*
 * Conflict reply records; the detail ids are optional and default to null.
 */
namespace Talroria.Contracts;

public record ChecklistConflictResponse(string Code, string Message, ChecklistConflictDetails Details);

public record ChecklistConflictDetails(Guid? ChecklistId = null, List<Guid>? ItemIds = null);
