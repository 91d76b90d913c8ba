namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>One staged source row as the planners read it (ImportRowRecord.ToStaged builds it).</summary>
public sealed record StagedRow(
    Guid Id,
    string Entity,
    int RowNo,
    string SourceKey,
    IReadOnlyDictionary<string, string> Cells,
    string ContentHash,
    string? Decision);
