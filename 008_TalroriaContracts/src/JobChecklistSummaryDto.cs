namespace Talroria.Contracts;

/// <summary>
/// Per-job checklist summary: total item counts split by answer, plus a
/// photo tally.
/// </summary>
public record JobChecklistSummaryDto(
    int ItemCount,
    int AnsweredCount,
    int NotAnsweredCount,
    int OkCount,
    int AttentionCount,
    int NaCount,
    int YesCount,
    int NoCount,
    int ValueCount,
    int PhotoCount,
    int ItemsWithPhotos
);
