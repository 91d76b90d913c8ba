namespace Talroria.Contracts;

/// <summary>
/// Otevřená pohledávka/závazek nalezená openItemLookup stored proc (pp_open_invoice_v).
/// </summary>
public record OpenItemDto(
    Guid DocId,
    string DocNo,
    string DocType,
    string Date,
    string Currency,
    decimal Face,
    decimal Outstanding,
    decimal FxRate = 1m,
    decimal OutstandingDoc = 0m);
