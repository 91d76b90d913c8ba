namespace Talroria.Contracts;

/// <summary>
/// One part's stock ledger over a window, postings oldest-first with the
/// ITEM's running balance.  `Date` is the display "YYYY-MM-DD" string;
/// `PostedAt` is left as the raw column string.
/// `CostRate`/`CostValue` are the unit cost and the signed value of this
/// postings consumption at unit cost.  `IsReversal` renders a row in red.
/// </summary>
public sealed record ItemMovementRowDto(
    Guid LedgerId,
    string Date,
    string PostedAt,
    Guid ItemId,
    string ItemCode,
    string ItemName,
    string Warehouse,
    Guid DocId,
    string DocType,
    string DocNo,
    string? PartyName,
    decimal QtyIn,
    decimal QtyOut,
    decimal QtyBalance,
    decimal? CostRate,
    decimal? CostValue,
    bool IsReversal,
    Guid? JobId,
    string? JobNo,
    string? Plate);

/// <summary>
/// One part's ranking row: `Jobs` is how many distinct jobs used it;
/// `LastUsedOn` is the latest job date; `LastMovedOn` is the ledger side's
/// latest posting date.  `QtyOnHand` and `ValueOnHand` describe the part's
/// stock.  `Rank` is the row's position in the ranking.
/// </summary>
public sealed record ItemMoverRowDto(
    Guid ItemId,
    string ItemCode,
    string ItemName,
    string Brand,
    decimal QtyUsed,
    int Jobs,
    string LastUsedOn,
    string LastMovedOn,
    decimal QtyOnHand,
    decimal? ValueOnHand,
    string MoverClass,
    int Rank);
