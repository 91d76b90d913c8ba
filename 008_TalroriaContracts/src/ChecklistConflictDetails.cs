namespace Talroria.Contracts;

/// <summary>
/// Nested payload inside <see cref="ChecklistConflictResponse.Details"/>.
/// <para>
/// <c>ItemIds</c> for a MajorInspection checklist = ALL item IDs (every row will be wiped).
/// For a Minor/QualityInspection checklist = only the item IDs that have linked document lines.
/// </para>
/// </summary>
public record ChecklistConflictDetails(
    Guid? ChecklistId = default,
    List<Guid>? ItemIds = null
);
