using System.Collections.Generic;

namespace Talroria.Contracts;

// Finansal rapor motoru sözleşmeleri.

public sealed record StmtDrill(string Kind, string Code);

/// <summary>
/// Drill is required on every line, unlike StmtBlock where it may be null.
/// </summary>
public sealed record StmtLine(
    string Name,
    string Code,
    decimal Amount,
    StmtDrill Drill);

// Bir grup satır; adsız bloklarda Label=null.
public sealed record StmtBlock(
    string? Label,
    decimal Total,
    IReadOnlyList<StmtLine> Lines,
    StmtDrill? Drill);
