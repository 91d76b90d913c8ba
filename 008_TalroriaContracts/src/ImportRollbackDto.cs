namespace Talroria.Contracts;

/// <summary>
/// Anfrage zum Zurückrollen eines Imports, mit ausdrücklicher Bestätigung
/// und optionalem Grund.
/// </summary>
public record ImportRollbackRequest(bool Confirm, string? Reason);

/// <summary>
/// Ergebnis des Zurückrollens: Anzahl rückgerollter, verlinkter und wegen
/// Verwendung behaltener Zeilen samt Liste der behaltenen.
/// </summary>
public record ImportRollbackResultDto(
    string Status,
    bool InProgress,
    int RolledBack,
    int Linked,
    int KeptInUse,
    IReadOnlyList<ImportKeptDto> Kept);

/// <summary>
/// Eine beim Zurückrollen behaltene Zeile und wovon sie noch referenziert wird.
/// </summary>
public record ImportKeptDto(
    string Entity,
    string Label,
    string ReferencedBy);
