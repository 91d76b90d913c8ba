namespace Talroria.Contracts;

/// <summary>
/// A single outstanding order row with its ordered, processed and
/// balance quantities and values.
/// </summary>
public record PendingOrderRowDto(
    string Side,
    string DocNo,
    string Date,
    string DueDate,
    string PartyName,
    string PartyCode,
    string LpoNo,
    string LpoDate,
    string Location,
    string ItemCode,
    string ItemName,
    decimal OrderedQty,
    decimal ProcessedQty,
    decimal BalanceQty,
    decimal OrderedValue,
    decimal BalanceValue,
    string Status);
