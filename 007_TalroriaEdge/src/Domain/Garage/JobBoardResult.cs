using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Result of one board load.
/// </summary>
public sealed record JobBoardResult(
    IReadOnlyList<JobBoardRow> Rows,
    bool Truncated,
    int ForeignDocumentCount);
