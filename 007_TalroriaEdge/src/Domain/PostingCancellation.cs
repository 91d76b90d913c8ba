namespace Talroria.Edge.Domain;

/// <summary>
/// The conflict view: one row per sold line whose settled sum exceeds its
/// sold quantity, resolved to the claiming statements with their settlement
/// counts.
/// </summary>
public sealed record ConflictRow(
    Guid SaleDocId, string SaleDocNo, Guid SaleDocLineId, string ItemCode,
    decimal SoldQty, decimal SettledQty, decimal OverQty,
    IReadOnlyList<ConflictCtu> Ctus);

/// <summary>
/// Pairs the conflict rows with counts of the cancelled, blocked and rematched documents; the
/// counts are separate fields, so they need not match the number of rows.
/// </summary>
public sealed record ConflictSummary(
    IReadOnlyList<ConflictRow> Rows, int Cancelled, int Blocked, int Rematched);

/// <summary>Outcome of one AutoSettle run.</summary>
public sealed record AutoSettleResult(
    string Outcome,
    int Documents,
    int Chunks,
    decimal TotalDelta,
    string Message);

/// <summary>
/// One net amount per account for year-end closing, carrying its cost, job and project centres when
/// present.
/// </summary>
internal sealed record YecLine(
    Guid AccountId, string AccountCode, string AccountName, string Root,
    decimal Net,
    Guid? CostCenterId, string CostCenterCode,
    Guid? JobCenterId, string JobCenterCode,
    Guid? ProjectCenterId, string ProjectCenterCode);
