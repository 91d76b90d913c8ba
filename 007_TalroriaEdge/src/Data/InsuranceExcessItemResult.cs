namespace Talroria.Edge.Data;

/// <summary>
/// The Insurance excess item, or the reason there isn't one, for the estimate prefill. <c>ErrorCode</c>/<c>ErrorMessage</c> null = it carries an item; otherwise something's wrong.
///   ● EXCESS_ITEM_MISSING — no item to work with: the configured one isn't the live item any more, the standard one has been removed, and the re-seed couldn't bring it back. Restore the <c>GAR-EXCESS</c> item in Inventory ▸ Items, or pick another item in Settings ▸ Garage ▸ Insurance.
///   ● EXCESS_ITEM_INVALID — the item has no VAT code. Give it a VAT code in Inventory ▸ Items.
/// </summary>
public sealed record InsuranceExcessItemResult(InsuranceExcessItem? Item, string? ErrorCode, string? ErrorMessage);
