namespace Talroria.Contracts;

/// <summary>
/// Reduzierte Sicht auf einen laufenden Upload/Import: Status, Phase,
/// ob er noch läuft, die betroffenen Entitäten sowie die Zahl der
/// Warnungen und Fehler.
/// </summary>
public record ImportProgressDto(
    string Status,
    string Phase,
    bool InProgress,
    IReadOnlyList<ImportEntitySummaryDto> Entities,
    int Warnings,
    int Errors);
