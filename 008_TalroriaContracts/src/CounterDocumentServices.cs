namespace Talroria.Contracts;

/// <summary>
/// One line item to add to an in-flight counter-sale draft.
/// </summary>
public record CounterItemInput(
    /// <summary>Item master code.</summary>
    string ItemCode,
    /// <summary>Quantity of units.</summary>
    decimal Qty,
    /// <summary>Sales rate (per-unit price); optional.</summary>
    decimal? Rate = null,
    /// <summary>Discount percentage override; optional.</summary>
    decimal? DiscPct = null,
    /// <summary>UOM code; optional.</summary>
    string? UomCode = null);

/// <summary>
/// Request body for adding items to a counter-sale draft. Bulk shape; one
/// round-trip carries all items.
/// </summary>
public record AddCounterItemsRequest(
    List<CounterItemInput> Items);

/// <summary>
/// Request body for the per-row delete.
/// </summary>
public record RemoveCounterItemRequest(
    /// <summary>
    /// Key identifying the row to remove.
    /// </summary>
    Guid LineKey);

/// <summary>Result of a bulk add-items call.</summary>
public record CounterItemsResult(
    /// <summary>
    /// Draft id of the target draft post-add.
    /// </summary>
    Guid DraftId,
    /// <summary>
    /// Item-row count on the draft after the add.
    /// </summary>
    int CounterItemCount);
